/*
 * Runs smoke checks for the asset library's cart and its product detail page. The cart checks
 * drive LocalAssetLibraryViewModel against throwaway JSON cart files. They reopen the same file in
 * fresh view models to prove that adds, duplicates, removals, clears, unsupported schemas,
 * checkout after disposal and off-page restored items behave as expected. A single
 * RecordingBoardBridge is passed through every cart check, so its insert count is cumulative and
 * must stay zero. The product run is started from command-line arguments. It builds fixture images
 * and a catalogue provider, renders the real window content off-screen and gathers each check's
 * result into a JSON report. Any exception ends the run with a failure report and exit code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;
using InRef.ViewModels.AssetLibrary;
using InRef.Windows;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Opens three view models on the same cart file in turn, each disposed before the next is
    /// created, so every reopen reads only what the previous one persisted. The summary flags in
    /// the returned object are constants, since the object is only reached after every Require call
    /// has passed.
    /// </summary>
    private static object AssertLocalCartFlow(LocalAssetLibraryEntry entry, string outputDirectory)
    {
        // The "N" format gives 32 hex digits with no dashes, so each run writes a new cart file
        // and never inherits state from an earlier run.
        var cartPath = Path.Combine(outputDirectory, $"asset-library-cart-state-{Guid.NewGuid():N}.json");
        // The preview's folder becomes the library root for the view models; the null-forgiving
        // operator assumes PreviewFilePath contains a directory part.
        var previewDirectory = Path.GetDirectoryName(entry.PreviewFilePath)!;

        // Normalises the data root to end in exactly one separator so the prefix test below cannot
        // accept a sibling folder: "...\InRef" becomes "...\InRef\", so a path under
        // "...\InRefOther\" fails the check.
        var dataRoot = Path.GetFullPath(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "InRef"))
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Only the default path is checked; every write in this method goes to the isolated
        // cartPath instead.
        var productionPath = Path.GetFullPath(LocalAssetCartStore.GetDefaultStoragePath());
        Require(
            productionPath.StartsWith(dataRoot, StringComparison.OrdinalIgnoreCase),
            "The production cart path escaped LocalApplicationData/InRef: " + productionPath);

        // The bridge outlives every view model here and is also handed to the two helper checks,
        // so the final InsertCount covers the whole cart flow.
        var bridge = new RecordingBoardBridge();
        using (var viewModel = new LocalAssetLibraryViewModel(
                   previewDirectory,
                   bridge,
                   cartStoragePath: cartPath))
        {
            // Reading an empty cart must neither add items nor create the file, so the file's
            // absence is part of the check.
            Require(viewModel.CartCount == 0 && !File.Exists(cartPath),
                    "Reading an empty Vault cart created or populated storage.");
            // Selecting an unowned entry is what makes the primary action become "Add to Cart".
            viewModel.SelectedEntry = entry;
            Require(viewModel.ProductPrimaryActionLabel == "Add to Cart"
                        && viewModel.CanExecuteProductAction,
                    "An unowned Vault image did not expose its Add to Cart action.");
            // The first run of the primary action queues the entry; the identical second run below
            // tests deduplication rather than adding.
            WaitForTask(
                viewModel.ExecuteProductActionAsync(),
                TimeSpan.FromSeconds(5),
                "queue Basalt in isolated cart");
            // After adding, the item must be counted and persisted to disk, and nothing may reach
            // the board.
            Require(
                viewModel.CartCount == 1
                && viewModel.CartItems.Count == 1
                && bridge.InsertCount == 0
                && File.Exists(cartPath),
                "Add to Cart failed to persist one image or inserted a preview on the board.");
            WaitForTask(
                viewModel.ExecuteProductActionAsync(),
                TimeSpan.FromSeconds(5),
                "deduplicate isolated cart");
            Require(
                viewModel.CartCount == 1 && bridge.InsertCount == 0,
                "Repeating Add to Cart duplicated the asset or caused a board insertion.");
        }

        using (var viewModel = new LocalAssetLibraryViewModel(
                   previewDirectory,
                   bridge,
                   cartStoragePath: cartPath))
        {
            // The restored count and the raw JSON (searched ordinally for the asset id) together
            // show the item came back from disk after reopening.
            Require(
                viewModel.CartCount == 1
                && File.ReadAllText(cartPath).Contains(
                    entry.AssetId,
                    StringComparison.Ordinal),
                "The persisted cart did not restore the queued catalogue asset after reopening.");
            // The restored cart holds exactly one item here, so index 0 is the entry queued in the
            // first block.
            viewModel.RemoveCartItem(viewModel.CartItems[0]);
            Require(viewModel.CartCount == 0 && bridge.InsertCount == 0,
                    "Removing a cart item did not clear the queue safely.");
            // The entry is queued again so that ClearCart is tested separately from
            // RemoveCartItem; the third block then shows the empty state was persisted.
            viewModel.SelectedEntry = entry;
            WaitForTask(
                viewModel.ExecuteProductActionAsync(),
                TimeSpan.FromSeconds(5),
                "queue item before clearing cart");
            viewModel.ClearCart();
            Require(viewModel.CartCount == 0 && bridge.InsertCount == 0,
                    "Clearing the cart did not persist an empty queue safely.");
        }

        using (var viewModel = new LocalAssetLibraryViewModel(
                   previewDirectory,
                   bridge,
                   cartStoragePath: cartPath))
        {
            Require(viewModel.CartCount == 0 && bridge.InsertCount == 0,
                    "A removed cart item returned after reopening.");
        }

        // The unsupported file sits next to the main cart file under a distinct name. Its schema
        // version differs from anything the store is expected to accept.
        var invalidCartPath = cartPath + ".unsupported.json";
        File.WriteAllText(invalidCartPath, "{\"SchemaVersion\":999,\"Items\":[]}");
        using (var viewModel = new LocalAssetLibraryViewModel(
                   previewDirectory,
                   bridge,
                   cartStoragePath: invalidCartPath))
        {
            // The view model must report a non-empty CartError and an empty cart instead of
            // loading or discarding the file.
            Require(viewModel.CartError.Length > 0 && viewModel.CartCount == 0,
                    "An unsupported cart did not fail closed with an error.");
            viewModel.SelectedEntry = entry;
            WaitForTask(
                viewModel.ExecuteProductActionAsync(),
                TimeSpan.FromSeconds(5),
                "reject unsupported cart write");
            // The file text must match what was written, character for character, proving that a
            // rejected add did not rewrite the unsupported storage.
            Require(
                viewModel.CartError.Length > 0
                && viewModel.CartCount == 0
                && bridge.InsertCount == 0
                && File.ReadAllText(invalidCartPath)
                    == "{\"SchemaVersion\":999,\"Items\":[]}",
                "Add to Cart overwrote unsupported storage or inserted an asset while reporting a cart error.");
            // ClearCart on an errored cart is expected to replace the file with valid empty
            // storage; a fresh LocalAssetCartStore loading zero items proves the new file is
            // readable.
            viewModel.ClearCart();
            Require(
                !viewModel.HasCartError
                && viewModel.CartCount == 0
                && new LocalAssetCartStore(invalidCartPath).Load().Count == 0,
                "Resetting an empty unsupported cart did not replace it with valid empty storage.");
            // The entry is still selected, so the same action should now succeed against the reset
            // storage.
            WaitForTask(
                viewModel.ExecuteProductActionAsync(),
                TimeSpan.FromSeconds(5),
                "add after cart storage reset");
            Require(
                viewModel.CartCount == 1 && bridge.InsertCount == 0,
                "The cart did not accept an item after corrupt storage was reset.");
            // Leaves the reset file empty before the disposal and resolver checks run.
            viewModel.ClearCart();
        }

        // Both helpers reuse the bridge, so any insertion they cause would also show in the
        // InsertCount returned below.
        AssertCartCheckoutDisposal(entry, outputDirectory, bridge);
        AssertRestoredCartResolver(entry, outputDirectory, bridge);
        return new
        {
            entry.AssetId,
            AddedToCart = true,
            ClearedViaPrimaryAction = true,
            DuplicateIgnored = true,
            PersistedAcrossReopen = true,
            ProductionCartPath = productionPath,
            RemovedAcrossReopen = true,
            ProductionPathBounded = true,
            QueueLeftBoardUntouched = true,
            UnsupportedStorageRejected = true,
            EmptyStorageReset = true,
            AcceptedAfterStorageReset = true,
            bridge.InsertCount,
            CartPath = cartPath
        };
    }

    /// <summary>
    /// Seeds a cart with an entry that the provider's catalogue page does not list. It then checks
    /// that checkout capability comes from the provider's exact-entry resolver. That resolver must
    /// be called once, with the result cached for the rest of the session.
    /// </summary>
    private static void AssertRestoredCartResolver(
        LocalAssetLibraryEntry reference,
        string outputDirectory,
        RecordingBoardBridge bridge)
    {
        // Its OfferLabel of "14 tokens" is what the restored cart item must show as the snapshot
        // "14 tokens when added".
        var restoredOnlyItem = new LocalAssetLibraryEntry
        {
            AssetId = "restored-off-page-cart-item",
            ProviderId = "smoke:restored-cart-resolver",
            Title = "Restored off-page cart fixture",
            OfferLabel = "14 tokens",
            Origin = LocalAssetLibraryOrigin.Store,
            Kind = LocalAssetLibraryContentKind.Image,
            Availability = LocalAssetLibraryAvailability.Purchasable,
            UseMode = LocalAssetLibraryUseMode.Acquire,
            PreviewFilePath = reference.PreviewFilePath
        };
        // This is the entry the provider shows on its page; it has no offer label and a different
        // AssetId, so it never matches the cart item.
        var visibleCatalogueItem = new LocalAssetLibraryEntry
        {
            AssetId = "visible-catalogue-item",
            ProviderId = "smoke:restored-cart-resolver",
            Title = "Visible catalogue fixture",
            Origin = LocalAssetLibraryOrigin.Store,
            Kind = LocalAssetLibraryContentKind.Image,
            Availability = LocalAssetLibraryAvailability.Purchasable,
            UseMode = LocalAssetLibraryUseMode.Acquire,
            PreviewFilePath = reference.PreviewFilePath
        };
        var cartPath = Path.Combine(
            outputDirectory,
            $"cart-restored-resolver-{Guid.NewGuid():N}.json");
        // Writing through the store before the view model exists means the item arrives only as
        // restored cart state, not from any page the view model has loaded.
        new LocalAssetCartStore(cartPath).Add(restoredOnlyItem);
        var provider = new RestoredCartResolverProvider(
            restoredOnlyItem,
            visibleCatalogueItem,
            Path.GetDirectoryName(reference.PreviewFilePath)!);
        using var viewModel = new LocalAssetLibraryViewModel(
            provider.ManagedLibraryRoot,
            bridge,
            assetStoreProvider: provider,
            cartStoragePath: cartPath);
        // The refresh loads the provider's catalogue page that the off-page check below compares
        // against.
        WaitForTask(
            viewModel.RefreshAsync(),
            TimeSpan.FromSeconds(30),
            "restored cart resolver catalogue");
        // Single throws unless exactly one item was restored.
        var cartItem = viewModel.CartItems.Single();
        // Matching uses ProviderId plus AssetId through LocalAssetCartStore.Matches; no visible
        // detail entry may match, so the item is really off-page.
        Require(
            !viewModel.DetailEntries.Any(candidate => LocalAssetCartStore.Matches(
                cartItem, candidate.ProviderId, candidate.AssetId))
            && cartItem.OfferSnapshotLabel == "14 tokens when added",
            "The restored cart fixture was visible in the current catalogue page or presented its saved offer as current.");
        // The first capability query must go through the resolver exactly once, taking
        // ResolveCount from 0 to 1.
        Require(
            viewModel.CanCheckoutCartItem(cartItem)
            && provider.ResolveCount == 1,
            "A restored off-page cart item was not checkout-capable through the provider's exact resolver.");
        // With the resolver disabled, a second query can only succeed from the cached entry, and
        // ResolveCount must still be 1.
        provider.ResolverEnabled = false;
        Require(
            viewModel.CanCheckoutCartItem(cartItem) && provider.ResolveCount == 1,
            "The restored cart entry was not retained in the per-session exact-entry cache.");
        viewModel.ClearCart();
    }

    /// <summary>
    /// Starts a checkout whose provider response is held open until the test sets Completion, and
    /// disposes the view model mid-flight. It then delivers a failure result and checks that the
    /// late completion neither touched the cart file nor inserted anything.
    /// </summary>
    private static void AssertCartCheckoutDisposal(
        LocalAssetLibraryEntry entry,
        string outputDirectory,
        RecordingBoardBridge bridge)
    {
        var cartPath = Path.Combine(
            outputDirectory,
            $"cart-disposal-{Guid.NewGuid():N}.json");
        new LocalAssetCartStore(cartPath).Add(entry);
        // The provider's copy of the entry is OwnedNotInstalled, which gives the cart item the
        // owned-download checkout the next Require expects.
        var provider = new DeferredCartCheckoutProvider(
            new LocalAssetLibraryEntry
            {
                AssetId = entry.AssetId,
                ProviderId = entry.ProviderId,
                Title = entry.Title,
                Origin = LocalAssetLibraryOrigin.Store,
                Kind = LocalAssetLibraryContentKind.Image,
                Availability = LocalAssetLibraryAvailability.OwnedNotInstalled,
                UseMode = LocalAssetLibraryUseMode.Acquire,
                PreviewFilePath = entry.PreviewFilePath
            },
            Path.GetDirectoryName(entry.PreviewFilePath)!);
        // The using declaration would also dispose at method end; the explicit Dispose below is
        // the one that lands while the checkout is pending.
        using var viewModel = new LocalAssetLibraryViewModel(
            provider.ManagedLibraryRoot,
            bridge,
            assetStoreProvider: provider,
            cartStoragePath: cartPath);
        WaitForTask(
            viewModel.RefreshAsync(),
            TimeSpan.FromSeconds(30),
            "disposal checkout catalogue");
        var cartItem = viewModel.CartItems.Single();
        Require(viewModel.CanCheckoutCartItem(cartItem),
                "The disposal fixture did not expose its owned download checkout.");
        // A snapshot of the file taken before checkout is the baseline for the final comparison.
        var originalCartJson = File.ReadAllText(cartPath);
        // The task is kept but not awaited so that disposal can happen while it is still in
        // progress.
        var disposedCheckout = viewModel.CheckoutCartItemAsync(cartItem);
        // Started together with an incomplete task confirms the checkout is parked on the
        // provider's response, not finished or never begun.
        Require(provider.Started && !disposedCheckout.IsCompleted,
                "The disposal fixture did not reach the awaited provider response.");
        viewModel.Dispose();
        // The failure result is delivered only after disposal, so any handling of it runs against
        // a disposed view model.
        provider.Completion.SetResult(new NetworkTestAssetAcquireResult(
            false, entry.AssetId, string.Empty, "Closed during checkout."));
        WaitForTask(
            disposedCheckout,
            TimeSpan.FromSeconds(5),
            "checkout completion after Vault disposal");
        // The cart file must be unchanged and the board untouched once the late result has been
        // processed.
        Require(
            File.ReadAllText(cartPath) == originalCartJson
            && bridge.InsertCount == 0,
            "A checkout finishing after Vault disposal changed its cart or inserted an asset.");
    }

    /// <summary>
    /// Raising ButtonBase.ClickEvent on the button runs its routed click handling as a real click
    /// would, without mouse input. The preview bounds are measured before and after so that any
    /// layout shift caused by adding is caught.
    /// </summary>
    private static void AssertProductAddToCartRoutes(
        FrameworkElement page,
        Button action,
        LocalAssetLibraryViewModel viewModel,
        RecordingBoardBridge bridge)
    {
        var preview = ProductChromeElement<FrameworkElement>(page, "AssetLibrary.ProductPreview");
        var initialBounds = ProductViewportBounds(preview, page);
        action.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, action));
        WaitForCondition(
            () => viewModel.CartCount == 1,
            TimeSpan.FromSeconds(5),
            "routed Add to Cart button");
        // A short dispatcher pump lets bindings and layout settle before the button label and
        // preview bounds are compared.
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        // The bounds compare with == against the measurement taken before the click.
        Require(
            bridge.InsertCount == 0
            && action.Content?.ToString() == "Added to Cart"
            && ProductViewportBounds(preview, page) == initialBounds,
            "The product button inserted on the board, lost its queued state, or resized the image while adding to cart.");
    }

    /// <summary>
    /// Returns false when the flag is absent so that the caller can continue normally. Otherwise it
    /// returns true, with exitCode 0 on a pass and 1 on any failure.
    /// </summary>
    private static bool TryRunProductPresentationFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Null arguments are treated as an empty list, so the flag is simply not found.
        var effectiveArgs = args ?? Array.Empty<string>();
        var argumentIndex = Array.FindIndex(
            effectiveArgs,
            arg => string.Equals(
                arg,
                "--asset-library-product-smoke",
                StringComparison.OrdinalIgnoreCase));
        if (argumentIndex < 0)
        {
            return false;
        }

        // Stays empty until the output path has been resolved, so a usage error is only written to
        // stderr and produces no failure JSON.
        var outputDirectory = string.Empty;
        try
        {
            // Two values must follow the flag, and neither may start with "--". For example, with
            // the flag at index 0 and three arguments, 0 + 2 >= 3 is false and parsing continues;
            // with only two arguments it throws the usage error.
            if (argumentIndex + 2 >= effectiveArgs.Length
                || effectiveArgs[argumentIndex + 1].StartsWith("--", StringComparison.Ordinal)
                || effectiveArgs[argumentIndex + 2].StartsWith("--", StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "Usage: --asset-library-product-smoke <fixture-root> <output-directory>");
            }

            var rootPath = Path.GetFullPath(effectiveArgs[argumentIndex + 1]);
            outputDirectory = Path.GetFullPath(effectiveArgs[argumentIndex + 2]);
            Directory.CreateDirectory(outputDirectory);
            RunProductPresentation(rootPath, outputDirectory);
            Console.WriteLine($"ASSET LIBRARY PRODUCT SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            if (!string.IsNullOrEmpty(outputDirectory))
            {
                WriteJson(
                    Path.Combine(outputDirectory, "asset-library-product-failure.json"),
                    new
                    {
                        Passed = false,
                        Error = exception.ToString()
                    });
            }

            Console.Error.WriteLine($"ASSET LIBRARY PRODUCT SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Everything the run changes in the application and environment is saved first and restored in
    /// finally, whether the checks pass or throw.
    /// </summary>
    private static void RunProductPresentation(string rootPath, string outputDirectory)
    {
        Require(Directory.Exists(rootPath), $"Asset fixture folder does not exist: {rootPath}");
        var application = Application.Current
            ?? throw new InvalidOperationException("Product smoke requires the WPF application.");
        var previousShutdownMode = application.ShutdownMode;
        var previousStoreUrl = Environment.GetEnvironmentVariable("INREF_STORE_URL");
        var previousServerUrl = Environment.GetEnvironmentVariable("INREF_SERVER_URL");
        LocalAssetLibraryWindow? window = null;
        LocalAssetLibraryViewModel? viewModel = null;
        Window? renderWindow = null;
        var checks = new Dictionary<string, object>();

        try
        {
            // Closing the test windows would otherwise be able to end the application, so shutdown
            // becomes explicit for the duration of the run.
            application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The store URL is pointed at a local loopback address and the server URL is cleared
            // for the run; both are restored in finally.
            Environment.SetEnvironmentVariable("INREF_STORE_URL", "http://127.0.0.1:9/");
            Environment.SetEnvironmentVariable("INREF_SERVER_URL", null);
            var inspectionFixture = Path.Combine(outputDirectory, "product-inspection-fixture.png");
            WriteVaultDetailFixture(inspectionFixture);
            var previewPath = Path.Combine(outputDirectory, "product-catalogue-square-preview.png");
            // Crops a 1000×1000 square at x = 300. With the 1600×1000 size the entry below
            // declares, that leaves 300 px on each side, a centred square. OnLoad reads the whole
            // image into memory when the frame is created.
            var croppedPreview = new CroppedBitmap(
                BitmapFrame.Create(
                    new Uri(inspectionFixture),
                    BitmapCreateOptions.None,
                    BitmapCacheOption.OnLoad),
                new Int32Rect(300, 0, 1000, 1000));
            var squarePreview = new PngBitmapEncoder();
            squarePreview.Frames.Add(BitmapFrame.Create(croppedPreview));
            using (var previewStream = File.Create(previewPath))
            {
                squarePreview.Save(previewStream);
            }

            // The catalogue provider's entries all use the square preview written above, so
            // gallery tiles and product pages render from local files.
            var catalogueStoreProvider = CreateProductPresentationFixture(
                previewPath,
                outputDirectory);
            // The window gets its own GUID-named cart file, so cart actions during the product
            // checks never meet the files used by the cart flow.
            window = new LocalAssetLibraryWindow(
                rootPath,
                new RecordingBoardBridge(),
                cartStoragePath: Path.Combine(
                    outputDirectory,
                    $"product-run-cart-{Guid.NewGuid():N}.json"),
                assetStoreProvider: catalogueStoreProvider)
            {
                ShowActivated = false,
                ShowInTaskbar = false
            };
            // The window's own DataContext and Content are used so the checks exercise the same
            // view model and page the window built.
            viewModel = window.DataContext as LocalAssetLibraryViewModel
                ?? throw new InvalidOperationException("Product smoke lost its real view model.");
            var page = window.Content as FrameworkElement
                ?? throw new InvalidOperationException("Product smoke lost its window content.");
            // The host is pinned to 660×1100 and top-left; the hidden window then sizes itself to
            // the host.
            var renderHost = CreateRenderHost(window, page, viewModel);
            renderHost.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            renderHost.VerticalAlignment = System.Windows.VerticalAlignment.Top;
            renderHost.Width = 660;
            renderHost.Height = 1100;
            // Placing the window far off-screen with no chrome lets WPF lay out and render the
            // real tree without it appearing on the desktop.
            renderWindow = new Window
            {
                Content = renderHost,
                SizeToContent = SizeToContent.WidthAndHeight,
                Left = -20000,
                Top = -20000,
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                ShowActivated = false,
                ShowInTaskbar = false
            };
            // The window is shown before the refresh so the visual tree exists when catalogue
            // results bind.
            renderWindow.Show();
            WaitForTask(
                viewModel.RefreshAsync(),
                TimeSpan.FromSeconds(30),
                "focused product catalogue");

            var productPage = ProductChromeElement<FrameworkElement>(
                renderHost,
                "AssetLibrary.ProductPage");
            var gallerySurface = ProductChromeElement<FrameworkElement>(
                renderHost,
                "AssetLibrary.GallerySurface");
            // Before any selection, only the gallery may be visible; later checks depend on this
            // starting state.
            Require(productPage.Visibility == Visibility.Collapsed
                    && gallerySurface.Visibility == Visibility.Visible,
                    "Product detail did not begin in its gallery state.");
            // This is a local-file entry for board insertion built from the inspection fixture;
            // its size is read from the file actually written.
            var entry = new LocalAssetLibraryEntry
            {
                AssetId = "local:product-inspection-fixture",
                ProviderId = "local-files",
                Title = "Product inspection fixture",
                Kind = LocalAssetLibraryContentKind.Image,
                Origin = LocalAssetLibraryOrigin.LocalFile,
                Availability = LocalAssetLibraryAvailability.Available,
                UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                FilePath = inspectionFixture,
                PreviewFilePath = inspectionFixture,
                ImagePixelWidth = 1600,
                ImagePixelHeight = 1000,
                OriginalFileName = Path.GetFileName(inspectionFixture),
                OriginalFileSizeBytes = new FileInfo(inspectionFixture).Length,
                Description = "A deterministic image for checking the detail layout and image inspection.",
                Tags = new[] { "grid", "colour", "inspection" },
                LicenceLabel = "Fixture licence",
                IsReadable = true
            };
            // The docked presentation is set before selection and the product page is shown
            // explicitly; the wait then blocks until the detail preview has loaded.
            window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
            viewModel.SelectedEntry = entry;
            InvokeProductViewportMethod(window, "ShowProductPage");
            WaitForCondition(
                () => viewModel.SelectedPreview is not null,
                TimeSpan.FromSeconds(15),
                "focused high-detail image");

            // Lays the host out again at the size used for the product checks so that elements
            // found next have real bounds.
            Layout(renderHost, NarrowHeight, 1100);
            var previewElement = ProductChromeElement<FrameworkElement>(
                productPage,
                "AssetLibrary.ProductPreview");
            var pageScroll = ProductChromeElement<ScrollViewer>(
                productPage,
                "AssetLibrary.ProductPageScroll");
            Require(productPage.Visibility == Visibility.Visible
                    && gallerySurface.Visibility == Visibility.Collapsed,
                    "Selecting an image did not open its product detail.");
            // Each helper's return value is stored under its own key, and the whole dictionary
            // becomes the Checks section of the success report.
            checks["Title"] = AssertProductTitleOverlay(
                productPage,
                previewElement,
                entry.Title);
            checks["Information"] = AssertImageProductInformation(productPage, viewModel);
            checks["Viewport"] = AssertProductViewportInteraction(
                window,
                renderHost,
                productPage,
                previewElement,
                pageScroll,
                outputDirectory);
            checks["Purchase"] = AssertPurchasableProductBindings(
                productPage,
                inspectionFixture,
                renderHost,
                outputDirectory);
            checks["TagsAndCart"] = AssertProductFeatureBadges(
                window,
                renderHost,
                productPage,
                previewElement,
                pageScroll,
                viewModel,
                outputDirectory);
            // The pack checks run on the same view model and can change its selection, which is
            // why the original entry is selected again afterwards.
            checks["PackAndRelated"] = RunFocusedPackDetails(viewModel, outputDirectory);
            // Pack navigation receives rootPath and the result of catalogueStoreProvider.Copy()
            // instead of reusing the window's view model.
            checks["PackProductNavigation"] = AssertProductPackNavigation(
                rootPath,
                outputDirectory,
                catalogueStoreProvider.Copy());
            // The original entry is re-selected and its page re-shown so the final capture and
            // Back test start from the same product state.
            viewModel.SelectedEntry = entry;
            InvokeProductViewportMethod(window, "ShowProductPage");
            WaitForCondition(
                () => viewModel.SelectedPreview is not null,
                TimeSpan.FromSeconds(10),
                "restored final product preview");
            Layout(renderHost, NarrowHeight, 1100);
            // The capture is taken at the same size the host was just laid out with.
            checks["Capture"] = Render(
                renderHost,
                Path.Combine(outputDirectory, "asset-library-product-focused.png"),
                NarrowHeight,
                1100,
                12000);
            var backButton = ProductChromeElement<Button>(
                productPage,
                "AssetLibrary.BackToGallery");
            // The Back check runs last, and the report is written only if it and every earlier
            // check passed.
            AssertProductBackRouting(window, productPage, previewElement, backButton);
            Require(productPage.Visibility == Visibility.Collapsed
                    && gallerySurface.Visibility == Visibility.Visible,
                    "The footer Back action did not return to the gallery.");
            checks["BackReturnsToGallery"] = true;
            WriteJson(
                Path.Combine(outputDirectory, "asset-library-product-report.json"),
                new { Passed = true, Checks = checks });
        }
        finally
        {
            // Windows are closed before the view model is disposed, and the shutdown mode and both
            // variables are then restored even when a check has thrown.
            renderWindow?.Close();
            window?.Close();
            viewModel?.Dispose();
            application.ShutdownMode = previousShutdownMode;
            Environment.SetEnvironmentVariable("INREF_STORE_URL", previousStoreUrl);
            Environment.SetEnvironmentVariable("INREF_SERVER_URL", previousServerUrl);
        }
    }

    /// <summary>
    /// Reads bundled catalogue metadata through an InRefWebAssetStoreProvider that uses an offline
    /// handler and a connection callback reporting no connection. It clones each entry with its
    /// preview fields redirected to the local square image, and wraps the clones in a
    /// ProductPresentationStoreProvider. The clones are new objects created by deserialization, so
    /// disposing the web provider at method end does not affect them.
    /// </summary>
    private static ProductPresentationStoreProvider CreateProductPresentationFixture(
        string previewPath,
        string outputDirectory)
    {
        // Reports a disconnected state with an empty account, so the provider treats the fixture
        // as offline.
        static (bool Connected, string Account, string Detail) NoConnection() => (
            false,
            string.Empty,
            "Isolated product fixture");

        using var provider = new InRefWebAssetStoreProvider(
            new Uri("http://127.0.0.1:9/"),
            Path.Combine(outputDirectory, "fixture-provider-cache"),
            new ProductFixtureOfflineHandler(),
            NoConnection,
            null,
            null,
            150,
            Path.Combine(outputDirectory, "fixture-managed-library"),
            null,
            () => false,
            () => false,
            () => false,
            () => false);
        // The call is made with a default cancellation token; the wait below bounds it at 15
        // seconds.
        var metadataTask = provider.BrowseLibraryEntriesAsync(default);
        WaitForTask(
            metadataTask,
            TimeSpan.FromSeconds(15),
            "bundled product metadata fixture");
        // Skipping read-only properties keeps computed getters out of the JSON, so only settable
        // state is round-tripped.
        var options = new JsonSerializerOptions { IgnoreReadOnlyProperties = true };
        var entries = metadataTask.GetAwaiter().GetResult().Entries
            .Select(entry =>
            {
                // Editing the JSON node changes these three fields on the clone without writing to
                // the provider's own entry objects.
                var node = JsonSerializer.SerializeToNode(entry, options)!.AsObject();
                node["PreviewFilePath"] = previewPath;
                node["FileSizeBytes"] = new FileInfo(previewPath).Length;
                node["RemotePreviewUrl"] = string.Empty;
                return JsonSerializer.Deserialize<LocalAssetLibraryEntry>(node, options)
                    ?? throw new InvalidOperationException("Could not clone bundled product metadata.");
            })
            .ToArray();
        // The basalt entry must keep its 6200-pixel width, showing that swapping the preview did
        // not replace the original image's recorded dimensions.
        Require(
            entries.Any(entry => entry.AssetId == "asset-basalt-fracture"
                                 && entry.ImagePixelWidth == 6200),
            "The isolated catalogue lost its authored original-image dimensions.");
        return new ProductPresentationStoreProvider(
            entries,
            Path.Combine(outputDirectory, "fixture-managed-library"));
    }
}
