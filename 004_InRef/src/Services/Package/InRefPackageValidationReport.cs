/*
 * Holds the outcome of a structural check of a package: counters, flags and paths that the caller
 * sets, plus a list of severity-tagged issues added through Add. HasErrors and HasWarnings rescan
 * that list on every read, so they reflect issues added at any time. BuildSummaryText turns the
 * whole state into a multi-line text report. It always prints the core counters, adds optional
 * lines only when their value is set or positive, and ends with a tally by severity and a capped
 * listing of issues. No checking happens here; the class only stores and formats what other code
 * records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace InRef.Services.Package;

/// <summary>
/// Package structural-validation result.
/// </summary>
internal sealed class InRefPackageValidationReport
{
    public string PackagePath { get; set; } = string.Empty;

    public bool IsPackedPackage { get; set; }

    public int PackageVersion { get; set; }

    public long PackageLength { get; set; }

    /// <summary>
    /// The list itself cannot be replaced, only added to, so every reader sees the same instance
    /// that Add appends to.
    /// </summary>
    public List<InRefPackageValidationIssue> Issues { get; } = new();

    public int TotalAssets { get; set; }

    public int ReferencedAssets { get; set; }

    public int UnreferencedAssets { get; set; }

    public int DuplicateAssetIdGroups { get; set; }

    public int DuplicateContentHashGroups { get; set; }

    public int SharedBlobGroups { get; set; }

    public int CheckpointChainLength { get; set; }

    public int CheckpointCountMismatch { get; set; }

    public long ActiveCheckpointTrailerOffset { get; set; }

    public long TrailingBytesDiscarded { get; set; }

    public int SkippedInvalidCheckpointCandidates { get; set; }

    public int BrokenCheckpointPreviousLinks { get; set; }

    public bool UsedCheckpointRecovery { get; set; }

    public bool FellBackToBaseSnapshot { get; set; }

    public string SelectedReadableStateDescription { get; set; }

    public bool CompactionRecommended { get; set; }

    public InRefPackageSaveKind SaveKind { get; set; }

    public string ResolvedBasePackagePath { get; set; }

    public bool BasePackageExists { get; set; }

    public bool PendingWriteMarkerPresent { get; set; }

    public string PendingWriteMarkerPath { get; set; }

    public int OrphanTempFileCount { get; set; }

    public bool RepairedPackageWritten { get; set; }

    public string RepairedPackagePath { get; set; }

    /// <summary>
    /// Computed on each access by scanning Issues; an empty list gives false, and later calls to
    /// Add change the answer.
    /// </summary>
    public bool HasErrors =>
        Issues.Any(x => x.Severity == InRefPackageValidationSeverity.Error);

    public bool HasWarnings =>
        Issues.Any(x => x.Severity == InRefPackageValidationSeverity.Warning);

    public void Add(
        InRefPackageValidationSeverity severity,
        string code,
        string message)
    {
        // A null code or message is stored as an empty string, so readers of Code and Message
        // never get null; duplicates are kept, not merged.
        Issues.Add(new InRefPackageValidationIssue
        {
            Severity = severity,
            Code = code ?? string.Empty,
            Message = message ?? string.Empty
        });
    }

    public string BuildSummaryText(int maxIssues = 40)
    {
        StringBuilder sb = new();
        // Only the file name is shown. A null, empty or whitespace path prints "(none)" instead.
        string filename = string.IsNullOrWhiteSpace(PackagePath)
            ? "(none)"
            : Path.GetFileName(PackagePath);

        sb.AppendLine($"Package: {filename}");
        sb.AppendLine($"Packed: {(IsPackedPackage ? "Yes" : "No")}");

        // Size and version are skipped when zero or negative, so an unset value shows as absent
        // rather than as 0.
        if (PackageLength > 0)
        {
            sb.AppendLine($"Size: {PackageLength:N0} bytes");
        }

        if (PackageVersion > 0)
        {
            sb.AppendLine($"Version: {PackageVersion}");
        }

        // These counters and the save kind are printed unconditionally, even when zero.
        sb.AppendLine($"Assets: {TotalAssets}");
        sb.AppendLine($"Referenced assets: {ReferencedAssets}");
        sb.AppendLine($"Unreferenced assets: {UnreferencedAssets}");
        sb.AppendLine($"Duplicate asset-id groups: {DuplicateAssetIdGroups}");
        sb.AppendLine($"Duplicate content-hash groups: {DuplicateContentHashGroups}");
        sb.AppendLine($"Shared blob groups: {SharedBlobGroups}");
        sb.AppendLine($"Save kind: {SaveKind}");
        sb.AppendLine($"Checkpoint chain length: {CheckpointChainLength}");

        if (!string.IsNullOrWhiteSpace(SelectedReadableStateDescription))
        {
            sb.AppendLine($"Readable state: {SelectedReadableStateDescription}");
        }

        if (ActiveCheckpointTrailerOffset > 0)
        {
            sb.AppendLine(
                $"Active checkpoint trailer offset: {ActiveCheckpointTrailerOffset:N0}");
        }

        // The two recovery flags are checked independently, so if both are set, both lines appear.
        if (UsedCheckpointRecovery)
        {
            sb.AppendLine("Checkpoint recovery: latest valid checkpoint selected");
        }

        if (FellBackToBaseSnapshot)
        {
            sb.AppendLine("Checkpoint recovery: base snapshot fallback");
        }

        if (TrailingBytesDiscarded > 0)
        {
            sb.AppendLine(
                $"Trailing bytes discarded: {TrailingBytesDiscarded:N0}");
        }

        if (SkippedInvalidCheckpointCandidates > 0)
        {
            sb.AppendLine(
                $"Invalid checkpoint candidates skipped: {SkippedInvalidCheckpointCandidates}");
        }

        if (BrokenCheckpointPreviousLinks > 0)
        {
            sb.AppendLine(
                $"Broken checkpoint previous-links: {BrokenCheckpointPreviousLinks}");
        }

        if (CheckpointCountMismatch > 0)
        {
            sb.AppendLine($"Checkpoint count mismatch: {CheckpointCountMismatch}");
        }

        if (!string.IsNullOrWhiteSpace(ResolvedBasePackagePath))
        {
            sb.AppendLine(
                $"Base package: {ResolvedBasePackagePath} ({(BasePackageExists ? "found" : "missing")})");
        }

        // Both the flag and a nonblank path are required; a path without the flag, or the flag
        // without a path, prints nothing.
        if (PendingWriteMarkerPresent && !string.IsNullOrWhiteSpace(PendingWriteMarkerPath))
        {
            sb.AppendLine($"Pending write marker: {PendingWriteMarkerPath}");
        }

        if (OrphanTempFileCount > 0)
        {
            sb.AppendLine($"Temporary sidecars detected: {OrphanTempFileCount}");
        }

        if (CompactionRecommended)
        {
            sb.AppendLine("Maintenance: a clean compact/rewrite is recommended");
        }

        if (RepairedPackageWritten && !string.IsNullOrWhiteSpace(RepairedPackagePath))
        {
            sb.AppendLine(
                $"Repaired package: {Path.GetFileName(RepairedPackagePath)}");
        }

        // Three separate passes over Issues, one per severity, feed the tally line.
        int errors = Issues.Count(x => x.Severity == InRefPackageValidationSeverity.Error);
        int warnings = Issues.Count(x => x.Severity == InRefPackageValidationSeverity.Warning);
        int info = Issues.Count(x => x.Severity == InRefPackageValidationSeverity.Info);

        sb.AppendLine(
            $"Issues: {errors} error(s), {warnings} warning(s), {info} info item(s)");

        // Math.Max keeps at least one issue listed even when maxIssues is zero or negative. With
        // 55 issues and the default 40, the first 40 are printed in insertion order.
        foreach (InRefPackageValidationIssue issue in Issues.Take(Math.Max(1, maxIssues)))
        {
            // Any severity other than Error or Warning is labelled INF.
            string severity =
                issue.Severity == InRefPackageValidationSeverity.Error ? "ERR" :
                issue.Severity == InRefPackageValidationSeverity.Warning ? "WRN" :
                "INF";

            sb.AppendLine($"[{severity}] {issue.Code}: {issue.Message}");
        }

        // Continuing the example, 55 issues against a cap of 40 prints "... 15 more issue(s)
        // omitted."
        if (Issues.Count > maxIssues)
        {
            sb.AppendLine($"... {Issues.Count - maxIssues} more issue(s) omitted.");
        }

        // TrimEnd drops the trailing line break left by the last AppendLine, so callers get text
        // without a final newline.
        return sb.ToString().TrimEnd();
    }
}
