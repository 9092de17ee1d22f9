using InRef.Models;
using InRef.Services;
using InRef.Services.Crypto;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace InRef.ViewModels;

public sealed partial class BoardViewModel
{
    /// <summary>
    /// Spaces the entries evenly between the first and last ones, which stay where they are. The
    /// list order decides the stacking order, and only the inner entries move vertically. The gap
    /// is the free height divided by the number of intervals. For example, tops 0, 10 and 100 with
    /// heights of 20 each give last.Bottom 120 and occupied height 60, so the gap is (120 - 0 - 60)
    /// / 2 = 30. The middle entry's new top is then 0 + 20 + 30 = 50. With a single entry nothing
    /// moves, because the loop never reaches an inner index.
    /// </summary>
    private static void DistributeVertically(List<(ImageItemViewModel Item, Rect Bounds)> targets)
    {
        Rect first = targets[0].Bounds;
        Rect last = targets[targets.Count - 1].Bounds;
        double occupiedHeight = targets.Sum(target => target.Bounds.Height);
        // With n entries there are n - 1 gaps. The gap comes out negative when the entries
        // together are taller than the span.
        double gap = (last.Bottom - first.Top - occupiedHeight) / (targets.Count - 1);
        // This is the running top where the next entry should start. It advances by each entry's
        // original height plus the gap, whether or not that entry was moved.
        double currentTop = first.Top;
        for (int i = 0; i < targets.Count; i++)
        {
            (ImageItemViewModel item, Rect bounds) = targets[i];
            // The ends are skipped so the overall extent of the group is kept exactly.
            if (i > 0 && i < targets.Count - 1)
            {
                // The move is relative, so the entry keeps its X and only its top lands on
                // currentTop.
                TranslateLayoutRoot(item, 0.0, currentTop - bounds.Top);
            }

            currentTop += bounds.Height + gap;
        }
    }

    /// <summary>
    /// Gives a full, repeatable order for layout commands. Rows come before columns when
    /// verticalFirst is true, and columns before rows otherwise. Z and then Id break ties, so two
    /// items with identical bounds still sort the same way every time.
    /// </summary>
    private static int CompareLayoutItems(
        ImageItemViewModel left,
        Rect leftBounds,
        ImageItemViewModel right,
        Rect rightBounds,
        bool verticalFirst)
    {
        int primaryComparison = verticalFirst
            ? leftBounds.Top.CompareTo(rightBounds.Top)
            : leftBounds.Left.CompareTo(rightBounds.Left);
        if (primaryComparison != 0)
        {
            return primaryComparison;
        }

        int secondaryComparison = verticalFirst
            ? leftBounds.Left.CompareTo(rightBounds.Left)
            : leftBounds.Top.CompareTo(rightBounds.Top);
        if (secondaryComparison != 0)
        {
            return secondaryComparison;
        }

        // Exact coordinate ties fall back to stacking order, and then to Id, so the comparer never
        // reports two distinct items as equal.
        int zComparison = left.Z.CompareTo(right.Z);
        return zComparison == 0 ? left.Id.CompareTo(right.Id) : zComparison;
    }

    /// <summary>
    /// Orders items for auto layout by their outliner sort index. Nullable.Compare puts an item
    /// without an index before any item that has one. Z and then Id break the remaining ties.
    /// </summary>
    private static int CompareAutoLayoutItems(ImageItemViewModel left, ImageItemViewModel right)
    {
        int indexComparison = Nullable.Compare(left.OutlinerSortIndex, right.OutlinerSortIndex);
        if (indexComparison != 0)
        {
            return indexComparison;
        }

        int zComparison = left.Z.CompareTo(right.Z);
        return zComparison == 0 ? left.Id.CompareTo(right.Id) : zComparison;
    }

    /// <summary>
    /// Orders items for a uniform grid row by row and then column by column, using bounds centres
    /// rather than edges. Centres within 0.001 of each other count as the same row or column. For
    /// example, centres at Y 50.0004 and 50.0 fall in the same row, and the X centres decide.
    /// </summary>
    private static int CompareUniformGridItems(
        ImageItemViewModel left,
        Rect leftBounds,
        ImageItemViewModel right,
        Rect rightBounds)
    {
        double verticalDelta = SelectionCentreY(leftBounds) - SelectionCentreY(rightBounds);
        // The tolerance keeps floating-point noise from splitting one row into two.
        if (Math.Abs(verticalDelta) > 0.001)
        {
            return verticalDelta < 0 ? -1 : 1;
        }

        double horizontalDelta = SelectionCentreX(leftBounds) - SelectionCentreX(rightBounds);
        if (Math.Abs(horizontalDelta) > 0.001)
        {
            return horizontalDelta < 0 ? -1 : 1;
        }

        int zComparison = left.Z.CompareTo(right.Z);
        return zComparison == 0 ? left.Id.CompareTo(right.Id) : zComparison;
    }

