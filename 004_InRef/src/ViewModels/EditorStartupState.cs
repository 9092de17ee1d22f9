/*
 * Collects the editor's startup health for display: diagnostic and runtime smoke reports, the
 * outcome of workspace layout restore, layout quarantine, and the last focused surface. Callers
 * push results in through the Apply, Mark, Record and Refresh methods. Every stored property has a
 * private setter that normalizes its value, so these methods are the only way to change state.
 * HealthLevel, RestoreSummary, HealthSummary and FocusSummary are computed from the stored values
 * on each read, so each mutating method ends by raising their change notifications.
 */
using System;
using InRef.Foundation;
using InRef.Services;
using InRef.Workspace;

namespace InRef.ViewModels;

public sealed class EditorStartupState : ObservableObject
{
    /// <summary>
    /// These placeholder strings match the fallbacks used by the setters and Apply methods, so a
    /// field that was never set looks the same as one that was reset.
    /// </summary>
    private string _diagnosticSummary = "Diagnostics pending";
    private string _runtimeSmokeSummary = "Runtime smoke pending";
    private string _layoutRestoreSource = "Pending";
    private string _layoutRestoreState = "Pending";
    private string _layoutRestoreNote = "Awaiting restore";
    private string _lastQuarantinedLayoutPath = string.Empty;
    private string _lastFocusedSurface = string.Empty;
    private int _diagnosticIssueCount;
    private int _runtimeSmokeFailureCount;
    private int _quarantinedLayoutCount;

    public int DiagnosticIssueCount
    {
        get => _diagnosticIssueCount;
        // Negative counts are stored as zero, and the other two counters follow the same rule.
        private set => SetField(ref _diagnosticIssueCount, value < 0 ? 0 : value);
    }

    public string DiagnosticSummary
    {
        get => _diagnosticSummary;
        // Blank or whitespace text falls back to the placeholder, and any other text is stored
        // trimmed. The other summary and layout strings follow this pattern with their own
        // placeholders.
        private set => SetField(ref _diagnosticSummary, string.IsNullOrWhiteSpace(value) ? "Diagnostics pending" : value.Trim());
    }

    public int RuntimeSmokeFailureCount
    {
        get => _runtimeSmokeFailureCount;
        private set => SetField(ref _runtimeSmokeFailureCount, value < 0 ? 0 : value);
    }

    public string RuntimeSmokeSummary
    {
        get => _runtimeSmokeSummary;
        private set => SetField(ref _runtimeSmokeSummary, string.IsNullOrWhiteSpace(value) ? "Runtime smoke pending" : value.Trim());
    }

    public string LayoutRestoreSource
    {
        get => _layoutRestoreSource;
        private set => SetField(ref _layoutRestoreSource, string.IsNullOrWhiteSpace(value) ? "Pending" : value.Trim());
    }

    public string LayoutRestoreState
    {
        get => _layoutRestoreState;
        private set => SetField(ref _layoutRestoreState, string.IsNullOrWhiteSpace(value) ? "Pending" : value.Trim());
    }

    public string LayoutRestoreNote
    {
        get => _layoutRestoreNote;
        private set => SetField(ref _layoutRestoreNote, string.IsNullOrWhiteSpace(value) ? "Awaiting restore" : value.Trim());
    }

    public int QuarantinedLayoutCount
    {
        get => _quarantinedLayoutCount;
        private set => SetField(ref _quarantinedLayoutCount, value < 0 ? 0 : value);
    }

    public string LastQuarantinedLayoutPath
    {
        get => _lastQuarantinedLayoutPath;
        // Null becomes empty, but unlike the summaries this text is neither trimmed nor replaced
        // by a placeholder.
        private set => SetField(ref _lastQuarantinedLayoutPath, value ?? string.Empty);
    }

    public string LastFocusedSurface
    {
        get => _lastFocusedSurface;
        private set => SetField(ref _lastFocusedSurface, value ?? string.Empty);
    }

    public string HealthLevel
    {
        // Checks run in a fixed priority order and the first match wins. A failed restore outranks
        // everything. Any quarantined layout reports Recovered even when diagnostics have issues.
        // Issue or smoke failure counts outrank a fallback restore. Example: state Recovered with
        // 1 issue and no quarantine gives Degraded, the same state with 0 issues gives Recovered,
        // and state Pending with no counts gives Clean.
        get
        {
            // State text is compared case-insensitively, so a state stored as "failed" still gives
            // Attention.
            if (string.Equals(LayoutRestoreState, "Failed", StringComparison.OrdinalIgnoreCase))
            {
                return "Attention";
            }

            if (QuarantinedLayoutCount > 0)
            {
                return "Recovered";
            }

            if (DiagnosticIssueCount > 0 || RuntimeSmokeFailureCount > 0)
            {
                return "Degraded";
            }

            if (string.Equals(LayoutRestoreState, "Recovered", StringComparison.OrdinalIgnoreCase))
            {
                return "Recovered";
            }

            return "Clean";
        }
    }

