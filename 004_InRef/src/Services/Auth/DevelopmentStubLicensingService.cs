/*
 * Serves a fixed in-memory Studio account with Pro+ and seat management for one hard-coded sign-in
 * email, without any network calls. A single static account is created once per process and shared
 * by every instance, so seat changes persist until the process exits. Every read and mutation runs
 * under one static lock, and callers only ever receive deep copies. Entitlements are a fixed
 * feature list plus a used-seat count derived from the current seats.
 */
namespace InRef.Services.Auth;

using InRef.Models.Auth;
using InRef.Models.Licensing;
using System.Linq;

internal sealed class DevelopmentStubLicensingService : ILicensingService
{
    /// <summary>
    /// Static, like the account it guards, so all instances serialize on the same lock.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Built once in the static initializer; its first seat's assignment time is when the type was
    /// initialized.
    /// </summary>
    private static readonly Account StubAccount = CreateStubAccount();

    public Account? GetAccountSnapshot(AuthSessionState session)
    {
        if (!IsSessionValid(session))
        {
            return null;
        }

        lock (Gate)
        {
            // A clone is returned so callers cannot change the shared account outside the lock.
            return CloneAccount(StubAccount);
        }
    }

    public EntitlementSet? GetEntitlements(AuthSessionState session)
    {
        if (!IsSessionValid(session))
        {
            return null;
        }

        lock (Gate)
        {
            // Counts seats with a non-blank email; right after start-up only the first seat is
            // filled, giving 1.
            var usedSeats = StubAccount.Seats.Count(x => !string.IsNullOrWhiteSpace(x.AssignedEmail));
            return new EntitlementSet
            {
                ProductId = StubAccount.Product.ProductId,
                EditionName = StubAccount.Product.EditionName,
                Tier = AccountTier.Studio,
                HasProPlus = true,
                TokenBalance = 10000,
                SeatLimit = StubAccount.Product.SeatLimit,
                UsedSeats = usedSeats,
                Features =
                {
                    new FeatureGate { FeatureKey = "collaboration.multiplayer", Enabled = true },
                    new FeatureGate { FeatureKey = "features.advanced", Enabled = true },
                    new FeatureGate { FeatureKey = "collaboration.selfHost", Enabled = true },
                    new FeatureGate { FeatureKey = "collaboration.managed", Enabled = true },
                    new FeatureGate { FeatureKey = "security.watermarks", Enabled = true },
                    new FeatureGate { FeatureKey = "security.boardAdminLock", Enabled = true },
                    new FeatureGate { FeatureKey = "vault.downloads", Enabled = true },
                    new FeatureGate { FeatureKey = "vault.originalImageDownloads", Enabled = true },
                    new FeatureGate { FeatureKey = "commerce.tokenWallet", Enabled = true },
                    new FeatureGate { FeatureKey = "developer.allFeatures", Enabled = true },
                    new FeatureGate { FeatureKey = "licensing.studioSeatManagement", Enabled = true },
                    new FeatureGate { FeatureKey = "limits.maxBoardItems", Enabled = true, Limit = 5000 },
                }
            };
        }
    }

    public LicenceSeatAssignmentResult AssignSeat(AuthSessionState session, string email)
    {
        if (!IsSessionValid(session))
        {
            return new LicenceSeatAssignmentResult
            {
                Success = false,
                ErrorMessage = "You must be signed in first."
            };
        }

        if (string.IsNullOrWhiteSpace(email))
        {
            return new LicenceSeatAssignmentResult
            {
                Success = false,
                ErrorMessage = "An email address is required."
            };
        }

        lock (Gate)
        {
            // Duplicate check is on the trimmed email ignoring case, so "x@y" and " X@Y " clash.
            if (StubAccount.Seats.Any(x => string.Equals(x.AssignedEmail, email.Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                return new LicenceSeatAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "That email already has a seat assigned.",
                    Account = CloneAccount(StubAccount)
                };
            }

            // Seats were added in index order, so this takes the lowest-numbered free seat.
            LicenceSeat? areSeat = StubAccount.Seats.FirstOrDefault(x => string.IsNullOrWhiteSpace(x.AssignedEmail));
            if (areSeat == null)
            {
                return new LicenceSeatAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "No licence seats are currently available.",
                    Account = CloneAccount(StubAccount)
                };
            }

            areSeat.AssignedEmail = email.Trim();
            // With no real user lookup, the email doubles as the display name.
            areSeat.AssignedDisplayName = email.Trim();
            areSeat.AssignedUtc = DateTime.UtcNow;
            return new LicenceSeatAssignmentResult
            {
                Success = true,
                Account = CloneAccount(StubAccount)
            };
        }
    }