    /// <summary>
    /// Writes each axis only when it differs from the target by more than LayoutPositionEpsilon. A
    /// position that is already close enough is left untouched, and no setter runs for that axis.
    /// </summary>
    private static void SetLayoutRootPosition(ImageItemViewModel item, double x, double y)
    {
        if (Math.Abs(item.X - x) > LayoutPositionEpsilon)
        {
            item.X = x;
        }

        if (Math.Abs(item.Y - y) > LayoutPositionEpsilon)
        {
            item.Y = y;
        }
    }

    /// <summary>
    /// Moves the item relative to its current position. A delta at or below LayoutPositionEpsilon
    /// on an axis is ignored, so near-zero moves cause no writes.
    /// </summary>
    private static void TranslateLayoutRoot(ImageItemViewModel item, double dx, double dy)
    {
        if (Math.Abs(dx) > LayoutPositionEpsilon)
        {
            item.X += dx;
        }

        if (Math.Abs(dy) > LayoutPositionEpsilon)
        {
            item.Y += dy;
        }
    }

    /// <summary>
    /// Horizontal centre of the bounds. For example, Left 10 and Width 40 give 30.
    /// </summary>
    private static double SelectionCentreX(Rect bounds) => bounds.Left + (bounds.Width * 0.5);

    private static double SelectionCentreY(Rect bounds) => bounds.Top + (bounds.Height * 0.5);

    /// <summary>
    /// The input must already be sorted ascending, because this only indexes into it. An odd count
    /// returns the middle value, so [1, 3, 5] gives 3. An even count averages the two middle
    /// values, so [1, 3, 5, 7] gives (3 + 5) / 2 = 4. An empty list gives 0.
    /// </summary>
    private static double MedianSorted(List<double> sorted)
    {
        if (sorted.Count == 0)
        {
            return 0.0;
        }

        int middle = sorted.Count / 2;
        // The bitwise test (Count & 1) checks whether the count is odd.
        return (sorted.Count & 1) == 1
            ? sorted[middle]
            : (sorted[middle - 1] + sorted[middle]) * 0.5;
    }

    /// <summary>
    /// Holds the session-level lock and permission state. The Has*, Is* and CanEdit* properties
    /// below read straight from it, and OnSecurityStatePropertyChanged forwards its change
    /// notifications under these names.
    /// </summary>
    public BoardSecurityState SecurityState { get; }

    public bool HasBoardAdminPassword => SecurityState.HasAdminPasswordVerifierData;

    public bool HasValidBoardAdminPasswordVerifier => SecurityState.HasAdminPasswordVerifier;

    public bool HasInvalidBoardAdminPasswordVerifier => SecurityState.HasInvalidAdminPasswordVerifier;

    public bool IsBoardSecurityProtected => SecurityState.IsBoardSecurityProtected;

    public bool IsBoardSecurityUnlocked => SecurityState.IsBoardSecurityUnlocked;

    public bool CanEditBoardSecurity => SecurityState.CanEditBoardSecurity;

    public bool CanEditSecuritySettings => SecurityState.CanEditSecuritySettings;

    public bool CanEditHeadingWarning => SecurityState.CanEditHeadingWarning;

    public bool CanEditWatermark => SecurityState.CanEditWatermark;

    /// <summary>
    /// Replaces the security settings from a loaded document. Raising the suppression depth makes
    /// OnSecurityPropertyChanged ignore the resulting property changes, so loading does not mark
    /// the board dirty. The session state is reset only after the settings are fully in place.
    /// </summary>
    public void LoadSecurity(BoardSecuritySettingsDocument settings)
    {
        // This is a counter rather than a flag, so nested suppressed sections stay suppressed
        // until the outermost one finishes.
        _securityEditSuppressionDepth++;
        try
        {
            Security.LoadFromDocument(settings);
        }
        finally
        {
            _securityEditSuppressionDepth--;
        }

        SecurityState.ResetSessionState();
    }

    /// <summary>
    /// Restores the default security settings with change tracking suppressed, in the same way as
    /// LoadSecurity. The board is marked dirty and edited once, and only when the caller asks for
    /// it.
    /// </summary>
    public void ResetSecurityToDefaults(bool markDirty = false)
    {
        _securityEditSuppressionDepth++;
        try
        {
            Security.ResetToDefaults();
        }
        finally
        {
            _securityEditSuppressionDepth--;
        }

        SecurityState.ResetSessionState();
        if (markDirty)
        {
            MarkDirtyAndEdited();
        }
    }

    private void UnlockBoardSecurityForCurrentSession()
    {
        SecurityState.UnlockForCurrentSession();
    }

