/*
 * Checks pack navigation on the library window's product page, using the real view model and real
 * click events. An image entry is selected and its parent-pack button is clicked. The test then
 * checks that the pack opens with a full-resolution cover, with zoom and scroll reset and the cart
 * unchanged. It lays out and renders the pack page at three widths, then clicks a sibling member
 * and checks that the individual image page comes back. PackNavigationFixture builds store entries
 * that reuse an existing preview file, and AssertPackProductInformation checks the pack's metadata
 * panel. The application's ShutdownMode is changed for the run and restored in the finally block.
 */
using System.Buffers.Binary;
using System.ComponentModel;
using System.IO;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;
using InRef.Controls;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LauncherButton = System.Windows.Controls.Button;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Drives the real local-library window through authored library-record mutations.</summary>
public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Builds a Store-origin entry whose title is its id and whose preview file is borrowed from an
    /// existing image, so no new artwork is needed; Kind defaults to Image and a null tag list
    /// becomes an empty array.
    /// </summary>
    private static LocalAssetLibraryEntry PackNavigationFixture(LocalAssetLibraryEntry image, string id, string provider, string packId, LocalAssetLibraryContentKind kind = LocalAssetLibraryContentKind.Image, string[]? tags = null) => new()
    {
        AssetId = id,
        ProviderId = provider,
        PackId = packId,
        Title = id,
        Kind = kind,
        Origin = LocalAssetLibraryOrigin.Store,
        PreviewFilePath = image.PreviewFilePath,
        Tags = tags ?? []
    };

    /// <summary>
    /// Returns an anonymous summary of the run; the window, the off-screen host and the view model
    /// are created here and always torn down in the finally block.
    /// </summary>
    private static object AssertProductPackNavigation(string rootPath, string outputDirectory, IAssetLibraryStoreProvider? storeProvider = null)
    {
        LocalAssetLibraryWindow window = new(rootPath, new RecordingBoardBridge(), assetStoreProvider: storeProvider) { ShowActivated = false, ShowInTaskbar = false };
        // Fails fast if the window's DataContext or Content is not the expected type, because
        // every later step reads through these two.
        LocalAssetLibraryViewModel viewModel = window.DataContext as LocalAssetLibraryViewModel ?? throw new InvalidOperationException("The isolated pack window lost its real view model.");
        FrameworkElement content = window.Content as FrameworkElement ?? throw new InvalidOperationException("The isolated pack window lost its renderable workspace.");
        Grid productHost = CreateRenderHost(window, content, viewModel);
        // The catalogue must be loaded before DetailEntries is queried; the wait allows up to 30
        // seconds.
        WaitForTask(viewModel.RefreshAsync(), TimeSpan.FromSeconds(30), "isolated pack catalogue");
        FrameworkElement productPage = ProductChromeElement<FrameworkElement>(productHost, "AssetLibrary.ProductPage");
        window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
        // Snapshot of the cart count; later checks compare against it to prove that navigation
        // never adds to or removes from the cart.
        int cartCount = viewModel.CartCount;
        // Saved so the finally block can restore the application's original shutdown behaviour.
        ShutdownMode originalShutdown = Application.Current.ShutdownMode;
        LocalAssetLibraryEntry selected = viewModel.DetailEntries.Single(entry => entry.AssetId == "asset-basalt-fracture");
        // The parent pack is the entry whose AssetId equals the selected image's PackId from the
        // same provider; Single throws if the fixture has none or more than one.
        LocalAssetLibraryEntry pack = viewModel.DetailEntries.Single(entry => entry.AssetId == selected.PackId && entry.ProviderId == selected.ProviderId);
        // The sibling is the first other image in the same pack and provider; it is the target of
        // the member click near the end.
        LocalAssetLibraryEntry sibling = viewModel.DetailEntries.First(entry => entry.Kind == LocalAssetLibraryContentKind.Image && entry.PackId == selected.PackId && entry.ProviderId == selected.ProviderId && entry.AssetId != selected.AssetId);
        viewModel.SelectedEntry = selected;
        InvokeProductViewportMethod(window, "ShowProductPage");
        Layout(productHost, NarrowHeight, 1200);
        AssetLibraryDetailContent imageDetails = ProductChromeElement<AssetLibraryDetailContent>(productPage, "AssetLibrary.TypeDetails");
        // The preview loader delegate must point at this view model instance, otherwise previews
        // would not go through its provider-aware loading.
        Require(ReferenceEquals(imageDetails.PreviewLoader?.Target, viewModel), "Product details did not bind the view model's provider-aware preview loader.");
        TextBlock productTitle = ProductChromeElement<TextBlock>(productPage, "AssetLibrary.ProductTitle");
        ScrollViewer productScroll = ProductChromeElement<ScrollViewer>(productPage, "AssetLibrary.ProductPageScroll");
        FrameworkElement productPreview = ProductChromeElement<FrameworkElement>(productPage, "AssetLibrary.ProductPreview");
        // Borderless, non-activated host placed at -20000,-20000 so it is really shown yet off
        // screen; with no chrome, productHost should sit at the window origin, which is checked at
        // each width.
        Window nativeHost = new()
        {
            Content = productHost,
            Width = NarrowHeight,
            Height = 1200,
            Left = -20000,
            Top = -20000,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            ShowActivated = false,
            ShowInTaskbar = false
        };
        List<object> packItemRows = [ ];
        // With OnExplicitShutdown, closing these windows cannot end the application while the
        // smoke run continues.
        Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // Top-left alignment keeps productHost at (0,0) inside the host, so the translated
            // capture point stays at zero when the width changes.
            productHost.HorizontalAlignment = HorizontalAlignment.Left;
            productHost.VerticalAlignment = VerticalAlignment.Top;
            nativeHost.Show();
            // Selection and page opening are repeated once the host is shown, so the page is
            // realized inside a live window.
            viewModel.SelectedEntry = selected;
            InvokeProductViewportMethod(window, "ShowProductPage");
            // Waits for a decoded bitmap preview and exactly one parent-pack button before
            // clicking anything.
            WaitForCondition(() => viewModel.SelectedPreview is BitmapSource
                && PackButtons(imageDetails, "AssetLibrary.Pack.Parent.").Length == 1, TimeSpan.FromSeconds(15), "real image page parent pack button");
            Layout(productHost, NarrowHeight, 1200);
            // Zooms to 2x at (40,40) so the page is in inspection mode; the pack click must later
            // reset the zoom to 1.
            InvokeProductViewportMethod(window, "SetProductPreviewZoom", 2.0, new Point(40, 40));
            Require(window.ProductPreviewZoom > 1, "The navigation fixture did not enter image inspection.");
            LauncherButton packButton = ProductChromeElement<LauncherButton>(imageDetails, "AssetLibrary.Pack.Parent." + pack.AssetId);
            // Raises ButtonBase.ClickEvent on the button itself, so the real routed click handlers
            // run instead of a view-model shortcut.
            packButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, packButton));
            Require(InRef.Services.WicDecode.TryReadPixelSize(pack.PreviewFilePath, out int coverWidth, out int coverHeight, out _), "The pack fixture lost its published cover artwork.");
            // Expected decoded size is the cover's longest side capped at 4096, e.g. 6000×4000
            // gives 4096 and 3000×2000 gives 3000.
            int expectedAxis = Math.Min(Math.Max(coverWidth, coverHeight), 4096);
            WaitForCondition(() => ReferenceEquals(viewModel.SelectedEntry, pack)
                && viewModel.SelectedPreview is BitmapSource coverPreview
                && Math.Max(coverPreview.PixelWidth, coverPreview.PixelHeight) == expectedAxis, TimeSpan.FromSeconds(15), "full-resolution pack product cover after actual parent click");
            // Requiring more than 720 pixels keeps a small preview from passing the size match,
            // alongside checks for pack selection, title, visibility, reset zoom and scroll, and
            // the unchanged cart.
            Require(expectedAxis > 720
                && viewModel.IsSelectedPack
                && productTitle.Text == pack.Title
                && productPage.Visibility == Visibility.Visible
                && Math.Abs(window.ProductPreviewZoom - 1) < .001
                && productScroll.VerticalOffset == 0
                && viewModel.CartCount == cartCount,
                "The parent tile failed to open its pack/reset inspection, reused a thumbnail, or changed the cart.");
            // Three widths, the narrowest at 200 DIP, each laid out at 1200 DIP high.
            foreach (int width in new[] { NarrowHeight, 320, 200 })
            {
                nativeHost.Width = width;
                // Scroll resets before layout so bounds and captures are measured from the top of
                // the page.
                productScroll.ScrollToTop();
                Layout(productHost, width, 1200);
                Point capturePoint = productHost.TranslatePoint(new Point(), nativeHost);
                // Allows half a DIP of rounding; anything larger means the host shifted the
                // capture surface.
                Require(Math.Abs(capturePoint.X) <= .5 && Math.Abs(capturePoint.Y) <= .5, "The native pack smoke host offset the capture surface while resizing.");
                Image productImage = Descendants(productPreview).OfType<Image>().Single(element => element.Name == "ProductPreviewImage");
                Rect imageBounds = ProductViewportBounds(productImage, productPreview);
                Rect fitFrameBounds = ProductViewportBounds(productPreview, productPage);
                // Frame must clip, fill the scroll viewport width within 1 DIP and be 16:9 (320
                // wide means 180 high); the UniformToFill image must cover the frame, and nothing
                // may scroll horizontally.
                Require(productPreview.ClipToBounds
                    && productImage.Stretch == Stretch.UniformToFill
                    && Math.Abs(productPreview.ActualWidth - productScroll.ViewportWidth) <= 1
                    && Math.Abs(productPreview.ActualHeight - productPreview.ActualWidth * 9 / 16) <= 1
                    && imageBounds.Left <= .5 && imageBounds.Top <= .5 && imageBounds.Right >= productPreview.ActualWidth - .5 && imageBounds.Bottom >= productPreview.ActualHeight - .5
                    && fitFrameBounds.Left >= -.5 && fitFrameBounds.Right <= productPage.ActualWidth + .5 && productScroll.ScrollableWidth <= .5,
                    $"The {width}-DIP pack cover was not a full-width, clipped 16:9 title image.");
                AssertProductTitleOverlay(productPage, productPreview, pack.Title);
                object packInformation = AssertPackProductInformation(productPage, productPreview, viewModel, pack);
                // Fit geometry is recorded before inspection is toggled and passed to the
                // assertion afterwards, then zoom is reset so the next width starts from fit.
                Dictionary<string, double> packFitGeometry = ProductViewportGeometry(window, productHost, productPage, productPreview, productImage, productScroll);
                ToggleProductViewportInspection(window, productPreview);
                AssertProductViewportGeometry(packFitGeometry, window, productHost, productPage, productPreview, productImage, productScroll);
                InvokeProductViewportMethod(window, "ResetProductPreviewZoom");
                LauncherButton cartButton = ProductChromeElement<LauncherButton>(productPage, "AssetLibrary.PrimaryAction");
                Rect cartBounds = ProductViewportBounds(cartButton, productHost);
                // Either label is accepted because the pack may already be in the cart before this
                // run.
                bool cartLabelAccepted = cartButton.Content?.ToString() is "Add to Cart" or "Added to Cart";
                Require(cartButton.IsEnabled && cartLabelAccepted && cartBounds.Left >= 0 && cartBounds.Right <= productHost.ActualWidth + .5 && cartBounds.Top >= 0 && cartBounds.Bottom <= productHost.ActualHeight + .5,
                    "The pack purchase action was missing or clipped in the dock.");
                // Each row records the frame size, the pack information and a render saved to a
                // width-specific PNG.
                packItemRows.Add(new { width, frameWidth = productPreview.ActualWidth, frameHeight = productPreview.ActualHeight, information = packInformation, capture = Render(productHost, Path.Combine(outputDirectory, $"asset-library-pack-product-{width}.png"), width, 1200, 12000) });
            }
            // Returns to the narrow width before the member-click phase.
            nativeHost.Width = NarrowHeight;
            Layout(productHost, NarrowHeight, 1200);
            WaitForCondition(() => PackButtons(imageDetails, "AssetLibrary.Pack.Item.")
                .Any(button => AutomationProperties.GetAutomationId(button) == "AssetLibrary.Pack.Item." + sibling.AssetId), TimeSpan.FromSeconds(15), "pack page member button");
            // Scrolls to the bottom and pumps the dispatcher briefly; the member click must then
            // bring VerticalOffset back to 0.
            productScroll.ScrollToBottom();
            PumpDispatcher(TimeSpan.FromMilliseconds(25));
            LauncherButton siblingButton = ProductChromeElement<LauncherButton>(imageDetails, "AssetLibrary.Pack.Item." + sibling.AssetId);
            siblingButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, siblingButton));
            WaitForCondition(() => ReferenceEquals(viewModel.SelectedEntry, sibling) && viewModel.SelectedPreview is BitmapSource, TimeSpan.FromSeconds(10), "real pack member click");
            Layout(productHost, NarrowHeight, 1200);
            // After the member click, the page must leave pack mode, show the sibling's title with
            // zoom and scroll reset and the cart unchanged, and collapse the pack-only panel.
            Require(!viewModel.IsSelectedPack && productTitle.Text == sibling.Title && productScroll.VerticalOffset == 0 && Math.Abs(window.ProductPreviewZoom - 1) < .001 && viewModel.CartCount == cartCount
                && ProductChromeElement<FrameworkElement>(productPage, "AssetLibrary.PackInformation").Visibility == Visibility.Collapsed,
                "A pack member click did not restore the individual image page or retained pack-only metadata.");
            AssertImageProductInformation(productPage, viewModel);
            // The nested contract, cover-fallback and cart-flow checks run while the windows are
            // still open, in the order written.
            return new
            {
                parentId = pack.AssetId,
                siblingId = sibling.AssetId,
                realClick = true,
                renderedPixels = expectedAxis,
                aspectRatio = "16:9",
                resolutionUnchanged = true,
                displayedPanelLimitPreserved = true,
                metadataContract = AssertPackMetadataContract(),
                coverByteFallback = AssertPackCoverFallback(viewModel, pack, outputDirectory),
                cartFlow = AssertPackCartFlow(pack, outputDirectory),
                rows = packItemRows
            };
        }
        finally
        {
            // Detaches productHost from the native host before both windows close.
            nativeHost.Content = null;
            nativeHost.Close();
            window.Close();
            // The view model is disposed only after the window that binds to it has closed.
            viewModel.Dispose();
            Application.Current.ShutdownMode = originalShutdown;
        }
    }

    /// <summary>
    /// Checks the pack description, its six metadata fields and its tag row, and returns their
    /// values for the summary.
    /// </summary>
    private static object AssertPackProductInformation(FrameworkElement page, FrameworkElement preview, LocalAssetLibraryViewModel viewModel, LocalAssetLibraryEntry pack)
    {
        FrameworkElement information = ProductChromeElement<FrameworkElement>(page, "AssetLibrary.PackInformation");
        TextBlock description = ProductChromeElement<TextBlock>(page, "AssetLibrary.ProductDescription");
        Border divider = ProductChromeElement<Border>(page, "AssetLibrary.ProductDescriptionDivider");
        ItemsControl tags = ProductChromeElement<ItemsControl>(page, "AssetLibrary.ProductFeatures");
        // Literal values match the fixture: 354,900,000 bytes / 1,048,576 ≈ 338.46, shown as 338.5
        // MB, and 3 images plus 5 models give the ItemCount of 8.
        var expectedFields = new Dictionary<string, string>
        {
            ["PackCreator"] = pack.Author,
            ["PackLicense"] = pack.LicenceLabel,
            ["PackContents"] = "3 images · 5 3D models",
            ["PackSize"] = "338.5 MB",
            ["PackResolution"] = "6000 × 6000 px · 6200 × 6200 px",
            ["PackFormats"] = "GLB, JPEG"
        };
        // Requires the image-only panel to be collapsed and a vertical order of preview, then
        // description (gap at most 24 DIP), tags, divider and pack information.
        bool populated = information.Visibility == Visibility.Visible
            && pack.ItemCount == 8
            && pack.OriginalFileSizeBytes == 354_900_000L
            && ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductInformation").Visibility == Visibility.Collapsed
            && description.Text == pack.Description
            && !string.IsNullOrWhiteSpace(description.Text)
            && ProductViewportBounds(description, page).Top >= ProductViewportBounds(preview, page).Bottom
            && ProductViewportBounds(description, page).Top - ProductViewportBounds(preview, page).Bottom <= 24
            && ProductViewportBounds(tags, page).Top >= ProductViewportBounds(description, page).Bottom
            && ProductViewportBounds(divider, page).Top >= ProductViewportBounds(tags, page).Bottom
            && ProductViewportBounds(information, page).Top >= ProductViewportBounds(divider, page).Bottom;
        Require(populated, "The pack page lost its real description/metadata or retained the image-only information panel.");
        // Each field must match exactly, be visible, use at least 12pt text, wrap, and stay inside
        // the panel's width.
        foreach ((string id, string expected) in expectedFields)
        {
            TextBlock value = ProductChromeElement<TextBlock>(information, "AssetLibrary." + id);
            Rect bounds = ProductViewportBounds(value, information);
            Require(value.Text == expected && value.Visibility == Visibility.Visible && value.FontSize >= 12
                && value.TextWrapping == TextWrapping.Wrap && bounds.Left >= 0 && bounds.Right <= information.ActualWidth + .5,
                $"The pack field '{id}' was missing, clipped, or did not describe the published originals: '{value.Text}'.");
        }
        string[] expectedBadges = [.. viewModel.SelectedProductTags.Select(badge => badge.Label)];
        // Expected tags drop blanks, trim, remove case-insensitive duplicates and keep the first
        // ten, e.g. [" Rock", "rock", "", "Lava"] gives ["Rock", "Lava"].
        string[] expectedTags = [.. pack.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag)).Select(tag => tag.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Take(10)];
        // Only TextBlocks with the FeatureBadge id prefix count as rendered tags.
        TextBlock[] tagValues = [.. Descendants(tags).OfType<TextBlock>().Where(value => AutomationProperties.GetAutomationId(value).StartsWith("AssetLibrary.FeatureBadge.", StringComparison.Ordinal))];
        // One to ten badges must match the derived tags and the rendered text in order, each with
        // help text; the High Res badge must mention both 6000 and 6200.
        Require(tags.Visibility == Visibility.Visible && expectedBadges.Length is > 0 and <= 10 && expectedBadges.SequenceEqual(expectedTags)
            && tagValues.Select(value => value.Text).SequenceEqual(expectedBadges) && tagValues.All(value => !string.IsNullOrWhiteSpace(AutomationProperties.GetHelpText(value)))
            && viewModel.SelectedFeatureBadges.Single(badge => badge.Label == "High Res").Detail.Contains("6000") && viewModel.SelectedFeatureBadges.Single(badge => badge.Label == "High Res").Detail.Contains("6200"),
            "The pack lost its authored tag row, ten-tag limit, or verified original-resolution metadata.");
        // Each tag must stay inside the tag row's width at the narrow column size.
        foreach (TextBlock value in tagValues)
        {
            Rect bounds = ProductViewportBounds(value, tags);
            Require(bounds.Left >= 0 && bounds.Right <= tags.ActualWidth + .5, "A pack tag clipped beyond the narrow detail column.");
        }
        return new { description = description.Text, fields = expectedFields, sourceOrderedTags = expectedBadges };
    }
}
