/*
 * Holds the pen, highlighter and eyedropper tool state, the Join and Frame selection actions, and
 * the editor menu wiring for the main view model. Pen setters clamp or normalize their input,
 * store it, mirror it into UserPreferencesService.Current, schedule a preferences save, raise the
 * dependent bindings and refresh the status bar. The Active* members resolve what a stroke really
 * uses from the highlighter and smart-colour flags. JoinSelection dispatches on
 * EditorContextActionPolicy's join mode. The raster path decodes the sources, composes them into
 * one PNG-backed image and swaps it in for the sources as one history step.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Services;
using InRef.Foundation;
namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Parsing ignores case. Enum.TryParse also accepts numeric text, so Enum.IsDefined then
    /// rejects any number with no named member. Unparsable or unnamed input falls back to Point;
    /// for example "gradient" gives Gradient.
    /// </summary>
    private static InRef.Services.EyedropperSamplingMode ParseEyedropperSamplingMode(string value) =>
        Enum.TryParse<InRef.Services.EyedropperSamplingMode>(value, true, out var mode)
        && Enum.IsDefined(mode)
            ? mode
            : InRef.Services.EyedropperSamplingMode.Point;

    public bool EyedropperToolEnabled
    {
        get => _eyedropperToolEnabled;
        set
        {
            // Assigning the current value returns early, so enabling twice does not deactivate
            // other tools or reset the status text again.
            if (_eyedropperToolEnabled == value) return;
            _eyedropperToolEnabled = value;
            Raise(nameof(EyedropperToolEnabled));
            if (value)
            {
                // Conflicting tools are switched off before the status text is set, so the
                // eyedropper message is the one left showing.
                DeactivateConflictingTools(nameof(EyedropperToolEnabled));
                // Average and Gradient get their own hints. Point, and any other mode value, falls
                // through to the single-pixel message.
                StatusText = EyedropperMode == InRef.Services.EyedropperSamplingMode.Average
                    ? $"Eyedropper Average active — click to average a {EyedropperAverageRadiusPx} px radius."
                    : EyedropperMode == InRef.Services.EyedropperSamplingMode.Gradient
                        ? "Eyedropper Gradient active — drag across a colour transition."
                        : "Eyedropper Pixel active — click to sample one pixel.";
            }

            // Runs for both enabling and disabling, so board tool listeners hear about each real
            // change.
            PublishBoardToolStateChange();
        }
    }

    public bool IsEyedropperSubToolActive
    {
        get => EyedropperToolEnabled;
        // Only true is acted on. Assigning false, for example when a radio-style control unchecks,
        // leaves the eyedropper on.
        set { if (value) EyedropperToolEnabled = true; }
    }

    public uint PenColorArgb
    {
        get => _penColorArgb;
        set
        {
            // The setter goes on even when the ARGB is unchanged if a gradient is present.
            // Assigning the current solid colour is therefore how a gradient pen returns to a
            // solid one.
            var colorChanged = SetField(ref _penColorArgb, value);
            var gradientChanged = _penGradientArgb is not null;
            if (!colorChanged && !gradientChanged) return;

            // Dropping the cached brush makes the PenColorBrush getter rebuild it from the new
            // colour.
            _penGradientArgb = null;
            _penColorBrush = null;

            Raise(nameof(PenColorHex));
            Raise(nameof(PenGradientArgb));
            Raise(nameof(PenColorBrush));
            Raise(nameof(PenOpacity));
            RaiseActivePenStyleBindings();

            // The preferences mirror memory here: the solid colour is stored and any saved
            // gradient is cleared, so a restart does not bring the gradient back.
            Services.UserPreferencesService.Current.PenColorArgb = value;
            Services.UserPreferencesService.Current.PenGradientArgb = null;
            SchedulePenPreferencesSave();
            RefreshStatusBarSummaryState();
        }
    }

    public IReadOnlyList<uint>? PenGradientArgb => _penGradientArgb;

    /// <summary>
    /// The highlighter never paints with a gradient; the gradient stays stored for when the pen is
    /// used again.
    /// </summary>
    public IReadOnlyList<uint>? ActivePenGradientArgb => PenHighlighter ? null : _penGradientArgb;

    public void SetPenGradient(IEnumerable<uint>? values)
    {
        // The normalized sequence may be null, which means no gradient. An equal sequence returns
        // early, so nothing is raised or saved.
        var normalized = ColorGradientPaint.Normalize(values);
        if (ColorGradientPaint.SequenceEquals(_penGradientArgb, normalized)) return;

        _penGradientArgb = normalized;
        _penColorBrush = null;
        Raise(nameof(PenGradientArgb));
        Raise(nameof(PenColorBrush));
        Raise(nameof(PenOpacity));
        RaiseActivePenStyleBindings();
        // Stored as a list copy of the normalized stops, or null when there is no gradient.
        Services.UserPreferencesService.Current.PenGradientArgb = normalized?.ToList();
        SchedulePenPreferencesSave();
        RefreshStatusBarSummaryState();
    }

    /// <summary>
    /// The getter always gives eight uppercase hex digits including alpha, for example #FF3366CC.
    /// Text that does not parse is ignored, and the colour stays as it was.
    /// </summary>
    public string PenColorHex { get => $"#{PenColorArgb:X8}"; set { if (TryParseArgbHex(value, out var argb)) PenColorArgb = argb; } }
    /// <summary>Draw-colour opacity (Illustrator-style), 0–1, maps to the ARGB alpha byte of
    /// <see cref="PenColorArgb"/>. A colour picked as <c>#FF0000</c> is opaque red only if this is 1;
    /// otherwise it's a translucent, see-through red. Setting it keeps the RGB and swaps the alpha.</summary>
    public double PenOpacity
    {
        get
        {
            // With gradient stops, opacity is the mean of their alpha bytes. For example, stops
            // with alpha 0xFF and 0x80 give (255 + 128) / 2 / 255 ≈ 0.75.
            var gradient = PenGradientArgb;
            return gradient is { Count: > 0 }
                ? gradient.Average(stop => stop >> 24 & 0xFFu) / 255.0
                : (PenColorArgb >> 24 & 0xFFu) / 255.0;
        }
        set
        {
            // The value is clamped and then rounded to a byte. Math.Round rounds halves to even,
            // so 0.5 gives 127.5, which becomes 128.
            var alpha = (byte)Math.Round(Math.Clamp(value, 0.0, 1.0) * 255.0);
            if (_penGradientArgb is { Count: > 0 })
            {
                // Every stop receives the same alpha and keeps its RGB. The result goes through
                // SetPenGradient, so it is normalized, persisted and raised like any gradient
                // change.
                SetPenGradient(_penGradientArgb.Select(stop => (uint)alpha << 24 | stop & 0xFFFFFFu));
                return;
            }
            var rgb = PenColorArgb & 0xFFFFFFu;
            // For example, opaque red 0xFFFF0000 at opacity 0.5 becomes 0x80FF0000.
            PenColorArgb = (uint)alpha << 24 | rgb;
        }
    }
    public Brush PenColorBrush
    {
        get
        {
            // The active colour is read first, so the cache records it in both branches. That lets
            // a later switch to a solid brush detect a colour change.
            var activeColor = ActivePenColorArgb;
            // Only two or more active stops make a gradient brush. One stop, no stops, or
            // highlighter mode uses a solid brush of ActivePenColorArgb.
            if (ActivePenGradientArgb is { Count: >= 2 } gradient)
            {
                // An existing gradient brush is reused. Setters that change the gradient null the
                // cache, and that is what forces a rebuild here.
                if (_penColorBrush is not LinearGradientBrush)
                {
                    // The gradient runs horizontally from the left edge to the right edge of
                    // whatever it fills.
                    _penColorBrush = ColorGradientPaint.CreateBrush(
                        gradient, new Point(0, .5), new Point(1, .5),
                        BrushMappingMode.RelativeToBoundingBox);
                }
                _penColorBrushArgb = activeColor;
            }
            else if (_penColorBrush is null || _penColorBrushArgb != activeColor)
            {
                _penColorBrush = CreateBrush(activeColor);
                _penColorBrushArgb = activeColor;
            }

            return _penColorBrush;
        }
    }

    public bool PenSmartColor
    {
        get => _penSmartColor;
        set
        {
            // Toggling smart colour changes ActivePenColorArgb without touching PenColorArgb, so
            // the brush cache is dropped and the active bindings are raised.
            if (SetField(ref _penSmartColor, value))
            {
                _penColorBrush = null;
                Raise(nameof(PenColorBrush));
                RaiseActivePenStyleBindings();
                Services.UserPreferencesService.Current.PenSmartColor = value;
                SchedulePenPreferencesSave();
                RefreshStatusBarSummaryState();
            }
        }
    }

    public uint PenHighlighterColorArgb
    {
        get => _penHighlighterColorArgb;
        set
        {
            // Normalizing before the comparison means two colours that differ only in alpha count
            // as equal. Such an assignment does nothing.
            var normalized = NormalizePenHighlighterColorArgb(value);
            if (!SetField(ref _penHighlighterColorArgb, normalized)) return;
            _penColorBrush = null;
            Raise(nameof(PenColorBrush));
            RaiseActivePenStyleBindings();
            Services.UserPreferencesService.Current.PenHighlighterColorArgb = normalized;
            SchedulePenPreferencesSave();
            RefreshStatusBarSummaryState();
        }
    }
    /// <summary>Digital-pen width in pixels, clamped to 0.1–512.</summary>
    public double PenWidthPx
    {
        get => _penWidthPx;
        set
        {
            // Bounds-only clamp. No rounding and no control-specific step policy here.
            var w = Math.Clamp(value, 0.1, 512.0);
            // The preference and bindings are updated only when the clamped width differs. Setting
            // 1000 twice stores 512 once.
            if (SetField(ref _penWidthPx, w))
            {
                Services.UserPreferencesService.Current.PenWidthPx = w;
                RaiseActivePenStyleBindings();
                SchedulePenPreferencesSave();
                RefreshStatusBarSummaryState();
            }
        }
    }

    public double PenHighlighterWidthPx
    {
        get => _penHighlighterWidthPx;
        set
        {
            // Non-finite input such as NaN or infinity falls back to the minimum width instead of
            // reaching Math.Clamp.
            var clamped = double.IsFinite(value)
                ? Math.Clamp(value, MinimumPenHighlighterWidthPx, 512.0)
                : MinimumPenHighlighterWidthPx;
            if (!SetField(ref _penHighlighterWidthPx, clamped)) return;
            Services.UserPreferencesService.Current.PenHighlighterWidthPx = clamped;
            RaiseActivePenStyleBindings();
            SchedulePenPreferencesSave();
            RefreshStatusBarSummaryState();
        }
    }

    public bool PenHighlighterSmartSizing
    {
        get => _penHighlighterSmartSizing;
        set
        {
            // Smart sizing changes how GetActivePenStrokeWidthWorld maps the width, so the active
            // style bindings are raised as well.
            if (!SetField(ref _penHighlighterSmartSizing, value)) return;
            Services.UserPreferencesService.Current.PenHighlighterSmartSizing = value;
            RaiseActivePenStyleBindings();
            SchedulePenPreferencesSave();
            RefreshStatusBarSummaryState();
        }
    }

    /// <summary>0.0 – 1.0 stroke smoothing amount. 0 = raw samples (no fit), 1.0 = maximum corner smoothing.</summary>
    public double PenSmoothing
    {
        get => _penSmoothing;
        set
        {
            // Clamped to 0 to 1 before comparing, so out-of-range values that clamp to the current
            // value are a no-op.
            var v = Math.Clamp(value, 0.0, 1.0);
            if (SetField(ref _penSmoothing, v))
            {
                Services.UserPreferencesService.Current.PenSmoothing = v;
                RaiseActivePenStyleBindings();
                SchedulePenPreferencesSave();
                RefreshStatusBarSummaryState();
            }
        }
    }

    /// <summary>Straight-line mode is chosen per gesture, not kept as a tool preference: setting this
    /// only clears a leftover true value, both in memory and in the saved preferences.</summary>
    public bool PenStraightLine
    {
        get => _penStraightLine;
        set
        {
            // Whatever value is assigned, the result is false. A save and refresh happen only if a
            // true value was actually cleared, in memory or in the stored preferences.
            var cleanedTransientValue = false;
            if (_penStraightLine)
            {
                _penStraightLine = false;
                Raise(nameof(PenStraightLine));
                cleanedTransientValue = true;
            }
            // The stored preference is checked on its own, since it can hold true while the
            // in-memory field is already false.
            if (Services.UserPreferencesService.Current.PenStraightLine)
            {
                Services.UserPreferencesService.Current.PenStraightLine = false;
                cleanedTransientValue = true;
            }
            if (!cleanedTransientValue) return;
            SchedulePenPreferencesSave();
            RaisePenSubToolStateBindings();
            RaiseActivePenStyleBindings();
            RefreshStatusBarState();
        }
    }
    public bool PenHighlighter
    {
        get => _penHighlighter;
        set
        {
            // Switching sub-tool changes the active colour, width and smoothing. The brush cache
            // is therefore dropped, and both the sub-tool and active-style bindings are raised.
            if (SetField(ref _penHighlighter, value))
            {
                _penColorBrush = null;
                Raise(nameof(PenColorBrush));
                Services.UserPreferencesService.Current.PenHighlighter = value;
                SchedulePenPreferencesSave();
                RaisePenSubToolStateBindings();
                RaiseActivePenStyleBindings();
                RefreshStatusBarState();
            }
        }
    }
    /// <summary>
    /// Priority runs highlighter colour first, then the smart-colour result, then the raw pen
    /// colour. The smart path resolves a readable colour against the current theme's board
    /// background and text brushes, and uses the given fallback ARGB values when a theme lookup
    /// supplies none.
    /// </summary>
    public uint ActivePenColorArgb => PenHighlighter
        ? PenHighlighterColorArgb
        : PenSmartColor
            ? Services.PenColorContrastResolver.ResolveReadableColorArgb(
                PenColorArgb, GetCurrentThemeArgb("Brush.BoardBg", 0xFFF3F4F6u),
                GetCurrentThemeArgb("Brush.Text", 0xFF111318u))
            : PenColorArgb;
    public double ActivePenWidthPx => PenHighlighter ? PenHighlighterWidthPx : PenWidthPx;
    /// <summary>
    /// Highlighter strokes are never smoothed, whatever PenSmoothing holds.
    /// </summary>
    public double ActivePenSmoothing => PenHighlighter ? 0.0 : PenSmoothing;

    /// <summary>Convert a smart highlighter's target on-screen width to board-world width. Width below one
    /// screen pixel is intentional (shrinking on zoom-out); non-finite widths and zoom values fail safe.</summary>
    public static double ResolveSmartHighlighterWidthWorld(double targetScreenWidthPx, double worldToScreenScale)
    {
        // A finite target is clamped to 0.1–512 screen pixels; a non-finite one falls back to the
        // highlighter minimum.
        var targetPx = double.IsFinite(targetScreenWidthPx)
            ? Math.Clamp(targetScreenWidthPx, 0.1, 512.0)
            : MinimumPenHighlighterWidthPx;
        // World width is screen width divided by scale, for example 24 px at scale 2 gives 12 and
        // at 0.25 gives 96. A zero, negative or non-finite scale returns the screen width
        // unchanged. Very small scales hit the 512 cap: 24 px at 0.01 gives 512, not 2400.
        return (!double.IsFinite(worldToScreenScale) || worldToScreenScale <= 0.0)
            ? targetPx
            : Math.Clamp(targetPx / worldToScreenScale, 0.1, 512.0);
    }

    /// <summary>
    /// Only a highlighter with smart sizing follows zoom. Every other case uses the pixel width
    /// directly as world width, clamped to the same 0.1–512 range.
    /// </summary>
    public double GetActivePenStrokeWidthWorld(double worldToScreenScale) =>
        PenHighlighter && PenHighlighterSmartSizing
            ? ResolveSmartHighlighterWidthWorld(ActivePenWidthPx, worldToScreenScale)
            : Math.Clamp(ActivePenWidthPx, 0.1, 512.0);

    public bool IsPenFreehandSubToolActive
    {
        get => PenToolEnabled && !PenHighlighter;
        // Only true is acted on, as with the eyedropper. Choosing a sub-tool also turns the pen
        // tool on.
        set { if (value) SelectPenSubTool(false); }
    }

    public bool IsPenHighlighterSubToolActive
    {
        get => PenToolEnabled && PenHighlighter;
        set { if (value) SelectPenSubTool(true); }
    }

    /// <summary>
    /// Name priority is the board brush's drawing-mode name, then Eraser, then Highlighter, then
    /// Pen.
    /// </summary>
    public string PenSubToolName => BoardBrushToolEnabled
        ? DrawingModeName
        : EraserToolEnabled ? "Eraser" : PenHighlighter ? "Highlighter" : "Pen";

    private void SelectPenSubTool(bool useHighlighter)
    {
        // The highlighter flag is set before the pen tool is enabled. The pen tool is only enabled
        // when it is off, so an active pen is not re-enabled.
        PenHighlighter = useHighlighter;
        if (!PenToolEnabled) PenToolEnabled = true;
        StatusText = useHighlighter
            ? "Highlighter active. Drag to add translucent highlights; hold Shift while drawing for a straight highlight."
            : "Pen tool active. Drag to draw freehand strokes; hold Shift while drawing for a straight stroke.";
    }

    /// <summary>
    /// Raised when the sub-tool changes, so toolbar states and the sub-tool name update together.
    /// </summary>
    private void RaisePenSubToolStateBindings()
    {
        RaiseDrawingModeBindings();
        Raise(nameof(IsPrimaryPenControlActive));
        Raise(nameof(IsPenFreehandSubToolActive));
        Raise(nameof(IsPenHighlighterSubToolActive));
        Raise(nameof(PenSubToolName));
    }

    /// <summary>
    /// Raised by every setter that can change what a stroke uses: colour, gradient, width or
    /// smoothing.
    /// </summary>
    private void RaiseActivePenStyleBindings()
    {
        Raise(nameof(ActivePenColorArgb));
        Raise(nameof(ActivePenGradientArgb));
        Raise(nameof(ActivePenWidthPx));
        Raise(nameof(ActivePenSmoothing));
    }

    /// <summary>
    /// Join gesture tolerance in screen pixels, clamped to 4–64 and saved with the pen preferences.
    /// </summary>
    public double PenJoinTolerancePx
    {
        get => _penJoinTolerancePx;
        set
        {
            var v = Math.Clamp(value, 4.0, AssetPackTitleHeight);
            // The preference is written and a save is scheduled only when the clamped value
            // changes.
            if (SetField(ref _penJoinTolerancePx, v))
            {
                Services.UserPreferencesService.Current.PenJoinTolerancePx = v;
                SchedulePenPreferencesSave();
            }
        }
    }

    private static Brush CreateBrush(uint argb)
    {
        // The value is unpacked as AARRGGBB, alpha in the top byte.
        var a = (byte)((argb >> 24) & 0xFFu);
        var r = (byte)((argb >> 16) & 0xFFu);
        var g = (byte)((argb >> 8) & 0xFFu);
        var b = (byte)(argb & 0xFFu);
        var brush = new SolidColorBrush(System.Windows.Media.Color.FromArgb(a, r, g, b));
        // A frozen WPF brush is immutable and can be shared across threads, so the cached instance
        // can be handed out repeatedly.
        brush.Freeze();
        return brush;
    }

    private static uint NormalizePenHighlighterColorArgb(uint argb)
    {
        // The highlighter keeps the caller's RGB but always uses a fixed 0x66 alpha,
        // so its strokes stay translucent whatever colour is chosen.
        return 0x66000000u | (argb & 0x00FFFFFFu);
    }

    /// <summary>
    /// Surrounding whitespace and one leading '#' are accepted. Eight digits are read as AARRGGBB,
    /// and six as RRGGBB made opaque, so "#336699" gives 0xFF336699. Other lengths, including
    /// three-digit shorthand, fail and leave argb at 0.
    /// </summary>
    private static bool TryParseArgbHex(string s, out uint argb)
    {
        argb = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        s = s.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal)) s = s[1..];
        if (s.Length == 8 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v)) { argb = v; return true; }
        if (s.Length == 6 && uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var rgb)) { argb = 0xFF000000u | rgb; return true; }
        return false;
    }
    public InRef.Foundation.RelayCommand ClearLogCommand { get; }

    public InRef.Foundation.RelayCommand CopyLogCommand { get; }
    public InRef.Foundation.RelayCommand AddTextCommand { get; }
    public InRef.Foundation.RelayCommand AddNoteCommand { get; }
    public InRef.Foundation.RelayCommand AddTableCommand { get; }
    public InRef.Foundation.RelayCommand AddFlowBoxCommand { get; }
    public InRef.Foundation.RelayCommand AddShapeCommand { get; }
    public InRef.Foundation.RelayCommand AddIconCommand { get; }
    public InRef.Foundation.RelayCommand<InRef.Services.EmojiCatalog.IconEntry> PickEmojiCommand { get; }
    public event System.EventHandler? IconPickerRequested;
    public InRef.Foundation.RelayCommand CreateGroupCommand { get; }
    public InRef.Foundation.RelayCommand ToggleSidebarCommand { get; }
    public InRef.Foundation.RelayCommand ToggleOutlinerCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetTextAlignmentCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetNoteVerticalAlignmentCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetSelectedGroupTintCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetSelectedNoteTintCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetSelectedFlowFillCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetSelectedFlowBorderCommand { get; }
    public InRef.Foundation.RelayCommand<object?> SetSelectedFlowTextCommand { get; }
    public InRef.Foundation.RelayCommand ResetSelectedGroupPolygonCommand { get; }
    public InRef.Foundation.RelayCommand<string?> ApplySelectedGroupSegmentationPresetCommand { get; }
    public InRef.Foundation.RelayCommand ResetSelectedGroupSegmentationCommand { get; }
    public InRef.Foundation.RelayCommand NewBoardTabCommand { get; }
    public InRef.Foundation.RelayCommand<object?> CloseBoardTabCommand { get; }

    /// <summary>Whether the live selection has a valid built-in Join behavior. Raster and
    /// vector content stay on separate paths; unsupported or mixed selections are disabled.</summary>
    public bool CanJoinSelection() =>
        !_rasterJoinInProgress &&
        EditorContextActionPolicy.GetJoinMode(Board) != EditorContextJoinMode.None;

    /// <summary>
    /// Describes the join for the current board selection, as worded by EditorContextActionPolicy.
    /// </summary>
    public string GetJoinSelectionDescription() => EditorContextActionPolicy.GetJoinDescription(Board);

    /// <summary>
    /// The mode is re-read at call time. None, or any unlisted mode, does nothing.
    /// </summary>
    public void JoinSelection()
    {
        switch (EditorContextActionPolicy.GetJoinMode(Board))
        {
            case EditorContextJoinMode.StrokeMerge:
                JoinSelectedStrokes();
                break;
            case EditorContextJoinMode.RasterMerge:
                // The raster join is not awaited here. It catches its own failures, reports them
                // through StatusText and returns false.
                _ = JoinSelectedRasterImagesAsync();
                break;
            case EditorContextJoinMode.ShapeGroup:
                // The count is read before grouping, so the message reports the selection size as
                // it was when Join ran.
                var count = Board.SelectionCount;
                CreateGroupFromSelection();
                StatusText = $"Joined {count} shape(s) into one group.";
                break;
        }
    }

    public event Action<bool>? FrameRequested;
    /// <summary>
    /// Listeners receive true to frame the selection, or false to frame all board content.
    /// </summary>
    public void FrameSelectionOrAll() => FrameRequested?.Invoke(Board.SelectionCount > 0);
    public string GetFrameActionDescription() => Board.SelectionCount > 0
        ? "Frame the current selection."
        : "Frame all content in the active board.";
    public ImageItemViewModel? GetSingleRasterizableSelectionItem() =>
        EditorContextActionPolicy.GetSingleRasterizableSelectionItem(Board);

    /// <summary>
    /// Rasterizing needs exactly the single item the policy returns; null disables it.
    /// </summary>
    public bool CanRasterizeSelection() => GetSingleRasterizableSelectionItem() is not null;

    public string GetRasterizeSelectionDescription() =>
        EditorContextActionPolicy.GetRasterizeSelectionDescription(Board);

    /// <summary>Join two or more selected images (or raster documents) into one image. File sources are
    /// decoded through WicDecode, everything is composed into one bitmap, written as a PNG on the WIC STA,
    /// and the result replaces the sources in one history step.</summary>
    internal async Task<bool> JoinSelectedRasterImagesAsync()
    {
        // The guards are checked again here because callers can reach this method directly. It
        // refuses while another join or a raster stroke is running, after the preparation lifetime
        // is cancelled, or when the selection is not a raster merge.
        if (_rasterJoinInProgress || IsRasterStrokeInProgress
            || _packedImagePreparationLifetime.IsCancellationRequested
            || EditorContextActionPolicy.GetJoinMode(Board)
            != EditorContextJoinMode.RasterMerge)
            return false;
        // The board, tab, selection revision and token are captured up front. Checks after each
        // await can then see that the user switched tabs, changed the selection, or that the
        // lifetime was cancelled.
        var board = Board;
        var tab = ActiveBoardTab;
        var selectionRevision = board.SelectionRevision;
        var cancellation = _packedImagePreparationLifetime.Token;
        var sources = Array.Empty<RasterJoinSourceState>();
        string? stagedPath = null;
        ImageItemViewModel? joined = null;
        // The flag is set before the first await and always cleared in finally, which keeps
        // CanJoinSelection false for the whole join.
        _rasterJoinInProgress = true;
        JoinSelectedStrokesCommand.RaiseCanExecuteChanged();
        StatusText = $"Joining {board.SelectionCount} images and raster strokes…";
        // The local function reads the sources variable at call time, so it sees the array
        // assigned inside the try, not the empty placeholder.
        bool IsCurrentRasterJoin() => new RasterJoinClosure { cancellation = cancellation, owner = this, tab = tab, board = board, selectionRevision = selectionRevision, sources = sources }.IsStillValid();
        bool CancelRasterJoinIfCurrent() => new RasterJoinClosure { cancellation = cancellation, owner = this }.ReportCancelled();
        try
        {
            sources = board.Items
                .Where(item => item.IsSelected)
                .Select(RasterJoinSourceState.Capture)
                .ToArray();
            var sizes = new List<(int Width, int Height)>();
            double decodedPixels = 0;
            // The first pass only measures. Raster documents use their pixel size, and file
            // sources read header sizes through WicDecode. Only file pixels count toward
            // decodedPixels, because documents are not decoded.
            foreach (var source in sources)
            {
                if (source.Document is { } document)
                {
                    sizes.Add((document.PixelWidth, document.PixelHeight));
                    continue;
                }
                if (!WicDecode.TryReadPixelSize(source.Path, out var width, out var height, out _)
                    || width <= 0 || height <= 0)
                    throw new InvalidDataException("Could not read " + source.Item.ImageLabel + ".");
                sizes.Add((width, height));
                decodedPixels += (double)width * height;
            }
            // File sources share a 36-megapixel decode budget, shrunk uniformly by area. For
            // example, two 6000×4000 files total 48 MP, so scale = sqrt(36 / 48) ≈ 0.866 and each
            // decodes about 5196 px wide. Totals under budget keep scale 1.
            var decodeScale = Math.Min(1.0, Math.Sqrt(36_000_000.0 / Math.Max(1.0, decodedPixels)));
            var bitmaps = new List<(ImageItemViewModel Item, BitmapSource Bitmap)>();
            long totalDecodedPixels = 0;
            for (var index = 0; index < sources.Length; index++)
            {
                var source = sources[index];
                BitmapSource bitmap;
                if (source.Document is not null)
                {
                    bitmap = source.Document.CompositeBitmap;
                }
                else
                {
                    var size = sizes[index];
                    // The longer side is also capped at 16384. A 20000×1000 file at budget scale 1
                    // gets 16384 / 20000 = 0.8192, so it decodes 16384 px wide.
                    var perFileScale = Math.Min(decodeScale, 16384.0 / Math.Max(size.Width, size.Height));
                    var target = Math.Max(1, (int)Math.Floor(size.Width * perFileScale));
                    // A full decode is used only when no downscale is needed; otherwise the
                    // decoder targets the computed width.
                    bitmap = perFileScale >= 1.0
                        ? await WicDecode.DecodeFullAsync(source.Path, cancellation)
                        : await WicDecode.DecodeToWidthAsync(source.Path, target, cancellation);
                    totalDecodedPixels += (long)bitmap.PixelWidth * bitmap.PixelHeight;
                    // The real decoded pixels are checked against the same budget after each file.
                    // Exceeding it, or getting WicDecode's failure placeholder, throws
                    // InvalidDataException, which the general catch reports.
                    if (WicDecode.IsFailurePlaceholder(bitmap) || totalDecodedPixels > 36_000_000)
                        throw new InvalidDataException("Could not safely decode " + source.Item.ImageLabel + " for Join.");
                }
                bitmaps.Add((source.Item, bitmap));
                // Checked after every source, so a tab switch, selection change or cancellation
                // during a decode stops the join before composing.
                if (!IsCurrentRasterJoin()) return CancelRasterJoinIfCurrent();
            }
            var composed = InRef.Controls.RasterJoinRenderer.Compose(bitmaps);
            // Freezing makes the composed bitmap readable from WicDecode's STA thread, where the
            // PNG is encoded.
            if (!composed.Bitmap.IsFrozen) composed.Bitmap.Freeze();

            // The PNG is written into the session import folder on WicDecode's own STA; a failed
            // write leaves no partial file.
            stagedPath = await WicDecode.RunStaWorkAsync(
                () => SaveBitmapToPng(composed.Bitmap, "Joined Image"),
                CancellationToken.None);
            // If the join is stale at this point, joined is still null, so finally deletes the
            // staged PNG.
            if (!IsCurrentRasterJoin()) return CancelRasterJoinIfCurrent();
            var sourceIds = sources.Select(source => source.Item.Id).ToHashSet();
            var distinctParents = sources.Select(source => source.ParentId).Distinct().ToArray();
            var distinctFolders = sources.Select(source => source.FolderId).Distinct().ToArray();
            // Scale is 1 / density, which maps composed pixels back to world size; density 2 gives
            // scale 0.5. Z takes the highest source Z. The parent is kept only when all sources
            // share one that is not itself being joined, and the folder only when all sources
            // share it.
            joined = new ImageItemViewModel(
                stagedPath,
                InRef.Models.FileStamp.FromPath(stagedPath),
                composed.Bitmap.PixelWidth,
                composed.Bitmap.PixelHeight)
            {
                Name = "Joined Image",
                X = composed.WorldBounds.X,
                Y = composed.WorldBounds.Y,
                Scale = 1.0 / composed.Density,
                Z = sources.Max(source => source.Z),
                ParentId = distinctParents.Length != 1
                           || distinctParents[0] is { } sharedParentId && sourceIds.Contains(sharedParentId)
                    ? null
                    : distinctParents[0],
                FolderId = distinctFolders.Length == 1 ? distinctFolders[0] : null,
                ImageTitleVisible = false,
                ImageFrameArgb = 0,
                RasterDocument = RasterDocumentViewModel.FromBitmap(
                    composed.Bitmap,
                    "Joined",
                    "Joined Image")
            };
            // Raster edit mode is left and pending gesture history committed before the swap. The
            // second commit afterwards records the join as its own single step.
            ExitRasterImageEditMode();
            CommitBoardGestureHistory(board);
            using (board.BeginBulkLoad())
            {
                board.Add(joined);
                // Children are collected with ToArray before reassignment, so re-parenting does
                // not change the sequence being enumerated.
                foreach (var child in board.Items.Where(item => item.ParentId is { } parentId
                                                               && sourceIds.Contains(parentId))
                                                .ToArray())
                    child.ParentId = joined.Id;
                foreach (var note in board.FeedbackNotes.Where(note =>
                             note.ParentItemId is { } parentId && sourceIds.Contains(parentId)))
                    note.ParentItemId = joined.Id;
                // Only attached link ends are redirected; free link ends keep their ids.
                foreach (var link in board.Links)
                {
                    if (link.FromIsAttached && sourceIds.Contains(link.FromId)) link.FromId = joined.Id;
                    if (link.ToIsAttached && sourceIds.Contains(link.ToId)) link.ToId = joined.Id;
                }
                // Sources are removed only after every child, note and link reference has been
                // moved to the joined item.
                foreach (var source in sources) board.Remove(source.Item);
                board.ClearSelection();
                joined.IsSelected = true;
            }
            board.SetPrimarySelection(joined);
            board.MarkDirtyAndEdited();
            CommitBoardGestureHistory(board);
            // Failing to watch the file is only logged; the join still counts as done.
            try { _watcher.Track(stagedPath); } catch (Exception ex) { Services.AppLog.Warn("RasterJoin", "Could not watch the joined image file.", ex); }
            ActivateSelectionTool();
            PreferSelectionDetails();
            ShowTransientStatus($"Joined {sources.Length} images and raster strokes into one image.", 2600);
            return true;
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            Services.AppLog.Warn("RasterJoin", "Could not join the selected images and raster strokes.", ex);
            // After cancellation the status bar is left alone, since the view model's lifetime has
            // ended.
            if (!cancellation.IsCancellationRequested) StatusText = "Could not join the selection: " + ex.Message;
            return false;
        }
        finally
        {
            // The staged PNG is deleted unless the joined item made it onto the board. This covers
            // failures, staleness and exceptions after the write.
            if (stagedPath is not null && (joined is null || !board.Items.Contains(joined)))
                _sessionImports.TryDeleteOwnedFile(stagedPath);
            _rasterJoinInProgress = false;
            // Command state is refreshed only while the lifetime is still live.
            if (!cancellation.IsCancellationRequested) JoinSelectedStrokesCommand.RaiseCanExecuteChanged();
        }
    }

    /// <summary>
    /// The coordinator is created on first use and then reused.
    /// </summary>
    private EditorMenuCoordinator EditorMenus => _editorMenuCoordinator ??= new(this);
    public System.Collections.ObjectModel.ObservableCollection<EditorMenuGroupViewModel> EditorMenuGroups =>
        EditorMenus.Groups;
    public int EditorMenuGroupCount => EditorMenuGroups.Count;
    /// <summary>
    /// Recomputed on each read by summing ItemCount over the groups.
    /// </summary>
    public int EditorMenuCommandCount => EditorMenuGroups.Sum(group => group.ItemCount);

    /// <summary>
    /// Initialize and Refresh both publish afterwards, so bindings see the new groups and counts.
    /// </summary>
    private void InitializeEditorMenus()
    {
        EditorMenus.Initialize();
        PublishEditorMenuChanges();
    }

    private void RefreshEditorMenus()
    {
        EditorMenus.Refresh();
        PublishEditorMenuChanges();
    }

    public IReadOnlyList<EditorCommandCatalogEntry> BuildEditorCommandCatalog() =>
        EditorMenus.BuildCommandCatalog();

    /// <summary>
    /// The counts are raised together with the collection because they are computed from it and
    /// have no change events of their own.
    /// </summary>
    private void PublishEditorMenuChanges()
    {
        Raise(nameof(EditorMenuGroups));
        Raise(nameof(EditorMenuGroupCount));
        Raise(nameof(EditorMenuCommandCount));
    }

    /// <summary>Attach a status action provider until the returned lease is disposed.</summary>
    public IDisposable RegisterStatusActionProvider(InRef.Systems.Shell.Domain.IEditorStatusActionProvider provider) =>
        _statusActionRegistry.Register(provider);
}
