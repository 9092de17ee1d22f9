/*
 * Runs an end-to-end smoke check of the icon catalog and the icon picker when the program is
 * started with a command-line switch, and writes PNG captures and a JSON report to an output
 * directory. TryRunFromArgs drives a fixed sequence of steps. Catalog, vector rendering,
 * persistence and ranking checks come first and need no picker. One IconPickerView is then passed
 * through the layout, scrolling, category, search, callback and automation steps in order, and
 * each step inherits the state the previous one left behind. Every check goes through Require,
 * which throws, so the first failed check ends the run, writes a failure report and sets exit code
 * 1.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Static entry point for the smoke run: it holds no state between runs, and all per-run data lives
/// in locals and the returned report objects.
/// </summary>
public static class IconPickerVisualSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against any argument, not only the first one.
    /// </summary>
    public const string CommandLineSwitch = "--icon-picker-visual-smoke";
    /// <summary>
    /// Width and height of the normal capture; the same 344 x 348 size is also used by the
    /// opening-layout and scrolling probes.
    /// </summary>
    private const int NormalWidth = 344;
    private const int NormalHeight = 348;
    /// <summary>
    /// The search capture keeps NormalWidth but uses this shorter height.
    /// </summary>
    private const int SearchHeight = 252;
    /// <summary>
    /// The two terms are split on spaces by AssertMultiTermSearch, and every catalog result must
    /// contain both of them.
    /// </summary>
    private const string MultiTermQuery = "arrow north";
    /// <summary>
    /// Shared by the discoverability check, where the query "developer" must find it, and by the
    /// DTO round-trip, which needs a glyph containing a zero-width joiner.
    /// </summary>
    private const string MultiCodepointIconId = "placeholder.people.technologist";
    /// <summary>
    /// Indented output, used for the report files and for the DTO and preference serialization
    /// probes.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Returns false and leaves exitCode at 0 when the switch is absent, so the caller can continue
    /// a normal start. When the switch is present it always returns true, with exitCode 0 on a pass
    /// and 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so FindIndex gets an array and the method simply
        // returns false.
        var effectiveArgs = args ?? [];
        var switchIndex = Array.FindIndex(
            effectiveArgs,
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
            return false;

        // The argument after the switch, if present, selects the output directory; see
        // ResolveOutputDirectory.
        var outputDirectory = ResolveOutputDirectory(effectiveArgs, switchIndex);
        try
        {
            Directory.CreateDirectory(outputDirectory);
            // Validation inside the catalog runs first, so the harness's own catalog checks only
            // see a catalog that passed it.
            EmojiCatalog.Validate();

            var catalog = ValidateCatalog();
            var vectorRendering = AssertThreeRegionVectorRendering(outputDirectory);
            var dtoRoundTrip = RunDtoRoundTrip();
            var preferenceRoundTrip = RunPreferenceRoundTrip();
            var discoverability = AssertDiscoverability();
            var usageRanking = AssertUsageRanking();
            // From here on, a single picker instance is carried through each step. The order
            // matters: category navigation ends on "all", and the multi-term search leaves its
            // query in place, so the callback step chooses from the filtered results.
            var picker = new IconPickerView();
            var opening = AssertMinimalLayoutAndOpening(picker);
            var scrolling = MeasureScrolling(picker);
            var categoryNavigation = AssertCategoryNavigation(picker);
            var searching = AssertMultiTermSearch(picker);
            var callback = AssertExactlyOneChoiceCallback(picker);
            var interactionAutomation = AssertDropDownAndAutomation(picker);
            // Prepares the picker again and lets queued dispatcher work settle before the normal
            // capture is rendered.
            picker.PrepareForOpen();
            PumpDispatcher(TimeSpan.FromMilliseconds(30));

            var normal = Render(picker, Path.Combine(outputDirectory, "icon-picker-normal.png"), NormalWidth, NormalHeight);
            // The search capture applies the query directly and pumps again, so the layout
            // reflects the filtered grid before Render measures it.
            picker.SetSearchText(MultiTermQuery);
            PumpDispatcher(TimeSpan.FromMilliseconds(30));
            var search = Render(picker, Path.Combine(outputDirectory, "icon-picker-search.png"), NormalWidth, SearchHeight);
            // Identical hashes would mean the search query did not change what was drawn.
            Require(!string.Equals(normal.Sha256, search.Sha256, StringComparison.OrdinalIgnoreCase),
                "The normal and searched icon-picker captures unexpectedly produced the same hash.");

            // The pass report collects each step's anonymous summary object together with the two
            // capture records.
            WriteJson(Path.Combine(outputDirectory, "icon-picker-visual-smoke-report.json"), new
            {
                passed = true,
                catalog,
                vectorRendering,
                discoverability,
                usageRanking,
                opening,
                scrolling,
                categoryNavigation,
                searching,
                callback,
                interactionAutomation,
                dtoRoundTrip,
                preferenceRoundTrip,
                captures = new { normal, search }
            });

            Console.WriteLine($"ICON PICKER VISUAL SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Any exception from a step, including Require failures, ends up here. The failure
            // report is written to the same file name as the pass report.
            TryWriteFailureReport(outputDirectory, exception);
            Console.Error.WriteLine($"ICON PICKER VISUAL SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Checks the catalog's structure and returns counts plus a fingerprint of the id order. Ids
    /// are deduplicated case-insensitively and glyphs ordinally. Comparing each distinct count with
    /// the total count gives the number of duplicates: for example, 290 icons with 288 distinct ids
    /// would report 2 duplicate ids.
    /// </summary>
    private static object ValidateCatalog()
    {
        var categories = EmojiCatalog.Categories;
        var icons = EmojiCatalog.AllIcons;
        var ids = icons.Select(icon => icon.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        var glyphs = icons.Select(icon => icon.Glyph).Distinct(StringComparer.Ordinal).ToArray();
        Require(categories.Count >= 8, $"The icon catalog exposed only {categories.Count} categories; at least eight are required.");
        Require(icons.Count >= 288, $"The icon catalog exposed only {icons.Count} placeholders; at least 288 are required.");
        Require(ids.Length == icons.Count, $"The icon catalog exposed {icons.Count - ids.Length} duplicate stable id(s).");
        Require(glyphs.Length == icons.Count, $"The icon catalog exposed {icons.Count - glyphs.Length} duplicate placeholder glyph(s).");
        Require(categories.All(category =>
                !string.IsNullOrWhiteSpace(category.Id) &&
                !string.IsNullOrWhiteSpace(category.Name) &&
                !string.IsNullOrWhiteSpace(category.TabGlyph) &&
                category.Entries.Count > 0),
            "Every icon category must have an id, name, tab glyph, and at least one entry.");
        Require(icons.All(icon =>
                !string.IsNullOrWhiteSpace(icon.Id) &&
                !string.IsNullOrWhiteSpace(icon.Glyph) &&
                !string.IsNullOrWhiteSpace(icon.Name) &&
                !string.IsNullOrWhiteSpace(icon.CategoryId) &&
                !string.IsNullOrWhiteSpace(icon.AutomationId)),
            "Every icon placeholder must expose its stable identity, glyph, name, category, and automation id.");
        // The sum of all category entries must equal the flat icon list, so every icon belongs to
        // exactly one category count.
        Require(categories.SelectMany(category => category.Entries).Count() == icons.Count,
            "The flattened category entries did not match the validated icon count.");
        // FindById must return the same object instance, not just an equal entry.
        Require(icons.All(icon => ReferenceEquals(EmojiCatalog.FindById(icon.Id), icon)),
            "At least one stable icon id did not resolve to its catalog entry.");

        // The ids joined with newlines in catalog order, hashed with SHA-256 as lowercase hex.
        // Reordering, renaming, adding or removing any id changes the fingerprint.
        var catalogFingerprint = string.Join(
            '\n',
            icons.Select(icon => icon.Id));
        var fingerprintHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(catalogFingerprint))).ToLowerInvariant();
        return new
        {
            passed = true,
            categoryCount = categories.Count,
            iconCount = icons.Count,
            uniqueIdCount = ids.Length,
            uniqueGlyphCount = glyphs.Length,
            stableFingerprint = fingerprintHash
        };
    }

    /// <summary>
    /// Drives SelectedCategoryId through one concrete category, then "recent", then "all", pumping
    /// the dispatcher after each change so the grid can update. It ends on "all", which is the
    /// state the following search step starts from.
    /// </summary>
    private static object AssertCategoryNavigation(IconPickerView picker)
    {
        // First throws if the catalog has no category with the id "arrows", and that exception
        // fails the run.
        var category = EmojiCatalog.Categories.First(candidate => string.Equals(
            candidate.Id,
            "arrows",
            StringComparison.OrdinalIgnoreCase));
        picker.SelectedCategoryId = category.Id;
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        // A concrete category must show exactly one group, every one of its entries, and nothing
        // from other categories.
        Require(string.Equals(picker.SelectedCategoryId, category.Id, StringComparison.Ordinal) &&
            picker.VisibleGroupCount == 1 &&
            picker.VisibleIcons.Count == category.Entries.Count &&
            picker.VisibleIcons.All(icon => string.Equals(icon.CategoryId, category.Id, StringComparison.OrdinalIgnoreCase)),
            "Selecting the Arrows category did not scope the grid to its single catalog group.");
        // The tab strip's selected item must follow the property that was set from code.
        var list = picker.FindName("CategoryList") as ListBox
            ?? throw new InvalidOperationException("The category navigation probe could not resolve CategoryList.");
        Require(list.SelectedItem is IconPickerView.PickerCategory item &&
            string.Equals(item.Id, category.Id, StringComparison.Ordinal),
            "The visible category selection did not stay synchronized with SelectedCategoryId.");
        picker.SelectedCategoryId = "recent";
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        var recentIds = EmojiCatalog.GetRecentIcons().Select(icon => icon.Id).ToArray();
        var shownIds = picker.VisibleIcons.Select(icon => icon.Id).ToArray();
        // Recent must show the catalog's recent list in the same order. Its group count is 1 when
        // that list has entries and 0 when it is empty.
        Require(shownIds.SequenceEqual(recentIds, StringComparer.OrdinalIgnoreCase) &&
            picker.VisibleGroupCount == (recentIds.Length > 0 ? 1 : 0),
            "The Recent category did not mirror the stable recent-icon list.");
        picker.SelectedCategoryId = "all";
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        // "all" must restore one group for each catalog category and every icon.
        Require(picker.VisibleGroupCount == EmojiCatalog.Categories.Count &&
            picker.VisibleIcons.Count == EmojiCatalog.AllIcons.Count,
            "Returning to All did not restore every grouped icon category.");
        return new
        {
            categoryCount = picker.PickerCategories.Count,
            firstConcreteCategory = category.Id,
            firstConcreteCount = category.Entries.Count,
            recentCount = shownIds.Length,
            categorySynchronized = true
        };
    }

    /// <summary>
    /// Checks the shared vector renderer in three ways. Every icon must have geometry and draw all
    /// three tint regions in pure red, green and blue. Gradients must change the output. Monochrome
    /// must collapse to black or white ink. The gradient storage of ImageItemViewModel is checked
    /// along the way. Three heart renders are written as PNGs for inspection.
    /// </summary>
    private static object AssertThreeRegionVectorRendering(string outputDirectory)
    {
        var unsupported = EmojiCatalog.AllIcons
            .Where(icon => !IconVectorArtwork.HasVectorGeometry(icon.Glyph, icon.Id))
            .Select(icon => icon.Id)
            .ToArray();
        Require(unsupported.Length == 0,
            $"{unsupported.Length} catalog icon(s) could not produce vector geometry: " +
            string.Join(", ", unsupported.Take(6)));
        // The first icon whose id contains "heart"; its default palette and its renders are used
        // for all the sample checks below.
        var heart = EmojiCatalog.AllIcons.First(icon => icon.Id.Contains("heart", StringComparison.OrdinalIgnoreCase));
        var heartPalette = heart.DefaultTintPalette;
        var heartPrimary = ColorFromArgb(heartPalette.PrimaryArgb);
        // Red must beat green by more than 40 and blue by more than 30 for the default tint to
        // count as red.
        Require(heartPrimary.R > heartPrimary.G + 40 && heartPrimary.R > heartPrimary.B + 30,
            "The catalog heart did not receive a red default primary tint.");

        // Each icon is rendered in memory with primary red, secondary green and tertiary blue. Any
        // icon missing pixels of one of those colours is listed, and the first six are named in
        // the failure.
        var missingThreeRegions = EmojiCatalog.AllIcons
            .Select(icon => new
            {
                icon.Id,
                Sample = RenderVectorSample(icon, new IconTintPalette(
                    0xFFFF0000u,
                    0xFF00FF00u,
                    0xFF0000FFu,
                    false,
                    0xFF000000u))
            })
            .Where(result => result.Sample.PrimaryPixels == 0 ||
                result.Sample.SecondaryPixels == 0 ||
                result.Sample.TertiaryPixels == 0)
            .Select(result => result.Id)
            .ToArray();
        Require(missingThreeRegions.Length == 0,
            $"{missingThreeRegions.Length} catalog icon(s) did not expose all three tint regions: " +
            string.Join(", ", missingThreeRegions.Take(6)));

        var rgbPath = Path.Combine(outputDirectory, "icon-vector-rgb.png");
        var rgb = RenderVectorSample(heart, new IconTintPalette(
            0xFFFF0000u,
            0xFF00FF00u,
            0xFF0000FFu,
            false,
            0xFF000000u), rgbPath);
        // The heart must yield at least 100 primary pixels and 20 each of the other two regions in
        // the 120 x 120 sample.
        Require(rgb.PrimaryPixels >= 100 && rgb.SecondaryPixels >= 20 && rgb.TertiaryPixels >= 20,
            "The shared vector renderer did not expose substantial independent primary, secondary, and tertiary regions " +
            $"(primary={rgb.PrimaryPixels}, secondary={rgb.SecondaryPixels}, tertiary={rgb.TertiaryPixels}).");

        var gradientPath = Path.Combine(outputDirectory, "icon-vector-channel-gradients.png");
        // Same solid colours, plus a gradient stop list for each channel. Only a PNG whose hash
        // differs from the solid render counts as gradient output.
        var gradient = RenderVectorSample(heart, new IconTintPalette(
            0xFFFF0000u,
            0xFF00FF00u,
            0xFF0000FFu,
            false,
            0xFF000000u,
            [0x00FF0000u, 0x0000FFFFu],
            [0x0000FF00u, 0x00FFFF00u],
            [0x000000FFu, 0x00FF00FFu]), gradientPath);
        Require(gradient.ByteLength > 0 &&
            !string.Equals(gradient.Sha256, rgb.Sha256, StringComparison.OrdinalIgnoreCase),
            "The shared vector renderer flattened channel gradients to the solid palette.");

        var gradientItem = new ImageItemViewModel(
            "",
            default,
            96,
            96,
            useTiles: false,
            isMissing: false,
            isUnsupported: false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Icon,
            TextContent = heart.Glyph,
            IconCatalogId = heart.Id
        };
        // Ten stops from 0x00000000 up to 0x00090909, all with zero alpha. The check below expects
        // storage to keep eight of them and force every alpha to 0xFF.
        gradientItem.SetIconPrimaryGradient(Enumerable.Range(0, 10).Select(index => unchecked((uint)(index * 0x010101))));
        // A single stop 0x00112233 is expected to become two opaque copies, 0xFF112233 and
        // 0xFF112233, so a gradient always has at least two stops.
        gradientItem.SetIconSecondaryGradient([0x00112233u]);
        Require(gradientItem.IconPrimaryGradientArgb.Count == 8 &&
            gradientItem.IconPrimaryGradientArgb.All(argb => argb >> 24 == 0xFF) &&
            gradientItem.IconSecondaryGradientArgb.Count == 2 &&
            gradientItem.IconSecondaryGradientArgb[0] == 0xFF112233u &&
            gradientItem.IconSecondaryGradientArgb[1] == 0xFF112233u &&
            gradientItem.IconPrimaryColorBrush is LinearGradientBrush { GradientStops.Count: 8 },
            "Icon channel gradient storage did not enforce opaque, bounded, two-or-more-stop normalization.");
        // Writing the current solid colour back must drop the primary gradient and switch the
        // brush back to a SolidColorBrush.
        gradientItem.IconPrimaryColorArgb = gradientItem.IconPrimaryColorArgb;
        Require(!gradientItem.HasIconPrimaryGradient && gradientItem.IconPrimaryColorBrush is SolidColorBrush,
            "Selecting a solid icon channel colour did not clear its gradient.");

        var blackPath = Path.Combine(outputDirectory, "icon-vector-mono-black.png");
        // Monochrome with a near-black ink: the render must contain only black ink and no white.
        // The three RGB channels are set but must not show.
        var black = RenderVectorSample(heart, new IconTintPalette(
            0xFFFF0000u,
            0xFF00FF00u,
            0xFF0000FFu,
            true,
            0xFF202020u), blackPath);
        var whitePath = Path.Combine(outputDirectory, "icon-vector-mono-white.png");
        // Monochrome with a near-white ink, expected to normalize to white with no black pixels.
        var white = RenderVectorSample(heart, new IconTintPalette(
            0xFFFF0000u,
            0xFF00FF00u,
            0xFF0000FFu,
            true,
            0xFFE0E0E0u), whitePath);
        Require(black.BlackPixels >= 100 && black.WhitePixels == 0 &&
            white.WhitePixels >= 100 && white.BlackPixels == 0,
            "Monochrome rendering did not normalize exclusively to opaque black or white ink.");

        // supportedCount and allIconsRendered both report the catalog size, since the earlier
        // Require calls already proved that no icon failed either check.
        return new
        {
            supportedCount = EmojiCatalog.AllIcons.Count,
            allIconsRendered = EmojiCatalog.AllIcons.Count,
            heartDefaultPrimaryArgb = $"0x{heartPalette.PrimaryArgb:X8}",
            rgb,
            gradient,
            blackMonitor = black,
            whiteMonitor = white
        };
    }

    /// <summary>
    /// Each icon must appear in the search results for its own Name, and each query in a fixed
    /// table must find the icon id paired with it. The list check uses the IconEntry's default
    /// equality.
    /// </summary>
    private static object AssertDiscoverability()
    {
        var failedNames = EmojiCatalog.AllIcons
            .Where(icon => !EmojiCatalog.Search(icon.Name).Contains(icon))
            .Select(icon => icon.Id)
            .ToArray();
        Require(failedNames.Length == 0, $"{failedNames.Length} emoji could not be found by their human-readable name.");

        // The lookup is case-insensitive on the query keys. The multi-word key "thumbs up" checks
        // that a phrase query still finds its icon.
        var expected = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["warning"] = "placeholder.status.warning",
            ["folder"] = "placeholder.files.folder",
            ["camera"] = "placeholder.media.camera",
            ["developer"] = MultiCodepointIconId,
            ["train"] = "placeholder.places.train",
            ["thumbs up"] = "placeholder.communication.thumbs-up",
            ["calendar"] = "placeholder.essentials.calendar",
            ["lightbulb"] = "placeholder.essentials.light-bulb"
        };
        foreach (var (query, expectedId) in expected)
        {
            Require(EmojiCatalog.Search(query).Any(icon => string.Equals(
                    icon.Id,
                    expectedId,
                    StringComparison.OrdinalIgnoreCase)),
                $"The common query '{query}' did not find '{expectedId}'.");
        }

        return new
        {
            emojiWithEnglishName = EmojiCatalog.AllIcons.Count,
            representativeQueryCount = expected.Count,
            representativeQueries = expected.Keys.ToArray(),
            passed = true
        };
    }

    /// <summary>
    /// Builds usage counts and a recent list, then checks the ranking order from GetPickerIcons.
    /// Target and fire both have 5 uses, and target comes earlier in the recent list, so the
    /// expected order is target, fire, then star with 2 uses. The stale id is absent from the
    /// catalog, so even int.MaxValue uses must not put it into the results.
    /// </summary>
    private static object AssertUsageRanking()
    {
        var target = EmojiCatalog.FindById("placeholder.essentials.target")
            ?? throw new InvalidOperationException("The usage probe target icon was missing.");
        var fire = EmojiCatalog.FindById("placeholder.essentials.fire")
            ?? throw new InvalidOperationException("The usage probe fire icon was missing.");
        var star = EmojiCatalog.FindById("placeholder.essentials.star")
            ?? throw new InvalidOperationException("The usage probe star icon was missing.");
        var counts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            [target.Id] = 5,
            [fire.Id] = 5,
            [star.Id] = 2,
            ["placeholder.stale.missing"] = int.MaxValue
        };
        string[] recent = [target.Id, fire.Id, "placeholder.stale.missing"];
        var ranked = EmojiCatalog.GetPickerIcons(string.Empty, counts, recent);
        Require(ranked[0] == target && ranked[1] == fire && ranked[2] == star,
            "Usage ranking did not apply frequency, recency, then stable catalog order.");

        // Every catalog icon without a count, in catalog order, must follow the top three exactly.
        var unused = EmojiCatalog.AllIcons
            .Where(icon => !counts.ContainsKey(icon.Id))
            .Select(icon => icon.Id)
            .ToArray();
        Require(ranked.Skip(3).Select(icon => icon.Id).SequenceEqual(unused, StringComparer.OrdinalIgnoreCase),
            "Previously unseen emoji did not retain stable curated catalog order.");

        // Both ids are expected to match the query equally well, so only the usage weight of 9
        // against 2 can put arrow-up-right first. A null recent list is passed here.
        var searchWeight = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["placeholder.arrows.arrow-up-right"] = 9,
            ["placeholder.arrows.arrow-up-left"] = 2
        };
        var searchResults = EmojiCatalog.GetPickerIcons(MultiTermQuery, searchWeight, null);
        Require(string.Equals(
                searchResults.FirstOrDefault()?.Id,
                "placeholder.arrows.arrow-up-right",
                StringComparison.OrdinalIgnoreCase),
            "Usage did not break ties within equally relevant search results.");

        return new
        {
            topThree = ranked.Take(3).Select(icon => icon.Id).ToArray(),
            higherFrequencyFirst = true,
            equalFrequencyRecentFirst = true,
            staleAndUnseenOrdered = true,
            searchTieBroken = true,
            passed = true
        };
    }

    /// <summary>
    /// Checks multi-term search twice: once straight against the catalog and once through the
    /// picker. The picker must keep the query text and show exactly the catalog's ranked ids in the
    /// same order. The query is left in place on return, and the next step depends on that.
    /// </summary>
    private static object AssertMultiTermSearch(IconPickerView picker)
    {
        var terms = MultiTermQuery.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var catalogResults = EmojiCatalog.GetPickerIcons(MultiTermQuery);
        Require(catalogResults.Count > 0, "The catalog multi-term query 'arrow north' returned no results.");
        Require(catalogResults.Count < EmojiCatalog.AllIcons.Count,
            "The catalog multi-term query did not narrow the icon set.");
        // All terms must be present in each result's SearchText, so the search behaves as AND
        // rather than OR.
        Require(catalogResults.All(icon => terms.All(term =>
                icon.SearchText.Contains(term, StringComparison.OrdinalIgnoreCase))),
            "The catalog search returned an entry that did not contain every query term.");

        picker.SetSearchText(MultiTermQuery);
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        var expectedIds = catalogResults.Select(icon => icon.Id).ToArray();
        var actualIds = picker.VisibleIcons.Select(icon => icon.Id).ToArray();
        Require(string.Equals(picker.SearchText, MultiTermQuery, StringComparison.Ordinal),
            "The production picker did not retain the supplied multi-term query.");
        Require(actualIds.SequenceEqual(expectedIds, StringComparer.OrdinalIgnoreCase),
            "The production picker results did not exactly match the ranked catalog search.");

        return new
        {
            query = MultiTermQuery,
            terms,
            results = actualIds.Length,
            resultIds = actualIds,
            catalogResultsMatch = true
        };
    }

    /// <summary>
    /// Subscribes a counting handler and checks that an unknown id returns false with no event. It
    /// then checks that choosing the first visible icon returns true, raises exactly one IconChosen
    /// event and passes back the same catalog instance. The handler stays subscribed after this
    /// method returns.
    /// </summary>
    private static object AssertExactlyOneChoiceCallback(IconPickerView picker)
    {
        var callbackCount = 0;
        EmojiCatalog.IconEntry? chosen = null;
        picker.IconChosen += (_, args) =>
        {
            callbackCount++;
            chosen = args.Icon;
        };

        Require(!picker.TryChooseIconById("placeholder.missing.smoke-probe"),
            "The picker accepted an unknown icon id.");
        Require(callbackCount == 0, "An unknown icon id raised an IconChosen callback.");

        // Because the previous step left the search query applied, this is the first result of the
        // filtered list.
        var visibleIcon = picker.VisibleIcons.FirstOrDefault()
            ?? throw new InvalidOperationException("The filtered picker had no icon to choose.");
        Require(picker.TryChooseIconById(visibleIcon.Id),
            $"The picker rejected its visible '{visibleIcon.Id}' entry.");
        Require(callbackCount == 1, $"One icon choice raised {callbackCount} callbacks instead of exactly one.");
        Require(ReferenceEquals(chosen, visibleIcon), "The IconChosen callback did not return the chosen catalog entry.");

        return new
        {
            callbackCount,
            iconId = visibleIcon.Id,
            name = visibleIcon.Name,
            glyph = visibleIcon.Glyph,
            unknownRejectedWithoutCallback = true
        };
    }

    /// <summary>
    /// Builds a standalone EditorDropDownButton and checks that button clicks and the UI Automation
    /// ExpandCollapse and Invoke patterns each toggle it open and closed. The picker itself is used
    /// only for its search field's automation peer.
    /// </summary>
    private static object AssertDropDownAndAutomation(IconPickerView picker)
    {
        var dropDown = new EditorDropDownButton
        {
            Width = 40,
            Height = 40,
            Content = new TextBlock { Text = "★" },
            DropDownContent = new Border { Width = 120, Height = 80 },
            DropDownStaysOpen = true,
            ShowDropDownTail = true
        };
        AutomationProperties.SetAutomationId(dropDown, "IconPicker.SmokeTrigger");
        AutomationProperties.SetName(dropDown, "Add icon smoke trigger");
        // Measure, Arrange, ApplyTemplate and UpdateLayout make the template instantiate, so its
        // named parts can be found below.
        dropDown.Measure(new Size(40, 40));
        dropDown.Arrange(new Rect(0, 0, 40, 40));
        dropDown.ApplyTemplate();
        dropDown.UpdateLayout();
        var button = dropDown.Template?.FindName("PART_Button", dropDown) as ButtonBase
            ?? throw new InvalidOperationException("The editor dropdown did not expose its PART_Button template part.");
        var popup = dropDown.Template?.FindName("PART_Popup", dropDown) as EditorPopupSurface
            ?? throw new InvalidOperationException("The editor dropdown did not expose its PART_Popup surface.");
        Require(dropDown.ShowDropDownTail && popup.ShowAnchorTail,
            "The icon dropdown did not opt into the placement-aware anchor tail.");

        var clickCount = 0;
        dropDown.Click += (_, _) => clickCount++;
        // Raising Click on the inner template button is expected to toggle the dropdown and also
        // bubble to the outer button's Click handler, once per raise.
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
        Require(dropDown.IsDropDownOpen && clickCount == 1,
            "The icon trigger did not open exactly once from a button click.");
        button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
        Require(!dropDown.IsDropDownOpen && clickCount == 2,
            "The icon trigger did not close deterministically on its second button click.");

        var peer = UIElementAutomationPeer.CreatePeerForElement(dropDown)
            ?? throw new InvalidOperationException("The icon trigger did not create an automation peer.");
        var expandCollapse = peer.GetPattern(PatternInterface.ExpandCollapse) as IExpandCollapseProvider
            ?? throw new InvalidOperationException("The icon trigger did not expose the ExpandCollapse automation pattern.");
        var invoke = peer.GetPattern(PatternInterface.Invoke) as IInvokeProvider
            ?? throw new InvalidOperationException("The icon trigger did not expose the Invoke automation pattern.");
        Require(string.Equals(peer.GetAutomationId(), "IconPicker.SmokeTrigger", StringComparison.Ordinal) &&
            string.Equals(peer.GetName(), "Add icon smoke trigger", StringComparison.Ordinal),
            "The icon trigger automation peer did not retain its id and accessible name.");
        // Expand and Collapse must change both IsDropDownOpen and the state the automation pattern
        // reports.
        expandCollapse.Expand();
        Require(dropDown.IsDropDownOpen && expandCollapse.ExpandCollapseState == ExpandCollapseState.Expanded,
            "The icon trigger could not be expanded through UI Automation.");
        expandCollapse.Collapse();
        Require(!dropDown.IsDropDownOpen && expandCollapse.ExpandCollapseState == ExpandCollapseState.Collapsed,
            "The icon trigger could not be collapsed through UI Automation.");
        // Two Invoke calls must open and then close the dropdown again, as two clicks do.
        invoke.Invoke();
        Require(dropDown.IsDropDownOpen, "The icon trigger could not be invoked through UI Automation.");
        invoke.Invoke();
        Require(!dropDown.IsDropDownOpen, "A second UI Automation invocation did not close the icon trigger.");

        var searchBox = picker.FindName("SearchBox") as TextBox
            ?? throw new InvalidOperationException("The production picker did not expose its search field.");
        var searchPeer = UIElementAutomationPeer.CreatePeerForElement(searchBox)
            ?? throw new InvalidOperationException("The icon search field did not create an automation peer.");
        Require(searchPeer.GetAutomationControlType() == AutomationControlType.Edit,
            "The icon search field was not exposed as an editable automation control.");
        Require(string.Equals(searchPeer.GetAutomationId(), "IconPicker.Search", StringComparison.Ordinal) &&
            string.Equals(searchPeer.GetName(), "Search icons", StringComparison.Ordinal),
            "The icon search automation peer did not retain its id and accessible name.");

        // unexpectedClicks records any Click events counted beyond the two raised directly on the
        // template button.
        return new
        {
            triggerClicks = 2,
            unexpectedClicks = clickCount - 2,
            clicksToggleOpenAndClosed = true,
            automationTogglesOpenAndClosed = true,
            anchorTailEnabled = popup.ShowAnchorTail,
            searchAutomationControlType = searchPeer.GetAutomationControlType().ToString(),
            searchAutomationId = searchPeer.GetAutomationId()
        };
    }

    /// <summary>
    /// Round-trips an icon BoardItemDto through System.Text.Json with every tint field set, then
    /// checks that a payload without the tint fields leaves all of them null. The probe glyph must
    /// be a multi-codepoint sequence joined by U+200D. It comes from the named id if present, or
    /// else from the first catalog glyph containing U+200D.
    /// </summary>
    private static object RunDtoRoundTrip()
    {
        var multiCodepoint = EmojiCatalog.FindById(MultiCodepointIconId)
            ?? EmojiCatalog.AllIcons.FirstOrDefault(candidate => candidate.Glyph.Contains('\u200D'))
            ?? throw new InvalidOperationException("The catalog did not expose a multi-codepoint ZWJ glyph for persistence testing.");
        var icon = multiCodepoint;
        Require(icon.Glyph.Contains('\u200D'),
            $"The selected DTO probe glyph '{icon.Glyph}' was not a multi-codepoint ZWJ sequence.");

        var dto = new BoardDocument.BoardItemDto
        {
            Id = Guid.Parse("b196bf32-cd02-4ed0-930d-a2a4b8e70363"),
            Name = "Multi-codepoint icon smoke",
            Kind = (int)ImageItemViewModel.BoardObjectKind.Icon,
            W = 72,
            H = 72,
            Text = icon.Glyph,
            IconCatalogId = icon.Id,
            IconPrimaryColorArgb = 0xFF123456u,
            IconSecondaryColorArgb = 0xFFABCDEFu,
            IconTertiaryColorArgb = 0xFF00C853u,
            IconPrimaryGradientArgb = [0xFF123456u, 0xFF654321u],
            IconSecondaryGradientArgb = [0xFFABCDEFu, 0xFF102030u, 0xFF506070u],
            IconTertiaryGradientArgb = [0xFF00C853u, 0xFF009688u],
            IconIsMonochrome = true,
            IconMonoColorArgb = 0xFFFFFFFFu
        };
        var serialized = JsonSerializer.Serialize(dto, JsonOptions);
        // Serialized with the indented options but deserialized with default options, so the
        // output's property names must already match the DTO's names as they are.
        var roundTrip = JsonSerializer.Deserialize<BoardDocument.BoardItemDto>(serialized)
            ?? throw new InvalidOperationException("The icon BoardItemDto JSON round-trip returned null.");
        Require(roundTrip.Id == dto.Id, "The icon DTO JSON round-trip changed its id.");
        Require(roundTrip.Kind == dto.Kind, "The icon DTO JSON round-trip changed its board-item kind.");
        Require(string.Equals(roundTrip.Text, icon.Glyph, StringComparison.Ordinal),
            "The icon DTO JSON round-trip changed the full multi-codepoint glyph.");
        Require(string.Equals(roundTrip.IconCatalogId, icon.Id, StringComparison.Ordinal),
            "The icon DTO JSON round-trip changed the stable IconCatalogId.");
        // Gradient arrays compare with SequenceEqual, and a null array fails the check through the
        // "== true" comparison.
        Require(roundTrip.IconPrimaryColorArgb == dto.IconPrimaryColorArgb &&
            roundTrip.IconSecondaryColorArgb == dto.IconSecondaryColorArgb &&
            roundTrip.IconTertiaryColorArgb == dto.IconTertiaryColorArgb &&
            roundTrip.IconPrimaryGradientArgb?.SequenceEqual(dto.IconPrimaryGradientArgb) == true &&
            roundTrip.IconSecondaryGradientArgb?.SequenceEqual(dto.IconSecondaryGradientArgb) == true &&
            roundTrip.IconTertiaryGradientArgb?.SequenceEqual(dto.IconTertiaryGradientArgb) == true &&
            roundTrip.IconIsMonochrome == dto.IconIsMonochrome &&
            roundTrip.IconMonoColorArgb == dto.IconMonoColorArgb,
            "The icon DTO JSON round-trip changed one or more RGB/mono tint fields.");

        // A raw interpolated string with two dollar signs: single braces are literal JSON and
        // double braces interpolate. The glyph is passed through JsonSerializer.Serialize so it
        // arrives quoted and escaped.
        var legacyJson = $$"""
            {"id":"{{dto.Id}}","kind":{{dto.Kind}},"text":{{JsonSerializer.Serialize(icon.Glyph)}},"iconCatalogId":"{{icon.Id}}"}
            """;
        // The legacy payload uses camelCase keys, so this deserialization turns on
        // case-insensitive property matching.
        var legacy = JsonSerializer.Deserialize<BoardDocument.BoardItemDto>(
            legacyJson,
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
            ?? throw new InvalidOperationException("The legacy icon BoardItemDto payload returned null.");
        Require(legacy.IconPrimaryColorArgb is null &&
            legacy.IconSecondaryColorArgb is null &&
            legacy.IconTertiaryColorArgb is null &&
            legacy.IconPrimaryGradientArgb is null &&
            legacy.IconSecondaryGradientArgb is null &&
            legacy.IconTertiaryGradientArgb is null &&
            legacy.IconIsMonochrome is null &&
            legacy.IconMonoColorArgb is null,
            "A legacy icon DTO without tint fields did not retain nullable migration defaults.");

        var unicodeScalarCount = 0;
        foreach (var _ in icon.Glyph.EnumerateRunes())
            unicodeScalarCount++;
        Require(unicodeScalarCount > 1,
            "The icon DTO persistence probe did not contain more than one Unicode scalar value.");

        return new
        {
            iconCatalogId = icon.Id,
            glyph = icon.Glyph,
            utf16Length = icon.Glyph.Length,
            unicodeScalarCount,
            isMultiCodepointZwjSequence = true,
            utf8Bytes = Encoding.UTF8.GetByteCount(serialized),
            serializationRoundTrip = true,
            iconCatalogIdPreserved = true,
            rgbMonoTintsPreserved = true,
            legacyNullableDefaults = true,
            passed = true
        };
    }

    /// <summary>
    /// Round-trips UserPreferences with one recent id and one usage count of 7, then checks that a
    /// payload containing only the recent list still gives a non-null, empty usage-count
    /// dictionary.
    /// </summary>
    private static object RunPreferenceRoundTrip()
    {
        var json = JsonSerializer.Serialize(new UserPreferences
        {
            RecentIconCatalogIds = ["placeholder.essentials.star"],
            IconCatalogUseCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["placeholder.essentials.star"] = 7
            }
        }, JsonOptions);
        var roundTrip = JsonSerializer.Deserialize<UserPreferences>(json, JsonOptions)
            ?? throw new InvalidOperationException("The icon preference JSON round-trip returned null.");
        Require(roundTrip.IconCatalogUseCounts.TryGetValue("placeholder.essentials.star", out var count) && count == 7,
            "The icon usage count did not survive preference JSON serialization.");
        Require(roundTrip.RecentIconCatalogIds.SequenceEqual(["placeholder.essentials.star"],
            StringComparer.OrdinalIgnoreCase),
            "The icon recency list did not survive preference JSON serialization.");
        var legacy = JsonSerializer.Deserialize<UserPreferences>("{\"recentIconCatalogIds\":[\"placeholder.essentials.fire\"]}", JsonOptions)
            ?? throw new InvalidOperationException("The legacy preference payload returned null.");
        // The property pattern fails both when the dictionary is null and when it has any entries.
        Require(legacy.IconCatalogUseCounts is { Count: 0 },
            "A legacy preference payload did not receive an empty icon usage-count migration default.");
        return new { recentJsonRoundTrip = true, countFixtureCount = count, legacyCountDefault = true };
    }

    /// <summary>
    /// Icon tiles are found by their automation id prefix; a button with no automation id set has
    /// an empty id and never matches.
    /// </summary>
    private static bool IsEmojiTile(Button button) => AutomationProperties.GetAutomationId(button)
        .StartsWith("IconPicker.Item.", StringComparison.Ordinal);

    /// <summary>
    /// Draws one icon with the given palette into a 120 x 120 bitmap at 96 DPI, inset 8 px on each
    /// side. It counts opaque pixels by dominant colour and optionally writes a PNG. The byte
    /// length and hash come only from the written file, so both are 0 and empty when no path is
    /// given.
    /// </summary>
    private static VectorRenderSample RenderVectorSample(
        EmojiCatalog.IconEntry icon,
        IconTintPalette palette,
        string? outputPath = null)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
            IconVectorArtwork.Draw(context, icon.Glyph, icon.Id, new Rect(8, 8, 104, 104), palette, 1);

        var bitmap = new RenderTargetBitmap(120, 120, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();

        // Pbgra32 stores 4 bytes per pixel in blue, green, red, alpha order, so one row is 480
        // bytes.
        var pixels = new byte[120 * 120 * 4];
        bitmap.CopyPixels(pixels, 120 * 4, 0);
        int primary = 0;
        int secondary = 0;
        int tertiary = 0;
        int black = 0;
        int white = 0;
        for (var offset = 0; offset < pixels.Length; offset += 4)
        {
            var b = pixels[offset];
            var g = pixels[offset + 1];
            var r = pixels[offset + 2];
            var alpha = pixels[offset + 3];
            // Pixels below alpha 220 are skipped, which leaves out soft anti-aliased edges.
            if (alpha < 220)
                continue;
            // A channel counts as dominant when it exceeds both others by more than 40. For
            // example, (r=250, g=10, b=5) counts as primary. The three dominant tests and the
            // black and white tests can never all hold at once, so each pixel adds to at most one
            // counter.
            if (r > g + 40 && r > b + 40)
                primary++;
            if (g > r + 40 && g > b + 40)
                secondary++;
            if (b > r + 40 && b > g + 40)
                tertiary++;
            if (r < 16 && g < 16 && b < 16)
                black++;
            if (r > 235 && g > 235 && b > 235)
                white++;
        }

        if (!string.IsNullOrWhiteSpace(outputPath))
        {
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using var stream = File.Create(outputPath);
            encoder.Save(stream);
        }

        var fileBytes = string.IsNullOrWhiteSpace(outputPath) ? [] : File.ReadAllBytes(outputPath);
        return new VectorRenderSample(
            outputPath ?? string.Empty,
            fileBytes.Length,
            fileBytes.Length == 0 ? string.Empty : Convert.ToHexString(SHA256.HashData(fileBytes)).ToLowerInvariant(),
            primary,
            secondary,
            tertiary,
            black,
            white);
    }

    /// <summary>
    /// Splits packed ARGB by shifting, and the byte cast keeps only the low 8 bits. For example,
    /// 0xFFCC2233 gives A=FF, R=CC, G=22, B=33.
    /// </summary>
    private static System.Windows.Media.Color ColorFromArgb(uint argb) => System.Windows.Media.Color.FromArgb(
        (byte)(argb >> 24),
        (byte)(argb >> 16),
        (byte)(argb >> 8),
        (byte)argb);

    /// <summary>
    /// A lazy, recursive, depth-first walk that returns each matching descendant before that
    /// descendant's own children, including matches nested inside other matches. The root is never
    /// returned.
    /// </summary>
    private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (var nested in FindVisualDescendants<T>(child))
                yield return nested;
        }
    }

    /// <summary>
    /// Sizes the picker, runs three rounds of Measure, Arrange and UpdateLayout with a dispatcher
    /// pump after each, then renders it to a PNG. It returns size, hash and pixel statistics, and
    /// requires enough bytes, coverage and colour variety for the capture to count as a real image.
    /// </summary>
    private static VisualCapture Render(IconPickerView picker, string outputPath, int width, int height)
    {
        picker.Width = width;
        picker.Height = height;
        for (var pass = 0; pass < 3; pass++)
        {
            picker.Measure(new Size(width, height));
            picker.Arrange(new Rect(0, 0, width, height));
            picker.UpdateLayout();
            PumpDispatcher(TimeSpan.FromMilliseconds(30));
        }

        // Half a pixel of tolerance allows for rounding in the layout pass.
        Require(picker.ActualWidth >= width - .5 && picker.ActualHeight >= height - .5,
            $"The icon picker measured only {picker.ActualWidth:0.#} x {picker.ActualHeight:0.#} for a {width} x {height} capture.");

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(picker);
        bitmap.Freeze();
        var stride = width * 4;
        var pixels = new byte[stride * height];
        bitmap.CopyPixels(pixels, stride, 0);

        var nonTransparent = 0;
        var colors = new HashSet<uint>();
        // Every pixel counts toward coverage, but only every 17th pixel is sampled for colour, up
        // to 4096 distinct values. A 344 x 348 capture gives 7,042 samples.
        for (var offset = 0; offset < width * height; offset++)
        {
            var byteOffset = offset * 4;
            if (pixels[byteOffset + 3] > 0)
                nonTransparent++;
            if (offset % 17 == 0 && colors.Count < 4096)
            {
                // Repacks the blue, green, red, alpha bytes into a single ARGB value so that
                // identical colours collapse in the set.
                colors.Add((uint)pixels[byteOffset + 3] << 24 |
                    (uint)pixels[byteOffset + 2] << 16 |
                    (uint)pixels[byteOffset + 1] << 8 |
                    pixels[byteOffset]);
            }
        }

        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(outputPath))
            encoder.Save(stream);

        var fileBytes = File.ReadAllBytes(outputPath);
        var hash = Convert.ToHexString(SHA256.HashData(fileBytes)).ToLowerInvariant();
        Require(fileBytes.Length >= 3_000, $"The icon-picker capture was unexpectedly small ({fileBytes.Length:N0} bytes): {outputPath}");
        // At least 70% of pixels must have any alpha. For 344 x 348 (119,712 pixels) that is
        // 83,799 pixels or more.
        Require(nonTransparent >= width * height * .7, $"The icon-picker capture was mostly transparent ({nonTransparent:N0} pixels): {outputPath}");
        Require(colors.Count >= 12, $"The icon-picker capture contained too little color variation ({colors.Count:N0} colors): {outputPath}");
        // SHA-256 yields 32 bytes, which makes 64 hex characters.
        Require(hash.Length == 64, "The icon-picker capture did not produce a complete SHA-256 hash: " + outputPath);
        return new VisualCapture(outputPath, width, height, fileBytes.Length, hash, nonTransparent, colors.Count);
    }

    /// <summary>
    /// Blocks the caller while running a nested dispatcher loop until a one-shot
    /// Background-priority timer fires. Work queued at higher priority, such as layout and
    /// rendering, can therefore run during the wait. It must be called on a thread that has a
    /// dispatcher.
    /// </summary>
    private static void PumpDispatcher(TimeSpan interval)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher.CurrentDispatcher)
        {
            Interval = interval
        };
        timer.Tick += (_, _) =>
        {
            // Stopping the timer inside its own tick keeps it from firing again after the frame
            // exits.
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Uses the next argument as the output path unless it starts with "--", which would make it
    /// another switch. For example, "--icon-picker-visual-smoke out" resolves "out" against the
    /// current directory. When no path is given, the generated diagnostics location is used.
    /// </summary>
    private static string ResolveOutputDirectory(string[] args, int switchIndex)
    {
        if (switchIndex + 1 < args.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal))
            return Path.GetFullPath(args[switchIndex + 1]);
        return GeneratedArtifactPaths.Diagnostics("icon-picker-visual-smoke");
    }

    /// <summary>
    /// Writes indented JSON as UTF-8 without a byte-order mark, replacing any existing file.
    /// </summary>
    private static void WriteJson(string path, object value) => File.WriteAllText(
        path,
        JsonSerializer.Serialize(value, JsonOptions),
        new UTF8Encoding(false));

    /// <summary>
    /// Writes a failure report with the exception type, message and full text under the same file
    /// name as the pass report, so a run leaves one report in either case.
    /// </summary>
    private static void TryWriteFailureReport(string outputDirectory, Exception exception)
    {
        try
        {
            // The directory is created again because the failure may have happened before, or
            // during, the first CreateDirectory call.
            Directory.CreateDirectory(outputDirectory);
            WriteJson(Path.Combine(outputDirectory, "icon-picker-visual-smoke-report.json"), new
            {
                passed = false,
                errorType = exception.GetType().FullName,
                message = exception.Message,
                detail = exception.ToString()
            });
        }
        catch
        {
            // The console output remains authoritative; this diagnostic must not hide the original failure.
        }
    }

    /// <summary>
    /// The single assertion helper: a false condition throws InvalidOperationException carrying the
    /// message, and TryRunFromArgs catches it.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Checks the picker's named parts and category strip. It times cold and warm PrepareForOpen
    /// calls and layouts against fixed budgets, and checks that a 344 x 348 layout creates only a
    /// viewport-sized set of 39 px tiles, each using a vector presenter of about 27 px. This runs
    /// on the fresh picker before any category or search is set.
    /// </summary>
    private static object AssertMinimalLayoutAndOpening(IconPickerView picker)
    {
        Require(picker.FindName("SearchBox") is TextBox, "The icon picker did not expose its search field.");
        Require(picker.FindName("IconList") is ListBox, "The icon picker did not expose its icon grid.");
        var categoryList = picker.FindName("CategoryList") as ListBox
            ?? throw new InvalidOperationException("The icon picker did not expose its category tabs.");
        Require(picker.FindName("ResultSummary") is null && picker.FindName("EmptyState") is null,
            "The picker retained footer or explanatory-state chrome.");
        // The strip must hold "all" and "recent" first and then each catalog category, two more
        // entries than the catalog has categories.
        Require(picker.PickerCategories.Count == EmojiCatalog.Categories.Count + 2 &&
            categoryList.Items.Count == picker.PickerCategories.Count &&
            string.Equals(picker.PickerCategories[0].Id, "all", StringComparison.Ordinal) &&
            string.Equals(picker.PickerCategories[1].Id, "recent", StringComparison.Ordinal),
            "The category strip did not expose All, Recent, and every catalog category exactly once.");

        var coldOpen = Stopwatch.StartNew();
        picker.PrepareForOpen();
        coldOpen.Stop();
        var prepareUnderBudget = coldOpen.Elapsed < TimeSpan.FromMilliseconds(100);
        Require(prepareUnderBudget, $"Preparing the in-memory emoji rows took {coldOpen.Elapsed.TotalMilliseconds:0.0} ms.");
        Require(picker.VisibleIcons.Count == EmojiCatalog.AllIcons.Count,
            "Opening the picker did not retain the complete icon catalog.");
        // Rows assume eight columns per category, rounded up. For example, a category with 36
        // entries needs 5 rows, since 36 / 8 = 4.5.
        var expectedGroupedRows = EmojiCatalog.Categories.Sum(category =>
            (int)Math.Ceiling(category.Entries.Count / 8.0));
        Require(picker.VisibleGroupCount == EmojiCatalog.Categories.Count &&
            picker.VisibleRowCount == expectedGroupedRows,
            "The picker did not partition every catalog category into grouped virtualized rows.");

        picker.Width = 344;
        picker.Height = 348;
        // Only the synchronous Measure, Arrange and UpdateLayout calls are timed; the dispatcher
        // pump after them is not.
        var measure = Stopwatch.StartNew();
        picker.Measure(new Size(344, 348));
        picker.Arrange(new Rect(0, 0, 344, 348));
        picker.UpdateLayout();
        measure.Stop();
        PumpDispatcher(TimeSpan.FromMilliseconds(20));
        var tiles = FindVisualDescendants<Button>(picker).Where(IsEmojiTile).ToArray();
        Require(tiles.Length != 0, "The compact picker did not realize any visible icon tiles.");
        // Realized tiles must be fewer than the catalog and at most 72, so only a viewport-sized
        // subset is created.
        Require(tiles.Length < EmojiCatalog.AllIcons.Count && tiles.Length <= 72,
            $"The compact picker realized {tiles.Length} of {EmojiCatalog.AllIcons.Count} tiles instead of a viewport-sized subset.");
        // Every realized tile must be 39 x 39 within half a pixel.
        Require(tiles.All(tile => Math.Abs(tile.ActualWidth - 39) < .5 && Math.Abs(tile.ActualHeight - 39) < .5),
            $"At least one icon tile did not match the {39} x {39} hit target.");
        Require(tiles.All(tile => FindVisualDescendants<IconVectorPresenter>(tile)
                .Any(presenter => presenter.ActualWidth >= 26.5 && presenter.ActualHeight >= 26.5)),
            $"At least one realized tile did not use the shared 27 px vector presenter.");
        var firstLayoutUnderBudget = measure.Elapsed < TimeSpan.FromMilliseconds(500);
        Require(firstLayoutUnderBudget, $"The first virtualized picker layout took {measure.Elapsed.TotalMilliseconds:0.0} ms.");

        // The second PrepareForOpen and layout run after the first ones, and both must stay under
        // 100 ms.
        var warmPrepare = Stopwatch.StartNew();
        picker.PrepareForOpen();
        warmPrepare.Stop();
        var warmOpenUnderBudget = warmPrepare.Elapsed < TimeSpan.FromMilliseconds(100);
        Require(warmOpenUnderBudget, $"A warm picker preparation took {warmPrepare.Elapsed.TotalMilliseconds:0.0} ms.");

        var warmMeasure = Stopwatch.StartNew();
        picker.Measure(new Size(344, 348));
        picker.Arrange(new Rect(0, 0, 344, 348));
        picker.UpdateLayout();
        warmMeasure.Stop();
        var warmLayoutUnderBudget = warmMeasure.Elapsed < TimeSpan.FromMilliseconds(100);
        Require(warmLayoutUnderBudget,
            $"A cached warm picker layout took {warmMeasure.Elapsed.TotalMilliseconds:0.0} ms.");

        return new
        {
            categoryCount = picker.PickerCategories.Count,
            catalogEntriesPreparedWithoutUiRealization = true,
            iconHitTargetPixels = 39,
            visualPixels = 27,
            columns = 8,
            visibleIcons = picker.VisibleIcons.Count,
            visibleGroups = picker.VisibleGroupCount,
            visibleRows = picker.VisibleRowCount,
            realizedTiles = tiles.Length,
            coldPrepareTimeMs = coldOpen.Elapsed.TotalMilliseconds,
            coldLayoutTimeMs = measure.Elapsed.TotalMilliseconds,
            warmPrepareTimeMs = warmPrepare.Elapsed.TotalMilliseconds,
            warmLayoutTimeMs = warmMeasure.Elapsed.TotalMilliseconds
        };
    }

    /// <summary>
    /// Scrolls the icon list one 39 px row at a time from top to bottom, twice. It times each
    /// scroll, layout and render step into a reused bitmap, and records the largest number of tiles
    /// realized at once. At each position it checks that header rows hold no tiles and that visible
    /// presenters draw cached bitmap previews.
    /// </summary>
    private static object MeasureScrolling(IconPickerView picker)
    {
        var iconList = (ListBox)picker.FindName("IconList")!;
        var scrollViewer = FindVisualDescendants<ScrollViewer>(iconList).First();
        var frames = new List<double>();
        var maxRealized = 0;
        var captureBuffer = new RenderTargetBitmap(NormalWidth, NormalHeight, 96, 96, PixelFormats.Pbgra32);
        for (var pass = 0; pass < 2; pass++)
        {
            // Going up to ScrollableHeight + 39 and clamping makes the last step land exactly at
            // the bottom. For example, with ScrollableHeight 100 the offsets are 0, 39, 78 and
            // 100, giving four frames per sweep.
            for (var offset = 0.0; offset <= scrollViewer.ScrollableHeight + 39; offset += 39)
            {
                var stopwatch = Stopwatch.StartNew();
                scrollViewer.ScrollToVerticalOffset(Math.Min(offset, scrollViewer.ScrollableHeight));
                picker.UpdateLayout();
                captureBuffer.Clear();
                captureBuffer.Render(picker);
                stopwatch.Stop();
                frames.Add(stopwatch.Elapsed.TotalMilliseconds);
                maxRealized = Math.Max(
                    maxRealized,
                    FindVisualDescendants<Button>(iconList).Count(IsEmojiTile));
                // A row marked as a header must not populate its TileRow items.
                Require(
                    FindVisualDescendants<ItemsControl>(iconList)
                        .Where(control => control.Name == "TileRow" &&
                            control.DataContext is IconPickerView.IconRow { IsHeader: true })
                        .All(control => control.Items.Count == 0),
                    "A category header populated a hidden grid of duplicate icons.");
                // Only presenters that have a width are checked; each of them must have preview
                // caching on and draw an ImageDrawing.
                Require(FindVisualDescendants<Button>(iconList)
                        .Where(IsEmojiTile)
                        .SelectMany(FindVisualDescendants<IconVectorPresenter>)
                        .Where(presenter => presenter.ActualWidth > 0)
                        .All(presenter => presenter.CachePreview &&
                            VisualTreeHelper.GetDrawing(presenter) is { } drawing &&
                            drawing.Children.OfType<ImageDrawing>().Any()),
                    "A realized picker tile retained live vector artwork instead of a cached preview.");
            }
            // Scrolling back to the top before the second sweep makes both sweeps start from the
            // same position.
            scrollViewer.ScrollToTop();
            picker.UpdateLayout();
        }

        // After sorting, percentiles are read by index. With 40 frames, the median is frames[20]
        // and p95 is frames[37], because 39 x 0.95 = 37.05 truncates to 37.
        frames.Sort();
        Require(maxRealized < EmojiCatalog.AllIcons.Count, "Scrolling realized the entire catalog.");
        return new
        {
            positions = frames.Count,
            medianFrameMs = frames[frames.Count / 2],
            p95FrameMs = frames[(int)((frames.Count - 1) * .95)],
            maxFrameMs = frames[^1],
            maxRealizedTiles = maxRealized
        };
    }

    /// <summary>
    /// Statistics from one picker capture, serialized into the report under captures.
    /// </summary>
    private sealed record VisualCapture(
        string Path,
        int Width,
        int Height,
        int ByteLength,
        string Sha256,
        int NonTransparentPixelCount,
        int DistinctSampledColorCount);

    /// <summary>
    /// Pixel counts and file identity for one vector sample. Path, ByteLength and Sha256 are empty
    /// or 0 when the sample was not written to disk.
    /// </summary>
    private sealed record VectorRenderSample(
        string Path,
        int ByteLength,
        string Sha256,
        int PrimaryPixels,
        int SecondaryPixels,
        int TertiaryPixels,
        int BlackPixels,
        int WhitePixels);
}
