/*
 * Reads a control server origin from an environment variable and fetches the signed-in user's
 * entitlements from it over HTTP. One validated response, cached for 30 seconds per session token,
 * feeds both the account snapshot and the entitlement set. Account identity text comes from the
 * session, while account and subject ids, edition and features come from the server. Seat
 * operations always fail with a message pointing elsewhere, but still return a fresh account
 * snapshot.
 */
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using InRef.Models.Auth;
using InRef.Models.Licensing;

namespace InRef.Services.Auth;

/// <summary>
/// Fetches non-speculative access data from the licence/auth server. Returns
/// no data on network or server failure; no local billing evidence is
/// authored on the client.
/// </summary>
public sealed class HttpLicensingService : ILicensingService
{
    /// <summary>
    /// Deserialized ignoring property name case; string and list defaults mean absent fields read
    /// as empty, not null.
    /// </summary>
    private sealed class ManagedEntitlementsResponse
    {
        public string SubjectId { get; set; } = string.Empty;
        public string AccountId { get; set; } = string.Empty;
        public string Edition { get; set; } = string.Empty;
        public List<string> Features { get; set; } = [];
        public DateTimeOffset? ExpiresAt { get; set; }
    }

    private readonly System.Uri _controlOrigin;
    /// <summary>
    /// Timeouts surface as TaskCanceledException, which GetManagedEntitlements turns into null.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };
    private readonly object _gate = new();
    private ManagedEntitlementsResponse? _cached;
    private DateTime _cacheUntilUtc;
    private string _cachedToken = string.Empty;

