/*
 * Builds account and entitlement views from an account server, reached through the injected client
 * with the session token as bearer. The account comes from /v1/me; entitlements need both /v1/me
 * and /v1/entitlements to agree on tier and Pro+ before any feature is exposed. Both responses sit
 * in one lock-guarded cache, keyed by session token, with a single shared 20-second expiry. Seat
 * assign and unassign calls post to the server, clear the whole cache, then refetch the account so
 * the result reflects the server's new state.
 */
namespace InRef.Services.Auth;

using System.Net.Http;
using InRef.Models.Auth;
using InRef.Models.Licensing;
using InRef.Services.Licensing;

internal sealed class AccountServerLicensingService : ILicensingService
{
    private readonly AccountServerHttpClient _client;
    /// <summary>
    /// Guards every read and write of the cached fields below, which share one token and one
    /// expiry.
    /// </summary>
    private readonly object _cacheGate = new();
    private AccountServerMeResponse? _cachedMe;
    private AccountServerEntitlementsResponse? _cachedEntitlements;
    private DateTime _cacheUntilUtc;
    private string _cachedToken = string.Empty;

    public AccountServerLicensingService(AccountServerHttpClient client)
    {
        _client = client ?? throw new ArgumentNullException(nameof(client));
    }

    public Account? GetAccountSnapshot(AuthSessionState? session)
    {
        var me = GetMe(session);
        if (me == null || session == null)
        {
            return null;
        }

        // Studio or Enterprise with an owner or admin role gets licence management, e.g. a Studio
        // account whose role is " Admin " trims and lowercases to "admin" and qualifies.
        AccountTier tier = LicensingProductCatalog.ParseTier(me.Account.Tier);
        // A missing or zero seat limit from the server is raised to 1.
        int seatLimit = Math.Max(1, me.Account.SeatLimit);
        string role = me.Account.Role.Trim().ToLowerInvariant();
        bool canManageLicences = tier is AccountTier.Studio or AccountTier.Enterprise
            && (role == "owner" || role == "admin");
        var account = new Account
        {
            AccountId = me.Account.Id,
            DisplayName = string.IsNullOrWhiteSpace(me.Account.Name) ? me.DisplayName : me.Account.Name.Trim(),
            PrimaryEmail = me.Email.Trim(),
            AccountKind = tier is AccountTier.Studio or AccountTier.Enterprise && seatLimit > 1 ? "studio" : "individual",
            Tier = tier,
            HasProPlus = me.Account.ProPlus,
            TokenBalance = Math.Max(0L, me.TokenBalance),
            CanManageLicences = canManageLicences,
            Product = LicensingProductCatalog.CreateForTier(tier, seatLimit)
        };
        account.Users.Add(new AccountUser
        {
            UserId = me.Id,
            Email = me.Email.Trim(),
            DisplayName = me.DisplayName.Trim()
        });
        account.Memberships.Add(new AccountMembership
        {
            MembershipId = "inref-server:" + me.Account.Id + ":" + me.Id,
            AccountId = me.Account.Id,
            UserId = me.Id,
            Role = role
        });

        // Seats are only fetched for accounts that can manage them; if that fetch fails, the
        // snapshot is still returned without the server's seat list.
        if (canManageLicences)
        {
            AccountServerApiResult<AccountServerSeatListResponse> seatsResult = _client.Send<AccountServerSeatListResponse>(
                HttpMethod.Get,
                "/v1/studio/seats",
                body: null,
                bearerToken: session.SessionToken);
            if (seatsResult.Success && seatsResult.Value != null)
            {
                // Invalid seats are filtered out before indexing, so SeatIndex counts only the
                // kept seats: valid, invalid, valid gives indices 0 and 1.
                account.Seats = seatsResult.Value.Seats
                    .Where(IsValidSeat)
                    .Select((seat, index) => new LicenceSeat
                    {
                        SeatId = seat.UserId,
                        SeatIndex = index,
                        AssignedEmail = seat.Email.Trim(),
                        AssignedDisplayName = seat.DisplayName.Trim(),
                        AssignedUtc = seat.AssignedAt?.UtcDateTime
                    })
                    .ToList();
            }
        }

        return account;
    }

