/*
 * Feature key strings in dotted area.name form, grouped under features, collaboration, security,
 * vault, commerce, developer, limits and licensing. Each value is a const, so it is compiled into
 * every place that uses it, and changing a string changes the key there only after a rebuild.
 */
namespace InRef.Services.Licensing;

/// <summary>
/// Stable feature vocabulary for UI gating and account-server authorization.
/// </summary>
public static class LicensingFeatureKeys
{
    public const string AdvancedFeatures = "features.advanced";
    public const string Multiplayer = "collaboration.multiplayer";
    public const string SelfHostedMultiplayer = "collaboration.selfHost";
    public const string ManagedMultiplayer = "collaboration.managed";
    public const string SecurityWatermarks = "security.watermarks";
    public const string BoardAdminLock = "security.boardAdminLock";
    public const string VaultDownloads = "vault.downloads";
    public const string VaultOriginalImageDownloads = "vault.originalImageDownloads";
    public const string TokenWallet = "commerce.tokenWallet";
    public const string DeveloperAccess = "developer.allFeatures";
    public const string MaxBoardItems = "limits.maxBoardItems";
    public const string StudioSeatManagement = "licensing.studioSeatManagement";
}
