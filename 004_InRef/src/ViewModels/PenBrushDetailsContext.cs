/*
 * Exposes the pen tool's brush settings for one of two targets. When the pen tool is off, no
 * drawing is in progress and a stroke is selected on the board, the target is that selected
 * stroke. Otherwise it is the defaults held on MainViewModel for new strokes. Each getter and
 * setter picks its target by reading IsEditingSelection at the moment of the call. It listens to
 * the owner's PropertyChanged and to the observed stroke's PropertyChanged. A change of context
 * triggers a full Refresh, while bursts of colour notifications are merged into one
 * background-priority dispatcher callback. Dispose detaches both subscriptions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class PenBrushDetailsContext : ObservableObject, IDisposable, IToolOptionsBarContent
{
    private readonly MainViewModel _owner;
    /// <summary>
    /// Uses the application's dispatcher, or the current thread's dispatcher when no Application
    /// exists; it is used only for queued brush refreshes.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// The stroke whose PropertyChanged is currently subscribed; it is non-null only while a
    /// selection is being edited and is kept in step by RefreshObservedStroke.
    /// </summary>
    private ImageItemViewModel? _observedStroke;
    /// <summary>
    /// Snapshot of CurrentContextState from the last Refresh; OnOwnerPropertyChanged compares
    /// against it so that context notifications cause a full refresh only when something in the
    /// tuple actually changed.
    /// </summary>
    private (ImageItemViewModel? SelectedStroke, bool EditingSelection, bool Highlighter, string SubTool) _lastContextState;
    /// <summary>
    /// True while a queued brush-binding callback has not yet run; it blocks a second queue entry,
    /// and clearing it cancels the pending callback.
    /// </summary>
    private bool _brushBindingsRefreshPending;
    private bool _disposed;

    public PenBrushDetailsContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _dispatcher = Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        // The stroke subscription is set up before the snapshot, so the stored state describes the
        // stroke actually being observed.
        RefreshObservedStroke();
        _lastContextState = CurrentContextState;
    }

    public MainViewModel Owner => _owner;

    /// <summary>
    /// The stroke is recorded only while editing a selection, so selecting another stroke while the
    /// pen tool is on does not count as a context change.
    /// </summary>
    private (ImageItemViewModel? SelectedStroke, bool EditingSelection, bool Highlighter, string SubTool) CurrentContextState =>
        (IsEditingSelection ? SelectedStroke : null,
         IsEditingSelection,
         _owner.PenHighlighter,
         _owner.PenSubToolName);

    private ImageItemViewModel? SelectedStroke
    {
        get
        {
            var selected = _owner.Board.SelectedItem;
            // A selected item that is not a stroke is treated as no selection.
            return selected?.IsStroke == true ? selected : null;
        }
    }

    /// <summary>
    /// All three conditions must hold; if any fails, the panel edits the pen defaults instead.
    /// </summary>
    public bool IsEditingSelection =>
        !_owner.PenToolEnabled && !_owner.IsPenDrawingActive && SelectedStroke is not null;

    public bool IsEditingDefaults => !IsEditingSelection;
    public string Title => IsEditingSelection ? "Stroke Details" : "Pen Tool";
    public string Description
        => IsEditingSelection
            ? "Adjust the selected mark. Style and transform changes apply immediately."
            : _owner.PenHighlighter
                ? "Configure the marker used for new translucent highlight strokes."
                : "Configure the brush used for new freehand strokes.";
    public string Badge => IsEditingSelection ? "SELECTION" : "ACTIVE";

    public string ModeName
        => IsEditingSelection
            ? SelectedStroke?.StrokeStraightLine == true ? "Line stroke" : "Stroke"
            : _owner.PenSubToolName;

    /// <summary>
    /// Only a highlighter with smart sizing describes its width in screen pixels; every other case
    /// uses board units.
    /// </summary>
    public string BrushSummary
        => IsEditingSelection
            ? $"{ModeName} · {WidthPx:0.#} board units"
            : _owner.PenHighlighter && _owner.PenHighlighterSmartSizing
                ? $"{ModeName} · Smart {WidthPx:0.#} px"
                : $"{ModeName} · {WidthPx:0.#} board units";

    public string TransformSummary => $"X {X:0.#} · Y {Y:0.#}";

    public string ModeHint
        => IsEditingSelection
            ? "Smoothing is authoring metadata for an existing stroke; changing it would not rebuild the stored geometry."
            : _owner.PenHighlighter
                ? _owner.PenHighlighterSmartSizing
                    ? "Highlighter uses the chosen colour at 40% opacity with no smoothing. Smart size applies the chosen screen-pixel width at the zoom where each highlight begins, then stores a stable board-space mark. Hold Shift while drawing for a straight highlight."
                    : "Highlighter uses the chosen colour at 40% opacity with no smoothing. Size is fixed in board units and scales with the board. Hold Shift while drawing for a straight highlight."
                : _owner.PenSmartColor
                    ? "Brush changes apply to the next stroke and are saved as your Pen defaults. Smart colour checks the surface at the start of each solid stroke and keeps that colour for the whole stroke. Highlighters and gradients keep their chosen colours. Hold Shift while drawing for a straight stroke."
                    : "Brush changes apply to the next stroke and are saved as your Pen defaults. Smart colour is off, so the exact chosen colour is used. Hold Shift while drawing for a straight stroke.";

    public bool CanChooseMode => !IsEditingSelection;
    public bool CanEditColor => true;
    public bool CanEditColorAndOpacity => IsEditingSelection || !_owner.PenHighlighter;
    public bool CanEditSmoothing => !IsEditingSelection && !_owner.PenHighlighter;
    public bool ShowJoinTolerance => !IsEditingSelection;
    public bool ShowHighlighterSmartSizing => !IsEditingSelection && _owner.PenHighlighter;
    public bool ShowSmartColor => !IsEditingSelection && !_owner.PenHighlighter;
    /// <summary>
    /// Reads false and ignores writes whenever the option is hidden, so the selection and
    /// highlighter contexts never change the pen's smart-colour flag.
    /// </summary>
    public bool SmartColor { get => ShowSmartColor && _owner.PenSmartColor; set { if (ShowSmartColor) _owner.PenSmartColor = value; } }
    /// <summary>
    /// Writing false does nothing; a mode is switched only by setting a mode property to true
    /// outside selection editing.
    /// </summary>
    public bool IsFreehandMode { get => !IsEditingSelection && _owner.IsPenFreehandSubToolActive; set { if (value && !IsEditingSelection) _owner.IsPenFreehandSubToolActive = true; } }
    public bool IsHighlighterMode { get => !IsEditingSelection && _owner.IsPenHighlighterSubToolActive; set { if (value && !IsEditingSelection) _owner.IsPenHighlighterSubToolActive = true; } }
    public bool HighlighterSmartSizing { get => !IsEditingSelection && _owner.PenHighlighterSmartSizing; set { if (!IsEditingSelection) _owner.PenHighlighterSmartSizing = value; } }

    public uint ColorArgb
    {
        // Defaults are read from ActivePenColorArgb, while non-highlighter writes go to
        // PenColorArgb; a stroke with no colour reads as 0xFFF2F2F2.
        get => IsEditingSelection
            ? SelectedStroke?.StrokeColorArgb ?? 0xFFF2F2F2
            : !_owner.PenHighlighter
                ? _owner.ActivePenColorArgb
                : _owner.PenHighlighterColorArgb;
        set
        {
            if (!CanEditColor) return;
            if (IsEditingSelection)
            {
                if (SelectedStroke is not null) SelectedStroke.StrokeColorArgb = value;
                return;
            }

            if (_owner.PenHighlighter) _owner.PenHighlighterColorArgb = value;
            else _owner.PenColorArgb = value;
        }
    }

    public string ColorHex
    {
        get => $"#{ColorArgb:X8}";
        set
        {
            // Text that does not parse is ignored and the colour stays as it was.
            if (TryParseArgbHex(value, out var argb))
                ColorArgb = argb;
        }
    }

    public Brush ColorBrush
        => IsEditingSelection
            ? SelectedStroke?.StrokeColorBrush ?? _owner.PenColorBrush
            : _owner.PenColorBrush;
    /// <summary>
    /// A selected stroke without a gradient reports null, meaning a solid colour.
    /// </summary>
    public IReadOnlyList<uint>? GradientArgb
        => IsEditingSelection
            ? SelectedStroke is { HasStrokeGradient: true } stroke ? stroke.StrokeGradientArgb : null
            : _owner.ActivePenGradientArgb;
    public void SetGradient(IEnumerable<uint>? values)
    {
        if (IsEditingSelection)
        {
            SelectedStroke?.SetStrokeGradient(values);
            return;
        }
        // Highlighter defaults take no gradient, so the call is dropped in that case.
        if (!_owner.PenHighlighter)
            _owner.SetPenGradient(values);
    }
    /// <summary>
    /// The default preview is fully opaque because the pen colour's alpha byte already carries the
    /// opacity.
    /// </summary>
    public double PreviewOpacity => IsEditingSelection ? Opacity : 1;

    public double WidthPx
    {
        get => IsEditingSelection
            ? SelectedStroke?.StrokeWidthPx ?? 4
            : _owner.ActivePenWidthPx;
        set
        {
            if (IsEditingSelection)
            {
                if (SelectedStroke is not null) SelectedStroke.StrokeWidthPx = value;
                return;
            }

            if (_owner.PenHighlighter) _owner.PenHighlighterWidthPx = value;
            else _owner.PenWidthPx = value;
        }
    }

    /// <summary>
    /// Highlighter defaults allow widths down to 18; selections and the freehand pen allow down to
    /// 0.1.
    /// </summary>
    public double MinimumWidthPx => IsEditingSelection || !_owner.PenHighlighter ? 0.1 : 18;

    public double Opacity
    {
        // For defaults, opacity comes from the alpha byte: 0x80FF0000 gives 0x80 = 128, and 128 /
        // 255 ≈ 0.502.
        get => IsEditingSelection ? SelectedStroke?.Opacity ?? 1 : (ColorArgb >> 24 & 0xFF) / 255.0;
        set
        {
            if (!CanEditColorAndOpacity) return;
            if (IsEditingSelection)
            {
                if (SelectedStroke is not null) SelectedStroke.Opacity = value;
                return;
            }

            _owner.PenOpacity = value;
        }
    }

    public double Smoothing
    {
        get => IsEditingSelection ? SelectedStroke?.StrokeSmoothing ?? 0 : _owner.ActivePenSmoothing;
        // Writes are ignored for a selection and for the highlighter, so a stroke's stored
        // smoothing never changes here.
        set
        {
            if (CanEditSmoothing)
                _owner.PenSmoothing = value;
        }
    }

    /// <summary>
    /// Always reads the owner's value, even while editing a selection, but writes only to the
    /// defaults.
    /// </summary>
    public double JoinTolerancePx { get => _owner.PenJoinTolerancePx; set { if (!IsEditingSelection) _owner.PenJoinTolerancePx = value; } }
    /// <summary>
    /// The transform properties act on any selected stroke, without checking IsEditingSelection.
    /// With no stroke they report 1 or 0 and only re-raise their bindings.
    /// </summary>
    public double Scale { get => SelectedStroke?.Scale ?? 1; set { if (SelectedStroke is not null) SelectedStroke.Scale = value; RaiseTransformBindings(); } }
    public double Rotation { get => SelectedStroke?.Rotation ?? 0; set { if (SelectedStroke is not null) SelectedStroke.Rotation = value; RaiseTransformBindings(); } }
    public double X { get => SelectedStroke?.X ?? 0; set { if (SelectedStroke is not null) SelectedStroke.X = value; RaiseTransformBindings(); } }
    public double Y { get => SelectedStroke?.Y ?? 0; set { if (SelectedStroke is not null) SelectedStroke.Y = value; RaiseTransformBindings(); } }

    public void PickColor(Window owner) => PickColor(owner, null);

    /// <summary>
    /// Opens the colour picker with a live callback that writes ColorArgb while the user browses.
    /// Once it returns, a gradient of two or more stops is applied in preference to the single
    /// colour. Status-bar refreshes are suppressed for the whole exchange.
    /// </summary>
    public void PickColor(Window owner, FrameworkElement? placementTarget)
    {
        if (!CanEditColor) return;
        using (_owner.SuppressStatusBarRefresh())
        {
            var highlighter = !IsEditingSelection && _owner.PenHighlighter;
            // For freehand defaults the picker starts from PenColorArgb rather than the
            // ActivePenColorArgb that ColorArgb returns.
            var current = !IsEditingSelection && !highlighter ? _owner.PenColorArgb : ColorArgb;
            IReadOnlyList<uint>? pickedGradient = null;
            var picked = Services.ColorPickerService.PickColor(owner,
                ToColor(current),
                !highlighter,
                IsEditingSelection ? "Pick Stroke Colour" : highlighter ? "Pick Highlighter Colour" : "Pick Pen Colour",
                _owner.Board, color => ColorArgb = ToArgb(color), placementTarget,
                highlighter ? null : gradient => pickedGradient = gradient?.ToList(),
                null,
                ShowSmartColor
                    ? new Services.ColorPickerBooleanOption(
                        "Smart colour",
                        "Substitute a readable theme colour only when the chosen Pen colour would disappear into the board.",
                        "ColorPicker.SmartColour",
                        "Use smart colour",
                        SmartColor,
                        value => SmartColor = value)
                    : null);
            // A gradient with fewer than two stops is ignored and the picked solid colour is used.
            if (pickedGradient is { Count: >= 2 })
                SetGradient(pickedGradient);
            else if (picked is { } selected)
                ColorArgb = ToArgb(selected);
        }
    }

    /// <summary>
    /// Any pending queued brush refresh is cancelled because this method raises the brush bindings
    /// itself. The stroke subscription and snapshot are updated before anything is raised, so
    /// handlers reading properties see the new context.
    /// </summary>
    public void Refresh()
    {
        _brushBindingsRefreshPending = false;
        RefreshObservedStroke();
        _lastContextState = CurrentContextState;
        Raise(nameof(IsEditingSelection));
        Raise(nameof(IsEditingDefaults));
        Raise(nameof(Title));
        Raise(nameof(Description));
        Raise(nameof(Badge));
        Raise(nameof(ModeName));
        Raise(nameof(ModeHint));
        Raise(nameof(CanChooseMode));
        Raise(nameof(CanEditColor));
        Raise(nameof(CanEditColorAndOpacity));
        Raise(nameof(CanEditSmoothing));
        Raise(nameof(ShowJoinTolerance));
        Raise(nameof(ShowHighlighterSmartSizing));
        Raise(nameof(ShowSmartColor));
        Raise(nameof(SmartColor));
        Raise(nameof(IsFreehandMode));
        Raise(nameof(IsHighlighterMode));
        Raise(nameof(HighlighterSmartSizing));
        RaiseBrushBindings();
        RaiseTransformBindings();
    }

    private void RaiseBrushBindings()
    {
        Raise(nameof(ColorArgb));
        Raise(nameof(ColorHex));
        Raise(nameof(ColorBrush));
        Raise(nameof(PreviewOpacity));
        Raise(nameof(WidthPx));
        Raise(nameof(MinimumWidthPx));
        Raise(nameof(Opacity));
        Raise(nameof(Smoothing));
        Raise(nameof(JoinTolerancePx));
        Raise(nameof(BrushSummary));
    }

    /// <summary>
    /// Merges a burst of colour notifications into one RaiseBrushBindings call at Background
    /// priority. For example, PenColorArgb, PenColorHex and PenColorBrush raised in a row produce a
    /// single callback.
    /// </summary>
    private void QueueBrushBindingsRefresh()
    {
        if (_disposed || _brushBindingsRefreshPending)
            return;

        _brushBindingsRefreshPending = true;
        // Once the dispatcher is shutting down nothing is queued, and the flag is cleared so it
        // cannot stay set.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            _brushBindingsRefreshPending = false;
            return;
        }

        try
        {
            _ = _dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
            {
                // Dispose or Refresh may clear the flag before this runs, and the callback then
                // does nothing.
                if (_disposed || !_brushBindingsRefreshPending)
                    return;
                _brushBindingsRefreshPending = false;
                RaiseBrushBindings();
            });
        }
        catch (InvalidOperationException)
        {
            // If BeginInvoke throws, the flag is reset so that later notifications can queue
            // again.
            _brushBindingsRefreshPending = false;
        }
    }

    private void RaiseTransformBindings()
    {
        Raise(nameof(Scale));
        Raise(nameof(Rotation));
        Raise(nameof(X));
        Raise(nameof(Y));
        Raise(nameof(TransformSummary));
    }

    /// <summary>
    /// The subscription is swapped only when the target stroke changes by reference, so a stroke is
    /// never subscribed twice.
    /// </summary>
    private void RefreshObservedStroke()
    {
        var selected = IsEditingSelection ? SelectedStroke : null;
        if (ReferenceEquals(selected, _observedStroke))
            return;
        if (_observedStroke is not null)
            _observedStroke.PropertyChanged -= OnStrokePropertyChanged;
        _observedStroke = selected;
        if (_observedStroke is not null)
            _observedStroke.PropertyChanged += OnStrokePropertyChanged;
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // A null or empty property name means every property may have changed.
            case null or "":
                Refresh();
                return;
            case nameof(MainViewModel.DetailsContext):
            case nameof(MainViewModel.PenToolEnabled):
            case nameof(MainViewModel.PenHighlighter):
            case nameof(MainViewModel.PenSubToolName):
            case nameof(MainViewModel.IsPenDrawingActive):
            case nameof(MainViewModel.ShowActiveBrushDetails):
            case nameof(MainViewModel.ShowSelectedStrokeBrushDetails):
            {
                // These notifications can change which target is edited, but a full refresh
                // happens only if the context tuple differs from the last snapshot.
                var previous = _lastContextState;
                var current = CurrentContextState;
                if (!ReferenceEquals(previous.SelectedStroke, current.SelectedStroke) ||
                    previous.EditingSelection != current.EditingSelection ||
                    previous.Highlighter != current.Highlighter ||
                    previous.SubTool != current.SubTool)
                {
                    Refresh();
                    return;
                }

                // Body visibility changes without a stroke or tool transition leave the bound
                // values unchanged, so refreshing here would only add a redundant layout pass.
                break;
            }
            // Width and smoothing changes are raised at once rather than queued.
            case nameof(MainViewModel.PenWidthPx):
            case nameof(MainViewModel.PenHighlighterWidthPx):
                Raise(nameof(WidthPx)); Raise(nameof(MinimumWidthPx)); Raise(nameof(BrushSummary)); break;
            // No action for the Active* notifications; the bound values are refreshed by the
            // matching Pen* cases.
            case nameof(MainViewModel.ActivePenWidthPx):
                break;
            case nameof(MainViewModel.PenSmoothing):
                Raise(nameof(Smoothing)); Raise(nameof(BrushSummary)); break;
            case nameof(MainViewModel.ActivePenSmoothing):
                break;
            case nameof(MainViewModel.PenJoinTolerancePx):
                Raise(nameof(JoinTolerancePx)); break;
            case nameof(MainViewModel.PenHighlighterSmartSizing):
                Raise(nameof(HighlighterSmartSizing)); Raise(nameof(ModeHint)); Raise(nameof(BrushSummary)); break;
            case nameof(MainViewModel.PenSmartColor):
                // Smart colour also queues a brush refresh so the colour bindings are re-read.
                Raise(nameof(SmartColor)); Raise(nameof(ModeHint)); QueueBrushBindingsRefresh(); break;
            case nameof(MainViewModel.PenColorArgb):
            case nameof(MainViewModel.PenColorHex):
            case nameof(MainViewModel.PenColorBrush):
            case nameof(MainViewModel.PenHighlighterColorArgb):
            case nameof(MainViewModel.PenOpacity):
            case nameof(MainViewModel.PenGradientArgb):
                QueueBrushBindingsRefresh();
                break;
            case nameof(MainViewModel.ActivePenColorArgb):
            case nameof(MainViewModel.ActivePenGradientArgb):
                break;
        }
    }

    /// <summary>
    /// Any change on the observed stroke, including a transform change, re-raises every binding.
    /// </summary>
    private void OnStrokePropertyChanged(object? sender, PropertyChangedEventArgs e) => Refresh();

    /// <summary>
    /// Safe to call more than once. A callback that is still queued sees _disposed and does
    /// nothing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _brushBindingsRefreshPending = false;
        _owner.PropertyChanged -= OnOwnerPropertyChanged;
        if (_observedStroke is not null)
            _observedStroke.PropertyChanged -= OnStrokePropertyChanged;
        _observedStroke = null;
    }

    /// <summary>
    /// Unpacks the A, R, G and B bytes from high to low; 0x80FF0000 gives A 128, R 255, G 0, B 0.
    /// </summary>
    private static Color ToColor(uint argb) => Color.FromArgb(
        (byte)(argb >> 24 & 0xff), (byte)(argb >> 16 & 0xff), (byte)(argb >> 8 & 0xff), (byte)(argb & 0xff));
    private static uint ToArgb(Color color) => (uint)color.A << 24 | (uint)color.R << 16 | (uint)color.G << 8 | color.B;

    /// <summary>
    /// Surrounding whitespace and leading '#' characters are removed. Six digits receive an opaque
    /// alpha, so "#00FF00" becomes 0xFF00FF00. Eight digits are used as they are, and any other
    /// length fails with argb left at 0.
    /// </summary>
    private static bool TryParseArgbHex(string? value, out uint argb)
    {
        argb = default;
        if (string.IsNullOrWhiteSpace(value)) return false;
        var text = value.Trim().TrimStart('#');
        if (text.Length == 6
            && uint.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var rgb))
        {
            argb = 0xFF000000 | rgb;
            return true;
        }
        return text.Length == 8
            && uint.TryParse(text, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out argb);
    }
}
