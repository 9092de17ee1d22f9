/*
 * Creates board objects (shapes, icons, toggle-style interactive items, groups and outliner
 * folders) and adds them to the shared Board. Each one reports itself through StatusText.
 * Placement is two-phase: a Begin method cancels any pending 3D-model preparation and hands a
 * BoardItemPlacementRequest to a lazily built controller. The pending request and its draft are
 * then exposed for binding, and CommitBoardItemPlacement later turns them into an item at a world
 * point. Other methods add items at once, sized by a viewport-aware scale and centred on a world
 * point, the visible area or the selection. The file also compacts the current project package
 * with a post-write audit and applies a clamped memory cache budget.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.Systems.Boards.Application;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Adds a shape immediately, with no placement session, and makes it the selection.
    /// </summary>
    public ImageItemViewModel AddShapeAtWorld(System.Windows.Point centerWorld, ImageItemViewModel.ShapePresetKind preset = ImageItemViewModel.ShapePresetKind.Rectangle, string geometryData = null, string name = null)
    {
        var item = CreateShapeAtWorld(centerWorld, preset, geometryData, name);
        Board.AddAndSelect(item);
        StatusText = "Shape added";
        return item;
    }

    /// <summary>
    /// Commit path for a shape placement request. Draft settings are applied first so that explicit
    /// drag bounds, when given, override the draft's position and size.
    /// </summary>
    internal ImageItemViewModel AddPreparedShapePlacement(
        BoardItemPlacementRequest request,
        Point centerWorld,
        Rect? worldBounds)
    {
        ArgumentNullException.ThrowIfNull(request);
        var item = CreateShapeAtWorld(
            centerWorld,
            request.ShapePreset,
            request.ShapeGeometryData,
            request.ShapeName);
        PlacementDrafts.ApplyTo(BoardItemPlacementKind.Shape, item, centerWorld);
        if (worldBounds is { } bounds)
        {
            ApplyShapePlacementBounds(item, bounds);
        }

        Board.AddAndSelect(item);
        StatusText = "Shape added";
        return item;
    }

    /// <summary>
    /// Builds a detached shape item centred on the point. The on-screen footprint is the base size
    /// times the viewport scale. For example, at scale 1.5 the 140-unit height covers 210 world
    /// units, so Y sits 105 above the centre.
    /// </summary>
    private ImageItemViewModel CreateShapeAtWorld(
        Point centerWorld,
        ImageItemViewModel.ShapePresetKind preset,
        string geometryData,
        string name)
    {
        // Returns a scale between 0.5 and 2.0, with 1.0 as the base value, derived from the
        // current viewport.
        var placementScale = GetViewportAwarePlacementScale(1.0, 0.5, 2.0);
        return new ImageItemViewModel("", default, (int)LinkedFolderTileWorldSize, 140, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Shape,
            X = centerWorld.X - LinkedFolderTileWorldSize * placementScale * 0.5,
            Y = centerWorld.Y - 140.0 * placementScale * 0.5,
            Z = Board.NextZ(),
            Scale = placementScale,
            ShapePreset = preset,
            ShapeFillArgb = 0xCC3B82F6,
            ShapeBorderArgb = 0xFFB7D4FF,
            ShapeBorderWidthPx = 2,
            ShapeGeometryData = geometryData,
            Name = name ?? string.Empty,
            TextContent = "",
            TextSize = 22,
            TextAlignment = TextAlignment.Center
        };
    }

    /// <summary>
    /// Fits a shape into a world rectangle by keeping the item's scale and solving for the unscaled
    /// pixel size. Non-shapes, and empty, non-finite or non-positive bounds, are ignored and leave
    /// the item untouched.
    /// </summary>
    internal void ApplyShapePlacementBounds(ImageItemViewModel item, Rect worldBounds)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Shape ||
            worldBounds.IsEmpty ||
            !double.IsFinite(worldBounds.X) ||
            !double.IsFinite(worldBounds.Y) ||
            !double.IsFinite(worldBounds.Width) ||
            !double.IsFinite(worldBounds.Height) ||
            worldBounds.Width <= 0 ||
            worldBounds.Height <= 0)
        {
            return;
        }

        // A non-finite scale falls back to 1.0, and every scale is clamped to 0.01..100 so the
        // division below stays bounded.
        var placementScale = Math.Clamp(double.IsFinite(item.Scale) ? item.Scale : 1.0, 0.01, 100.0);
        item.Scale = placementScale;
        // For example, bounds of 300×150 at scale 1.5 give a virtual size of 200×100, which
        // renders back at 300×150. Each side is at least 1 pixel after rounding.
        item.SetVirtualPixelSize(
            Math.Max(1, (int)Math.Round(worldBounds.Width / placementScale)),
            Math.Max(1, (int)Math.Round(worldBounds.Height / placementScale)));
        item.X = worldBounds.X;
        item.Y = worldBounds.Y;
    }
    public ImageItemViewModel AddIconAtWorld(System.Windows.Point centerWorld)
    {
        // Falls back to the first catalog icon when the star entry is not found.
        var star = EmojiCatalog.FindById("placeholder.essentials.star")
                   ?? EmojiCatalog.AllIcons.First();
        return AddIconAtWorld(centerWorld, star.Glyph, star.Id, star.Name);
    }

    /// <summary>
    /// Places a 72-unit icon centred on the point. When valid bounds are given, the icon is instead
    /// centred in them and scaled to fit their shorter side.
    /// </summary>
    internal ImageItemViewModel AddIconAtWorld(
        Point centerWorld,
        string glyph,
        string catalogId,
        string name,
        Rect? worldBounds = null)
    {
        var placementScale = GetViewportAwarePlacementScale(1.0, 0.5, 2.0);
        if (worldBounds is { } explicitBounds &&
            !explicitBounds.IsEmpty &&
            explicitBounds.Width > 0 &&
            explicitBounds.Height > 0 &&
            double.IsFinite(explicitBounds.X) &&
            double.IsFinite(explicitBounds.Y) &&
            double.IsFinite(explicitBounds.Width) &&
            double.IsFinite(explicitBounds.Height))
        {
            // For example, 144×100 bounds give 100/72 ≈ 1.39, so the icon is about 100 units
            // square inside the wider rectangle.
            placementScale = Math.Clamp(
                Math.Min(explicitBounds.Width, explicitBounds.Height) / 72.0,
                0.01,
                100.0);
            centerWorld = new Point(
                explicitBounds.X + explicitBounds.Width * 0.5,
                explicitBounds.Y + explicitBounds.Height * 0.5);
        }
        // Subtracting 36×scale, half of the 72-unit icon, turns the centre point into the top-left
        // corner.
        return CreateIconAtPosition(
            centerWorld.X - 36.0 * placementScale,
            centerWorld.Y - 36.0 * placementScale,
            glyph ?? "⭐",
            catalogId,
            name ?? "Icon",
            parent: null,
            placementScale: placementScale);
    }

    /// <summary>
    /// Gauges take their own placement path. Every other style first cancels pending model
    /// preparation and then starts an Interactive request that carries only the normalized style.
    /// </summary>
    public bool BeginInteractivePlacement(
        ImageItemViewModel.InteractiveStyleKind style)
    {
        if (style == ImageItemViewModel.InteractiveStyleKind.Gauge)
        {
            return BeginGaugePlacement(ImageItemViewModel.GaugeStyleKind.Scale);
        }

        CancelPendingModelPlacementPreparation();
        style = ImageItemViewModel.NormalizeInteractiveStyle(style);
        return BoardItemPlacementController.Begin(new BoardItemPlacementRequest(
            BoardItemPlacementKind.Interactive,
            default,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            InteractiveStyle: style));
    }

    /// <summary>
    /// Immediate creation of an interactive item, sized from its style's defaults and centred on
    /// the point. A Gauge request is redirected to AddGaugeAtWorld.
    /// </summary>
    internal ImageItemViewModel AddInteractiveAtWorld(
        Point centerWorld,
        ImageItemViewModel.InteractiveStyleKind style)
    {
        if (style == ImageItemViewModel.InteractiveStyleKind.Gauge)
        {
            return AddGaugeAtWorld(centerWorld, ImageItemViewModel.GaugeStyleKind.Scale);
        }

        style = ImageItemViewModel.NormalizeInteractiveStyle(style);
        var (width, height) = ImageItemViewModel.GetInteractiveDefaultSize(style);
        var placementScale = GetViewportAwarePlacementScale(1.0, 0.5, 2.0);
        var item = new ImageItemViewModel(string.Empty, default, width, height, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Interactive,
            InteractiveStyle = style,
            InteractiveIsOn = false,
            Name = ImageItemViewModel.GetInteractiveStyleDisplayName(style),
            X = centerWorld.X - width * placementScale * 0.5,
            Y = centerWorld.Y - height * placementScale * 0.5,
            Z = Board.NextZ(),
            Scale = placementScale
        };

        Board.AddAndSelect(item);
        // Switches the side panel to the selection's details so the new control can be configured
        // straight away.
        PreferSelectionDetails();
        StatusText = style == ImageItemViewModel.InteractiveStyleKind.Gauge
            ? "Gauge added — drag the marker to rate; drag the edge to move"
            : item.DisplayName + " added — click to toggle";
        return item;
    }

    /// <summary>
    /// Returns false without changing anything for null, for non-interactive items, for gauge-style
    /// items and for items whose canvas hierarchy is locked.
    /// </summary>
    public bool ToggleInteractiveState(ImageItemViewModel item)
    {
        if (item?.Kind != ImageItemViewModel.BoardObjectKind.Interactive
            || item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Gauge
            || Board.IsCanvasHierarchyEffectivelyLocked(item))
        {
            return false;
        }

        item.InteractiveIsOn = !item.InteractiveIsOn;
        StatusText = item.DisplayName + ": " + (item.InteractiveIsOn ? "on" : "off");
        return true;
    }

    /// <summary>
    /// Copies the interactive fields of a loaded DTO onto an item and converts gauge-style
    /// interactive items into gauge objects.
    /// </summary>
    private static void ApplyInteractiveDtoToItem(BoardDocument.BoardItemDto dto, ImageItemViewModel item)
    {
        // Because && binds tighter than ||, this branch is taken either when the item is already a
        // gauge, or when the DTO's style is Gauge and the item is still Interactive.
        if (item.IsGauge
            || dto.InteractiveStyle == (int)ImageItemViewModel.InteractiveStyleKind.Gauge
            && item.Kind == ImageItemViewModel.BoardObjectKind.Interactive)
        {
            item.Kind = ImageItemViewModel.BoardObjectKind.Gauge;
            item.GaugeStyle = (ImageItemViewModel.GaugeStyleKind)(dto.GaugeStyle ?? 0);
            item.ImportGaugeVoteFields(dto.GaugeVoteFields);
            // A DTO of kind 16 carries its rating in InteractiveGaugeValue, which is moved into a
            // single vote, defaulting to 0.5 when the value is absent.
            if (dto.Kind == 16)
            {
                item.SetGaugeVote("legacy", "Previous rating", dto.InteractiveGaugeValue ?? 0.5);
            }
            return;
        }

        // Items that are neither gauges nor interactive keep their state untouched.
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Interactive)
        {
            return;
        }

        // A missing style becomes style 0 before normalization, a missing on-state becomes off,
        // and a missing gauge value becomes 0.5.
        item.InteractiveStyle = ImageItemViewModel.NormalizeInteractiveStyle(
            (ImageItemViewModel.InteractiveStyleKind)(dto.InteractiveStyle ?? 0));
        item.InteractiveIsOn = dto.InteractiveIsOn ?? false;
        item.InteractiveGaugeValue = dto.InteractiveGaugeValue ?? 0.5;
    }

    /// <summary>
    /// Created on first access and bound to this view model, it supplies draft items for pending
    /// requests.
    /// </summary>
    public BoardPlacementDrafts PlacementDrafts =>
        _placementDrafts ??= new BoardPlacementDrafts(this);

    /// <summary>
    /// Built on first use. Its change callback refreshes every binding that depends on the pending
    /// request, along with tool selection and the status bar, so the UI follows Begin, Cancel and
    /// Commit.
    /// </summary>
    private BoardItemPlacementController BoardItemPlacementController =>
        _boardItemPlacementController ??= new BoardItemPlacementController(
            this,
            () =>
            {
                Raise(nameof(PendingBoardItemPlacement));
                Raise(nameof(PendingBoardItemPlacementDraft));
                Raise(nameof(HasPendingBoardItemPlacement));
                Raise(nameof(IsCodeBlockPlacementActive));
                Raise(nameof(IsNotePlacementActive));
                Raise(nameof(IsFeedbackNotePlacementActive));
                RaiseToolSelectionBindings();
                RefreshStatusBarState();
            });

    public BoardItemPlacementRequest PendingBoardItemPlacement =>
        BoardItemPlacementController.Pending;

    /// <summary>
    /// Null when no placement is pending. Otherwise it is the draft item the drafts store keeps for
    /// the current request.
    /// </summary>
    public ImageItemViewModel PendingBoardItemPlacementDraft =>
        PendingBoardItemPlacement is { } request
            ? PlacementDrafts.GetItem(request)
            : null;

    public BoardLinkViewModel ArrowPlacementDraft => PlacementDrafts.Arrow;

    public bool HasPendingBoardItemPlacement => PendingBoardItemPlacement != null;

    public bool IsCodeBlockPlacementActive =>
        PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.CodeBlock;

    /// <summary>
    /// Two-way toggle for note placement. Clearing it cancels only when a note placement is the one
    /// pending, so another kind's placement is left alone.
    /// </summary>
    public bool IsNotePlacementActive
    {
        get => PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Note;
        set
        {
            if (value)
            {
                BeginBoardItemPlacement(BoardItemPlacementKind.Note);
            }
            else if (IsNotePlacementActive)
            {
                CancelBoardItemPlacement(showStatus: false);
            }
        }
    }

    /// <summary>
    /// Same toggle rule as note placement, applied to feedback notes.
    /// </summary>
    public bool IsFeedbackNotePlacementActive
    {
        get => PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.FeedbackNote;
        set
        {
            if (value)
            {
                BeginBoardItemPlacement(BoardItemPlacementKind.FeedbackNote);
            }
            else if (IsFeedbackNotePlacementActive)
            {
                CancelBoardItemPlacement(showStatus: false);
            }
        }
    }

    /// <summary>
    /// Begins a placement that needs nothing but its kind.
    /// </summary>
    public bool BeginBoardItemPlacement(BoardItemPlacementKind kind)
    {
        CancelPendingModelPlacementPreparation();
        return BoardItemPlacementController.Begin(new BoardItemPlacementRequest(kind));
    }

    /// <summary>
    /// The text argument travels in the request alongside the preset, geometry and name.
    /// </summary>
    public bool BeginShapePlacement(
        ImageItemViewModel.ShapePresetKind preset,
        string geometryData = null,
        string name = null,
        string text = null)
    {
        CancelPendingModelPlacementPreparation();
        return BoardItemPlacementController.Begin(new BoardItemPlacementRequest(
            BoardItemPlacementKind.Shape,
            preset,
            geometryData,
            name,
            text));
    }

    /// <summary>
    /// Passes the icon's glyph, id and name in the request. None of them is checked here.
    /// </summary>
    public bool BeginIconPlacement(EmojiCatalog.IconEntry icon)
    {
        CancelPendingModelPlacementPreparation();
        return BoardItemPlacementController.Begin(new BoardItemPlacementRequest(
            BoardItemPlacementKind.Icon,
            IconGlyph: icon.Glyph,
            IconCatalogId: icon.Id,
            IconName: icon.Name));
    }

    /// <summary>
    /// Cancels both a pending 3D-model preparation and a normal placement. The model-specific
    /// message appears only when the model preparation alone was cancelled and status output is
    /// requested. The result is true if either was cancelled.
    /// </summary>
    public bool CancelBoardItemPlacement(bool showStatus = true)
    {
        var cancelledModelLaunch = CancelPendingModelPlacementPreparation();
        var cancelledNormalPlacement = BoardItemPlacementController.Cancel(showStatus);
        if (cancelledModelLaunch && !cancelledNormalPlacement && showStatus)
        {
            StatusText = "3D model placement cancelled.";
        }

        return cancelledModelLaunch || cancelledNormalPlacement;
    }

    /// <summary>
    /// Delegates to the controller. The note parent target and shape bounds apply only to the
    /// placement kinds that use them.
    /// </summary>
    public ImageItemViewModel CommitBoardItemPlacement(
        Point centerWorld,
        ImageItemViewModel noteParentTarget = null,
        Rect? shapeBoundsWorld = null,
        bool deferPresentationNotification = false)
    {
        return BoardItemPlacementController.Commit(
            centerWorld,
            noteParentTarget,
            shapeBoundsWorld,
            deferPresentationNotification);
    }

    /// <summary>
    /// Replaces the selected icon's glyph when an icon is selected. Otherwise it creates a new
    /// icon, checking first that one more board item may be created. The update path skips that
    /// check because it adds nothing.
    /// </summary>
    private void InsertOrUpdateIcon(EmojiCatalog.IconEntry catalogEntry)
    {
        ArgumentNullException.ThrowIfNull(catalogEntry);

        if (TryUpdateSelectedIcon(catalogEntry))
        {
            return;
        }

        var glyph = catalogEntry.Glyph;
        if (!EnsureCanCreateBoardItems(1, "add an icon"))
        {
            return;
        }
        AddIconCore(glyph, catalogEntry.Id, catalogEntry.Name, PinIconsToSelection);
        EmojiCatalog.RememberRecent(catalogEntry);
    }

    /// <summary>
    /// Replaces the icon only when exactly one item is selected and it is the expected icon, which
    /// guards against the selection changing in between.
    /// </summary>
    public bool TryReplaceSelectedIcon(
        ImageItemViewModel expectedIcon,
        EmojiCatalog.IconEntry catalogEntry)
    {
        ArgumentNullException.ThrowIfNull(expectedIcon);
        ArgumentNullException.ThrowIfNull(catalogEntry);
        return TryUpdateSelectedIcon(catalogEntry, expectedIcon);
    }

    private bool TryUpdateSelectedIcon(
        EmojiCatalog.IconEntry catalogEntry,
        ImageItemViewModel expectedIcon = null)
    {
        var selectedItem = Board.SelectedItem;
        // Without an expected icon, any selected item of Icon kind is updated, whatever the
        // selection count.
        if (selectedItem == null ||
            selectedItem.Kind != ImageItemViewModel.BoardObjectKind.Icon ||
            expectedIcon != null && (Board.SelectionCount != 1 || selectedItem != expectedIcon))
        {
            return false;
        }

        // Looked up before IconCatalogId is overwritten, so the comparison uses the old catalog
        // entry's name.
        var previousCatalogEntry = EmojiCatalog.FindById(selectedItem.IconCatalogId);
        var shouldSyncSceneName = string.IsNullOrWhiteSpace(selectedItem.Name) ||
                                  IsGeneratedIconSceneName(selectedItem.Name) ||
                                  previousCatalogEntry != null &&
                                  string.Equals(selectedItem.Name, previousCatalogEntry.Name, StringComparison.OrdinalIgnoreCase);

        // Keep the selected object's identity and replace its glyph, catalog metadata, and defaults in place.
        selectedItem.TextContent = catalogEntry.Glyph;
        selectedItem.IconCatalogId = catalogEntry.Id;
        // Runs after IconCatalogId is set.
        selectedItem.ResetIconTintToCatalogDefaults();
        if (shouldSyncSceneName)
        {
            selectedItem.Name = catalogEntry.Name;
            // Called after the name is set from the catalog.
            Board.EnsureGeneratedSceneItemName(selectedItem);
        }
        if (selectedItem.TextAlignment != TextAlignment.Center)
        {
            selectedItem.TextAlignment = TextAlignment.Center;
        }
        EmojiCatalog.RememberRecent(catalogEntry);
        StatusText = "Icon updated: " + catalogEntry.Name;
        return true;
    }

    /// <summary>
    /// True for "Icon", and for "Icon_" followed by three or more digits, ignoring case and
    /// surrounding whitespace. For example, "icon_0042" matches, but "Icon_12" and "Icon_ab1" do
    /// not.
    /// </summary>
    private static bool IsGeneratedIconSceneName(string name)
    {
        var value = name?.Trim() ?? string.Empty;
        if (string.Equals(value, "Icon", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (!value.StartsWith("Icon_", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var suffix = value[5..];
        return suffix.Length >= 3 && suffix.All(char.IsDigit);
    }

    /// <summary>
    /// Returns null when item creation is refused. Otherwise it adds the icon and records it as
    /// recently used.
    /// </summary>
    public ImageItemViewModel AddIconFromCatalog(EmojiCatalog.IconEntry icon)
    {
        ArgumentNullException.ThrowIfNull(icon);
        if (!EnsureCanCreateBoardItems(1, "add an icon"))
        {
            return null;
        }
        var item = AddIconCore(icon.Glyph, icon.Id, icon.Name, PinIconsToSelection);
        EmojiCatalog.RememberRecent(icon);
        return item;
    }

    /// <summary>
    /// Centres the icon in the visible world area, or at the origin when no viewport is known. When
    /// pinning is on and a non-icon item is selected, the icon instead goes near that item's
    /// top-left corner and becomes its child.
    /// </summary>
    private ImageItemViewModel AddIconCore(
        string glyph,
        string catalogId,
        string name,
        bool pinToSelection)
    {
        var visible = _lastViewport?.VisibleWorldRect;
        var center = visible.HasValue
            ? new Point(visible.Value.Left + visible.Value.Width * 0.5,
                visible.Value.Top + visible.Value.Height * 0.5)
            : new Point(0, 0);
        var placementScale = GetViewportAwarePlacementScale(1.0, 0.5, 2.0);
        double x = center.X - 72.0 * placementScale * 0.5;
        double y = center.Y - 72.0 * placementScale * 0.5;
        ImageItemViewModel parent = null;
        if (pinToSelection)
        {
            var sel = Board.SelectedItem;
            if (sel != null && sel.Kind != ImageItemViewModel.BoardObjectKind.Icon)
            {
                parent = sel;
                var screenScale = _lastViewport?.WorldToScreenScale ?? 1.0;
                // A fixed 10-pixel screen inset becomes world units. At a screen scale of 2 it is
                // 5 units. The 0.001 floor keeps the division finite.
                var offWorld = 10.0 / Math.Max(0.001, screenScale);
                // The rotated bounding box is used so the inset is measured from the visible
                // corner of a rotated parent.
                var aabb = sel.RotatedWorldAabb;
                x = aabb.X + offWorld;
                y = aabb.Y + offWorld;
            }
        }

        return CreateIconAtPosition(x, y, glyph, catalogId, name, parent, placementScale);
    }

    private ImageItemViewModel CreateIconAtPosition(
        double x,
        double y,
        string glyph,
        string catalogId,
        string name,
        ImageItemViewModel parent,
        double placementScale)
    {
        // Every icon has a 72×72 base size and is then scaled. Blank names fall back to "Icon" and
        // other names are trimmed.
        var item = new ImageItemViewModel("", default, 72, 72, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Icon,
            X = x,
            Y = y,
            Z = Board.NextZ(),
            Name = string.IsNullOrWhiteSpace(name) ? "Icon" : name.Trim(),
            Scale = Math.Clamp(double.IsFinite(placementScale) ? placementScale : 1.0, 0.01, 100.0)
        };
        // A blank glyph falls back to the star, and a blank catalog id is stored as null.
        item.TextContent = string.IsNullOrWhiteSpace(glyph) ? "⭐" : glyph;
        item.IconCatalogId = string.IsNullOrWhiteSpace(catalogId) ? null : catalogId.Trim();
        item.ResetIconTintToCatalogDefaults();
        item.TextSize = 48.0;
        item.TextAlignment = TextAlignment.Center;
        item.TextBoxEnabled = false;
        // The glyph colour comes from the current theme's text brush, with a fixed fallback value.
        item.TextColorArgb = GetCurrentThemeArgb("Brush.Text", 0xFFF2F2F2);
        // Pinned icons store the parent's id. Unpinned icons get a null ParentId.
        item.ParentId = parent?.Id;
        Board.AddAndSelect(item);
        StatusText = parent != null ? "Icon pinned: " + item.Name : "Icon added: " + item.Name;
        return item;
    }

    /// <summary>
    /// Creates a 520×320 group centred on the point, with its title hidden.
    /// </summary>
    public ImageItemViewModel CreateGroupAtWorld(Point centerWorld, string itemName = null)
    {
        // Tints cycle by the number of existing groups. For example, with 5 groups and 4 presets,
        // index 1 is used. With no presets, one fixed colour is used.
        var tint = _groupTintPresets.Length == 0 ? 0xFF3B82F6 : _groupTintPresets[System.Math.Abs(Board.Items.Count(i => i.Kind == ImageItemViewModel.BoardObjectKind.Group)) % _groupTintPresets.Length];
        var item = new ImageItemViewModel("", default, 520, 320, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            X = centerWorld.X - 260.0,
            Y = centerWorld.Y - 160.0,
            Z = Board.NextZ(),
            Name = string.IsNullOrWhiteSpace(itemName) ? "Group" : itemName.Trim(),
            TintArgb = tint,
            GroupTitleVisible = false
        };
        Board.AddAndSelect(item);
        StatusText = "Group created.";
        return item;
    }

    /// <summary>
    /// Uses the same cycling rule as group creation, so it can preview the tint the next group will
    /// receive.
    /// </summary>
    internal uint GetNextGroupPlacementTintArgb()
    {
        if (_groupTintPresets.Length == 0)
        {
            return 0xFF3B82F6;
        }

        return _groupTintPresets[
            Math.Abs(Board.Items.Count(i => i.Kind == ImageItemViewModel.BoardObjectKind.Group))
            % _groupTintPresets.Length];
    }

    /// <summary>
    /// Creates a 1×1 folder at the origin for the outliner. It is added without AddAndSelect, and
    /// selection is set by hand below.
    /// </summary>
    public ImageItemViewModel CreateOutlinerFolder(ImageItemViewModel contextItem = null, string folderName = null)
    {
        if (!EnsureCanCreateBoardItems(1, "create a folder"))
        {
            return null;
        }
        // Folder tints cycle by the count of existing folder-kind items, not by the count of
        // groups.
        var tint = _groupTintPresets.Length == 0 ? 0xFF3B82F6 : _groupTintPresets[System.Math.Abs(Board.Items.Count(i => OutlinerItemKinds.IsFolder(i.Kind))) % _groupTintPresets.Length];
        var item = new ImageItemViewModel("", default, 1, 1, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Folder,
            X = 0,
            Y = 0,
            Z = Board.NextZ(),
            Name = string.IsNullOrWhiteSpace(folderName) ? "Folder" : folderName.Trim(),
            TintArgb = tint
        };
        Board.Add(item);
        ImageItemViewModel nestIn = null;
        // The context item may be a folder itself, or an item whose FolderId points to a folder.
        // That folder becomes the new folder's container.
        if (contextItem != null)
        {
            if (OutlinerItemKinds.IsFolder(contextItem.Kind))
            {
                nestIn = contextItem;
            }
            else if (contextItem.FolderId.HasValue)
            {
                nestIn = Board.FindItem(contextItem.FolderId.Value);
            }
        }
        // Rechecked because FindItem may return null or a non-folder item.
        if (nestIn != null && OutlinerItemKinds.IsFolder(nestIn.Kind))
        {
            Board.SetFolder(item, nestIn);
        }
        // The selection is cleared before marking the folder, so the new folder ends up as the
        // only selected item and the primary one.
        Board.ClearSelection();
        item.IsSelected = true;
        Board.UpdateSelection();
        Board.SetPrimarySelection(item);
        StatusText = nestIn != null ? "Folder created in '" + nestIn.DisplayName + "'." : "Folder created.";
        return item;
    }

    /// <summary>
    /// Wraps the current selection in a group padded around its combined bounds. With nothing
    /// selected, it creates a default 520×320 group at the centre of the view.
    /// </summary>
    public ImageItemViewModel CreateGroupFromSelection()
    {
        if (!EnsureCanCreateBoardItems(1, "create a group"))
        {
            return null;
        }

        var selected = Board.Items.Where(i => i.IsSelected).ToList();
        var visible = _lastViewport?.VisibleWorldRect;
        var screenScale = _lastViewport?.WorldToScreenScale ?? 1.0;
        // The padding is 28 screen pixels converted to world units, so its on-screen size does not
        // depend on zoom.
        var worldPad = 28.0 / Math.Max(0.001, screenScale);

        Rect union;
        if (selected.Count > 0)
        {
            // The union of rotated bounding boxes covers each selected item as drawn, rotation
            // included.
            union = selected[0].RotatedWorldAabb;
            for (var si = 1; si < selected.Count; si++)
            {
                union = Rect.Union(union, selected[si].RotatedWorldAabb);
            }

            union.Inflate(worldPad, worldPad);
        }
        else
        {
            var center = visible.HasValue
                ? new Point(
                    visible.Value.Left + visible.Value.Width * 0.5,
                    visible.Value.Top + visible.Value.Height * 0.5)
                : new Point(0, 0);
            union = new Rect(center.X - 260.0, center.Y - 160.0, 520.0, 320.0);
        }

        // Width is rounded up to whole pixels and is at least 64.
        var w = Math.Max(64, (int)Math.Ceiling(union.Width));
        var h = Math.Max(MaxNewMediaRequestsPerUpdate, (int)Math.Ceiling(union.Height));
        // Placed one Z step below the lowest selected item so the group draws behind its contents.
        var minZ = selected.Count > 0
            ? selected.Min(i => i.Z) - 1
            : Board.NextZ();
        var tint = _groupTintPresets.Length == 0 ? 0xFF3B82F6 : _groupTintPresets[System.Math.Abs(Board.Items.Count(i => i.Kind == ImageItemViewModel.BoardObjectKind.Group)) % _groupTintPresets.Length];
        var group = new ImageItemViewModel("", default, w, h, false, false, false, null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Group,
            X = union.X,
            Y = union.Y,
            Z = minZ,
            Name = "Group",
            TintArgb = tint,
            GroupTitleVisible = false
        };
        Board.Add(group);

        if (selected.Count > 0)
        {
            var selIds = selected.Select(i => i.Id).ToHashSet();
            // Only attach "root" selected items as children of the group so that any
            // child that was already parented to another selected item stays nested
            // inside that item.
            var roots = selected
                .Where(i => i.ParentId == null || !selIds.Contains(i.ParentId.Value))
                .ToList();
            // The reparenting runs inside one hierarchy mutation batch that ends when the using
            // block is disposed.
            using (Board.BeginHierarchyMutationBatch())
            {
                foreach (var child in roots)
                {
                    Board.SetParent(child, group);
                }
            }
            StatusText = $"Group created ({roots.Count} root item(s) linked).";
        }
        else
        {
            StatusText = "Group created.";
        }

        // The group is marked selected without clearing the earlier selection.
        group.IsSelected = true;
        Board.UpdateSelection();
        Board.SetPrimarySelection(group);
        return group;
    }
    /// <summary>
    /// Compacts the project package. A board without a path goes to Save As and stops. A
    /// non-package file is first saved as a .inref next to it, for example "board.json" becomes
    /// "board.inref". A package with unsaved changes is saved first. A failed save ends the method.
    /// </summary>
    public void PackProject()
    {
        try
        {
            if (string.IsNullOrWhiteSpace(Board.FilePath))
            {
                SaveBoardAs();
                return;
            }

            if (!InRefProjectFormat.IsPackagePath(Board.FilePath))
            {
                var inrefPath = Path.ChangeExtension(Board.FilePath, ".inref");
                if (!SaveToPath(inrefPath)) { return; }
            }
            else if (Board.IsDirty)
            {
                if (!SaveToPath(Board.FilePath)) { return; }
            }

            // Compaction runs only if the package can be unlocked through the UI. Afterwards the
            // recent list, validation state and package commands are refreshed.
            if (!TryUnlockPackageWithUi(Board.FilePath, "refresh this package")) { return; }
            InRefProjectFormat.CompactPackage(Board.FilePath);
            AddRecentFile(Board.FilePath);
            InvalidateActivePackageValidationState();
            RefreshPackageCommandSurfaces();

            // Audits the written package. If the audit does not allow the board state to be
            // finalized, the recoverable state is preserved and no success status is shown.
            var audit = RunRequiredPostWritePackageAudit(
                Board.FilePath,
                InRefPackageSaveKind.Compact,
                Board.FilePath,
                null);
            if (!PackageWriteCommitPolicy.CanFinalizeBoardState(audit))
            {
                PreserveRecoverableBoardStateAfterWriteAuditFailure(Board, audit);
                return;
            }

            var compactedStatus = audit.BuildStatusMessage("Compacted");
            StatusText = compactedStatus;
            ShowTransientStatus(compactedStatus);
        }
        catch (Exception ex)
        {
            var message = "Package compaction failed: " + ex.Message;
            StatusText = message;
            ShowTransientStatus(message, 3200);
        }
    }
    /// <summary>
    /// Clamps the budget to 256–32768 MB before applying it.
    /// </summary>
    public void SetMemoryCacheBudgetMB(int mb)
    {
        mb = Math.Clamp(mb, 256, 32768);
        // The 1024L factors make the product a long. At 32768 MB the result is 34,359,738,368
        // bytes, which is larger than an int can hold.
        _streamer.Cache.SetBudgetBytes(mb * 1024L * 1024L);
        Raise(nameof(CacheBudgetBytes));
        Raise(nameof(CacheBytes));
        // The cache budget is already applied when the preference is written, and an exception
        // during the write is caught with no further action.
        try
        {
            UserPreferencesService.Current.CacheMemoryMB = mb;
            UserPreferencesService.Save();
        }
        catch
        {
        }
    }
}
