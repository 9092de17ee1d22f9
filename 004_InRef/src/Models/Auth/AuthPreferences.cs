using System.Text.Json.Serialization;

namespace InRef.Models.Auth;

/// <summary>
/// The sign-in section of the user's preferences ("auth" in preferences.json).
/// </summary>
public sealed class AuthPreferences
{
    /// <summary>"email", "google" or "microsoft".</summary>
    [JsonPropertyName("preferredSignInMethod")]
    public string PreferredSignInMethod { get; set; } = "email";

    [JsonPropertyName("rememberEmail")]
    public bool RememberEmail { get; set; }

    [JsonPropertyName("rememberedEmail")]
    public string RememberedEmail { get; set; } = string.Empty;

    [JsonPropertyName("lastSignedInEmail")]
    public string LastSignedInEmail { get; set; } = string.Empty;

    [JsonPropertyName("lastKnownAccountId")]
    public string LastKnownAccountId { get; set; } = string.Empty;

    [JsonPropertyName("lastKnownEdition")]
    public string LastKnownEdition { get; set; } = string.Empty;

    [JsonPropertyName("lastEntitlementSyncUtc")]
    public DateTime? LastEntitlementSyncUtc { get; set; }
}
