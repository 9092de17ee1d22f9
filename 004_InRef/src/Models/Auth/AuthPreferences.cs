using System.Text.Json.Serialization;

namespace InRef.Models.Auth;

/// <summary>
/// The auth section of the user preferences: what the sign-in window remembers between runs.
/// No credential is kept here.
/// </summary>
public sealed class AuthPreferences
{
    [JsonPropertyName("rememberEmail")]
    public bool RememberEmail { get; set; } = true;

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

    /// <summary>
    /// "email", "google" or "microsoft".
    /// </summary>
    [JsonPropertyName("preferredSignInMethod")]
    public string PreferredSignInMethod { get; set; } = "email";
}