    private HttpLicensingService(System.Uri controlOrigin) => _controlOrigin = controlOrigin;
    public static HttpLicensingService CreateFromEnvironment()
    {
        // Creation throws for a missing or relative URI, or for any scheme other than HTTPS or
        // HTTP on a loopback host.
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable("INREF_CONTROL_API_ORIGIN")?.Trim(), UriKind.Absolute, out Uri? controlOrigin) || !IsSecureControlOrigin(controlOrigin))
            throw new InvalidOperationException("INREF_CONTROL_API_ORIGIN must be HTTPS, or HTTP on an explicit loopback address.");
        return new HttpLicensingService(new Uri(controlOrigin.GetLeftPart(UriPartial.Authority)));
    }

    public Account? GetAccountSnapshot(AuthSessionState? session)
    {
        ManagedEntitlementsResponse? snapshot = GetManagedEntitlements(session);
        if (snapshot is null || session is null) return null;
        // Any edition other than pro or pro-development maps to the Free product.
        LicenceProduct product = CreateProduct(NormalizeEdition(snapshot.Edition));
        return new Account
        {
            AccountId = snapshot.AccountId,
            DisplayName = string.IsNullOrWhiteSpace(session.DisplayName) ? session.Email : session.DisplayName,
            PrimaryEmail = session.Email,
            AccountKind = "individual",
            CanManageLicences = false,
            Product = product,
            Users = { new AccountUser { UserId = snapshot.SubjectId, Email = session.Email, DisplayName = session.DisplayName } },
            Memberships = { new AccountMembership { MembershipId = "managed:" + snapshot.AccountId + ":" + snapshot.SubjectId, AccountId = snapshot.AccountId, UserId = snapshot.SubjectId, Role = "member" } }
        };
    }

    public EntitlementSet? GetEntitlements(AuthSessionState? session)
    {
        ManagedEntitlementsResponse? server = GetManagedEntitlements(session);
        if (server is null) return null;
        string edition = NormalizeEdition(server.Edition);
        // Expiry disables features rather than dropping them: an expired response still lists
        // every key, each with Enabled false.
        bool expired = server.ExpiresAt.HasValue && server.ExpiresAt.Value <= DateTimeOffset.UtcNow;
        return new EntitlementSet
        {
            ProductId = "inref-" + edition,
            EditionName = edition,
            SeatLimit = 1,
            UsedSeats = 1,
            Features = server.Features.Distinct(StringComparer.Ordinal)
                .Select(feature => new FeatureGate { FeatureKey = feature, Enabled = !expired })
                .ToList()
        };
    }

    public LicenceSeatAssignmentResult AssignSeat(AuthSessionState? session, string email) => Unsupported(session);
    public LicenceSeatAssignmentResult UnassignSeat(AuthSessionState? session, string seatId) => Unsupported(session);

    private ManagedEntitlementsResponse? GetManagedEntitlements(AuthSessionState? session)
    {
        // An expiry of DateTime.MinValue is treated as "no expiry", unlike a past expiry, which
        // returns null.
        if (session?.IsAuthenticated != true || string.IsNullOrWhiteSpace(session.SessionToken)
            || (session.ExpiresUtc != DateTime.MinValue && session.ExpiresUtc <= DateTime.UtcNow))
            return null;
        // The cache returns a hit only for the same token within 30 seconds; the server's
        // ExpiresAt is re-checked by GetEntitlements on each call, not here.
        lock (_gate)
            if (_cached is not null && string.Equals(_cachedToken, session.SessionToken, StringComparison.Ordinal) && _cacheUntilUtc > DateTime.UtcNow)
                return _cached;
        try
        {
            using HttpRequestMessage request = new(HttpMethod.Get, new Uri(_controlOrigin, "/v1/me/entitlements"));
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session.SessionToken);
            using HttpResponseMessage response = _http.Send(request);
            if (!response.IsSuccessStatusCode) return null;
            // Both send and read run synchronously, blocking the calling thread until the response
            // or the 15-second timeout.
            byte[] body = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
            ManagedEntitlementsResponse? mapped = JsonSerializer.Deserialize<ManagedEntitlementsResponse>(
                body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The response must name a subject equal to the session's user id and a non-blank
            // account id; otherwise nothing is cached.
            if (mapped is null || string.IsNullOrWhiteSpace(mapped.SubjectId)
                || !string.Equals(mapped.SubjectId, session.UserId, StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(mapped.AccountId))
                return null;
            lock (_gate)
            {
                _cachedToken = session.SessionToken;
                _cached = mapped;
                _cacheUntilUtc = DateTime.UtcNow.AddSeconds(30);
            }
            return mapped;
        }
        catch (HttpRequestException) { return null; }
        catch (TaskCanceledException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The edition arrives normalized to "Pro" or "Free", so the case-insensitive check picks the
    /// Pro text only for "Pro".
    /// </summary>
    private static LicenceProduct CreateProduct(string edition) => new()
    {
        ProductId = "inref-" + edition,
        DisplayName = edition.Equals("pro", StringComparison.OrdinalIgnoreCase) ? "InRef Pro" : "InRef Free",
        EditionName = edition,
        Description = edition.Equals("pro", StringComparison.OrdinalIgnoreCase) ? "Professional InRef tools and managed collaboration." : "Core InRef tools.",
        IsStudioProduct = false,
        SeatLimit = 1
    };

    /// <summary>
    /// Null, empty or unknown editions all normalize to "Free".
    /// </summary>
    private static string NormalizeEdition(string edition) => string.Equals(edition, "pro", StringComparison.OrdinalIgnoreCase) || string.Equals(edition, "pro-development", StringComparison.OrdinalIgnoreCase) ? "Pro" : "Free";
    private static bool IsSecureControlOrigin(System.Uri uri) => uri.Scheme.Equals(System.Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || (uri.Scheme.Equals(System.Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && (uri.IsLoopback || uri.Host.Equals("127.0.0.1", StringComparison.Ordinal)));
    private LicenceSeatAssignmentResult Unsupported(AuthSessionState? session)
        => new() { Success = false, ErrorMessage = "Licence seats are managed from the InRef account portal.", Account = GetAccountSnapshot(session) };
}