    /// <summary>
    /// Unlocks the session only when the password matches the stored verifier. A mismatch is
    /// recorded as a failed attempt inside VerifyBoardAdminPassword before false is returned.
    /// </summary>
    public bool TryUnlockBoardSecurityForCurrentSession(string? password)
    {
        if (!VerifyBoardAdminPassword(password))
        {
            return false;
        }

        UnlockBoardSecurityForCurrentSession();
        return true;
    }

    /// <summary>
    /// Every failed check counts as a failed unlock attempt. Callers must not register the failure
    /// a second time.
    /// </summary>
    internal bool VerifyBoardAdminPassword(string? password)
    {
        if (BoardAdminPasswordService.VerifyPassword(Security.AdminPasswordVerifier, password))
        {
            return true;
        }

        RegisterFailedBoardSecurityUnlockAttempt();
        return false;
    }

    public void RegisterFailedBoardSecurityUnlockAttempt()
    {
        SecurityState.RegisterFailedUnlockAttempt();
    }

    public void LockBoardSecurityForCurrentSession()
    {
        SecurityState.LockForCurrentSession();
    }

    public void ResetBoardSecuritySession()
    {
        SecurityState.ResetSessionState();
    }

    public bool HasBoardAdminPasswordVerifier()
        => BoardAdminPasswordService.HasPasswordVerifier(Security.AdminPasswordVerifier);

    public BoardProtectedSettingScope GetConfiguredProtectedScopes()
        => BoardAdminPasswordService.ReadProtectedScopes(Security.ProtectedScopes);

    /// <summary>
    /// Does nothing unless the session may edit the SecuritySettings scope. The requested scopes
    /// are normalised before anything is written, and the mutation then replaces the stored scope
    /// list entirely.
    /// </summary>
    public void SetBoardProtectedScopes(BoardProtectedSettingScope scope, bool markDirty = true)
    {
        if (!CanEditProtectedSettingScope(BoardProtectedSettingScope.SecuritySettings))
        {
            return;
        }

        var normalized = BoardAdminPasswordService.NormalizeProtectedScopes(scope);
        ExecuteSecurityMutation(
            () =>
            {
                // Clearing before adding means the stored list holds only the normalised scopes,
                // with no entries left over from before.
                Security.ProtectedScopes.Clear();
                foreach (var item in BoardAdminPasswordService.WriteProtectedScopes(normalized))
                {
                    Security.ProtectedScopes.Add(item);
                }
            },
            markDirty);
    }

    /// <summary>
    /// Sets the first admin password. It returns false if a verifier already exists or the new
    /// password fails validation; changing an existing password goes through
    /// ChangeBoardAdminPassword instead. The verifier, the enabled flag and the scopes are written
    /// as one suppressed mutation, with a single dirty mark. The session is then unlocked, so the
    /// person who set the password can keep editing.
    /// </summary>
    public bool SetBoardAdminPassword(string? newPassword, BoardProtectedSettingScope protectedScopes = BoardProtectedSettingScope.All)
    {
        // The validation message from TryValidateNewPassword is thrown away here; only the pass or
        // fail result matters.
        if (Security.AdminPasswordVerifier is not null ||
            !BoardAdminPasswordService.TryValidateNewPassword(newPassword, out _))
        {
            return false;
        }

        // The verifier is built before the mutation starts, so the lambda only assigns values.
        var verifier = BoardAdminPasswordService.CreateVerifierDocument(newPassword!);
        var normalizedScopes = BoardAdminPasswordService.NormalizeProtectedScopes(protectedScopes);
        ExecuteSecurityMutation(
            () =>
            {
                Security.AdminPasswordVerifier = verifier;
                Security.AdminProtectionEnabled = true;
                Security.ProtectedScopes.Clear();
                foreach (var item in BoardAdminPasswordService.WriteProtectedScopes(normalizedScopes))
                {
                    Security.ProtectedScopes.Add(item);
                }
            },
            markDirty: true);
        UnlockBoardSecurityForCurrentSession();
        return true;
    }

    /// <summary>
    /// A wrong current password is recorded as a failed unlock attempt, while an invalid new
    /// password just returns false without counting as one. Only the verifier and the enabled flag
    /// change, so the configured protected scopes stay as they were.
    /// </summary>
    public bool ChangeBoardAdminPassword(string? currentPassword, string? newPassword)
    {
        if (!BoardAdminPasswordService.VerifyPassword(Security.AdminPasswordVerifier, currentPassword))
        {
            RegisterFailedBoardSecurityUnlockAttempt();
            return false;
        }

        if (!BoardAdminPasswordService.TryValidateNewPassword(newPassword, out _))
        {
            return false;
        }

        var verifier = BoardAdminPasswordService.CreateVerifierDocument(newPassword!);
        ExecuteSecurityMutation(
            () =>
            {
                Security.AdminPasswordVerifier = verifier;
                Security.AdminProtectionEnabled = true;
            },
            markDirty: true);
        UnlockBoardSecurityForCurrentSession();
        return true;
    }

