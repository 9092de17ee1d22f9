/*
 * Exposes the workspace layout operations as instance members by forwarding loads, saves, deletes,
 * quarantine and recovery lookups to WorkspaceLayoutService, and reads and writes layout-related
 * user preferences through UserPreferencesService.Current. The two named saves also record the
 * saved layout as the active one. Recovery and last-known-good saves leave the active id
 * untouched. Each preference setter persists through UserPreferencesService.Save only when the
 * stored value actually changes, so repeated calls with the same value cause no writes.
 */
using InRef.Workspace;

namespace InRef.Services;

public sealed class EditorLayoutCoordinator
{
    public IReadOnlyList<WorkspaceLayoutDescriptor> GetAvailableLayouts()
        => WorkspaceLayoutService.GetAvailableLayouts();

    /// <summary>
    /// A null, empty or whitespace-only stored id reads as "Default", so callers always get a
    /// usable layout id.
    /// </summary>
    public string ActiveLayoutId =>
        string.IsNullOrWhiteSpace(UserPreferencesService.Current.ActiveWorkspaceLayoutId)
            ? "Default"
            : UserPreferencesService.Current.ActiveWorkspaceLayoutId;

    public bool RestorePreviousLayout => UserPreferencesService.Current.RestorePreviousWorkspaceLayout;

    public bool StartupRecoveryEnabled => UserPreferencesService.Current.WorkspaceStartupRecoveryEnabled;

    public bool HasRecoveryLayout => WorkspaceLayoutService.HasRecoveryLayout();

    public bool HasLastKnownGoodLayout => WorkspaceLayoutService.HasLastKnownGoodLayout();

    public int QuarantinedLayoutCount => WorkspaceLayoutService.GetQuarantinedLayoutCount();

    public WorkspaceLayoutSnapshot LoadActiveLayoutOrDefault()
        => WorkspaceLayoutService.LoadActiveLayoutOrDefault();

    public WorkspaceLayoutSnapshot LoadLayout(string layoutId)
        => WorkspaceLayoutService.LoadLayout(layoutId);

    public WorkspaceLayoutSnapshot CreatePresetLayout(string layoutId)
        => WorkspaceLayoutService.CreatePresetLayout(layoutId);

    public WorkspaceLayoutSnapshot? TryLoadRecoveryLayout()
        => WorkspaceLayoutService.TryLoadRecoveryLayout();

    public WorkspaceLayoutSnapshot? TryLoadLastKnownGoodLayout()
        => WorkspaceLayoutService.TryLoadLastKnownGoodLayout();

    /// <summary>
    /// Reports through out parameters the loaded snapshot, the normalized id, the file path and a
    /// failure reason instead of throwing, so a caller can pass a failing id on to
    /// QuarantineLayout.
    /// </summary>
    public bool TryLoadLayoutForRestore(
        string layoutId,
        out WorkspaceLayoutSnapshot? snapshot,
        out string normalizedId,
        out string? filePath,
        out string? failureReason)
        => WorkspaceLayoutService.TryLoadLayoutForRestore(layoutId, out snapshot, out normalizedId, out filePath, out failureReason);

    public string? QuarantineLayout(string layoutId, string failureReason)
        => WorkspaceLayoutService.QuarantineLayoutFile(layoutId, failureReason);

    public void SaveLayout(WorkspaceLayoutSnapshot snapshot)
    {
        WorkspaceLayoutService.SaveLayout(snapshot);
        // Records the snapshot's own LayoutId, so the active layout follows whatever was just
        // written.
        RememberActiveLayout(snapshot.LayoutId);
    }

    public WorkspaceLayoutSnapshot SaveLayoutAs(WorkspaceLayoutSnapshot snapshot, string layoutId, string displayName)
    {
        var saved = WorkspaceLayoutService.SaveLayoutAs(snapshot, layoutId, displayName);
        // Remembers the id on the returned snapshot rather than the layoutId argument, so any
        // normalization done by the service is what gets stored.
        RememberActiveLayout(saved.LayoutId);
        return saved;
    }

    public void SaveRecoveryLayout(WorkspaceLayoutSnapshot snapshot)
        => WorkspaceLayoutService.SaveRecoveryLayout(snapshot);

    public void SaveLastKnownGoodLayout(WorkspaceLayoutSnapshot snapshot)
        => WorkspaceLayoutService.SaveLastKnownGoodLayout(snapshot);

    public bool DeleteLayout(string layoutId)
        => WorkspaceLayoutService.DeleteLayout(layoutId);

    /// <summary>
    /// Blank input maps to "Default" and other ids are trimmed, so "  Review " is stored as
    /// "Review".
    /// </summary>
    public void RememberActiveLayout(string? layoutId)
    {
        var normalized = string.IsNullOrWhiteSpace(layoutId)
            ? "Default"
            : layoutId.Trim();

        // The comparison ignores case, so changing only the casing of the active id (for example
        // "review" to "Review") is treated as no change and nothing is saved.
        if (string.Equals(UserPreferencesService.Current.ActiveWorkspaceLayoutId, normalized, StringComparison.OrdinalIgnoreCase))
            return;

        UserPreferencesService.Current.ActiveWorkspaceLayoutId = normalized;
        UserPreferencesService.Save();
    }

    public void SetRestorePreviousLayout(bool enabled)
    {
        if (UserPreferencesService.Current.RestorePreviousWorkspaceLayout == enabled)
            return;

        UserPreferencesService.Current.RestorePreviousWorkspaceLayout = enabled;
        UserPreferencesService.Save();
    }

    public void SetStartupRecoveryEnabled(bool enabled)
    {
        if (UserPreferencesService.Current.WorkspaceStartupRecoveryEnabled == enabled)
            return;

        UserPreferencesService.Current.WorkspaceStartupRecoveryEnabled = enabled;
        UserPreferencesService.Save();
    }
}
