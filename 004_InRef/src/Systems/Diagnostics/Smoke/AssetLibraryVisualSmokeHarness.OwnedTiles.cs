/*
 * Runs visual smoke checks on the asset library window and its gallery tiles. RunOwnedTiles builds
 * an unowned and an owned store tile side by side in a standalone grid and checks the ownership
 * line's visibility, height, hit testing and accessible status. It then forces the title overlays
 * visible, renders PNG captures and samples a pixel to prove the line stays uncovered, and writes
 * a JSON report. AssertWindowChrome checks window-level chrome properties and the compact title
 * block. AssertRenderedChrome inspects automation IDs in an already rendered tree and then runs
 * the tile title and sale badge checks. CreateRenderHost moves the window's content into a grid so
 * it can be laid out and rendered outside the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.Shell;
using InRef.UI;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    private static void RunOwnedTiles(string previewPath, string outputDirectory)
    {
        // The preview file must exist before the tile pipeline is built, because the BitmapImage
        // below reads it from disk.
        Require(File.Exists(previewPath), "The owned-tile preview image was missing.");

        // Open the window without a board bridge or store provider and take
        // ownership of the view model it creates.
        var window = new LocalAssetLibraryWindow(
            outputDirectory,
            cartStoragePath: Path.Combine(outputDirectory, "ownership-render-cart.json"));
        // The window creates its own view model as DataContext; the using declaration disposes it
        // when the method returns, after the tiles are disposed in the finally block.
        using var viewModel = (LocalAssetLibraryViewModel)window.DataContext;
        var preview = new BitmapImage();
        preview.BeginInit();
        preview.UriSource = new Uri(previewPath);
        // OnLoad makes the file be read completely during EndInit, and the image decodes at 384
        // pixels wide. Freeze makes it immutable, so it can be handed back from the loader
        // delegate's Task without thread affinity.
        preview.CacheOption = BitmapCacheOption.OnLoad;
        preview.DecodePixelWidth = 384;
        preview.EndInit();
        preview.Freeze();

        // The host grid shares the window's resources so that the styles and brushes the tile
        // template references still resolve outside the window.
        var tileTemplate = (DataTemplate)window.Resources["AssetLibrary.TileTemplate"];
        var host = new Grid
        {
            Background = new SolidColorBrush(Color.FromRgb(20, 22, 27)),
            Resources = window.Resources,
        };
        host.ColumnDefinitions.Add(new ColumnDefinition());
        host.ColumnDefinitions.Add(new ColumnDefinition());
        // The layout is two 304-wide columns in a 608 by 338 host. The first row holds the 280-DIU
        // tiles, and the remaining 34 DIU below it take the labels.
        host.RowDefinitions.Add(new RowDefinition { Height = new GridLength(304) });
        host.RowDefinitions.Add(new RowDefinition());

        var tiles = new List<LocalAssetLibraryTileViewModel>();
        try
        {
            // Column 0 gets the unowned fixture and column 1 the owned one, so the captures always
            // show "Available" on the left and "Owned" on the right.
            for (var column = 0; column < 2; column++)
            {
                var isOwned = column == 1;
                var entry = new LocalAssetLibraryEntry
                {
                    AssetId = column == 0 ? "fixture-unowned" : "fixture-owned",
                    Title = "Reference image",
                    Origin = LocalAssetLibraryOrigin.Store,
                    Kind = LocalAssetLibraryContentKind.Image,
                    IsOwned = isOwned,
                };
                var tile = new LocalAssetLibraryTileViewModel(entry);
                tiles.Add(tile);

                // The loader ignores its three arguments and returns the same decoded preview for
                // both tiles. WaitForTask bounds the wait at two seconds so that a stalled preview
                // fails the run instead of hanging it.
                var completed = tile.EnsurePreviewAsync(
                    (_, _, _) => Task.FromResult(new LocalAssetLibraryPreviewResult
                    {
                        Image = preview,
                        SourcePath = previewPath,
                    }));
                WaitForTask(completed, TimeSpan.FromSeconds(2), "ownership comparison preview");
                // Each LoadContent call builds a fresh element tree from the template. The
                // template is given a placement wrapper rather than the bare tile view model.
                var tileElement = (FrameworkElement)tileTemplate.LoadContent();
                tileElement.DataContext = new AssetLibraryTilePlacement(tile, 0, 0, 1, 1);
                tileElement.Width = 280;
                tileElement.Height = 280;
                Grid.SetColumn(tileElement, column);
                host.Children.Add(tileElement);

                var label = new TextBlock
                {
                    Text = isOwned ? "Owned" : "Available",
                    Foreground = Brushes.White,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                };
                Grid.SetColumn(label, column);
                Grid.SetRow(label, 1);
                host.Children.Add(label);
            }

            // Layout must run before the descendant search, because the template's parts are only
            // realized once the host has been measured and arranged.
            Layout(host, 608, 338);
            var realized = Descendants(host).OfType<AssetLibrarySquareTileButton>().ToArray();
            Require(realized.Length == 2, "The ownership comparison did not realize both real store tiles.");
            foreach (var button in realized)
            {
                // Inside the template, the square button's DataContext is the tile view model
                // itself, not the placement given to the template root.
                var tile = (LocalAssetLibraryTileViewModel)button.DataContext;
                var entry = tile.Entry;
                var line = Descendants(button)
                    .OfType<Border>()
                    .Single(border => border.Name == "TileOwnershipIndicator");
                // The indicator is visible only for the owned entry and collapsed for the other.
                // It must be 3 DIU tall and ignore hit testing, and the button's automation item
                // status must equal the entry's accessibility status.
                Require(line.Visibility == (entry.IsOwned ? Visibility.Visible : Visibility.Collapsed)
                        && line.Height == 3d
                        && !line.IsHitTestVisible
                        && AutomationProperties.GetItemStatus(button) == entry.TileAccessibilityStatus,
                    "The ownership line or accessible status did not match permanent ownership.");
            }

            // This first capture is taken before any overlay is forced on, so it records the tiles
            // in their resting state.
            var unoverriddenHover = Render(host,
                Path.Combine(outputDirectory, "store-owned-tiles.png"),
                608, 338, 1000);

            // Show each title overlay as hover or keyboard focus would; the
            // ownership line must stay a visible 3-DIU blue strip.
            foreach (var titleOverlay in Descendants(host).OfType<Border>()
                         .Where(border => border.Name == "TileTitleOverlay"))
            {
                // The keyboard-focus trigger is checked before the overlay is forced on.
                // SetCurrentValue changes the effective value without discarding the style or its
                // triggers.
                Require(titleOverlay.Style.Triggers.OfType<DataTrigger>().Any(
                            trigger => (trigger.Binding as Binding)?.Path?.Path == "IsKeyboardFocusWithin"),
                    "The tile title lost its keyboard-focus trigger.");
                titleOverlay.SetCurrentValue(FrameworkElement.VisibilityProperty, Visibility.Visible);
            }

            var hoveredTitleTop = Render(host,
                Path.Combine(outputDirectory, "store-owned-tiles-titles.png"),
                608, 338, 1000);

            // Single needs exactly one visible indicator, which is the owned tile's; a second
            // visible line would throw here.
            var activeOwnershipLine = Descendants(host).OfType<Border>()
                .Single(border => border.Name == "TileOwnershipIndicator"
                                  && border.Visibility == Visibility.Visible);
            // Rendering at 96 DPI makes one DIU equal one pixel, so coordinates from
            // TranslatePoint can be used directly as pixel indices.
            var topLineBitmap = new RenderTargetBitmap(608, 338, 96, 96, PixelFormats.Pbgra32);
            topLineBitmap.Render(host);
            // The sample point is the horizontal centre at y = 1, the middle row of the 3-DIU
            // line, mapped into host coordinates.
            var topLineLocation = activeOwnershipLine.TranslatePoint(
                new Point(activeOwnershipLine.ActualWidth / 2d, 1d), host);
            var topLinePixel = new byte[4];
            // A 1 by 1 rectangle with a stride of 4 copies exactly one Pbgra32 pixel into the
            // four-byte buffer.
            topLineBitmap.CopyPixels(new Int32Rect((int)topLineLocation.X, (int)topLineLocation.Y, 1, 1),
                topLinePixel, 4, 0);
            // The sampled pixel must be the ownership line's blue.
            Require(activeOwnershipLine.ActualHeight == 3d
                    && topLinePixel.SequenceEqual(new byte[] { 255, 159, 41, 255 }),
                "The title overlay obscured the three-pixel blue ownership line.");

            // The report records the measured line height and the results of both Render calls.
            WriteJson(Path.Combine(outputDirectory, "store-owned-tiles-report.json"), new
            {
                valid = true,
                ownershipLineHeight = activeOwnershipLine.ActualHeight,
                unoverriddenHoverCapture = unoverriddenHover,
                hoveredTitleTopCapture = hoveredTitleTop,
            });
        }
        finally
        {
            // Runs on success or failure, so each tile created so far is disposed even when a
            // Require call ends the run early.
            foreach (var tile in tiles)
            {
                tile.Dispose();
            }
        }
    }

    /// <summary>
    /// Checks that the window title is the exact string "InRef - Vault" and that the title block
    /// shows the Vault icon but not the word. Also checks that the window uses custom borderless
    /// chrome with rounded, clipped, transparent corners, is resizable and opts into the shared
    /// fullscreen behaviour.
    /// </summary>
    private static void AssertWindowChrome(
        LocalAssetLibraryWindow window,
        DependencyObject renderHost)
    {
        Require(string.Equals(window.Title, "InRef - Vault", StringComparison.Ordinal),
            $"The Vault window title resolved to '{window.Title}'.");
        // SingleOrDefault throws when more than one element carries the title automation ID, and
        // the null-coalescing throw covers the case where none does.
        var title = Descendants(renderHost)
            .OfType<FrameworkElement>()
            .SingleOrDefault(element => string.Equals(
                AutomationProperties.GetAutomationId(element),
                "AssetLibrary.Title",
                StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault title block was missing.");
        // ReferenceEquals requires the icon to use the very same Icons.ToolbarVault instance, not
        // an equal copy.
        Require(!Descendants(title).OfType<TextBlock>().Any(text => string.Equals(
                    text.Text,
                    "Vault",
                    StringComparison.Ordinal))
                && Descendants(title).OfType<TintedIcon>().Any(icon =>
                    ReferenceEquals(icon.Source, Icons.ToolbarVault)),
            "The compact Vault identity did not retain its icon while removing the visible title word.");
        Require(window.WindowStyle == WindowStyle.None,
            "The Asset Library did not use the shared custom window chrome contract.");
        Require(window.ResizeMode == ResizeMode.CanResize,
            "The Asset Library window was not resizable.");
        // Rounded outer corners need both AllowsTransparency and a solid background whose alpha is
        // zero, so that the area outside the rounded surface shows through.
        Require(window.AllowsTransparency
                && window.Background is SolidColorBrush transparentBackground
                && transparentBackground.Color.A == 0,
            "The Asset Library did not expose a transparent host for its rounded outer corners.");
        var chrome = WindowChrome.GetWindowChrome(window)
            ?? throw new InvalidOperationException("The Asset Library did not expose WPF window chrome.");
        // All four corners are checked separately, so a single square corner below 10 fails the
        // check.
        Require(chrome.CornerRadius.TopLeft >= 10
                && chrome.CornerRadius.TopRight >= 10
                && chrome.CornerRadius.BottomRight >= 10
                && chrome.CornerRadius.BottomLeft >= 10,
            $"The Asset Library window chrome was not rounded ({chrome.CornerRadius}).");
        // FindName searches the window's name scope for the named border. The border must clip its
        // children, and at least its top-left and bottom-right radii must be non-zero.
        var rootSurface = window.FindName("WindowSurface") as Border
                          ?? throw new InvalidOperationException("The Asset Library rounded root surface was missing.");
        Require(rootSurface.ClipToBounds && rootSurface.CornerRadius.TopLeft > 0
                && rootSurface.CornerRadius.BottomRight > 0,
            "The Asset Library root surface did not clip content to its rounded corners.");
        Require(EditorWindowChrome.GetSupportsFullscreen(window),
            "The Asset Library did not opt into the shared fullscreen behavior.");
        Require(EditorWindowChrome.GetShowFullscreenButton(window),
            "The Asset Library did not expose its fullscreen caption action.");
    }

    /// <summary>
    /// Returns the subset of rendered automation IDs that the caller records. Before that it checks
    /// the toolbar and gallery parts, the absence of window buttons and the status strip, pixel
    /// scrolling, mosaic gaps, and tile title and sale presentation.
    /// </summary>
    private static IReadOnlyList<string> AssertRenderedChrome(DependencyObject renderHost)
    {
        // Blank IDs are dropped and duplicates are collapsed with ordinal comparison, so several
        // tiles sharing an ID count once.
        var ids = Descendants(renderHost)
            .OfType<FrameworkElement>()
            .Select(AutomationProperties.GetAutomationId)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
        var requiredRenderedIds = new[]
        {
            "AssetLibrary.TopBar",
            "AssetLibrary.Search",
            "AssetLibrary.SearchIcon",
            "AssetLibrary.ClearSearch",
            "AssetLibrary.Filters",
            "AssetLibrary.SourceFilter",
            "AssetLibrary.LocalMenu",
            "AssetLibrary.CartMenu",
            "AssetLibrary.CartIcon",
            "AssetLibrary.Collapse",
            "AssetLibrary.GallerySurface",
        };
        foreach (var id in requiredRenderedIds)
        {
            Require(ids.Contains(id, StringComparer.Ordinal), $"The rendered Asset Library chrome was missing '{id}'.");
        }

        // Any ID with the "Window." prefix counts as a caption button, so the rendered content
        // must hold none of them, nor any of the four listed AssetLibrary IDs.
        Require(!ids.Any(id => id.StartsWith("Window.", StringComparison.Ordinal))
                && !ids.Contains("AssetLibrary.PopOut", StringComparer.Ordinal)
                && !ids.Contains("AssetLibrary.CloseDocked", StringComparer.Ordinal)
                && !ids.Contains("AssetLibrary.Dock", StringComparer.Ordinal)
                && !ids.Contains("AssetLibrary.Status", StringComparer.Ordinal),
            "The minimal Vault chrome retained a window button or footer status strip.");

        // Single throws unless exactly one ListBox carries the tile rows ID.
        var tileRows = Descendants(renderHost)
            .OfType<ListBox>()
            .Single(list => string.Equals(
                AutomationProperties.GetAutomationId(list),
                "AssetLibrary.TileRows",
                StringComparison.Ordinal));
        Require(VirtualizingPanel.GetScrollUnit(tileRows)
                == ScrollUnit.Pixel,
            "The mixed-height promotion gallery did not retain smooth pixel scrolling.");
        AssertVerticalMosaicBandGaps(tileRows);
        AssertTileTitleAndSalePresentation(renderHost);

        // The pattern keeps nine of the eleven required IDs and leaves out the two cart IDs. The
        // result follows the tree traversal order of ids, not the order listed here.
        return ids.Where(id => id is
            "AssetLibrary.TopBar"
            or "AssetLibrary.Search"
            or "AssetLibrary.SearchIcon"
            or "AssetLibrary.ClearSearch"
            or "AssetLibrary.Filters"
            or "AssetLibrary.SourceFilter"
            or "AssetLibrary.LocalMenu"
            or "AssetLibrary.Collapse"
            or "AssetLibrary.GallerySurface").ToArray();
    }

    private static void AssertTileTitleAndSalePresentation(DependencyObject renderHost)
    {
        // Only tiles with a non-zero laid-out size count, so tiles that have not been arranged are
        // left out of the overlay count.
        var tiles = Descendants(renderHost)
            .OfType<AssetLibrarySquareTileButton>()
            .Where(tile => tile.ActualWidth > 0 && tile.ActualHeight > 0)
            .ToArray();
        var titleOverlays = Descendants(renderHost)
            .OfType<Border>()
            .Where(border => AutomationProperties.GetAutomationId(border)
                .StartsWith("AssetLibrary.TileTitle.", StringComparison.Ordinal))
            .ToArray();
        // There must be at least one sized tile, and the number of title overlays must equal the
        // number of sized tiles.
        Require(tiles.Length != 0 && titleOverlays.Length == tiles.Length,
            "Every realized Vault tile did not expose exactly one bottom title overlay.");
        foreach (var tile in tiles)
        {
            var tileViewModel = tile.DataContext as LocalAssetLibraryTileViewModel
                                ?? throw new InvalidOperationException("A realized Vault tile lost its tile view model.");
            // Each overlay is found by an ID built from the asset ID; for example, asset "x"
            // matches "AssetLibrary.TileTitle.x".
            var overlayId = $"AssetLibrary.TileTitle.{tileViewModel.Entry.AssetId}";
            var overlay = titleOverlays.SingleOrDefault(candidate => string.Equals(
                AutomationProperties.GetAutomationId(candidate),
                overlayId,
                StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"The Vault tile '{tileViewModel.Entry.Title}' lost its title overlay.");
            var titles = Descendants(overlay).OfType<TextBlock>().ToArray();
            var hoverTriggers = overlay.Style.Triggers.OfType<DataTrigger>()
                .Select(trigger => (trigger.Binding as Binding)?.Path?.Path)
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .ToArray();
            // At rest the overlay must be collapsed and hold a single TextBlock with the exact
            // entry title. Its style must have DataTriggers bound to both IsMouseOver and
            // IsKeyboardFocusWithin.
            Require(overlay.Visibility == Visibility.Collapsed
                    && titles.Length == 1
                    && string.Equals(titles[0].Text, tileViewModel.Entry.Title, StringComparison.Ordinal)
                    && hoverTriggers.Contains("IsMouseOver", StringComparer.Ordinal)
                    && hoverTriggers.Contains("IsKeyboardFocusWithin", StringComparer.Ordinal),
                $"The Vault tile '{tileViewModel.Entry.Title}' did not stay quiet until hover or keyboard focus with one bottom title.");
            // The tile's automation name must equal its title. An empty or blank OfferLabel makes
            // the price check pass, since no text can match it.
            Require(string.Equals(AutomationProperties.GetName(tile), tileViewModel.Entry.Title, StringComparison.Ordinal)
                    && !Descendants(tile).OfType<TextBlock>().Any(text =>
                        !string.IsNullOrWhiteSpace(tileViewModel.Entry.OfferLabel)
                        && string.Equals(text.Text, tileViewModel.Entry.OfferLabel, StringComparison.Ordinal)),
                $"The Vault tile '{tileViewModel.Entry.Title}' lost its accessible name or exposed a persistent price.");
        }

        var badges = Descendants(renderHost)
            .OfType<Border>()
            .Where(border => AutomationProperties.GetAutomationId(border)
                .StartsWith("AssetLibrary.SaleBadge.", StringComparison.Ordinal))
            .ToArray();
        var activeBadges = badges.Where(badge => badge.Visibility == Visibility.Visible).ToArray();
        // Exactly these four fixture assets are expected to show a visible sale badge.
        var expectedAssetIds = new HashSet<string>(StringComparer.Ordinal)
        {
            "asset-armoured-front-quarter",
            "asset-deck-hardware",
            "asset-dry-meadow-backlight",
            "asset-basalt-fracture",
        };
        Require(activeBadges.Length == expectedAssetIds.Count,
            $"The rendered Vault exposed {activeBadges.Length} active sale badges instead of four.");
        foreach (var badge in activeBadges)
        {
            var placement = badge.DataContext as AssetLibraryTilePlacement
                ?? throw new InvalidOperationException("A Vault sale badge lost its tile placement.");
            var entry = placement.Tile.Entry;
            var badgeText = Descendants(badge).OfType<TextBlock>().SingleOrDefault()
                ?? throw new InvalidOperationException($"The sale badge for '{entry.Title}' had no discount label.");
            var badgeBackground = badge.Background as SolidColorBrush;
            var textForeground = badgeText.Foreground as SolidColorBrush;
            // Remove returns false for an unknown or repeated asset ID, so each visible badge must
            // map to a distinct expected asset. Green must exceed both red and blue; for example,
            // a colour of (40, 180, 90) passes, while (200, 180, 90) fails because red is larger.
            Require(expectedAssetIds.Remove(entry.AssetId)
                    && entry.IsOnSale
                    && string.Equals(badgeText.Text, entry.SaleDiscountLabel, StringComparison.Ordinal)
                    && string.Equals(AutomationProperties.GetName(badge), entry.SaleAccessibilityLabel, StringComparison.Ordinal)
                    && badgeBackground is not null
                    && badgeBackground.Color.G > 0
                    && badgeBackground.Color.G > badgeBackground.Color.R
                    && badgeBackground.Color.G > badgeBackground.Color.B
                    && textForeground is not null
                    && textForeground.Color.G > 0
                    && textForeground.Color.G > textForeground.Color.R
                    && textForeground.Color.G > textForeground.Color.B,
                $"The sale badge for '{entry.Title}' did not retain its authoritative percentage, accessibility, or green sale treatment.");
        }

        // After the loop the set must be empty, proving that all four expected badges appeared.
        // Every hidden badge must belong to a tile that is not on sale.
        Require(expectedAssetIds.Count == 0
                && badges.Where(badge => badge.Visibility != Visibility.Visible)
                    .All(badge => badge.DataContext is AssetLibraryTilePlacement placement
                                  && placement.Tile is { Entry: { IsOnSale: false } }),
            "A normal Vault tile received sale styling, or an expected sale tile was absent.");
    }

    /// <summary>
    /// Moves the content into a standalone grid that carries the view model and the window's
    /// brushes, so it can be laid out and rendered outside the window.
    /// </summary>
    private static Grid CreateRenderHost(
        LocalAssetLibraryWindow window,
        FrameworkElement content,
        LocalAssetLibraryViewModel viewModel)
    {
        // Detach the complete owner from its ContentControl.
        var hostBrush = window.Background is { Opacity: > 0 } background
            ? window.Background
            : new SolidColorBrush(Color.FromRgb(20, 22, 27));
        var hostForeground = window.Foreground is { Opacity: > 0 } foreground
            ? foreground
            : new SolidColorBrush(Color.FromRgb(239, 242, 247));
        // A WPF element can have only one logical parent, so the window must give up the content
        // before the grid adds it.
        window.Content = null;
        var host = new Grid
        {
            Background = hostBrush,
            DataContext = viewModel,
        };
        // Foreground is set as the inherited TextElement property so that text in the moved
        // content picks it up, as it did inside the window.
        host.SetValue(TextElement.ForegroundProperty, hostForeground);
        host.Children.Add(content);
        return host;
    }
}
