/*
 * Runs the Asset Library smoke checks on a purchasable Store product page, the narrow category
 * filter list, bounded WebP preview decoding, and preview watermarking. The product-page check
 * binds a fresh view model to a live page and finds controls by automation id. It asserts their
 * text and state, renders the page in two themes at several widths, and restores the host
 * afterwards. For the command-line path, TryRunPreviewDecodingFromArgs resolves an output
 * directory and RunPreviewDecoding writes fixtures and decodes them through
 * LocalAssetLibraryPreviewService. RunPreviewDecoding then calls RunPreviewWatermarks, and each
 * writes PNG captures and a JSON report into that directory.
 */
#nullable disable warnings

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;
using InRef.ViewModels.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Builds its own view model, binds it to the page, checks the rendered offer and then the
    /// add-to-cart routes, and returns a summary of the asserted values. The view model is disposed
    /// in the outer finally even when a check fails.
    /// </summary>
    private static object AssertPurchasableProductBindings(
        FrameworkElement page,
        string previewPath,
        FrameworkElement renderHost,
        string outputDirectory)
    {
        // The same bridge instance goes to the view model and later to
        // AssertProductAddToCartRoutes, so that call sees the bridge the view model actually uses.
        var boardBridge = new RecordingBoardBridge();
        // The null-forgiving operator assumes previewPath includes a directory; the store provider
        // and view model both read from that directory.
        var previewDirectory = Path.GetDirectoryName(previewPath)!;
        // The cart file name carries a fresh Guid, so each run starts with its own cart file
        // instead of one left by an earlier run.
        var purchaseViewModel = new LocalAssetLibraryViewModel(
            previewDirectory,
            boardBridge,
            assetStoreProvider: new PurchasableSmokeStoreProvider(
                "store:purchasable-product-smoke",
                previewDirectory),
            cartStoragePath: Path.Combine(
                outputDirectory,
                $"purchase-cart-{Guid.NewGuid():N}.json"));
        try
        {
            // The visual page is unowned, proving that a purchasable Store
            // entry exposes the checkout affordance rather than inheriting the
            // existing product's sample-only use mode.
            purchaseViewModel.SelectedEntry = new LocalAssetLibraryEntry
            {
                AssetId = "store:purchasable-product-smoke",
                ProviderId = "smoke-store",
                ProviderDisplayName = "Vault smoke store",
                Origin = LocalAssetLibraryOrigin.Store,
                Availability = LocalAssetLibraryAvailability.Purchasable,
                UseMode = LocalAssetLibraryUseMode.Acquire,
                Kind = LocalAssetLibraryContentKind.Image,
                FilePath = previewPath,
                PreviewFilePath = previewPath,
                Title = "Premium Detail Fixture",
                Description = "A full-resolution image asset with a clear preview and verified delivery to your board.",
                StateMessage = "The verified original is available after purchase.",
                LicenceLabel = "Commercial licence",
                OfferLabel = "£9.00",
                Sale = new AssetStoreSale
                {
                    CampaignId = "fixture-sale",
                    CampaignLabel = "Fixture Sale",
                    RegularAmountMinor = 1200L,
                    Currency = "GBP",
                    FormattedRegularPrice = "£12.00",
                    DiscountPercent = 25,
                },
            };
            // The entry is selected before the page is bound, and the dispatcher pump plus
            // UpdateLayout let bindings apply and templates realize before the visual tree is
            // searched.
            page.DataContext = purchaseViewModel;
            PumpDispatcher(TimeSpan.FromMilliseconds(25));
            page.UpdateLayout();

            // Single fails on zero or several matches, so each automation id looked up here must
            // occur exactly once in the page.
            var offer = Descendants(page).OfType<TextBlock>().Single(element =>
                string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    "AssetLibrary.ProductOffer",
                    StringComparison.Ordinal));
            var regularOffer = Descendants(page).OfType<TextBlock>().Single(element =>
                string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    "AssetLibrary.ProductRegularOffer",
                    StringComparison.Ordinal));
            var sale = Descendants(page).OfType<TextBlock>().Single(element =>
                string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    "AssetLibrary.ProductSale",
                    StringComparison.Ordinal));
            var license = Descendants(page).OfType<TextBlock>().Single(element =>
                string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    "AssetLibrary.ProductLicense",
                    StringComparison.Ordinal));
            var primaryButton = Descendants(page).OfType<Button>().Single(element =>
                string.Equals(
                    AutomationProperties.GetAutomationId(element),
                    "AssetLibrary.PrimaryAction",
                    StringComparison.Ordinal));
            // Single makes a missing or duplicated purchase surface a failure even though only its
            // presence is checked.
            var purchaseSurface = Descendants(page).OfType<Border>().Single(element =>
                AutomationProperties.GetAutomationId(element) ==
                "AssetLibrary.ProductPurchase");
            // The sale label joins CampaignLabel and DiscountPercent, giving "Fixture Sale · 25%
            // off". The regular price must carry a text decoration, and Content is an object, so
            // it is compared with Equals.
            Require(
                offer.Text == "£9.00" &&
                offer.Visibility == Visibility.Visible &&
                regularOffer.Text == "£12.00" &&
                regularOffer.Visibility == Visibility.Visible &&
                regularOffer.TextDecorations.Count > 0 &&
                sale.Text == "Fixture Sale · 25% off" &&
                sale.Visibility == Visibility.Visible &&
                license.Text == "Commercial licence" &&
                Equals(primaryButton.Content, "Add to Cart") &&
                primaryButton.Visibility == Visibility.Visible &&
                primaryButton.IsEnabled,
                "The Vault product page did not render an enabled purchasable offer, licence, and checkout action.");
            // The presentation result is kept for the report and the same check is repeated at
            // every render width below.
            var purchasePresentation = AssertProductPurchasePresentation(page);
            // Texts are captured right after the assertions, so the returned summary holds the
            // values that were checked rather than anything left after the renders and cart
            // routes.
            var purchaseOffer = offer.Text;
            var regularPurchaseOffer = regularOffer.Text;
            var purchaseSale = sale.Text;
            var purchaseLicense = license.Text;
            var buttonLabel = primaryButton.Content?.ToString();

            // Rendering waits up to 10 seconds for the preview, so the PNG captures include the
            // product image rather than an empty slot.
            WaitForCondition(
                () => purchaseViewModel.SelectedPreview is not null,
                TimeSpan.FromSeconds(10),
                "purchase preview capture");

            // Render that exact product page with both shipped themes at three
            // heights. The shorter viewports catch title/offer wrapping that
            // clips trust copy or the centred primary action off-canvas.
            var originalTheme = InRef.Services.ThemeManager.TryLoadThemeById(
                InRef.Services.ThemeManager.CurrentThemeId);
            // The host's resources and size are saved here and restored in the finally block; the
            // int casts drop any fractional part of the actual size.
            var originalRenderResources = renderHost.Resources;
            var originalRenderWidth = (int)renderHost.ActualWidth;
            var originalRenderHeight = (int)renderHost.ActualHeight;
            try
            {
                foreach (var themeId in new[] { "light-arc", "dark-arc" })
                {
                    InRef.Services.ThemeManager.ApplyThemeById(themeId);
                    // After each theme switch the host gets a new dictionary that merges
                    // Application.Current.Resources, so its lookups go through the application's
                    // current resources.
                    renderHost.Resources = new ResourceDictionary();
                    renderHost.Resources.MergedDictionaries.Add(
                        Application.Current.Resources);
                    PumpDispatcher(TimeSpan.FromMilliseconds(25));
                    // Each value is used as the layout and render width, with the height fixed at
                    // 1100.
                    foreach (var renderWidth in new[] { NarrowHeight, 320, 200 })
                    {
                        // Layout runs before the presentation check, so the check measures the
                        // page at this width rather than the previous one.
                        Layout(renderHost, renderWidth, 1100);
                        AssertProductPurchasePresentation(page);
                        // The NarrowHeight render keeps the plain file name, and only the extra
                        // widths add a suffix.
                        var themeOutput = renderWidth == NarrowHeight
                            ? $"asset-library-purchase-{themeId}.png"
                            : $"asset-library-purchase-{themeId}-{renderWidth}.png";
                        Render(renderHost, Path.Combine(
                            outputDirectory,
                            themeOutput),
                            renderWidth,
                            1100,
                            12000);
                    }
                }
            }
            finally
            {
                // Resources, theme and size are restored even if a render throws; the theme is
                // reapplied only when the original could be loaded.
                renderHost.Resources = originalRenderResources;
                if (originalTheme is not null)
                    InRef.Services.ThemeManager.ApplyTheme(originalTheme);
                Layout(renderHost, originalRenderWidth, originalRenderHeight);
            }
            // The cart routes run after the host is back at its original size and theme.
            AssertProductAddToCartRoutes(
                page,
                primaryButton,
                purchaseViewModel,
                boardBridge);

            // Clearing the data context detaches the page from the view model before the finally
            // block disposes it.
            page.ClearValue(FrameworkElement.DataContextProperty);
            PumpDispatcher(TimeSpan.FromMilliseconds(25));
            return new
            {
                offer = purchaseOffer,
                regularOffer = regularPurchaseOffer,
                sale = purchaseSale,
                license = purchaseLicense,
                buttonLabel,
                primaryVisible = true,
                primaryEnabled = true,
                purchaseSurface = purchasePresentation,
                exposedCommands = true,
            };
        }
        finally
        {
            purchaseViewModel?.Dispose();
        }
    }

    /// <summary>
    /// Writes a full-resolution opaque PNG with a gradient and a 40-pixel
    /// marker grid. It is intentionally large enough to prove bounded decoding.
    /// </summary>
    private static void WriteVaultDetailFixture(string path)
    {
        // Bgra32 uses 4 bytes per pixel, so a row is 6400 bytes and the buffer is 6,400,000 bytes.
        const int width = 1600, height = 1000, rowStride = width * 4;
        var pixels = new byte[rowStride * height];
        // A deterministic gradient gives the viewport visible texture; its
        // grid lines show whether the full frame is cropped.
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = y * rowStride + x * 4;
                // Two-pixel lines every 40 pixels: x = 0, 1, 40, 41, … are marker columns, and
                // rows work the same way.
                var marker = x % 40 < 2 || y % 40 < 2;
                // The bytes are in Bgra32 order, so this is blue. Off the grid it ramps from 40 at
                // x = 0 to 199 at x = 1599 (1599 × 160 / 1600 = 159).
                pixels[offset] = marker ? (byte)235 : (byte)(40 + x * 160 / width);
                // Green ramps from 35 to 184 down the image (999 × 150 / 1000 = 149).
                pixels[offset + 1] = marker ? (byte)205 : (byte)(35 + y * 150 / height);
                // Red follows the diagonal, from 80 up to 199 at the far corner (2598 × 120 / 2600
                // = 119).
                pixels[offset + 2] = marker ? (byte)90 : (byte)(80 + (x + y) * 120 / (width + height));
                pixels[offset + 3] = 255;
            }
        }
        // At 96 DPI, device-independent units equal pixels, so the bitmap lays out at 1600 × 1000.
        var bitmap = BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Bgra32, null, pixels, rowStride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }



    /// <summary>
    /// Proves that icon filters retain their complete geometry inside the
    /// bounded Asset Library category list and occupy a single row.
    /// </summary>
    private static object AssertCategoriesFitViewport(DependencyObject renderHost)
    {
        // A missing filter list raises InvalidOperationException instead of yielding null.
        var filterList = Descendants(renderHost)
            .OfType<ListBox>()
            .FirstOrDefault(list => string.Equals(
                AutomationProperties.GetAutomationId(list),
                "AssetLibrary.Filters",
                StringComparison.Ordinal)) ??
            throw new InvalidOperationException(
                "The narrow Asset Library category list was missing.");
        // Select the realized filter items by automation id before measuring
        // their transformed bounds.
        var filterItems = Descendants(filterList)
            .OfType<ListBoxItem>()
            .Where(item => AutomationProperties.GetAutomationId(item)
                .StartsWith("AssetLibrary.Filter.", StringComparison.Ordinal))
            .ToArray();
        // The empty case must fail here, because All over no bounds would pass the clipping check.
        Require(filterItems.Length != 0,
            "The narrow Asset Library did not realize its category controls.");

        // Maps each item's local rectangle into the list's coordinate space, so any scroll offset
        // or transform between them shows in the bounds.
        static Rect Bounds(FrameworkElement item, FrameworkElement ancestor)
            => item.TransformToAncestor(ancestor).TransformBounds(
                new Rect(0, 0, item.ActualWidth, item.ActualHeight));

        // A bound at Right = ActualWidth + 0.8 passes, while one ending 2 pixels past the edge
        // fails.
        var bounds = filterItems.Select(item => Bounds(item, filterList)).ToArray();
        // A one-pixel transform epsilon still fails a clipped or out-of-bounds
        // right-hand icon while tolerating WPF layout rounding.
        Require(bounds.All(bound =>
                bound.Left >= -1 &&
                bound.Top >= -1 &&
                bound.Right <= filterList.ActualWidth + 1 &&
                bound.Bottom <= filterList.ActualHeight + 1),
            "At least one category was clipped outside the narrow Asset Library viewport.");

        // All icon filters occupy one row. A second rounded top value means
        // the filters wrapped.
        var rows = bounds.Select(bound => Math.Round(bound.Top, 1)).Distinct().Count();
        // Tops are rounded to one decimal before counting, so 4.02 and 4.04 both become 4.0 and
        // count as one row.
        Require(rows == 1,
            $"The narrow Asset Library wrapped its icon filters across {rows} rows.");

        return new
        {
            filterCount = filterItems.Length,
            rows,
            allVisible = true,
            viewportWidth = filterList.ActualWidth,
            viewportHeight = filterList.ActualHeight,
            singleRow = true,
        };
    }

    /// <summary>
    /// Returns true when either smoke command was found in the arguments, whether or not it passed.
    /// exitCode is 1 after a failure and 0 otherwise; false means the caller should go on normally.
    /// </summary>
    private static bool TryRunPreviewDecodingFromArgs(string[] args, out int exitCode)
    {
        // The product presentation smoke has its own command and is checked
        // first.
        if (TryRunProductPresentationFromArgs(args, out exitCode))
        {
            return true;
        }

        exitCode = 0;
        // A null argument array is treated as empty, so FindIndex finds nothing and the method
        // returns false.
        args ??= Array.Empty<string>();
        // The flag may appear anywhere in the arguments and matches in any letter case.
        var index = Array.FindIndex(args, arg => string.Equals(arg, "--asset-library-preview-smoke", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        try
        {
            // The value after the flag must exist and must not start with "--", so a following
            // flag is never taken as the output directory.
            if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException("Usage: --asset-library-preview-smoke <output-directory>");
            }

            // The path is made absolute before use, so the success message and the reports name
            // the full directory.
            var outputDirectory = Path.GetFullPath(args[index + 1]);
            Directory.CreateDirectory(outputDirectory);
            RunPreviewDecoding(outputDirectory);
            Console.WriteLine("ASSET LIBRARY PREVIEW SMOKE PASSED: " + outputDirectory);
        }
        catch (Exception exception)
        {
            // Printing the whole exception includes its type, message and stack trace on standard
            // error.
            Console.Error.WriteLine($"ASSET LIBRARY PREVIEW SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        // Returns true after failures too, because the command was recognized and exitCode carries
        // the result.
        return true;
    }

    /// <summary>
    /// Decodes a transparent 1024×1536 WebP through the portrait tile path and
    /// proves that its 480×720 cache bounds retain frozen pixels without an
    /// opaque background. The detail path keeps the full source dimensions.
    /// </summary>
    private static void RunPreviewDecoding(string outputDirectory)
    {
        // The main 1024 × 1536 fixture backs both the tile and detail checks, which expect this
        // path back as the source path.
        var previewPath = Path.Combine(outputDirectory, "transparent-store-preview.webp");
        WriteTransparentWebpFixture(previewPath, 1024, 1536);

        // IsOwned is set, which RunPreviewWatermarks shows leaves preview pixels unwatermarked, so
        // the alpha samples below read the fixture's own values.
        var entry = new LocalAssetLibraryEntry
        {
            AssetId = "store:transparent-preview-regression",
            Kind = LocalAssetLibraryContentKind.Image,
            Origin = LocalAssetLibraryOrigin.Store,
            IsOwned = true,
            Title = "Transparent Store preview",
            RemotePreviewUrl = "https://store.invalid/api/v1/catalog/media/preview.webp",
        };
        // One service instance serves every decode in this method; RunPreviewWatermarks creates
        // its own.
        var service = new LocalAssetLibraryPreviewService();
        var results = new List<object>();

        // Odd and extreme aspect ratios must still decode within the
        // 720-pixel longest-axis limit.
        void CheckBounds(int sourceWidth, int sourceHeight)
        {
            // Writes and decodes a fixture of the given size and requires a frozen, non-empty
            // bitmap whose longest side is at most 720. The reported source size and path must
            // match the fixture.
            var sourcePath = Path.Combine(outputDirectory, $"transparent-store-{sourceWidth}x{sourceHeight}.webp");
            WriteTransparentWebpFixture(sourcePath, sourceWidth, sourceHeight);
            // default is an uncancellable token, and the 720 is the same bound passed for the tile
            // check.
            var loading = service.LoadAsync(
                entry, 720, sourcePath, default);
            WaitForTask(loading, TimeSpan.FromSeconds(15), "bounded portrait WebP preview");
            var result = loading.GetAwaiter().GetResult();
            Require(result.Image is BitmapSource, "The bounded portrait WebP preview did not decode.");
            var image = (BitmapSource)result.Image!;
            Require(
                image.IsFrozen &&
                image.PixelWidth > 0 &&
                image.PixelHeight > 0 &&
                Math.Max(image.PixelWidth, image.PixelHeight) <= 720,
                "The portrait WebP preview exceeded its longest-axis limit or lost its frozen bitmap.");
            Require(
                result.SourcePixelWidth == sourceWidth &&
                result.SourcePixelHeight == sourceHeight &&
                string.Equals(result.SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase),
                "The bounded portrait WebP preview lost its source dimensions or resolved Store cache path.");
            results.Add(new
            {
                name = $"bounds-{sourceWidth}x{sourceHeight}",
                renderedWidth = image.PixelWidth,
                renderedHeight = image.PixelHeight,
                frozen = image.IsFrozen,
            });
        }

        // Checks one decoded preview for exact size, frozen state and the main fixture's source
        // data. It then samples the alpha of three fixture regions, composites the image over
        // grey, and saves that capture.
        void Check(string name, Task<LocalAssetLibraryPreviewResult> loading,
            int expectedWidth, int expectedHeight)
        {
            WaitForTask(loading, TimeSpan.FromSeconds(15), $"transparent WebP {name} preview");
            var result = loading.GetAwaiter().GetResult();
            Require(result.Image is BitmapSource, $"The {name} WebP preview did not decode.");
            var image = (BitmapSource)result.Image!;
            Require(image.IsFrozen,
                $"The {name} WebP preview is not frozen for UI use.");
            Require(
                image.PixelWidth == expectedWidth && image.PixelHeight == expectedHeight,
                $"The {name} WebP preview did not preserve its bounded portrait dimensions.");
            Require(
                result.SourcePixelWidth == 1024 &&
                result.SourcePixelHeight == 1536 &&
                string.Equals(result.SourcePath, previewPath, StringComparison.OrdinalIgnoreCase),
                $"The {name} WebP preview lost its source dimensions or resolved Store cache path.");

            // Converting to Pbgra32 puts alpha at byte 3 whatever pixel format the decoder
            // returned.
            var converted = new FormatConvertedBitmap(
                image, PixelFormats.Pbgra32, null, 0);
            var alphaPixel = new byte[4];
            // Pixel (1,1) lies left of x = width / 8, outside both alpha regions of the fixture,
            // so it must stay fully transparent.
            converted.CopyPixels(
                new Int32Rect(1, 1, 1, 1), alphaPixel, 4, 0);
            Require(alphaPixel[3] == 0,
                $"The {name} WebP preview made transparent pixels opaque.");
            // For the 480 × 720 tile the centre is (240, 360), inside the alpha-254 band x
            // 160–319, y 90–629. The 250 floor allows for lossy encoding.
            converted.CopyPixels(
                new Int32Rect(expectedWidth / 2, expectedHeight / 2, 1, 1), alphaPixel, 4, 0);
            Require(alphaPixel[3] >= 250,
                $"The {name} WebP preview lost the subject's alpha.");
            // For the tile, (120, 360) falls in the alpha-128 band x 60–159, y 240–479. For the
            // 1024 × 1536 detail, (256, 768) falls in x 128–340, y 512–1023, and 126–130 allows
            // encoding drift.
            converted.CopyPixels(
                new Int32Rect(expectedWidth / 4, expectedHeight / 2, 1, 1), alphaPixel, 4, 0);
            var translucentAlpha = alphaPixel[3];
            Require(translucentAlpha >= 126 && translucentAlpha <= 130,
                $"The {name} WebP preview lost translucent alpha.");

            // The image is drawn over a 256 × 384 grey rectangle; if transparency survived, the
            // corner pixel stays exactly (32, 32, 32) and opaque.
            var background = new DrawingVisual();
            using (var context = background.RenderOpen())
            {
                context.DrawRectangle(
                    new SolidColorBrush(Color.FromRgb(32, 32, 32)), null,
                    new Rect(0, 0, 256, 384));
                context.DrawImage(image, new Rect(0, 0, 256, 384));
            }
            var composited = new RenderTargetBitmap(
                256, 384, 96, 96, PixelFormats.Pbgra32);
            composited.Render(background);
            composited.CopyPixels(
                new Int32Rect(1, 1, 1, 1), alphaPixel, 4, 0);
            Require(alphaPixel[0] == 32 && alphaPixel[1] == 32 &&
                alphaPixel[2] == 32 && alphaPixel[3] == 255,
                $"The {name} WebP preview covered its background when rendered.");

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(composited));
            var outputPath = Path.Combine(
                outputDirectory, $"transparent-store-{name}.png");
            using (var stream = File.Create(outputPath))
            {
                encoder.Save(stream);
            }

            results.Add(new
            {
                name,
                renderedWidth = image.PixelWidth,
                renderedHeight = image.PixelHeight,
                frozen = image.IsFrozen,
                outputPath,
            });
        }

        // The tile scales 1024 × 1536 so its longest side is 720, giving 1024 × 720 / 1536 = 480
        // wide. The detail load keeps the full source size.
        Check("tile", service.LoadAsync(entry, 720, previewPath, default), 480, 720);
        Check("detail", service.LoadDetailAsync(entry, previewPath, default), 1024, 1536);
        // An odd width of 1023 and an extreme 1 × 2000 strip test rounding at the 720 bound; the
        // strip's scaled width must still be at least 1 pixel.
        CheckBounds(1023, 1536);
        CheckBounds(1, 2000);
        // Watermark checks run before the report, so their failure also prevents the decoding
        // report from being written.
        RunPreviewWatermarks(outputDirectory);

        var report = new
        {
            passed = true,
            intrinsicWidth = 1024,
            intrinsicHeight = 1536,
            sourcePath = previewPath,
            results,
        };
        WriteJson(
            Path.Combine(outputDirectory, "asset-library-preview-decoding-report.json"),
            report);
    }

    /// <summary>
    /// Writes a WebP of the given size with one colour and three alpha regions: a central band, a
    /// translucent band on its left, and a transparent remainder.
    /// </summary>
    private static void WriteTransparentWebpFixture(
        string previewPath,
        int width,
        int height)
    {
        var rgba = new byte[width * height * 4];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var offset = (y * width + x) * 4;
                // Read as Bgra32 below, every pixel is blue 40, green 80 and red 210.
                rgba[offset] = 40;
                rgba[offset + 1] = 80;
                rgba[offset + 2] = 210;
                // For 1024 × 1536, alpha is 254 in x 341–681, y 192–1343, 128 in x 128–340, y
                // 512–1023, and 0 elsewhere. Integer division means a 1-pixel-wide fixture has no
                // alpha band at all.
                rgba[offset + 3] = x >= width / 3 &&
                    x < width * 2 / 3 &&
                    y >= height / 8 &&
                    y < height * 7 / 8
                    ? (byte)254
                    : x >= width / 8 && x < width / 3 &&
                        y >= height / 3 && y < height * 2 / 3
                        ? (byte)128
                        : (byte)0;
            }
        }

        var source = BitmapSource.Create(
            width, height, 96, 96, PixelFormats.Bgra32, null, rgba, width * 4);
        // The source is frozen before it is handed to the encoder.
        source.Freeze();
        using var stream = File.Create(previewPath);
        BoundedNativeImageCodec.EncodeWebp(source, stream, 78f);
    }

    /// <summary>
    /// Proves that Store unlock state controls whether previews leave the
    /// preview service watermarked, that ownership restores the original
    /// pixels, and that watermarking never modifies the source file.
    /// </summary>
    private static void RunPreviewWatermarks(string outputDirectory)
    {
        // Builds a 640 × 400 three-band source, hashes it, and loads it through one service with
        // entries that vary ownership, entitlement, origin and kind. Watermark state must follow
        // those flags, cache reuse must keep it, and the source file must stay byte-identical.
        var sourcePath = Path.Combine(outputDirectory, "store-watermark-original.png");
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            // The bands are 133, 133 and 134 pixels tall, filling all 400 rows.
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(30, 43, 62)),
                null, new Rect(0, 0, 640, 400));
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(191, 156, 101)),
                null, new Rect(0, 133, 640, 133));
            context.DrawRectangle(
                new SolidColorBrush(Color.FromRgb(237, 237, 231)),
                null, new Rect(0, 266, 640, 134));
        }
        var rendered = new RenderTargetBitmap(640, 400, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(drawing);
        SaveWatermarkCapture(rendered, sourcePath);
        // The SHA-256 taken before any load is compared with one taken after all loads.
        var sourceHashBefore = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));

        var service = new LocalAssetLibraryPreviewService();
        var cases = new List<object>();
        // With no arguments this is an unowned Store image without subscription or developer
        // access; each named argument changes one condition.
        LocalAssetLibraryEntry WatermarkEntry(
            bool isOwned = false,
            bool hasSubscriptionEntitlement = false,
            bool hasDeveloperRights = false,
            LocalAssetLibraryOrigin origin = LocalAssetLibraryOrigin.Store,
            LocalAssetLibraryContentKind kind = LocalAssetLibraryContentKind.Image) =>
            new()
            {
                Origin = origin,
                Kind = kind,
                IsOwned = isOwned,
                IsSubscriberIncluded = hasSubscriptionEntitlement,
                IsDeveloperAccessible = hasDeveloperRights,
                Title = "Deterministic preview watermark fixture",
            };

        // Detail requests go through LoadDetailAsync and tile requests through LoadAsync at
        // TileDecodePixelWidth. Each waits up to 15 seconds and returns the result synchronously.
        LocalAssetLibraryPreviewResult Load(
            string name, LocalAssetLibraryEntry entry, bool detail)
        {
            var loading = detail
                ? service.LoadDetailAsync(entry, sourcePath, CancellationToken.None)
                : service.LoadAsync(
                    entry, LocalAssetLibraryPreviewService.TileDecodePixelWidth,
                    sourcePath, CancellationToken.None);
            WaitForTask(loading, TimeSpan.FromSeconds(15), $"watermark {name}");
            return loading.GetAwaiter().GetResult();
        }

        var unownedTile = Load("unowned tile", WatermarkEntry(), detail: false);
        var beforePurchasePixels = WatermarkPixels((BitmapSource)unownedTile.Image!);
        var ownedTile = Load("owned tile after purchase", WatermarkEntry(isOwned: true), detail: false);
        var ownedPixels = WatermarkPixels((BitmapSource)ownedTile.Image!);
        // 1000 × 256 = 256,000 samples, which is the pixel count of 640 × 400. A sample counts as
        // changed if any of its four bytes differs.
        var changedPixels = Enumerable.Range(0, 1000 * 256)
            .Count(sample => beforePurchasePixels[sample * 4] != ownedPixels[sample * 4] ||
                beforePurchasePixels[sample * 4 + 1] != ownedPixels[sample * 4 + 1] ||
                beforePurchasePixels[sample * 4 + 2] != ownedPixels[sample * 4 + 2] ||
                beforePurchasePixels[sample * 4 + 3] != ownedPixels[sample * 4 + 3]);
        // 1280 is 0.5% of the 256,000 pixels, the minimum share the watermark must alter.
        Require(changedPixels > 1280,
            "The Store watermark did not visibly change the unowned preview pixels.");
        var originalPixels = WatermarkPixels(rendered);
        // The owned tile must match the rendered source pixel for pixel.
        Require(originalPixels.SequenceEqual(ownedPixels),
            "The purchased preview did not retain the original clean pixels.");
        SaveWatermarkCapture(
            (BitmapSource)unownedTile.Image!,
            Path.Combine(outputDirectory, "store-watermark-before-purchase.png"));
        SaveWatermarkCapture(
            (BitmapSource)ownedTile.Image!,
            Path.Combine(outputDirectory, "store-watermark-after-purchase.png"));

        // A repeat unowned request must return the same Image instance and still report it as
        // watermarked.
        var cachedWatermarked = Load("cached unowned tile", WatermarkEntry(), detail: false);
        Require(ReferenceEquals(unownedTile.Image, cachedWatermarked.Image) &&
            cachedWatermarked.IsWatermarked,
            "The cached unowned preview lost its watermark state.");
        // After an owned load, another unowned request must again yield the first watermarked
        // pixels, so the clean owned image is never handed to an unowned entry.
        var removedOwnership = Load("ownership removed", WatermarkEntry(), detail: false);
        Require(WatermarkPixels((BitmapSource)removedOwnership.Image!)
                .SequenceEqual(beforePurchasePixels),
            "A clean owned preview leaked into an unowned cache request.");

        // Each case changes a single condition from the default unowned Store image and must come
        // back unwatermarked; the results go into the report.
        foreach (var (name, entry) in new[]
        {
            ("subscription access", WatermarkEntry(hasSubscriptionEntitlement: true)),
            ("developer access", WatermarkEntry(hasDeveloperRights: true)),
            ("local image", WatermarkEntry(origin: LocalAssetLibraryOrigin.LocalFile)),
            ("non-image Store preview", WatermarkEntry(kind: LocalAssetLibraryContentKind.Brush)),
        })
        {
            var bypass = Load(name, entry, detail: false);
            Require(!bypass.IsWatermarked, $"{name} was watermarked.");
            cases.Add(new { name, watermarked = bypass.IsWatermarked });
        }
        // Unlike the brush case, an unowned asset pack still comes back watermarked.
        Require(Load("unowned pack cover", WatermarkEntry(
            kind: LocalAssetLibraryContentKind.AssetPack), detail: false).IsWatermarked,
            "An unowned Store pack cover lost its watermark.");

        // The detail path must follow ownership the same way, and its owned pixels must equal the
        // owned tile's.
        var unownedDetail = Load("unowned detail", WatermarkEntry(), detail: true);
        var ownedDetail = Load("owned detail after purchase", WatermarkEntry(isOwned: true), detail: true);
        Require(unownedDetail.IsWatermarked &&
            !ownedDetail.IsWatermarked &&
            WatermarkPixels((BitmapSource)ownedDetail.Image!).SequenceEqual(ownedPixels),
            "The detail preview did not remove its watermark after ownership changed.");

        // Matching hashes show that no load wrote to the source file.
        var sourceHashAfter = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(sourcePath)));
        Require(sourceHashBefore == sourceHashAfter,
            "Preview watermarking modified the source image bytes.");
        WriteJson(
            Path.Combine(outputDirectory, "asset-library-preview-watermarks-report.json"),
            new
            {
                passed = true,
                unownedTilePixelDifferences = changedPixels,
                originalSha256 = sourceHashBefore,
                cleanAfterPurchase = true,
                bypasses = cases,
            });
    }
}
