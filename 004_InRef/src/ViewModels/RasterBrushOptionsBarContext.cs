/*
 * Exposes the main view model's raster brush settings to the tool options bar. Most properties
 * read or write straight through to MainViewModel; this class adds the brush search filter, the
 * per-mode lists and the visibility flags. For caches one instance per MainViewModel. The
 * constructor subscribes to the owner's PropertyChanged, and Refresh re-raises the whole property
 * set whenever a listed owner property changes. Dispose removes that subscription.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using InRef.Foundation;
using InRef.Models.AssetLibrary;
using InRef.Services;

namespace InRef.ViewModels;

public sealed class RasterBrushOptionsBarContext : ObservableObject, IDisposable, IToolOptionsBarContent
{
    /// <summary>
    /// Keyed on the owner without keeping it alive, so the cached context goes away with its
    /// MainViewModel.
    /// </summary>
    private static readonly ConditionalWeakTable<MainViewModel, RasterBrushOptionsBarContext> Instances = new();
    /// <summary>
    /// Board painting offers Laser but not Eraser, while image editing offers Eraser but not Laser.
    /// Modes chooses between the two lists on IsRasterImageEditMode.
    /// </summary>
    private static readonly RasterPaintSubToolKind[] BoardModes =
    [
        RasterPaintSubToolKind.Brush,
        RasterPaintSubToolKind.Smudge,
        RasterPaintSubToolKind.Stamp,
        RasterPaintSubToolKind.Clone,
        RasterPaintSubToolKind.Laser
    ];
    private static readonly RasterPaintSubToolKind[] ImageModes =
    [
        RasterPaintSubToolKind.Brush,
        RasterPaintSubToolKind.Eraser,
        RasterPaintSubToolKind.Smudge,
        RasterPaintSubToolKind.Stamp,
        RasterPaintSubToolKind.Clone
    ];

    private readonly MainViewModel _owner;
    private bool _disposed;
    private string _brushSearchText = string.Empty;

    public RasterBrushOptionsBarContext(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _owner.PropertyChanged += OnOwnerPropertyChanged;
        // The view wraps the owner's live collection, so library additions and removals show up in
        // it. Filtering runs through MatchesBrushSearch and is re-applied when BrushSearchText
        // changes.
        var view = new ListCollectionView(_owner.RasterBrushLibraryEntries)
        {
            Filter = MatchesBrushSearch
        };
        BrushResults = view;
    }

    internal static RasterBrushOptionsBarContext For(MainViewModel owner)
    {
        // The factory runs only on the first request for an owner. Later calls return that same
        // instance.
        return Instances.GetValue(owner, static key => new RasterBrushOptionsBarContext(key));
    }

    public ObservableCollection<LocalAssetLibraryEntry> Brushes => _owner.RasterBrushLibraryEntries;
    public ICollectionView BrushResults { get; }

    public string BrushSearchText
    {
        get => _brushSearchText;
        set
        {
            // A null value is stored as empty. When the text is unchanged, the view is not
            // refreshed.
            if (!SetField(ref _brushSearchText, value ?? string.Empty)) return;
            BrushResults.Refresh();
        }
    }

    public bool ShowMode => _owner.IsRasterImageEditMode;
    public IReadOnlyList<RasterPaintSubToolKind> Modes =>
        _owner.IsRasterImageEditMode ? ImageModes : BoardModes;

    public RasterPaintSubToolKind SelectedMode
    {
        get => _owner.RasterPaintSubTool;
        // Writes go through SelectDrawingMode rather than setting RasterPaintSubTool directly.
        set => _owner.SelectDrawingMode(value);
    }

    public double MaximumSize => _owner.RasterBrushMaximumSize;

    /// <summary>
    /// For example, Smudge hides both the picker and the colour. Laser shows the colour but hides
    /// the advanced options.
    /// </summary>
    public bool ShowBrushPicker =>
        SelectedMode is RasterPaintSubToolKind.Brush or RasterPaintSubToolKind.Stamp;

    public bool ShowColour =>
        SelectedMode is RasterPaintSubToolKind.Brush or RasterPaintSubToolKind.Stamp or RasterPaintSubToolKind.Laser;

    public bool ShowAdvanced =>
        SelectedMode != RasterPaintSubToolKind.Laser;

    // Convenience bool properties backed by the canonical `RasterPaintSubToolKind`. The
    // setter is a no-op-ish "promote to mode": clicking the radio for a mode we're not in
    // switches to it; clicking the radio for the active mode is a no-op so the user can't
    // accidentally end up with "no mode".
    public bool IsBrushMode
    {
        // Outside image editing, IsBrushMode is always true and IsEraserMode false, and both
        // setters do nothing. Setting false never changes the mode in either case.
        get => !_owner.IsRasterImageEditMode || _owner.RasterPaintSubTool == RasterPaintSubToolKind.Brush;
        set
        {
            if (value && _owner.IsRasterImageEditMode) _owner.RasterPaintSubTool = RasterPaintSubToolKind.Brush;
        }
    }

    public bool IsEraserMode
    {
        get => _owner.IsRasterImageEditMode && _owner.RasterPaintSubTool == RasterPaintSubToolKind.Eraser;
        set
        {
            if (value && _owner.IsRasterImageEditMode) _owner.RasterPaintSubTool = RasterPaintSubToolKind.Eraser;
        }
    }

    public LocalAssetLibraryEntry? SelectedBrush
    {
        get => _owner.SelectedRasterBrushLibraryEntry;
        set
        {
            // Writes only when the entry is a different instance, so re-selecting the current
            // entry leaves the owner alone.
            if (!ReferenceEquals(_owner.SelectedRasterBrushLibraryEntry, value))
                _owner.SelectedRasterBrushLibraryEntry = value;
        }
    }

    public string ActiveBrushName => _owner.ActiveRasterBrushName;
    public string Status => _owner.RasterBrushLibraryStatus;
    public bool IsLoading => _owner.IsRasterBrushLibraryLoading;

    public Brush ColorBrush => _owner.RasterBrushColorBrush;
    public uint ColorArgb => _owner.RasterBrushColorArgb;

    public double Size
    {
        get => _owner.RasterBrushSizePx;
        set => _owner.RasterBrushSizePx = value;
    }
    public double Opacity
    {
        get => _owner.RasterBrushOpacity;
        set => _owner.RasterBrushOpacity = value;
    }
    public double Hardness
    {
        get => _owner.RasterBrushHardness;
        set => _owner.RasterBrushHardness = value;
    }
    public double Flow
    {
        get => _owner.RasterBrushFlow;
        set => _owner.RasterBrushFlow = value;
    }
    public double Smoothing
    {
        get => _owner.RasterBrushSmoothing;
        set => _owner.RasterBrushSmoothing = value;
    }
    public double Spacing
    {
        get => _owner.RasterBrushSpacing;
        set => _owner.RasterBrushSpacing = value;
    }
    public double Angle
    {
        get => _owner.RasterBrushAngle;
        set => _owner.RasterBrushAngle = value;
    }
    public double Scatter
    {
        get => _owner.RasterBrushScatter;
        set => _owner.RasterBrushScatter = value;
    }
    public double AngleJitter
    {
        get => _owner.RasterBrushAngleJitter;
        set => _owner.RasterBrushAngleJitter = value;
    }
    public double SizeJitter
    {
        get => _owner.RasterBrushSizeJitter;
        set => _owner.RasterBrushSizeJitter = value;
    }
    public bool FollowStroke
    {
        get => _owner.RasterBrushFollowStroke;
        set => _owner.RasterBrushFollowStroke = value;
    }
    public bool PressureSize
    {
        get => _owner.RasterBrushPressureSize;
        set => _owner.RasterBrushPressureSize = value;
    }
    public bool PressureOpacity
    {
        get => _owner.RasterBrushPressureOpacity;
        set => _owner.RasterBrushPressureOpacity = value;
    }

    public void ResetBrush()
    {
        _owner.ResetRasterBrushSettings();
    }

    internal LocalAssetBrushPreset CurrentPreset => _owner.CurrentRasterBrushPreset();
    internal string SettingsKey => _owner.CurrentRasterBrushSettingsKey;

    internal void ApplySavedSettings()
    {
        // Applies and persists the preset stored on the selected entry. When there is no entry or
        // it has no preset, nothing happens.
        if (SelectedBrush?.BrushPreset is { } saved)
            _owner.ApplyRasterBrushPreset(saved, SelectedBrush.ProviderId, SelectedBrush.AssetId,
                SelectedBrush.FilePath, persistSelection: true);
    }

    public Task RefreshAsync() => _owner.RefreshRasterBrushLibraryAsync();

    public void PickColor(Window owner)
    {
        PickColor(owner, placementTarget: null);
    }

    public void PickColor(Window owner, FrameworkElement? placementTarget)
    {
        // The status bar refresh stays suppressed for the whole picker session, live previews
        // included, until the scope is disposed on return.
        using var _ = _owner.SuppressStatusBarRefresh();
        var argb = _owner.RasterBrushColorArgb;
        IReadOnlyList<uint>? pickedGradient = null;
        // The packed ARGB is unpacked byte by byte: 0xFF336699 gives A 0xFF, R 0x33, G 0x66, B
        // 0x99. previewChanged writes each previewed colour to the owner while the picker is open.
        var picked = ColorPickerService.PickColor(
            owner,
            Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb),
            title: "Pick Brush Colour",
            board: _owner.Board,
            previewChanged: color => _owner.RasterBrushColorArgb = ToArgb(color),
            placementTarget: placementTarget,
            gradientPicked: gradient => pickedGradient = gradient?.ToList(),
            initialGradientArgb: _owner.RasterBrushGradientArgb);
        // A gradient of two or more entries takes priority and skips the single colour. A null or
        // one-entry gradient falls through to the plain pick.
        if (pickedGradient is { Count: >= 2 })
        {
            _owner.SetRasterBrushGradient(pickedGradient);
            return;
        }
        if (picked is not null)
            _owner.RasterBrushColorArgb = ToArgb(picked.Value);
    }

    /// <summary>
    /// Raises every settings property rather than only the one that changed. BrushResults and
    /// BrushSearchText are not included.
    /// </summary>
    public void Refresh()
    {
        Raise(nameof(Modes));
        Raise(nameof(SelectedMode));
        Raise(nameof(MaximumSize));
        Raise(nameof(ShowBrushPicker));
        Raise(nameof(ShowColour));
        Raise(nameof(ShowAdvanced));
        Raise(nameof(ShowMode));
        Raise(nameof(IsBrushMode));
        Raise(nameof(IsEraserMode));
        Raise(nameof(SelectedBrush));
        Raise(nameof(ActiveBrushName));
        Raise(nameof(Status));
        Raise(nameof(IsLoading));
        Raise(nameof(ColorBrush));
        Raise(nameof(ColorArgb));
        Raise(nameof(Size));
        Raise(nameof(Opacity));
        Raise(nameof(Hardness));
        Raise(nameof(Flow));
        Raise(nameof(Smoothing));
        Raise(nameof(Spacing));
        Raise(nameof(Angle));
        Raise(nameof(Scatter));
        Raise(nameof(AngleJitter));
        Raise(nameof(SizeJitter));
        Raise(nameof(FollowStroke));
        Raise(nameof(PressureSize));
        Raise(nameof(PressureOpacity));
    }

    private void OnOwnerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An empty or null name is the INotifyPropertyChanged signal that everything changed, so
        // it also triggers a refresh. BoardBrushToolEnabled and RasterBrushGradientArgb trigger it
        // too, although no property here carries those names.
        if (e.PropertyName is
            nameof(MainViewModel.IsRasterImageEditMode) or
            nameof(MainViewModel.BoardBrushToolEnabled) or
            nameof(MainViewModel.ActiveRasterBrushName) or
            nameof(MainViewModel.RasterBrushSizeJitter) or
            nameof(MainViewModel.RasterPaintSubTool) or
            nameof(MainViewModel.RasterBrushOpacity) or
            nameof(MainViewModel.RasterBrushSpacing) or
            nameof(MainViewModel.RasterBrushScatter) or
            nameof(MainViewModel.SelectedRasterBrushLibraryEntry) or
            nameof(MainViewModel.RasterBrushLibraryStatus) or
            nameof(MainViewModel.IsRasterBrushLibraryLoading) or
            nameof(MainViewModel.RasterBrushColorArgb) or
            nameof(MainViewModel.RasterBrushSmoothing) or
            nameof(MainViewModel.RasterBrushGradientArgb) or
            nameof(MainViewModel.RasterBrushFollowStroke) or
            nameof(MainViewModel.RasterBrushPressureSize) or
            nameof(MainViewModel.RasterBrushSizePx) or
            nameof(MainViewModel.RasterBrushHardness) or
            nameof(MainViewModel.RasterBrushFlow) or
            nameof(MainViewModel.RasterBrushAngle) or
            nameof(MainViewModel.RasterBrushAngleJitter) or
            nameof(MainViewModel.RasterBrushPressureOpacity) or
            "" or
            null)
        {
            Refresh();
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing, so the handler is detached only once.
        if (_disposed) return;
        _disposed = true;
        _owner.PropertyChanged -= OnOwnerPropertyChanged;
    }

    private bool MatchesBrushSearch(object item)
    {
        if (item is not LocalAssetLibraryEntry entry) return false;
        // The query is trimmed, so an empty or whitespace-only query shows every entry. Otherwise
        // it is a case-insensitive substring match on the title, the description or any tag.
        var query = _brushSearchText.Trim();
        return query.Length == 0 ||
            entry.Title.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            entry.Description.Contains(query, StringComparison.CurrentCultureIgnoreCase) ||
            entry.Tags.Any(tag => tag.Contains(query, StringComparison.CurrentCultureIgnoreCase));
    }

    /// <summary>
    /// Packs the channels back into one ARGB word, the inverse of the unpacking in PickColor.
    /// </summary>
    private static uint ToArgb(Color color)
        => ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
}
