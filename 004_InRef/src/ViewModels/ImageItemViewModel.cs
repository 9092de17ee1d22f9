/*
 * View-model state for a single board object: identity and hierarchy links, kind, transform,
 * outliner presentation, linked-folder membership, interactive-control state and many cached
 * rendering values. Setters store values through SetField and use its bool result to decide
 * whether to raise change notifications for the computed properties that depend on them, so
 * bindings re-read those properties. Several setters normalize input before storing it: they clamp
 * numbers, turn null into an empty string, turn zero into null, remap kinds and canonicalize tag
 * lists. Position has two paths: SetInteractionPosition moves the object quietly during an
 * interaction, and PublishInteractionPosition later announces X and Y. Static helpers turn packed
 * ARGB uints and hex strings into frozen WPF brushes and colors.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using SkiaSharp;

namespace InRef.ViewModels;

/// <summary>One object on the board. Image, Text, FlowBox, or organisational container.</summary>
public sealed partial class ImageItemViewModel : ObservableObject
{

    /// <summary>
    /// Backing fields. The setters below write them only through SetField, so dependent
    /// notifications fire only when SetField reports a change.
    /// </summary>
    private Guid? _parentId;
    private Guid? _folderId;
    private Guid? _linkedFolderGroupId;
    private InteractiveStyleKind _interactiveStyle;
    private bool _interactiveIsOn;
    private double _x;
    private double _y;
    private double _rotation;
    private int _z;
    private bool _locked;
    private bool _outlinerPinned;
    private int? _outlinerSortIndex;
    private uint? _outlinerRowLabelArgb;
    private bool _isSelected;
    private bool _flipHorizontal;
    private bool _flipVertical;
    private GaugeStyleKind _gaugeStyle;
    private bool _groupAutoArrange;
    private BoardArrangementPattern _groupArrangementPattern;
    private RasterDocumentViewModel _rasterDocument;
    private long _rasterContentVersion;

    /// <summary>
    /// Upper bounds for the number of table rows, the number of table columns and the characters in
    /// one table cell.
    /// </summary>
    public const int MaxTableRows = 200;
    public const int MaxTableColumns = 50;
    public const int MaxTableCellCharacters = 4096;

    private AudioBoardRole _audioRole;
    private double? _audioDurationSeconds;
    private bool _audioLoop;
    private double? _audioLastPlaybackPositionSeconds;
    private bool _isAudioPlaybackActive;
    private bool _isAudioPlaying;

    public const bool DefaultVideoAllowAutoplay = true;
    public const bool DefaultVideoMuted = true;
    public const bool DefaultVideoLoop = true;
    public const uint DefaultImageFrameArgb = 0xFFF2F2F2u;
    public const double DefaultImageFrameThicknessPx = 2d;

    private bool _imageTitleVisible;
    private uint _imageFrameArgb;
    private Brush _imageFrameBrush;
    private double _imageFrameThicknessPx;
    private bool _imageStrikeThrough;
    private double _cropU0;
    private double _cropV0;
    private VideoSourceKind _videoSourceKind;
    private VideoProviderKind _videoProvider;
    private VideoPlaybackHostKind _videoPlaybackHostKind;
    private double? _videoDurationSeconds;
    private double? _videoLastPlaybackPositionSeconds;
    private bool _isVideoPlayerOpen;
    private bool _isInlineVideoPlaying;

    /// <summary>
    /// JsonIgnore keeps these raw byte buffers and the pending flag out of System.Text.Json output,
    /// even when field serialization is turned on.
    /// </summary>
    [JsonIgnore]
    private byte[] _packedOriginalBytes;
    [JsonIgnore]
    private byte[] _packedPreviewBytes;
    [JsonIgnore]
    private bool _packedPreviewPreparationPending;
    [JsonIgnore]
    private byte[] _packedPosterBytes;

    private FileStamp _sourceStamp;
    private bool _modelOrbitLightEnabled;
    private double _modelOrbitLightAngleDegrees;
    private Model3DRenderMode _modelRenderMode;
    private bool _isModelInspectorOpen;
    private bool _isModelLiveFrameReady;
    private bool _isModelLiveSelectionOutlineReady;
    private BitmapSource _modelPreviewBitmapOverride;
    private BitmapSource _boardBrushHandoffBitmap;
    private TilePyramidManifest _manifest;
    private PyramidIdentityCache _cachedPyramidIdentity;
    private Brush _tintPreviewBrush;
    private Brush _groupFillBrush;
    private GroupShapeKind _groupShape;
    private ShapePresetKind _shapePreset;
    private string _shapeGeometryData;
    private Geometry _shapeGeometry;
    private bool _shapeGeometryParsed;
    private Brush _shapeFillBrush;
    private Brush _shapeBorderBrush;
    private FlowBoxShapeKind _flowShape;
    private Brush _flowFillBrush;
    private Brush _flowBorderBrush;
    private Brush _flowTextBrush;
    private Brush _segLineColorBrush;
    private long _strokeGeometryRevision;
    private Brush _strokeColorBrush;
    private PenStrokeInkKind? _strokeInkKind;
    private bool _strokeStraightLine;
    private string _iconCatalogId;
    private bool _iconIsMonochrome;
    private Brush _iconPrimaryColorBrush;
    private Brush _iconSecondaryColorBrush;
    private Brush _iconTertiaryColorBrush;
    private Brush _iconMonoColorBrush;
    private bool _isCodeBlock;
    private string _noteText;
    private TextAlignment _textAlignment;
    private VerticalAlignment _noteVerticalAlignment;
    private string _textFontSourcePath;
    private string _textFontAssetId;
    private Brush _textColorBrush;
    private bool _textBold;
    private bool _textItalic;
    private bool _textUnderline;
    private bool _textStrikethrough;
    private bool _textBoxEnabled;
    private Brush _textBoxBorderBrush;
    private Brush _textBoxFillSecondaryBrush;
    private Brush _textBoxFillBrush;

    public Guid? ParentId
    {
        get => _parentId;
        set => SetField(ref _parentId, value, nameof(ParentId));
    }

    public Guid? FolderId
    {
        get => _folderId;
        set => SetField(ref _folderId, value, nameof(FolderId));
    }

    public string LinkedFolderPath
    {
        get => _linkedFolderPath;
        set
        {
            // A null path is stored as an empty string. IsLinkedFolderGroup reads this path, so it
            // is raised only when the stored value actually changes.
            if (SetField(ref _linkedFolderPath, value ?? string.Empty, nameof(LinkedFolderPath)))
                Raise(nameof(IsLinkedFolderGroup));
        }
    }

    public bool LinkedFolderIncludeSubdirectories
    {
        get => _linkedFolderIncludeSubdirectories;
        set => SetField(ref _linkedFolderIncludeSubdirectories, value, nameof(LinkedFolderIncludeSubdirectories));
    }

    public Guid? LinkedFolderGroupId
    {
        get => _linkedFolderGroupId;
        set
        {
            // IsLinkedFolderItem depends on this id, so it is re-announced whenever the id
            // changes.
            if (SetField(ref _linkedFolderGroupId, value, nameof(LinkedFolderGroupId)))
                Raise(nameof(IsLinkedFolderItem));
        }
    }

    public string LinkedFolderRelativePath
    {
        get => _linkedFolderRelativePath;
        set
        {
            // As with LinkedFolderPath, null becomes empty. A change must re-announce
            // IsLinkedFolderItem, which tests this path.
            if (SetField(ref _linkedFolderRelativePath, value ?? string.Empty, nameof(LinkedFolderRelativePath)))
                Raise(nameof(IsLinkedFolderItem));
        }
    }

    /// <summary>
    /// True only for a Group whose path has at least one non-whitespace character. A path of spaces
    /// does not count.
    /// </summary>
    public bool IsLinkedFolderGroup => Kind == BoardObjectKind.Group && !string.IsNullOrWhiteSpace(LinkedFolderPath);

    /// <summary>
    /// All three conditions must hold: the object is an Image, it has a group id, and its relative
    /// path is not blank.
    /// </summary>
    public bool IsLinkedFolderItem =>
        Kind == BoardObjectKind.Image
        && LinkedFolderGroupId.HasValue
        && !string.IsNullOrWhiteSpace(LinkedFolderRelativePath);

    public string Name
    {
        get => _name;
        set
        {
            // Several labels and display names are built from Name, so each of them is
            // re-announced after a rename.
            if (SetField(ref _name, value, nameof(Name)))
            {
                Raise(nameof(VideoDisplayLabel));
                Raise(nameof(VideoStatusLabel));
                Raise(nameof(AudioDisplayLabel));
                Raise(nameof(AudioStatusLabel));
                Raise(nameof(DisplayName));
                Raise(nameof(ImageLabel));
                Raise(nameof(NoteTitleText));
            }
        }
    }

    public BoardObjectKind Kind
    {
        get => _kind;
        set
        {
            // The kind is normalized before the comparison. The stored kind is therefore always
            // the normalized value, and assigning a value that normalizes to the current kind
            // raises nothing.
            value = BoardObjectKindCompatibility.NormalizeRuntimeKind(value);
            // Returning here when nothing changed skips the long list of notifications below.
            if (!SetField(ref _kind, value, nameof(Kind)))
                return;

            // Only Text objects can be code blocks. Leaving Text clears the backing field
            // directly, and the IsCodeBlock raise below tells bindings about it.
            if (value != BoardObjectKind.Text)
                _isCodeBlock = false;

            // Every property derived from Kind is re-announced here. A new Kind-dependent property
            // must be added to this list, or its bindings will keep showing the old kind.
            Raise(nameof(IsImage));
            Raise(nameof(IsText));
            Raise(nameof(IsCodeBlock));
            Raise(nameof(IsRegularText));
            Raise(nameof(IsEmpty));
            Raise(nameof(IsFrame));
            Raise(nameof(IsFlowBox));
            Raise(nameof(IsGroup));
            Raise(nameof(IsNote));
            Raise(nameof(IsStroke));
            Raise(nameof(IsIcon));
            Raise(nameof(IsFolder));
            Raise(nameof(IsShape));
            Raise(nameof(IsVideo));
            Raise(nameof(IsModel));
            Raise(nameof(IsTable));
            Raise(nameof(IsAudio));
            Raise(nameof(IsInteractive));
            Raise(nameof(IsGauge));
            Raise(nameof(IsOrganisationalItem));
            Raise(nameof(CanPlayVideo));
            Raise(nameof(CanInspectModel));
            Raise(nameof(CanPlayAudio));
            Raise(nameof(HasVideoPoster));
            Raise(nameof(VideoDisplayLabel));
            Raise(nameof(AudioDisplayLabel));
            Raise(nameof(AudioStatusLabel));
            Raise(nameof(IsVideoPlayerOpen));
            Raise(nameof(ParticipatesInCanvas));
            Raise(nameof(SupportsOutlinerTint));
            Raise(nameof(HasTextStyleControls));
            Raise(nameof(HasStrokeStyleControls));
            Raise(nameof(HasEmojiControls));
            Raise(nameof(HasShapeControls));
            Raise(nameof(IsGroupSquare));
            Raise(nameof(IsGroupCircle));
            Raise(nameof(IsGroupPolygon));
            Raise(nameof(GroupShapeIndex));
            Raise(nameof(KindLabel));
            Raise(nameof(DisplayName));
            Raise(nameof(IsLinkedFolderGroup));
            Raise(nameof(IsLinkedFolderItem));
            Raise(nameof(IsMaterialAsset));
        }
    }

    public bool IsImage => Kind == BoardObjectKind.Image;
    public bool IsText => Kind == BoardObjectKind.Text;
    public bool IsEmpty => Kind == BoardObjectKind.Empty;
    public bool IsFrame => Kind == BoardObjectKind.Frame;
    public bool IsFlowBox => Kind == BoardObjectKind.FlowBox;
    public bool IsGroup => Kind == BoardObjectKind.Group;
    public bool IsNote => Kind == BoardObjectKind.Note;
    public bool IsStroke => Kind == BoardObjectKind.Stroke;
    public bool IsFolder => Kind == BoardObjectKind.Folder;
    public bool IsShape => Kind == BoardObjectKind.Shape;
    public bool IsVideo => Kind == BoardObjectKind.Video;
    public bool IsModel => Kind == BoardObjectKind.Model;
    public bool IsTable => Kind == BoardObjectKind.Table;
    public bool IsAudio => Kind == BoardObjectKind.Audio;
    public bool IsInteractive => Kind == BoardObjectKind.Interactive;
    public bool IsGauge => Kind == BoardObjectKind.Gauge;

    public InteractiveStyleKind InteractiveStyle
    {
        get => _interactiveStyle;
        set
        {
            // Normalizing first means a value past the known styles is stored as Checkbox and
            // compared as Checkbox.
            value = NormalizeInteractiveStyle(value);
            if (!SetField(ref _interactiveStyle, value, nameof(InteractiveStyle)))
                return;
            Raise(nameof(InteractiveStyleDisplayName));
            Raise(nameof(InteractiveStateDisplayName));
            Raise(nameof(DisplayName));
        }
    }

    public bool InteractiveIsOn
    {
        get => _interactiveIsOn;
        set
        {
            if (SetField(ref _interactiveIsOn, value, nameof(InteractiveIsOn)))
                Raise(nameof(InteractiveStateDisplayName));
        }
    }

    public string InteractiveStyleDisplayName => GetInteractiveStyleDisplayName(InteractiveStyle);

    public double InteractiveGaugeValue
    {
        get => _interactiveGaugeValue;
        set
        {
            // Non-finite input such as NaN or infinity becomes 0.5. Finite input is clamped to the
            // range 0 to 1, so 1.7 is stored as 1 and -0.2 as 0.
            value = double.IsFinite(value) ? Math.Clamp(value, 0d, 1d) : 0.5;
            if (SetField(ref _interactiveGaugeValue, value, nameof(InteractiveGaugeValue)))
                Raise(nameof(InteractiveStateDisplayName));
        }
    }

    public string InteractiveStateDisplayName
    {
        get
        {
            // A gauge shows its value as a whole percentage using the current culture's percent
            // format, so 0.5 reads as fifty percent. Every other style shows On or Off.
            if (InteractiveStyle == InteractiveStyleKind.Gauge)
                return $"{InteractiveGaugeValue:P0}";
            return InteractiveIsOn ? "On" : "Off";
        }
    }

    /// <summary>
    /// The style is normalized before the switch, so any unlisted value also ends up as "Checkbox".
    /// </summary>
    public static string GetInteractiveStyleDisplayName(InteractiveStyleKind style) => NormalizeInteractiveStyle(style) switch
    {
        InteractiveStyleKind.Checkbox => "Checkbox",
        InteractiveStyleKind.TickBox => "Filled checkbox",
        InteractiveStyleKind.Radio => "Radio button",
        InteractiveStyleKind.Slider => "Slider",
        InteractiveStyleKind.CapsuleSlider => "Capsule slider",
        InteractiveStyleKind.TrafficLight => "Traffic light",
        InteractiveStyleKind.RedGreen => "Red / green",
        InteractiveStyleKind.Gauge => "Gauge",
        _ => "Checkbox",
    };

    /// <summary>
    /// Returns a fixed size pair for each style. Unknown styles are normalized first and fall back
    /// to the Checkbox pair.
    /// </summary>
    public static (int, int) GetInteractiveDefaultSize(InteractiveStyleKind style) => NormalizeInteractiveStyle(style) switch
    {
        InteractiveStyleKind.Checkbox => (40, 40),
        InteractiveStyleKind.TickBox => (40, 40),
        InteractiveStyleKind.Radio => (40, 40),
        InteractiveStyleKind.Slider => (96, 32),
        InteractiveStyleKind.CapsuleSlider => (88, 40),
        InteractiveStyleKind.TrafficLight => (40, 72),
        InteractiveStyleKind.RedGreen => (96, 40),
        InteractiveStyleKind.Gauge => (200, 64),
        _ => (40, 40),
    };

    /// <summary>
    /// Relies on enum order. Only values numerically greater than Gauge are replaced with Checkbox;
    /// every other value passes through unchanged.
    /// </summary>
    internal static InteractiveStyleKind NormalizeInteractiveStyle(InteractiveStyleKind style)
    {
        if (style > InteractiveStyleKind.Gauge)
            return InteractiveStyleKind.Checkbox;
        return style;
    }

    public bool IsOrganisationalItem => OutlinerItemKinds.IsOrganisationalOnly(Kind);
    public bool ParticipatesInCanvas => OutlinerItemKinds.RendersOnBoardCanvas(Kind);
    public bool SupportsOutlinerTint => OutlinerItemKinds.SupportsOutlinerTint(Kind);
    public bool IsIcon => Kind == BoardObjectKind.Icon;
    public bool HasEmojiControls => Kind == BoardObjectKind.Icon;
    public bool HasTextStyleControls => Kind is BoardObjectKind.Text or BoardObjectKind.Shape;
    public bool HasStrokeStyleControls => Kind == BoardObjectKind.Stroke;
    public bool HasShapeControls => Kind == BoardObjectKind.Shape;

    /// <summary>
    /// FlowBox and Shape both show as "Shape", and Frame and Group both show as "Group". Model
    /// shows as "Material" when IsMaterialAsset is set, and any kind not listed falls back to
    /// "Image".
    /// </summary>
    public string KindLabel => Kind switch
    {
        BoardObjectKind.Text => IsCodeBlock ? "Code block" : "Text",
        BoardObjectKind.FlowBox => "Shape",
        BoardObjectKind.Empty => "Empty",
        BoardObjectKind.Frame => "Group",
        BoardObjectKind.Group => "Group",
        BoardObjectKind.Note => "Note",
        BoardObjectKind.Stroke => "Stroke",
        BoardObjectKind.Icon => "Icon",
        BoardObjectKind.Shape => "Shape",
        BoardObjectKind.Video => "Video",
        BoardObjectKind.Model => IsMaterialAsset ? "Material" : "3D Model",
        BoardObjectKind.Table => "Table",
        BoardObjectKind.Audio => "Audio",
        BoardObjectKind.Interactive => "Interactive",
        BoardObjectKind.Gauge => "Gauge",
        BoardObjectKind.Folder => "Folder",
        _ => "Image",
    };

    private static bool NearlyEq(double a, double b) => Math.Abs(a - b) <= 1e-6;

    /// <summary>
    /// Drops both cached tint brushes and then raises their properties, so the next read of
    /// TintPreviewBrush and GroupFillBrush does not reuse the old instances.
    /// </summary>
    public void InvalidateTintBrush()
    {
        _tintPreviewBrush = null;
        _groupFillBrush = null;
        Raise(nameof(TintPreviewBrush));
        Raise(nameof(GroupFillBrush));
    }

    /// <summary>
    /// Takes red, green and blue from the packed value and ignores its own alpha byte in favour of
    /// alphaOverride. For example, 0x80336699 with override 0xFF gives an opaque brush with R 0x33,
    /// G 0x66 and B 0x99. Freezing makes the brush immutable, so it can be shared and read across
    /// threads.
    /// </summary>
    private static SolidColorBrush CreateTintBrush(uint argb, byte alphaOverride)
    {
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        var brush = new SolidColorBrush(Color.FromArgb(alphaOverride, r, g, b));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Same as CreateTintBrush, but keeps the alpha byte already in the packed value.
    /// </summary>
    private static SolidColorBrush CreateBrush(uint argb)
    {
        var a = (byte)((argb >> 24) & 0xFF);
        return CreateTintBrush(argb, a);
    }

    /// <summary>
    /// Replaces the alpha byte with FF and keeps the colour bytes, so 0x00123456 becomes
    /// 0xFF123456.
    /// </summary>
    private static uint ForceOpaqueRgb(uint argb) => 0xFF000000u | (argb & 0x00FFFFFFu);

    private static Color ArgbToColor(uint argb)
    {
        var a = (byte)((argb >> 24) & 0xFF);
        var r = (byte)((argb >> 16) & 0xFF);
        var g = (byte)((argb >> 8) & 0xFF);
        var b = (byte)(argb & 0xFF);
        return Color.FromArgb(a, r, g, b);
    }

    /// <summary>
    /// Accepts an optional leading '#'. Six hex digits get an opaque FF alpha prepended, so
    /// "#336699" parses as 0xFF336699. Eight digits are taken as given. Any other length, such as
    /// "#FFF", returns false with argb left at 0.
    /// </summary>
    private static bool TryParseArgbHex(string value, out uint argb)
    {
        argb = 0u;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        var hex = value.Trim();
        if (hex.StartsWith("#"))
            hex = hex.Substring(1);
        if (hex.Length == 6)
            hex = "FF" + hex;
        if (hex.Length != 8)
            return false;

        return uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb);
    }

    public double X
    {
        get => _x;
        set => SetField(ref _x, value, nameof(X));
    }

    public double Y
    {
        get => _y;
        set => SetField(ref _y, value, nameof(Y));
    }

    [JsonIgnore]
    public Point InteractionPosition => new(_x, _y);

    /// <summary>
    /// Writes the fields directly, bypassing SetField, and announces only InteractionPosition. X
    /// and Y listeners are not told until PublishInteractionPosition runs. The result reports
    /// whether the position moved. Equals is used so that a NaN coordinate compares equal to
    /// itself.
    /// </summary>
    public bool SetInteractionPosition(double x, double y)
    {
        if (_x.Equals(x) && _y.Equals(y))
            return false;
        _x = x;
        _y = y;
        Raise(nameof(InteractionPosition));
        return true;
    }

    /// <summary>
    /// True only while PublishInteractionPosition is raising X and Y, so handlers can tell a
    /// published move from an ordinary edit.
    /// </summary>
    [JsonIgnore]
    internal bool IsPublishingInteractionPosition { get; private set; }

    public void PublishInteractionPosition()
    {
        // The flag is cleared in finally, so an exception thrown by a change handler cannot leave
        // it stuck on true.
        IsPublishingInteractionPosition = true;
        try
        {
            Raise(nameof(X));
            Raise(nameof(Y));
        }
        finally
        {
            IsPublishingInteractionPosition = false;
        }
    }

    public double Scale
    {
        get => _scale;
        set
        {
            // The previous scale is recorded on every assignment, even when the clamped value
            // turns out equal to the old one. The clamp keeps the scale between 0.01 and 100, so 0
            // becomes 0.01 and 250 becomes 100.
            ScaleBeforeLastChange = _scale;
            SetField(ref _scale, Math.Clamp(value, 0.01, 100d), nameof(Scale));
        }
    }

    internal double RotationBeforeLastChange { get; private set; }

    public double Rotation
    {
        get => _rotation;
        set
        {
            // Records the previous rotation on every assignment, like Scale does. Rotation is not
            // clamped or wrapped.
            RotationBeforeLastChange = _rotation;
            SetField(ref _rotation, value, nameof(Rotation));
        }
    }

    public int Z
    {
        get => _z;
        set => SetField(ref _z, value, nameof(Z));
    }

    public bool Locked
    {
        get => _locked;
        set => SetField(ref _locked, value, nameof(Locked));
    }

    public double Opacity
    {
        get => _opacity;
        // Opacity is kept between 0 and 1 before storing.
        set => SetField(ref _opacity, Math.Clamp(value, 0d, 1d), nameof(Opacity));
    }

    public bool OutlinerVisible
    {
        get => _outlinerVisible;
        set => SetField(ref _outlinerVisible, value, nameof(OutlinerVisible));
    }

    public bool OutlinerSelectable
    {
        get => _outlinerSelectable;
        set => SetField(ref _outlinerSelectable, value, nameof(OutlinerSelectable));
    }

    public bool OutlinerPinned
    {
        get => _outlinerPinned;
        set => SetField(ref _outlinerPinned, value, nameof(OutlinerPinned));
    }

    public int? OutlinerSortIndex
    {
        get => _outlinerSortIndex;
        set => SetField(ref _outlinerSortIndex, value, nameof(OutlinerSortIndex));
    }

    public uint? OutlinerRowLabelArgb
    {
        get => _outlinerRowLabelArgb;
        set
        {
            // Zero means no label and is stored as null, so HasOutlinerRowLabel becomes false.
            // Fully transparent black therefore cannot be kept as a label colour.
            uint? normalized = value == 0u ? null : value;
            if (SetField(ref _outlinerRowLabelArgb, normalized, nameof(OutlinerRowLabelArgb)))
                Raise(nameof(HasOutlinerRowLabel));
        }
    }

    public string OutlinerTagText
    {
        get => _outlinerTagText;
        set
        {
            // The text is canonicalized before the comparison, so "a;b" and "a, b" count as the
            // same value and raise nothing on a switch between them.
            if (SetField(ref _outlinerTagText, NormalizeOutlinerTagText(value), nameof(OutlinerTagText)))
                Raise(nameof(HasOutlinerTags));
        }
    }

    public bool HasOutlinerRowLabel => OutlinerRowLabelArgb.HasValue;

    public bool HasOutlinerTags => !string.IsNullOrWhiteSpace(OutlinerTagText);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value, nameof(IsSelected));
    }

    public bool OutlinerExpanded
    {
        get => _outlinerExpanded;
        set => SetField(ref _outlinerExpanded, value, nameof(OutlinerExpanded));
    }

    /// <summary>
    /// Splits on commas, semicolons, line breaks and tabs, trims each part, drops blank parts and
    /// removes duplicates that differ only in case. The survivors are joined with ", ", so "a;;b,A"
    /// becomes "a, b". Null or blank input becomes an empty string.
    /// </summary>
    private static string NormalizeOutlinerTagText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var tags = value
            .Split(new[] { ',', ';', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(part => part.Trim())
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        return tags.Count == 0 ? string.Empty : string.Join(", ", tags);
    }
}