    public string RestoreSummary => $"{LayoutRestoreState} · {LayoutRestoreSource}";
    public string HealthSummary => $"Startup {HealthLevel} · issues {DiagnosticIssueCount} · smoke failures {RuntimeSmokeFailureCount} · {LayoutRestoreState} · quarantine {QuarantinedLayoutCount}";
    /// <summary>
    /// When no surface is recorded, the summary shows the F6 / Shift+F6 keys as a hint instead.
    /// </summary>
    public string FocusSummary => !string.IsNullOrWhiteSpace(LastFocusedSurface) ? $"Focus {LastFocusedSurface}" : "Focus F6 / Shift+F6";

    public void ApplyDiagnostics(StartupDiagnosticReport? report)
    {
        // A null report resets the count to 0 and the summary to its placeholder instead of
        // keeping the previous values.
        DiagnosticIssueCount = report?.IssueCount ?? 0;
        DiagnosticSummary = report?.Summary ?? "Diagnostics pending";
        RaiseComputed();
    }

    public void ApplyRuntimeSmoke(RuntimeRegressionSmokeRunner.Report? report)
    {
        RuntimeSmokeFailureCount = report?.FailedCount ?? 0;
        RuntimeSmokeSummary = report?.Summary ?? "Runtime smoke pending";
        RaiseComputed();
    }

    public void MarkLayoutRestoreSuccess(string source, bool usedFallback, string? note = null)
    {
        LayoutRestoreSource = source;
        // A fallback restore is stored as Recovered, which HealthLevel reports as Recovered unless
        // a failure, issues or smoke failures rank higher.
        LayoutRestoreState = usedFallback ? "Recovered" : "Restored";
        // A caller's note is used when it has text. Otherwise the default note depends on whether
        // the fallback path was used.
        LayoutRestoreNote = string.IsNullOrWhiteSpace(note)
            ? (usedFallback ? "Fallback layout path applied." : "Primary layout restored cleanly.")
            : note;
        RaiseComputed();
    }

    public void MarkLayoutRestoreFailure(string source, string? reason = null)
    {
        LayoutRestoreSource = source;
        LayoutRestoreState = "Failed";
        LayoutRestoreNote = string.IsNullOrWhiteSpace(reason) ? "Workspace restore failed." : reason;
        RaiseComputed();
    }

    public void RecordLayoutQuarantine(string? quarantinedPath, string reason)
    {
        if (!string.IsNullOrWhiteSpace(quarantinedPath))
        {
            // A blank path keeps the path recorded earlier.
            LastQuarantinedLayoutPath = quarantinedPath;
        }

        // The count is re-read from WorkspaceLayoutService instead of being incremented here, so
        // the stored value is whatever total the service reports.
        RefreshQuarantineCount(WorkspaceLayoutService.GetQuarantinedLayoutCount());
        if (!string.IsNullOrWhiteSpace(reason))
        {
            // A blank reason leaves the note from the last restore call in place.
            LayoutRestoreNote = reason;
        }

        RaiseComputed();
    }

    public void RefreshQuarantineCount(int count)
    {
        QuarantinedLayoutCount = count;
        RaiseComputed();
    }

    public void MarkFocusedSurface(string? surfaceTitle)
    {
        LastFocusedSurface = string.IsNullOrWhiteSpace(surfaceTitle) ? string.Empty : surfaceTitle.Trim();
        // Only FocusSummary depends on the focused surface, so the full RaiseComputed set is not
        // raised here.
        Raise(nameof(FocusSummary));
    }

    /// <summary>
    /// The computed properties have no backing field and notify only through these calls, so any
    /// new computed property has to be listed here too. RuntimeSmokeSummary is a stored property
    /// but is raised here as well.
    /// </summary>
    private void RaiseComputed()
    {
        Raise(nameof(HealthLevel));
        Raise(nameof(RestoreSummary));
        Raise(nameof(HealthSummary));
        Raise(nameof(FocusSummary));
        Raise(nameof(RuntimeSmokeSummary));
    }
}
