namespace InRef.Models.Auth;

/// <summary>
/// The EULA the account server publishes at /v1/legal/eula. Sha256 is the hex digest of the UTF-8
/// Text; PublishedAt is the server's date text.
/// </summary>
public sealed record RegistrationEulaDocument(
    string Version,
    string Sha256,
    string PublishedAt,
    string CompanyName,
    string Title,
    string Text,
    bool InvitationRequired);

/// <summary>
/// Document is set only when Success is true.
/// </summary>
public sealed record RegistrationEulaResult(bool Success, RegistrationEulaDocument? Document, string ErrorMessage);

/// <summary>
/// What the user accepted, sent with the registration. The acceptance time is the server's.
/// </summary>
public sealed record RegistrationEulaAcceptance(bool Accepted, string Version, string Sha256, string Source);
