/*
 * Answers licence questions for the rest of the app from one entitlement snapshot. Each query
 * copies the session's current entitlements, or builds a free default set when the session has
 * none, and then reads the tier, flags or limits from that copy. Feature keys are matched
 * case-insensitively, and a missing key counts as disabled. Board item counts are never limited
 * here: the board item limit is stripped when copying, reported as null, and every creation
 * request is allowed.
 */
using InRef.Models.Licensing;
using InRef.Services.Auth;

namespace InRef.Services.Licensing;

public static class LicensingFeatureGateService
{
    /// <summary>
    /// Both defaults equal int.MaxValue, which means the Free and Pro editions get the same
    /// effectively unlimited count.
    /// </summary>
    public const int DefaultFreeBoardItemLimit = int.MaxValue;
    public const int DefaultProBoardItemLimit = int.MaxValue;

    /// <summary>
    /// The copy keeps callers from changing the session's objects. A null session value makes the
    /// clone return null, which selects the free defaults.
    /// </summary>
    public static EntitlementSet GetEffectiveEntitlements()
    {
        return CloneEntitlements(AuthSessionCoordinator.CurrentEntitlements)
            ?? CreateDefaultFreeEntitlements();
    }

    public static string GetEditionName()
    {
        return GetEffectiveEntitlements().EditionName;
    }

    /// <summary>
    /// Only the first entry whose key matches decides the result, so a later duplicate key is
    /// ignored. A blank key, an absent key or a disabled entry all give false.
    /// </summary>
    public static bool IsFeatureEnabled(string featureKey)
    {
        if (string.IsNullOrWhiteSpace(featureKey))
            return false;

        return GetEffectiveEntitlements().Features.FirstOrDefault(x =>
                   string.Equals(x.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase))?.Enabled
               == true;
    }

    /// <summary>
    /// The board item key always returns null, matching the stripped limit. A null result means
    /// either no matching entry or an entry without a limit.
    /// </summary>
    public static int? GetFeatureLimit(string featureKey)
    {
        if (string.IsNullOrWhiteSpace(featureKey))
            return null;

        if (string.Equals(featureKey, "limits.maxBoardItems", StringComparison.OrdinalIgnoreCase))
            return null;

        return GetEffectiveEntitlements().Features.Find(x =>
            string.Equals(x.FeatureKey, featureKey, StringComparison.OrdinalIgnoreCase))?.Limit;
    }

    public static bool CanUseWatermarks()
    {
        return IsFeatureEnabled("security.watermarks");
    }

    public static bool CanUseMultiplayer()
    {
        return IsFeatureEnabled("collaboration.multiplayer");
    }

    public static bool CanUseBoardAdminLock()
    {
        return IsFeatureEnabled("security.boardAdminLock");
    }

    public static bool CanManageStudioSeats()
    {
        return IsFeatureEnabled("licensing.studioSeatManagement");
    }

    public static bool CanUseAdvancedFeatures()
    {
        return IsFeatureEnabled("features.advanced");
    }

    public static bool CanSelfHostMultiplayer()
    {
        return IsFeatureEnabled("collaboration.selfHost");
    }

    public static bool CanUseManagedMultiplayer()
    {
        return IsFeatureEnabled("collaboration.managed");
    }

    public static bool CanDownloadFromVault()
    {
        return IsFeatureEnabled("vault.downloads");
    }

    public static bool CanDownloadOriginalVaultImages()
    {
        return CanDownloadOriginalVaultImages(GetEffectiveEntitlements());
    }

    /// <summary>
    /// This check needs two things: a Pro Plus or Dev tier, and an enabled original-image entry.
    /// Unlike IsFeatureEnabled, it accepts any enabled duplicate of that key, not only the first
    /// one.
    /// </summary>
    internal static bool CanDownloadOriginalVaultImages(EntitlementSet entitlements)
    {
        ArgumentNullException.ThrowIfNull(entitlements);

        if (!entitlements.HasProPlus && entitlements.Tier != AccountTier.Dev)
            return false;

        return entitlements.Features.Any(feature =>
            string.Equals(
                feature.FeatureKey,
                "vault.originalImageDownloads",
                StringComparison.OrdinalIgnoreCase) &&
            feature.Enabled);
    }

    public static bool CanUseTokenWallet()
    {
        return IsFeatureEnabled("commerce.tokenWallet");
    }

    /// <summary>
    /// A Dev tier alone is not enough; the developer.allFeatures flag must also be enabled in the
    /// same snapshot.
    /// </summary>
    public static bool IsDeveloperAccount()
    {
        return GetEffectiveEntitlements().Tier == AccountTier.Dev && IsFeatureEnabled("developer.allFeatures");
    }