    /// <summary>
    /// Needs the current password. On success it turns protection off, drops the verifier, clears
    /// all scopes and locks the session state.
    /// </summary>
    public bool RemoveBoardAdminPassword(string? currentPassword)
    {
        if (!BoardAdminPasswordService.VerifyPassword(Security.AdminPasswordVerifier, currentPassword))
        {
            RegisterFailedBoardSecurityUnlockAttempt();
            return false;
        }

        ExecuteSecurityMutation(
            () =>
            {
                Security.AdminProtectionEnabled = false;
                Security.AdminPasswordVerifier = null;
                Security.ProtectedScopes.Clear();
            },
            markDirty: true);
        LockBoardSecurityForCurrentSession();
        return true;
    }

    /// <summary>
    /// Removes protection without a password, but only while the stored verifier data is flagged
    /// invalid. In that case it clears the same fields as RemoveBoardAdminPassword.
    /// </summary>
    internal bool ResetInvalidBoardAdminProtection()
    {
        if (!HasInvalidBoardAdminPasswordVerifier)
        {
            return false;
        }

        ExecuteSecurityMutation(
            () =>
            {
                Security.AdminProtectionEnabled = false;
                Security.AdminPasswordVerifier = null;
                Security.ProtectedScopes.Clear();
            },
            markDirty: true);
        LockBoardSecurityForCurrentSession();
        return true;
    }

    public bool CanEditProtectedSettingScope(BoardProtectedSettingScope scope)
        => SecurityState.CanEditScope(scope);

    public bool IsProtectedSettingScope(BoardProtectedSettingScope scope)
        => SecurityState.IsScopeProtected(scope);

    /// <summary>
    /// Runs a change to the security settings with change tracking suppressed, then marks the board
    /// dirty once if asked. This turns many property notifications into one dirty-and-edited mark.
    /// If the mutation throws, the depth is still restored, but the dirty mark is skipped because
    /// the exception propagates first.
    /// </summary>
    private void ExecuteSecurityMutation(Action mutation, bool markDirty)
    {
        _securityEditSuppressionDepth++;
        try
        {
            mutation();
        }
        finally
        {
            _securityEditSuppressionDepth--;
        }

        if (markDirty)
        {
            MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// Returns early while a suppressed section is running, so direct edits outside those sections
    /// are the only ones that reach the switch. Any of the listed properties marks the board dirty,
    /// without the edited flag that ExecuteSecurityMutation adds. Property names not listed are
    /// ignored.
    /// </summary>
    private void OnSecurityPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_securityEditSuppressionDepth > 0)
        {
            return;
        }

        switch (e.PropertyName)
        {
            case nameof(Security.HeadingEnabled):
            case nameof(Security.WatermarkScale):
            case nameof(Security.HeadingText):
            case nameof(Security.HeadingBackgroundArgb):
            case nameof(Security.HeadingForegroundArgb):
            case nameof(Security.AdminPasswordVerifier):
            case nameof(Security.HeadingBorderArgb):
            case nameof(Security.WatermarkEnabled):
            case nameof(Security.WatermarkOpacity):
            case nameof(Security.WatermarkPadding):
            case nameof(Security.WatermarkMode):
            case nameof(Security.WatermarkText):
            case nameof(Security.WatermarkAnchor):
            case nameof(Security.ProtectedScopes):
            case nameof(Security.WatermarkBackgroundArgb):
            case nameof(Security.WatermarkForegroundArgb):
            case nameof(Security.WatermarkBorderArgb):
            case nameof(Security.WatermarkPackedAssetId):
            case nameof(Security.AdminProtectionEnabled):
            case nameof(Security.WatermarkOriginalFileName):
                MarkDirty();
                break;
        }
    }

