/*
 * Runs the required audit of a written package and decides from its result whether the board state
 * may be finalised.
 */
namespace InRef.Services.Package;

internal static class PackageWriteCommitPolicy
{
    internal static InRefPackageWriteAuditResult AuditRequired(
        string path,
        InRefPackageSaveKind saveKind,
        bool verifyBlobHashes,
        string? sourcePackagePath,
        string? basePackagePath)
    {
        return InRefPackageWriteAuditService.Audit(
            path,
            saveKind,
            verifyBlobHashes,
            sourcePackagePath,
            basePackagePath);
    }

    /// <summary>
    /// Finalising is allowed only when an audit exists and reports success. A null audit blocks it.
    /// </summary>
    internal static bool CanFinalizeBoardState(InRefPackageWriteAuditResult? audit)
    {
        return audit?.Success == true;
    }
}
