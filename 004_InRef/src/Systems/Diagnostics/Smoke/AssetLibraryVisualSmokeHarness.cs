/*
 * Runs a headless check of dragging asset-library entries onto the board and of the Add to board
 * action. When the drag-access switch is present, it builds a main view model, a store provider
 * fixture and the library view model on one dispatcher-backed thread. It then drives cold drags,
 * drops, revocation and cancellation, and asserts item counts, acquisition counts and purchase
 * counts after each step. A JSON report is written only after every check passes; any exception is
 * printed and turned into exit code 1.
 */
using System.Buffers;
using System.Net.Http.Json;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Effects;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    public const string CommandLineSwitch = "--asset-library-visual-smoke";
    private const int NormalWidth = 1220;
    private const int NormalHeight = 780;
    private const int NarrowWidth = 820;
    private const int NarrowHeight = 660;

    /// <summary>
    /// Returns false only when the drag-access switch is absent, so the caller can go on to other
    /// work. Once the switch is found it returns true whether the run passed or failed, and the
    /// outcome is carried in exitCode: 0 on success, 1 on any exception, including a missing
    /// directory argument.
    /// </summary>
    private static bool TryRunBoardDragAccessFromArgs(
        string[] args,
        out int exitCode)
    {
        exitCode = 0;
        var values = args ?? Array.Empty<string>();
        // The switch is matched case-insensitively, only its first occurrence counts, and the
        // argument right after it is taken as the output directory.
        var index = Array.FindIndex(
            values,
            arg => string.Equals(
                arg,
                "--asset-library-drag-access-smoke",
                StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        try
        {
            // For example, args of just the switch give index 0 and length 1, so 0 + 1 >= 1 throws
            // the usage error, which the catch below reports as a failure.
            if (index + 1 >= values.Length)
            {
                throw new ArgumentException(
                    "Usage: --asset-library-drag-access-smoke " +
                    "<output-directory>");
            }

            // A relative directory is resolved against the current directory, and CreateDirectory
            // does not fail when the folder already exists.
            var output = Path.GetFullPath(values[index + 1]);
            Directory.CreateDirectory(output);
            RunBoardDragAccess(output);
            Console.WriteLine(
                "ASSET LIBRARY DRAG ACCESS SMOKE PASSED: " + output);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(
                "ASSET LIBRARY DRAG ACCESS SMOKE FAILED: " + ex);
            exitCode = 1;
        }

        return true;
    }

    private static void RunBoardDragAccess(string output)
    {
        // Async continuations from the view models need a dispatcher context on this thread. The
        // previous context is restored in finally, so the caller gets it back even when a check
        // throws.
        var previousContext = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(
            new System.Windows.Threading.DispatcherSynchronizationContext(
                System.Windows.Threading.Dispatcher.CurrentDispatcher));

        try
        {
            // The using declarations dispose the view model, provider and model in reverse order
            // at the end of the try block, before the finally runs.
            using var model = new MainViewModel(suppressStartupRecovery: true);
            using var provider = new BoardDragAccessProvider(
                Path.Combine(output, "managed"));
            // This fixed anchor is handed to the bridge as a lambda, and every drop below targets
            // it. The centering check later compares against (530, 360).
            var anchor = new Point(530, 360);
            var board = new CurrentBoardAssetLibraryBridge(
                model,
                () => anchor);
            using var viewModel = new LocalAssetLibraryViewModel(
                provider.ManagedLibraryRoot,
                board,
                assetStoreProvider: provider,
                cartStoragePath: Path.Combine(output, "cart.json"));

            // The fixture entry must be insertable while having no file path, so it is a cold
            // asset with nothing local to expose.
            var entry = provider.Entry;
            Require(
                entry.CanRequestInsertion &&
                string.IsNullOrEmpty(entry.FilePath),
                "The Dev fixture must support Add to board without an " +
                "installed file or cached preview.");

            Require(
                LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                    entry,
                    out var dragData,
                    viewModel.PrepareBoardDragAsync) &&
                    dragData is not null,
                "A Dev image that supports Add to board could not start " +
                "a board drag before installation.");
            // Creating and probing the drag data must not acquire anything. Acquisitions must
            // still be 0, and no FileDrop format may appear.
            Require(
                !dragData.GetDataPresent(DataFormats.FileDrop) &&
                    VaultBoardDropRouter.HasSupportedAsset(dragData) &&
                    VaultBoardDropRouter.CanCreateBoardForAsset(dragData) &&
                    VaultBoardDropRouter.CanDrop(
                        dragData,
                        model,
                        anchor) &&
                    provider.Acquisitions == 0,
                "Starting or hovering a cold Vault drag downloaded " +
                "content or exposed an unowned preview as FileDrop.");

            // This is the baseline item count: one more item is expected after the drop, and two
            // more after the button.
            var insertionCount = model.Board.Items.Count;
            // While Pause is pending, the drop cannot finish, so the check below can see exactly
            // one acquisition in flight. RunContinuationsAsynchronously stops SetResult from
            // running the waiting continuation inline on this thread.
            provider.Pause = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            var dropTask = VaultBoardDropRouter.TryInsertAsync(
                dragData,
                model,
                anchor);
            Require(
                provider.Acquisitions == 1 && !dropTask.IsCompleted,
                "The cold drop did not start exactly one asynchronous " +
                "acquisition.");
            // The payload is released before the acquisition resumes. The checks below still
            // require the drop to succeed afterwards.
            VaultDragPayloadRegistry.Release(dragData);
            provider.Pause.SetResult(true);
            WaitForTask(dropTask, TimeSpan.FromSeconds(30),
                "cold Dev asset drop");
            // Pause is cleared so the later button and revoked-drag acquisitions do not block.
            provider.Pause = null;

            // The inserted item is read from the board selection. Its center must lie within 0.01
            // of the anchor, meaning Left + Width * 0.5 is about 530 and Top + Height * 0.5 is
            // about 360. Its bytes must also equal the provider's original.
            var dropped = model.Board.SelectedItem;
            Require(
                dropTask.Result &&
                    model.Board.Items.Count == insertionCount + 1 &&
                    dropped is not null &&
                    dropped.Kind ==
                        ImageItemViewModel.BoardObjectKind.Image &&
                    string.Equals(
                        dropped.Path,
                        provider.OriginalPath,
                        StringComparison.OrdinalIgnoreCase) &&
                    File.ReadAllBytes(dropped.Path).SequenceEqual(
                        BoardDragAccessProvider.OriginalBytes) &&
                    Math.Abs(
                        dropped.WorldBounds.Left +
                        dropped.WorldBounds.Width * .5 - anchor.X) < .01 &&
                    Math.Abs(
                        dropped.WorldBounds.Top +
                        dropped.WorldBounds.Height * .5 - anchor.Y) < .01,
                "The cold Dev drop did not insert the verified original " +
                "at the requested board point.");

            // The button path must share the drag's acquisition route. That means a second
            // acquisition, no purchase attempt and an empty cart.
            viewModel.SelectedEntry = entry;
            WaitForTask(
                viewModel.RequestSelectedInsertionAsync(),
                TimeSpan.FromSeconds(30),
                "matching Dev Add to board action");
            Require(
                model.Board.Items.Count == insertionCount + 2 &&
                    provider.Acquisitions == 2 &&
                    provider.PurchaseAttempts == 0 &&
                    viewModel.CartCount == 0,
                "The button and drag did not share verified no-purchase " +
                "acquisition and board insertion.");

            // The same entry object is reused, and access is revoked through Allowed only after
            // the drag data exists.
            Require(
                LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                    entry,
                    out var revocableDragData,
                    viewModel.PrepareBoardDragAsync),
                "A stale Dev tile did not preserve its drag intent.");
            provider.Allowed = false;
            var revokedTask = VaultBoardDropRouter.TryInsertAsync(
                revocableDragData,
                model,
                anchor);
            WaitForTask(revokedTask, TimeSpan.FromSeconds(15),
                "revoked Dev drag");
            VaultDragPayloadRegistry.Release(revocableDragData);
            // The revoked drop still reports true but adds no item, so the count stays at baseline
            // + 2. The status text must mention that no purchase was made.
            Require(
                revokedTask.Result &&
                    model.Board.Items.Count == insertionCount + 2 &&
                    provider.PurchaseAttempts == 0 &&
                    model.StatusText.Contains("No purchase"),
                "Revoked Dev access inserted cached content or fell " +
                "through to a purchase.");

            // With no developer, owned or included flag, the entry is Purchasable with Acquire
            // mode, so creating drag data must fail and leave the item to purchase.
            Require(
                !LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                    CreateRemoteDragEntry(false, false, false),
                    out _,
                    viewModel.PrepareBoardDragAsync),
                "A normal unowned paid asset bypassed purchase through " +
                "a drag.");
            // Builds one owned entry (owned true, included false) and one subscription-included
            // entry (owned false, included true). Both are Available with Acquire mode.
            foreach (var owned in new[] { true, false })
            {
                var grant = CreateRemoteDragEntry(false, owned, !owned);
                var acquisitions = provider.Acquisitions;
                Require(
                    LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                        grant,
                        out var cancellable,
                        viewModel.PrepareBoardDragAsync) &&
                        VaultBoardDropRouter.HasSupportedAsset(cancellable),
                    "An owned or subscription-included image could not " +
                    "start a cold board drag.");
                // Releasing without dropping stands for a cancelled drag. Acquisitions must not
                // change, and the registry must no longer resolve the payload.
                VaultDragPayloadRegistry.Release(cancellable);
                Require(
                    provider.Acquisitions == acquisitions &&
                        !VaultDragPayloadRegistry.TryResolve(
                            cancellable,
                            out _),
                    "Cancelling a Vault drag retained its token or " +
                    "downloaded content.");
            }

            // A plain local file entry pointing at the downloaded original. It is passed a null
            // prepare callback and is expected to expose FileDrop, unlike the Vault drags.
            var localEntry = new LocalAssetLibraryEntry
            {
                Kind = LocalAssetLibraryContentKind.Image,
                FilePath = provider.OriginalPath,
                Origin = LocalAssetLibraryOrigin.LocalFile,
                Availability = LocalAssetLibraryAvailability.Available,
                UseMode = LocalAssetLibraryUseMode.InsertOnBoard
            };
            Require(
                LocalAssetLibraryWindow.TryCreateBoardAssetDragData(
                    localEntry,
                    out var localData,
                    null) &&
                    localData.GetDataPresent(DataFormats.FileDrop),
                "Existing local file drag behavior regressed.");
            VaultDragPayloadRegistry.Release(localData);

            // The report flags are literal true values, because reaching this line means every
            // Require above passed. Only the two counters are read from the provider.
            WriteJson(
                Path.Combine(output, "asset-library-drag-access-report.json"),
                new
                {
                    developerDragRouted = true,
                    coldDragStartedWithoutAcquisition = true,
                    unownedPreviewNotExposedAsFileDrop = true,
                    developerClickRoutedThroughSharedController = true,
                    coldDropInsertedOriginal = true,
                    revokedAccessRefreshedWithoutPurchase = true,
                    normalPaidDragDeferredToPurchase = true,
                    ownedAndIncludedDragRouted = true,
                    grantCancellationLeftColdAndReusable = true,
                    existingLocalFileDragRegressionPassed = true,
                    dragAcquisitions = provider.Acquisitions,
                    purchaseAttempts = provider.PurchaseAttempts
                });
        }
        finally
        {
            // Restores the caller's context whether the run passed or threw.
            SynchronizationContext.SetSynchronizationContext(
                previousContext);
        }
    }

    /// <summary>
    /// Builds a store image entry with a fixed id and revision. Availability is Available when any
    /// of the three flags is set and Purchasable otherwise, while UseMode is always Acquire; for
    /// example, (false, false, false) yields Purchasable.
    /// </summary>
    private static LocalAssetLibraryEntry CreateRemoteDragEntry(
        bool developer,
        bool owned,
        bool included)
    {
        return new LocalAssetLibraryEntry
        {
            AssetId = "dev-cold-drag-fixture",
            AssetRevision = 1,
            Title = "Cold Vault image",
            ProviderId = "inref-web",
            Origin = LocalAssetLibraryOrigin.Store,
            Kind = LocalAssetLibraryContentKind.Image,
            IsDeveloperAccessible = developer,
            IsOwned = owned,
            IsSubscriberIncluded = included,
            Availability = developer || owned || included
                ? LocalAssetLibraryAvailability.Available
                : LocalAssetLibraryAvailability.Purchasable,
            UseMode = LocalAssetLibraryUseMode.Acquire
        };
    }
}
