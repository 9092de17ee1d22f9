/*
 * Runs live smoke assertions on the asset library's feature badges, tag chips and pack metadata,
 * plus a check that a pack persists in an isolated cart. AssertProductFeatureBadges selects the
 * bundled Basalt entry and checks its chips and resolution badge under two themes and two heights,
 * using FeatureBadgeContrast for text contrast. It then toggles image inspection and renders PNG
 * captures, and confirms that malformed, audio and empty selections show no badges. Its finally
 * block puts back the theme, resources, selection, zoom and layout it changed.
 * AssertPackMetadataContract builds entries with PackMetadataFixture and checks the DescribePack
 * and Build results for complete, partial, missing, mixed, overflowing and hostile-tag catalogues.
 * AssertPackCartFlow adds a pack to a fresh JSON cart twice and reloads it from disk.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models.AssetLibrary;
using InRef.ViewModels.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Returns an anonymous summary for the smoke report. The view model must already list exactly
    /// one entry with AssetId "asset-basalt-fracture", because Single throws on zero or several
    /// matches.
    /// </summary>
    private static object AssertProductFeatureBadges(
        LocalAssetLibraryWindow window,
        FrameworkElement host,
        FrameworkElement page,
        FrameworkElement preview,
        ScrollViewer scroll,
        LocalAssetLibraryViewModel viewModel,
        string outputDirectory)
    {
        // These values are captured before anything changes so the finally block can restore
        // selection, theme, resources and host size.
        var originalEntry = viewModel.SelectedEntry;
        var originalTheme = ThemeManager.TryLoadThemeById(ThemeManager.CurrentThemeId);
        var originalResources = host.Resources;
        var originalWidth = (int)host.ActualWidth;
        var originalHeight = (int)host.ActualHeight;
        var basalt = viewModel.VisibleEntries.Single(entry => entry.AssetId == "asset-basalt-fracture");
        // The exact 6200 × 6200 catalogue size matters because the "High Res" badge detail is
        // later required to contain "6200".
        Require(basalt.ImagePixelWidth == 6200 && basalt.ImagePixelHeight == 6200,
            "The bundled Basalt catalogue lost its published original image dimensions.");
        // The decoded preview must be strictly smaller in both dimensions. A resolution detail
        // that still reports 6200 therefore cannot have come from the preview's own pixels. The
        // out sizes are also reported in the return value.
        Require(WicDecode.TryReadPixelSize(basalt.PreviewFilePath, out var previewWidth, out var previewHeight, out _)
            && previewWidth < basalt.ImagePixelWidth && previewHeight < basalt.ImagePixelHeight,
            "The Basalt badge fixture did not retain a separate, smaller catalogue preview.");
        // The feature row is looked up once and reused in every theme and height pass and after
        // switching to audio.
        var itemsControl = Descendants(page).OfType<ItemsControl>().Single(element =>
            AutomationProperties.GetAutomationId(element) == "AssetLibrary.ProductFeatures");
        var captures = new List<object>();
        // These two contract checks run before the try block, so they happen before any theme or
        // selection change.
        var packMetadataContract = AssertProductMetadataSearchContract();
        var cartContract = AssertLocalCartFlow(basalt, outputDirectory);
        // Starts at MaxValue so the first Math.Min takes the first measured ratio. If no badge is
        // ever visible, MaxValue is what gets reported.
        var minimumBadgeContrast = double.MaxValue;
        double maximumOverlayDelta = 0;
        // Assigned inside try. The empty initial value gives it a definite value for the return
        // statement.
        string[] productTags = [];

        try
        {
            // Changing the selection starts a preview load, so the code waits up to 10 s for a
            // BitmapSource before reading badges.
            viewModel.SelectedEntry = basalt;
            WaitForCondition(() => viewModel.SelectedPreview is BitmapSource,
                TimeSpan.FromSeconds(10), "Basalt feature preview");
            productTags = viewModel.SelectedProductTags.Select(badge => badge.Label).ToArray();
            // Yields null when there is no "High Res" badge, which makes both Contains checks
            // fail. SingleOrDefault throws if there are two.
            var resolutionDetail = viewModel.SelectedFeatureBadges.SingleOrDefault(badge => badge.Label == "High Res")?.Detail;
            // The expected chips are the non-blank tags, trimmed, de-duplicated case-insensitively
            // in first-seen order and capped at ten. For example, [" Rock", "rock", "", "Lava"]
            // becomes ["Rock", "Lava"].
            Require(viewModel.HasSelectedFeatureBadges && viewModel.HasSelectedProductTags
                && productTags.SequenceEqual(basalt.Tags.Where(tag => !string.IsNullOrWhiteSpace(tag))
                                              .Select(tag => tag.Trim())
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .Take(10))
                && resolutionDetail?.Contains("6200", StringComparison.Ordinal) == true
                && resolutionDetail.Contains("preview", StringComparison.OrdinalIgnoreCase),
                "Basalt lost its authored tags or verified original-resolution metadata.");

            // Each theme is applied globally. The host then gets a new dictionary that merges the
            // application resources, which invalidates resource lookups in its subtree so the new
            // theme's brushes are picked up.
            foreach (var theme in new[] { "dark-arc", "light-arc" })
            {
                ThemeManager.ApplyThemeById(theme);
                host.Resources = new ResourceDictionary();
                host.Resources.MergedDictionaries.Add(Application.Current.Resources);
                foreach (var height in new[] { NarrowHeight, 320 })
                {
                    // Each pass starts scrolled to the top so bounds are measured from the same
                    // scroll position.
                    scroll.ScrollToTop();
                    Layout(host, height, 1200);
                    // The overlay result is kept so it can be compared after image inspection is
                    // toggled.
                    var overlayBefore = AssertProductTitleOverlay(page, preview, viewModel.SelectedTitle);
                    AssertImageProductInformation(page, viewModel);
                    var bounds = ProductViewportBounds(itemsControl, page);
                    var previewBounds = ProductViewportBounds(preview, page);
                    var descriptionElement = ProductChromeElement<TextBlock>(page, "AssetLibrary.ProductDescription");
                    var descriptionBounds = ProductViewportBounds(descriptionElement, page);
                    var visibleBadges = Descendants(itemsControl).OfType<TextBlock>()
                        .Where(text => AutomationProperties.GetAutomationId(text).StartsWith("AssetLibrary.FeatureBadge.", StringComparison.Ordinal))
                        .ToArray();
                    // Vertical order must be preview, then description, then tags, with each gap
                    // between 0 and 24 px. For a preview bottom of 400, the description top must
                    // fall in [400, 424]. The 0.5 px tolerance absorbs layout rounding at the
                    // right edge, and a WrapPanel must exist for chips to wrap.
                    Require(itemsControl.Visibility == Visibility.Visible
                        && visibleBadges.Length == productTags.Length
                        && visibleBadges.Select(text => text.Text).SequenceEqual(productTags, StringComparer.Ordinal)
                        && descriptionElement.Text == basalt.Description
                        && descriptionBounds.Top >= previewBounds.Bottom
                        && descriptionBounds.Top - previewBounds.Bottom <= 24
                        && bounds.Top >= descriptionBounds.Bottom
                        && bounds.Top - descriptionBounds.Bottom <= 24
                        && bounds.Left >= 0 && bounds.Right <= page.ActualWidth + 0.5
                        && Descendants(itemsControl).OfType<WrapPanel>().Any(),
                        $"The {height}px {theme} Vault tags did not wrap after the description directly below the image.");
                    // Each chip needs a font size of at least 11.5, non-blank help text, a
                    // position inside the row width, and a parent Border with a solid background.
                    foreach (var badge in visibleBadges)
                    {
                        var badgeBounds = ProductViewportBounds(badge, itemsControl);
                        var badgeBorder = VisualTreeHelper.GetParent(badge) as Border;
                        var badgeText = badge.Foreground as SolidColorBrush;
                        Require(badge.FontSize >= 11.5
                            && !string.IsNullOrWhiteSpace(AutomationProperties.GetHelpText(badge))
                            && badgeBounds.Left >= 0 && badgeBounds.Right <= itemsControl.ActualWidth + 0.5
                            && badgeText is not null && badgeBorder?.Background is SolidColorBrush,
                            $"The {height}px {theme} badge '{badge.Text}' was clipped, too small, or missing its explanation.");
                        // Contrast is measured between the text colour and the parent Border's
                        // background. The lowest value across all themes and heights is what gets
                        // reported.
                        var ratio = FeatureBadgeContrast(badgeText!.Color, ((SolidColorBrush)badgeBorder!.Background).Color);
                        minimumBadgeContrast = Math.Min(minimumBadgeContrast, ratio);
                        // 4.5:1 is the minimum ratio accepted for badge text.
                        Require(ratio >= 4.5, $"The {theme} badge '{badge.Text}' had insufficient text contrast ({ratio:0.00}:1).");
                    }

                    var image = Descendants(preview).OfType<Image>().Single(element => element.Name == "ProductPreviewImage");
                    // A geometry snapshot is taken before zooming. AssertProductViewportGeometry
                    // compares against it after the toggle, and the largest overlay delta returned
                    // is kept.
                    var beforeInspection = ProductViewportGeometry(window, host, page, preview, image, scroll);
                    // The first toggle zooms in. The second toggle below zooms back out so the
                    // next pass starts unzoomed.
                    ToggleProductViewportInspection(window, preview);
                    Require(window.ProductPreviewZoom > 1, "The feature row prevented image inspection.");
                    maximumOverlayDelta = Math.Max(maximumOverlayDelta, AssertProductViewportGeometry(
                        beforeInspection, window, host, page, preview, image, scroll));
                    var boundsAfterInspection = ProductViewportBounds(itemsControl, page);
                    // Zooming the image must not reflow the page, so the tag row's top may shift
                    // by at most 0.5 px.
                    Require(Math.Abs(boundsAfterInspection.Top - bounds.Top) <= 0.5,
                        "Image inspection moved the tags below the description.");
                    Require(AssertProductTitleOverlay(page, preview, viewModel.SelectedTitle) == overlayBefore,
                        "Image inspection moved or scaled the title overlay.");
                    ToggleProductViewportInspection(window, preview);

                    // One capture is made per theme and height, giving four PNGs named by theme
                    // and height.
                    captures.Add(new
                    {
                        Theme = theme,
                        Height = height,
                        BadgeHeight = itemsControl.ActualHeight,
                        Capture = Render(host, Path.Combine(outputDirectory, $"asset-library-features-{theme}-{height}.png"),
                            height, 1200, 12000)
                    });
                }
            }

            // This store entry carries "High Res" and "8K" tags and a preview claiming a 6200 px
            // source, but sets no ImagePixelWidth or ImagePixelHeight. Build with a null catalogue
            // must emit neither label.
            var malformed = new LocalAssetLibraryEntry
            {
                AssetId = "store:unknown-original-feature-smoke",
                Title = "Unknown original",
                Origin = LocalAssetLibraryOrigin.Store,
                Kind = LocalAssetLibraryContentKind.Image,
                PreviewFilePath = basalt.PreviewFilePath,
                Tags = ["High Res", "8K"]
            };
            var malformedPreview = new LocalAssetLibraryPreviewResult
            {
                SourcePath = basalt.PreviewFilePath,
                SourcePixelWidth = 6200,
                SourcePixelHeight = 6200
            };
            Require(!LocalAssetFeatureBadgeBuilder.Build(malformed, malformedPreview, null)
                    .Any(badge => badge.Label is "High Res" or "8K"),
                "An unverified catalogue tag or large preview fabricated an original-resolution quality claim.");

            // An untagged audio entry replaces Basalt. The 25 ms dispatcher pump lets bindings
            // update before the row's Collapsed visibility is checked.
            viewModel.SelectedEntry = new LocalAssetLibraryEntry
            {
                AssetId = "local:audio-feature-smoke",
                Title = "Audio",
                Kind = LocalAssetLibraryContentKind.Audio
            };
            PumpDispatcher(TimeSpan.FromMilliseconds(25));
            Require(!viewModel.HasSelectedFeatureBadges && viewModel.SelectedFeatureBadges.Count == 0
                && !viewModel.HasSelectedProductTags && viewModel.SelectedProductTags.Count == 0
                && itemsControl.Visibility == Visibility.Collapsed,
                "Switching from Basalt to untagged audio left image tags visible.");
            // With no selection, both badge collections must be empty. Row visibility is not
            // checked here.
            viewModel.SelectedEntry = null;
            Require(!viewModel.HasSelectedFeatureBadges && viewModel.SelectedFeatureBadges.Count == 0
                && !viewModel.HasSelectedProductTags && viewModel.SelectedProductTags.Count == 0,
                "Clearing the selected image retained its tags or metadata badges.");
        }
        finally
        {
            // Restores in order: zoom is reset by method name, then host resources, then the
            // original theme (only if it loaded), then selection. It waits up to 10 s for a
            // preview before the final layout.
            InvokeProductViewportMethod(window, "ResetProductPreviewZoom");
            host.Resources = originalResources;
            if (originalTheme is not null)
                ThemeManager.ApplyTheme(originalTheme);
            viewModel.SelectedEntry = originalEntry;
            WaitForCondition(() => viewModel.SelectedPreview is not null,
                TimeSpan.FromSeconds(10), "restored product preview");
            scroll.ScrollToTop();
            Layout(host, originalWidth, originalHeight);
        }

        return new
        {
            basalt.Title,
            SourceWidth = basalt.ImagePixelWidth,
            SourceHeight = basalt.ImagePixelHeight,
            PreviewWidth = previewWidth,
            PreviewHeight = previewHeight,
            ProductTags = productTags,
            PackMetadataContract = packMetadataContract,
            CartContract = cartContract,
            TagChipsRendered = true,
            TitleOverlayContained = true,
            MinimumBadgeContrast = minimumBadgeContrast,
            MaximumOverlayDelta = maximumOverlayDelta,
            Captures = captures
        };
    }

    /// <summary>
    /// Computes the WCAG contrast ratio from sRGB colours. Argument order does not matter. For
    /// black against white the luminances are 0 and 1, giving (1 + 0.05) / (0 + 0.05) = 21.
    /// </summary>
    private static double FeatureBadgeContrast(Color first, Color second)
    {
        static double Linear(byte channel)
        {
            // sRGB channel linearisation, with a linear segment at or below 0.04045. For example,
            // 255 maps to 1.0, and 1.0 to the 2.4 power stays 1.0.
            var c = channel / 255d;
            return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }

        // The weights sum to 1, so white has luminance 1 and black has 0.
        static double Luminance(Color color)
            => 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);

        var firstLuminance = Luminance(first);
        var secondLuminance = Luminance(second);
        // The +0.05 keeps the divisor non-zero for black. Results range from 1 to 21.
        return (Math.Max(firstLuminance, secondLuminance) + 0.05)
             / (Math.Min(firstLuminance, secondLuminance) + 0.05);
    }

    private static object AssertPackMetadataContract()
    {
        // The pack claims two items. PackMetadataFixture always gives AssetPack entries 16000 ×
        // 16000 cover dimensions.
        var pack = PackMetadataFixture("pack", LocalAssetLibraryContentKind.AssetPack, packId: "pack", count: 2);
        // Two genuine members: 1 MiB and 2 MiB PNG originals at 4096 px, each with a 7-byte
        // preview size.
        var image = PackMetadataFixture("first", LocalAssetLibraryContentKind.Image, packId: "pack", count: 0,
            bytes: 1_048_576, width: 4096, format: "png", previewBytes: 7);
        var secondImage = PackMetadataFixture("second", LocalAssetLibraryContentKind.Image, packId: "pack", count: 0,
            bytes: 2_097_152, width: 4096, format: "png", previewBytes: 7);
        // Reuses AssetId "first" under provider "foreign" with an 8 GB JPG. The next entry belongs
        // to pack "other".
        var duplicateImage = PackMetadataFixture("first", LocalAssetLibraryContentKind.Image, provider: "foreign", packId: "pack",
            count: 0, bytes: 8_000_000_000, width: 8000, format: "jpg");
        var unrelated = PackMetadataFixture("unrelated", LocalAssetLibraryContentKind.Image, packId: "other",
            count: 0, bytes: 9_000_000_000, width: 9000, format: "jpg");
        // Only "first" and "second" from provider "fixture" may count, even though "first" appears
        // twice. That gives 1,048,576 + 2,097,152 = 3,145,728 bytes, shown as "3 MB", at 4096 ×
        // 4096 px in PNG.
        var packCatalog = new[] { image, secondImage, image, duplicateImage, unrelated, pack };

        var complete = LocalAssetFeatureBadgeBuilder.DescribePack(pack, packCatalog);
        Require(complete.HasCompleteMembers && complete.ItemCount == 2 && complete.TypeLabel == "Image Pack"
                && complete.Contents == "2 images" && complete.Size == "3 MB" && complete.Resolution == "4096 × 4096 px"
                && complete.Formats == "PNG" && complete.AllImagesHighResolution,
                "Pack metadata counted duplicate/foreign/unrelated entries or failed to total the actual originals.");

        // These cover-sized preview pixels must not produce a "High Res" badge when the member
        // list is incomplete.
        var catalogWidth = 16000;
        var catalogHeight = 16000;
        var preview = new LocalAssetLibraryPreviewResult { SourcePixelWidth = catalogWidth, SourcePixelHeight = catalogHeight };
        // Only one valid member of the two claimed is present. Contents must read "2 assets · 1
        // listed: 1 image", and the totals must read "Not published".
        var partialCatalog = new[] { image, duplicateImage, unrelated };
        var partial = LocalAssetFeatureBadgeBuilder.DescribePack(pack, partialCatalog);
        Require(!partial.HasCompleteMembers && partial.ItemCount == 2 && partial.Contents == "2 assets · 1 listed: 1 image"
                && partial.Size == "Not published" && partial.Resolution == "Not published" && partial.Formats == "Not published"
                && !partial.AllImagesHighResolution && !LocalAssetFeatureBadgeBuilder.Build(pack, preview, partialCatalog).Any(badge => badge.Label == "High Res"),
                "A partial catalogue used one known member or the cover pixels to claim complete pack size/quality/formats.");

        // With a null catalogue, only the pack's own ItemCount can appear in Contents.
        var missing = LocalAssetFeatureBadgeBuilder.DescribePack(pack, null);
        Require(!missing.HasCompleteMembers && missing.Contents == "2 assets" && missing.Size == "Not published"
                && missing.Resolution == "Not published" && missing.Formats == "Not published" && !missing.AllImagesHighResolution,
                "A missing pack catalogue fabricated member details from the pack cover metadata.");

        // The pack's own published total of 4 MiB (4,194,304 bytes) must show as "4 MB" even
        // though the catalogue is partial.
        var publishedCompleteTotal = PackMetadataFixture("pack", LocalAssetLibraryContentKind.AssetPack, packId: "pack",
            count: 2, bytes: 4L * 1024 * 1024);
        Require(LocalAssetFeatureBadgeBuilder.DescribePack(publishedCompleteTotal, partialCatalog).Size == "4 MB",
            "A published pack total was discarded because only part of its member catalogue was available.");

        // Zero original bytes and width plus an empty format yield an empty OriginalFileName. The
        // 500,000 preview bytes must not stand in for the missing size.
        var unknown = PackMetadataFixture("unknown", LocalAssetLibraryContentKind.Image, packId: "pack", count: 0,
            bytes: 0, width: 0, format: "", previewBytes: 500_000);
        var unknownSummary = LocalAssetFeatureBadgeBuilder.DescribePack(pack, [image, unknown]);
        Require(unknownSummary.HasCompleteMembers && unknownSummary.Size == "Not published" && unknownSummary.Resolution == "Not published"
                && unknownSummary.Formats == "Not published" && !unknownSummary.AllImagesHighResolution,
                "Missing original metadata was replaced with store preview bytes/dimensions or another member's format.");

        // Mixed pack totals: 1,048,576 + 524,288 bytes gives "1.5 MB". The type label becomes
        // "Asset Pack" and formats are listed as "PNG, WAV".
        var audio = PackMetadataFixture("audio", LocalAssetLibraryContentKind.Audio, packId: "pack", count: 0,
            bytes: 524_288, width: 0, format: "wav", previewBytes: 7);
        var mixed = LocalAssetFeatureBadgeBuilder.DescribePack(pack, [image, audio]);
        Require(mixed.TypeLabel == "Asset Pack" && mixed.Contents == "1 image · 1 audio file" && mixed.Size == "1.5 MB"
                && mixed.Resolution == "4096 × 4096 px" && mixed.Formats == "PNG, WAV",
                "A mixed pack mislabeled audio as an image or lost its original inventory, size, or formats.");
        // This pack still has fixture cover dimensions of 16000, but with only audio members its
        // resolution must be "Not applicable".
        var audioPack = PackMetadataFixture("pack", LocalAssetLibraryContentKind.AssetPack, packId: "pack", count: 1);
        Require(LocalAssetFeatureBadgeBuilder.DescribePack(audioPack, [audio]).Resolution == "Not applicable",
            "An audio-only pack advertised image resolution from its cover.");

        // Two long.MaxValue sizes overflow when summed, and the expected result is "Not
        // published".
        Require(LocalAssetFeatureBadgeBuilder.DescribePack(pack, [
            PackMetadataFixture("huge-a", LocalAssetLibraryContentKind.Image, packId: "pack", count: 0, bytes: long.MaxValue),
            PackMetadataFixture("huge-b", LocalAssetLibraryContentKind.Image, packId: "pack", count: 0, bytes: long.MaxValue)
        ]).Size == "Not published", "Overflowing original-size totals did not fail closed.");

        // Supplies 43 display tags, including three quality or licence claims, plus 10,000
        // search-only tags.
        var hostileTags = new LocalAssetLibraryEntry
        {
            AssetId = "pack",
            PackId = "pack",
            ProviderId = "fixture",
            Kind = LocalAssetLibraryContentKind.AssetPack,
            Origin = LocalAssetLibraryOrigin.Store,
            ItemCount = 2,
            ImagePixelWidth = 16_000,
            ImagePixelHeight = 16_000,
            Tags = new[] { "High Res", "8K", "Commercial Use" }
                .Concat(Enumerable.Range(0, 40).Select(index => $"subject{index}")).ToArray(),
            SearchTags = Enumerable.Range(0, 10_000).Select(index => $"hiddenpack{index}").ToArray()
        };
        var badges = LocalAssetFeatureBadgeBuilder.Build(hostileTags, preview, partialCatalog);
        // Expects exactly ten distinct chips, with no claim labels and no search-only terms. The
        // last search tag must still be reachable through SearchIndex.
        Require(badges.Count == 10 && badges.Select(badge => badge.Label).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 10
                && badges.All(badge => badge.Label is not ("High Res" or "8K" or "Commercial Use")
                    && !badge.Label.Contains("hiddenpack", StringComparison.OrdinalIgnoreCase))
                && hostileTags.SearchIndex.Contains("hiddenpack9999", StringComparison.OrdinalIgnoreCase),
                "Pack tags leaked hidden metadata or unsupported quality/licence claims, or lost the ten-badge limit.");

        return new
        {
            Complete = complete,
            Partial = partial,
            Mixed = mixed,
            PartialUsesOnlyAuthenticatedTotals = true,
            MissingOriginalsFailClosed = true,
            AudioAwarePackLabels = true,
            BoundedUntrustedTags = true,
            IndexedTagChipCount = badges.Count,
            HiddenSearchTermCount = hostileTags.SearchTags.Count
        };
    }

    /// <summary>
    /// Builds store entries for the pack tests. bytes goes to OriginalFileSizeBytes and
    /// previewBytes to FileSizeBytes. Non-pack kinds get square width × width dimensions. A
    /// non-empty format becomes the extension of id in OriginalFileName, and an empty format leaves
    /// the name empty.
    /// </summary>
    private static LocalAssetLibraryEntry PackMetadataFixture(
        string id,
        LocalAssetLibraryContentKind kind = LocalAssetLibraryContentKind.Image,
        string provider = "fixture",
        string packId = "pack",
        int count = 0,
        long bytes = 0,
        int width = 0,
        string format = "",
        long previewBytes = 7)
        => new()
        {
            AssetId = id,
            PackId = packId,
            ProviderId = provider,
            Kind = kind,
            Origin = LocalAssetLibraryOrigin.Store,
            ItemCount = count,
            OriginalFileSizeBytes = bytes,
            FileSizeBytes = previewBytes,
            ImagePixelWidth = kind == LocalAssetLibraryContentKind.AssetPack ? 16000 : width,
            ImagePixelHeight = kind == LocalAssetLibraryContentKind.AssetPack ? 16000 : width,
            OriginalFileName = format.Length > 0 ? id + "." + format : string.Empty
        };

    private static object AssertPackCartFlow(
        LocalAssetLibraryEntry pack,
        string outputDirectory)
    {
        // A GUID in "N" form makes the cart file unique per run, so earlier runs cannot pre-fill
        // it.
        var databasePath = Path.Combine(outputDirectory, $"asset-library-pack-cart-{Guid.NewGuid():N}.json");
        // One recording bridge is shared by both view models, so InsertCount covers the whole
        // flow.
        var boardBridge = new RecordingBoardBridge();
        // The first instance is disposed before the second is built on the same cart path. The
        // reload therefore sees only what the first left on disk.
        using (var first = new LocalAssetLibraryViewModel(
            Path.GetDirectoryName(pack.PreviewFilePath)!, boardBridge, cartStoragePath: databasePath))
        {
            first.SelectedEntry = pack;
            Require(first.CartCount == 0 && first.ProductPrimaryActionLabel == "Add to Cart"
                    && first.CanExecuteProductAction,
                "A published pack did not expose its own Add to Cart action.");
            // The product action runs twice. The second run must not add a second cart line, so
            // the count stays 1.
            WaitForTask(first.ExecuteProductActionAsync(), TimeSpan.FromSeconds(5), "add complete pack to isolated cart");
            WaitForTask(first.ExecuteProductActionAsync(), TimeSpan.FromSeconds(5), "deduplicate complete pack in isolated cart");
            Require(first.CartCount == 1 && boardBridge.InsertCount == 0,
                "Adding a pack to cart expanded it into member items, duplicated it, or inserted artwork on the board.");
        }

        using var reloaded = new LocalAssetLibraryViewModel(
            Path.GetDirectoryName(pack.PreviewFilePath)!, boardBridge, cartStoragePath: databasePath);
        // Persistence is checked both through the reloaded CartCount and by finding the pack's
        // AssetId in the raw JSON text.
        Require(reloaded.CartCount == 1 && File.ReadAllText(databasePath).Contains(pack.AssetId, StringComparison.Ordinal)
                && boardBridge.InsertCount == 0,
            "The pack cart item did not persist independently of board insertion.");
        return new { pack.AssetId, Persisted = true, SingleEntryDeduplicated = true, BoardInsertCount = boardBridge.InsertCount };
    }
}
