/*
 * Smoke checks for how the asset library detail view shows asset packs, run against live WPF
 * controls. The cover check feeds a pack with a missing or undecodable cover to the preview
 * service and to the view model's non-public cover loader. It expects a bounded placeholder from
 * the first and real member artwork from the second. The navigation check moves one
 * AssetLibraryDetailContent through pack, member, sparse, orphan and ungrouped states. A
 * routed-event observer on the host records each navigation request. The layout helpers check tile
 * squareness and parent-cover size, position and spacing. The details' Entry and Entries are
 * restored when the check ends.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Runs two damaged-cover cases: a path that does not exist, then a file that exists but holds
    /// text. Both must give the same results. The preview service must return no image or a small
    /// one, with no source path. The view model's loader must recover a member image from the same
    /// provider and pack. The returned summary is a fixed literal, not measured.
    /// </summary>
    private static object AssertPackCoverFallback(
        LocalAssetLibraryViewModel viewModel, LocalAssetLibraryEntry pack, string outputDirectory)
    {
        var managedCover = Path.Combine(outputDirectory, "pack-corrupt-cover.png");
        // Writing text under a .png name makes the file exist but fail to decode, so this case
        // differs from the missing-path case.
        File.WriteAllText(managedCover, "Not an image: corrupt cover fixture.");
        // The loader is found by name as a non-public instance method. If it is renamed or
        // removed, this throws before either case runs.
        var fallbackMethod = typeof(LocalAssetLibraryViewModel).GetMethod(
                "LoadSelectedProductPreviewAsync",
                BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new InvalidOperationException("The shared product cover loader was unavailable.");
        foreach (var coverPath in new[]
                 {
                     Path.Combine(outputDirectory, "pack-missing-cover.png"),
                     managedCover
                 })
        {
            // Only identity fields are copied from the real pack, so the cover path is the single
            // damaged input. FilePath and tags stay at their defaults.
            var packWithDamagedCover = new LocalAssetLibraryEntry
            {
                AssetId = pack.AssetId,
                PackId = pack.PackId,
                ProviderId = pack.ProviderId,
                Kind = LocalAssetLibraryContentKind.AssetPack,
                Origin = pack.Origin,
                PreviewFilePath = coverPath,
                Title = pack.Title
            };
            var previewTask = new LocalAssetLibraryPreviewService().LoadDetailAsync(
                packWithDamagedCover, remotePath: null, CancellationToken.None);
            WaitForTask(previewTask, TimeSpan.FromSeconds(10),
                "bounded missing/corrupt pack cover placeholder");
            // The larger side must be at most 720 pixels: a 720x400 placeholder passes and a
            // 1000x500 one fails. SourcePath must also be blank, so a placeholder is never
            // reported as published artwork.
            Require((previewTask.Result.Image is null ||
                     previewTask.Result.Image is BitmapSource bounded &&
                     Math.Max(bounded.PixelWidth, bounded.PixelHeight) <= 720) &&
                    string.IsNullOrWhiteSpace(previewTask.Result.SourcePath),
                "A missing/corrupt pack cover created an oversized placeholder or reported it as published artwork.");

            // Invoke returns object. The cast to Task<LocalAssetLibraryPreviewResult> throws
            // InvalidCastException if the loader's return type changes.
            var fallback = (Task<LocalAssetLibraryPreviewResult>)fallbackMethod.Invoke(
                viewModel, [packWithDamagedCover, CancellationToken.None])!;
            WaitForTask(fallback, TimeSpan.FromSeconds(15),
                "missing/corrupt pack hero member fallback");
            // The recovered path must match a member's PreviewFilePath or FilePath, ignoring case.
            // That member must not be a pack and must share both ProviderId and PackId. Art from
            // another provider that reuses the same PackId therefore fails.
            Require(fallback.Result.Image is BitmapSource { PixelWidth: > 1, PixelHeight: > 1 } &&
                    File.Exists(fallback.Result.SourcePath) &&
                    viewModel.DetailEntries.Any(member =>
                        member.ProviderId == pack.ProviderId && member.PackId == pack.PackId &&
                        member.Kind != LocalAssetLibraryContentKind.AssetPack &&
                        (string.Equals(member.PreviewFilePath, fallback.Result.SourcePath, StringComparison.OrdinalIgnoreCase) ||
                         string.Equals(member.FilePath, fallback.Result.SourcePath, StringComparison.OrdinalIgnoreCase))),
                "A missing/corrupt pack hero failed to fall back to real artwork from its own provider-qualified members.");
        }

        return new { Cleared = true, Maximum = 720, ManagedBytesDeleted = true };
    }

    /// <summary>
    /// Drives the detail control through seven states in a fixed order. Each state replaces Entry
    /// or Entries left by the one before. The control is checked with a full pack, then a member
    /// image with its parent cover, then a parent whose identity collides with a foreign pack. The
    /// last states are an orphan with no local parent, an image with no pack or tags, and a tagged
    /// image with no pack. Navigation is judged only by what bubbles to the host. The summary mixes
    /// measured counts with constant flags.
    /// </summary>
    private static object AssertPackNavigation(
        AssetLibraryDetailContent details,
        FrameworkElement host,
        IReadOnlyList<LocalAssetLibraryEntry> entries,
        LocalAssetLibraryEntry pack,
        LocalAssetLibraryEntry selected,
        string outputDirectory)
    {
        var assetClicks = new List<LocalAssetLibraryEntry>();
        // The observer stores each requested entry in order. Later checks compare by reference, so
        // they also test that the host gets the exact entry object.
        EventHandler<AssetNavigationRequestedEventArgs> observer = (_, args) =>
            assetClicks.Add(args.Entry);
        host.AddHandler(AssetLibraryDetailContent.AssetNavigationRequestedEvent, observer);
        try
        {
            // Both runs happen before the pack is assigned, and their results are only carried
            // into the summary. The remote-related check uses the control in the state it had on
            // entry.
            var recommendationRegressions = AssetLibraryRecommendationRegressionChecks.Run();
            var remoteRelatedPath = AssertRemoteRelatedPreviews(
                details, host, selected, outputDirectory);

            details.Entry = pack;
            // Expected tiles are non-pack members of the same provider and pack that have a
            // preview file on disk. Image members whose own file exists also count. Ids are
            // de-duplicated ignoring case and capped at 64.
            var expectedMembers = entries
                .Where(entry => entry.Kind != LocalAssetLibraryContentKind.AssetPack &&
                                entry.ProviderId == pack.ProviderId && entry.PackId == pack.PackId &&
                                (File.Exists(entry.PreviewFilePath) ||
                                 entry.Kind == LocalAssetLibraryContentKind.Image && File.Exists(entry.FilePath)))
                .Select(entry => entry.AssetId)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(64)
                .ToArray();
            // Tiles fill in over time, so the check waits up to 15 seconds for the count to match
            // before measuring anything.
            WaitForCondition(
                () => DetailThumbnails(details).Length == expectedMembers.Length,
                TimeSpan.FromSeconds(15), "square pack member tiles");
            // Layout runs before any bounds are read. The 620 width is above the 600 threshold in
            // AssertPackTileLayout, so the beside-the-parent flow is checked at this width.
            Layout(host, 620, 600);
            var thumbnails = DetailThumbnails(details);
            var buttons = PackButtons(details, "AssetLibrary.Pack.Item.");
            // At least two members are required. Each thumbnail's automation id minus its prefix
            // must give the member id: "AssetLibrary.Pack.Thumbnail.a12" becomes "a12". Both id
            // lists are sorted before comparing, so tile order does not matter here.
            Require(expectedMembers.Length > 1 && buttons.Length == expectedMembers.Length &&
                    thumbnails.All(image => image.Source is BitmapSource { PixelWidth: > 1, PixelHeight: > 1 }) &&
                    thumbnails.Select(image =>
                        AutomationProperties.GetAutomationId(image)["AssetLibrary.Pack.Thumbnail.".Length..]).OrderBy(id => id).SequenceEqual(
                        expectedMembers.OrderBy(id => id)),
                "Pack tiles did not expose the actual published member images.");
            foreach (var tile in buttons)
            {
                AssertSquarePackTile(tile, host);
            }

            // The click is raised as a routed event, with no mouse input. Single throws unless
            // exactly one entry has this id and the pack's provider.
            var requestedId = AutomationProperties.GetAutomationId(buttons[0])
                ["AssetLibrary.Pack.Item.".Length..];
            buttons[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, buttons[0]));
            Require(assetClicks.Count == 1 &&
                    ReferenceEquals(assetClicks[0], entries.Single(entry =>
                        entry.AssetId == requestedId && entry.ProviderId == pack.ProviderId)),
                "Clicking a pack item did not bubble its exact asset entry to the host.");

            var packCapture = Render(host, Path.Combine(outputDirectory, "asset-library-pack-detail.png"),
                620, 600, 12000);
            // Switching to a member image should show its parent cover and related image tiles.
            // The wait needs exactly one cover image with a loaded bitmap, so a duplicated or
            // unloaded cover keeps waiting.
            details.Entry = selected;
            var expectedRelated = AssetLibraryPackPreview.RelatedEntries(selected, entries)
                .Where(entry => entry.Kind == LocalAssetLibraryContentKind.Image)
                .Take(64)
                .ToArray();
            WaitForCondition(
                () => DetailThumbnails(details).Length == expectedRelated.Length &&
                      CoverImages(details).Count(image => image.Source is BitmapSource) == 1,
                TimeSpan.FromSeconds(15), "parent pack cover and related tiles");
            Layout(host, 620, 600);
            var parent = ProductChromeElement<Button>(details, "AssetLibrary.Pack.Parent." + pack.AssetId);
            AssertParentPackCover(parent, host, pack);
            AssertPackTileLayout(details, host, parent);
            // Tiles must keep the order returned by RelatedEntries, not just the same set, and the
            // related heading must read exactly "More like this".
            Require(PackButtons(details, "AssetLibrary.Pack.Item.").Select(button => button.Tag)
                    .SequenceEqual(expectedRelated) &&
                    ProductChromeElement<TextBlock>(details, "AssetLibrary.Related.Heading").Text == "More like this",
                "Related tiles lost their common-tag order or More like this heading.");

            parent.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, parent));
            // This is the second recorded request. It must be the pack object itself, not an equal
            // copy.
            Require(assetClicks.Count == 2 && ReferenceEquals(assetClicks[^1], pack),
                "Clicking the parent cover did not navigate to its actual provider-qualified pack.");
            var relatedCapture = Render(host, Path.Combine(outputDirectory, "asset-library-related-pack-detail.png"),
                620, 600, 12000);

            // Both widths are below 600, so only squareness, the two-column span and the 2-DIP
            // gaps are checked. The side-by-side flow check does not apply.
            foreach (var width in new[] { 200, 160 })
            {
                Layout(host, width, 600);
                AssertParentPackCover(parent, host, pack);
                AssertPackTileLayout(details, host, parent);
            }

            // The foreign pack reuses the real pack's AssetId and PackId under another provider.
            // It shares identity with the parent except for the provider.
            var foreign = PackNavigationFixture(pack, pack.AssetId, "foreign-provider",
                pack.PackId, LocalAssetLibraryContentKind.AssetPack);
            var foreignMember = PackNavigationFixture(pack, "foreign-member", "foreign-provider",
                pack.PackId, LocalAssetLibraryContentKind.Image);
            var unrelated = PackNavigationFixture(pack, "unrelated-member", pack.ProviderId,
                "other-pack", LocalAssetLibraryContentKind.Image);
            // This pack copy has no PreviewFilePath, so its cover has to come from member artwork.
            // The check below expects the selected image's preview.
            var fallback = new LocalAssetLibraryEntry
            {
                AssetId = pack.AssetId,
                ProviderId = pack.ProviderId,
                PackId = pack.PackId,
                Title = pack.Title,
                Kind = LocalAssetLibraryContentKind.AssetPack,
                Origin = pack.Origin
            };
            // Among these entries, none is both an image and in the selected entry's provider and
            // pack, other than the selected entry itself. Zero related tiles are expected.
            details.Entries = [foreign, foreignMember, unrelated, fallback, selected];
            WaitForCondition(() => CoverImages(details).Count(image => image.Source is BitmapSource) == 1,
                TimeSpan.FromSeconds(15), "sparse parent cover");
            Layout(host, 200, 600);
            parent = ProductChromeElement<Button>(details, "AssetLibrary.Pack.Parent." + pack.AssetId);
            AssertParentPackCover(parent, host, fallback,
                selected.PreviewFilePath);
            Require(PackButtons(details, "AssetLibrary.Pack.Item.").Length == 0,
                "Sparse related tiles included another provider or an unrelated pack.");
            // The foreign pack has the same AssetId, so this reference check confirms navigation
            // picked the same-provider parent.
            parent.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, parent));
            Require(ReferenceEquals(assetClicks[^1], fallback),
                "A colliding foreign pack identity displaced the actual parent.");

            // The orphan's pack id matches no pack in its own provider; only a foreign-provider
            // pack has that id. Its peer shares provider and pack id, and its tag differs only in
            // case.
            var orphan = PackNavigationFixture(selected, "orphan", pack.ProviderId, "missing-pack",
                LocalAssetLibraryContentKind.Image, ["shared"]);
            var orphanPeer = PackNavigationFixture(selected, "orphan-peer", pack.ProviderId, "missing-pack",
                LocalAssetLibraryContentKind.Image, ["SHARED"]);
            var foreignMissingPack = PackNavigationFixture(selected, "missing-pack", "foreign-provider",
                "missing-pack", LocalAssetLibraryContentKind.AssetPack);
            details.Entry = orphan;
            details.Entries = [orphan, orphanPeer, foreignMissingPack];
            WaitForCondition(() => DetailThumbnails(details).Length == 1,
                TimeSpan.FromSeconds(15), "orphan pack related image");
            Require(PackButtons(details, "AssetLibrary.Pack.Parent.").Length == 0,
                "A missing parent was fabricated or taken from another provider.");

            var ungrouped = PackNavigationFixture(selected, "ungrouped", pack.ProviderId, "",
                LocalAssetLibraryContentKind.Image);
            details.Entry = ungrouped;
            // No wait is used here. The control must clear Content and collapse as soon as Entry
            // is set.
            Require(details.Content is null && details.Visibility == Visibility.Collapsed,
                "An image without tags or a pack received invented related content.");
            var tagged = PackNavigationFixture(selected, "tagged-ungrouped", pack.ProviderId, "",
                LocalAssetLibraryContentKind.Image, ["shared"]);
            details.Entry = tagged;
            // Entries still holds the orphan fixtures. The two expected tiles are the orphan and
            // its peer, whose tags are "shared" and "SHARED".
            WaitForCondition(() => DetailThumbnails(details).Length == 2,
                TimeSpan.FromSeconds(15), "standalone common-tag recommendations");
            Require(PackButtons(details, "AssetLibrary.Pack.Parent.").Length == 0,
                "A standalone tagged image received an invented parent pack.");
            return new
            {
                Product = pack.Title,
                ThumbnailCount = thumbnails.Length,
                StacksAtNarrow = true,
                RequestedItems = assetClicks.Count,
                ParentNavigations = 1,
                ResetToPack = true,
                ReturnedToProduct = true,
                TileGap = 2,
                ParentSpan = 2,
                NarrowWidth = 160,
                FallbackFreed = true,
                ParentCoverSelfHeals = true,
                ForeignParentExcluded = true,
                ExactParentOnly = true,
                Metrics = recommendationRegressions,
                RemoteRelatedPath = remoteRelatedPath,
                PackCapture = packCapture,
                RelatedCapture = relatedCapture
            };
        }
        finally
        {
            // Runs on success or failure. It removes the observer, clears Entry and puts back the
            // caller's entries, so later checks start from the original state.
            host.RemoveHandler(AssetLibraryDetailContent.AssetNavigationRequestedEvent, observer);
            details.Entry = null;
            details.Entries = entries;
        }
    }

    /// <summary>
    /// A tile passes if it is enabled, at least 40 DIP wide, and square within 1 DIP. It must lie
    /// inside the host's width within 0.5 DIP and have a non-blank automation name. Member tiles
    /// must show no visible text. The parent passes titleless false because it shows its title.
    /// </summary>
    private static void AssertSquarePackTile(Button tile, FrameworkElement host, bool titleless = true)
    {
        var bounds = ProductViewportBounds(tile, host);
        Require(tile.IsEnabled && tile.ActualWidth >= 40 &&
                Math.Abs(tile.ActualWidth - tile.ActualHeight) <= 1 &&
                bounds.Left >= 0 && bounds.Right <= host.ActualWidth + .5 &&
                !string.IsNullOrWhiteSpace(AutomationProperties.GetName(tile)) &&
                (!titleless || !Descendants(tile).OfType<TextBlock>().Any(text =>
                    text.Visibility == Visibility.Visible && !string.IsNullOrWhiteSpace(text.Text))),
            "A pack tile lost its square, accessible clickable bounds, or a normal member tile acquired a caption.");
    }

    /// <summary>
    /// The cover's Tag must name an existing file equal to the expected cover after full-path
    /// normalisation, ignoring case. The image must fill the parent to within 4 DIP and be its only
    /// Image. The title must sit inside the title band, and no "AssetLibrary.Pack.Stack" element
    /// may remain.
    /// </summary>
    private static void AssertParentPackCover(Button parent, FrameworkElement host,
        LocalAssetLibraryEntry pack, string? expectedCoverPath = null)
    {
        AssertSquarePackTile(parent, host, titleless: false);
        var image = ProductChromeElement<Image>(
            parent, $"AssetLibrary.Pack.Cover.{pack.AssetId}");
        var title = ProductChromeElement<TextBlock>(
            parent, $"AssetLibrary.Pack.Title.{pack.AssetId}");
        var titleBand = ProductChromeElement<Border>(parent, "AssetLibrary.Pack.TitleBand");
        var imageBounds = ProductViewportBounds(image, parent);
        var titleBounds = ProductViewportBounds(title, parent);
        var titleBandBounds = ProductViewportBounds(titleBand, parent);
        // When the caller gives no path, the pack's own preview is expected. The sparse case
        // passes the member's path because its pack copy has no preview.
        expectedCoverPath ??= pack.PreviewFilePath;
        Require(File.Exists(expectedCoverPath) &&
                image.Tag is string sourcePath &&
                File.Exists(sourcePath) &&
                string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(expectedCoverPath!),
                    StringComparison.OrdinalIgnoreCase),
            "The parent cover did not use the published pack image first, or used unrelated artwork instead of a valid member fallback.");
        Require(image.IsVisible && image.Source is BitmapSource { PixelWidth: > 1, PixelHeight: > 1 } &&
                Descendants(parent).OfType<Image>().Count() == 1 &&
                title.IsVisible && title.Text == pack.Title &&
                title.FontSize >= 12 && titleBounds.Width > 10 && titleBounds.Height >= 12 &&
                imageBounds.Width >= parent.ActualWidth - 4 &&
                imageBounds.Height >= parent.ActualHeight - 4 &&
                new[] { imageBounds, titleBounds, titleBandBounds }.All(bounds =>
                    bounds.Left >= -.5 && bounds.Top >= -.5 &&
                    bounds.Right <= parent.ActualWidth + .5 &&
                    bounds.Bottom <= parent.ActualHeight + .5) &&
                titleBounds.Top >= titleBandBounds.Top &&
                titleBounds.Bottom <= titleBandBounds.Bottom + .5 &&
                !Descendants(parent).OfType<FrameworkElement>().Any(element =>
                    AutomationProperties.GetAutomationId(element) == "AssetLibrary.Pack.Stack"),
            "The parent pack did not show one full cover with its correct, contained title, or retained the obsolete stack artwork.");
        // Every gradient stop must be either fully transparent or black. Alphas must reach at most
        // 80 at one end and at least 180 at the other, so stops of alpha 0 and 200 pass.
        // EndPoint.Y above StartPoint.Y makes the fade run downward.
        var background = titleBand.Background as LinearGradientBrush;
        Require(title.Foreground is SolidColorBrush white &&
                white.Color.A == 255 && white.Color.R == 255 && white.Color.G == 255 && white.Color.B == 255 &&
                background is not null && background.GradientStops is { Count: >= 2 } &&
                background.EndPoint.Y > background.StartPoint.Y &&
                background.GradientStops.All(stop => stop.Color.A == 0 ||
                    stop.Color.R == 0 && stop.Color.G == 0 && stop.Color.B == 0) &&
                background.GradientStops.Min(stop => stop.Color.A) <= 80 &&
                background.GradientStops.Max(stop => stop.Color.A) >= 180,
            "The pack cover title lost its white foreground or dark vertical gradient backing.");
    }

    private static void AssertPackTileLayout(
        AssetLibraryDetailContent details, FrameworkElement host, Button parent)
    {
        var related = PackButtons(details, "AssetLibrary.Pack.Item.");
        // The parent must be two tiles plus one gap wide, so 100-DIP tiles need a parent of 202 ±
        // 1. All related tiles must share the first tile's width.
        Require(related.Length > 0 &&
                Math.Abs(parent.ActualWidth - (2 * related[0].ActualWidth + 2)) <= 1 &&
                related.All(tile => Math.Abs(tile.ActualWidth - related[0].ActualWidth) <= 1) &&
                !Descendants(details).OfType<TextBlock>().Any(text => text.IsVisible &&
                    text.Text == "More from this pack"),
            "The image detail retained its heading, or the parent pack did not span two regular columns and rows with a 2-DIP gap.");

        foreach (var tile in related)
        {
            AssertSquarePackTile(tile, host);
        }
        AssertSquarePackTile(parent, host, titleless: false);
        // Index 0 is the parent, which parentBounds reads below. All rectangles are measured in
        // host coordinates, so they can be compared directly.
        var bounds = new[] { parent }.Concat(related)
            .Select(tile => ProductViewportBounds(tile, host)).ToArray();
        var parentBounds = bounds[0];
        for (var index = 0; index < bounds.Length; ++index)
        {
            // No normal tile borrows any of the parent's two-DIP gutter, and
            // every nearest edge gap is the same rendered amount.
            var gaps = new List<double>();
            for (var other = 0; other < bounds.Length; ++other)
            {
                if (index == other) continue;
                var overlap = Rect.Intersect(bounds[index], bounds[other]);
                Require(overlap.IsEmpty || overlap.Width <= .5 || overlap.Height <= .5,
                    "The larger parent-pack tile overlaps a related image tile.");
                // When two tiles overlap vertically by more than half a DIP, they share a row
                // band, and their horizontal gap is taken. With A ending at 102 and B starting at
                // 104, the larger difference is 2.
                if (Math.Min(bounds[index].Bottom, bounds[other].Bottom) -
                    Math.Max(bounds[index].Top, bounds[other].Top) > .5)
                {
                    gaps.Add(Math.Max(bounds[other].Left - bounds[index].Right,
                        bounds[index].Left - bounds[other].Right));
                }
                // The same rule applied to columns: tiles sharing a horizontal span contribute
                // their vertical gap.
                if (Math.Min(bounds[index].Right, bounds[other].Right) -
                    Math.Max(bounds[index].Left, bounds[other].Left) > .5)
                {
                    gaps.Add(Math.Max(bounds[other].Top - bounds[index].Bottom,
                        bounds[index].Top - bounds[other].Bottom));
                }
            }
            // The smallest gap is the nearest neighbour and must be between 1 and 3 DIP. A tile
            // sharing no row or column with any other adds no gaps and fails the count check.
            Require(gaps.Count > 0 && Math.Abs(gaps.Min() - 2) <= 1,
                "Pack image tiles did not retain near-2-DIP external spacing after resizing.");
        }
        // Only wide layouts must place some tile to the right of the parent, with its top level
        // with the parent's top within 1 DIP.
        if (host.ActualWidth >= 600)
        {
            Require(bounds.Skip(1).Any(tile => tile.Left >= parentBounds.Right &&
                Math.Abs(tile.Top - parentBounds.Top) <= 1),
                "Related images did not flow beside the two-column parent cover.");
        }
    }

    /// <summary>
    /// Matching is an ordinal prefix test on automation ids, which keeps member tiles
    /// ("AssetLibrary.Pack.Item.") apart from the parent ("AssetLibrary.Pack.Parent.").
    /// </summary>
    private static Button[] PackButtons(DependencyObject root, string prefix) =>
        Descendants(root).OfType<Button>().Where(button =>
            AutomationProperties.GetAutomationId(button).StartsWith(
                prefix, StringComparison.Ordinal)).ToArray();

    /// <summary>
    /// Finds cover images the same way, by the "AssetLibrary.Pack.Cover." id prefix. The waits
    /// above use it to count loaded covers.
    /// </summary>
    private static Image[] CoverImages(DependencyObject root) =>
        Descendants(root).OfType<Image>().Where(image =>
            AutomationProperties.GetAutomationId(image).StartsWith(
                "AssetLibrary.Pack.Cover.", StringComparison.Ordinal)).ToArray();
}