    /// <summary>
    /// Translates SecurityState notifications into this view model's property names so bindings
    /// refresh. A null or empty property name is the usual way to say that everything changed. In
    /// that case every wrapper is raised, along with SecurityState itself.
    /// </summary>
    private void OnSecurityStatePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null name is turned into an empty string so that a single Length check covers both
        // cases.
        string propertyName = e.PropertyName ?? string.Empty;
        if (propertyName.Length == 0)
        {
            Raise(nameof(SecurityState));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.HasAdminPasswordVerifierData))
        {
            Raise(nameof(HasBoardAdminPassword));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.HasAdminPasswordVerifier))
        {
            Raise(nameof(HasValidBoardAdminPasswordVerifier));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.HasInvalidAdminPasswordVerifier))
        {
            Raise(nameof(HasInvalidBoardAdminPasswordVerifier));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.IsBoardSecurityProtected))
        {
            Raise(nameof(IsBoardSecurityProtected));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.IsBoardSecurityUnlocked))
        {
            Raise(nameof(IsBoardSecurityUnlocked));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.CanEditBoardSecurity))
        {
            Raise(nameof(CanEditBoardSecurity));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.CanEditSecuritySettings))
        {
            Raise(nameof(CanEditSecuritySettings));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.CanEditHeadingWarning))
        {
            Raise(nameof(CanEditHeadingWarning));
        }

        if (propertyName.Length == 0 || propertyName == nameof(SecurityState.CanEditWatermark))
        {
            Raise(nameof(CanEditWatermark));
        }
    }

    /// <summary>
    /// Moves an item into a folder, or to the root when newFolder is null. The call is ignored if
    /// the target is not a folder kind. Ordinary items skip the cycle checks, because only folders
    /// can contain other entries. The folder state is validated after the change, under this
    /// method's name.
    /// </summary>
    public void SetFolder(ImageItemViewModel item, ImageItemViewModel? newFolder)
    {
        if (newFolder is not null && !OutlinerItemKinds.IsFolder(newFolder.Kind))
        {
            return;
        }

        // A folder cannot be placed inside itself, or inside any folder below it.
        if (OutlinerItemKinds.IsFolder(item.Kind) && newFolder is not null)
        {
            if (item.Id == newFolder.Id)
            {
                return;
            }

            if (WouldCreateFolderCycle(item, newFolder))
            {
                return;
            }
        }

        item.FolderId = newFolder?.Id;
        ValidateOutlinerFolderState(nameof(SetFolder));
    }

    /// <summary>
    /// Walks up from newFolder through the FolderId links. It returns true if folder turns up on
    /// that path, meaning the move would nest folder inside its own descendant. For example, if A
    /// contains B, moving A into B finds B's parent A and returns true. The walk stops with false
    /// at the root, at a missing id, or at a parent that is not a folder.
    /// </summary>
    private bool WouldCreateFolderCycle(ImageItemViewModel folder, ImageItemViewModel newFolder)
    {
        ImageItemViewModel? cursor = newFolder;
        while (cursor is not null)
        {
            if (cursor.Id == folder.Id)
            {
                return true;
            }

            if (!cursor.FolderId.HasValue)
            {
                return false;
            }

            if (!_byId.TryGetValue(cursor.FolderId.Value, out var parent) ||
                !OutlinerItemKinds.IsFolder(parent.Kind))
            {
                return false;
            }

            cursor = parent;
        }

        return false;
    }

    /// <summary>
    /// Resets every outliner filter, the search input and text, and the sort mode to their
    /// defaults. Each field raises its own notification only if it actually changed. The rows are
    /// rebuilt, the summary properties raised and the preferences saved only when at least one
    /// setting changed.
    /// </summary>
    public void ClearOutlinerFilters()
    {
        bool changed = false;
        // Cancelling the debouncer first stops a search that is already waiting from firing after
        // the text has been cleared.
        _outlinerSearchDebouncer.Cancel();
        if (!string.IsNullOrWhiteSpace(_outlinerSearchInput))
        {
            _outlinerSearchInput = string.Empty;
            Raise(nameof(OutlinerSearchInput));
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(_outlinerSearchText))
        {
            _outlinerSearchText = string.Empty;
            Raise(nameof(OutlinerSearchText));
            changed = true;
        }

        if (_outlinerShowSelectionOnly)
        {
            _outlinerShowSelectionOnly = false;
            Raise(nameof(OutlinerShowSelectionOnly));
            changed = true;
        }

        if (_outlinerShowLockedOnly)
        {
            _outlinerShowLockedOnly = false;
            Raise(nameof(OutlinerShowLockedOnly));
            changed = true;
        }

        if (_outlinerShowIssuesOnly)
        {
            _outlinerShowIssuesOnly = false;
            Raise(nameof(OutlinerShowIssuesOnly));
            changed = true;
        }

        if (_outlinerShowHiddenOnly)
        {
            _outlinerShowHiddenOnly = false;
            Raise(nameof(OutlinerShowHiddenOnly));
            changed = true;
        }

        if (_outlinerShowPinnedOnly)
        {
            _outlinerShowPinnedOnly = false;
            Raise(nameof(OutlinerShowPinnedOnly));
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(_outlinerFolderFilterText))
        {
            _outlinerFolderFilterText = string.Empty;
            Raise(nameof(OutlinerFolderFilterText));
            changed = true;
        }

        if (!string.IsNullOrWhiteSpace(_outlinerTagFilterText))
        {
            _outlinerTagFilterText = string.Empty;
            Raise(nameof(OutlinerTagFilterText));
            changed = true;
        }

        // The sort mode feeds two bound properties, so both are raised.
        if (_outlinerSortMode != OutlinerSortMode.Manual)
        {
            _outlinerSortMode = OutlinerSortMode.Manual;
            Raise(nameof(OutlinerSortModeValue));
            Raise(nameof(OutlinerSortAlphabetically));
            changed = true;
        }

        // The kind-filter reset reports its own change, which is OR'ed into the total so that it
        // alone can still trigger the rebuild.
        changed |= ResetOutlinerKindFiltersToDefault();
        if (!changed)
        {
            return;
        }

        IsOutlinerSearchPending = false;
        RebuildOutlinerRows();
        Raise(nameof(HasOutlinerActiveFilter));
        Raise(nameof(OutlinerFilterSummary));
        Raise(nameof(OutlinerEmptyStateText));
        Raise(nameof(OutlinerPerformanceSummary));
        TrySaveOutlinerUiPreferences();
    }

    /// <summary>
    /// Checks whether a drag-and-drop in the outliner may go ahead without changing anything.
    /// RootAppend needs only at least one resolved dragged item. The other placements also need a
    /// target, plus a check on every dragged item for the given placement. Before and After use the
    /// relative-move check.
    /// </summary>
    public bool CanApplyOutlinerManualDrop(IReadOnlyList<Guid> draggedIds, ImageItemViewModel? target, OutlinerDropPlacement placement)
    {
        List<ImageItemViewModel> dragged = ResolveOutlinerDraggedItems(draggedIds);
        if (dragged.Count == 0)
        {
            return false;
        }

        if (placement == OutlinerDropPlacement.RootAppend)
        {
            return true;
        }

        if (target is null)
        {
            return false;
        }

        if (placement == OutlinerDropPlacement.IntoFolder)
        {
            return OutlinerItemKinds.IsFolder(target.Kind) &&
                   dragged.All(item => CanMoveItemIntoFolder(item, target));
        }

        if (placement == OutlinerDropPlacement.IntoParent)
        {
            return OutlinerItemKinds.SupportsCanvasParenting(target.Kind) &&
                   dragged.All(item => CanMoveItemIntoParent(item, target));
        }

        return dragged.All(item => CanMoveItemRelativeToTarget(item, target));
    }

    /// <summary>
    /// Moves the dragged items and renumbers the manual order of the scope they land in. Any item
    /// that is dropped is detached from its old parent and folder first. The items are then
    /// reattached for the chosen placement and placed in order, and the batch flags are set. The
    /// Can check is run again, so any call that fails it changes nothing. The early returns inside
    /// the switch leave without setting the flags.
    /// </summary>
    public bool ApplyOutlinerManualDrop(IReadOnlyList<Guid> draggedIds, ImageItemViewModel? target, OutlinerDropPlacement placement)
    {
        List<ImageItemViewModel> dragged = ResolveOutlinerDraggedItems(draggedIds);
        if (dragged.Count == 0 || !CanApplyOutlinerManualDrop(draggedIds, target, placement))
        {
            return false;
        }

        // The Id set lets the scope lists below exclude the dragged items, so they are not counted
        // twice when they are inserted again.
        HashSet<Guid> draggedIdSet = dragged.Select(item => item.Id).ToHashSet();
        using (BeginOutlinerReactionBatch(false))
        {
            switch (placement)
            {
                case OutlinerDropPlacement.RootAppend:
                    foreach (ImageItemViewModel item in dragged)
                    {
                        // A folder only has its ParentId cleared directly. Other items go through
                        // SetParent.
                        if (OutlinerItemKinds.IsFolder(item.Kind))
                        {
                            item.ParentId = null;
                        }
                        else
                        {
                            SetParent(item, null);
                        }

                        SetFolder(item, null);
                    }

                    {
                        // Root scope: the remaining items keep their order, and the dragged items
                        // are added at the end in the order they were resolved.
                        List<ImageItemViewModel> orderedRootItems = GetManualScopeItems(null, null)
                            .Where(item => !draggedIdSet.Contains(item.Id))
                            .ToList();
                        orderedRootItems.AddRange(dragged);
                        AssignManualSortIndices(orderedRootItems);
                    }
                    break;

                case OutlinerDropPlacement.IntoFolder:
                    if (target is null)
                    {
                        return false;
                    }

                    foreach (ImageItemViewModel item in dragged)
                    {
                        if (OutlinerItemKinds.IsFolder(item.Kind))
                        {
                            item.ParentId = null;
                        }
                        else
                        {
                            SetParent(item, null);
                        }

                        SetFolder(item, target);
                    }

                    {
                        List<ImageItemViewModel> orderedFolderItems = GetManualScopeItems(target.Id, null)
                            .Where(item => !draggedIdSet.Contains(item.Id))
                            .ToList();
                        orderedFolderItems.AddRange(dragged);
                        AssignManualSortIndices(orderedFolderItems);
                    }
                    break;

                case OutlinerDropPlacement.IntoParent:
                    if (target is null)
                    {
                        return false;
                    }

                    foreach (ImageItemViewModel item in dragged)
                    {
                        if (OutlinerItemKinds.IsFolder(item.Kind))
                        {
                            item.ParentId = null;
                        }
                        else
                        {
                            SetParent(item, target);
                        }

                        // The dragged items join the target parent's folder, so parent and child
                        // share a folder scope.
                        SetFolder(item, target.FolderId.HasValue ? FindItem(target.FolderId.Value) : null);
                    }

                    {
                        List<ImageItemViewModel> orderedParentItems = GetManualScopeItems(target.FolderId, target.Id)
                            .Where(item => !draggedIdSet.Contains(item.Id))
                            .ToList();
                        orderedParentItems.AddRange(dragged);
                        AssignManualSortIndices(orderedParentItems);
                    }
                    break;

                case OutlinerDropPlacement.Before:
                case OutlinerDropPlacement.After:
                    if (target is null)
                    {
                        return false;
                    }

                    Guid? scopeFolderId = target.FolderId;
                    // When the target is a folder, its siblings are ordered without a parent
                    // scope.
                    Guid? scopeParentId = OutlinerItemKinds.IsFolder(target.Kind) ? null : target.ParentId;
                    ImageItemViewModel? targetFolder = scopeFolderId.HasValue ? FindItem(scopeFolderId.Value) : null;
                    ImageItemViewModel? targetParent = scopeParentId.HasValue ? FindItem(scopeParentId.Value) : null;

                    foreach (ImageItemViewModel item in dragged)
                    {
                        if (OutlinerItemKinds.IsFolder(item.Kind))
                        {
                            item.ParentId = null;
                        }
                        else
                        {
                            SetParent(item, targetParent);
                        }

                        SetFolder(item, targetFolder);
                    }

                    {
                        List<ImageItemViewModel> orderedTargetItems = GetManualScopeItems(scopeFolderId, scopeParentId)
                            .Where(item => !draggedIdSet.Contains(item.Id))
                            .ToList();
                        // Example: with scope [A, T, B] and X dropped After T, T is found at 1,
                        // the index becomes 2, and the result is [A, T, X, B]. If the target is
                        // not found in the scope, the items go at the end.
                        int targetIndex = orderedTargetItems.FindIndex(item => item.Id == target.Id);
                        if (targetIndex < 0)
                        {
                            targetIndex = orderedTargetItems.Count;
                        }
                        else if (placement == OutlinerDropPlacement.After)
                        {
                            targetIndex++;
                        }

                        orderedTargetItems.InsertRange(targetIndex, dragged);
                        AssignManualSortIndices(orderedTargetItems);
                    }
                    break;

                default:
                    return false;
            }

            // These flags are set inside the batch scope, so the outliner is marked dirty and
            // rebuilt after all the moves rather than once for each one.
            _outlinerReactionNeedsDirty = true;
            _outlinerReactionNeedsRebuild = true;
            return true;
        }
    }

    /// <summary>
    /// Sets every item's expanded flag first and rebuilds the rows only once at the end.
    /// </summary>
    public void SetAllOutlinerExpanded(bool expanded)
    {
        foreach (ImageItemViewModel item in Items)
        {
            item.OutlinerExpanded = expanded;
        }

        RebuildOutlinerRows();
    }

    /// <summary>
    /// Returns false for a missing or non-folder target and for an empty list after duplicates are
    /// removed. Otherwise every item must pass the per-item folder check.
    /// </summary>
    public bool CanMoveItemsIntoFolder(IEnumerable<ImageItemViewModel> items, ImageItemViewModel? folder)
    {
        if (folder is null || !OutlinerItemKinds.IsFolder(folder.Kind))
        {
            return false;
        }

        List<ImageItemViewModel> distinctItems = DistinctExistingOutlinerItems(items).ToList();
        return distinctItems.Count > 0 && distinctItems.All(item => CanMoveItemIntoFolder(item, folder));
    }

    /// <summary>
    /// A null folder is allowed here and moves the items to the root. A non-folder target is
    /// ignored. Each item still goes through SetFolder, so a folder that would create a cycle stays
    /// where it is.
    /// </summary>
    public void MoveItemsToOutlinerFolder(IEnumerable<ImageItemViewModel> items, ImageItemViewModel? folder)
    {
        if (folder is not null && !OutlinerItemKinds.IsFolder(folder.Kind))
        {
            return;
        }

        List<ImageItemViewModel> distinctItems = DistinctExistingOutlinerItems(items).ToList();
        if (distinctItems.Count == 0)
        {
            return;
        }

        using (BeginOutlinerReactionBatch())
        {
            foreach (ImageItemViewModel item in distinctItems)
            {
                SetFolder(item, folder);
            }

            _outlinerReactionNeedsDirty = true;
            _outlinerReactionNeedsRebuild = true;
        }
    }

    /// <summary>
    /// Duplicates are removed first, then every item gets the same pinned value inside one batch,
    /// so the rows are rebuilt and marked dirty once.
    /// </summary>
    public void SetOutlinerPinnedState(IEnumerable<ImageItemViewModel> items, bool pinned)
    {
        List<ImageItemViewModel> distinctItems = DistinctExistingOutlinerItems(items).ToList();
        if (distinctItems.Count == 0)
        {
            return;
        }

        using (BeginOutlinerReactionBatch())
        {
            foreach (ImageItemViewModel item in distinctItems)
            {
                item.OutlinerPinned = pinned;
            }

            _outlinerReactionNeedsDirty = true;
            _outlinerReactionNeedsRebuild = true;
        }
    }

    /// <summary>
    /// Writes the same label colour, or null, to every distinct item inside one batch.
    /// </summary>
    public void SetOutlinerRowLabel(IEnumerable<ImageItemViewModel> items, uint? argb)
    {
        List<ImageItemViewModel> distinctItems = DistinctExistingOutlinerItems(items).ToList();
        if (distinctItems.Count == 0)
        {
            return;
        }

        using (BeginOutlinerReactionBatch())
        {
            foreach (ImageItemViewModel item in distinctItems)
            {
                item.OutlinerRowLabelArgb = argb;
            }

            _outlinerReactionNeedsDirty = true;
            _outlinerReactionNeedsRebuild = true;
        }
    }

    public IReadOnlyList<OutlinerBatchRenamePreviewItem> PreviewBatchRenameOutlinerItems(
        IEnumerable<ImageItemViewModel> items,
        OutlinerBulkRenameOptions options)
        => OutlinerBatchRenamePlanner.Build(this, items, options);

    /// <summary>
    /// Builds the rename plan, then applies it. When options is null, names are kept unique by
    /// default. The method returns the number of items renamed, or 0 if applying the plan fails.
    /// </summary>
    public int BatchRenameOutlinerItems(
        IEnumerable<ImageItemViewModel> items,
        OutlinerBulkRenameOptions options)
    {
        IReadOnlyList<OutlinerBatchRenamePreviewItem> plan = PreviewBatchRenameOutlinerItems(items, options);
        return TryApplyBatchRenamePlan(plan, options?.EnsureUniqueNames ?? true, out int renamed)
            ? renamed
            : 0;
    }

    internal bool TryApplyBatchRenamePlan(
        IReadOnlyList<OutlinerBatchRenamePreviewItem> plan,
        bool ensureUniqueNames,
        out int renamed)
        => OutlinerBatchRenamePlanner.TryApply(this, plan, ensureUniqueNames, out renamed);

    /// <summary>
    /// Opens the same kind of reaction batch that manual drops use.
    /// CompleteOutlinerBatchRenameMutation sets the dirty and rebuild flags, so it belongs inside
    /// this scope before it is disposed.
    /// </summary>
    internal System.IDisposable BeginOutlinerBatchRenameMutation()
        => BeginOutlinerReactionBatch(false);

    internal void CompleteOutlinerBatchRenameMutation()
    {
        _outlinerReactionNeedsDirty = true;
        _outlinerReactionNeedsRebuild = true;
    }

    /// <summary>
    /// Suggests a name for a new folder from the items that are not folders. With no such items it
    /// returns "Folder". When all of them share one type-folder name, ignoring case, that name is
    /// returned. Items of more than one type give "Selection".
    /// </summary>
    public string GetSuggestedOutlinerFolderName(IEnumerable<ImageItemViewModel> items)
    {
        List<ImageItemViewModel> nonFolderItems = DistinctExistingOutlinerItems(items)
            .Where(item => !OutlinerItemKinds.IsFolder(item.Kind))
            .ToList();
        if (nonFolderItems.Count == 0)
        {
            return "Folder";
        }

        List<string> typeFolderNames = nonFolderItems
            .Select(GetOutlinerTypeFolderName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (typeFolderNames.Count == 1)
        {
            return typeFolderNames[0];
        }

        return nonFolderItems.Count == 1
            ? nonFolderItems[0].DisplayName + " Folder"
            : "Selection";
    }
}