    public LicenceSeatAssignmentResult UnassignSeat(AuthSessionState session, string seatId)
    {
        if (!IsSessionValid(session))
        {
            return new LicenceSeatAssignmentResult
            {
                Success = false,
                ErrorMessage = "You must be signed in first."
            };
        }

        lock (Gate)
        {
            // Matches ignoring case but without trimming; a blank or null id finds no seat. An
            // already free seat is still found and cleared, reporting success, and the first seat
            // can be cleared too.
            LicenceSeat? areSeat = StubAccount.Seats.FirstOrDefault(x => string.Equals(x.SeatId, seatId, StringComparison.OrdinalIgnoreCase));
            if (areSeat == null)
            {
                return new LicenceSeatAssignmentResult
                {
                    Success = false,
                    ErrorMessage = "The selected seat could not be found.",
                    Account = CloneAccount(StubAccount)
                };
            }

            areSeat.AssignedEmail = string.Empty;
            areSeat.AssignedDisplayName = string.Empty;
            areSeat.AssignedUtc = null;
            return new LicenceSeatAssignmentResult
            {
                Success = true,
                Account = CloneAccount(StubAccount)
            };
        }
    }

    private static bool IsSessionValid(AuthSessionState? session)
    {
        // Only an authenticated session with one fixed email, compared ignoring case, is accepted;
        // expiry and token are not checked.
        return session?.IsAuthenticated == true
            && string.Equals(session.Email, "Admin@admin.com", StringComparison.OrdinalIgnoreCase);
    }

    private static Account CreateStubAccount()
    {
        // Seats below are generated up to this product's seat limit.
        var product = Licensing.LicensingProductCatalog.CreateProStudio(5);
        var account = new Account
        {
            AccountId = "acct-stub-admin",
            DisplayName = "InRef Studio Admin",
            PrimaryEmail = "Admin@admin.com",
            AccountKind = "studio",
            Tier = AccountTier.Studio,
            HasProPlus = true,
            TokenBalance = 10000,
            CanManageLicences = true,
            Product = product
        };

        account.Users.Add(new AccountUser
        {
            UserId = "user-stub-admin",
            Email = "Admin@admin.com",
            DisplayName = "Admin"
        });

        account.Memberships.Add(new AccountMembership
        {
            MembershipId = "mship-stub-admin",
            AccountId = account.AccountId,
            UserId = "user-stub-admin",
            Role = "admin"
        });

        for (int index = 0; index < product.SeatLimit; index++)
        {
            account.Seats.Add(new LicenceSeat
            {
                SeatId = $"seat-{index + 1}",
                SeatIndex = index
            });
        }

        // Requires a seat limit of at least 1, otherwise indexing the first seat throws during
        // static initialization.
        account.Seats[0].AssignedEmail = "Admin@admin.com";
        account.Seats[0].AssignedDisplayName = "Admin";
        account.Seats[0].AssignedUtc = DateTime.UtcNow;
        return account;
    }

    private static Account CloneAccount(Account src)
    {
        // Deep copy: product, users, memberships and seats are all new objects, so edits to the
        // copy never reach the shared account.
        return new Account
        {
            AccountId = src.AccountId,
            DisplayName = src.DisplayName,
            PrimaryEmail = src.PrimaryEmail,
            AccountKind = src.AccountKind,
            Tier = src.Tier,
            HasProPlus = src.HasProPlus,
            TokenBalance = src.TokenBalance,
            CanManageLicences = src.CanManageLicences,
            Product = new LicenceProduct
            {
                ProductId = src.Product.ProductId,
                DisplayName = src.Product.DisplayName,
                EditionName = src.Product.EditionName,
                Description = src.Product.Description,
                IsStudioProduct = src.Product.IsStudioProduct,
                SeatLimit = src.Product.SeatLimit
            },
            Users = src.Users.Select(x => new AccountUser
            {
                UserId = x.UserId,
                Email = x.Email,
                DisplayName = x.DisplayName
            }).ToList(),
            Memberships = src.Memberships.Select(x => new AccountMembership
            {
                MembershipId = x.MembershipId,
                AccountId = x.AccountId,
                UserId = x.UserId,
                Role = x.Role
            }).ToList(),
            Seats = src.Seats.Select(x => new LicenceSeat
            {
                SeatId = x.SeatId,
                SeatIndex = x.SeatIndex,
                AssignedEmail = x.AssignedEmail,
                AssignedDisplayName = x.AssignedDisplayName,
                AssignedUtc = x.AssignedUtc
            }).ToList()
        };
    }
}
