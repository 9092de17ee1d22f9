/*
 * Keeps one template item per placeable board kind, plus one arrow template, so that new items
 * take on the look stored in the template. Each template is a detached view model that is created
 * on first read or rebuilt by Prepare. ApplyTo copies a kind's template properties onto a real
 * target item and centres it on a world point. Templates persist between calls, so changes made to
 * a template object returned by its property carry into every later ApplyTo until Prepare replaces
 * it. ApplyArrowStyleTo does the same for links, and the owner is consulted only when a group
 * template is built, to supply its tint.
 */
using System.Windows;
using InRef.ViewModels;

namespace InRef.Systems.Boards.Application;

public sealed class BoardPlacementDrafts
{
    /// <summary>
    /// Used only to pick the tint for newly built group templates.
    /// </summary>
    private readonly MainViewModel _owner;
    /// <summary>
    /// Cached templates; each is null until first read or Prepare, then reused.
    /// </summary>
    private ImageItemViewModel? _codeBlock;
    private ImageItemViewModel? _note;
    private ImageItemViewModel? _table;
    private ImageItemViewModel? _shape;
    private ImageItemViewModel? _group;
    private BoardLinkViewModel? _arrow;

    internal BoardPlacementDrafts(MainViewModel owner)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
    }

    public ImageItemViewModel CodeBlock => _codeBlock ??= CreateCodeBlockDraft();

    public ImageItemViewModel Note => _note ??= CreateNoteDraft();

    public ImageItemViewModel Table => _table ??= CreateTableDraft();

    /// <summary>
    /// Built on first read from a request that carries only the Shape kind.
    /// </summary>
    public ImageItemViewModel Shape =>
        _shape ??= CreateShapeDraft(new BoardItemPlacementRequest(BoardItemPlacementKind.Shape));

    public ImageItemViewModel Group => _group ??= CreateGroupDraft();

    public BoardLinkViewModel Arrow => _arrow ??= CreateArrowDraft();

    /// <summary>
    /// Kinds without an item template yield null rather than throwing; reading a listed kind
    /// creates its template if needed.
    /// </summary>
    public ImageItemViewModel? GetItem(BoardItemPlacementKind kind) => kind switch
    {
        BoardItemPlacementKind.CodeBlock => CodeBlock,
        BoardItemPlacementKind.Note => Note,
        BoardItemPlacementKind.Table => Table,
        BoardItemPlacementKind.Shape => Shape,
        BoardItemPlacementKind.Group => Group,
        _ => null
    };

    public ImageItemViewModel? GetItem(BoardItemPlacementRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        return GetItem(request.Kind);
    }

    /// <summary>
    /// Replaces the kind's template with fresh defaults and drops earlier edits; only the shape
    /// template takes values from the request. Unlisted kinds are ignored, and the arrow template
    /// is never rebuilt here.
    /// </summary>
    internal void Prepare(BoardItemPlacementRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);

        switch (request.Kind)
        {
            case BoardItemPlacementKind.CodeBlock:
                _codeBlock = CreateCodeBlockDraft();
                break;
            case BoardItemPlacementKind.Note:
                _note = CreateNoteDraft();
                break;
            case BoardItemPlacementKind.Table:
                _table = CreateTableDraft();
                break;
            case BoardItemPlacementKind.Shape:
                _shape = CreateShapeDraft(request);
                break;
            case BoardItemPlacementKind.Group:
                _group = CreateGroupDraft();
                break;
        }
    }

    /// <summary>
    /// Reading the template property here creates the template if none exists yet; an unlisted kind
    /// leaves the target unchanged.
    /// </summary>
    internal void ApplyTo(BoardItemPlacementKind kind, ImageItemViewModel target, Point centerWorld)
    {
        ArgumentNullException.ThrowIfNull(target);

        switch (kind)
        {
            case BoardItemPlacementKind.CodeBlock:
                ApplyCodeBlock(CodeBlock, target, centerWorld);
                break;
            case BoardItemPlacementKind.Note:
                ApplyNote(Note, target, centerWorld);
                break;
            case BoardItemPlacementKind.Table:
                ApplyTable(Table, target, centerWorld);
                break;
            case BoardItemPlacementKind.Shape:
                ApplyShape(Shape, target, centerWorld);
                break;
            case BoardItemPlacementKind.Group:
                ApplyGroup(Group, target, centerWorld);
                break;
        }
    }

    /// <summary>
    /// Copies the arrow template's line appearance only, not its endpoints.
    /// </summary>
    public void ApplyArrowStyleTo(BoardLinkViewModel target)
    {
        ArgumentNullException.ThrowIfNull(target);
        var draft = Arrow;
        target.Style = draft.Style;
        target.LinePattern = draft.LinePattern;
        target.StrokeWidthPx = draft.StrokeWidthPx;
        target.ColorArgb = draft.ColorArgb;
        target.TipStyle = draft.TipStyle;
    }

    /// <summary>
    /// Note template: 320×220, with auto-fit text centred both horizontally and vertically.
    /// </summary>
    private static ImageItemViewModel CreateNoteDraft()
    {
        var item = CreateDetachedItem(ImageItemViewModel.BoardObjectKind.Note, 320, 220);
        item.Name = string.Empty;
        item.NoteText = "Note";
        item.TintArgb = 0xFFFFF59D;
        item.TextContent = string.Empty;
        item.TextSize = 64;
        item.TextAlignment = System.Windows.TextAlignment.Center;
        item.NoteVerticalAlignment = VerticalAlignment.Center;
        item.NoteAutoFitText = true;
        return item;
    }

    /// <summary>
    /// The code block template is a Text-kind item flagged IsCodeBlock, with automatic text sizing
    /// and the text box turned off.
    /// </summary>
    private static ImageItemViewModel CreateCodeBlockDraft()
    {
        var item = CreateDetachedItem(ImageItemViewModel.BoardObjectKind.Text, 420, 180);
        item.Name = "Plain text code";
        item.TextSize = 15;
        item.TextAlignment = System.Windows.TextAlignment.Left;
        item.TextAutoSize = false;
        item.TextBoxEnabled = false;
        item.TextFontFamilyName = "Segoe UI";
        item.TextColorArgb = 0xFFD4D4D4;
        item.TextContent = string.Empty;
        item.CodeLanguage = "plaintext";
        item.IsCodeBlock = true;
        return item;
    }

    private static ImageItemViewModel CreateTableDraft()
    {
        var item = CreateDetachedItem(ImageItemViewModel.BoardObjectKind.Table, 450, 114);
        // Nine cells in row order: a header row of three labels followed by two empty rows.
        item.SetTableData(rowCount: 3, columnCount: 3, cells: new[]
        {
            "Name", "Status", "Owner",
            string.Empty, string.Empty, string.Empty,
            string.Empty, string.Empty, string.Empty
        }, hasHeaderRow: true);
        return item;
    }

    private static ImageItemViewModel CreateShapeDraft(BoardItemPlacementRequest request)
    {
        // Custom geometry is kept only for the Custom preset and cleared for every other preset; a
        // missing name or text becomes an empty string.
        var item = CreateDetachedItem(ImageItemViewModel.BoardObjectKind.Shape, 220, 140);
        item.ShapePreset = request.ShapePreset;
        item.ShapeFillArgb = 0xCC3B82F6;
        item.ShapeBorderArgb = 0xFFB7D4FF;
        item.ShapeBorderWidthPx = 2.0;
        item.ShapeGeometryData = request.ShapePreset == ImageItemViewModel.ShapePresetKind.Custom
            ? request.ShapeGeometryData
            : null;
        item.Name = request.ShapeName ?? string.Empty;
        item.TextContent = request.ShapeText ?? string.Empty;
        item.TextSize = 22;
        item.TextAlignment = System.Windows.TextAlignment.Center;
        return item;
    }

    /// <summary>
    /// This is an instance method because the tint comes from the owner, and each rebuild asks the
    /// owner again.
    /// </summary>
    private ImageItemViewModel CreateGroupDraft()
    {
        var item = CreateDetachedItem(ImageItemViewModel.BoardObjectKind.Group, 520, 320);
        item.Name = "Group";
        item.TintArgb = _owner.GetNextGroupPlacementTintArgb();
        item.GroupTitleVisible = false;
        return item;
    }

    private static BoardLinkViewModel CreateArrowDraft()
    {
        return new BoardLinkViewModel
        {
            Style = BoardLinkViewModel.ArrowStyle.Curved,
            LinePattern = BoardLinkViewModel.ArrowLinePattern.Solid,
            StrokeWidthPx = 3.0,
            ColorArgb = ResolveDefaultArrowColorArgb(),
            TipStyle = BoardLinkViewModel.ArrowTipStyle.Arrow
        };
    }

    /// <summary>
    /// Builds a bare item of the given kind and pixel size, with a zero file stamp; callers apply
    /// all kind-specific settings.
    /// </summary>
    private static ImageItemViewModel CreateDetachedItem(
        ImageItemViewModel.BoardObjectKind kind,
        int width,
        int height)
    {
        return new ImageItemViewModel(
            string.Empty,
            new Models.FileStamp(0, 0),
            width,
            height)
        {
            Kind = kind
        };
    }

    /// <summary>
    /// Scale compounds rather than replaces: a target at 0.5 with a template at 2 ends at 1.0, held
    /// within 0.01..100.
    /// </summary>
    private static void ApplyNote(ImageItemViewModel source, ImageItemViewModel target, Point centerWorld)
    {
        var previousScale = target.Scale;
        CopyCommonTransform(source, target, copyScale: false);
        target.Scale = Math.Clamp(previousScale * source.Scale, 0.01, 100.0);
        CopyTextStyle(source, target);
        // The target's NoteText receives the template's NoteTitleText.
        target.NoteText = source.NoteTitleText;
        target.TextContent = source.TextContent;
        target.TintArgb = source.TintArgb;
        target.SetTintGradient(source.TintGradientArgb);
        target.NoteAutoFitText = source.NoteAutoFitText;
        target.NoteVerticalAlignment = source.NoteVerticalAlignment;
        // CenterOn runs last in every Apply method because it reads the target's final pixel size
        // and scale.
        CenterOn(target, centerWorld);
    }

    /// <summary>
    /// Code blocks take only transform and text style, so the target keeps its own scale, text
    /// content and code language.
    /// </summary>
    private static void ApplyCodeBlock(ImageItemViewModel source, ImageItemViewModel target, Point centerWorld)
    {
        CopyCommonTransform(source, target, copyScale: false);
        CopyTextStyle(source, target);
        CenterOn(target, centerWorld);
    }

    private static void ApplyTable(ImageItemViewModel source, ImageItemViewModel target, Point centerWorld)
    {
        CopyCommonTransform(source, target, copyScale: false);
        CopyTextStyle(source, target);
        target.SetTableData(
            source.TableRowCount,
            source.TableColumnCount,
            source.TableCells,
            source.TableHasHeaderRow,
            source.TableCellFillStyles,
            source.TableCellTextStyles);
        // The pixel size is copied after the table data so that the target matches the template's
        // footprint before centring.
        target.SetVirtualPixelSize(source.PixelWidth, source.PixelHeight);
        CenterOn(target, centerWorld);
    }

    private static void ApplyShape(ImageItemViewModel source, ImageItemViewModel target, Point centerWorld)
    {
        var previousScale = target.Scale;
        CopyCommonTransform(source, target, copyScale: false);
        target.Scale = Math.Clamp(previousScale * source.Scale, 0.01, 100.0);
        CopyTextStyle(source, target);
        target.ShapePreset = source.ShapePreset;
        // As in CreateShapeDraft, geometry is carried over only with the Custom preset.
        target.ShapeGeometryData = source.ShapePreset == ImageItemViewModel.ShapePresetKind.Custom
            ? source.ShapeGeometryData
            : null;
        target.ShapeFillArgb = source.ShapeFillArgb;
        target.ShapeBorderArgb = source.ShapeBorderArgb;
        target.ShapeBorderWidthPx = source.ShapeBorderWidthPx;
        // A blank or whitespace template name leaves the target's existing name in place.
        if (!string.IsNullOrWhiteSpace(source.Name))
            target.Name = source.Name;
        target.TextContent = source.TextContent;
        CenterOn(target, centerWorld);
    }

    private static void ApplyGroup(ImageItemViewModel source, ImageItemViewModel target, Point centerWorld)
    {
        // Groups take the template's scale outright instead of multiplying it.
        CopyCommonTransform(source, target, copyScale: true);
        target.TintArgb = source.TintArgb;
        target.SetGroupFillGradient(source.GroupFillGradientArgb);
        target.GroupShape = source.GroupShape;
        // Polygon points are copied only for polygon groups; for other shapes the target keeps
        // whatever points it had.
        if (source.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon)
            target.SetGroupPolygonPoints(source.GroupPolygonPoints);
        target.GroupTitleVisible = source.GroupTitleVisible;
        target.GroupAutoArrange = source.GroupAutoArrange;
        target.GroupArrangementPattern = source.GroupArrangementPattern;
        target.GroupArrangementSpacing = source.GroupArrangementSpacing;
        // Written field by field into the target's existing settings object rather than replacing
        // that object.
        CopySegmentation(source.GroupSegmentation, target.GroupSegmentation);
        CenterOn(target, centerWorld);
    }

    /// <summary>
    /// Scale is copied only when asked; Note and Shape compound it themselves, while code blocks
    /// and tables keep the target's own scale.
    /// </summary>
    private static void CopyCommonTransform(ImageItemViewModel source, ImageItemViewModel target, bool copyScale)
    {
        if (copyScale)
            target.Scale = source.Scale;
        target.Rotation = source.Rotation;
        target.FlipHorizontal = source.FlipHorizontal;
        target.FlipVertical = source.FlipVertical;
        target.Opacity = source.Opacity;
    }

    private static void CopyTextStyle(ImageItemViewModel source, ImageItemViewModel target)
    {
        target.TextSize = source.TextSize;
        target.TextAlignment = source.TextAlignment;
        target.TextFontFamilyName = source.TextFontFamilyName;
        target.TextFontSourcePath = source.TextFontSourcePath;
        target.TextFontAssetId = source.TextFontAssetId;
        target.TextColorArgb = source.TextColorArgb;
        target.TextBold = source.TextBold;
        target.TextItalic = source.TextItalic;
        target.TextUnderline = source.TextUnderline;
        target.TextStrikethrough = source.TextStrikethrough;
    }

    private static void CopySegmentation(GroupSegmentationSettings source, GroupSegmentationSettings target)
    {
        target.Enabled = source.Enabled;
        target.Mode = source.Mode;
        target.RectDivX1 = source.RectDivX1;
        target.RectDivY1 = source.RectDivY1;
        target.RectDivX2 = source.RectDivX2;
        target.RectDivY2 = source.RectDivY2;
        target.Rings1 = source.Rings1;
        target.Rings2 = source.Rings2;
        target.Sectors1 = source.Sectors1;
        target.Sectors2 = source.Sectors2;
        target.LineArgb = source.LineArgb;
        target.LineWidthPx = source.LineWidthPx;
        target.DashStyle = source.DashStyle;
    }

    /// <summary>
    /// Positions the item so the centre of its scaled box lands on centerWorld: width 320 at scale
    /// 1.5 spans 480, so a centre X of 1000 gives X = 760.
    /// </summary>
    private static void CenterOn(ImageItemViewModel target, Point centerWorld)
    {
        target.X = centerWorld.X - (target.PixelWidth * target.Scale * 0.5);
        target.Y = centerWorld.Y - (target.PixelHeight * target.Scale * 0.5);
    }

    /// <summary>
    /// Takes only the RGB of the "Brush.Text" resource when it is a solid brush and drops that
    /// brush's alpha; without an application or a matching brush, the fallback RGB is used.
    /// </summary>
    private static uint ResolveDefaultArrowColorArgb()
    {
        uint argb = 0x00E6E6E6u;
        try
        {
            if (System.Windows.Application.Current?.Resources["Brush.Text"] is System.Windows.Media.SolidColorBrush brush)
            {
                var color = brush.Color;
                argb = ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
            }
        }
        catch
        {
            // Keep the default colour when the resource is unavailable.
        }
        // The OR sets the alpha to 0xFF whichever RGB was chosen.
        return 0xFF000000u | argb;
    }
}
