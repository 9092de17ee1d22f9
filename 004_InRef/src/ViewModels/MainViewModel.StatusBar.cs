/*
 * Drives the editor status bar: it registers the built-in hint providers, listens for provider,
 * key-binding and activity changes, and rebuilds the shell's context label, summaries and key
 * hints from the current board interaction mode, tool flags and selection. Refresh requests from
 * any thread go through the UI dispatcher, and off-thread requests are coalesced with interlocked
 * flags so at most one posted refresh of each kind is waiting. A nestable suppression counter
 * defers refreshes and replays a single one when the outermost scope is released. The same partial
 * class also holds pen-width hotkey stepping, table and text edit request events, and workspace
 * command properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Shell.Domain;
using InRef.Systems.Shell.Application;
using InRef.Tools.Transform;
using Microsoft.Data.Sqlite;
using Point = System.Windows.Point;
using OperationCanceledException = System.OperationCanceledException;
using Media = System.Windows.Media;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : InRef.Foundation.ObservableObject, IDisposable
    {
        /// <summary>
        /// Hands the request to the activity collection and returns its handle; the shell learns of
        /// the new current activity through OnStatusActivityChanged, not from this call.
        /// </summary>
        public EditorStatusActivityHandle BeginStatusActivity(string message, EditorStatusActivityPriority priority = EditorStatusActivityPriority.Normal, bool isIndeterminate = true, double progress = 0, string? detail = null)
        {
            return _statusActivities.Begin(message, priority, isIndeterminate, progress, detail);
        }

        /// <summary>
        /// Shortcut that pins the priority to Foreground for activities started inside the view
        /// model.
        /// </summary>
        private EditorStatusActivityHandle BeginForegroundStatusActivity(string message, bool isIndeterminate = true, double progress = 0, string? detail = null)
        {
            return BeginStatusActivity(message, EditorStatusActivityPriority.Foreground, isIndeterminate, progress, detail);
        }

        /// <summary>
        /// The order matters: providers are registered and their leases kept for
        /// DisposeStatusBarSystem, then the three change events are subscribed, and finally the
        /// current activity is pushed once, because ActivityChanged only reports later changes.
        /// </summary>
        private void InitializeStatusBarSystem()
        {
            // The flag makes repeat calls no-ops, so providers are not registered twice and
            // handlers are not attached twice, which would make every change trigger two
            // refreshes.
            if (_statusBarSystemInitialized) { return; }
            _statusBarSystemInitialized = true;
            foreach (IEditorStatusActionProvider provider in BuiltInEditorStatusActionProviders.Create())
            {
                _builtInStatusProviderLeases.Add(_statusActionRegistry.Register(provider));
            }

            _statusActionRegistry.ProvidersChanged += OnStatusActionProvidersChanged;
            _statusActivities.ActivityChanged += OnStatusActivityChanged;
            KeyBindingService.BindingsChanged += OnStatusKeyBindingsChanged;
            Shell.ApplyStatusActivity(_statusActivities.Current);
        }

        /// <summary>
        /// Mirror of InitializeStatusBarSystem; it does nothing unless initialization ran, and it
        /// detaches the handlers before releasing the provider leases.
        /// </summary>
        private void DisposeStatusBarSystem()
        {
            if (!_statusBarSystemInitialized) { return; }
	            _statusBarSystemInitialized = false;
            _statusActionRegistry.ProvidersChanged -= OnStatusActionProvidersChanged;
            _statusActivities.ActivityChanged -= OnStatusActivityChanged;
            KeyBindingService.BindingsChanged -= OnStatusKeyBindingsChanged;
            foreach (IDisposable lease in _builtInStatusProviderLeases)
            {
                // Each lease is disposed in its own try so that one throwing lease does not stop
                // the rest from being released.
                try { lease.Dispose(); } catch { }
            }
            _builtInStatusProviderLeases.Clear();
        }

        /// <summary>
        /// A changed provider set can change which hints apply, so the whole status bar is
        /// refreshed, not just the summaries.
        /// </summary>
        private void OnStatusActionProvidersChanged(object? sender, EventArgs e)
        {
            QueueStatusBarRefresh();
        }

        /// <summary>
        /// Hint text shows the effective key gesture, so rebinding a key needs a full refresh to
        /// update the displayed shortcuts.
        /// </summary>
        private void OnStatusKeyBindingsChanged()
        {
            QueueStatusBarRefresh();
        }

        /// <summary>
        /// On the UI thread the activity is applied at once; otherwise it is posted at Background
        /// priority unless the dispatcher is shutting down. There is no coalescing here, but each
        /// posted callback reads Current when it runs, so the shell ends on the latest activity.
        /// </summary>
        private void OnStatusActivityChanged(object? sender, EventArgs e)
        {
            void Apply() => Shell.ApplyStatusActivity(_statusActivities.Current);
            if (_uiDispatcher.CheckAccess()) { Apply(); return; }
            if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished) { return; }
            _uiDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(Apply));
        }

        /// <summary>
        /// On the UI thread the refresh runs synchronously. From other threads it is skipped during
        /// dispatcher shutdown, and the interlocked flag keeps at most one posted refresh waiting.
        /// </summary>
        private void QueueStatusBarRefresh()
        {
            if (_uiDispatcher.CheckAccess())
            {
                RefreshStatusBarState();
                return;
            }

            if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
            {
                return;
            }

            // Example: three worker threads call this at once; the first exchange returns 0 and
            // posts, the other two see 1 and return, and the single posted refresh covers all
            // three changes.
            if (Interlocked.Exchange(ref _statusBarRefreshQueued, 1) == 1)
            {
                return;
            }

            try
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    // The flag is cleared before refreshing, not after, so a change that arrives
                    // while RefreshStatusBarState is running posts a new callback instead of being
                    // absorbed by one that has already read stale state.
                    Interlocked.Exchange(ref _statusBarRefreshQueued, 0);
                    RefreshStatusBarState();
                });
            }
            catch (InvalidOperationException)
            {
                // If posting fails, the flag is reset; left at 1, every later off-thread request
                // would return early and the status bar would never refresh again.
                Interlocked.Exchange(ref _statusBarRefreshQueued, 0);
            }
        }

        /// <summary>
        /// Same scheduling pattern as QueueStatusBarRefresh, but only for the four summary strings,
        /// with its own flag so a pending summary refresh never blocks a full refresh or the other
        /// way round.
        /// </summary>
        private void QueueStatusBarSummaryRefresh()
        {
            if (_uiDispatcher.CheckAccess())
            {
                RefreshStatusBarSummaryState();
                return;
            }

            if (_uiDispatcher.HasShutdownStarted || _uiDispatcher.HasShutdownFinished)
            {
                return;
            }

            if (Interlocked.Exchange(ref _statusBarSummaryRefreshQueued, 1) == 1)
            {
                return;
            }

            try
            {
                _uiDispatcher.BeginInvoke(DispatcherPriority.Background, () =>
                {
                    Interlocked.Exchange(ref _statusBarSummaryRefreshQueued, 0);
                    RefreshStatusBarSummaryState();
                });
            }
            catch (InvalidOperationException)
            {
                Interlocked.Exchange(ref _statusBarSummaryRefreshQueued, 0);
            }
        }

        /// <summary>
        /// The depth is a counter, so scopes can nest; while it is above zero, refresh requests
        /// only set pending flags, and ReleaseStatusBarRefreshSuppression replays them when the
        /// depth returns to zero.
        /// </summary>
        public IDisposable SuppressStatusBarRefresh()
        {
            Interlocked.Increment(ref _statusBarRefreshSuppressionDepth);
            return new StatusBarRefreshSuppressionScope(this);
        }

        /// <summary>
        /// Null values become empty and both strings are trimmed before comparing, so repeating the
        /// same mode and summary returns without raising anything. Derived flags are captured
        /// before the change so that only those whose value actually changed raise notifications.
        /// </summary>
        public void SetBoardInteractionStatus(string? modeId, string? summary = null)
        {
            // Example: modeId "  pen-drawing " and summary null become "pen-drawing" and "", and a
            // second identical call returns at the equality check.
            string normalizedMode = modeId?.Trim() ?? string.Empty;
            string normalizedSummary = summary?.Trim() ?? string.Empty;
            if (string.Equals(_boardInteractionMode, normalizedMode, StringComparison.Ordinal) &&
                string.Equals(_boardInteractionSummaryOverride, normalizedSummary, StringComparison.Ordinal))
            {
                return;
            }

            bool oldHasActiveBoardTool = HasActiveBoardTool;
            bool oldPenDrawing = IsPenDrawingActive;
	            bool oldShowSelectedStrokeBrushDetails = ShowSelectedStrokeBrushDetails;
	            // A drawing boundary is noted when pen drawing or brush painting is starting or
	            // ending. The check runs while _boardInteractionMode still holds the outgoing
	            // mode, so both the old and new sides can be tested.
	            if (oldPenDrawing || string.Equals(_boardInteractionMode, "brush-painting", StringComparison.OrdinalIgnoreCase) ||
	                string.Equals(normalizedMode, "pen-drawing", StringComparison.OrdinalIgnoreCase) ||
	                string.Equals(normalizedMode, "brush-painting", StringComparison.OrdinalIgnoreCase))
	            {
	                NoteBoardDrawingInteractionBoundary();
	            }
	            _boardInteractionMode = normalizedMode;
            _boardInteractionSummaryOverride = normalizedSummary;
            if (oldHasActiveBoardTool != HasActiveBoardTool) { Raise(nameof(HasActiveBoardTool)); }
            if (oldPenDrawing != IsPenDrawingActive) { Raise(nameof(IsPenDrawingActive)); }
	            // DetailsContext and IsPenDetailsContextActive depend on the selected-stroke flag,
	            // so they are raised together with it.
	            if (oldShowSelectedStrokeBrushDetails != ShowSelectedStrokeBrushDetails)
	            {
	                Raise(nameof(ShowSelectedStrokeBrushDetails));
	                Raise(nameof(DetailsContext));
	                Raise(nameof(IsPenDetailsContextActive));
	            }

	            // The mode string drives both the summaries and the hints, so a full refresh is
	            // used; it marshals to the UI thread itself if needed.
	            RefreshStatusBarState();
        }

        public bool IsPenDrawingActive => string.Equals(_boardInteractionMode, "pen-drawing", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True while a stroke or drag is underway: any mode ending in "-dragging" or "-drag",
        /// starting with "auto-parent-" or "auto-unparent-", one of four exact drawing modes, or an
        /// in-progress raster stroke. For example "snip-dragging" matches, while the idle "snip"
        /// does not.
        /// </summary>
        internal bool IsLatencySensitiveBoardGestureActive => IsRasterStrokeInProgress ||
               _boardInteractionMode.EndsWith("-dragging", StringComparison.OrdinalIgnoreCase) ||
               _boardInteractionMode.EndsWith("-drag", StringComparison.OrdinalIgnoreCase) ||
               _boardInteractionMode.StartsWith("auto-parent-", StringComparison.OrdinalIgnoreCase) ||
               _boardInteractionMode.StartsWith("auto-unparent-", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_boardInteractionMode, "item-placement-drawing", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_boardInteractionMode, "pen-drawing", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_boardInteractionMode, "brush-painting", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(_boardInteractionMode, "eraser-erasing", StringComparison.OrdinalIgnoreCase);
        public bool ShowActiveBrushDetails => PenToolEnabled;
        /// <summary>
        /// Needs the selection tool and a selected stroke; a null SelectedItem counts as false, and
        /// pen drawing in progress hides the details.
        /// </summary>
        public bool ShowSelectedStrokeBrushDetails => IsSelectionToolActive && (Board.SelectedItem?.IsStroke ?? false) && !IsPenDrawingActive;
	        /// <summary>
	        /// Raises every brush-details binding in one call. The pen context is refreshed before
	        /// DetailsContext is raised, so bindings reading the context see updated values.
	        /// </summary>
	        public void RaiseBrushDetailsStateBindings()
	        {
	            Raise(nameof(IsPenDrawingActive));
	            Raise(nameof(ShowActiveBrushDetails));
	            Raise(nameof(ShowSelectedStrokeBrushDetails));
	            _penBrushDetailsContext?.Refresh();
	            Raise(nameof(DetailsContext));
	            Raise(nameof(IsPenDetailsContextActive));
	        }
	        /// <summary>
	        /// Calls from other threads are redirected to the queue. Under suppression the call
	        /// only marks itself pending. Otherwise both pending flags are cleared, because a full
	        /// refresh also rebuilds the summaries, and summaries and hints are rebuilt under
	        /// separate timing labels.
	        /// </summary>
	        private void RefreshStatusBarState()
        {
            if (!_uiDispatcher.CheckAccess())
            {
                QueueStatusBarRefresh();
                return;
            }

            if (Volatile.Read(ref _statusBarRefreshSuppressionDepth) > 0)
            {
                _statusBarRefreshPending = true;
                return;
            }

            _statusBarRefreshPending = false;
            _statusBarSummaryRefreshPending = false;
            using (ColdStrokeTiming.Measure("StatusBar.Summaries", minimumMilliseconds: 0))
            {
                RefreshStatusBarSummaries();
            }

            using (ColdStrokeTiming.Measure("StatusBar.Hints", minimumMilliseconds: 0))
            {
                Shell.SetStatusHints(BuildStatusHintSpecs());
            }
        }

        /// <summary>
        /// Summary-only refresh. Under suppression it records a summary refresh only when no full
        /// refresh is already pending, since the full refresh would cover it anyway.
        /// </summary>
        private void RefreshStatusBarSummaryState()
        {
            if (!_uiDispatcher.CheckAccess())
            {
                QueueStatusBarSummaryRefresh();
                return;
            }

            if (Volatile.Read(ref _statusBarRefreshSuppressionDepth) > 0)
            {
                if (!_statusBarRefreshPending)
                {
                    _statusBarSummaryRefreshPending = true;
                }

                return;
            }

            _statusBarSummaryRefreshPending = false;
            RefreshStatusBarSummaries();
        }

        /// <summary>
        /// Each builder reads the mode string and tool flags on its own, so the four shell
        /// properties are always rebuilt together from one state.
        /// </summary>
        private void RefreshStatusBarSummaries()
        {
            Shell.StatusContextLabel = BuildStatusContextLabel();
            Shell.StatusContextSummary = BuildStatusContextSummary();
            Shell.StatusSelectionSummary = BuildStatusSelectionSummary();
            Shell.StatusPassiveSummary = BuildStatusPassiveSummary();
        }

        /// <summary>
        /// Only the release that brings the depth to zero replays deferred work, and at most one
        /// refresh runs, with the full refresh taking precedence over the summary one. Example:
        /// depth 2 drops to 1 and returns; the next release reaches 0 and, with a full refresh
        /// pending, calls RefreshStatusBarState.
        /// </summary>
        private void ReleaseStatusBarRefreshSuppression()
        {
            int depth = Interlocked.Decrement(ref _statusBarRefreshSuppressionDepth);
            // An unbalanced release is snapped back to zero so that a later
            // SuppressStatusBarRefresh starts at 1 and still suppresses.
            if (depth < 0)
            {
                Interlocked.Exchange(ref _statusBarRefreshSuppressionDepth, 0);
                depth = 0;
            }

            if (depth != 0)
            {
                return;
            }

            if (_statusBarRefreshPending)
            {
                RefreshStatusBarState();
                return;
            }

            if (_statusBarSummaryRefreshPending)
            {
                RefreshStatusBarSummaryState();
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first match wins, because several can be true
        /// at once. For example, with the pen tool enabled and items selected the label is "Pen",
        /// not "Selection". Each tool check accepts either a mode prefix or the tool flag.
        /// </summary>
        private string BuildStatusContextLabel()
        {
            if (IsEyedropperInteractionModeActive())
            {
                return "Eyedropper";
            }

            if (IsSnipInteractionModeActive())
            {
                return "Snip";
            }

            if (IsBoardBrushInteractionModeActive())
            {
                return "Brush";
            }

            if (IsEraserInteractionModeActive())
            {
                return "Eraser";
            }

            if (IsPenInteractionModeActive())
            {
                return PenHighlighter ? "Highlighter" : "Pen";
            }

            if (IsArrowInteractionModeActive())
            {
                return "Arrow";
            }

            if (IsCropInteractionModeActive())
            {
                return "Crop";
            }

            // A label derived from the mode string outranks rename and selection, but only after
            // all the tool checks above have failed.
            if (BoardTransformStatusText.ContextLabel(_boardInteractionMode) is { } transformLabel)
            {
                return transformLabel;
            }

            if (Board.OutlinerRenamingItemId.HasValue)
            {
                return "Rename";
            }

            if (Board.SelectionCount > 0)
            {
                return "Selection";
            }

            return string.Empty;
        }

        /// <summary>
        /// A summary override passed to SetBoardInteractionStatus outranks everything. The rest
        /// follows the label's order and mostly tells the in-progress mode, such as
        /// "arrow-dragging", from the idle tool. Crop has no branch here, so crop modes fall
        /// through to the transform summary.
        /// </summary>
        private string BuildStatusContextSummary()
        {
            if (!string.IsNullOrWhiteSpace(_boardInteractionSummaryOverride))
            {
                return _boardInteractionSummaryOverride;
            }

            if (IsEyedropperInteractionModeActive())
            {
                return EyedropperMode switch
                {
                    EyedropperSamplingMode.Average => $"Average a {EyedropperAverageRadiusPx} px radius · Sample can leave InRef",
                    EyedropperSamplingMode.Gradient => "Drag across a transition to create an 8-stop gradient · Sample can leave InRef",
                    _ => "Sample one screen pixel · Sample can leave InRef",
                };
            }

            if (IsSnipInteractionModeActive())
            {
                return string.Equals(_boardInteractionMode, "snip-dragging", StringComparison.OrdinalIgnoreCase)
                    ? "Selecting a board area"
                    : "Snip tool active";
            }

            if (IsBoardBrushInteractionModeActive())
            {
                return string.Equals(_boardInteractionMode, "brush-painting", StringComparison.OrdinalIgnoreCase)
                    ? "Painting raster stroke"
                    : "Brush tool active";
            }

            if (IsEraserInteractionModeActive())
            {
                return string.Equals(_boardInteractionMode, "eraser-erasing", StringComparison.OrdinalIgnoreCase)
                    ? "Erasing strokes"
                    : "Eraser tool active";
            }

            if (IsPenInteractionModeActive())
            {
                return PenHighlighter ? "Highlighter active" : "Pen tool active";
            }

            if (IsArrowInteractionModeActive())
            {
                return string.Equals(_boardInteractionMode, "arrow-dragging", StringComparison.OrdinalIgnoreCase)
                    ? "Drawing arrow"
                    : "Arrow tool active";
            }

            if (BoardTransformStatusText.ContextSummary(_boardInteractionMode) is { } transformSummary)
            {
                return transformSummary;
            }

            if (Board.OutlinerRenamingItemId.HasValue)
            {
                return "Rename selected item";
            }

            if (Board.SelectionCount > 0)
            {
                return "Selection active";
            }

            return string.Empty;
        }

        /// <summary>
        /// Tool summaries come first; the arrow hint shows only when nothing is selected. Then a
        /// lone link, a single item, or the multi-selection summary is chosen, and an empty
        /// selection yields an empty string.
        /// </summary>
        private string BuildStatusSelectionSummary()
        {
            if (IsEyedropperInteractionModeActive())
            {
                // A gradient with two or more stops shows its count and its first and last
                // colours. Otherwise the solid pen colour is shown with alpha forced opaque; for
                // example, 0x80336699 becomes 0xFF336699 and prints as "#336699".
                IReadOnlyList<uint>? gradient = PenGradientArgb;
                return gradient is { Count: >= 2 }
                    ? $"Current gradient · {gradient.Count} stops · {FormatCompactColor(gradient[0])} → {FormatCompactColor(gradient[^1])}"
                    : "Current colour " + FormatCompactColor(0xFF000000u | (PenColorArgb & 0xFFFFFFu));
            }

            if (IsSnipInteractionModeActive())
            {
                return "Drag over the visible board to create a new image";
            }

            if (IsBoardBrushInteractionModeActive())
            {
                return $"{ActiveRasterBrushName} · Size {RasterBrushSizePx:0.#} px · Opacity {FormatPercent(RasterBrushOpacity)} · Hardness {FormatPercent(RasterBrushHardness)}";
            }

            if (IsEraserInteractionModeActive())
            {
                return "Drag over pen strokes to erase them";
            }

            if (IsPenInteractionModeActive())
            {
                return BuildPenToolStatusSummary();
            }

            if (IsArrowInteractionModeActive() && Board.SelectionCount <= 0)
            {
                return "Drag between object snap points or in empty space - hold Alt for a temporary arrow drag";
            }

            if (Board.SelectionCount <= 0)
            {
                return string.Empty;
            }

            // The link check comes before the item check, so a single selected link reads "Link
            // selected" even if SelectedItem is also set.
            if (Board.SelectedLink is not null && Board.SelectionCount == 1)
            {
                return "Link selected";
            }

            if (Board.SelectedItem is { } item && Board.SelectionCount == 1)
            {
                return BuildSingleItemStatusSummary(item);
            }

            return BuildMultiSelectionStatusSummary();
        }

        /// <summary>
        /// Opacity comes from the alpha byte of the active pen colour; for example, alpha 0x80
        /// gives 128/255 ≈ 0.502, shown as "50%". A smart-sizing highlighter reports its width in
        /// px, and everything else reports board units.
        /// </summary>
        private string BuildPenToolStatusSummary()
        {
            string colorSummary = FormatCompactColor(ActivePenColorArgb);
            string sizeSummary = PenHighlighter && PenHighlighterSmartSizing
                ? $"Smart target {ActivePenWidthPx:0.#} px"
                : $"Size {ActivePenWidthPx:0.#} board units";
            string opacitySummary = "Opacity " + FormatPercent(((ActivePenColorArgb >> 24) & 0xFF) / 255d);
            string smoothingSummary = "Smoothing " + FormatPercent(ActivePenSmoothing);
            string snapSummary = SnapEnabled ? "Snap On" : "Snap Off";
            string subToolSummary = PenHighlighter ? "Sub-tool Highlighter" : "Sub-tool Pen";

            return string.Join(" · ", new[] { subToolSummary, "Color " + colorSummary, sizeSummary, opacitySummary, smoothingSummary, snapSummary });
        }

        /// <summary>
        /// The title comes first, then stroke or placement segments, then "Locked"; blank segments
        /// are dropped before joining with " · ". Scale is shown only when it differs from 1 by
        /// more than 0.001, so 1.0005 is omitted and 1.5 shows "Scale 1.5x". Rotation is shown
        /// beyond 0.01, and pixel size only when both dimensions are positive.
        /// </summary>
        private string BuildSingleItemStatusSummary(ImageItemViewModel item)
        {
            var segments = new List<string>();
            string itemTitle = BuildSingleItemTitle(item);
            if (!string.IsNullOrWhiteSpace(itemTitle))
            {
                segments.Add(itemTitle);
            }

            if (item.IsStroke)
            {
                segments.Add($"{item.StrokeWidthPx:0.#} board units");
                segments.Add(FormatCompactColor(item.StrokeColorArgb));
                segments.Add(FormatPercent(item.Opacity) ?? "");
                segments.Add("Smooth " + FormatPercent(item.StrokeSmoothing));
            }
            else
            {
                segments.Add($"X {item.X:0.#}");
                segments.Add($"Y {item.Y:0.#}");

                if (item.PixelWidth > 0 && item.PixelHeight > 0)
                {
                    segments.Add($"{item.PixelWidth:0}×{item.PixelHeight:0}");
                }

                if (Math.Abs(item.Scale - 1.0) > 0.001)
                {
                    segments.Add($"Scale {item.Scale:0.##}x");
                }

                if (Math.Abs(item.Rotation) > 0.01)
                {
                    segments.Add($"Rot {item.Rotation:0.#}°");
                }

                segments.Add(FormatPercent(item.Opacity));
            }

            if (item.Locked)
            {
                segments.Add("Locked");
            }

            return string.Join(" · ", segments.Where(x => !string.IsNullOrWhiteSpace(x)));
        }

        /// <summary>
        /// When SelectedItems yields nothing while a selection exists, the raw count is shown.
        /// Otherwise items are grouped by kind, largest group first and ties by name, and the two
        /// largest are named. Example: 3 images, 2 notes and 1 text give "6 selected · 3 images, 2
        /// notes, +1 more".
        /// </summary>
        private string BuildMultiSelectionStatusSummary()
        {
            List<ImageItemViewModel> selectedItems = Board.SelectedItems.ToList();
            if (selectedItems.Count == 0)
            {
                return Board.SelectionCount == 1 ? "1 item selected" : $"{Board.SelectionCount} items selected";
            }

            List<IGrouping<string, ImageItemViewModel>> kindGroups = selectedItems
                .GroupBy(item => item.KindLabel)
                .OrderByDescending(group => group.Count())
                .ThenBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (kindGroups.Count == 1)
            {
                string kindLabel = kindGroups[0].Key;
                int count = kindGroups[0].Count();
                return $"{count} {PluralizeKind(kindLabel, count)} selected";
            }

            string summary = string.Join(", ", kindGroups.Take(2).Select(group => $"{group.Count()} {PluralizeKind(group.Key, group.Count())}"));
            int remainder = kindGroups.Count - 2;
            if (remainder > 0)
            {
                summary += $", +{remainder} more";
            }

            return $"{selectedItems.Count} selected · {summary}";
        }

        /// <summary>
        /// The kind label is used alone when the display name is blank or equals the label ignoring
        /// case; otherwise the result is "Kind: Name".
        /// </summary>
        private static string BuildSingleItemTitle(ImageItemViewModel item)
        {
            string typeLabel = item.KindLabel;
            string displayName = item.DisplayName?.Trim() ?? string.Empty;
            return string.IsNullOrWhiteSpace(displayName) || string.Equals(displayName, typeLabel, StringComparison.OrdinalIgnoreCase)
                ? typeLabel
                : typeLabel + ": " + displayName;
        }

        /// <summary>
        /// The alpha byte is discarded and RGB is printed as uppercase hex; for example, 0xFF1A2B3C
        /// gives "#1A2B3C".
        /// </summary>
        private static string FormatCompactColor(uint argb)
        {
            byte r = (byte)((argb >> 16) & 0xFF);
            byte g = (byte)((argb >> 8) & 0xFF);
            byte b = (byte)(argb & 0xFF);
            return $"#{r:X2}{g:X2}{b:X2}";
        }

        /// <summary>
        /// The value is clamped to 0..1 and then rounded with Math.Round's default to-even midpoint
        /// rule, so 0.125 gives "12%" and 1.3 gives "100%".
        /// </summary>
        private static string FormatPercent(double value)
        {
            double normalized = Math.Clamp(value, 0.0, 1.0);
            return $"{Math.Round(normalized * 100.0):0}%";
        }

        /// <summary>
        /// A count of one gives the lowercased label. Plurals come from a fixed table, and any kind
        /// not listed falls back to "items"; for example, "Text" with 3 gives "text items" and
        /// "Table" with 2 gives "items".
        /// </summary>
        private static string PluralizeKind(string kindLabel, int count)
        {
            if (count == 1)
            {
                return kindLabel.ToLowerInvariant();
            }

            return kindLabel.ToLowerInvariant() switch
            {
                "image" => "images",
                "text" => "text items",
                "flow" => "flows",
                "empty" => "empties",
                "frame" => "frames",
                "group" => "groups",
                "note" => "notes",
                "stroke" => "strokes",
                _ => "items",
            };
        }

        /// <summary>
        /// The package status comes before the active tab summary, and either one is returned alone
        /// when the other is blank.
        /// </summary>
        private string BuildStatusPassiveSummary()
        {
            string contextSummary = DocumentsState.ActiveBoardTabSummary;
            if (string.IsNullOrWhiteSpace(PackageStatusSummary))
            {
                return contextSummary;
            }

            if (string.IsNullOrWhiteSpace(contextSummary))
            {
                return PackageStatusSummary;
            }

            return $"{PackageStatusSummary} · {contextSummary}";
        }

        /// <summary>
        /// A snapshot of the selection, mode and tool flags is passed to the registry. Each offer
        /// uses its literal gesture if it has one; otherwise it uses the effective key binding, and
        /// offers with no definition or no bound key are dropped. The label falls back to the
        /// binding's display name only on the key-binding path.
        /// </summary>
        private IReadOnlyList<EditorStatusHintSpec> BuildStatusHintSpecs()
        {
            var context = new EditorStatusActionContext(
                Board.SelectedItems.ToList(),
                Board.SelectedItem,
                Board.SelectedLink,
                _boardInteractionMode,
                PenToolEnabled,
                PenHighlighter,
                false,
                EraserToolEnabled,
                ArrowToolEnabled,
                SnipToolEnabled,
                Board.OutlinerRenamingItemId.HasValue,
                CanJoinSelection(),
                Board.CanNormalizeSelectedImages(),
                Board.CanArrangeSelectedCanvasItems(),
                BoardBrushToolEnabled,
                EyedropperToolEnabled,
                EyedropperMode,
                EyedropperAverageRadiusPx);

            var specs = new List<EditorStatusHintSpec>();
            foreach (EditorStatusActionOffer action in _statusActionRegistry.Resolve(context))
            {
                string? gesture = action.LiteralGesture;
                string label = action.Label;
                if (string.IsNullOrWhiteSpace(gesture))
                {
                    KeyBindingService.ActionDef? definition = KeyBindingService.GetDefinition(action.KeyBindingId);
                    if (definition is null)
                    {
                        continue;
                    }

                    KeyBindingPair pair = KeyBindingService.GetEffectiveBinding(definition.Id);
                    // The primary binding is preferred, and the secondary is used only when the
                    // primary is blank.
                    gesture = !string.IsNullOrWhiteSpace(pair.Primary) ? pair.Primary : pair.Secondary;
                    if (string.IsNullOrWhiteSpace(gesture))
                    {
                        continue;
                    }

                    gesture = KeyBindingService.GetDisplayString(gesture);
                    if (string.IsNullOrWhiteSpace(label))
                    {
                        label = definition.DisplayName;
                    }
                }

                // A hint is kept only if it has at least one key token and a non-blank label; for
                // example, a literal "Control+Shift+Z" becomes Ctrl, Shift, Z.
                List<string> tokens = SplitGestureIntoTokens(gesture);
                if (tokens.Count > 0 && !string.IsNullOrWhiteSpace(label))
                {
                    specs.Add(new EditorStatusHintSpec(action.StableId, action.ActionId, tokens, label, action.Priority, action.IsEnabled));
                }
            }

            return specs;
        }

        /// <summary>
        /// The gesture is split on '+' with empty parts removed, then each part is normalized, and
        /// parts that normalize to empty are dropped.
        /// </summary>
        private static List<string> SplitGestureIntoTokens(string? gesture)
        {
            if (string.IsNullOrWhiteSpace(gesture))
            {
                return new List<string>();
            }

            return gesture
                .Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(NormalizeKeyToken)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .ToList();
        }

        /// <summary>
        /// Known aliases are matched case-insensitively to short display names; any other token is
        /// returned trimmed with its original casing, so "escape" gives "Esc" and "z" stays "z".
        /// </summary>
        private static string NormalizeKeyToken(string? token)
        {
            string value = token?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            return value.ToUpperInvariant() switch
            {
                "CONTROL" => "Ctrl",
                "CTRL" => "Ctrl",
                "SHIFT" => "Shift",
                "ALT" => "Alt",
                "ESCAPE" => "Esc",
                "RETURN" => "Enter",
                "DELETE" => "Del",
                "BACK" => "Back",
                "OEM3" => "~",
                _ => value,
            };
        }


        /// <summary>
        /// Each tool helper below is true when the mode string has the tool's prefix or the tool's
        /// enabled flag is set; for example, "pen-drawing" counts as pen even if PenToolEnabled is
        /// false.
        /// </summary>
        private bool IsPenInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("pen", StringComparison.OrdinalIgnoreCase) || PenToolEnabled;
        }

        private bool IsBoardBrushInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("brush", StringComparison.OrdinalIgnoreCase) || BoardBrushToolEnabled;
        }

        private bool IsSnipInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("snip", StringComparison.OrdinalIgnoreCase) || SnipToolEnabled;
        }

        private bool IsEyedropperInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("eyedropper", StringComparison.OrdinalIgnoreCase) || EyedropperToolEnabled;
        }

        private bool IsEraserInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("eraser", StringComparison.OrdinalIgnoreCase) || EraserToolEnabled;
        }

        private bool IsArrowInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("arrow", StringComparison.OrdinalIgnoreCase) || ArrowToolEnabled;
        }

        /// <summary>
        /// Crop is known only from a "crop-" mode prefix and has no tool flag, so a bare "crop"
        /// mode does not match.
        /// </summary>
        private bool IsCropInteractionModeActive()
        {
            return _boardInteractionMode.StartsWith("crop-", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The value is stored directly on the current user preferences. Setting an unchanged value
        /// does nothing, while a real change raises the property and schedules a debounced
        /// preference save.
        /// </summary>
        public bool ArrowSmartColor
        {
            get => UserPreferencesService.Current.ArrowSmartColor;
            set
            {
                if (UserPreferencesService.Current.ArrowSmartColor == value) return;
                UserPreferencesService.Current.ArrowSmartColor = value;
                Raise(nameof(ArrowSmartColor));
                SchedulePenPreferencesSave();
            }
        }

        /// <summary>
        /// The current width is clamped to [minimum, 512], stepped by its size band, rounded to two
        /// decimals away from zero and clamped again. Example: 7.8 increased with step 0.5 gives
        /// 8.3. A pen at 0.15 decreased gives 0.05, which is clamped to 0.1. The result goes to the
        /// highlighter or pen width, depending on the sub-tool.
        /// </summary>
        public void AdjustPenWidthFromHotkey(bool increase)
        {
            double minimum = PenHighlighter ? MinimumPenHighlighterWidthPx : 0.1d;
            double current = Math.Clamp(ActivePenWidthPx, minimum, 512d);
            double step = GetPenWidthHotkeyStep(current);
            double candidate = increase ? current + step : current - step;
            double next = Math.Clamp(Math.Round(candidate, 2, MidpointRounding.AwayFromZero), minimum, 512d);

            if (PenHighlighter)
            {
                PenHighlighterWidthPx = next;
            }
            else
            {
                PenWidthPx = next;
            }
        }

        /// <summary>
        /// The step grows with the width so each press is a similar relative change; for example,
        /// 30 falls in the under-96 band and steps by 2.
        /// </summary>
        private static double GetPenWidthHotkeyStep(double current)
        {
            return current switch
            {
                < 1d => 0.1d,
                < 2d => 0.25d,
                < 8d => 0.5d,
                < 24d => 1d,
                < 96d => 2d,
                _ => 4d,
            };
        }

        public event Action<ImageItemViewModel>? BoardTableEditRequested;
        public TableEditorActionBarSession? ActiveTableEditorActionBar => _activeTableEditorActionBar;
        /// <summary>
        /// Only table items raise the event; a null item has a null Kind and is ignored.
        /// </summary>
        public void RequestBoardTableEdit(ImageItemViewModel item)
        {
            if (item?.Kind == ImageItemViewModel.BoardObjectKind.Table)
            {
                BoardTableEditRequested?.Invoke(item);
            }
        }
        /// <summary>
        /// A request for the same board, item and content as the active session is ignored.
        /// Anything else replaces the session with one bound to the current Board and raises the
        /// property.
        /// </summary>
        internal void ShowTableEditorActionBar(ImageItemViewModel item, object content)
        {
            TableEditorActionBarSession? session = _activeTableEditorActionBar;
            if (session is not null && ReferenceEquals(session.Board, Board) && ReferenceEquals(session.Item, item) && session.Content == content)
            {
                return;
            }

            _activeTableEditorActionBar = new TableEditorActionBarSession(Board, item, content);
            Raise(nameof(ActiveTableEditorActionBar));
        }

        /// <summary>
        /// A null item or content acts as a wildcard, while a non-null argument must match the
        /// active session, so a hide from an editor that is no longer active leaves the newer
        /// session in place.
        /// </summary>
        internal void HideTableEditorActionBar(ImageItemViewModel? item, object? content)
        {
            TableEditorActionBarSession? session = _activeTableEditorActionBar;
            if (session is null
                || item is not null && !ReferenceEquals(session.Item, item)
                || content is not null && session.Content != content)
            {
                return;
            }

            _activeTableEditorActionBar = null;
            Raise(nameof(ActiveTableEditorActionBar));
        }

        public IReadOnlyList<string> InstalledFontFamilyNames => FontFamilyCatalog.InstalledFamilyNames;

        public event Action<ImageItemViewModel>? BoardTextEditRequested;
        /// <summary>
        /// Text, note and shape items raise the event; other kinds and null are ignored.
        /// </summary>
        public void RequestBoardTextEdit(ImageItemViewModel item)
        {
            if (item?.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Note or ImageItemViewModel.BoardObjectKind.Shape)
            {
                BoardTextEditRequested?.Invoke(item);
            }
        }

        public string ActiveWorkspaceCommandGroupId => _activeWorkspaceCommandGroupId;
        public string WorkspaceCommandContextTitle => _workspaceCommandContextTitle;
        public string WorkspaceCommandContextSubtitle => _workspaceCommandContextSubtitle;
        /// <summary>
        /// The counts are read from the collections each time and have no change notification of
        /// their own here.
        /// </summary>
        public int WorkspaceCommandGroupCount => WorkspaceCommandGroups.Count;
        public int WorkspaceCommandActionCount => ActiveWorkspaceCommandActions.Count;
    }
}
