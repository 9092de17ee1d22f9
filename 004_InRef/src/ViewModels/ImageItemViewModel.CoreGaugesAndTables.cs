/*
 * Holds one board item's state: its geometry, gauge votes, group-arrangement options, an attached
 * raster document and a table with sparse per-cell styling. Geometry members derive the item's
 * world rectangle from position, pixel size and Scale, then map points between world space and
 * unrotated, unreflected content space. Setters normalize their input, compare it with the stored
 * value and raise change notifications only on a real change. Gauge votes are replaced with a new
 * read-only dictionary on each change rather than edited in place. Table cells are a flat
 * row-major list whose length must equal rows × columns, and every structural edit keeps the style
 * keys in step with it.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Foundation;
using InRef.Models;

namespace InRef.ViewModels;

/// <summary>Board item with position and rotation.</summary>
public sealed partial class ImageItemViewModel : ObservableObject
{
    private string _linkedFolderPath = string.Empty;
    private bool _linkedFolderIncludeSubdirectories = true;
    private string _linkedFolderRelativePath = string.Empty;
    private string _name = "";
    private BoardObjectKind _kind = BoardObjectKind.Image;
    /// <summary>
    /// Starts at 0.5, the same value NormalizeGaugeVote returns for a non-finite vote.
    /// </summary>
    private double _interactiveGaugeValue = 0.5;
    private double _scale = 1.0;

    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>The Scale before the most recent change. The default 1.0 matches the default scale.</summary>
    internal double ScaleBeforeLastChange { get; private set; } = 1.0;

    public ImageWarpTransform ImageWarp { get; } = new();

    private double _opacity = 1.0;
    private bool _outlinerVisible = true;
    private bool _outlinerSelectable = true;
    private string _outlinerTagText = string.Empty;
    private bool _outlinerExpanded = true;

    /// <summary>
    /// Keyed by user id. Each change swaps in a new wrapper around a fresh dictionary, so a
    /// reference taken from GaugeVotes keeps its contents after later votes.
    /// </summary>
    private IReadOnlyDictionary<string, GaugeVote> _gaugeVotes = new ReadOnlyDictionary<string, GaugeVote>(new Dictionary<string, GaugeVote>());
    private BoardArrangementSpacing _groupArrangementSpacing = BoardArrangementSpacing.Balanced;
    /// <summary>
    /// Together with _tableColumnCount this gives the expected length of _tableCells. The default
    /// is 3 × 3 = 9 cells.
    /// </summary>
    private int _tableRowCount = 3;
    private int _tableColumnCount = 3;
    /// <summary>
    /// Row-major storage: the cell at (row, column) is at index row * _tableColumnCount + column.
    /// The nine defaults are a labelled first row followed by two blank rows.
    /// </summary>
    private List<string> _tableCells = ["Name", "Status", "Owner", "", "", "", "", "", ""];
    /// <summary>
    /// Sparse overrides. A missing key means the cell inherits the default style, and the setters
    /// never store a default value here.
    /// </summary>
    private Dictionary<(int Row, int Column), TableCellFillStyle> _tableCellFillStyles = [];
    private Dictionary<(int Row, int Column), TableCellTextStyle> _tableCellTextStyles = [];
    private bool _tableHasHeaderRow = true;

    private double _audioVolume = 1.0;

    public string PackedAudioMaterializedPath { get; set; } = string.Empty;

    private double _cropU1 = 1.0, _cropV1 = 1.0;

    private string _videoUrl = string.Empty;
    private string _videoEmbedUrl = string.Empty;
    private string _videoId = string.Empty;
    private string _videoPosterPath = string.Empty;
    private string _videoTitle = string.Empty;
    private bool _videoAllowAutoplay = DefaultVideoAllowAutoplay;
    private bool _videoMuted = DefaultVideoMuted;
    private bool _videoLoop = DefaultVideoLoop;

    public ObservableCollection<VideoTimestampMarker> VideoTimestamps { get; } = new();

    public string PackedAssetId { get; set; } = string.Empty;
    public string PackedPreviewAssetId { get; set; } = string.Empty;
    public string PackedPosterAssetId { get; set; } = string.Empty;
    public string PackedOriginalName { get; set; } = string.Empty;
    public string PackedMimeType { get; set; } = string.Empty;
    public string PackedExtension { get; set; } = string.Empty;
    public string PackedContentHash { get; set; } = string.Empty;
    public string PackedSourcePathHint { get; set; } = string.Empty;

    /// <summary>
    /// [JsonIgnore] keeps this path out of System.Text.Json output, unlike the neighbouring Packed*
    /// properties.
    /// </summary>
    [JsonIgnore]
    public string PackedPackagePath { get; set; } = string.Empty;

    public string PackedPreviewMaterializedPath { get; set; } = string.Empty;
    public string PackedPosterMaterializedPath { get; set; } = string.Empty;
    public string PackedVideoMaterializedPath { get; set; } = string.Empty;

    [JsonIgnore]
    public string CollaborationMaterializedPath { get; internal set; } = string.Empty;

    public string UnsupportedReason { get; private set; } = "";

    private string _modelPreviewPath = string.Empty;
    private double _modelYawDegrees = 28.0;
    private double _modelPitchDegrees = -18.0;
    private double _modelZoom = 1.0;
    private bool _modelThreePointLightingEnabled = true;
    private bool _modelKeepInFrameEnabled = true;
    private ModelMaterialSettings _modelMaterial = new();

    public string PackedModelMaterializedPath { get; set; } = string.Empty;

    public string PyramidId { get; set; } = "";

    /// <summary>
    /// Colors are packed as 0xAARRGGBB, with alpha in the high byte.
    /// </summary>
    private uint _tintArgb = 0xFF3B82F6;
    private readonly List<uint> _groupFillGradientArgb = [];
    private bool _groupTitleVisible = true;
    private uint _shapeFillArgb = 0xCC3B82F6;
    private uint _shapeBorderArgb = 0xFFB7D4FF;
    private double _shapeBorderWidthPx = 2.0;
    private uint _flowFillArgb = 0x5A000000;
    private uint _flowBorderArgb = 0xDCE6E6E6;
    private uint _flowTextArgb = 0xEBEBEBEB;
    private readonly List<Point> _groupPolygonPoints = [];
    private readonly GroupSegmentationSettings _groupSegmentation = new();
    private readonly List<Point> _strokeLocalPoints = [];
    private readonly List<List<Point>> _strokeLocalPaths = [];
    private uint _strokeColorArgb = 0xFFF2F2F2;
    private readonly List<uint> _strokeGradientArgb = [];
    private double _strokeWidthPx = 4.0;
    private double _strokeSmoothing = 0.35;
    private uint _iconPrimaryColorArgb = 0xFF5B8DEF;
    private uint _iconSecondaryColorArgb = 0xFF435F9B;
    private uint _iconTertiaryColorArgb = 0xFF8EB1F5;
    private uint _iconMonoColorArgb = 0xFF000000;
    private readonly List<uint> _iconPrimaryGradientArgb = [];
    private readonly List<uint> _iconSecondaryGradientArgb = [];
    private readonly List<uint> _iconTertiaryGradientArgb = [];
    private string _textContent = "";
    private string _codeLanguage = "plaintext";
    private IReadOnlyList<TextHyperlinkSpan> _textHyperlinks = Array.Empty<TextHyperlinkSpan>();
    private bool _textAutoSize = true;
    private double _textSize = 28.0;
    private bool _noteAutoFitText = true;
    private string _textFontFamilyName = "Segoe UI";
    private uint _textColorArgb = 0xFFF2F2F2;

    public TextEffectStyle TextEffects { get; } = new();

    private ShapePresetKind _textBoxShape = ShapePresetKind.RoundedRectangle;
    private uint _textBoxBorderArgb = 0x55000000;
    private uint _textBoxFillArgb = 0x26000000;
    private TableCellFillKind _textBoxFillKind = TableCellFillKind.Solid;
    private uint _textBoxFillSecondaryArgb = 0xCC8B5CF6;
    private double _textBoxThicknessPx = 1.0;
    private double _textBoxCornerRadiusPx = 6.0;
    private double _textBoxPaddingPx = 12.0;

    /// <summary>
    /// A null stamp becomes the default FileStamp and a null reason becomes "". The remaining
    /// arguments are stored as given.
    /// </summary>
    public ImageItemViewModel(string? path, FileStamp? stamp, int pixelW, int pixelH, bool useTiles = false, bool isMissing = false, bool isUnsupported = false, string? unsupportedReason = null)
    {
        Path = path;
        _sourceStamp = stamp ?? default;
        PixelWidth = pixelW;
        PixelHeight = pixelH;
        UseTiles = useTiles;
        IsMissing = isMissing;
        IsUnsupported = isUnsupported;
        UnsupportedReason = unsupportedReason ?? "";
        // The owned sub-objects report their own property changes, so these handlers re-raise them
        // under the owning property name and bindings to the whole object refresh.
        ImageWarp.PropertyChanged += (_, _) => Raise(nameof(ImageWarp));
        TextEffects.PropertyChanged += (_, _) => Raise(nameof(TextEffects));
        _groupSegmentation.PropertyChanged += (_, e) =>
        {
            Raise(nameof(GroupSegmentation));
            if (e.PropertyName == nameof(GroupSegmentationSettings.LineArgb))
            {
                // The cached line brush is cleared before the notifications go out. A getter that
                // runs in response to them therefore does not find the brush built from the old
                // LineArgb.
                _segLineColorBrush = null;
                Raise(nameof(SegLineColorBrush));
                Raise(nameof(SegLineColorHex));
            }
            else if (e.PropertyName == nameof(GroupSegmentationSettings.DashStyle))
            {
                Raise(nameof(SegDashStyleIndex));
            }
        };
    }

    /// <summary>
    /// Ignores Rotation and reflection. For example, a 200×100 pixel image at Scale 1.5 placed at
    /// (X, Y) covers a 300×150 rectangle whose top-left corner is (X, Y).
    /// </summary>
    public Rect WorldBounds => new(X, Y, PixelWidth * Scale, PixelHeight * Scale);

    /// <summary>
    /// Axis-aligned world bounds of this image's rotated footprint (its unrotated
    /// <see cref="WorldBounds"/> rectangle rotated about its center by <see cref="Rotation"/>
    /// degrees).  Rotation 0° is an exact early return of WorldBounds.
    /// </summary>
    public Rect RotatedWorldAabb
    {
        get
        {
            Rect bounds = WorldBounds;
            double radians = Rotation * Math.PI / 180.0;
            // Angles below 1e-8 radians count as unrotated. WorldToContentPoint and
            // ContentToWorldPoint use a separate cutoff of 0.0001 degrees.
            if (Math.Abs(radians) < 1e-8)
            {
                return bounds;
            }

            // Rotates all four corners about the center and takes their extremes. For a 100×50 box
            // at the origin rotated 90°, the center is (50,25), corner (0,0) maps to (75,-25) and
            // corner (100,50) maps to (25,75). The result is the 50×100 box from (25,-25) to
            // (75,75).
            double centerX = bounds.X + bounds.Width * 0.5;
            double centerY = bounds.Y + bounds.Height * 0.5;
            Point[] corners =
            [
                new(bounds.X, bounds.Y),
                new(bounds.Right, bounds.Y),
                new(bounds.Right, bounds.Bottom),
                new(bounds.X, bounds.Bottom),
            ];
            double cosine = Math.Cos(radians);
            double sine = Math.Sin(radians);
            // The minimums start at +∞ and the maximums at −∞, so the first corner sets all four.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            foreach (Point p in corners)
            {
                double dx = p.X - centerX;
                double dy = p.Y - centerY;
                double rotatedX = centerX + (dx * cosine - dy * sine);
                double rotatedY = centerY + (dx * sine + dy * cosine);
                minX = Math.Min(minX, rotatedX);
                minY = Math.Min(minY, rotatedY);
                maxX = Math.Max(maxX, rotatedX);
                maxY = Math.Max(maxY, rotatedY);
            }

            return new Rect(new Point(minX, minY), new Point(maxX, maxY));
        }
    }

    public bool FlipHorizontal
    {
        get => _flipHorizontal;
        set => SetField(ref _flipHorizontal, value);
    }

    public bool FlipVertical
    {
        get => _flipVertical;
        set => SetField(ref _flipVertical, value);
    }

    public bool HasReflection => FlipHorizontal || FlipVertical;

    /// <summary>
    /// Mirrors the point across the center line of WorldBounds on each flipped axis. With Left 10
    /// and Right 110, x = 30 becomes 10 + 110 − 30 = 90. Applying it twice gives back the original
    /// point, which is why the same call serves both directions of the mapping below.
    /// </summary>
    public Point ReflectContentPoint(Point point)
    {
        Rect bounds = WorldBounds;
        return new Point(
            FlipHorizontal ? bounds.Left + bounds.Right - point.X : point.X,
            FlipVertical ? bounds.Top + bounds.Bottom - point.Y : point.Y);
    }

    /// <summary>
    /// Produces the same mirroring as ReflectContentPoint for rendering: a −1 scale on each flipped
    /// axis about the center of WorldBounds.
    /// </summary>
    public ScaleTransform CreateReflectionTransform()
    {
        Rect bounds = WorldBounds;
        return new ScaleTransform(
            FlipHorizontal ? -1 : 1,
            FlipVertical ? -1 : 1,
            bounds.X + bounds.Width * 0.5,
            bounds.Y + bounds.Height * 0.5);
    }

    /// <summary>Maps a canvas point into the drawing's unclipped content space, in which the image
    /// occupies the normal <see cref="WorldBounds"/> rectangle.</summary>
    public Point WorldToContentPoint(Point point)
    {
        Rect bounds = WorldBounds;
        // Undoes the rotation first and the reflection second. ContentToWorldPoint does the
        // opposite in reverse order; the two steps do not commute, so swapping them breaks the
        // round trip.
        if (Math.Abs(Rotation) > 0.0001)
        {
            point = new RotateTransform(-Rotation, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2).Transform(point);
        }

        return ReflectContentPoint(point);
    }

    public Point ContentToWorldPoint(Point point)
    {
        // Inverse of WorldToContentPoint: reflect in content space, then rotate about the same
        // center.
        point = ReflectContentPoint(point);
        Rect bounds = WorldBounds;
        return Math.Abs(Rotation) > 0.0001
            ? new RotateTransform(Rotation, bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2).Transform(point)
            : point;
    }

    /// <summary>
    /// What the gauge looks like (see <see cref="GaugeStyleKind"/>).  Undefined values fall back
    /// to <see cref="GaugeStyleKind.Scale"/>.
    /// </summary>
    public GaugeStyleKind GaugeStyle
    {
        get => _gaugeStyle;
        set
        {
            // Enum.IsDefined catches out-of-range values, such as an arbitrary integer cast to the
            // enum. GaugeSummary is raised as well because its text starts with the style name.
            if (SetField(ref _gaugeStyle, Enum.IsDefined(value) ? value : GaugeStyleKind.Scale))
            {
                Raise(nameof(GaugeSummary));
            }
        }
    }

    public IReadOnlyDictionary<string, GaugeVote> GaugeVotes => _gaugeVotes;

    /// <summary>
    /// For example, a Dial gauge with one vote reads "Dial · 1 vote", and with three votes "Dial ·
    /// 3 votes".
    /// </summary>
    public string GaugeSummary => $"{GaugeStyleName(GaugeStyle)} · {GaugeVotes.Count} vote{(GaugeVotes.Count == 1 ? "" : "s")}";

    /// <summary>
    /// Every style other than Steps and Dial, including Scale itself, is named "Scale".
    /// </summary>
    public static string GaugeStyleName(GaugeStyleKind style) => style switch
    {
        GaugeStyleKind.Steps => "Five-step rating",
        GaugeStyleKind.Dial => "Dial",
        _ => "Scale"
    };

    /// <summary>
    /// NaN and infinities become 0.5. Finite values are clamped, so −0.2 gives 0 and 1.7 gives 1.
    /// </summary>
    internal static double NormalizeGaugeVote(double value)
        => double.IsFinite(value) ? Math.Clamp(value, 0.0, 1.0) : 0.5;

    /// <summary>Normalized vote value, snapped to quarter steps for the five-step style.</summary>
    internal double GaugeInputValue(double value)
        => GaugeStyle == GaugeStyleKind.Steps
            ? Math.Round(NormalizeGaugeVote(value) * 4.0) / 4.0
            : NormalizeGaugeVote(value);

    /// <summary>
    /// Stores the clamped value from NormalizeGaugeVote without the quarter-step snapping of
    /// GaugeInputValue. A blank user id, or one longer than 512 characters, is ignored without any
    /// notification.
    /// </summary>
    internal void SetGaugeVote(string userId, string displayName, double value)
    {
        if (string.IsNullOrWhiteSpace(userId) || userId.Length > 512)
        {
            return;
        }

        // A blank display name becomes "User". Any other name is trimmed and then cut to 48
        // characters.
        displayName = string.IsNullOrWhiteSpace(displayName) ? "User" : displayName.Trim();
        if (displayName.Length > 48)
        {
            displayName = displayName[..48];
        }

        GaugeVote vote = new(userId, displayName, NormalizeGaugeVote(value));
        // GaugeVote is a record (it supports with), so == compares values. Re-sending an identical
        // vote therefore returns without raising anything.
        if (_gaugeVotes.TryGetValue(userId, out GaugeVote? existing) && existing == vote)
        {
            return;
        }

        // Copies the current votes into a new ordinal-keyed dictionary, then adds or replaces this
        // user's entry.
        Dictionary<string, GaugeVote> next = new(_gaugeVotes, StringComparer.Ordinal)
        {
            [userId] = vote
        };
        _gaugeVotes = new ReadOnlyDictionary<string, GaugeVote>(next);
        Raise(nameof(GaugeVotes));
        Raise(nameof(GaugeSummary));
    }

    /// <summary>Field name for one user's vote, derived from a hash of the user id.</summary>
    internal static string GaugeVoteField(string userId)
        => "gaugeVote_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))).ToLowerInvariant();

    /// <summary>
    /// One field per vote, with the whole vote record serialized as the value.
    /// ImportGaugeVoteFields reads this shape back.
    /// </summary>
    internal Dictionary<string, JsonElement> ExportGaugeVoteFields()
        => _gaugeVotes.Values.ToDictionary(
            vote => GaugeVoteField(vote.UserId),
            vote => JsonSerializer.SerializeToElement(vote),
            StringComparer.Ordinal);

    /// <summary>
    /// Replaces every vote, even when fields is null or holds no votes, and notifies even if
    /// nothing changed. Fields are skipped when they lack the prefix or are not JSON objects. Votes
    /// are skipped when they deserialize to null, have a blank or oversized id, or sit under a key
    /// that is not the hash of their own id. That last rule means each user id can appear at most
    /// once.
    /// </summary>
    internal void ImportGaugeVoteFields(Dictionary<string, JsonElement>? fields)
    {
        Dictionary<string, GaugeVote> votes = new(StringComparer.Ordinal);
        if (fields is not null)
        {
            foreach (KeyValuePair<string, JsonElement> field in fields)
            {
                if (!field.Key.StartsWith("gaugeVote_", StringComparison.Ordinal) || field.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                try
                {
                    GaugeVote? vote = JsonSerializer.Deserialize<GaugeVote>(field.Value);
                    if (vote is null || string.IsNullOrWhiteSpace(vote.UserId) || vote.UserId.Length > 512 || field.Key != GaugeVoteField(vote.UserId))
                    {
                        continue;
                    }

                    // The display name and value are normalized the same way SetGaugeVote does it.
                    string name = string.IsNullOrWhiteSpace(vote.DisplayName) ? "User" : vote.DisplayName.Trim();
                    votes[vote.UserId] = vote with
                    {
                        DisplayName = name.Length > 48 ? name[..48] : name,
                        Value = NormalizeGaugeVote(vote.Value)
                    };
                }
                catch (JsonException)
                {
                    // Malformed votes are skipped.
                }
            }
        }

        _gaugeVotes = new ReadOnlyDictionary<string, GaugeVote>(votes);
        Raise(nameof(GaugeVotes));
        Raise(nameof(GaugeSummary));
    }

    public bool GroupAutoArrange
    {
        get => _groupAutoArrange;
        set => SetField(ref _groupAutoArrange, value);
    }

    public BoardArrangementPattern GroupArrangementPattern
    {
        get => _groupArrangementPattern;
        set
        {
            // Out-of-range values are pinned to the nearest end, so 9 becomes 5 and −1 becomes 0.
            // The index notification keeps bindings to GroupArrangementPatternIndex in step.
            value = (BoardArrangementPattern)Math.Clamp((int)value, 0, 5);
            if (SetField(ref _groupArrangementPattern, value))
            {
                Raise(nameof(GroupArrangementPatternIndex));
            }
        }
    }

    public int GroupArrangementPatternIndex
    {
        get => (int)GroupArrangementPattern;
        // Goes through the enum property, so clamping and both notifications happen in one place.
        set => GroupArrangementPattern = (BoardArrangementPattern)Math.Clamp(value, 0, 5);
    }

    public BoardArrangementSpacing GroupArrangementSpacing
    {
        get => _groupArrangementSpacing;
        set
        {
            // Same clamping approach as the pattern, over 0..2.
            value = (BoardArrangementSpacing)Math.Clamp((int)value, 0, 2);
            if (SetField(ref _groupArrangementSpacing, value))
            {
                Raise(nameof(GroupArrangementSpacingIndex));
            }
        }
    }

    public int GroupArrangementSpacingIndex
    {
        get => (int)GroupArrangementSpacing;
        set => GroupArrangementSpacing = (BoardArrangementSpacing)Math.Clamp(value, 0, 2);
    }

    [JsonIgnore]
    public RasterDocumentViewModel? RasterDocument
    {
        get => _rasterDocument;
        set
        {
            // Assigning the same instance again does nothing, which avoids a duplicate
            // subscription and a version bump.
            if (ReferenceEquals(_rasterDocument, value))
            {
                return;
            }

            // The handler is detached from the old document before attaching to the new one, so
            // the replaced document no longer raises this item's notifications.
            if (_rasterDocument is not null)
            {
                _rasterDocument.Changed -= OnRasterDocumentChanged;
            }

            _rasterDocument = value;
            if (_rasterDocument is not null)
            {
                _rasterDocument.Changed += OnRasterDocumentChanged;
            }

            Raise(nameof(RasterDocument));
            Raise(nameof(HasRasterDocument));
            Raise(nameof(RasterCompositeBitmap));
            // The version is bumped even when the document is cleared to null, so anything keyed
            // on it sees the content change.
            _rasterContentVersion++;
            Raise(nameof(RasterContentVersion));
        }
    }

    [JsonIgnore]
    public bool HasRasterDocument => RasterDocument is not null;

    [JsonIgnore]
    public BitmapSource? RasterCompositeBitmap => RasterDocument?.CompositeBitmap;

    public long RasterContentVersion => _rasterContentVersion;

    private void OnRasterDocumentChanged(object? sender, RasterDocumentChangedEventArgs e)
    {
        // A change that affects the composite refreshes the bitmap binding. The content version
        // moves only when the change commits to the document.
        if (e.AffectsComposite)
        {
            Raise(nameof(RasterCompositeBitmap));
        }

        if (!e.CommitsDocument)
        {
            return;
        }

        _rasterContentVersion++;
        Raise(nameof(RasterContentVersion));
    }

    public int TableRowCount => _tableRowCount;

    public int TableColumnCount => _tableColumnCount;

    /// <summary>
    /// AddTableRow and RemoveTableRow edit this list in place, while SetTableData and
    /// AddTableColumn replace it. A held reference therefore stops tracking the table after those
    /// two calls.
    /// </summary>
    public IReadOnlyList<string> TableCells => _tableCells;

    /// <summary>Exact persisted/sparse per-cell background fill overrides, keyed by (row, column). Empty for every ordinary table.</summary>
    public IReadOnlyList<TableCellFillStyleEntry> TableCellFillStyles => CopyTableCellFillStyles();

    /// <summary>Exact persisted/sparse per-cell text-style overrides, keyed by (row, column). Empty for every ordinary table.</summary>
    public IReadOnlyList<TableCellTextStyleEntry> TableCellTextStyles => CopyTableCellTextStyles();

    /// <summary>Current sparse fill overrides without materializing sentinel cells for empty tables.</summary>
    internal Dictionary<(int Row, int Column), TableCellFillStyle>.Enumerator GetTableCellFillStyleEnumerator() => _tableCellFillStyles.GetEnumerator();

    public bool TableHasHeaderRow
    {
        get => _tableHasHeaderRow;
        set
        {
            if (SetField(ref _tableHasHeaderRow, value))
            {
                Raise(nameof(TableSummary));
            }
        }
    }

    /// <summary>
    /// For example, "1 row × 3 columns".
    /// </summary>
    public string TableSummary => $"{TableRowCount} row{(TableRowCount == 1 ? string.Empty : "s")} × {TableColumnCount} column{(TableColumnCount == 1 ? string.Empty : "s")}";

    /// <summary>Bounded local search text for discovering small tables without fuzzy-scanning every saved cell.</summary>
    public string TableSearchText => string.Join(" ",
        _tableCells.Where(value => !string.IsNullOrWhiteSpace(value)).Take(64));

    public string GetTableCell(int row, int column)
    {
        // Out-of-range coordinates return "" instead of throwing. In a 3-column table, (1, 2)
        // reads index 1 * 3 + 2 = 5.
        if (row < 0 || row >= _tableRowCount || column < 0 || column >= _tableColumnCount)
        {
            return string.Empty;
        }

        return _tableCells[row * _tableColumnCount + column];
    }

    /// <summary>Default style when the cell inherits the table body (or is out of range).</summary>
    public TableCellFillStyle GetTableCellFillStyle(int row, int column)
        => TryGetTableCellFillStyle(row, column, out TableCellFillStyle style) ? style : TableCellFillStyle.Default;

    public bool TryGetTableCellFillStyle(int row, int column, out TableCellFillStyle style)
    {
        // The range check comes first, so stale keys outside the current dimensions are never
        // reported. On failure the out value is still set to Default.
        if (!IsValidTableCell(row, column) || !_tableCellFillStyles.TryGetValue((row, column), out style))
        {
            style = TableCellFillStyle.Default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets one cell's background fill. Returns true only when the normalized value changed
    /// (so callers can skip no-op undo/notify churn). A default style removes the
    /// override rather than storing an explicit duplicate of the default. Out-of-range cells and
    /// no-op values raise no change notification.
    /// </summary>
    public bool SetTableCellFillStyle(int row, int column, TableCellFillStyle style)
    {
        if (!IsValidTableCell(row, column))
        {
            return false;
        }

        // The style is normalized before the default and equality checks, so two inputs that
        // normalize to the same style count as no change.
        style = NormalizeTableCellFillStyle(style);
        if (style.IsDefault)
        {
            return ClearTableCellFillStyle(row, column);
        }

        if (_tableCellFillStyles.TryGetValue((row, column), out TableCellFillStyle existing) && existing == style)
        {
            return false;
        }

        _tableCellFillStyles[(row, column)] = style;
        RaiseTableCellFillStylesChanged();
        return true;
    }

    /// <summary>Component-based overload.</summary>
    public bool SetTableCellFillStyle(int row, int column, TableCellFillKind fillKind, uint primaryArgb, uint secondaryArgb)
        => SetTableCellFillStyle(row, column, new TableCellFillStyle(fillKind, primaryArgb, secondaryArgb));

    /// <summary>Clears an override back to inherit-the-table-body. False when there was no stored override.</summary>
    public bool ClearTableCellFillStyle(int row, int column)
    {
        // Remove returns false when there was no override, so nothing is raised in that case.
        if (!IsValidTableCell(row, column) || !_tableCellFillStyles.Remove((row, column)))
        {
            return false;
        }

        RaiseTableCellFillStylesChanged();
        return true;
    }

    /// <summary>Default style when the cell has no override (or is out of range).</summary>
    public TableCellTextStyle GetTableCellTextStyle(int row, int column)
        => TryGetTableCellTextStyle(row, column, out TableCellTextStyle style) ? style : TableCellTextStyle.Default;

    public bool TryGetTableCellTextStyle(int row, int column, out TableCellTextStyle style)
    {
        if (!IsValidTableCell(row, column) || !_tableCellTextStyles.TryGetValue((row, column), out style))
        {
            style = TableCellTextStyle.Default;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Sets one cell's text style. Returns true only when the normalized value changed (so
    /// callers can skip no-op undo/notify churn). A default value removes the override rather than
    /// storing an explicit duplicate of the default. Out-of-range cells and no-op values raise no
    /// change notification; mirrors <see cref="SetTableCellFillStyle(int,int,TableCellFillStyle)"/>.
    /// </summary>
    public bool SetTableCellTextStyle(int row, int column, TableCellTextStyle style)
    {
        if (!IsValidTableCell(row, column))
        {
            return false;
        }

        // Follows the same steps as the fill setter: normalize, clear on default, skip equal
        // values, then store and notify.
        style = NormalizeTableCellTextStyle(style);
        if (style.IsDefault)
        {
            return ClearTableCellTextStyle(row, column);
        }

        if (_tableCellTextStyles.TryGetValue((row, column), out TableCellTextStyle existing) && existing == style)
        {
            return false;
        }

        _tableCellTextStyles[(row, column)] = style;
        RaiseTableCellTextStylesChanged();
        return true;
    }

    /// <summary>Component-based overload matching <see cref="TableCellTextStyle"/>'s field order.</summary>
    public bool SetTableCellTextStyle(int row, int column, string fontFamilyName, double fontSize, bool bold, bool italic, bool underline, TableCellTextAlignment alignment, uint? textArgb)
        => SetTableCellTextStyle(row, column, new TableCellTextStyle(fontFamilyName ?? string.Empty, fontSize, bold, italic, underline, alignment, textArgb));

    /// <summary>
    /// Removes just this cell's text-style override, raising a change notification only on an
    /// actual change. False when there was no stored override.
    /// </summary>
    public bool ClearTableCellTextStyle(int row, int column)
    {
        if (!IsValidTableCell(row, column) || !_tableCellTextStyles.Remove((row, column)))
        {
            return false;
        }

        RaiseTableCellTextStylesChanged();
        return true;
    }

    public void SetTableCell(int row, int column, string value)
    {
        // Coordinates outside the table are ignored silently.
        if (row < 0 || row >= _tableRowCount || column < 0 || column >= _tableColumnCount)
        {
            return;
        }

        string normalized = NormalizeTableCell(value);
        int index = row * _tableColumnCount + column;
        // The normalized value is compared ordinally, so setting an unchanged cell raises nothing.
        // A real edit is reported as content only, not as a structural change.
        if (StringComparer.Ordinal.Equals(_tableCells[index], normalized))
        {
            return;
        }

        _tableCells[index] = normalized;
        RaiseTableContentChanged(structureChanged: false, fillStylesChanged: false, textStylesChanged: false);
    }

    /// <summary>
    /// Atomically applies table data using explicit row-major cells.  Missing cells are blank,
    /// surplus cells are ignored, and no change/event is emitted for an equivalent normalized table.
    /// Cell fill/text styles are normalized against the incoming dimensions.
    /// </summary>
    public void SetTableData(int rowCount, int columnCount, IEnumerable<string>? cells, bool hasHeaderRow, IEnumerable<TableCellFillStyleEntry>? cellFillStyles = null, IEnumerable<TableCellTextStyleEntry>? cellTextStyles = null)
    {
        // Dimensions are clamped to at least 1 and at most the table maximums. The checked
        // multiplication throws OverflowException rather than wrapping.
        rowCount = Math.Clamp(rowCount, 1, MaxTableRows);
        columnCount = Math.Clamp(columnCount, 1, MaxTableColumns);
        int cellCount = checked(rowCount * columnCount);
        // For a 2×3 table, 4 incoming cells are kept and 2 blanks appended. With 8 incoming cells,
        // the last 2 are dropped.
        List<string> normalizedCells = [.. (cells ?? []).Take(cellCount).Select(NormalizeTableCell)];
        while (normalizedCells.Count < cellCount)
        {
            normalizedCells.Add(string.Empty);
        }

        // The styles are normalized against the new dimensions, not the current ones, before
        // comparing them with the stored dictionaries.
        Dictionary<(int Row, int Column), TableCellFillStyle> normalizedFillStyles = NormalizeTableCellFillStyles(cellFillStyles, rowCount, columnCount);
        bool fillStylesChanged = !TableCellFillStylesEqual(_tableCellFillStyles, normalizedFillStyles);

        Dictionary<(int Row, int Column), TableCellTextStyle> normalizedTextStyles = NormalizeTableCellTextStyles(cellTextStyles, rowCount, columnCount);
        bool textStylesChanged = !TableCellTextStylesEqual(_tableCellTextStyles, normalizedTextStyles);

        // Any single difference triggers an update, including only the header flag.
        if (_tableRowCount == rowCount
            && _tableColumnCount == columnCount
            && _tableHasHeaderRow == hasHeaderRow
            && _tableCells.SequenceEqual(normalizedCells, StringComparer.Ordinal)
            && !fillStylesChanged
            && !textStylesChanged)
        {
            return;
        }

        // All fields are assigned before the one notification, so handlers never see mismatched
        // dimensions and cells. Structure is reported as changed whenever anything differs.
        _tableRowCount = rowCount;
        _tableColumnCount = columnCount;
        _tableCells = normalizedCells;
        _tableCellFillStyles = normalizedFillStyles;
        _tableCellTextStyles = normalizedTextStyles;
        _tableHasHeaderRow = hasHeaderRow;
        RaiseTableContentChanged(structureChanged: true, fillStylesChanged: fillStylesChanged, textStylesChanged: textStylesChanged);
    }

    /// <summary>Adds a blank row after <paramref name="afterRow"/> (or at the top when negative).</summary>
    public int AddTableRow(int afterRow = -1)
    {
        // At the row limit nothing changes, no notification is raised, and the last row index is
        // returned.
        if (_tableRowCount >= MaxTableRows)
        {
            return _tableRowCount - 1;
        }

        // −1 inserts at the top. For a 3-row table, afterRow 2 or any larger value appends at
        // index 3.
        int insertAt = Math.Clamp(afterRow + 1, 0, _tableRowCount);
        _tableCells.InsertRange(insertAt * _tableColumnCount, Enumerable.Repeat(string.Empty, _tableColumnCount));
        // The style remaps run while _tableRowCount still holds the old row count, because the
        // increment comes afterwards.
        bool fillStylesChanged = RemapTableCellFillStylesForInsertedRow(insertAt);
        bool textStylesChanged = RemapTableCellTextStylesForInsertedRow(insertAt);
        _tableRowCount++;
        RaiseTableContentChanged(structureChanged: true, fillStylesChanged: fillStylesChanged, textStylesChanged: textStylesChanged);
        return insertAt;
    }

    /// <summary>Adds a blank column after <paramref name="afterColumn"/> (or at the start when negative).</summary>
    public int AddTableColumn(int afterColumn = -1)
    {
        // At the column limit nothing changes and the last column index is returned.
        if (_tableColumnCount >= MaxTableColumns)
        {
            return _tableColumnCount - 1;
        }

        int insertAt = Math.Clamp(afterColumn + 1, 0, _tableColumnCount);
        int oldColumnCount = _tableColumnCount;
        // Rebuilds the row-major list with one extra slot per row. For a 2×2 table [a,b,c,d] with
        // insertAt 1, the result is [a,"",b,c,"",d].
        List<string> next = new(_tableRowCount * (oldColumnCount + 1));
        for (int row = 0; row < _tableRowCount; row++)
        {
            for (int column = 0; column <= oldColumnCount; column++)
            {
                next.Add(column == insertAt ? string.Empty : _tableCells[row * oldColumnCount + (column < insertAt ? column : column - 1)]);
            }
        }

        // Unlike AddTableRow, the count is increased before the style remaps run.
        _tableColumnCount++;
        _tableCells = next;
        bool fillStylesChanged = RemapTableCellFillStylesForInsertedColumn(insertAt);
        bool textStylesChanged = RemapTableCellTextStylesForInsertedColumn(insertAt);
        RaiseTableContentChanged(structureChanged: true, fillStylesChanged: fillStylesChanged, textStylesChanged: textStylesChanged);
        return insertAt;
    }

    /// <summary>Removes one row while retaining at least one row.  Returns false for a last-row request.</summary>
    public bool RemoveTableRow(int row)
    {
        // A table always keeps at least one row, and an out-of-range row returns false with no
        // change.
        if (_tableRowCount <= 1 || row < 0 || row >= _tableRowCount)
        {
            return false;
        }

        // Removes that row's contiguous block of _tableColumnCount cells. The remaps then run
        // before the row count is decremented.
        _tableCells.RemoveRange(row * _tableColumnCount, _tableColumnCount);
        bool fillStylesChanged = RemapTableCellFillStylesForRemovedRow(row);
        bool textStylesChanged = RemapTableCellTextStylesForRemovedRow(row);
        _tableRowCount--;
        RaiseTableContentChanged(structureChanged: true, fillStylesChanged: fillStylesChanged, textStylesChanged: textStylesChanged);
        return true;
    }
}
