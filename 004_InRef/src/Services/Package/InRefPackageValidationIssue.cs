namespace InRef.Services.Package;

/// <summary>One finding of InRefPackageValidator; Code is a stable snake_case key such as "blob_overlap".</summary>
internal sealed class InRefPackageValidationIssue
{
    public InRefPackageValidationSeverity Severity { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