    public EntitlementSet? GetEntitlements(AuthSessionState? session)
    {
        // GetMe runs first because a fresh identity fetch records the token and clears cached
        // entitlements, so the entitlements fetched next are stored under that token.
        AccountServerMeResponse? me = GetMe(session);
        AccountServerEntitlementsResponse? server = GetServerEntitlements(session);
        if (me == null || server == null)
        {
            return null;
        }

        // Fail closed if the identity probe and entitlement snapshot ever
        // disagree about the account plan.
        AccountTier meTier = LicensingProductCatalog.ParseTier(me.Account.Tier);
        AccountTier serverTier = LicensingProductCatalog.ParseTier(server.Tier);
        if (meTier != serverTier || me.Account.ProPlus != server.ProPlus)
        {
            return null;
        }

        // Keys are trimmed and de-duplicated ignoring case, keeping the first spelling, so "a" and
        // " A " yield one gate. Any board-item key from the payload is dropped here because it is
        // re-added below with its limit.
        List<FeatureGate> features = server.Features
            .Where(feature => !string.IsNullOrWhiteSpace(feature))
            .Select(feature => feature.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(feature => !string.Equals(feature, "limits.maxBoardItems", StringComparison.OrdinalIgnoreCase))
            .Select(feature => new FeatureGate { FeatureKey = feature, Enabled = true })
            .ToList();

        // The server owns the deterministic board-item limit. Expose it as a
        // normal client feature gate without maintaining a per-product table.
        features.Add(new FeatureGate
        {
            FeatureKey = "limits.maxBoardItems",
            Enabled = true,
            Limit = Math.Max(1, server.MaxBoardItems)
        });

        // Used seats are clamped into 0..seatLimit, so 7 assigned with a limit of 5 reports 5, and
        // -1 reports 0.
        int seatLimit = Math.Max(1, me.Account.SeatLimit);
        return new EntitlementSet
        {
            ProductId = LicensingProductCatalog.CreateForTier(meTier, seatLimit).ProductId,
            EditionName = LicensingProductCatalog.GetTierName(meTier) + (server.ProPlus ? "+" : string.Empty),
            Tier = meTier,
            HasProPlus = server.ProPlus,
            TokenBalance = Math.Max(0L, me.TokenBalance),
            SeatLimit = seatLimit,
            UsedSeats = Math.Clamp(me.Account.SeatsAssigned, 0, seatLimit),
            Features = features
        };
    }

    public LicenceSeatAssignmentResult AssignSeat(AuthSessionState? session, string email)
    {
        if (!IsSessionValid(session))
        {
            return Failed("Sign in before assigning a Studio seat.");
        }
        if (string.IsNullOrWhiteSpace(email))
        {
            return Failed("Enter an email address to assign.");
        }

        var result = _client.Send<AccountServerSeat>(
            HttpMethod.Post,
            "/v1/studio/seats/assign",
            new { email = email.Trim() },
            session!.SessionToken);
        // A failed call leaves the cache untouched; Failed substitutes a generic message when the
        // server gave none.
        if (!result.Success)
        {
            return Failed(result.ErrorMessage);
        }

        // The cache is cleared before refetching so the snapshot is rebuilt from the server rather
        // than from data cached before the assignment. That refetch can return null, giving
        // Success with no Account.
        InvalidateCache();
        return new LicenceSeatAssignmentResult
        {
            Success = true,
            Account = GetAccountSnapshot(session)
        };
    }

    public LicenceSeatAssignmentResult UnassignSeat(AuthSessionState? session, string seatId)
    {
        if (!IsSessionValid(session))
        {
            return Failed("Sign in before unassigning a Studio seat.");
        }
        if (string.IsNullOrWhiteSpace(seatId))
        {
            return Failed("Select a Studio seat to unassign.");
        }

        var result = _client.Send<AccountServerEmptyResponse>(
            HttpMethod.Post,
            "/v1/studio/seats/unassign",
            new { userId = seatId.Trim() },
            session!.SessionToken);
        if (!result.Success)
        {
            return Failed(result.ErrorMessage);
        }

        // Same invalidate-then-refetch order as AssignSeat.
        InvalidateCache();
        return new LicenceSeatAssignmentResult
        {
            Success = true,
            Account = GetAccountSnapshot(session)
        };
    }

    private AccountServerMeResponse? GetMe(AuthSessionState? session)
    {
        if (!IsSessionValid(session))
        {
            return null;
        }

        lock (_cacheGate)
        {
            // A hit needs a cached value, the same token compared ordinally, and an unexpired
            // deadline.
            if (_cachedMe != null
                && string.Equals(_cachedToken, session!.SessionToken, StringComparison.Ordinal)
                && _cacheUntilUtc > DateTime.UtcNow)
            {
                return _cachedMe;
            }
        }

        AccountServerApiResult<AccountServerMeResponse> result = _client.Send<AccountServerMeResponse>(
            HttpMethod.Get,
            "/v1/me",
            body: null,
            bearerToken: session!.SessionToken);
        AccountServerMeResponse? me = result.Success ? result.Value : null;
        // The response is rejected unless it names a user and account matching the session's own
        // ids, so a token answering for another identity yields null and nothing is cached.
        if (me == null
            || string.IsNullOrWhiteSpace(me.Id)
            || string.IsNullOrWhiteSpace(me.Email)
            || string.IsNullOrWhiteSpace(me.Account.Id)
            || !string.Equals(me.Id, session.UserId, StringComparison.Ordinal)
            || !string.Equals(me.Account.Id, session.AccountId, StringComparison.Ordinal))
        {
            return null;
        }

        lock (_cacheGate)
        {
            _cachedToken = session.SessionToken;
            _cachedMe = me;
            // Entitlements cached under a previous token are dropped so they can never be served
            // alongside this identity.
            _cachedEntitlements = null;
            _cacheUntilUtc = DateTime.UtcNow.AddSeconds(20);
        }

        return me;
    }

    private AccountServerEntitlementsResponse? GetServerEntitlements(AuthSessionState? session)
    {
        if (!IsSessionValid(session))
        {
            return null;
        }

        lock (_cacheGate)
        {
            if (_cachedEntitlements != null
                && string.Equals(_cachedToken, session!.SessionToken, StringComparison.Ordinal)
                && _cacheUntilUtc > DateTime.UtcNow)
            {
                return _cachedEntitlements;
            }
        }

        AccountServerApiResult<AccountServerEntitlementsResponse> result = _client.Send<AccountServerEntitlementsResponse>(
            HttpMethod.Get,
            "/v1/entitlements",
            body: null,
            bearerToken: session!.SessionToken);
        // A payload with no positive board-item limit counts as a failure, which is why
        // GetEntitlements can rely on MaxBoardItems being at least 1.
        if (!result.Success || result.Value == null || result.Value.MaxBoardItems <= 0)
        {
            return null;
        }

        lock (_cacheGate)
        {
            _cachedEntitlements = result.Value;
            // This also extends the shared expiry, keeping the cached identity alive for another
            // 20 seconds.
            _cacheUntilUtc = DateTime.UtcNow.AddSeconds(20);
        }
        return result.Value;
    }

    internal void InvalidateCache()
    {
        lock (_cacheGate)
        {
            _cachedToken = string.Empty;
            _cachedMe = null;
            _cachedEntitlements = null;
            // The default deadline is in the past, so the next lookup always goes to the server.
            _cacheUntilUtc = default;
        }
    }

    private static bool IsSessionValid(AuthSessionState? session)
    {
        // Requires an authenticated, unexpired session with a non-blank token; an unset expiry
        // counts as expired here.
        return session?.IsAuthenticated == true
            && session.ExpiresUtc > DateTime.UtcNow
            && !string.IsNullOrWhiteSpace(session.SessionToken);
    }

    private static bool IsValidSeat(AccountServerSeat seat)
        => !string.IsNullOrWhiteSpace(seat.UserId) && !string.IsNullOrWhiteSpace(seat.Email);

    private static LicenceSeatAssignmentResult Failed(string? error)
    {
        return new LicenceSeatAssignmentResult
        {
            Success = false,
            ErrorMessage = string.IsNullOrWhiteSpace(error)
                ? "The Studio seat request failed."
                : error
        };
    }
}
