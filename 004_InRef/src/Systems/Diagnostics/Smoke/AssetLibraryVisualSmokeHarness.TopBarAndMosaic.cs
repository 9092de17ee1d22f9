/*
 * Runs three smoke assertions over the Asset Library: accessibility and icon checks on the
 * rendered category filter list, geometry and sizing checks on the top bar, and checks on the
 * mosaic layout planner and panel. The two rendered checks find elements by automation id in the
 * host's visual tree through Descendants, so the host must already be laid out with its filter
 * containers realized. Each condition is passed with its failure message to Require, and a missing
 * element throws InvalidOperationException. Each method returns an anonymous summary object with
 * its measurements.
 */
using InRef.Models.AssetLibrary;
using InRef.Controls;
using InRef.UI;
using InRef.Windows;
using Microsoft.Data.Sqlite;
using InRef.ViewModels.AssetLibrary;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// For every filter this finds its realized ListBoxItem and checks its automation id, name,
    /// help text, tooltip, keyboard access, selection, visible text and tinted raster icon. It then
    /// collects the ids and names into the returned summary.
    /// </summary>
    private static object AssertLabeledCategoryAffordances(
        DependencyObject renderHost,
        IReadOnlyList<LocalAssetLibraryFilterOption> filters,
        LocalAssetLibraryFilterOption selectedFilter)
    {
        // FirstOrDefault takes the first ListBox carrying the filters id, so a second match is
        // ignored here; the top-bar check uses SingleOrDefault for the same id.
        ListBox list = Descendants(renderHost).OfType<ListBox>().FirstOrDefault(list =>
            string.Equals(AutomationProperties.GetAutomationId(list), "AssetLibrary.Filters", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The rendered Asset Library category list was missing.");

        List<string> visibleNames = new(filters.Count);
        List<string> iconAutomationIds = new(filters.Count);
        List<string> automationIds = new(filters.Count);

        foreach (LocalAssetLibraryFilterOption filter in filters)
        {
            // ContainerFromItem returns null for an item whose container has not been generated,
            // such as one virtualized out of view, so every filter must be realized before this
            // runs.
            ListBoxItem item = list.ItemContainerGenerator.ContainerFromItem(filter) as ListBoxItem
                ?? throw new InvalidOperationException($"The Asset Library did not realize the '{filter.Name}' category control.");
            // Both ids come from FilterId, so the "attention" filter expects
            // "AssetLibrary.Filter.attention" on the item and "AssetLibrary.FilterIcon.attention"
            // on its icon.
            string expectedAutomationId = "AssetLibrary.Filter." + filter.FilterId;
            string expectedIconId = "AssetLibrary.FilterIcon." + filter.FilterId;
            string automationName = AutomationProperties.GetName(item);
            string automationHelp = AutomationProperties.GetHelpText(item);
            // A missing tooltip becomes an empty string, so the label comparison below fails
            // instead of throwing on null.
            string toolTip = ToolTipService.GetToolTip(item)?.ToString() ?? string.Empty;

            Require(string.Equals(AutomationProperties.GetAutomationId(item), expectedAutomationId, StringComparison.Ordinal),
                $"The '{filter.Name}' category did not expose its stable automation id.");
            // The automation name, help text and tooltip must all equal DisplayLabel, compared
            // with the current culture.
            Require(string.Equals(automationName, filter.DisplayLabel, StringComparison.CurrentCulture)
                    && string.Equals(automationHelp, filter.DisplayLabel, StringComparison.CurrentCulture)
                    && string.Equals(toolTip, filter.DisplayLabel, StringComparison.CurrentCulture),
                $"The labeled '{filter.Name}' category did not retain its name, count, tooltip, and help text.");
            Require(item.IsEnabled && item.Focusable, $"The labeled '{filter.Name}' category was not keyboard accessible.");
            // Selection is matched by reference: only the instance that is the same object as
            // selectedFilter may be selected, and every other item must not be.
            Require(item.IsSelected == ReferenceEquals(filter, selectedFilter), $"The '{filter.Name}' category selection state did not match the view model.");

            // The attention filter must show the fixed word "Attention", and every other filter
            // must show its Name, rather than the longer DisplayLabel.
            string expectedVisibleName = filter.FilterId == "attention"
                ? "Attention"
                : filter.Name;
            // Any TextBlock inside the item with that exact text passes; its position relative to
            // the icon is not measured.
            Require(Descendants(item).OfType<TextBlock>()
                    .Any(text => string.Equals(text.Text, expectedVisibleName, StringComparison.CurrentCulture)),
                $"The '{filter.Name}' category did not render its visible name after the icon.");
            // SingleOrDefault throws if two icons in one item share the id. A Source that is not a
            // BitmapSource casts to null and fails the check below.
            BitmapSource mask = (Descendants(item).OfType<TintedIcon>()
                    .SingleOrDefault(candidate => string.Equals(AutomationProperties.GetAutomationId(candidate), expectedIconId, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"The labeled '{filter.Name}' category did not render its generated raster glyph."))
                .Source as BitmapSource;
            Require(mask is not null && mask.PixelWidth > 0 && mask.PixelHeight > 0,
                $"The '{filter.Name}' category did not use a tintable raster mask.");
            automationIds.Add(expectedAutomationId);
            iconAutomationIds.Add(expectedIconId);
            // The automation name, which equals DisplayLabel by this point, is recorded under
            // accessibleNames, not the shorter visible text.
            visibleNames.Add(automationName);
        }

        // Icon ids are built from FilterId, so two filters with the same FilterId make the
        // distinct count smaller than the filter count.
        Require(iconAutomationIds.Distinct(StringComparer.Ordinal).Count() == filters.Count,
            "The Asset Library category glyph automation ids were not unique.");
        // The fixed true fields are only reached after every check above has passed.
        return new
        {
            filterCount = filters.Count,
            hasMaskForEveryCategory = true,
            accessibleNames = visibleNames,
            iconIds = iconAutomationIds,
            automationIds,
            keyboardFocusable = true
        };
    }

    /// <summary>
    /// Locates the header's title, search, filters, clear action, source and local menus, collapse
    /// action and gallery by automation id. It then checks that they are nested in the top bar,
    /// checks their accessible names, their positions and sizes within the bar and their icon frame
    /// sizes, checks the dock-detach predicate, and checks that the gallery starts below the bar.
    /// </summary>
    private static object AssertTopBarComposition(FrameworkElement renderHost)
    {
        // The visual tree is walked once into an array that every lookup below reuses.
        FrameworkElement[] elements = Descendants(renderHost).OfType<FrameworkElement>().ToArray();
        // SingleOrDefault throws if more than one element carries an id, and a missing element
        // reaches the explicit throw, so each id must appear exactly once.
        FrameworkElement topBar = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.TopBar", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library top bar was missing.");
        FrameworkElement titleLabel = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Title", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library top-bar title was missing.");
        FrameworkElement searchBox = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Search", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library top-bar search was missing.");
        FrameworkElement categoryList = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Filters", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library top-bar filters were missing.");
        FrameworkElement clearButton = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ClearSearch", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library clear-search action was missing.");
        EditorDropDownButton sourceButton = elements.OfType<EditorDropDownButton>().SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.SourceFilter", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault source filter was missing.");
        EditorDropDownButton localButton = elements.OfType<EditorDropDownButton>().SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.LocalMenu", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault local-folder menu was missing.");
        FrameworkElement collapseButton = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Collapse", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault collapse action was missing.");
        FrameworkElement gallery = elements.SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.GallerySurface", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Asset Library gallery surface was missing.");
        // Only the six header controls are checked for containment; the clear button and gallery
        // are left out of this set.
        HashSet<DependencyObject> topBarDescendants = Descendants(topBar).ToHashSet();
        Require(topBarDescendants.Contains(titleLabel)
                && topBarDescendants.Contains(searchBox)
                && topBarDescendants.Contains(categoryList)
                && topBarDescendants.Contains(sourceButton)
                && topBarDescendants.Contains(localButton)
                && topBarDescendants.Contains(collapseButton),
            "Icon, search, source, local-folder, collapse, and category controls did not share the Vault header.");
        Require(string.Equals(AutomationProperties.GetName(searchBox), "Search assets", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(ToolTipService.GetToolTip(searchBox)?.ToString()),
            "The header search did not retain its accessible name and tooltip.");
        Require(string.Equals(AutomationProperties.GetName(clearButton), "Clear asset search", StringComparison.Ordinal)
                && !string.IsNullOrWhiteSpace(ToolTipService.GetToolTip(clearButton)?.ToString()),
            "The header clear action did not retain its accessible name and tooltip.");

        // TransformToAncestor throws when topBar is not an ancestor, so these transforms run only
        // after the containment check. Each rectangle is the element's own size mapped into
        // top-bar coordinates.
        Rect titleBounds = titleLabel.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, titleLabel.ActualWidth, titleLabel.ActualHeight));
        Rect searchBounds = searchBox.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, searchBox.ActualWidth, searchBox.ActualHeight));
        Rect categoryBounds = categoryList.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, categoryList.ActualWidth, categoryList.ActualHeight));
        Rect sourceBounds = sourceButton.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, sourceButton.ActualWidth, sourceButton.ActualHeight));
        Rect localBounds = localButton.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, localButton.ActualWidth, localButton.ActualHeight));
        Rect collapseBounds = collapseButton.TransformToAncestor(topBar).TransformBounds(new Rect(0, 0, collapseButton.ActualWidth, collapseButton.ActualHeight));
        // A 1 DIP tolerance allows for layout rounding. Only the search box's top-left corner and
        // the category list's bottom-right corner are tested against the bar edges.
        Require(searchBounds.Left >= -1 && searchBounds.Top >= -1
                && categoryBounds.Right <= topBar.ActualWidth + 1
                && categoryBounds.Bottom <= topBar.ActualHeight + 1,
            "Search or category filters were clipped outside the Asset Library top bar.");
        // Title and search tops must be within 8 DIP of each other, and the title must end at or
        // before the search begins, placing both in one row with the title on the left.
        Require(Math.Abs(titleBounds.Top - searchBounds.Top) <= 8 && titleBounds.Right <= searchBounds.Left,
            "Search was not positioned beside the compact Vault icon in the top header row.");
        // For example, a search bottom at 30 and a category top at 34 gives a gap of 4, inside the
        // allowed range of -1 to 12.
        double categoryGap = categoryBounds.Top - searchBounds.Bottom;
        Require(categoryGap >= -1 && categoryGap <= 12,
            $"Category filters were not tucked beneath the header row (gap {categoryGap:0.##}).");
        // For a 400 DIP wide top bar the search box must be at least 260 DIP wide and must end
        // within 1 DIP of the bar's right edge.
        Require(searchBounds.Width >= topBar.ActualWidth * 0.65 && searchBounds.Right <= topBar.ActualWidth + 1,
            $"Header search did not use the newly available width ({searchBounds.Width:0.##} of {topBar.ActualWidth:0.##} px). ");
        // Uses the list's untransformed ActualWidth, so the category list may be at most 24 DIP
        // narrower than the bar.
        Require(categoryList.ActualWidth >= topBar.ActualWidth - 24,
            $"Category controls did not span the Asset Library header ({categoryList.ActualWidth:0.##} of {topBar.ActualWidth:0.##}).");
        Require(searchBounds.Height >= 26,
            $"Header search was too small for the main UI ({searchBounds.Height:0.##} px high).");
        // Source, local and collapse must run left to right without overlapping by more than 0.5
        // DIP, with gaps of at most 3 DIP between neighbours.
        Require(sourceBounds.Right <= localBounds.Left + .5
                && localBounds.Right <= collapseBounds.Left + .5
                && localBounds.Left - sourceBounds.Right <= 3
                && collapseBounds.Left - localBounds.Right <= 3,
            "Source, local-folder, and collapse controls were not compactly ordered at the header edge.");
        // A resource that is missing or not a double becomes NaN, and any comparison against NaN
        // is false, so the size checks below fail rather than pass.
        double controlHeight = topBar.TryFindResource("Token.Size.ActionBar.ControlHeight") as double? ?? double.NaN;
        double iconSize = topBar.TryFindResource("Token.Size.Icon.Small") as double? ?? double.NaN;
        // The first Viewbox inside each of these four controls must exist. Together with every
        // Viewbox in the category list, each must be 27.5 by 27.5 DIP within 0.5.
        Viewbox[] glyphFrames = new FrameworkElement[] { titleLabel, sourceButton, localButton, collapseButton }
            .Select(element => Descendants(element).OfType<Viewbox>().FirstOrDefault()
                ?? throw new InvalidOperationException($"'{AutomationProperties.GetAutomationId(element)}' had no icon frame."))
            .ToArray();
        Viewbox[] categoryIconFrames = Descendants(categoryList).OfType<Viewbox>().ToArray();
        // Single throws unless the clear button contains exactly one Viewbox.
        Viewbox clearIconFrame = Descendants(clearButton).OfType<Viewbox>().Single();
        // The frame whose icon carries the search icon id is the one compared with the small icon
        // token, separate from the title's 27.5 DIP frame.
        Viewbox titleIconFrame = Descendants(topBar).OfType<Viewbox>()
            .Single(frame => Descendants(frame).OfType<TintedIcon>().Any(icon =>
                string.Equals(AutomationProperties.GetAutomationId(icon), "AssetLibrary.SearchIcon", StringComparison.Ordinal)));
        Require(glyphFrames.Concat(categoryIconFrames).All(frame => Math.Abs(frame.ActualWidth - 27.5) <= .5 && Math.Abs(frame.ActualHeight - 27.5) <= .5)
                && Math.Abs(sourceButton.ActualHeight - controlHeight) <= .5
                && Math.Abs(localButton.ActualHeight - controlHeight) <= .5
                && Math.Abs(collapseButton.ActualHeight - controlHeight) <= .5
                && Math.Abs(titleIconFrame.ActualWidth - iconSize) <= .5
                && Math.Abs(clearIconFrame.ActualWidth - iconSize) <= .5,
            "Vault header glyphs did not match the visible tool-rail icons, or their hit targets lost the compact header sizing.");

        // Each probe is a new, unparented element: a Border must allow dock detachment, while an
        // image, tinted icon, button, text box and scroll bar must not.
        Require(LocalAssetLibraryWindow.CanStartDockDetachFrom(new System.Windows.Controls.Border())
                && !LocalAssetLibraryWindow.CanStartDockDetachFrom(new System.Windows.Controls.Image())
                && !LocalAssetLibraryWindow.CanStartDockDetachFrom(new TintedIcon())
                && !LocalAssetLibraryWindow.CanStartDockDetachFrom(new System.Windows.Controls.Button())
                && !LocalAssetLibraryWindow.CanStartDockDetachFrom(new TextBox())
                && !LocalAssetLibraryWindow.CanStartDockDetachFrom(new System.Windows.Controls.Primitives.ScrollBar()),
            "Vault surface drag detachment did not distinguish blank space from imagery and interactive controls.");

        // Compared in renderHost coordinates because the gallery is not required to sit inside the
        // top bar.
        Rect renderedTopBar = topBar.TransformToAncestor(renderHost).TransformBounds(new Rect(0, 0, topBar.ActualWidth, topBar.ActualHeight));
        Rect renderedGallery = gallery.TransformToAncestor(renderHost).TransformBounds(new Rect(0, 0, gallery.ActualWidth, gallery.ActualHeight));
        Require(renderedGallery.Top >= renderedTopBar.Bottom,
            "The Asset Library gallery overlapped the compact top bar.");
        // Bounds are reported in DIPs relative to the top bar, and iconDip repeats the 27.5
        // constant checked above.
        return new
        {
            headerClosesAfterSeparateIcon = true,
            inlineSearch = true,
            clearActionVisible = true,
            categoriesBeneathHeader = true,
            categoryGapPixels = categoryGap,
            titleBoundsDip = new { left = titleBounds.X, top = titleBounds.Y, width = titleBounds.Width, height = titleBounds.Height },
            searchBoundsDip = new { left = searchBounds.X, top = searchBounds.Y, width = searchBounds.Width, height = searchBounds.Height },
            categoryBoundsDip = new { left = categoryBounds.X, top = categoryBounds.Y, width = categoryBounds.Width, height = categoryBounds.Height },
            sourceBoundsDip = new { left = sourceBounds.X, top = sourceBounds.Y, width = sourceBounds.Width, height = sourceBounds.Height },
            localBoundsDip = new { left = localBounds.X, top = localBounds.Y, width = localBounds.Width, height = localBounds.Height },
            collapseBoundsDip = new { left = collapseBounds.X, top = collapseBounds.Y, width = collapseBounds.Width, height = collapseBounds.Height },
            iconDip = 27.5,
            dockDragStartsFromBlankSurface = true
        };
    }

    /// <summary>
    /// Builds ten tiles, two from CreatePromotionTile and eight plain images. It plans them at
    /// three columns with the third argument true and checks for exactly two promotion placements,
    /// every tile present, and no placement outside its band or overlapping another. It then
    /// re-plans with the flag false and at one column, expecting no promotions. Last, it arranges a
    /// real panel to check the cell arithmetic.
    /// </summary>
    private static object AssertPromotionMosaicLayout()
    {
        List<LocalAssetLibraryTileViewModel> promotions = new()
        {
            CreatePromotionTile("asset-example-engine-geometry", "Aircraft Engineering"),
            CreatePromotionTile("asset-environment-rock-fracture", "Environment Texture Forge")
        };
        // Eight plain image entries with ids local:mosaic-0 through local:mosaic-7 bring the list
        // to ten tiles.
        for (int index = 0; index < 8; index++)
        {
            promotions.Add(new LocalAssetLibraryTileViewModel(new LocalAssetLibraryEntry
            {
                AssetId = $"local:mosaic-{index}",
                Title = $"Mosaic asset {index}",
                Kind = LocalAssetLibraryContentKind.Image
            }));
        }
        // The finally block disposes every tile even when a check or the planner throws.
        try
        {
            IReadOnlyList<AssetLibraryMosaicBand> bands =
                AssetLibraryMosaicLayoutPlanner.Build(promotions, 3, true);
            AssetLibraryTilePlacement[] placements = bands.SelectMany(band => band.Placements).ToArray();
            // The distinct Tile count must equal 10, so every tile, promotion or plain, appears in
            // some placement.
            Require(placements.Count(placement => placement.IsPromotion) == 2
                    && placements.Select(placement => placement.Tile).Distinct().Count() == promotions.Count,
                "The three-column promotion layout did not place exactly two 2x2 cards and every asset once.");
            foreach (AssetLibraryMosaicBand band in bands)
            {
                // One occupancy grid per band, sized by that band's own rows and columns.
                bool[,] occupied = new bool[band.RowCount, band.ColumnCount];
                foreach (AssetLibraryTilePlacement placement in band.Placements)
                {
                    // Bounds are tested before the grid is indexed, so an escaping placement is
                    // reported by this message rather than as an index exception.
                    Require(placement.Column + placement.ColumnSpan <= band.ColumnCount
                            && placement.Row + placement.RowSpan <= band.RowCount,
                        "A promotion placement escaped its virtualized layout band.");
                    // Marks every covered cell; a 2x2 placement at row 0, column 0 marks cells
                    // (0,0), (0,1), (1,0) and (1,1), and any cell marked twice means an overlap.
                    for (int row = placement.Row; row < placement.Row + placement.RowSpan; row++)
                    {
                        for (int column = placement.Column; column < placement.Column + placement.ColumnSpan; column++)
                        {
                            Require(!occupied[row, column], "Two Vault cards overlapped in a promotion layout band.");
                            occupied[row, column] = true;
                        }
                    }
                }
            }
            IReadOnlyList<AssetLibraryMosaicBand> threeColumnResults =
                AssetLibraryMosaicLayoutPlanner.Build(promotions, 3, false);
            IReadOnlyList<AssetLibraryMosaicBand> singleColumn =
                AssetLibraryMosaicLayoutPlanner.Build(promotions, 1, true);
            // Unlike the distinct check above, this counts raw placements, which must total
            // exactly 10 in both the unflagged three-column plan and the one-column plan.
            Require(!threeColumnResults.SelectMany(band => band.Placements).Any(placement => placement.IsPromotion)
                    && !singleColumn.SelectMany(band => band.Placements).Any(placement => placement.IsPromotion)
                    && threeColumnResults.SelectMany(band => band.Placements).Count() == promotions.Count
                    && singleColumn.SelectMany(band => band.Placements).Count() == promotions.Count,
                "Search or one-column fallback did not retain every asset as a standard card.");

            // Three columns, two rows and a 3 DIP gap, arranged at 306 wide: (306 - 2×3) / 3 gives
            // 100 DIP per cell.
            AssetLibraryMosaicPanel panel = new()
            {
                ColumnCount = 3,
                RowCount = 2,
                Gap = 3
            };
            Border large = new();
            Border standard = new();
            // The large child spans two columns and two rows from the origin, and the standard
            // child is placed in column 2 with no row set.
            AssetLibraryMosaicPanel.SetColumnSpan(large, 2);
            AssetLibraryMosaicPanel.SetRowSpan(large, 2);
            AssetLibraryMosaicPanel.SetColumn(standard, 2);
            panel.Children.Add(large);
            panel.Children.Add(standard);
            // Measure runs before Arrange, as the layout system requires. The arranged height of
            // 203 equals two 100 DIP rows plus one gap.
            panel.Measure(new Size(306, double.PositiveInfinity));
            panel.Arrange(new Rect(0, 0, 306, 203));
            // The large child must be 100 + 3 + 100 = 203 DIP on each side, and the standard child
            // one 100 by 100 cell, within 0.1.
            Require(Math.Abs(large.RenderSize.Width - 203) < .1 && Math.Abs(large.RenderSize.Height - 203) < .1
                    && Math.Abs(standard.RenderSize.Width - 100) < .1
                    && Math.Abs(standard.RenderSize.Height - 100) < .1,
                "The mosaic panel did not make a promotion exactly four standard tile cells.");

            // uniqueAssetsPlaced repeats the distinct count that was checked to be 10.
            return new
            {
                availableColumnCount = 3,
                bandRowCount = 2,
                uniqueAssetsPlaced = placements.Select(placement => placement.Tile).Distinct().Count(),
                promotionSpan = "2x2",
                largeSurfaceReplacesJoinedStandardCards = true,
                standardFallbackRetainsEveryAsset = true
            };
        }
        finally
        {
            // Disposes all ten tiles, including the two promotion tiles.
            foreach (LocalAssetLibraryTileViewModel promotion in promotions) promotion.Dispose();
        }
    }
}
