/*
 * Smoke checks for the asset library window. One check measures the vertical spacing between
 * mosaic band rows in a gallery list; the other opens a tile's product page, reselects the current
 * filter, and confirms the page stays open until Back returns to the gallery. A helper builds a
 * store-origin image tile. The shared helpers Layout, PumpDispatcher, Descendants and Require come
 * from the rest of the partial class.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    private static void AssertVerticalMosaicBandGaps(ListBox gallery)
    {
        // Only band items with a nonzero height are measured. Their bounds are mapped into gallery
        // coordinates and sorted top to bottom, so neighbouring entries in the array are
        // neighbouring rows.
        var bands = Descendants(gallery).OfType<ListBoxItem>()
            .Where(item => item.DataContext is AssetLibraryMosaicBand && item.ActualHeight > 0d)
            .Select(item => item.TransformToAncestor(gallery).TransformBounds(new Rect(0d, 0d, item.ActualWidth, item.ActualHeight)))
            .OrderBy(bounds => bounds.Top)
            .ToArray();
        // Each band is paired with the next one down. For example, an upper bottom of 120 and a
        // lower top of 123 give a gap of 3.
        var gaps = bands.Zip(bands.Skip(1), (upper, lower) => lower.Top - upper.Bottom).ToArray();
        // Fewer than two bands produce no gaps and fail. Each gap may differ from 3 by up to 0.5,
        // so 2.5 to 3.5 passes.
        Require(gaps.Length != 0 && gaps.All(gap => Math.Abs(gap - 3d) <= 0.5), "Vault mosaic bands did not retain an exact three-pixel vertical gap without an outer top gutter.");
    }

    private static LocalAssetLibraryTileViewModel CreatePromotionTile(string assetId, string title)
    {
        // The entry has a fixed provider, Store origin and Image kind; only the id and title vary.
        return new LocalAssetLibraryTileViewModel(new LocalAssetLibraryEntry
        {
            AssetId = assetId,
            ProviderId = "inref-web",
            Origin = LocalAssetLibraryOrigin.Store,
            Title = title,
            Kind = LocalAssetLibraryContentKind.Image,
        });
    }

    private static object AssertBackgroundFilterRefreshPreservesProductPage(LocalAssetLibraryWindow window, FrameworkElement renderHost, LocalAssetLibraryViewModel viewModel, LocalAssetLibraryTileViewModel tile)
    {
        // Layout and a dispatcher pump let templates realize, so the named elements exist before
        // the tree is searched.
        Layout(renderHost, NormalWidth, NormalHeight);
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        var elements = Descendants(renderHost).OfType<FrameworkElement>().ToArray();
        var product = elements.Single(element => string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ProductPage", StringComparison.Ordinal));
        var gallery = elements.Single(element => string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.GallerySurface", StringComparison.Ordinal));
        // Prefers the button bound to the given tile. If there is none, it falls back to the first
        // tile button, and First throws when no tile button exists.
        var productButton = elements.OfType<Button>().FirstOrDefault(button => ReferenceEquals(button.DataContext, tile))
            ?? elements.OfType<Button>().First(button => button.DataContext is LocalAssetLibraryTileViewModel);
        // The tile is reassigned so the reported assetId matches the button actually clicked.
        tile = (LocalAssetLibraryTileViewModel)productButton.DataContext;
        var filters = elements.OfType<ListBox>().Single(element => string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Filters", StringComparison.Ordinal));

        productButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, productButton));
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(product.Visibility == Visibility.Visible && gallery.Visibility == Visibility.Collapsed, "A Vault tile did not open its product page.");

        var back = Descendants(product).OfType<Button>().Single(element => string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.BackToGallery", StringComparison.Ordinal));
        var selectedFilter = viewModel.SelectedFilter;
        // Clearing and then restoring the same filter raises two selection changes. This imitates
        // a refresh without changing the filter.
        filters.SelectedItem = null;
        filters.SelectedItem = selectedFilter;
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(product.Visibility == Visibility.Visible && gallery.Visibility == Visibility.Collapsed, "A background Vault filter refresh closed the active product page.");

        back.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, back));
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(product.Visibility == Visibility.Collapsed && gallery.Visibility == Visibility.Visible, "The focused Vault navigation regression did not return to the gallery.");

        // The three boolean flags are literal true; only assetId depends on the run.
        return new
        {
            productPageOpened = true,
            filterRefreshPreservedProductPage = true,
            backReturnedToGallery = true,
            galleryVisible = true,
            assetId = tile.Entry.AssetId,
        };
    }
}