    public static bool HasProPlus()
    {
        return GetEffectiveEntitlements().HasProPlus;
    }

    /// <summary>
    /// A negative balance from the session is reported as 0.
    /// </summary>
    public static long GetTokenBalance()
    {
        return Math.Max(0, GetEffectiveEntitlements().TokenBalance);
    }

    /// <summary>
    /// This returns int.MaxValue in every case, whatever the entitlements are.
    /// </summary>
    public static int GetMaxBoardItems()
    {
        return int.MaxValue;
    }

    /// <summary>
    /// The counts are normalised but never checked against a limit. For example, current -3 and
    /// requested 0 become 0 and 1, and the result is still Allowed with a null Limit.
    /// </summary>
    public static FeatureGateDecision EvaluateBoardItemCreation(int currentItemCount, int requestedItemCount = 1)
    {
        var normalizedCurrentCount = Math.Max(0, currentItemCount);
        var normalizedRequestedCount = Math.Max(1, requestedItemCount);

        return new FeatureGateDecision
        {
            Allowed = true,
            FeatureKey = "limits.maxBoardItems",
            Limit = null,
            CurrentCount = normalizedCurrentCount,
            RequestedCount = normalizedRequestedCount,
            Message = string.Empty
        };
    }

    /// <summary>
    /// A null decision gives the generic licence text. With an action name, "delete items" and an
    /// empty message give "Cannot delete items.", and a message is appended after that sentence.
    /// </summary>
    public static string BuildBoardItemLimitMessage(FeatureGateDecision decision, string? actionName = null)
    {
        if (decision == null)
            return "This action is not available for the current licence.";

        if (string.IsNullOrWhiteSpace(actionName))
            return string.IsNullOrWhiteSpace(decision.Message) ? "This action is not available for the current licence." : decision.Message;

        return string.IsNullOrWhiteSpace(decision.Message)
            ? $"Cannot {actionName}."
            : $"Cannot {actionName}. {decision.Message}";
    }

    /// <summary>
    /// This set uses the free product's id and edition name with the Basic tier. Every feature is
    /// disabled except the board item entry, which is enabled with no limit.
    /// </summary>
    public static EntitlementSet CreateDefaultFreeEntitlements()
    {
        var basic = LicensingProductCatalog.CreateFree();

        return new EntitlementSet
        {
            ProductId = basic.ProductId,
            EditionName = basic.EditionName,
            Tier = AccountTier.Basic,
            HasProPlus = false,
            TokenBalance = 0,
            SeatLimit = 1,
            UsedSeats = 0,
            Features =
            [
                new FeatureGate { FeatureKey = "collaboration.multiplayer", Enabled = false },
                new FeatureGate { FeatureKey = "features.advanced", Enabled = false },
                new FeatureGate { FeatureKey = "collaboration.selfHost", Enabled = false },
                new FeatureGate { FeatureKey = "collaboration.managed", Enabled = false },
                new FeatureGate { FeatureKey = "security.watermarks", Enabled = false },
                new FeatureGate { FeatureKey = "security.boardAdminLock", Enabled = false },
                new FeatureGate { FeatureKey = "vault.downloads", Enabled = false },
                new FeatureGate { FeatureKey = "vault.originalImageDownloads", Enabled = false },
                new FeatureGate { FeatureKey = "commerce.tokenWallet", Enabled = false },
                new FeatureGate { FeatureKey = "developer.allFeatures", Enabled = false },
                new FeatureGate { FeatureKey = "licensing.studioSeatManagement", Enabled = false },
                new FeatureGate { FeatureKey = "limits.maxBoardItems", Enabled = true, Limit = null }
            ]
        };
    }

    /// <summary>
    /// The feature list is rebuilt with new FeatureGate objects. Any board item entry loses its
    /// Limit, whatever the source held.
    /// </summary>
    private static EntitlementSet? CloneEntitlements(EntitlementSet? source)
    {
        if (source == null)
            return null;

        return new EntitlementSet
        {
            ProductId = source.ProductId,
            EditionName = source.EditionName,
            Tier = source.Tier,
            HasProPlus = source.HasProPlus,
            TokenBalance = source.TokenBalance,
            SeatLimit = source.SeatLimit,
            UsedSeats = source.UsedSeats,
            Features = source.Features
                .Select(x => new FeatureGate
                {
                    FeatureKey = x.FeatureKey,
                    Enabled = x.Enabled,
                    Limit = string.Equals(x.FeatureKey, "limits.maxBoardItems", StringComparison.OrdinalIgnoreCase)
                        ? null
                        : x.Limit
                })
                .ToList()
        };
    }
}
