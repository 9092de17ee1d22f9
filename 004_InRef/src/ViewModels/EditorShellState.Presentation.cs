/*
 * Holds the editor shell's status-bar and layout state for data binding. Several status sources
 * compete for the single status line: a blocking message first, then a running activity, then a
 * transient message, then a context summary, with plain status text last. Each setter only goes on
 * when SetField returns true, and then calls a chain of Raise helpers so every derived display
 * property is re-announced together. Layout toggles write each change to UserPreferencesService
 * and save at once, while LoadFromPreferences fills the same fields without saving. Status hints
 * are reconciled in place by SetStatusHints and exposed through a cached, size-capped array.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using InRef.Foundation;
using InRef.Services;
using InRef.Systems.Shell.Application;

namespace InRef.ViewModels;

public sealed class EditorShellState : ObservableObject
{
    /// <summary>
    /// Starts as "Ready", and the StatusText setter maps blank input back to "Ready", so this field
    /// is never empty.
    /// </summary>
    private string _statusText = "Ready";
    private string _statusContextLabel = string.Empty;
    private string _statusContextSummary = string.Empty;
    /// <summary>
    /// Blocking text and its active flag are stored apart; HasBlockingStatus needs both, so a flag
    /// set with blank text counts as no blocking status.
    /// </summary>
    private string _blockingStatusText = string.Empty;
    /// <summary>
    /// Defaults to Error, the same value ClearBlockingStatus restores.
    /// </summary>
    private EditorStatusMessageTone _blockingStatusTone = EditorStatusMessageTone.Error;
    private bool _isBlockingStatusActive;
    private string _transientStatusText = string.Empty;
    private EditorStatusMessageTone _transientStatusTone;
    private string _statusSelectionSummary = string.Empty;
    private string _statusPassiveSummary = string.Empty;
    /// <summary>
    /// When false, VisibleStatusPassiveSummary stays empty whatever else is shown.
    /// </summary>
    private bool _statusPassiveSummaryEnabled = true;

    public string StatusText
    {
        get => _statusText;
        // Blank input becomes "Ready" before the comparison, so assigning "" while the text is
        // already "Ready" raises nothing.
        set
        {
            if (!SetField(
                    ref _statusText,
                    string.IsNullOrWhiteSpace(value) ? "Ready" : value,
                    nameof(StatusText)))
                return;
            // StatusText is only the last fallback of StatusDisplayText, so only the display pair
            // is re-announced.
            RaiseStatusPresentationChanged();
        }
    }
    public string StatusContextLabel
    {
        get => _statusContextLabel;
        set
        {
            if (!SetField(ref _statusContextLabel, value ?? string.Empty, nameof(StatusContextLabel)))
                return;

            // The label does not feed StatusDisplayText, but a non-blank label hides the passive
            // summary, so the passive chain must be refreshed.
            Raise(nameof(HasStatusContextLabel));
            RaisePassivePresentationChanged();
        }
    }
    public bool HasStatusContextLabel => !string.IsNullOrWhiteSpace(StatusContextLabel);
    public string StatusContextSummary
    {
        get => _statusContextSummary;
        set
        {
            if (!SetField(ref _statusContextSummary, value ?? string.Empty, nameof(StatusContextSummary)))
                return;
            // The context summary is fourth in StatusDisplayText's order, ahead of StatusText.
            RaiseStatusPresentationChanged();
        }
    }

    public string BlockingStatusText
    {
        get => _blockingStatusText;
        set
        {
            if (!SetField(ref _blockingStatusText, value ?? string.Empty, nameof(BlockingStatusText)))
                return;
            // A text change can flip HasBlockingStatus, which affects display text, the visible
            // selection summary, the passive summary and the hint count, so the full blocking
            // cascade runs.
            RaiseBlockingStatusChanged();
        }
    }

    public EditorStatusMessageTone BlockingStatusTone
    {
        get => _blockingStatusTone;
        set
        {
            if (!SetField(ref _blockingStatusTone, value, nameof(BlockingStatusTone)))
                return;
            // Tone feeds only StatusDisplayToneName, so only the display pair needs refreshing.
            RaiseStatusPresentationChanged();
        }
    }
    public bool IsBlockingStatusActive
    {
        get => _isBlockingStatusActive;
        set
        {
            if (!SetField(ref _isBlockingStatusActive, value, nameof(IsBlockingStatusActive)))
                return;
            RaiseBlockingStatusChanged();
        }
    }

    /// <summary>
    /// With the flag true but blank text this is false, and every consumer then behaves as if
    /// nothing is blocking.
    /// </summary>
    public bool HasBlockingStatus => IsBlockingStatusActive &&
                                     !string.IsNullOrWhiteSpace(BlockingStatusText);

    public string TransientStatusText
    {
        get => _transientStatusText;
        set
        {
            if (!SetField(ref _transientStatusText, value ?? string.Empty, nameof(TransientStatusText)))
                return;
            // A text change can flip HasTransientStatus, which changes both the display text and
            // whether the passive summary may show.
            RaiseTransientStatusChanged();
        }
    }

    public EditorStatusMessageTone TransientStatusTone
    {
        get => _transientStatusTone;
        set
        {
            if (!SetField(ref _transientStatusTone, value, nameof(TransientStatusTone)))
                return;
            RaiseStatusPresentationChanged();
        }
    }
    private bool _isTransientStatusActive;
    public bool IsTransientStatusActive
    {
        get => _isTransientStatusActive;
        set
        {
            if (!SetField(ref _isTransientStatusActive, value, nameof(IsTransientStatusActive)))
                return;
            RaiseTransientStatusChanged();
        }
    }

    /// <summary>
    /// Same two-part rule as HasBlockingStatus: the flag alone is not enough without non-blank
    /// text.
    /// </summary>
    public bool HasTransientStatus => IsTransientStatusActive &&
                                      !string.IsNullOrWhiteSpace(TransientStatusText);

    /// <summary>
    /// Returns the first source that applies: blocking text, active activity text, transient text,
    /// non-blank context summary, then StatusText. For example, with no blocking status, an
    /// activity "Saving" and a transient "Copied", the result is "Saving". The last branch maps any
    /// casing of "ready" to "Ready".
    /// </summary>
    public string StatusDisplayText
    {
        get
        {
            if (HasBlockingStatus)
                return BlockingStatusText;
            if (IsStatusActivityActive)
                return StatusActivityText;
            if (HasTransientStatus)
                return TransientStatusText;
            if (!string.IsNullOrWhiteSpace(StatusContextSummary))
                return StatusContextSummary;
            return string.IsNullOrWhiteSpace(StatusText) ||
                    string.Equals(StatusText, "Ready", StringComparison.OrdinalIgnoreCase)
                ? "Ready"
                : StatusText;
        }
    }

    public string StatusDisplayToneName
    {
        get
        {
            // Only blocking and transient messages carry a tone; any other source reports Neutral.
            var tone = HasBlockingStatus
                ? BlockingStatusTone
                : HasTransientStatus
                    ? TransientStatusTone
                    : EditorStatusMessageTone.Neutral;
            return tone.ToString();
        }
    }
    public void ShowBlockingStatus(
        string value,
        EditorStatusMessageTone tone = EditorStatusMessageTone.Error)
    {
        // Text is trimmed before storing, so whitespace-only input leaves the flag false and the
        // message hidden.
        var normalized = (value ?? string.Empty).Trim();
        BlockingStatusText = normalized;
        BlockingStatusTone = tone;
        // The flag is set last, so when it flips the cascade it raises already sees the new text
        // and tone.
        IsBlockingStatusActive = !string.IsNullOrWhiteSpace(normalized);
    }

    public void ClearBlockingStatus()
    {
        // Dropping the flag first makes HasBlockingStatus false before the text and tone are
        // reset.
        IsBlockingStatusActive = false;
        BlockingStatusText = string.Empty;
        BlockingStatusTone = EditorStatusMessageTone.Error;
    }

    public void ShowTransientStatus(
        string value,
        EditorStatusMessageTone tone = EditorStatusMessageTone.Neutral)
    {
        // Same normalisation as ShowBlockingStatus: trimmed text, with the flag true only for
        // non-blank text.
        var normalized = (value ?? string.Empty).Trim();
        TransientStatusText = normalized;
        TransientStatusTone = tone;
        IsTransientStatusActive = !string.IsNullOrWhiteSpace(normalized);
    }

    public void ClearTransientStatus()
    {
        // Resets the tone to Neutral, which is also the default tone of ShowTransientStatus.
        IsTransientStatusActive = false;
        TransientStatusText = string.Empty;
        TransientStatusTone = EditorStatusMessageTone.Neutral;
    }
    public string StatusSelectionSummary
    {
        get => _statusSelectionSummary;
        set
        {
            if (!SetField(
                    ref _statusSelectionSummary,
                    value ?? string.Empty,
                    nameof(StatusSelectionSummary)))
                return;
            // The selection summary drives its own visible form, the supplementary text and the
            // passive summary's visibility.
            RaiseSelectionPresentationChanged();
        }
    }

    public bool HasStatusSelectionSummary =>
        !string.IsNullOrWhiteSpace(StatusSelectionSummary);

    /// <summary>
    /// Hidden while a blocking message or an activity is shown, but not hidden by a transient
    /// message.
    /// </summary>
    public string VisibleStatusSelectionSummary =>
        HasBlockingStatus || IsStatusActivityActive ? string.Empty : StatusSelectionSummary;

    public bool HasVisibleStatusSelectionSummary =>
        !string.IsNullOrWhiteSpace(VisibleStatusSelectionSummary);
    public string StatusPassiveSummary
    {
        get => _statusPassiveSummary;
        set
        {
            if (!SetField(
                    ref _statusPassiveSummary,
                    value ?? string.Empty,
                    nameof(StatusPassiveSummary)))
            {
                return;
            }

            RaisePassivePresentationChanged();
        }
    }

    public bool HasStatusPassiveSummary =>
        !string.IsNullOrWhiteSpace(StatusPassiveSummary);

    public bool StatusPassiveSummaryEnabled
    {
        get => _statusPassiveSummaryEnabled;
        set
        {
            if (!SetField(
                    ref _statusPassiveSummaryEnabled,
                    value,
                    nameof(StatusPassiveSummaryEnabled)))
            {
                return;
            }

            RaisePassivePresentationChanged();
        }
    }

    /// <summary>
    /// Shown only when enabled and nothing else claims the space: no blocking, activity or
    /// transient status, no context label and no visible selection summary. For example, a
    /// non-blank StatusContextLabel alone hides it.
    /// </summary>
    public string VisibleStatusPassiveSummary =>
        StatusPassiveSummaryEnabled &&
        !HasBlockingStatus &&
        !IsStatusActivityActive &&
        !HasTransientStatus &&
        !HasStatusContextLabel &&
        !HasVisibleStatusSelectionSummary
            ? StatusPassiveSummary
            : string.Empty;

    public bool HasVisibleStatusPassiveSummary =>
        !string.IsNullOrWhiteSpace(VisibleStatusPassiveSummary);
    /// <summary>
    /// Items are kept and moved in place by SetStatusHints instead of being replaced, so bound item
    /// views can persist across updates.
    /// </summary>
    public ObservableCollection<EditorStatusHintViewModel> StatusHints { get; } = new();
    public bool HasStatusHints => StatusHints.Count > 0;
    /// <summary>
    /// Cache of the last visible slice; GetVisibleStatusHints returns this same array while its
    /// contents are unchanged, which lets callers detect changes by reference.
    /// </summary>
    private EditorStatusHintViewModel[] _visibleStatusHints =
        Array.Empty<EditorStatusHintViewModel>();
    /// <summary>
    /// The _published fields hold the values last announced, so RaiseHintPresentationChanged raises
    /// a property only when its value differs.
    /// </summary>
    private EditorStatusHintViewModel[] _publishedVisibleStatusHints =
        Array.Empty<EditorStatusHintViewModel>();
    private bool _publishedHasStatusHints;
    private bool _publishedHasVisibleStatusHints;
    private bool _publishedHasContextualStatusHints;
    private bool _compactStatusHints = true;

    public bool CompactStatusHints
    {
        get => _compactStatusHints;
        set
        {
            if (!SetField(ref _compactStatusHints, value, nameof(CompactStatusHints)))
                return;
            RaiseHintPresentationChanged();
        }
    }

    public IEnumerable<EditorStatusHintViewModel> VisibleStatusHints =>
        GetVisibleStatusHints();

    private EditorStatusHintViewModel[] GetVisibleStatusHints()
    {
        // No hints show while blocking; otherwise at most 10 in compact mode and 14 otherwise. For
        // example, 12 hints give 10 when compact and 12 when not.
        var visibleCount = HasBlockingStatus
            ? 0
            : Math.Min(StatusHints.Count, CompactStatusHints ? 10 : 14);
        // The cached array is reused when it has the same length and the same item references in
        // the same order.
        if (_visibleStatusHints.Length == visibleCount)
        {
            var unchanged = true;
            for (var index = 0; index < visibleCount; index++)
            {
                if (!ReferenceEquals(_visibleStatusHints[index], StatusHints[index]))
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
                return _visibleStatusHints;
        }

        // A new array is built and stored only when the visible set has changed, which is what the
        // reference check in RaiseHintPresentationChanged depends on.
        var visible = visibleCount == 0
            ? Array.Empty<EditorStatusHintViewModel>()
            : new EditorStatusHintViewModel[visibleCount];
        for (var index = 0; index < visibleCount; index++)
            visible[index] = StatusHints[index];
        return _visibleStatusHints = visible;
    }
    /// <summary>
    /// Calling GetVisibleStatusHints may refresh the cache as a side effect.
    /// </summary>
    public bool HasVisibleStatusHints => GetVisibleStatusHints().Length > 0;
    /// <summary>
    /// True when any visible hint has an ActionId other than the three general commands, compared
    /// ignoring case; a null ActionId counts as contextual because it matches none of them.
    /// </summary>
    public bool HasContextualStatusHints => VisibleStatusHints.Any(hint =>
        !string.Equals(hint.ActionId, "app.command_search",
            StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(hint.ActionId, "file.save", StringComparison.OrdinalIgnoreCase) &&
        !string.Equals(hint.ActionId, "file.open", StringComparison.OrdinalIgnoreCase));

    public void SetStatusHints(IEnumerable<EditorStatusHintSpec>? hints)
    {
        // Drops null hints and hints with a blank StableId, a blank description or no key tokens,
        // then keeps the first hint for each StableId ignoring case. GroupBy keeps groups in order
        // of first appearance, so the input order survives. A null argument yields no specs and
        // clears the collection.
        var specs = (hints ?? Array.Empty<EditorStatusHintSpec>())
            .Where(hint =>
                hint is not null &&
                !string.IsNullOrWhiteSpace(hint.StableId) &&
                !string.IsNullOrWhiteSpace(hint.Description) &&
                hint.KeyTokens.Count > 0)
            .GroupBy(hint => hint.StableId, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToArray();

        // Reconciles StatusHints so that position index holds the item for specs[index]; positions
        // before index already match, so the search starts at index. For example, existing [A,B,C]
        // with specs [C,A]: C moves from 2 to 0 giving [C,A,B], A is already at 1, and the
        // trailing B is removed.
        for (var index = 0; index < specs.Length; index++)
        {
            var spec = specs[index];
            var existingIndex = -1;
            for (var search = index; search < StatusHints.Count; search++)
            {
                if (!string.Equals(
                        StatusHints[search].StableId,
                        spec.StableId,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                existingIndex = search;
                break;
            }

            if (existingIndex < 0)
            {
                // A fresh view model is inserted empty and filled by Apply below.
                StatusHints.Insert(index, new EditorStatusHintViewModel());
            }
            else if (existingIndex != index)
            {
                StatusHints.Move(existingIndex, index);
            }

            // Apply runs for reused items too, so changed descriptions or keys on a kept StableId
            // are picked up.
            StatusHints[index].Apply(spec);
        }

        // Whatever is left past the spec count matched no spec, so it is trimmed from the end.
        while (StatusHints.Count > specs.Length)
            StatusHints.RemoveAt(StatusHints.Count - 1);

        // The collection was edited directly, so the cached visible slice and the hint flags are
        // re-evaluated and announced here.
        RaiseHintPresentationChanged();
    }
    private string _toastText = string.Empty;

    public string ToastText
    {
        get => _toastText;
        // Toast and console state raise only their own change, as nothing else in this class
        // derives from them.
        set => SetField(ref _toastText, value ?? string.Empty, nameof(ToastText));
    }
    private bool _isToastVisible;

    public bool IsToastVisible
    {
        get => _isToastVisible;
        set => SetField(ref _isToastVisible, value, nameof(IsToastVisible));
    }

    private bool _isConsoleOpen;

    public bool IsConsoleOpen
    {
        get => _isConsoleOpen;
        set => SetField(ref _isConsoleOpen, value, nameof(IsConsoleOpen));
    }
    private bool _isSidebarOpen = true;
    public bool IsSidebarOpen
    {
        get => _isSidebarOpen;
        set
        {
            // This and each layout or display toggle below write through to
            // UserPreferencesService.Current and save immediately, but only when the value
            // actually changed.
            if (!SetField(ref _isSidebarOpen, value, nameof(IsSidebarOpen)))
                return;
            UserPreferencesService.Current.SidebarOpen = value;
            UserPreferencesService.Save();
        }
    }
    private bool _isAutoHideUiEnabled;

    public bool IsAutoHideUiEnabled
    {
        get => _isAutoHideUiEnabled;
        set
        {
            if (!SetField(ref _isAutoHideUiEnabled, value, nameof(IsAutoHideUiEnabled)))
                return;
            UserPreferencesService.Current.AutoHideUi = value;
            UserPreferencesService.Save();
        }
    }
    private bool _isOutlinerExpanded = true;
    public bool IsOutlinerExpanded
    {
        get => _isOutlinerExpanded;
        set
        {
            if (!SetField(ref _isOutlinerExpanded, value, nameof(IsOutlinerExpanded)))
                return;
            UserPreferencesService.Current.OutlinerExpanded = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideToolRail = true;
    public bool AutoHideToolRail
    {
        get => _autoHideToolRail;
        set
        {
            if (!SetField(ref _autoHideToolRail, value, nameof(AutoHideToolRail)))
                return;
            UserPreferencesService.Current.AutoHideToolRail = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideOutliner = true;
    public bool AutoHideOutliner
    {
        get => _autoHideOutliner;
        set
        {
            if (!SetField(ref _autoHideOutliner, value, nameof(AutoHideOutliner)))
                return;
            UserPreferencesService.Current.AutoHideOutliner = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideOutlinerWhileVaultOpen = true;
    public bool AutoHideOutlinerWhileVaultOpen
    {
        get => _autoHideOutlinerWhileVaultOpen;
        set
        {
            if (!SetField(ref _autoHideOutlinerWhileVaultOpen, value, nameof(AutoHideOutlinerWhileVaultOpen)))
                return;
            UserPreferencesService.Current.AutoHideOutlinerWhileVaultOpen = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideStatusBar = true;
    public bool AutoHideStatusBar
    {
        get => _autoHideStatusBar;
        set
        {
            if (!SetField(ref _autoHideStatusBar, value, nameof(AutoHideStatusBar)))
                return;
            UserPreferencesService.Current.AutoHideStatusBar = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideTopBar = true;
    public bool AutoHideTopBar
    {
        get => _autoHideTopBar;
        set
        {
            if (!SetField(ref _autoHideTopBar, value, nameof(AutoHideTopBar)))
                return;
            UserPreferencesService.Current.AutoHideTopBar = value;
            UserPreferencesService.Save();
        }
    }
    private bool _autoHideDocumentTabs = true;
    public bool AutoHideDocumentTabs
    {
        get => _autoHideDocumentTabs;
        set
        {
            if (!SetField(ref _autoHideDocumentTabs, value, nameof(AutoHideDocumentTabs)))
                return;
            UserPreferencesService.Current.AutoHideDocumentTabs = value;
            UserPreferencesService.Save();
        }
    }
    private bool _isStatusBarVisible = true;
    public bool IsStatusBarVisible
    {
        get => _isStatusBarVisible;
        set
        {
            if (!SetField(ref _isStatusBarVisible, value, nameof(IsStatusBarVisible)))
                return;
            // The preference field is named ShowStatusBar, not IsStatusBarVisible;
            // LoadFromPreferences reads the same field back.
            UserPreferencesService.Current.ShowStatusBar = value;
            UserPreferencesService.Save();
        }
    }
    private bool _showOutlinerVisibilityColumn = true;
    public bool ShowOutlinerVisibilityColumn
    {
        get => _showOutlinerVisibilityColumn;
        set
        {
            if (!SetField(ref _showOutlinerVisibilityColumn, value, nameof(ShowOutlinerVisibilityColumn)))
                return;
            // The outliner column toggles map to preference fields prefixed OutlinerShow, not to
            // the property names.
            UserPreferencesService.Current.OutlinerShowVisibilityColumn = value;
            UserPreferencesService.Save();
        }
    }
    private bool _showOutlinerSelectabilityColumn = true;
    public bool ShowOutlinerSelectabilityColumn
    {
        get => _showOutlinerSelectabilityColumn;
        set
        {
            if (!SetField(ref _showOutlinerSelectabilityColumn, value, nameof(ShowOutlinerSelectabilityColumn)))
                return;
            UserPreferencesService.Current.OutlinerShowSelectabilityColumn = value;
            UserPreferencesService.Save();
        }
    }
    private bool _showOutlinerLockColumn = true;
    public bool ShowOutlinerLockColumn
    {
        get => _showOutlinerLockColumn;
        set
        {
            if (!SetField(ref _showOutlinerLockColumn, value, nameof(ShowOutlinerLockColumn)))
                return;
            UserPreferencesService.Current.OutlinerShowLockColumn = value;
            UserPreferencesService.Save();
        }
    }
    private bool _showOutlinerStatusBadges = true;
    public bool ShowOutlinerStatusBadges
    {
        get => _showOutlinerStatusBadges;
        set
        {
            if (!SetField(ref _showOutlinerStatusBadges, value, nameof(ShowOutlinerStatusBadges)))
                return;
            UserPreferencesService.Current.OutlinerShowStatusBadges = value;
            UserPreferencesService.Save();
        }
    }
    private bool _imageRoundedCorners = true;
    public bool ImageRoundedCorners
    {
        get => _imageRoundedCorners;
        set
        {
            if (!SetField(ref _imageRoundedCorners, value, nameof(ImageRoundedCorners)))
                return;
            UserPreferencesService.Current.ImageRoundedCorners = value;
            UserPreferencesService.Save();
        }
    }
    private bool _imageLabelShowExtensions;
    public bool ImageLabelShowExtensions
    {
        get => _imageLabelShowExtensions;
        set
        {
            if (!SetField(ref _imageLabelShowExtensions, value, nameof(ImageLabelShowExtensions)))
                return;
            UserPreferencesService.Current.ImageLabelShowExtensions = value;
            UserPreferencesService.Save();
        }
    }
    private bool _imageFramesEnabled = true;
    public bool ImageFramesEnabled
    {
        get => _imageFramesEnabled;
        set
        {
            if (!SetField(ref _imageFramesEnabled, value, nameof(ImageFramesEnabled)))
                return;
            UserPreferencesService.Current.ImageFramesEnabled = value;
            UserPreferencesService.Save();
        }
    }
    private bool _showTransformPaneInDetails;
    public bool ShowTransformPaneInDetails
    {
        get => _showTransformPaneInDetails;
        set
        {
            if (!SetField(ref _showTransformPaneInDetails, value, nameof(ShowTransformPaneInDetails)))
                return;
            UserPreferencesService.Current.ShowTransformPaneInDetails = value;
            UserPreferencesService.Save();
        }
    }
    private bool _debugSegmentationDrawClip;
    public bool DebugSegmentationDrawClip
    {
        get => _debugSegmentationDrawClip;
        set
        {
            if (!SetField(ref _debugSegmentationDrawClip, value, nameof(DebugSegmentationDrawClip)))
                return;
            UserPreferencesService.Current.DebugSegmentationDrawClip = value;
            UserPreferencesService.Save();
        }
    }

    private bool _debugSegmentationShowHoverLabel;
    public bool DebugSegmentationShowHoverLabel
    {
        get => _debugSegmentationShowHoverLabel;
        set
        {
            if (!SetField(ref _debugSegmentationShowHoverLabel, value, nameof(DebugSegmentationShowHoverLabel)))
                return;
            UserPreferencesService.Current.DebugSegmentationShowHoverLabel = value;
            UserPreferencesService.Save();
        }
    }

    public void LoadFromPreferences()
    {
        // Assigns backing fields directly instead of through setters, so loading neither saves
        // preferences back nor runs each setter's cascade. If reading throws, the exception is
        // swallowed and the remaining fields keep their current values.
        try
        {
            var preferences = UserPreferencesService.Current;
            _isSidebarOpen = preferences.SidebarOpen;
            _isAutoHideUiEnabled = preferences.AutoHideUi;
            _autoHideToolRail = preferences.AutoHideToolRail;
            _autoHideOutliner = preferences.AutoHideOutliner;
            _autoHideOutlinerWhileVaultOpen = preferences.AutoHideOutlinerWhileVaultOpen;
            _autoHideStatusBar = preferences.AutoHideStatusBar;
            _autoHideTopBar = preferences.AutoHideTopBar;
            _autoHideDocumentTabs = preferences.AutoHideDocumentTabs;
            _isStatusBarVisible = preferences.ShowStatusBar;
            _isOutlinerExpanded = preferences.OutlinerExpanded;
            _showOutlinerVisibilityColumn = preferences.OutlinerShowVisibilityColumn;
            _showOutlinerSelectabilityColumn = preferences.OutlinerShowSelectabilityColumn;
            _showOutlinerLockColumn = preferences.OutlinerShowLockColumn;
            _showOutlinerStatusBadges = preferences.OutlinerShowStatusBadges;
            _imageRoundedCorners = preferences.ImageRoundedCorners;
            _imageLabelShowExtensions = preferences.ImageLabelShowExtensions;
            _imageFramesEnabled = preferences.ImageFramesEnabled;
            _showTransformPaneInDetails = preferences.ShowTransformPaneInDetails;
            _debugSegmentationDrawClip = preferences.DebugSegmentationDrawClip;
            _debugSegmentationShowHoverLabel = preferences.DebugSegmentationShowHoverLabel;
        }
        catch
        {
        }
        // These raises run even after a failed load, so bindings always reflect whatever the
        // fields now hold.
        Raise(nameof(IsSidebarOpen));
        Raise(nameof(IsAutoHideUiEnabled));
        Raise(nameof(AutoHideToolRail));
        Raise(nameof(AutoHideOutliner));
        Raise(nameof(AutoHideOutlinerWhileVaultOpen));
        Raise(nameof(AutoHideStatusBar));
        Raise(nameof(AutoHideTopBar));
        Raise(nameof(AutoHideDocumentTabs));
        Raise(nameof(IsStatusBarVisible));
        Raise(nameof(IsOutlinerExpanded));
        Raise(nameof(ShowOutlinerVisibilityColumn));
        Raise(nameof(ShowOutlinerSelectabilityColumn));
        Raise(nameof(ShowOutlinerLockColumn));
        Raise(nameof(ShowOutlinerStatusBadges));
        Raise(nameof(ImageRoundedCorners));
        Raise(nameof(ImageLabelShowExtensions));
        Raise(nameof(ImageFramesEnabled));
        Raise(nameof(ShowTransformPaneInDetails));
        Raise(nameof(DebugSegmentationDrawClip));
        Raise(nameof(DebugSegmentationShowHoverLabel));
        // The loaded values are not inputs to the passive summary or hint getters; these calls
        // re-announce those derived values together with the reload.
        RaisePassivePresentationChanged();
        RaiseHintPresentationChanged();
    }

    /// <summary>
    /// Blocking status touches every derived group: display text, selection summary, passive
    /// summary and hints, which drop to zero while blocking.
    /// </summary>
    private void RaiseBlockingStatusChanged()
    {
        Raise(nameof(HasBlockingStatus));
        RaiseStatusPresentationChanged();
        RaiseSelectionPresentationChanged();
        RaisePassivePresentationChanged();
        RaiseHintPresentationChanged();
    }

    /// <summary>
    /// A transient message changes the display text and hides the passive summary; the selection
    /// summary does not depend on it, so that group is not raised.
    /// </summary>
    private void RaiseTransientStatusChanged()
    {
        Raise(nameof(HasTransientStatus));
        RaiseStatusPresentationChanged();
        RaisePassivePresentationChanged();
        RaiseHintPresentationChanged();
    }

    /// <summary>
    /// Display text and tone are always raised as a pair because StatusDisplayToneName reads the
    /// same blocking and transient state.
    /// </summary>
    private void RaiseStatusPresentationChanged()
    {
        Raise(nameof(StatusDisplayText));
        Raise(nameof(StatusDisplayToneName));
    }

    private void RaiseSelectionPresentationChanged()
    {
        // The selection summary also feeds the supplementary text and hides the passive summary,
        // so both groups are chained.
        Raise(nameof(HasStatusSelectionSummary));
        Raise(nameof(VisibleStatusSelectionSummary));
        Raise(nameof(HasVisibleStatusSelectionSummary));
        RaiseSupplementaryPresentationChanged();
        RaisePassivePresentationChanged();
    }

    private void RaisePassivePresentationChanged()
    {
        Raise(nameof(HasStatusPassiveSummary));
        Raise(nameof(VisibleStatusPassiveSummary));
        Raise(nameof(HasVisibleStatusPassiveSummary));
        // The passive summary is one source of StatusSupplementaryText, so that pair follows.
        RaiseSupplementaryPresentationChanged();
    }

    private void RaiseHintPresentationChanged()
    {
        // Because GetVisibleStatusHints returns the same array instance when nothing changed, this
        // reference check raises VisibleStatusHints only on real changes.
        var visibleHints = GetVisibleStatusHints();
        if (_publishedVisibleStatusHints != visibleHints)
        {
            _publishedVisibleStatusHints = visibleHints;
            Raise(nameof(VisibleStatusHints));
        }

        // SetField on the _published field raises the public property's name only when the
        // recomputed value differs from the last announced one.
        SetField(ref _publishedHasStatusHints, HasStatusHints, nameof(HasStatusHints));
        SetField(
            ref _publishedHasVisibleStatusHints,
            HasVisibleStatusHints,
            nameof(HasVisibleStatusHints));
        SetField(
            ref _publishedHasContextualStatusHints,
            HasContextualStatusHints,
            nameof(HasContextualStatusHints));
    }
    /// <summary>
    /// These fields have no setters; only ApplyStatusActivity changes them, so all activity state
    /// moves together.
    /// </summary>
    private bool _isStatusActivityActive;
    private string _statusActivityText = string.Empty;
    private string _statusActivityDetail = string.Empty;
    private bool _isStatusProgressIndeterminate;
    private double _statusProgressPercent;

    public bool IsStatusActivityActive => _isStatusActivityActive;
    public string StatusActivityText => _statusActivityText;
    public string StatusActivityDetail => _statusActivityDetail;
    public bool IsStatusProgressIndeterminate => _isStatusProgressIndeterminate;
    public double StatusProgressPercent => _statusProgressPercent;

    /// <summary>
    /// Activity detail wins when an activity is active and has non-blank detail; otherwise the
    /// visible selection summary, then the visible passive summary, else empty.
    /// </summary>
    public string StatusSupplementaryText =>
        IsStatusActivityActive && !string.IsNullOrWhiteSpace(StatusActivityDetail) ? StatusActivityDetail :
        HasVisibleStatusSelectionSummary ? VisibleStatusSelectionSummary :
        HasVisibleStatusPassiveSummary ? VisibleStatusPassiveSummary :
        string.Empty;
    public bool HasStatusSupplementaryText => !string.IsNullOrWhiteSpace(StatusSupplementaryText);

    public void ApplyStatusActivity(EditorStatusActivitySnapshot? snapshot)
    {
        // A null snapshot means no activity, and every field falls back to blank, determinate, 0
        // percent.
        var active = snapshot is not null;
        var statusText = snapshot?.Message ?? string.Empty;
        var detail = snapshot?.Detail ?? string.Empty;
        var indeterminate = snapshot?.IsIndeterminate ?? false;
        // Progress arrives as a fraction and is stored as a clamped percentage: 0.42 gives 42, 1.5
        // gives 100, -0.2 gives 0.
        var progressPercent = Math.Clamp((snapshot?.Progress ?? 0d) * 100d, 0d, 100d);
        // Skips all notifications when every value matches, with percentages treated as equal
        // within 0.001, so repeated identical snapshots cause no binding churn.
        if (_isStatusActivityActive == active &&
            string.Equals(_statusActivityText, statusText, StringComparison.Ordinal) &&
            string.Equals(_statusActivityDetail, detail, StringComparison.Ordinal) &&
            _isStatusProgressIndeterminate == indeterminate &&
            Math.Abs(_statusProgressPercent - progressPercent) < 0.001)
        {
            return;
        }

        _isStatusActivityActive = active;
        _statusActivityText = statusText;
        _statusActivityDetail = detail;
        _isStatusProgressIndeterminate = indeterminate;
        _statusProgressPercent = progressPercent;
        Raise(nameof(IsStatusActivityActive));
        Raise(nameof(StatusActivityText));
        Raise(nameof(StatusActivityDetail));
        Raise(nameof(IsStatusProgressIndeterminate));
        Raise(nameof(StatusProgressPercent));
        // Activity changes the display text, hides the selection and passive summaries and can
        // supply the supplementary detail, so every one of those groups is refreshed.
        RaiseStatusPresentationChanged();
        RaiseSelectionPresentationChanged();
        RaisePassivePresentationChanged();
        RaiseSupplementaryPresentationChanged();
    }

    private void RaiseSupplementaryPresentationChanged()
    {
        // Raised from the selection, passive and activity paths, since each is a source of the
        // supplementary text.
        Raise(nameof(StatusSupplementaryText));
        Raise(nameof(HasStatusSupplementaryText));
    }
}
