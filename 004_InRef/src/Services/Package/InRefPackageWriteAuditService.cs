namespace InRef.Services.Package;

/// <summary>
/// The check a package write must pass before it is committed: the written file must read back as
/// a board and validate without errors.
/// </summary>
internal static class InRefPackageWriteAuditService
{
    public static InRefPackageWriteAuditResult Audit(
        string path,
        InRefPackageSaveKind saveKind,
        bool verifyBlobHashes,
        string? sourcePackagePath,
        string? basePackagePath)
    {
        var result = new InRefPackageWriteAuditResult { PackagePath = path, SaveKind = saveKind };
        try
        {
            InRefPackageReader.ReadDocument(path);
        }
        catch (Exception ex)
        {
            result.ReadabilityError = "The written package could not be read back: " + ex.Message;
        }

        result.ValidationReport = InRefPackageValidator.Validate(path, verifyBlobHashes);
        return result;
    }
}

internal sealed class InRefPackageWriteAuditResult
{
    public string PackagePath { get; init; } = string.Empty;
    public InRefPackageSaveKind SaveKind { get; init; }
    public string? ReadabilityError { get; set; }
    public InRefPackageValidationReport? ValidationReport { get; set; }

    public bool Success => ReadabilityError == null && ValidationReport is { HasErrors: false };
    public bool HasWarnings => ValidationReport?.HasWarnings == true;

    /// <summary>Status line such as "Saved board.inref (validated)"; verb names the write ("Saved", "Autosaved").</summary>
    public string BuildStatusMessage(string verb)
    {
        var name = Path.GetFileName(PackagePath);
        if (!Success)
        {
            var detail = ReadabilityError
                         ?? ValidationReport?.Issues.FirstOrDefault(issue => issue.Severity == InRefPackageValidationSeverity.Error)?.Message
                         ?? "validation did not run";
            return $"{verb} {name}, but package validation failed: {detail}";
        }

        if (HasWarnings)
        {
            var warnings = ValidationReport!.Issues.Count(issue => issue.Severity == InRefPackageValidationSeverity.Warning);
            return $"{verb} {name} with {warnings} validation warning(s)";
        }

        return $"{verb} {name} (validated)";
    }
}
