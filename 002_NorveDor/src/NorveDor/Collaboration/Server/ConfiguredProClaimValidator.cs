using System.Security.Cryptography;
using System.Text;

namespace NorveDor.Collaboration.Server;

/// <param name="BoardId">Session target used for application-level authorization context.</param>
/// <param name="ProClaim">Opaque proof presented by the paired InRef client.</param>
/// <param name="ClientInstanceId">Pairing identifier; preferred source for Pro identity mapping.</param>
/// <param name="DisplayName">Client-asserted local name; used for identity mapping only when no instance id is given.</param>
public sealed record ProClaimValidationRequest(
    string BoardId,
    string ProClaim,
    string ClientInstanceId,
    string DisplayName);

/// <param name="Succeeded">True when Pro access is active and user mapping was resolved.</param>
/// <param name="UserId">Stable source-user identifier; required on success.</param>
/// <param name="ErrorCode">Stable failure code; required on failure.</param>
/// <param name="ErrorMessage">Operator-facing failure text; required on failure.</param>
public sealed record ProClaimValidationResult(
    bool Succeeded,
    string UserId,
    string ErrorCode,
    string ErrorMessage)
{
    /// <param name="userId">Server-authoritative user identifier.</param>
    public static ProClaimValidationResult Accept(string userId) =>
        new(true, userId, string.Empty, string.Empty);

    /// <param name="code">Stable client-visible rejection code.</param>
    /// <param name="message">Operator-facing rejection message.</param>
    public static ProClaimValidationResult Reject(string code, string message) =>
        new(false, string.Empty, code, message);
}

internal sealed class ConfiguredProClaimValidator(string configuredClaim) : IProClaimValidator
{
    private readonly byte[] _expectedHash = string.IsNullOrEmpty(configuredClaim)
        ? []
        : SHA256.HashData(Encoding.UTF8.GetBytes(configuredClaim));

    public ValueTask<ProClaimValidationResult> ValidateAsync(
        ProClaimValidationRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var suppliedHash = SHA256.HashData(Encoding.UTF8.GetBytes(request.ProClaim ?? string.Empty));
        if (_expectedHash.Length == 0 ||
            !CryptographicOperations.FixedTimeEquals(_expectedHash, suppliedHash))
        {
            return ValueTask.FromResult(ProClaimValidationResult.Reject(
                "pro_required",
                "An active, server-verifiable InRef Pro entitlement is required."));
        }

        var userIdSource = string.IsNullOrWhiteSpace(request.ClientInstanceId)
            ? request.DisplayName
            : request.ClientInstanceId;
        var userIdHash = SHA256.HashData(Encoding.UTF8.GetBytes(userIdSource ?? string.Empty));
        return ValueTask.FromResult(ProClaimValidationResult.Accept("pro-" + Convert.ToHexString(userIdHash.AsSpan(0, 12)).ToLowerInvariant()));
    }
}
