/*
 * Turns PNG atlases embedded as application resources into single-colour icon masks for WPF,
 * handed out by property or by string key. A property names an atlas and a cell. AtlasCell checks
 * the coordinates and decodes the atlas once through LoadAtlas. GetCellBounds then finds the cell
 * rectangle, and CreateMask, ExpandRasterStroke and NormalizeMask turn its pixels into a frozen,
 * square Bgra32 image that is white everywhere, with the ink held in alpha. Decoded atlases and
 * finished cells sit in two process-wide concurrent caches of Lazy values, so each is built at
 * most once and later reads are lookups. Every result is frozen, so it can be built on a worker
 * thread, as PrepareModelShadingIconsAsync does, and then used on the WPF thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading.Tasks;
using System.IO;
using System.Runtime.InteropServices;

namespace InRef.UI;

/// <summary>
/// Builds the interface icons from embedded linework atlases.
/// Each atlas cell is cleaned of faint background tones, then converted into
/// a white alpha mask so WPF tints it to produce high-resolution icons.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Each member names one atlas. Its lowercased name is the PNG file name that LoadAtlas
    /// requests, so renaming a member changes which resource is loaded. Its numeric value forms the
    /// high bits of the cell cache key and sets the order in which the diagnostic methods report.
    /// </summary>
    private enum AtlasId
    {
        ToolRail,
        UiShell,
        UiState,
        UiMedia,
        UiFormat,
        UiGeometry,
        UiCart,
        UiMaterial,
        UiVault
    }

    /// <summary>
    /// These are the string keys that Get accepts. Get trims and lowercases its argument before
    /// matching, so these values must stay lowercase to be reachable. Each new key also needs a
    /// matching arm in Get's switch.
    /// </summary>
    public static class Keys
    {
        public const string New = "new";
        public const string Open = "open";
        public const string Recent = "recent";
        public const string Save = "save";
        public const string SaveAs = "save_as";
        public const string Export = "export";
        public const string Share = "share";
        public const string Search = "search";
        public const string Grid = "grid";
        public const string Table = "table";
        public const string Filter = "filter";
        public const string Snap = "snap";
        public const string Package = "package";
        public const string Vault = "vault";
        public const string InRefMark = "inref_mark";
        public const string Gear = "gear";
        public const string Trash = "trash";
        public const string Delete = "delete";
        public const string Console = "console";
        public const string Text = "text";
        public const string CodeBlock = "code_block";
        public const string Mesh = "mesh";
        public const string Shape = "shape";
        public const string Pen = "pen";
        public const string Brush = "brush";
        public const string Highlighter = "highlighter";
        public const string Eraser = "eraser";
        public const string Snip = "snip";
        public const string Eyedropper = "eyedropper";
        public const string Arrow = "arrow";
        public const string BrushSize = "brush_size";
        public const string BrushOpacity = "brush_opacity";
        public const string BrushSmoothing = "brush_smoothing";
        public const string LockClosed = "lock_closed";
        public const string LockOpen = "lock_open";
        public const string Note = "note";
        public const string Image = "image";
        public const string Audio = "audio";
        public const string Board = "board";
        public const string Empty = "empty";
        public const string FrameGroup = "frame_group";
        public const string Link = "link";
        public const string Unlink = "unlink";
        public const string Group = "group";
        public const string Folder = "folder";
        public const string FolderOpen = "folder_open";
        public const string FolderAdd = "folder_add";
        public const string FolderRemove = "folder_remove";
        public const string MoveToFolder = "move_to_folder";
        public const string StrokeLine = "stroke_line";
        public const string ChevronLeft = "chevron_left";
        public const string ChevronRight = "chevron_right";
        public const string ChevronDown = "chevron_down";
        public const string ChevronUp = "chevron_up";
        public const string Copy = "copy";
        public const string Paste = "paste";
        public const string Frame = "frame";
        public const string Panels = "panels";
        public const string AlignLeft = "align_left";
        public const string AlignCenter = "align_center";
        public const string AlignRight = "align_right";
        public const string AlignJustify = "align_justify";
        public const string Info = "info";
        public const string Warning = "warning";
        public const string FavoriteOn = "favorite_on";
        public const string FavoriteOff = "favorite_off";
        public const string SelectableOn = "selectable_on";
        public const string SelectableOff = "selectable_off";
        public const string VisibilityOn = "visibility_on";
        public const string VisibilityOff = "visibility_off";
        public const string SortAlpha = "sort_alpha";
        public const string SortManual = "sort_manual";
        public const string Tag = "tag";
        public const string Label = "label";
        public const string Palette = "palette";
        public const string Isolate = "isolate";
        public const string Rename = "rename";
        public const string Duplicate = "duplicate";
        public const string RevealParent = "reveal_parent";
        public const string WindowMinimize = "window_minimize";
        public const string WindowMaximize = "window_maximize";
        public const string WindowRestore = "window_restore";
        public const string WindowFullscreen = "window_fullscreen";
        public const string WindowClose = "window_close";
    }

    // Faint neutral tones up to this inverted luminance are treated as
    // background rather than ink.
    private const int WhiteNoiseFloor = 20;
    /// <summary>
    /// Combined alpha values below this are cleared to zero before scaling. Zero-alpha pixels are
    /// skipped by both dilation and the bounds scan, so faint specks neither widen nor stretch the
    /// ink box.
    /// </summary>
    private const byte MinimumInkAlpha = 24;
    /// <summary>
    /// This is the fraction of the output square that the ink's longer side fills. NormalizeMask
    /// divides by it and splits the remaining transparent padding evenly on both sides.
    /// </summary>
    private const double NormalizedInkExtent = 0.74;
    /// <summary>
    /// Holds one decoded, frozen Bgra32 atlas per AtlasId. The Lazy wrapper makes the decode run
    /// once even when two threads race in GetOrAdd, because only the stored Lazy is ever evaluated.
    /// An exception thrown while decoding is cached by the Lazy and rethrown on every later access.
    /// </summary>
    private static readonly ConcurrentDictionary<AtlasId, Lazy<BitmapSource>> AtlasCache = new();
    /// <summary>
    /// Holds finished cell masks, keyed by the packed atlas/row/column integer built in AtlasCell,
    /// with the same run-once Lazy behaviour as AtlasCache. Aliased properties that resolve to the
    /// same cell therefore share one image instance.
    /// </summary>
    private static readonly ConcurrentDictionary<int, Lazy<ImageSource>> CellCache = new();

    /// <summary>
    /// Returns the same Task on every call, so the four shading masks are decoded by a single
    /// background run. Once it has completed, those properties return straight from CellCache.
    /// </summary>
    internal static Task PrepareModelShadingIconsAsync() => ModelShadingPreparation.Value;
    /// <summary>
    /// A Lazy&lt;Task&gt; starts Task.Run only on the first read of its Value. Any exception raised
    /// while building a mask surfaces when the returned task is awaited.
    /// </summary>
    private static readonly Lazy<Task> ModelShadingPreparation = new(
        () => Task.Run(() =>
        {
            // Each accessor freezes a fully decoded mask. Keep the first view
            // switch from decoding the geometry atlas on the WPF thread.
            _ = ModelWireframe;
            _ = ModelSolid;
            _ = ModelMaterial;
            _ = ModelRendered;
        }));

    /// <summary>
    /// Resolves a string key to an icon. A null, empty or whitespace key throws ArgumentException.
    /// Otherwise surrounding whitespace and case are ignored, so " Save " and "SAVE" both match
    /// Keys.Save, and any other value throws KeyNotFoundException quoting the key as passed.
    /// </summary>
    public static ImageSource Get(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            throw new ArgumentException("An icon key is required.", nameof(key));
        }

        // Several keys share an image: trash and delete both give ToolbarDelete, group and
        // frame_group give ToolGroup, and inref_mark and board give ToolbarBoard. Each pair
        // therefore returns the same cached instance.
        return key.Trim().ToLowerInvariant() switch
        {
            Keys.New => New,
            Keys.Open => Open,
            Keys.Recent => Recent,
            Keys.Save => Save,
            Keys.SaveAs => SaveAs,
            Keys.Export => Export,
            Keys.Share => Share,
            Keys.Search => Search,
            Keys.Grid => Grid,
            Keys.Table => Table,
            Keys.Filter => Filter,
            Keys.Snap => Snap,
            Keys.Package => Package,
            Keys.Vault => ToolbarVault,
            Keys.InRefMark => InRefMark,
            Keys.Gear => Gear,
            Keys.Trash => Trash,
            Keys.Delete => Delete,
            Keys.Console => Console,
            Keys.Text => Text,
            Keys.CodeBlock => ToolCodeBlock,
            Keys.Mesh => ToolMesh,
            Keys.Shape => Shape,
            Keys.Pen => Pen,
            Keys.Brush => Brush,
            Keys.Highlighter => Highlighter,
            Keys.Eraser => Eraser,
            Keys.Snip => Snip,
            Keys.Eyedropper => ToolEyedropper,
            Keys.Arrow => Arrow,
            Keys.BrushSize => BrushSize,
            Keys.BrushOpacity => BrushOpacity,
            Keys.BrushSmoothing => BrushSmoothing,
            Keys.LockClosed => LockClosed,
            Keys.LockOpen => LockOpen,
            Keys.Note => Note,
            Keys.Image => Image,
            Keys.Audio => Audio,
            Keys.Board => Board,
            Keys.Empty => Empty,
            Keys.FrameGroup => FrameGroup,
            Keys.Link => Link,
            Keys.Unlink => Unlink,
            Keys.Group => Group,
            Keys.Folder => Folder,
            Keys.FolderOpen => FolderOpen,
            Keys.FolderAdd => FolderAdd,
            Keys.FolderRemove => FolderRemove,
            Keys.MoveToFolder => MoveToFolder,
            Keys.StrokeLine => StrokeLine,
            Keys.ChevronLeft => ChevronLeft,
            Keys.ChevronRight => ChevronRight,
            Keys.ChevronDown => ChevronDown,
            Keys.ChevronUp => ChevronUp,
            Keys.Copy => Copy,
            Keys.Paste => Paste,
            Keys.Frame => Frame,
            Keys.Panels => Panels,
            Keys.AlignLeft => AlignLeft,
            Keys.AlignCenter => AlignCenter,
            Keys.AlignRight => AlignRight,
            Keys.AlignJustify => AlignJustify,
            Keys.Info => Info,
            Keys.Warning => Warning,
            Keys.FavoriteOn => FavoriteOn,
            Keys.FavoriteOff => FavoriteOff,
            Keys.SelectableOn => SelectableOn,
            Keys.SelectableOff => SelectableOff,
            Keys.VisibilityOn => VisibilityOn,
            Keys.VisibilityOff => VisibilityOff,
            Keys.SortAlpha => SortAlpha,
            Keys.SortManual => SortManual,
            Keys.Tag => Tag,
            Keys.Label => Label,
            Keys.Palette => Palette,
            Keys.Isolate => Isolate,
            Keys.Rename => Rename,
            Keys.Duplicate => Duplicate,
            Keys.RevealParent => RevealParent,
            Keys.WindowMinimize => WindowMinimize,
            Keys.WindowMaximize => WindowMaximize,
            Keys.WindowRestore => WindowRestore,
            Keys.WindowFullscreen => WindowFullscreen,
            Keys.WindowClose => WindowClose,
            _ => throw new KeyNotFoundException($"Unknown interface icon key '{key}'."),
        };
    }

    /// <summary>
    /// Each property below is evaluated on every read. The first read of a cell builds it through
    /// AtlasCell, and later reads are a CellCache lookup. A property that returns another property
    /// is an alias and shares that property's image.
    /// </summary>
    public static ImageSource New => ToolbarAdd;
    public static ImageSource Open => ToolbarOpen;
    public static ImageSource Recent => ToolbarRecent;
    public static ImageSource Save => ToolbarSave;
    public static ImageSource SaveAs => ToolbarSaveAs;
    public static ImageSource Export => ToolbarExport;
    public static ImageSource Share => ToolbarShare;
    public static ImageSource Search => ToolbarSearch;
    public static ImageSource Zoom11 => ToolbarZoomActual;
    public static ImageSource Grid => ToolbarGrid;
    public static ImageSource Table => ToolTable;
    public static ImageSource Filter => ToolbarFilter;
    public static ImageSource Snap => ToolbarSnap;
    public static ImageSource Package => ToolbarPackage;
    public static ImageSource InRefMark => ToolbarBoard;
    public static ImageSource Gear => ToolbarSettings;
    public static ImageSource Trash => ToolbarDelete;
    public static ImageSource Delete => ToolbarDelete;
    public static ImageSource Console => ToolbarConsole;
    public static ImageSource Text => ToolText;
    public static ImageSource Shape => ToolShapes;
    public static ImageSource Pen => ToolPen;
    public static ImageSource Brush => ToolBrush;
    public static ImageSource Highlighter => ToolHighlighter;
    public static ImageSource Eraser => ToolEraser;
    public static ImageSource Snip => ToolSnip;
    public static ImageSource Arrow => ToolConnector;
    public static ImageSource Cursor => ToolSelect;
    public static ImageSource BrushSize => ToolbarBrushSize;
    public static ImageSource BrushOpacity => ToolbarBrushOpacity;
    public static ImageSource BrushSmoothing => ToolbarBrushSmoothing;
    public static ImageSource LockClosed => ToolbarLockClosed;
    public static ImageSource LockOpen => ToolbarLockOpen;
    public static ImageSource Note => ToolNote;
    public static ImageSource Image => ToolbarImage;
    public static ImageSource Audio => ToolbarAudio;
    public static ImageSource Board => ToolbarBoard;
    public static ImageSource Empty => ToolbarEmpty;
    public static ImageSource FrameGroup => ToolGroup;
    public static ImageSource Link => ToolbarLink;
    public static ImageSource Unlink => ToolbarUnlink;
    public static ImageSource Group => ToolGroup;
    public static ImageSource Folder => ToolbarFolder;
    public static ImageSource FolderOpen => ToolbarFolderOpen;
    public static ImageSource FolderAdd => ToolbarFolderAdd;
    public static ImageSource FolderRemove => ToolbarFolderRemove;
    public static ImageSource MoveToFolder => ToolbarMoveToFolder;
    public static ImageSource StrokeLine => ToolbarStrokeLine;
    public static ImageSource ChevronLeft => ToolbarChevronLeft;
    public static ImageSource ChevronRight => ToolbarChevronRight;
    public static ImageSource ChevronDown => ToolbarChevronDown;
    public static ImageSource ChevronUp => ToolbarChevronUp;
    public static ImageSource Copy => ToolbarCopy;
    public static ImageSource Paste => ToolbarPaste;
    public static ImageSource Frame => ToolbarFrame;
    public static ImageSource Panels => ToolbarPanels;
    public static ImageSource AlignLeft => ToolbarAlignLeft;
    public static ImageSource AlignCenter => ToolbarAlignCenter;
    public static ImageSource AlignRight => ToolbarAlignRight;
    public static ImageSource AlignJustify => ToolbarAlignJustify;
    public static ImageSource Info => ToolbarStatus;
    public static ImageSource Warning => ToolbarWarning;
    public static ImageSource FavoriteOn => ToolbarFavoriteOn;
    public static ImageSource FavoriteOff => ToolbarFavoriteOff;
    public static ImageSource SelectableOn => ToolbarSelectable;
    public static ImageSource SelectableOff => ToolbarSelectableOff;
    public static ImageSource VisibilityOn => ToolbarVisibility;
    public static ImageSource VisibilityOff => ToolbarVisibilityOff;
    public static ImageSource SortAlpha => ToolbarSortAlpha;
    public static ImageSource SortManual => ToolbarSortManual;
    public static ImageSource Tag => ToolbarTag;
    public static ImageSource Label => ToolbarLabel;
    public static ImageSource Palette => ToolbarPalette;
    public static ImageSource Isolate => ToolbarIsolate;
    public static ImageSource Rename => ToolbarRename;
    public static ImageSource Duplicate => ToolbarDuplicate;
    public static ImageSource RevealParent => ToolbarRevealParent;
    public static ImageSource FormattingBold => AtlasCell(AtlasId.UiFormat, 0, 0);
    public static ImageSource FormattingItalic => AtlasCell(AtlasId.UiFormat, 1, 0);
    public static ImageSource FormattingUnderline => AtlasCell(AtlasId.UiFormat, 2, 0);
    public static ImageSource FormattingStrikethrough => AtlasCell(AtlasId.UiFormat, 3, 0);
    public static ImageSource FormattingJustify => AtlasCell(AtlasId.UiFormat, 4, 0);
    public static ImageSource ToolbarVault => AtlasCell(AtlasId.UiVault, 0, 0);

    /// <summary>
    /// These four shading masks are the ones PrepareModelShadingIconsAsync builds in advance. All
    /// come from row 3, the last row of the geometry atlas.
    /// </summary>
    public static ImageSource ModelWireframe => AtlasCell(AtlasId.UiGeometry, 0, 3);
    public static ImageSource ModelSolid => AtlasCell(AtlasId.UiGeometry, 1, 3);
    public static ImageSource ModelMaterial => AtlasCell(AtlasId.UiGeometry, 2, 3);
    public static ImageSource ModelRendered => AtlasCell(AtlasId.UiGeometry, 3, 3);
    public static ImageSource ModelPrimitiveCube => AtlasCell(AtlasId.UiGeometry, 0, 2);
    public static ImageSource ModelPrimitiveSphere => AtlasCell(AtlasId.UiGeometry, 1, 2);
    public static ImageSource ModelPrimitivePlane => AtlasCell(AtlasId.UiGeometry, 2, 2);
    public static ImageSource ModelPrimitiveCylinder => AtlasCell(AtlasId.UiGeometry, 3, 2);
    public static ImageSource ModelPrimitiveCone => AtlasCell(AtlasId.UiGeometry, 4, 2);
    public static ImageSource ModelPrimitiveCapsule => AtlasCell(AtlasId.UiGeometry, 5, 2);

    /// <summary>
    /// Tool rail cells come from a 6 x 5 grid of equal cells, so columns 0 to 5 and rows 0 to 4 are
    /// valid here.
    /// </summary>
    public static ImageSource ToolSelect => AtlasCell(AtlasId.ToolRail, 0, 0);
    public static ImageSource ToolPen => AtlasCell(AtlasId.ToolRail, 1, 0);
    public static ImageSource ToolBrush => AtlasCell(AtlasId.ToolRail, 2, 0);
    public static ImageSource ToolHighlighter => AtlasCell(AtlasId.ToolRail, 3, 0);
    public static ImageSource ToolEraser => AtlasCell(AtlasId.ToolRail, 4, 0);
    public static ImageSource ToolSnip => AtlasCell(AtlasId.ToolRail, 5, 0);
    public static ImageSource ToolEyedropper => AtlasCell(AtlasId.ToolRail, 0, 1);
    public static ImageSource ToolText => AtlasCell(AtlasId.ToolRail, 1, 1);
    public static ImageSource ToolNote => AtlasCell(AtlasId.ToolRail, 2, 1);
    public static ImageSource ToolFeedbackNote => AtlasCell(AtlasId.ToolRail, 3, 1);
    public static ImageSource ToolTable => AtlasCell(AtlasId.ToolRail, 4, 1);
    public static ImageSource ToolCodeBlock => AtlasCell(AtlasId.ToolRail, 5, 1);
    public static ImageSource ToolMesh => AtlasCell(AtlasId.ToolRail, 0, 2);
    public static ImageSource ToolConnector => AtlasCell(AtlasId.ToolRail, 1, 2);
    public static ImageSource ToolShapes => AtlasCell(AtlasId.ToolRail, 2, 2);
    public static ImageSource ToolLibrary => AtlasCell(AtlasId.ToolRail, 4, 2);
    public static ImageSource ToolGroup => AtlasCell(AtlasId.ToolRail, 0, 3);
    public static ImageSource ToolSmudge => AtlasCell(AtlasId.ToolRail, 4, 3);
    public static ImageSource ToolStamp => AtlasCell(AtlasId.ToolRail, 5, 3);
    public static ImageSource ToolLaser => AtlasCell(AtlasId.ToolRail, 0, 4);
    public static ImageSource ToolClone => AtlasCell(AtlasId.ToolRail, 1, 4);
    /// <summary>
    /// Most cells from here on come from the 6 x 4 atlases, whose edges follow the fixed reference
    /// boundaries in GetCellBounds rather than equal fractions.
    /// </summary>
    public static ImageSource ToolbarGrid => AtlasCell(AtlasId.UiShell, 2, 1);
    public static ImageSource ToolbarSnap => AtlasCell(AtlasId.UiShell, 3, 1);
    public static ImageSource ToolbarFrame => AtlasCell(AtlasId.UiMedia, 2, 3);
    public static ImageSource ToolbarZoomActual => AtlasCell(AtlasId.UiMedia, 5, 0);
    public static ImageSource ToolbarSearch => AtlasCell(AtlasId.UiShell, 1, 1);
    public static ImageSource ToolbarFilter => AtlasCell(AtlasId.UiState, 0, 0);
    public static ImageSource ToolbarVisibility => AtlasCell(AtlasId.UiState, 3, 1);
    /// <summary>
    /// ToolbarClear, ToolbarClose and WindowClose all resolve to UiMedia column 4, row 0.
    /// </summary>
    public static ImageSource ToolbarClear => ToolbarClose;
    public static ImageSource ToolbarChevronLeft => AtlasCell(AtlasId.UiFormat, 1, 2);
    public static ImageSource ToolbarChevronRight => AtlasCell(AtlasId.UiFormat, 2, 2);
    public static ImageSource ToolbarChevronDown => AtlasCell(AtlasId.UiFormat, 3, 2);
    public static ImageSource ToolbarChevronUp => AtlasCell(AtlasId.UiFormat, 4, 2);
    public static ImageSource ToolbarVisibilityOff => AtlasCell(AtlasId.UiState, 4, 1);
    public static ImageSource ToolbarSelectable => AtlasCell(AtlasId.UiState, 1, 1);
    public static ImageSource ToolbarSelectableOff => AtlasCell(AtlasId.UiState, 2, 1);
    public static ImageSource ToolbarLockClosed => AtlasCell(AtlasId.UiState, 1, 0);
    public static ImageSource ToolbarLockOpen => AtlasCell(AtlasId.UiState, 2, 0);
    public static ImageSource ToolbarStatus => AtlasCell(AtlasId.UiState, 3, 0);
    public static ImageSource ToolbarAlignLeft => AtlasCell(AtlasId.UiFormat, 5, 0);
    public static ImageSource ToolbarAlignCenter => AtlasCell(AtlasId.UiFormat, 0, 1);
    public static ImageSource ToolbarAlignRight => AtlasCell(AtlasId.UiFormat, 1, 1);
    /// <summary>
    /// ToolbarAlignJustify and FormattingJustify both resolve to UiFormat column 4, row 0.
    /// </summary>
    public static ImageSource ToolbarAlignJustify => FormattingJustify;
    public static ImageSource ToolbarAlignTop => AtlasCell(AtlasId.UiFormat, 2, 1);
    public static ImageSource ToolbarAlignMiddle => AtlasCell(AtlasId.UiFormat, 3, 1);
    public static ImageSource ToolbarAlignBottom => AtlasCell(AtlasId.UiFormat, 4, 1);
    public static ImageSource ToolbarBoard => AtlasCell(AtlasId.UiShell, 4, 1);
    public static ImageSource ToolbarOpen => AtlasCell(AtlasId.UiShell, 1, 0);
    public static ImageSource ToolbarRename => AtlasCell(AtlasId.UiState, 2, 3);
    public static ImageSource ToolbarFolderAdd => AtlasCell(AtlasId.UiShell, 1, 3);
    public static ImageSource ToolbarFolderOpen => AtlasCell(AtlasId.UiShell, 0, 3);
    public static ImageSource ToolbarPanels => AtlasCell(AtlasId.UiShell, 4, 3);
    public static ImageSource ToolbarRecent => AtlasCell(AtlasId.UiShell, 2, 0);
    public static ImageSource ToolbarSave => AtlasCell(AtlasId.UiShell, 3, 0);
    public static ImageSource ToolbarSaveAs => AtlasCell(AtlasId.UiShell, 4, 0);
    public static ImageSource ToolbarShare => AtlasCell(AtlasId.UiShell, 0, 1);
    public static ImageSource ToolbarSettings => AtlasCell(AtlasId.UiShell, 5, 1);
    public static ImageSource ToolbarPackage => AtlasCell(AtlasId.UiShell, 4, 2);
    public static ImageSource ToolbarDelete => AtlasCell(AtlasId.UiShell, 0, 2);
    public static ImageSource ToolbarCopy => AtlasCell(AtlasId.UiShell, 2, 2);
    public static ImageSource ToolbarPaste => AtlasCell(AtlasId.UiShell, 3, 2);
    public static ImageSource ToolbarLink => AtlasCell(AtlasId.ToolRail, 5, 2);
    public static ImageSource ToolbarUnlink => AtlasCell(AtlasId.ToolRail, 2, 3);
    public static ImageSource ToolbarAudio => AtlasCell(AtlasId.UiMedia, 4, 1);
    public static ImageSource ToolbarPalette => AtlasCell(AtlasId.UiState, 3, 2);
    public static ImageSource ToolbarFullscreen => AtlasCell(AtlasId.UiMedia, 3, 0);
    public static ImageSource ToolbarConsole => AtlasCell(AtlasId.UiShell, 1, 2);
    public static ImageSource ToolbarWindowRestore => AtlasCell(AtlasId.UiMedia, 2, 0);
    public static ImageSource ToolbarWindowMaximize => AtlasCell(AtlasId.UiMedia, 1, 0);
    public static ImageSource ToolbarExport => AtlasCell(AtlasId.UiShell, 5, 0);
    public static ImageSource ToolbarAdd => AtlasCell(AtlasId.UiShell, 0, 0);
    public static ImageSource ToolbarRemove => AtlasCell(AtlasId.UiMedia, 0, 0);
    public static ImageSource ToolbarCheck => AtlasCell(AtlasId.ToolRail, 3, 3);
    public static ImageSource ToolbarClose => AtlasCell(AtlasId.UiMedia, 4, 0);
    public static ImageSource ToolbarBrushSize => AtlasCell(AtlasId.UiFormat, 0, 3);
    public static ImageSource ToolbarBrushOpacity => AtlasCell(AtlasId.UiFormat, 1, 3);
    public static ImageSource ToolbarBrushSmoothing => AtlasCell(AtlasId.UiFormat, 2, 3);
    /// <summary>
    /// ToolbarEmpty reuses the rectangle outline from the geometry atlas, so it gets that atlas's
    /// stroke expansion of 3 rather than 2.
    /// </summary>
    public static ImageSource ToolbarEmpty => ShapeRectangle;
    public static ImageSource ToolbarFolder => AtlasCell(AtlasId.UiShell, 5, 2);
    public static ImageSource ToolbarFolderRemove => AtlasCell(AtlasId.UiShell, 2, 3);
    public static ImageSource ToolbarMoveToFolder => AtlasCell(AtlasId.UiShell, 3, 3);
    public static ImageSource ToolbarStrokeLine => AtlasCell(AtlasId.UiFormat, 5, 1);
    public static ImageSource ToolbarWarning => AtlasCell(AtlasId.UiState, 4, 0);
    public static ImageSource ToolbarFavoriteOn => AtlasCell(AtlasId.UiState, 5, 0);
    public static ImageSource ToolbarFavoriteOff => AtlasCell(AtlasId.UiState, 0, 1);
    public static ImageSource ToolbarSortAlpha => AtlasCell(AtlasId.UiState, 5, 1);
    public static ImageSource ToolbarSortManual => AtlasCell(AtlasId.UiState, 0, 2);
    public static ImageSource ToolbarTag => AtlasCell(AtlasId.UiState, 1, 2);
    public static ImageSource ToolbarLabel => AtlasCell(AtlasId.UiState, 2, 2);
    public static ImageSource ToolbarIsolate => AtlasCell(AtlasId.UiState, 4, 2);
    public static ImageSource ToolbarDuplicate => AtlasCell(AtlasId.UiState, 5, 2);
    public static ImageSource ToolbarRevealParent => AtlasCell(AtlasId.UiState, 0, 3);
    public static ImageSource ToolbarPin => AtlasCell(AtlasId.UiState, 1, 3);
    public static ImageSource ToolbarEyedropper => ToolEyedropper;
    public static ImageSource ToolbarDocument => ShapeDocument;
    public static ImageSource ToolbarFavorite => ToolbarFavoriteOn;
    public static ImageSource ToolbarImage => AtlasCell(AtlasId.ToolRail, 3, 2);
    public static ImageSource ToolbarStroke => ToolBrush;
    public static ImageSource ToolbarVideo => AtlasCell(AtlasId.UiMedia, 3, 1);
    public static ImageSource ToolbarPlay => AtlasCell(AtlasId.UiMedia, 0, 2);
    public static ImageSource ToolbarPause => AtlasCell(AtlasId.UiMedia, 1, 2);
    public static ImageSource ToolbarRestart => AtlasCell(AtlasId.UiMedia, 2, 2);
    public static ImageSource VideoTransportPlay => ToolbarPlay;
    public static ImageSource VideoTransportPause => ToolbarPause;
    public static ImageSource VideoTransportAutoplay => AtlasCell(AtlasId.UiMedia, 3, 2);
    public static ImageSource VideoTransportLoop => AtlasCell(AtlasId.UiMedia, 4, 2);
    public static ImageSource VideoTransportRestart => ToolbarRestart;
    public static ImageSource VideoTransportMute => AtlasCell(AtlasId.UiMedia, 5, 2);
    public static ImageSource VideoTransportTimestampAdd => AtlasCell(AtlasId.UiMedia, 0, 3);
    public static ImageSource VideoTransportTimestampRemove => AtlasCell(AtlasId.UiMedia, 1, 3);
    public static ImageSource ToolbarRotate => AtlasCell(AtlasId.UiFormat, 4, 3);
    public static ImageSource ToolbarZoomIn => AtlasCell(AtlasId.UiMedia, 0, 1);
    public static ImageSource ToolbarZoomOut => AtlasCell(AtlasId.UiMedia, 1, 1);
    public static ImageSource ToolbarOpenExternal => AtlasCell(AtlasId.UiMedia, 2, 1);
    public static ImageSource ToolbarOrbit => AtlasCell(AtlasId.UiMedia, 5, 1);
    /// <summary>
    /// The window minimize icon is the same UiMedia cell as ToolbarRemove.
    /// </summary>
    public static ImageSource WindowMinimize => ToolbarRemove;
    public static ImageSource WindowMaximize => ToolbarWindowMaximize;
    public static ImageSource WindowRestore => ToolbarWindowRestore;
    public static ImageSource WindowFullscreen => ToolbarFullscreen;
    public static ImageSource WindowClose => ToolbarClose;
    public static ImageSource ShapeRectangle => AtlasCell(AtlasId.UiGeometry, 0, 0);
    public static ImageSource ShapeRoundedRectangle => AtlasCell(AtlasId.UiGeometry, 1, 0);
    public static ImageSource ShapeCapsule => AtlasCell(AtlasId.UiGeometry, 2, 0);
    public static ImageSource ShapeEllipse => AtlasCell(AtlasId.UiGeometry, 3, 0);
    public static ImageSource ShapeTriangle => AtlasCell(AtlasId.UiGeometry, 4, 0);
    public static ImageSource ShapeDiamond => AtlasCell(AtlasId.UiGeometry, 5, 0);
    public static ImageSource ShapePentagon => AtlasCell(AtlasId.UiGeometry, 0, 1);
    public static ImageSource ShapeHexagon => AtlasCell(AtlasId.UiGeometry, 1, 1);
    public static ImageSource ShapeOctagon => AtlasCell(AtlasId.UiGeometry, 2, 1);
    public static ImageSource ShapeStar => AtlasCell(AtlasId.UiGeometry, 3, 1);
    public static ImageSource ShapeParallelogram => AtlasCell(AtlasId.UiGeometry, 4, 1);
    public static ImageSource ShapeDocument => AtlasCell(AtlasId.UiGeometry, 5, 1);
    public static ImageSource ArrowCurved => AtlasCell(AtlasId.ToolRail, 3, 4);
    public static ImageSource ArrowStraight => AtlasCell(AtlasId.ToolRail, 4, 4);
    public static ImageSource ArrowElbow => AtlasCell(AtlasId.ToolRail, 5, 4);
    /// <summary>
    /// The cart, material and vault atlases each hold a single image, so (0, 0) is their only valid
    /// cell. The whole image becomes the icon, with a stroke expansion of 16.
    /// </summary>
    public static ImageSource ToolbarCart => AtlasCell(AtlasId.UiCart, 0, 0);
    public static ImageSource ToolbarMaterialBall => AtlasCell(AtlasId.UiMaterial, 0, 0);
    public static ImageSource ToolbarHelp => AtlasCell(AtlasId.UiState, 3, 3);
    public static ImageSource ToolbarUndo => AtlasCell(AtlasId.UiState, 4, 3);
    public static ImageSource ToolbarRedo => AtlasCell(AtlasId.UiState, 5, 3);
    public static ImageSource ToolbarStop => AtlasCell(AtlasId.UiMedia, 3, 3);
    public static ImageSource ToolbarRecord => AtlasCell(AtlasId.UiMedia, 4, 3);
    public static ImageSource ToolbarVolume => AtlasCell(AtlasId.UiMedia, 5, 3);
    public static ImageSource CheckMark => AtlasCell(AtlasId.UiFormat, 0, 2);
    public static ImageSource ToolbarMore => AtlasCell(AtlasId.UiFormat, 5, 2);
    public static ImageSource ToolbarCrop => AtlasCell(AtlasId.UiFormat, 3, 3);
    public static ImageSource ToolbarSwap => AtlasCell(AtlasId.UiFormat, 5, 3);
    public static ImageSource ToolbarLighting => AtlasCell(AtlasId.UiGeometry, 4, 3);
    public static ImageSource ToolbarBorder => AtlasCell(AtlasId.UiGeometry, 5, 3);

    /// <summary>
    /// Returns the mask for one cell, building it on first use. The unsigned casts make negative
    /// coordinates wrap to large values, so one comparison rejects both negative and too-large
    /// indices. For example, AtlasCell(AtlasId.UiGeometry, 6, 0) throws because that atlas has six
    /// columns, numbered 0 to 5.
    /// </summary>
    private static ImageSource AtlasCell(AtlasId atlas, int column, int row)
    {
        var (columns, rows) = GetAtlasDimensions(atlas);
        if ((uint)column >= columns || (uint)row >= rows)
        {
            throw new ArgumentOutOfRangeException(nameof(column), $"Atlas coordinates must address a {columns} x {rows} cell.");
        }

        // Packs the atlas into bits 8 and up, the row into bits 4 to 7 and the column into bits 0
        // to 3. This stays unique because no atlas has more than 6 columns or 5 rows.
        // ModelWireframe (UiGeometry = 5, column 0, row 3) gives 5 << 8 | 3 << 4 | 0 = 1280 + 48 =
        // 1328.
        var key = ((int)atlas << 8) | (row << 4) | column;
        return CellCache.GetOrAdd(key, _ => new Lazy<ImageSource>(() =>
        {
            var source = LoadAtlas(atlas);
            var bounds = GetCellBounds(atlas, source, column, row, columns, rows);
            // Sets the dilation radius in pixels passed to ExpandRasterStroke: 3 for the geometry
            // atlas, 16 for the single-image atlases and 2 for the rest.
            var strokeExpansion = atlas switch
            {
                AtlasId.UiGeometry => 3,
                AtlasId.UiCart or
                AtlasId.UiMaterial or
                AtlasId.UiVault => 16,
                _ => 2,
            };
            // The media atlas scales surviving alpha by 1.25 and all others by 2.00. A combined
            // alpha of 116 becomes 145 or 232, and under 2.00 any value of 128 or more saturates
            // at 255.
            return CreateMask(source, bounds, strokeExpansion,
                atlas == AtlasId.UiMedia ? 1.25 : 2.00);
        })).Value;
    }

    /// <summary>
    /// Gives the columns and rows of each atlas: the tool rail is 6 x 5, the three single-image
    /// atlases are 1 x 1 and all others are 6 x 4. GetCellBounds relies on the 6 x 4 atlases
    /// matching its seven vertical and five horizontal boundaries.
    /// </summary>
    private static (int Columns, int Rows) GetAtlasDimensions(AtlasId atlas) => atlas switch
    {
        AtlasId.ToolRail => (6, 5),
        AtlasId.UiCart or AtlasId.UiMaterial or AtlasId.UiVault => (1, 1),
        _ => (6, 4),
    };

    /// <summary>
    /// Returns the cell count of each atlas in enum declaration order, computed from
    /// GetAtlasDimensions without loading any image. The counts are 30, then 24 for each of the
    /// five grid atlases, then 1 for each single-image atlas, 153 in total.
    /// </summary>
    internal static IReadOnlyList<int> GetAtlasFamilySizesForDiagnostics()
    {
        var sizes = new List<int>();
        foreach (var atlas in Enum.GetValues<AtlasId>())
        {
            var (columns, rows) = GetAtlasDimensions(atlas);
            sizes.Add(columns * rows);
        }
        return sizes;
    }

    /// <summary>
    /// Maps a cell to a pixel rectangle in the loaded atlas, and single-image atlases return the
    /// whole bitmap. For the tool rail, edges are equal fractions of the already cropped bitmap.
    /// For the other atlases, the reference boundaries are scaled to the real size, with integer
    /// division rounding down. Adjacent cells compute the same shared edge, so cells tile without
    /// gaps or overlap.
    /// </summary>
    private static Int32Rect GetCellBounds(
        AtlasId atlas, BitmapSource source, int column, int row, int columns, int rows)
    {
        if (columns == 1 && rows == 1)
        {
            return new Int32Rect(0, 0, source.PixelWidth, source.PixelHeight);
        }

        // The grid atlases use fixed boundaries on a 1536 x 1024 reference
        // layout; the tool rail is split into equal cells.
        int[] vertical = [0, 300, 530, 770, 1010, 1250, 1536];
        // The last entry of each array equals the reference size. The far edge of the last column
        // or row therefore lands exactly on the bitmap's width or height, which keeps the
        // rectangle inside the source for CopyPixels.
        int[] horizontal = [0, 280, 500, 710, 1024];

        // For a 1536 x 1024 atlas, UiShell column 1, row 0 spans 300 to 530 across and 0 to 280
        // down, a 230 x 280 rectangle. At 768 pixels wide, the same column spans 768 * 300 / 1536
        // = 150 to 265. For a tool rail cropped to 900 pixels high, row 1 runs from 180 to 360.
        var left = atlas == AtlasId.ToolRail
            ? source.PixelWidth * column / columns
            : source.PixelWidth * vertical[column] / 1536;
        var right = atlas == AtlasId.ToolRail
            ? source.PixelWidth * (column + 1) / columns
            : source.PixelWidth * vertical[column + 1] / 1536;
        var top = atlas == AtlasId.ToolRail
            ? source.PixelHeight * row / rows
            : source.PixelHeight * horizontal[row] / 1024;
        var bottom = atlas == AtlasId.ToolRail
            ? source.PixelHeight * (row + 1) / rows
            : source.PixelHeight * horizontal[row + 1] / 1024;
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    /// <summary>
    /// Builds every cell of every atlas, ordered by atlas, then row, then column, and returns the
    /// 153 masks in that order. A cell with no ink makes NormalizeMask throw, so one call confirms
    /// that every grid position holds art. The masks are taken from, and stay in, CellCache.
    /// </summary>
    internal static IReadOnlyList<BitmapSource> GetAtlasCellsForDiagnostics()
    {
        var cells = new List<BitmapSource>();
        foreach (var atlas in Enum.GetValues<AtlasId>())
        {
            var (columns, rows) = GetAtlasDimensions(atlas);
            for (var row = 0; row < rows; row++)
            {
                for (var column = 0; column < columns; column++)
                {
                    if (AtlasCell(atlas, column, row) is not BitmapSource mask)
                    {
                        throw new InvalidOperationException($"{atlas}[{column},{row}] did not resolve to a bitmap mask.");
                    }
                    cells.Add(mask);
                }
            }
        }
        return cells;
    }

    /// <summary>
    /// Decodes one atlas PNG from this assembly's resources, for example toolrail.png for
    /// AtlasId.ToolRail. The result is always Bgra32 and frozen, which CreateMask's
    /// four-bytes-per-pixel layout and cross-thread reads depend on.
    /// </summary>
    private static BitmapSource LoadAtlas(AtlasId atlas) => AtlasCache.GetOrAdd(atlas, id => new Lazy<BitmapSource>(() =>
    {
        var assetName = id.ToString().ToLowerInvariant();
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        // OnLoad reads all pixels during EndInit, so the bitmap does not hold on to the resource
        // stream and can be frozen straight away.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
        // The pack URI names this assembly explicitly, so it resolves to the resources embedded
        // here rather than those of the entry application.
        var assemblyName = typeof(Icons).Assembly.GetName().Name
            ?? throw new InvalidOperationException("The icon atlas owner assembly has no name.");
        bitmap.UriSource = new Uri(
            $"pack://application:,,,/{assemblyName};component/Assets/Icons/Interface/{assetName}.png",
            UriKind.Absolute);
        bitmap.EndInit();
        bitmap.Freeze();

        // PreservePixelFormat keeps the file's own format, so any other format is converted here.
        // Without this, the byte offsets used in CreateMask would read the wrong channels.
        BitmapSource image = bitmap.Format == PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);

        if (id == AtlasId.ToolRail)
        {
            // Trim an equal margin from the top and bottom of the tool rail.
            var separatorHeight = image.PixelHeight / 20;
            image = new CroppedBitmap(image, new Int32Rect(
                0,
                separatorHeight,
                image.PixelWidth,
                image.PixelHeight - separatorHeight * 2));
        }

        // The converted and cropped wrappers are new and unfrozen. Freezing them lets other
        // threads read the atlas, as happens when the shading icons are prepared on a worker
        // thread.
        if (image.CanFreeze && !image.IsFrozen)
        {
            image.Freeze();
        }
        return image;
    })).Value;

    // Compute the white-ink alpha directly from the neutral atlas art:
    //   mask = 1 - (0.30R + 0.59G + 0.11B)
    // and set RGB to white so WPF can tint it.
    private static BitmapSource CreateMask(BitmapSource atlas, Int32Rect bounds, int strokeExpansionRadius, double alphaScale)
    {
        // Copies the cell as rows of width * 4 bytes, so the bytes at i, i + 1, i + 2 and i + 3
        // are blue, green, red and alpha.
        var width = bounds.Width;
        var height = bounds.Height;
        var stride = width * 4;
        var pixels = new byte[stride * height];
        atlas.CopyPixels(bounds, pixels, stride, 0);

        for (var i = 0; i < pixels.Length; i += 4)
        {
            var sourceAlpha = pixels[i + 3];
            // This is the integer form of the weights above: 77, 150 and 29 are those weights
            // times 256 and sum to 256. The shift therefore divides by 256, and the added 128
            // rounds to nearest. A grey of 128 in every channel gives (256 * 128 + 128) >> 8 =
            // 128.
            var luminance = (77 * pixels[i + 2] + 150 * pixels[i + 1] + 29 * pixels[i] + 128) >> 8;
            var inverted = 255 - luminance;
            // Inverted values up to the floor become 0, and the rest are stretched over 0 to 255.
            // Pure black gives (255 - 20) * 255 / 235 = 255. Grey 128 gives inverted 127 and then
            // 107 * 255 / 235 = 116. A pale 240 gives inverted 15, which falls under the floor, so
            // 0.
            var inkAlpha = inverted <= WhiteNoiseFloor
                ? 0
                : (inverted - WhiteNoiseFloor) * 255 / (255 - WhiteNoiseFloor);
            // Multiplies by the source alpha with rounding, so a transparent pixel yields no ink
            // whatever its colour. Opaque grey keeps (255 * 116 + 127) / 255 = 116.
            var combinedAlpha = (byte)((sourceAlpha * inkAlpha + 127) / 255);
            // Clearing values before scaling means the smallest visible alpha is 48 under the 2.00
            // scale and 30 under 1.25.
            if (combinedAlpha < MinimumInkAlpha)
            {
                combinedAlpha = 0;
            }
            else
            {
                combinedAlpha = (byte)Math.Min(255, Math.Round(combinedAlpha * alphaScale));
            }
            // Every pixel is set to white, so the shape lives only in alpha, and pixels that
            // dilation later raises are already white.
            pixels[i] = 255;
            pixels[i + 1] = 255;
            pixels[i + 2] = 255;
            pixels[i + 3] = combinedAlpha;
        }

        // Dilation runs before normalization, so the thickened strokes count toward the ink bounds
        // and the padding is measured around them.
        ExpandRasterStroke(pixels, width, height, strokeExpansionRadius);
        return NormalizeMask(pixels, width, height, atlas.DpiX, atlas.DpiY);
    }

    // Dilate the alpha channel within a circular radius so thin strokes
    // thicken evenly in every direction.
    private static void ExpandRasterStroke(byte[] pixels, int width, int height, int radius)
    {
        // A radius of zero or less leaves the mask unchanged.
        if (radius <= 0) return;

        // Reads from a separate copy of the original alpha, so pixels raised during this pass do
        // not spread again. The result is one radius of growth rather than a cascade.
        var alpha = new byte[width * height];
        for (var i = 0; i < alpha.Length; i++) alpha[i] = pixels[i * 4 + 3];
        var expanded = (byte[])alpha.Clone();
        // An offset is kept when dx * dx + dy * dy <= radius squared. At radius 2 that is 13
        // offsets: 5 on the centre row, 3 on each row one away and 1 on each row two away. The
        // cost is ink pixels times (2r + 1) squared, which is 1089 checks per ink pixel at radius
        // 16.
        var radiusSquared = radius * radius;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var value = alpha[y * width + x];
                // Zero-alpha pixels contribute nothing, so only ink spreads.
                if (value == 0) continue;
                for (var dy = -radius; dy <= radius; dy++)
                {
                    var ny = y + dy;
                    // Neighbours outside the cell are dropped, so strokes touching an edge grow
                    // only inward.
                    if (ny < 0 || ny >= height) continue;
                    for (var dx = -radius; dx <= radius; dx++)
                    {
                        if (dx * dx + dy * dy > radiusSquared) continue;
                        var nx = x + dx;
                        if (nx < 0 || nx >= width) continue;
                        var destination = ny * width + nx;
                        // Taking the maximum keeps the strongest nearby ink, so overlapping
                        // spreads never add up past 255.
                        expanded[destination] = Math.Max(expanded[destination], value);
                    }
                }
            }
        }
        // Only the alpha bytes are written back, leaving the white RGB untouched.
        for (var i = 0; i < expanded.Length; i++) pixels[i * 4 + 3] = expanded[i];
    }

    /// <summary>
    /// Crops the mask to the bounding box of its non-zero alpha and centres that box in a
    /// transparent square. The square's side is the longer box side divided by NormalizedInkExtent,
    /// rounded up. A 100 x 60 box gives ceil(100 / 0.74) = 136, with offsets (136 - 100) / 2 = 18
    /// and (136 - 60) / 2 = 38. The ink's proportion of the square is thus the same for every icon,
    /// while the square's pixel size follows the ink.
    /// </summary>
    private static BitmapSource NormalizeMask(
        byte[] pixels, int width, int height, double dpiX, double dpiY)
    {
        // The box starts inverted, with left and top past the far edge and right and bottom at -1.
        // An all-transparent mask leaves right < left, which the check below turns into an
        // exception.
        var left = width;
        var top = height;
        var right = -1;
        var bottom = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var alpha = (y * width + x) * 4 + 3;
                if (pixels[alpha] == 0) continue;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
            }
        }

        if (right < left || bottom < top)
        {
            throw new InvalidOperationException("An interface icon atlas cell contains no visible line art.");
        }

        // The bounds are inclusive, hence the + 1.
        var sourceWidth = right - left + 1;
        var sourceHeight = bottom - top + 1;
        var squareSize = Math.Max(1, (int)Math.Ceiling(
            Math.Max(sourceWidth, sourceHeight) / NormalizedInkExtent));
        var squareStride = squareSize * 4;
        var square = new byte[squareStride * squareSize];
        // Integer halving puts any odd leftover pixel on the right or bottom side.
        var offsetX = (squareSize - sourceWidth) / 2;
        var offsetY = (squareSize - sourceHeight) / 2;
        for (var row = 0; row < sourceHeight; row++)
        {
            var sourceIndex = ((top + row) * width + left) * 4;
            var destinationIndex = ((offsetY + row) * squareSize + offsetX) * 4;
            // Copies one whole row of the box at a time. The rest of the square stays zero, which
            // is fully transparent.
            Buffer.BlockCopy(pixels, sourceIndex, square, destinationIndex, sourceWidth * 4);
        }

        // Keeps the atlas DPI, so the icon's size in device-independent units follows the atlas.
        // Freezing lets the cached image be shared across threads.
        var normalized = BitmapSource.Create(
            squareSize, squareSize, dpiX, dpiY, PixelFormats.Bgra32,
            null, square, squareStride);
        normalized.Freeze();
        return normalized;
    }
}
