/*
 * Smoke checks for the asset library's detail view and source filters, each returning an anonymous
 * summary of what passed. The first swaps test entries and a cart view model's preview loader into
 * a shared detail control. It then checks related-entry ranking, the order of provider preview
 * requests, pack member resolution and cancellation on deselection, restoring the control in
 * finally. The second drives a view model through All, Local and Vault scopes combined with
 * category filters, search and refresh. The third inspects the source dropdown rows for automation
 * ids, accessible text and the active selection.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    private static object AssertRemoteRelatedPreviews(
        AssetLibraryDetailContent details,
        FrameworkElement host,
        LocalAssetLibraryEntry localFixture,
        string outputDirectory)
    {
        // The control's current entries and loader are saved so the finally block can hand the
        // shared control back unchanged.
        var previousEntries = details.Entries;
        var previousLoader = details.PreviewLoader;
        var provider = new RelatedPreviewProvider(localFixture.PreviewFilePath);
        // The using declaration disposes this view model after the finally block has run; its cart
        // file gets a dedicated name inside the output directory.
        using var cart = new LocalAssetLibraryViewModel(
            outputDirectory,
            assetStoreProvider: provider,
            cartStoragePath: Path.Combine(outputDirectory, "remote-related-cart.json"));
        try
        {
            // The selected entry carries the tags stone and cliff and packReference "parent", so
            // the parent pack is expected to lead the related list.
            var selected = LocalTestEntry(
                "selected",
                "Selected",
                ["stone", "cliff"],
                LocalAssetLibraryContentKind.Image,
                packReference: "parent");
            var parent = LocalTestEntry(
                "parent",
                "Remote parent",
                [],
                LocalAssetLibraryContentKind.AssetPack);
            // Best shares both tags with the selected entry, so it ranks ahead of entries sharing
            // only stone.
            var best = LocalTestEntry("best", "Best match", ["cliff", "stone"], LocalAssetLibraryContentKind.Image);
            // Failed and weaker each share only stone; weaker precedes failed in the candidates,
            // yet the expected order puts failed first, so input order does not decide this tie.
            var failed = LocalTestEntry(
                "failed",
                "A unavailable",
                ["stone"],
                LocalAssetLibraryContentKind.Image);
            var weaker = LocalTestEntry("weaker", "B later match", ["stone"], LocalAssetLibraryContentKind.Image);
            // The candidates are deliberately out of ranked order and include the selected entry
            // itself, which the expected related list leaves out.
            LocalAssetLibraryEntry[] candidates =
            [
                weaker,
                selected,
                failed,
                parent,
                best
            ];
            // The first half confirms no candidate has a preview or file path, so every preview
            // must come through the loader rather than from disk.
            Require(
                candidates.All(
                    entry => string.IsNullOrEmpty(entry.PreviewFilePath) &&
                        string.IsNullOrEmpty(entry.FilePath)) &&
                    AssetLibraryPackPreview.RelatedEntries(selected, candidates).SequenceEqual(
                        [parent, best, failed, weaker]),
                "Uncached remote image metadata did not retain parent priority and shared-tag ranking.");
            // Entry is cleared first and set to selected last, so the new entries and loader are
            // already in place when the selection changes.
            details.Entry = null;
            details.Entries = candidates;
            details.PreviewLoader = cart.DetailPreviewLoader;
            details.Entry = selected;
            // Waits up to 15 seconds for two detail thumbnails and exactly one cover image holding
            // a loaded bitmap.
            WaitForCondition(
                () =>
                    DetailThumbnails(details).Length == 2 &&
                    CoverImages(details).Count(image => image.Source is BitmapSource) == 1,
                TimeSpan.FromSeconds(15),
                "uncached remote related previews through provider resolver");
            Layout(host, 620, 600);
            // All four entries must reach the provider in ranked order, with weaker requested
            // after failed, so one failed preview does not stop the rest. Only best and weaker end
            // up as pack item buttons.
            Require(
                provider.Requested.SequenceEqual(["parent", "best", "failed", "weaker"]) &&
                    PackButtons(details, "AssetLibrary.Pack.Item.").Select(button => button.Tag).SequenceEqual(
                        [best, weaker]),
                "Related previews bypassed the existing provider, changed order, or stopped after one failed preview.");
            var capture = Render(
                host,
                Path.Combine(outputDirectory, "asset-library-related-remote.png"),
                620,
                600,
                12_000);
            // Second scenario: the parent pack is selected with one member pointing at it.
            // Clearing Requested means only this scenario's requests are compared.
            details.Entry = null;
            provider.Requested.Clear();
            details.Entries = [
                parent,
                LocalTestEntry("member", "Remote pack member", [], LocalAssetLibraryContentKind.Image, packReference: "parent")
            ];
            details.Entry = parent;
            WaitForCondition(
                () => DetailThumbnails(details).Length == 1,
                TimeSpan.FromSeconds(15),
                "uncached remote pack member");
            Require(provider.Requested.SequenceEqual(["member"]), "An uncached remote pack member never reached its provider resolver.");

            // Third scenario: with Block set, the candidates are reloaded and the test waits until
            // the provider reports a request still pending.
            details.Entry = null;
            provider.Block = true;
            details.Entries = candidates;
            details.Entry = selected;
            WaitForCondition(
                () => provider.Pending,
                TimeSpan.FromSeconds(5),
                "pending related preview request");
            // The control is captured before deselection because Content is expected to become
            // null afterwards, leaving no other handle on its panels.
            var control = details.Content as AssetLibraryPackPreview
                ?? throw new InvalidOperationException("Remote previews lost their transient detail control.");
            details.Entry = null;
            WaitForCondition(
                () => provider.Cancelled,
                TimeSpan.FromSeconds(5),
                "cancelled related preview request");
            // Passes only if the content is gone and every Panel child of the old control has no
            // children left.
            Require(
                details.Content is null &&
                    control.Children.OfType<Panel>().All(panel => panel.Children.Count == 0),
                "Changing selection retained the old remote preview request or its tiles.");
            return new
            {
                MetadataRanking = true,
                ProviderResolver = true,
                FailureIsolated = true,
                PackMembers = true,
                Cancellation = true,
                Capture = capture
            };
        }
        finally
        {
            // Runs even when a check fails, so later checks start from the saved loader and
            // entries with nothing selected.
            details.Entry = null;
            details.PreviewLoader = previousLoader;
            details.Entries = previousEntries;
        }
    }

    /// <summary>
    /// Checks that source scopes partition the catalogue and that category filters, search and
    /// refresh each respect the active scope.
    /// </summary>
    private static object AssertSourceFiltering(LocalAssetLibraryViewModel viewModel)
    {
        // The ids must match exactly and in this order under ordinal comparison.
        Require(
            viewModel.SourceFilters.Select(option => option.FilterId)
                .SequenceEqual(["all", "local", "vault"], StringComparer.Ordinal),
            "The Vault source filter did not expose All, Local, and Vault in a stable order.");
        Require(
            viewModel.SelectedSourceFilter?.Scope ==
                LocalAssetLibrarySourceScope.All,
            "A new Vault session did not default to all sources.");

        // The "all" category is selected before counting, so allCount covers every entry visible
        // in the All scope.
        SelectFilter(viewModel, "all");
        var allCount = viewModel.VisibleEntries.Count;
        var allSource = viewModel.SourceFilters.Single(
            option => option.Scope == LocalAssetLibrarySourceScope.All);
        var localSource = viewModel.SourceFilters.Single(
            option => option.Scope == LocalAssetLibrarySourceScope.Local);
        var vaultSource = viewModel.SourceFilters.Single(
            option => option.Scope == LocalAssetLibrarySourceScope.Vault);
        // The All count must equal Local plus Vault, for example 30 = 18 + 12, and must be
        // non-zero.
        Require(
            allCount > 0 &&
                allSource.Count == allCount &&
                allSource.Count == localSource.Count + vaultSource.Count,
            "Vault source counts did not partition the merged catalogue.");

        // Besides excluding Store entries, the "all" category count must drop to the Local count,
        // showing category counts follow the source scope.
        viewModel.SelectedSourceFilter = localSource;
        Require(
            viewModel.VisibleEntries.Count == localSource.Count &&
                viewModel.VisibleEntries.Count > 0 &&
                viewModel.VisibleEntries.All(entry => entry.Origin != LocalAssetLibraryOrigin.Store) &&
                viewModel.Filters.Single(filter => filter.FilterId == "all").Count == localSource.Count,
            "Local content filtering included Vault entries or left category counts unscoped.");
        // Within the Local scope the images category must be non-empty and no tile placement may
        // be a promotion.
        SelectFilter(viewModel, "images");
        Require(
            viewModel.VisibleEntries.Count > 0 &&
                !viewModel.TileRows
                    .SelectMany(band => band.Placements)
                    .Any(placement => placement.IsPromotion),
            "Local image filtering was empty or retained a Vault promotion.");
        // Index 0 exists because the previous check required a non-empty list, and a title taken
        // from the scope guarantees the search has at least one match.
        var localQuery = viewModel.VisibleEntries[0].Title;
        viewModel.SearchText = localQuery;
        Require(
            viewModel.VisibleEntries.Count > 0 &&
                viewModel.VisibleEntries.All(entry => entry.Origin != LocalAssetLibraryOrigin.Store) &&
                viewModel.VisibleEntries.All(entry =>
                    entry.SearchIndex.Contains(localQuery, StringComparison.CurrentCultureIgnoreCase)),
            "Search did not intersect the active Local source scope.");
        // Search is cleared so it does not narrow the next scope's checks.
        viewModel.SearchText = string.Empty;

        // The Vault scope mirrors the Local checks but requires only Store entries and at least
        // one promotion placement.
        viewModel.SelectedSourceFilter = vaultSource;
        SelectFilter(viewModel, "images");
        Require(
            viewModel.VisibleEntries.Count > 0 &&
                viewModel.VisibleEntries.All(entry =>
                    entry.Origin == LocalAssetLibraryOrigin.Store) &&
                viewModel.TileRows
                    .SelectMany(band => band.Placements)
                    .Any(placement => placement.IsPromotion),
            "Vault content filtering included local entries or lost editorial promotions.");
        var vaultQuery = viewModel.VisibleEntries[0].Title;
        viewModel.SearchText = vaultQuery;
        Require(
            viewModel.VisibleEntries.Count > 0 &&
                viewModel.VisibleEntries.All(entry =>
                    entry.Origin == LocalAssetLibraryOrigin.Store) &&
                viewModel.VisibleEntries.All(entry =>
                    entry.SearchIndex.Contains(vaultQuery, StringComparison.CurrentCultureIgnoreCase)),
            "Search did not intersect the active Vault source scope.");
        viewModel.SearchText = string.Empty;

        // Local is selected before refreshing, so the check after the refresh shows the scope
        // survived rather than falling back to All.
        viewModel.SelectedSourceFilter = localSource;
        WaitForTask(
            viewModel.RefreshAsync(),
            TimeSpan.FromSeconds(30),
            "source-preserving Vault refresh");
        Require(
            string.Equals(
                viewModel.SelectedSourceFilter?.FilterId,
                "local",
                StringComparison.Ordinal) &&
                viewModel.VisibleEntries.All(entry => entry.Origin != LocalAssetLibraryOrigin.Store),
            "Refreshing the catalogue discarded the active Local source scope.");
        // Leaves the view model in the All scope with the images category before returning.
        viewModel.SelectedSourceFilter = viewModel.SourceFilters.Single(
            option => option.Scope == LocalAssetLibrarySourceScope.All);
        SelectFilter(viewModel, "images");
        // These counts are read from the option objects captured before the refresh.
        return new
        {
            AllCount = allSource.Count,
            LocalCount = localSource.Count,
            VaultCount = vaultSource.Count,
            DefaultSource = "all",
            RefreshedSource = "local",
            SearchScoped = true,
            PromotionsScoped = true
        };
    }

    /// <summary>
    /// Checks the rendered source dropdown for accessible rows and the selection matching the given
    /// option.
    /// </summary>
    private static object AssertSourceFilterMenu(
        DependencyObject menuContent,
        LocalAssetLibrarySourceFilterOption selectedSource)
    {
        // Only list items whose automation id has the source prefix are kept, in the order
        // Descendants yields them.
        var items = Descendants(menuContent)
            .OfType<ListBoxItem>()
            .Where(item => AutomationProperties.GetAutomationId(item).StartsWith(
                "AssetLibrary.Source.",
                StringComparison.Ordinal))
            .ToArray();
        string[] identifiers =
        [
            "AssetLibrary.Source.All",
            "AssetLibrary.Source.Local",
            "AssetLibrary.Source.Vault"
        ];
        Require(
            items.Select(AutomationProperties.GetAutomationId)
                .SequenceEqual(identifiers, StringComparer.Ordinal),
            "The source dropdown did not expose accessible All, Local, and Vault rows.");
        Require(
            items.All(item =>
                !string.IsNullOrWhiteSpace(AutomationProperties.GetName(item)) &&
                !string.IsNullOrWhiteSpace(AutomationProperties.GetHelpText(item))),
            "A source dropdown row lost its accessible name or description.");
        // Exactly one row may be selected, and its DataContext must be the very option object
        // passed in, since == on object compares references.
        Require(
            items.Count(item => item.IsSelected) == 1 &&
                items.Single(item => item.IsSelected).DataContext == selectedSource,
            "The source dropdown did not show the active source scope.");
        return new
        {
            AutomationIds = identifiers,
            SelectedSource = selectedSource?.FilterId,
            Accessible = true
        };
    }
}
