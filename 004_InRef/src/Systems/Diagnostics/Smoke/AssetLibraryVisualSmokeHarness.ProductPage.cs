/*
 * Runs one long smoke check of the asset library's product page and of every drag route from
 * library entries onto a board, asserting each outcome and collecting timings into an anonymous
 * result object. The first half builds drag payloads from hand-made library entries and drops them
 * into fresh `MainViewModel` boards, each in its own using block. Those drops cover images,
 * missing sources, malformed or stale material identities, material balls and their shared cache,
 * package save and reopen, applying materials to models, and rollbacks. The second half clicks a
 * realized tile button and checks gallery-to-product navigation, preview detail, docked layout and
 * back routing in the rendered window. `BoardReadyMaterialAssetCache` is static state shared
 * across stages, so its prewarm and diagnostics snapshot must come before the material drops whose
 * cache-hit counts are measured against it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Controls;
using InRef.Models.Assets;
using InRef.Models.AssetLibrary;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.AssetLibrary;
using InRef.Services.Package;
using InRef.ViewModels;
using InRef.Windows;
using InRef.ViewModels.AssetLibrary;
using MediaBrushes = System.Windows.Media.Brushes;
using DrawingColor = System.Drawing.Color;
using DrawingGraphics = System.Drawing.Graphics;
using DrawingImage = System.Drawing.Image;
using DrawingLineAlignment = System.Drawing.Drawing2D.PenAlignment;
using DrawingPen = System.Drawing.Pen;
using DrawingSize = System.Drawing.Size;
using DrawingSystemFonts = System.Drawing.SystemFonts;
using DrawingTextRenderingHint = System.Drawing.Text.TextRenderingHint;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class AssetLibraryVisualSmokeHarness
{
    /// <summary>
    /// Expects `renderHost` to carry the library view model as its DataContext, and `tile` to be a
    /// realized tile whose entry is an available image file. The method writes fixture files, a
    /// package and a docked render into `outputDirectory`, and returns proof objects from every
    /// sub-assertion plus timing figures.
    /// </summary>
    private static object AssertProductPage(
        LocalAssetLibraryWindow window,
        FrameworkElement renderHost,
        LocalAssetLibraryTileViewModel tile,
        string outputDirectory)
    {
        // The view model is needed later to clear and read the selection, the active filter and
        // the loaded preview, so a host without it stops the run here.
        var viewModel = renderHost.DataContext as LocalAssetLibraryViewModel
            ?? throw new InvalidOperationException("The Vault render host lost its view model.");
        // These four measurement slots start at zero and are filled inside later using scopes, so
        // their values can outlive the disposed board view models and reach the returned summary.
        var dropMetadataEvaluationMilliseconds = 0.0d;
        var dropMetadataEvaluationMillisecondsPer10000 = 0.0d;
        var dropMetadataAllocatedBytes = 0L;
        var dropMetadataAllocationPer10000 = 0L;
        // This slot is assigned only after the moved material package has reopened and every
        // material check has passed.
        object? materialMigrationProof = null;
        // This snapshot of the visual tree is taken once, before any tile is selected. Elements
        // that templates realize later are looked up again under the product page instead of in
        // this array.
        var elements = Descendants(renderHost).OfType<FrameworkElement>().ToArray();
        // SingleOrDefault throws if two elements share the automation id, and the `??` turns a
        // missing page into an explicit failure, so exactly one product page must exist.
        var productPage = elements.SingleOrDefault(element =>
                          string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ProductPage", StringComparison.Ordinal))
                          ?? throw new InvalidOperationException("The Vault product page was missing.");
        var galleryPage = elements.SingleOrDefault(element =>
                          string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.GallerySurface", StringComparison.Ordinal))
                          ?? throw new InvalidOperationException("The Vault gallery page was missing.");
        // Before any selection the product page must be collapsed, not merely hidden, so it takes
        // no layout space while the gallery is shown.
        Require(productPage.Visibility == Visibility.Collapsed && galleryPage.Visibility == Visibility.Visible,
            "The Vault product page reserved space before the user selected a tile.");

        // The first check is the image tile from the window: the window's factory must produce a
        // drag payload for an available board image.
        Require(LocalAssetLibraryWindow.TryCreateBoardAssetDragData(tile.Entry, out DataObject imageDragData, RefuseDragAcquisition) &&
                imageDragData is not null,
            "An available board asset tile did not produce a Vault board-drag payload.");
        // TryResolve maps the data object back to the insert request held in the in-process
        // payload registry; the request is then compared with the FileDrop list below.
        Require(VaultDragPayloadRegistry.TryResolve(imageDragData, out LocalAssetLibraryInsertRequest? imageDragRequest),
            "The trusted Vault asset token did not resolve inside this process.");
        // The data object also carries a standard FileDrop list. It must hold exactly one path
        // that equals the full path of the tile file, compared case-insensitively like the
        // request's SourcePath.
        var fileDropData = imageDragData.GetData(DataFormats.FileDrop) as string[];
        Require(imageDragRequest is not null &&
                imageDragRequest.Operation == LocalAssetLibraryInsertOperation.AddMediaFile &&
                imageDragRequest.ContentKind == LocalAssetLibraryContentKind.Image &&
                string.Equals(imageDragRequest.SourcePath, Path.GetFullPath(tile.Entry.FilePath), StringComparison.OrdinalIgnoreCase) &&
                fileDropData is { Length: 1 } &&
                string.Equals(fileDropData[0], Path.GetFullPath(tile.Entry.FilePath), StringComparison.OrdinalIgnoreCase),
            "The asset drag did not expose matching trusted and FileDrop payloads.");

        // Each drop scenario gets a fresh board whose startup recovery is suppressed, so item
        // counts start from a known value and nothing carries over between scenarios.
        using (var boardDropViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            var initialBoardCount = boardDropViewModel.Board.Items.Count;
            // The inserted image must be centred on this point. For example, an item 200 wide must
            // get Left 320, so that 320 + 200 × 0.5 = 420 lands within 0.01 of X.
            var boardDropPoint = new Point(420.0d, 310.0d);
            Require(VaultBoardDropRouter.CanCreateBoardForAsset(imageDragData) &&
                    VaultBoardDropRouter.CanDrop(imageDragData, boardDropViewModel, boardDropPoint),
                "The trusted Vault image payload did not advertise its board-creation and drop contracts.");
            // The route is asynchronous, and WaitForTask bounds the wait at 15 seconds. Result is
            // read only after the wait, so `.Result` does not block.
            var boardDropTask = VaultBoardDropRouter.TryInsertAsync(imageDragData, boardDropViewModel, boardDropPoint);
            WaitForTask(boardDropTask, TimeSpan.FromSeconds(15), "Vault image board-drop route");
            var boardDropItem = boardDropViewModel.Board.SelectedItem;
            // A count of exactly initial + 1, together with the selected item being an image at
            // the source path, shows that one item was added and selected instead of a note or
            // duplicate.
            var boardDropCreated = boardDropTask.Result &&
                                   boardDropViewModel.Board.Items.Count == initialBoardCount + 1 &&
                                   boardDropItem is not null &&
                                   boardDropItem.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                                   string.Equals(boardDropItem.Path, imageDragRequest?.SourcePath, StringComparison.OrdinalIgnoreCase) &&
                                   Math.Abs(boardDropItem.WorldBounds.Left + boardDropItem.WorldBounds.Width * 0.5d - boardDropPoint.X) < 0.01d &&
                                   Math.Abs(boardDropItem.WorldBounds.Top + boardDropItem.WorldBounds.Height * 0.5d - boardDropPoint.Y) < 0.01d;
            Require(boardDropCreated,
                "The trusted Vault payload did not add and select one image at the requested board-world point.");
        }

        // This path is never written. The `!File.Exists` check below confirms that hover
        // evaluation did not create or touch it, while still reporting that a drop would be
        // accepted.
        var missingPath = Path.Combine(outputDirectory, "missing-vault-hover-image.png");
        // This builds a registry payload directly from a request, bypassing the window's entry
        // factory, so a source that is missing on disk can still be carried through hover and
        // drop.
        var liveMissingImageDrag = VaultDragPayloadRegistry.Create(new LocalAssetLibraryInsertRequest
        {
            Operation = LocalAssetLibraryInsertOperation.AddMediaFile,
            ContentKind = LocalAssetLibraryContentKind.Image,
            SourcePath = missingPath,
            DisplayName = "Missing hover fixture",
        }, missingPath);
        using (var hoverViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            // Hover evaluation must report vault intent, drop allowed and board creation possible
            // for a missing file, because the availability check is deferred to the actual drop.
            var hoverEvaluation = VaultBoardDropRouter.EvaluateDrop(liveMissingImageDrag, hoverViewModel, new Point(300.0d, 220.0d));
            Require(!File.Exists(missingPath) && hoverEvaluation.HasVaultIntent && hoverEvaluation.CanDrop && hoverEvaluation.CanCreateBoard,
                "Trusted Vault hover synchronously touched or rejected a source that should be validated only on Drop.");

            // The loop times 10,000 hover evaluations. GetAllocatedBytesForCurrentThread counts
            // only this thread's allocations, so the delta covers this loop and any other work on
            // the same thread while it runs.
            const int HoverIterations = 10_000;
            var hoverAllocationBefore = GC.GetAllocatedBytesForCurrentThread();
            var hoverTimer = Stopwatch.StartNew();
            for (var index = 0; index < HoverIterations; index++)
            {
                VaultBoardDropRouter.EvaluateDrop(liveMissingImageDrag, hoverViewModel, new Point(300.0d, 220.0d));
            }
            hoverTimer.Stop();
            // The total elapsed milliseconds are stored here. The summary later divides by 10,000
            // and multiplies by 1,000 to get microseconds per evaluation.
            dropMetadataEvaluationMilliseconds = hoverTimer.Elapsed.TotalMilliseconds;
            dropMetadataAllocatedBytes = GC.GetAllocatedBytesForCurrentThread() - hoverAllocationBefore;

            // The real drop of the missing file must report the drop as handled (Result true). It
            // must also leave the board empty and set the "no longer available" status, rejecting
            // the drop without changing the board.
            var rejectedDropTask = VaultBoardDropRouter.TryInsertAsync(liveMissingImageDrag, hoverViewModel, new Point(300.0d, 220.0d));
            WaitForTask(rejectedDropTask, TimeSpan.FromSeconds(15), "missing Vault image drop preflight");
            Require(rejectedDropTask.Result &&
                    hoverViewModel.Board.Items.Count == 0 &&
                    hoverViewModel.StatusText.StartsWith("This Vault item is no longer available", StringComparison.Ordinal),
                "Drop-time validation did not reject the missing trusted Vault source without mutation.");
        }

        // This is a bundled catalog fixture. TryLoad returns null for an unknown revision of the
        // id, as the stale-identity check below relies on, so revision 4 must be one the catalog
        // knows.
        const string WoodMaterialFixtureId = "asset-fantasy-oak-planks";
        const int WoodMaterialFixtureRevision = 4;
        var woodMaterial = BundledMaterialCatalog.TryLoad(WoodMaterialFixtureId, WoodMaterialFixtureRevision)
            ?? throw new InvalidOperationException("The bundled material drag fixture was unavailable.");
        // The material preview path is resolved separately from the material. It must exist on
        // disk because its bytes are hashed and decoded by the cache below.
        var woodPreviewPath = BundledMaterialCatalog.TryGetBoardAssetPreviewPath(WoodMaterialFixtureId);
        Require(!string.IsNullOrWhiteSpace(woodPreviewPath) && File.Exists(woodPreviewPath),
            "The bundled material drag fixture did not resolve its polished board thumbnail.");
        // The library entry is assembled by hand from the loaded material so the window factory
        // can be exercised exactly as for a store material the user has installed.
        var materialEntry = new LocalAssetLibraryEntry
        {
            AssetId = WoodMaterialFixtureId,
            AssetRevision = WoodMaterialFixtureRevision,
            ProviderId = "inref-web-store",
            Kind = LocalAssetLibraryContentKind.Material,
            Origin = LocalAssetLibraryOrigin.Store,
            Availability = LocalAssetLibraryAvailability.Installed,
            UseMode = LocalAssetLibraryUseMode.ApplyMaterial,
            Material = woodMaterial,
            PreviewFilePath = woodPreviewPath,
            Title = woodMaterial.Title,
        };
        // A material drag must resolve to an ApplyMaterial request that keeps the revision,
        // provider id, preview path and full manifest path, so the board can record where the
        // material came from.
        Require(LocalAssetLibraryWindow.TryCreateBoardAssetDragData(materialEntry, out DataObject materialDragData, RefuseDragAcquisition) &&
                materialDragData is not null &&
                VaultDragPayloadRegistry.TryResolve(materialDragData, out LocalAssetLibraryInsertRequest? materialDragRequest) &&
                materialDragRequest is
                {
                    Operation: LocalAssetLibraryInsertOperation.ApplyMaterial,
                    ContentKind: LocalAssetLibraryContentKind.Material,
                    Material: not null
                } &&
                materialDragRequest.AssetRevision == WoodMaterialFixtureRevision &&
                string.Equals(materialDragRequest.ProviderId, "inref-web-store", StringComparison.Ordinal) &&
                string.Equals(materialDragRequest.PreviewPath, woodPreviewPath, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(materialDragRequest.SourcePath, Path.GetFullPath(woodMaterial.SourceManifestPath), StringComparison.OrdinalIgnoreCase),
            "An available Vault material did not produce a trusted material drag payload.");
        // CanCreateBoardForAsset must be true so that a drop over empty space can create a
        // material ball instead of being refused.
        Require(VaultBoardDropRouter.CanCreateBoardForAsset(materialDragData),
            "A material drag did not advertise that it can create a board-backed material ball.");

        // The preview is queued for prewarm and then awaited, so the diagnostics snapshot taken
        // next becomes the baseline for the build, load and hit counts compared after the repeated
        // drops.
        BoardReadyMaterialAssetCache.QueuePrewarm(woodPreviewPath!);
        var boardReadyTask = BoardReadyMaterialAssetCache.GetAsync(woodPreviewPath!);
        WaitForTask(boardReadyTask, TimeSpan.FromSeconds(15), "material asset thumbnail prewarm");
        var boardReady = boardReadyTask.Result;
        var cacheDiagnostics = BoardReadyMaterialAssetCache.GetDiagnostics();
        // Convert.ToHexString yields uppercase hex, so every later hash comparison ignores case.
        // This hash is recomputed after the preview refresh and after the reopen to prove the
        // catalog file never changes.
        var sourceHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(woodPreviewPath!)));
        // The cached preview must be a frozen 1024 × 1024 bitmap whose pixel size matches its
        // reported size and whose hash matches the file. The total cached bytes must exceed this
        // one preview and stay within 67,108,864 bytes (64 MiB).
        Require(boardReady.PreviewPixelWidth == 1024 &&
                boardReady.PreviewPixelHeight == 1024 &&
                boardReady.PreviewBitmap.IsFrozen &&
                boardReady.PreviewBitmap.PixelWidth == boardReady.PreviewPixelWidth &&
                boardReady.PreviewBitmap.PixelHeight == boardReady.PreviewPixelHeight &&
                string.Equals(boardReady.PreviewContentHash, sourceHash, StringComparison.OrdinalIgnoreCase) &&
                cacheDiagnostics.CachedPreviewBytes > boardReady.PreviewBytes.Length &&
                cacheDiagnostics.CachedPreviewBytes <= 67_108_864L,
            "The board-ready material cache did not retain a bounded, frozen 1024 square thumbnail.");

        // This is the canonical external identity form, with the asset id in the path and the
        // revision as the only query parameter; the parser checks below are built around it.
        var materialUri = $"inref://vault/v1/material/{WoodMaterialFixtureId}?revision={WoodMaterialFixtureRevision}";
        // The parser must accept the canonical form and reject an extra query parameter, a
        // dot-segment path and a non-vault scheme. It must still accept a URI-list text with a
        // leading `#` comment line, CRLF line ends and a trailing NUL.
        Require(VaultBoardDropRouter.TryParseExternalMaterialUri(materialUri, out string parsedAssetId, out int parsedRevision) &&
                string.Equals(parsedAssetId, WoodMaterialFixtureId, StringComparison.Ordinal) &&
                parsedRevision == WoodMaterialFixtureRevision &&
                !VaultBoardDropRouter.TryParseExternalMaterialUri(
                    $"{materialUri}&path=C:%5CMaps", out _, out _) &&
                !VaultBoardDropRouter.TryParseExternalMaterialUri(
                    "inref://vault/v1/material/../secret?revision=1", out _, out _) &&
                VaultBoardDropRouter.TryParseExternalMaterialUri(
                    $"# Chromium URI list\r\n{materialUri}\0\r\n", out string? listedAssetId, out int listedRevision) &&
                string.Equals(listedAssetId, WoodMaterialFixtureId, StringComparison.Ordinal) &&
                listedRevision == WoodMaterialFixtureRevision &&
                !VaultBoardDropRouter.TryParseExternalMaterialUri(
                    $"https://example.test/material/{WoodMaterialFixtureId}", out _, out _),
            "The bounded external material identity parser did not fail closed.");

        // Revision 4 − 1 = 3 is written under the custom material format. It must count as vault
        // intent but be unsupported, and the catalog must neither know nor load revision 3, so a
        // stale id cannot pick up the current maps.
        var staleMaterialData = new DataObject();
        staleMaterialData.SetData("application/x-inref-vault-material",
            $"inref://vault/v1/material/{WoodMaterialFixtureId}?revision={WoodMaterialFixtureRevision - 1}");
        Require(VaultBoardDropRouter.HasVaultIntent(staleMaterialData) &&
                !VaultBoardDropRouter.HasSupportedAsset(staleMaterialData) &&
                !VaultBoardDropRouter.CanCreateBoardForAsset(staleMaterialData) &&
                !BundledMaterialCatalog.IsKnownAssetRevision(
                    WoodMaterialFixtureId, WoodMaterialFixtureRevision - 1) &&
                BundledMaterialCatalog.TryLoad(
                    WoodMaterialFixtureId, WoodMaterialFixtureRevision - 1) is null,
            "A stale material identity resolved to the current bundled maps with incorrect provenance.");

        // This payload carries the same URI in both the custom format and UnicodeText. It is
        // reused by the evaluation loop and the first material drop.
        var webCreateData = new DataObject();
        webCreateData.SetData("application/x-inref-vault-material", materialUri);
        webCreateData.SetData(DataFormats.UnicodeText, materialUri);
        Require(VaultBoardDropRouter.HasSupportedAsset(webCreateData) &&
                VaultBoardDropRouter.CanCreateBoardForAsset(webCreateData),
            "The Web Store material identity did not resolve through the bundled allowlist.");

        // These 10,000 evaluations pass an empty array as the existing-images argument. Their time
        // and allocation are reported separately from the hover loop as the per-10,000 figures.
        const int EvaluationIterations = 10_000;
        using (var dragEvaluationViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            var noExistingImages = Array.Empty<ImageItemViewModel>();
            var evaluateAllocationBefore = GC.GetAllocatedBytesForCurrentThread();
            var evaluateTimer = Stopwatch.StartNew();
            for (var index = 0; index < EvaluationIterations; index++)
            {
                VaultBoardDropRouter.EvaluateDrop(
                    webCreateData,
                    dragEvaluationViewModel,
                    new Point(360.0d, 260.0d),
                    noExistingImages);
            }
            evaluateTimer.Stop();
            dropMetadataEvaluationMillisecondsPer10000 = evaluateTimer.Elapsed.TotalMilliseconds;
            dropMetadataAllocationPer10000 = GC.GetAllocatedBytesForCurrentThread() - evaluateAllocationBefore;
        }

        // A non-numeric revision followed by a NUL must still register as vault intent but never
        // as a supported asset, so the payload is kept away from generic text handling.
        var malformedWebData = new DataObject();
        malformedWebData.SetData("application/x-inref-vault-material",
            $"inref://vault/v1/material/{WoodMaterialFixtureId}?revision=invalid\0");
        Require(VaultBoardDropRouter.HasVaultIntent(malformedWebData) &&
                !VaultBoardDropRouter.HasSupportedAsset(malformedWebData),
            "A malformed InRef material payload was not isolated from generic text-drop handling.");
        using (var malformedDropViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            // Dropping the malformed payload must report the drop as handled, add nothing, and set
            // the invalid-payload status. Generic text handling would have created a note instead.
            var malformedDropTask = VaultBoardDropRouter.TryInsertAsync(
                malformedWebData,
                malformedDropViewModel,
                new Point(360.0d, 260.0d));
            WaitForTask(malformedDropTask, TimeSpan.FromSeconds(15), "malformed Web material drop route");
            Require(malformedDropTask.Result &&
                    malformedDropViewModel.Board.Items.Count == 0 &&
                    malformedDropViewModel.StatusText.StartsWith("This Vault material drag payload is invalid", StringComparison.Ordinal),
                "A malformed InRef material payload fell through into a board note or other generic paste path.");
        }

        // Each of the three text formats is tried alone on a fresh data object, proving that any
        // one of them is enough to carry the material identity.
        foreach (var fallbackFormat in new[] { DataFormats.UnicodeText, DataFormats.Text, "text/uri-list" })
        {
            var fallbackData = new DataObject();
            fallbackData.SetData(fallbackFormat, materialUri);
            Require(VaultBoardDropRouter.HasSupportedAsset(fallbackData) &&
                    VaultBoardDropRouter.CanCreateBoardForAsset(fallbackData),
                $"The browser material identity fallback '{fallbackFormat}' was not accepted.");
        }
        // The URI list is given as a MemoryStream of UTF-8 bytes ending in CRLF. The using block
        // disposes the stream only after the checks have read it.
        using (var fileDropStream = new MemoryStream(Encoding.UTF8.GetBytes(materialUri + "\r\n")))
        {
            var streamData = new DataObject();
            streamData.SetData("text/uri-list", fileDropStream);
            Require(VaultBoardDropRouter.HasSupportedAsset(streamData) &&
                    VaultBoardDropRouter.CanCreateBoardForAsset(streamData),
                "The native MemoryStream form of the browser URI-list material identity was not accepted.");
        }

        // This scope covers the material ball drops, their cache sharing, the preview refresh,
        // both package saves and the apply-to-model checks. It all runs on one board so counts
        // accumulate.
        using (var materialDropViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            var dropPoint = new Point(420.0d, 310.0d);
            var initialBoardCount = materialDropViewModel.Board.Items.Count;
            // CanDrop over empty board space must be true before the drop, so that a copy drop is
            // offered while the drag hovers.
            Require(VaultBoardDropRouter.CanDrop(webCreateData, materialDropViewModel, dropPoint),
                "The material drag did not advertise a copy drop over empty board space.");
            // The timer wraps both the route and the wait, so it measures the full first drop as a
            // caller experiences it.
            var firstMaterialDropTimer = Stopwatch.StartNew();
            var materialDropTask = VaultBoardDropRouter.TryInsertAsync(webCreateData, materialDropViewModel, dropPoint);
            WaitForTask(materialDropTask, TimeSpan.FromSeconds(30), "Web material-ball board-drop route");
            firstMaterialDropTimer.Stop();
            var materialSphere = materialDropViewModel.Board.SelectedItem ?? throw new InvalidOperationException("The first material drop selected no board asset.");
            // The first drop must add a 360 × 360 material ball, centred on the drop point, that
            // keeps its provenance and has its inspector closed. Its packed preview bytes must
            // equal the cached ones, and its bitmap override must be the same cached frozen bitmap
            // object, so nothing is decoded again.
            Require(materialDropTask.Result &&
                    materialDropViewModel.Board.Items.Count == initialBoardCount + 1 &&
                    materialSphere.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                    materialSphere.IsMaterialAsset &&
                    materialSphere.KindLabel == "Material" &&
                    materialSphere.ModelMaterial.HasAnyMap &&
                    materialSphere.Name == woodMaterial.Title &&
                    materialSphere.PixelWidth == 360 &&
                    materialSphere.PixelHeight == 360 &&
                    !materialSphere.IsModelInspectorOpen &&
                    materialSphere.ModelStatusLabel == "Material asset" &&
                    string.Equals(materialSphere.ModelPreviewPath, woodPreviewPath, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(materialSphere.ModelMaterial.SourceAssetId, WoodMaterialFixtureId, StringComparison.Ordinal) &&
                    materialSphere.ModelMaterial.SourceAssetRevision == WoodMaterialFixtureRevision &&
                    string.Equals(materialSphere.ModelMaterial.SourceProviderId, "inref-web-store", StringComparison.Ordinal) &&
                    materialSphere.GetPackedOriginalBytes() is { Length: > 0 } &&
                    materialSphere.GetPackedPreviewBytes() is { Length: > 0 } previewBytes &&
                    previewBytes.SequenceEqual(boardReady.PreviewBytes) &&
                    ReferenceEquals(materialSphere.ModelPreviewBitmapOverride, boardReady.PreviewBitmap) &&
                    Math.Abs(materialSphere.WorldBounds.Left + materialSphere.WorldBounds.Width * 0.5d - dropPoint.X) < 0.01d &&
                    Math.Abs(materialSphere.WorldBounds.Top + materialSphere.WorldBounds.Height * 0.5d - dropPoint.Y) < 0.01d,
                "Dropping the Web material identity onto empty board space did not add a first-frame thumbnail-backed material asset.");
            // The second drop carries only the custom format and goes to a different point, x 700,
            // so the two items stay separate on the board.
            var repeatedMaterialDropPoint = new Point(700.0d, 310.0d);
            var repeatedMaterialDrag = new DataObject();
            repeatedMaterialDrag.SetData("application/x-inref-vault-material", materialUri);
            var secondMaterialDropTimer = Stopwatch.StartNew();
            var repeatedMaterialDropTask = VaultBoardDropRouter.TryInsertAsync(
                repeatedMaterialDrag,
                materialDropViewModel,
                repeatedMaterialDropPoint);
            WaitForTask(repeatedMaterialDropTask, TimeSpan.FromSeconds(30), "repeated material-asset board-drop route");
            secondMaterialDropTimer.Stop();
            // The `??` gives a clear failure if nothing was selected. The `is not null` test in
            // the next check is then always true.
            var repeatedMaterialsSphere = materialDropViewModel.Board.SelectedItem ?? throw new InvalidOperationException("The repeated material drop selected no board asset.");
            var rapidMaterialCacheDiagnostics = BoardReadyMaterialAssetCache.GetDiagnostics();
            // The count must reach initial + 2. The second item must be a distinct object with its
            // own material object, yet share packed ids and the same byte array instances. Sphere
            // builds and preview loads must not change from the snapshot at the prewarm, while
            // cache hits rise by at least 2.
            Require(repeatedMaterialDropTask.Result &&
                    materialDropViewModel.Board.Items.Count == initialBoardCount + 2 &&
                    repeatedMaterialsSphere is not null &&
                    repeatedMaterialsSphere.IsMaterialAsset &&
                    !ReferenceEquals(repeatedMaterialsSphere, materialSphere) &&
                    !ReferenceEquals(repeatedMaterialsSphere.ModelMaterial, materialSphere.ModelMaterial) &&
                    string.Equals(repeatedMaterialsSphere.PackedAssetId, materialSphere.PackedAssetId, StringComparison.Ordinal) &&
                    string.Equals(repeatedMaterialsSphere.PackedPreviewAssetId, materialSphere.PackedPreviewAssetId, StringComparison.Ordinal) &&
                    ReferenceEquals(repeatedMaterialsSphere.GetPackedOriginalBytes(), materialSphere.GetPackedOriginalBytes()) &&
                    ReferenceEquals(repeatedMaterialsSphere.GetPackedPreviewBytes(), materialSphere.GetPackedPreviewBytes()) &&
                    rapidMaterialCacheDiagnostics.SphereBuilds == cacheDiagnostics.SphereBuilds &&
                    rapidMaterialCacheDiagnostics.PreviewLoads == cacheDiagnostics.PreviewLoads &&
                    rapidMaterialCacheDiagnostics.CacheHits >= cacheDiagnostics.CacheHits + 2,
                "Repeated material drops did not remain clone-only cache hits with shared immutable payloads.");

            // Changing the first ball's parallax depth must leave the second unchanged. For
            // example, 0.05 becomes 0.06 on the first while the second still reads 0.05, proving
            // that the material settings are per item.
            var originalDepth = repeatedMaterialsSphere.ModelMaterial.ParallaxDepth;
            materialSphere.ModelMaterial.ParallaxDepth = Math.Clamp(originalDepth + 0.01d, 0.0d, 0.25d);
            Require(Math.Abs(repeatedMaterialsSphere.ModelMaterial.ParallaxDepth - originalDepth) < 0.000001d,
                "Two material assets shared mutable material settings.");
            // Refreshing one ball's preview must leave the catalog file's hash unchanged. It must
            // also move that ball to its own materialized preview file with a new packed preview
            // id, while the other ball keeps the original id.
            var originalPreviewIdentity = materialSphere.PackedPreviewAssetId;
            var previewRefreshTask = materialDropViewModel.RefreshModelPreviewAsync(materialSphere);
            WaitForTask(previewRefreshTask, TimeSpan.FromSeconds(60), "board-owned material asset preview refresh");
            var postRefreshSourceHash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(woodPreviewPath!)));
            Require(previewRefreshTask.Result &&
                    string.Equals(postRefreshSourceHash, sourceHash, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(materialSphere.ModelPreviewPath, woodPreviewPath, StringComparison.OrdinalIgnoreCase) &&
                    File.Exists(materialSphere.ModelPreviewPath) &&
                    string.Equals(materialSphere.PackedPreviewMaterializedPath, materialSphere.ModelPreviewPath, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(materialSphere.PackedPreviewAssetId, originalPreviewIdentity, StringComparison.Ordinal) &&
                    string.Equals(repeatedMaterialsSphere.PackedPreviewAssetId, originalPreviewIdentity, StringComparison.Ordinal),
                "Refreshing one material asset changed the shared catalog thumbnail or retained a colliding packed preview identity.");

            // The diagnostics are compared across the save. Texture reads, texture bytes and heavy
            // UI-thread operations must not change, while retained texture hits grow by at least
            // map count × 2. For example, 4 validated maps require at least 8 new hits.
            var materialPackagePath = Path.Combine(outputDirectory, "material-assets-portable.inref");
            var diagnosticsBeforeSave = materialDropViewModel.GetModelImportDiagnostics();
            var materialSaveTimer = Stopwatch.StartNew();
            Require(materialDropViewModel.SaveToPath(materialPackagePath, clearDirty: true),
                "The repeated material assets could not be saved as a portable board package.");
            materialSaveTimer.Stop();
            var diagnosticsAfterFirstSave = materialDropViewModel.GetModelImportDiagnostics();
            Require(diagnosticsAfterFirstSave.TexturePayloadReads == diagnosticsBeforeSave.TexturePayloadReads &&
                    diagnosticsAfterFirstSave.TexturePayloadBytes == diagnosticsBeforeSave.TexturePayloadBytes &&
                    diagnosticsAfterFirstSave.HeavyUiThreadOperations == diagnosticsBeforeSave.HeavyUiThreadOperations &&
                    diagnosticsAfterFirstSave.RetainedTextureHits - diagnosticsBeforeSave.RetainedTextureHits >= woodMaterial.ValidatedMapAssets.Count * 2,
                "Saving two material assets repeated map reads, hashes, or WIC validation on the dispatcher.");
            // The second save to the same path runs after the first save, and the next check holds
            // it to the same rules: no new reads and at least map count × 2 new retained hits.
            Require(materialDropViewModel.SaveToPath(materialPackagePath, clearDirty: true),
                "The package-backed material assets could not be saved a second time.");
            var diagnosticsAfterPackageSave = materialDropViewModel.GetModelImportDiagnostics();
            Require(diagnosticsAfterPackageSave.TexturePayloadReads == diagnosticsAfterFirstSave.TexturePayloadReads &&
                    diagnosticsAfterPackageSave.TexturePayloadBytes == diagnosticsAfterFirstSave.TexturePayloadBytes &&
                    diagnosticsAfterPackageSave.HeavyUiThreadOperations == diagnosticsAfterFirstSave.HeavyUiThreadOperations &&
                    diagnosticsAfterPackageSave.RetainedTextureHits - diagnosticsAfterFirstSave.RetainedTextureHits >= woodMaterial.ValidatedMapAssets.Count * 2,
                "A repeated package-backed save reread material maps instead of retaining package records.");

            // The package is moved to a new folder, so validation and reopen cannot depend on
            // files next to the original location. Overwrite lets a rerun replace an earlier copy.
            var packageHome = Path.Combine(outputDirectory, "moved-material-package");
            Directory.CreateDirectory(packageHome);
            var materialAssetPackagePath = Path.Combine(packageHome, "material-assets-portable.inref");
            File.Move(materialPackagePath, materialAssetPackagePath, overwrite: true);
            // Validation with verifyBlobHashes set checks every stored blob's hash as well as the
            // structure, and the summary text is put into the failure message.
            var materialValidation = InRefPackageValidator.Validate(materialAssetPackagePath, verifyBlobHashes: true);
            Require(!materialValidation.HasErrors, $"The portable material-asset package failed full blob validation: {materialValidation.BuildSummaryText()}");
            var savedMaterialBoard = InRefProjectFormat.Load(materialAssetPackagePath);
            // The `is { SourceAssetId: WoodMaterialFixtureId }` pattern compares against the
            // constant, so only the two dropped balls are selected and the target sphere added
            // later is not.
            var savedMaterialItems = savedMaterialBoard.Items.Where(item => item.ModelMaterial is { SourceAssetId: WoodMaterialFixtureId }).ToArray();
            // This collects all eight map ids of every saved ball, drops blank ones and removes
            // duplicates ignoring case. The count is the number of distinct map blobs, reported in
            // the proof.
            var distinctMaterialAssetIds = savedMaterialItems
                .SelectMany(item => new[] { item.ModelMaterial.BaseColorAssetId, item.ModelMaterial.NormalAssetId, item.ModelMaterial.HeightAssetId, item.ModelMaterial.RoughnessAssetId, item.ModelMaterial.MetallicAssetId, item.ModelMaterial.EmissiveAssetId, item.ModelMaterial.OpacityAssetId, item.ModelMaterial.AmbientOcclusionAssetId })
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            var distinctPreviewAssetIds = savedMaterialItems
                .Select(item => item.PackedMedia?.PreviewAssetId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The saved board must hold two balls with no file paths and packed maps only, exactly
            // one packed Model asset (the shared sphere) and two packed Previews (one from the
            // refresh), and every map id stored exactly once.
            Require(savedMaterialItems.Length == 2 &&
                    savedMaterialItems.All(item => item.PackedMedia is not null && string.IsNullOrWhiteSpace(item.Path) && string.IsNullOrWhiteSpace(item.ModelPreviewPath) && item.ModelMaterial.IsMaterialAssetSpecimen && item.ModelMaterial.SourceAssetRevision == WoodMaterialFixtureRevision && string.Equals(item.ModelMaterial.SourceProviderId, "inref-web-store", StringComparison.Ordinal) && item.ModelMaterial.HasAnyPackedMap && !item.ModelMaterial.HasAnyMap) &&
                    savedMaterialBoard.PackedAssets.Count(asset => asset.Kind == PackedAssetKind.Model) == 1 &&
                    savedMaterialBoard.PackedAssets.Count(asset => asset.Kind == PackedAssetKind.Preview) == 2 &&
                    distinctPreviewAssetIds.Length == 2 &&
                    distinctMaterialAssetIds.Length > 0 &&
                    distinctMaterialAssetIds.All(id => savedMaterialBoard.PackedAssets.Count(asset => string.Equals(asset.PackedAssetId, id, StringComparison.OrdinalIgnoreCase)) == 1),
                "The saved material assets did not retain one deduplicated sphere, two non-colliding thumbnails, provenance, and map records.");
            // This view model is disposed in the finally block instead of a using block, because
            // the try also holds the model-drop checks that continue on the earlier board.
            var reopenedMaterialAssets = new MainViewModel(suppressStartupRecovery: true);
            try
            {
                reopenedMaterialAssets.OpenBoardFromPath(materialAssetPackagePath);
                // OpenBoardFromPath may finish loading after it returns, so the check waits up to
                // 30 seconds for two material items before reading them.
                WaitForCondition(() => reopenedMaterialAssets.Board.Items.Count(item => item.IsMaterialAsset) == 2,
                    TimeSpan.FromSeconds(30), "moved material asset package reopen");
                var reopenedMaterials = reopenedMaterialAssets.Board.Items.Where(item => item.IsMaterialAsset).ToArray();
                var reopenedPreviewIds = reopenedMaterials.Select(item => item.PackedPreviewAssetId).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                // The legacy preview refresh must report 0 refreshed items, so material balls are
                // excluded from it. The catalog hash is then recomputed to show the file survived
                // the reopen.
                var legacyRefreshTask = reopenedMaterialAssets.RefreshLegacyModelPreviewsAsync(
                    reopenedMaterialAssets.Board);
                WaitForTask(legacyRefreshTask, TimeSpan.FromSeconds(30), "material assets excluded from legacy preview refresh");
                var sourceHashAfterReopen = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(woodPreviewPath!)));
                Require(reopenedMaterials.Length == 2 &&
                        reopenedMaterials.All(item => item.Kind == ImageItemViewModel.BoardObjectKind.Model &&
                            item.IsMaterialAsset &&
                            item.KindLabel == "Material" &&
                            item.ModelStatusLabel == "Material asset" &&
                            item.ModelMaterial.IsMaterialAssetSpecimen &&
                            string.Equals(item.ModelMaterial.SourceAssetId, WoodMaterialFixtureId, StringComparison.Ordinal) &&
                            item.ModelMaterial.SourceAssetRevision == WoodMaterialFixtureRevision) &&
                        reopenedPreviewIds.Length == 2 &&
                        distinctPreviewAssetIds.All(id => reopenedPreviewIds.Contains(id, StringComparer.OrdinalIgnoreCase)) &&
                        legacyRefreshTask.Result == 0 &&
                        string.Equals(sourceHashAfterReopen, sourceHash, StringComparison.OrdinalIgnoreCase),
                    "The moved package reopen lost material identity, preview identity, or the polished catalog thumbnail.");

                // The proof is built only after every material check above has passed, which is
                // why the two flags at its end are literal true values. The deltas are taken from
                // the diagnostics snapshots around the two saves.
                materialMigrationProof = new
                {
                    materialId = WoodMaterialFixtureId,
                    revision = WoodMaterialFixtureRevision,
                    previewPath = woodPreviewPath,
                    sourceSha256 = sourceHash,
                    previewWidth = boardReady.PreviewPixelWidth,
                    previewHeight = boardReady.PreviewPixelHeight,
                    firstMaterialDropMilliseconds = firstMaterialDropTimer.Elapsed.TotalMilliseconds,
                    secondMaterialDropMilliseconds = secondMaterialDropTimer.Elapsed.TotalMilliseconds,
                    saveMilliseconds = materialSaveTimer.Elapsed.TotalMilliseconds,
                    packagePath = materialAssetPackagePath,
                    packageBytes = new FileInfo(materialAssetPackagePath).Length,
                    distinctMapBlobCount = distinctMaterialAssetIds.Length,
                    errorCount = materialValidation.Issues.Count(issue => issue.Severity == InRefPackageValidationSeverity.Error),
                    reopenedMaterialCount = reopenedMaterials.Length,
                    reopenedDistinctPreviewIds = reopenedPreviewIds.Length,
                    legacyRefreshedCount = legacyRefreshTask.Result,
                    textureReadDelta = diagnosticsAfterFirstSave.TexturePayloadReads - diagnosticsBeforeSave.TexturePayloadReads,
                    secondSaveTextureReadDelta = diagnosticsAfterPackageSave.TexturePayloadReads - diagnosticsAfterFirstSave.TexturePayloadReads,
                    heavyIoDelta = diagnosticsAfterPackageSave.HeavyUiThreadOperations - diagnosticsBeforeSave.HeavyUiThreadOperations,
                    retainedTextureHitDelta = diagnosticsAfterPackageSave.RetainedTextureHits - diagnosticsBeforeSave.RetainedTextureHits,
                    cacheDiagnostics = rapidMaterialCacheDiagnostics,
                    inspectorClosedByDefault = !materialSphere.IsModelInspectorOpen,
                    packageDeduplicated = true,
                    runtimeUnchangedWhileOpen = true,
                };

                // A built-in sphere at (940, 540) becomes the drop target. Its world-bounds centre
                // is used as the cursor point, so the drop lands on the model and no new ball is
                // created.
                var materialDropTarget = materialDropViewModel.AddBuiltInModelAsync(
                    BuiltInModelPrimitive.Sphere,
                    new Point(940.0d, 540.0d));
                WaitForTask(materialDropTarget, TimeSpan.FromSeconds(30), "material target sphere creation");
                var materialDropModel = materialDropTarget.Result ?? throw new InvalidOperationException("The material target sphere was not created.");
                var modelCursorPoint = new Point(
                    materialDropModel.WorldBounds.Left + materialDropModel.WorldBounds.Width * 0.5d,
                    materialDropModel.WorldBounds.Top + materialDropModel.WorldBounds.Height * 0.5d);
                var materialCountBeforeModelDrop = materialDropViewModel.Board.Items.Count;
                // A fresh drag is created from the same entry, because each drop route works on
                // its own data object.
                Require(LocalAssetLibraryWindow.TryCreateBoardAssetDragData(materialEntry, out DataObject materialModelDrag, RefuseDragAcquisition) &&
                        materialModelDrag is not null &&
                        VaultBoardDropRouter.CanDrop(materialModelDrag, materialDropViewModel, modelCursorPoint),
                    "The Vault material tile did not advertise application to the model under the pointer.");
                var materialModelDropTask = VaultBoardDropRouter.TryInsertAsync(materialModelDrag, materialDropViewModel, modelCursorPoint);
                WaitForTask(materialModelDropTask, TimeSpan.FromSeconds(30), "Vault material model-drop route");
                // Applying the material must leave the item count unchanged and select the target.
                // The target must gain a map, stay a plain "3D Model" rather than a material
                // asset, and the status must start with "Applied ".
                Require(materialModelDropTask.Result &&
                        materialDropViewModel.Board.Items.Count == materialCountBeforeModelDrop &&
                        ReferenceEquals(materialDropViewModel.Board.SelectedItem, materialDropModel) &&
                        materialDropModel.ModelMaterial.HasAnyMap &&
                        !materialDropModel.IsMaterialAsset &&
                        string.Equals(materialDropModel.KindLabel, "3D Model", StringComparison.Ordinal) &&
                        materialDropViewModel.StatusText.StartsWith("Applied ", StringComparison.Ordinal),
                    "The material drop did not apply the validated bundle to the model under the pointer.");
                // After the model is locked, CanDrop must be false. A forced drop is still
                // reported as handled but adds nothing, and its status asks for an unlocked model.
                materialDropModel.Locked = true;
                Require(LocalAssetLibraryWindow.TryCreateBoardAssetDragData(materialEntry, out DataObject lockedMaterialModelDrag, RefuseDragAcquisition) &&
                        lockedMaterialModelDrag is not null &&
                        !VaultBoardDropRouter.CanDrop(lockedMaterialModelDrag, materialDropViewModel, modelCursorPoint),
                    "The Vault material drag accepted a locked model target.");
                var materialCountBeforeLockedDrop = materialDropViewModel.Board.Items.Count;
                var lockedMaterialModelDropTask = VaultBoardDropRouter.TryInsertAsync(
                    lockedMaterialModelDrag,
                    materialDropViewModel,
                    modelCursorPoint);
                WaitForTask(lockedMaterialModelDropTask, TimeSpan.FromSeconds(15), "locked material model-drop route");
                Require(lockedMaterialModelDropTask.Result &&
                        materialDropViewModel.Board.Items.Count == materialCountBeforeLockedDrop &&
                        materialDropViewModel.StatusText.StartsWith("Drop this material onto an unlocked 3D model", StringComparison.Ordinal),
                    "A locked model drop created a material ball behind the rejected target.");
                // The model is unlocked again so that the board left in this scope is back to its
                // state before the lock.
                materialDropModel.Locked = false;
            }
            finally
            {
                reopenedMaterialAssets?.Dispose();
            }
        }

        // The manifest holds only an empty JSON object. The entry therefore points at a real file
        // that carries no material, which drives the drop into its failure path.
        var missingManifestPath = Path.Combine(outputDirectory, "invalid-vault-material-drag.inrefmaterial");
        File.WriteAllText(missingManifestPath, "{}");
        var missingMaterialEntry = new LocalAssetLibraryEntry
        {
            AssetId = "store:invalid-material-drag-smoke",
            ProviderId = "inref-web",
            Kind = LocalAssetLibraryContentKind.Material,
            Origin = LocalAssetLibraryOrigin.Store,
            Availability = LocalAssetLibraryAvailability.Installed,
            UseMode = LocalAssetLibraryUseMode.ApplyMaterial,
            Material = new LocalAssetMaterial { Title = "Invalid Vault drag material", SourceManifestPath = missingManifestPath },
            PreviewFilePath = woodPreviewPath,
            Title = "Invalid Vault drag material",
        };
        // Dropping the bad manifest must report the drop as handled, leave the count unchanged and
        // set the "could not be added" status, so no sphere without a material is left behind.
        using (var materialRollbackViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            Require(LocalAssetLibraryWindow.TryCreateBoardAssetDragData(missingMaterialEntry, out DataObject invalidMaterialDragData, RefuseDragAcquisition) && invalidMaterialDragData is not null,
                "The invalid-manifest rollback fixture did not create its bounded drag payload.");
            var boardCountBeforeInvalidDrop = materialRollbackViewModel.Board.Items.Count;
            var invalidMaterialDropTask = VaultBoardDropRouter.TryInsertAsync(invalidMaterialDragData, materialRollbackViewModel, new Point(640.0d, 400.0d));
            WaitForTask(invalidMaterialDropTask, TimeSpan.FromSeconds(15), "invalid material-ball rollback route");
            Require(invalidMaterialDropTask.Result && materialRollbackViewModel.Board.Items.Count == boardCountBeforeInvalidDrop &&
                    materialRollbackViewModel.StatusText.StartsWith("The material could not be added:", StringComparison.Ordinal),
                "An invalid material drag left an unmaterialed sphere on the board.");
        }

        // The dirty flag is captured first so the check can show that discarding the generated
        // sphere restores it, and also removes the item and both of its generated files.
        using (var builtInMaterialRollbackViewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            var initialDirty = builtInMaterialRollbackViewModel.Board.IsDirty;
            var generatedSphereTask = builtInMaterialRollbackViewModel.AddBuiltInModelAsync(BuiltInModelPrimitive.Sphere, new Point(700, 450));
            WaitForTask(generatedSphereTask, TimeSpan.FromSeconds(30), "generated material-ball rollback fixture");
            var generatedSphere = generatedSphereTask.Result
                ?? throw new InvalidOperationException("The generated material-ball rollback fixture was not created.");
            var generatedPath = generatedSphere.Path;
            var previewPath = generatedSphere.ModelPreviewPath;
            // Both generated files must exist before the discard, so that their absence afterwards
            // proves the discard deleted them.
            Require(File.Exists(generatedPath) && File.Exists(previewPath!),
                "The generated material-ball rollback fixture did not publish its source and preview files.");
            builtInMaterialRollbackViewModel.DiscardGeneratedBuiltInModel(generatedSphere, initialDirty);
            Require(!builtInMaterialRollbackViewModel.Board.Items.Contains(generatedSphere) &&
                    !File.Exists(generatedPath) &&
                    !File.Exists(previewPath!) &&
                    builtInMaterialRollbackViewModel.Board.IsDirty == initialDirty,
                "A rejected material-ball application did not remove its board item and generated files.");
        }

        // A purchasable store entry in Acquire mode must yield no payload, so dragging cannot
        // reach the original without going through checkout.
        Require(!LocalAssetLibraryWindow.TryCreateBoardAssetDragData(new LocalAssetLibraryEntry
                {
                    AssetId = "store:unacquired-smoke",
                    ProviderId = "inref-web",
                    Kind = LocalAssetLibraryContentKind.Image,
                    Origin = LocalAssetLibraryOrigin.Store,
                    Availability = LocalAssetLibraryAvailability.Purchasable,
                    UseMode = LocalAssetLibraryUseMode.Acquire,
                    FilePath = tile.Entry.FilePath,
                    PreviewFilePath = tile.Entry.FilePath,
                    Title = "Unacquired image",
                }, out _, RefuseDragAcquisition),
            "An unacquired store original bypassed checkout through the Vault drag payload.");
        // A store entry marked Available with InsertOnBoard mode, under the "inref-web" provider,
        // must still be refused by the factory.
        Require(!LocalAssetLibraryWindow.TryCreateBoardAssetDragData(new LocalAssetLibraryEntry
                {
                    AssetId = "store:legacy-preview-only-smoke",
                    ProviderId = "inref-web",
                    Kind = LocalAssetLibraryContentKind.Image,
                    Origin = LocalAssetLibraryOrigin.Store,
                    Availability = LocalAssetLibraryAvailability.Available,
                    UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                    FilePath = tile.Entry.FilePath,
                    PreviewFilePath = tile.Entry.FilePath,
                    Title = "Unowned legacy preview",
                }, out _, RefuseDragAcquisition),
            "A legacy unowned store preview bypassed ownership through the Vault drag payload.");

        // Local video and audio entries point at files that do not exist. Payload creation must
        // still succeed without checking the file, keep the kind and audio role, and need no
        // material-target evaluation.
        foreach (var (kind, extension, role) in new[]
        {
            (LocalAssetLibraryContentKind.Video, ".mp4", LocalAssetLibraryAudioRole.Unspecified),
            (LocalAssetLibraryContentKind.Audio, ".wav", LocalAssetLibraryAudioRole.SoundEffect),
        })
        {
            var localPath = Path.Combine(outputDirectory, $"missing-owned-drag{extension}");
            var localEntry = new LocalAssetLibraryEntry
            {
                AssetId = $"local:owned-drag{extension}",
                ProviderId = "local-files",
                Kind = kind,
                Origin = LocalAssetLibraryOrigin.LocalFile,
                Availability = LocalAssetLibraryAvailability.Installed,
                UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                FilePath = localPath,
                AudioRole = role,
                Title = "Owned drag fixture",
            };
            // The payload variable is declared outside the expression so that Release can run
            // after the check on whatever the factory produced.
            DataObject? ownedDragData = null;
            var createdOwnedDrag = !File.Exists(localPath) &&
                                   LocalAssetLibraryWindow.TryCreateBoardAssetDragData(localEntry, out ownedDragData, RefuseDragAcquisition) &&
                                   ownedDragData is not null &&
                                   VaultDragPayloadRegistry.TryResolve(ownedDragData, out LocalAssetLibraryInsertRequest? ownedDragRequest) &&
                                   ownedDragRequest?.ContentKind == kind &&
                                   ownedDragRequest.AudioRole == role &&
                                   !VaultBoardDropRouter.RequiresMaterialTargetEvaluation(ownedDragData);
            Require(createdOwnedDrag, $"A local {kind} did not create its cheap trusted board-drag payload.");
            // The payload is released from the registry after each check, so registered requests
            // do not pile up across the loop.
            VaultDragPayloadRegistry.Release(ownedDragData);
        }
        // An Audio entry set to the tile's image file, with no origin or provider, must yield no
        // payload at all.
        Require(!LocalAssetLibraryWindow.TryCreateBoardAssetDragData(new LocalAssetLibraryEntry
                {
                    AssetId = "local:unsupported-drag-smoke",
                    Kind = LocalAssetLibraryContentKind.Audio,
                    Availability = LocalAssetLibraryAvailability.Available,
                    UseMode = LocalAssetLibraryUseMode.InsertOnBoard,
                    FilePath = tile.Entry.FilePath,
                    Title = "Unsupported board asset",
                }, out _, RefuseDragAcquisition),
            "An unsupported Vault asset produced a board-drag payload.");

        // The button is matched by its DataContext, so a button must be realized for this exact
        // tile before the click simulation below.
        var tileButton = Descendants(renderHost).OfType<AssetLibrarySquareTileButton>()
            .FirstOrDefault(button => ReferenceEquals(button.DataContext, tile))
            ?? throw new InvalidOperationException("The representative Asset Library tile button was not realized.");
        // The selection is cleared first, so the click below creates a fresh selection instead of
        // finding the tile already selected.
        viewModel.SelectedTile = null;
        Require(viewModel.SelectedEntry is null && viewModel.SelectedPreview is null,
            "The fresh product-page selection fixture did not clear the previous tile.");
        // Raising Click directly runs the button's click routing without mouse input. The 50 ms
        // pump lets bindings and visibility updates finish before the checks.
        tileButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, tileButton));
        PumpDispatcher(TimeSpan.FromMilliseconds(50));
        Require(productPage.Visibility == Visibility.Visible && galleryPage.Visibility == Visibility.Collapsed &&
                ReferenceEquals(viewModel.SelectedTile, tile) && ReferenceEquals(viewModel.SelectedEntry, tile.Entry),
            "Selecting a Vault image did not navigate from the gallery to its product page.");
        // Setting the filter to null and then back to the same value triggers selection changes on
        // the filter list. This stands in for a background filter refresh, and the product page
        // must stay open through it.
        var filterList = elements.OfType<ListBox>().Single(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.Filters", StringComparison.Ordinal));
        var activeFilter = viewModel.SelectedFilter;
        filterList.SelectedItem = null;
        filterList.SelectedItem = activeFilter;
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(productPage.Visibility == Visibility.Visible &&
                galleryPage.Visibility == Visibility.Collapsed,
            "A background Vault filter refresh closed the active product page.");
        // The preview and scroll viewer are searched again under the product page, because the
        // snapshot at the top was taken before selection realized them.
        var productPreview = Descendants(productPage).OfType<FrameworkElement>().SingleOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ProductPreview", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault product page had no large preview.");
        var productScrollViewer = Descendants(productPage).OfType<System.Windows.Controls.ScrollViewer>().SingleOrDefault(scroller =>
            string.Equals(AutomationProperties.GetAutomationId(scroller), "AssetLibrary.ProductPageScroll", StringComparison.Ordinal))
            ?? throw new InvalidOperationException("The Vault product page had no scrollable content viewport.");
        var pageElements = Descendants(productPage).OfType<FrameworkElement>().ToArray();
        // The discard only enforces existence: Single throws if the title block is missing or
        // duplicated.
        _ = pageElements.OfType<TextBlock>().Single(element => AutomationProperties.GetAutomationId(element) == "AssetLibrary.ProductTitle");
        var backButton = pageElements.OfType<System.Windows.Controls.Button>().Single(element => AutomationProperties.GetAutomationId(element) == "AssetLibrary.BackToGallery");
        // The page must no longer contain author, zoom or zoom-reset elements, nor any TextBlock
        // whose Text is bound to PreviewStatus.
        Require(!pageElements.Any(element =>
                    AutomationProperties.GetAutomationId(element) is "AssetLibrary.ProductAuthor" or "AssetLibrary.ZoomIn" or "AssetLibrary.ZoomOut" or "AssetLibrary.ZoomReset") &&
                !pageElements.OfType<TextBlock>().Any(text => BindingOperations.GetBinding(text, TextBlock.TextProperty)?.Path?.Path == "PreviewStatus"),
            "The Vault product page retained its byline, zoom controls, or diagnostic preview caption.");
        Require(Descendants(productPage).OfType<FrameworkElement>().Any(element =>
                    string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ProductLicense", StringComparison.Ordinal)) &&
                Descendants(productPage).OfType<FrameworkElement>().Any(element =>
                    string.Equals(AutomationProperties.GetAutomationId(element), "AssetLibrary.ProductOffer", StringComparison.Ordinal)) &&
                Descendants(productPage).OfType<System.Windows.Controls.Button>().Any(button =>
                    string.Equals(AutomationProperties.GetAutomationId(button), "AssetLibrary.PrimaryAction", StringComparison.Ordinal)),
            "The Vault product page did not expose licence, offer, and purchase/use controls.");
        // The dimensions read from the file drive both the expected detail size and the
        // aspect-ratio check in the docked layout.
        Require(WicDecode.TryReadPixelSize(tile.Entry.FilePath, out var sourcePixelWidth, out var sourcePixelHeight, out _),
            "The deterministic Vault detail image dimensions could not be read.");
        // The loaded preview is capped at 4096 on its longest side. For a 1600 × 1200 source,
        // min(1600, 4096) = 1600, which must also exceed 720 to count as high detail.
        var sourceLongestAxis = Math.Max(sourcePixelWidth, sourcePixelHeight);
        var expectedLoadedAxis = Math.Min(sourceLongestAxis, 4096);
        WaitForCondition(() => viewModel.SelectedPreview is BitmapSource previewBitmap &&
                               Math.Max(previewBitmap.PixelWidth, previewBitmap.PixelHeight) == expectedLoadedAxis,
            TimeSpan.FromSeconds(15),
            "high-detail product preview");
        var loadedBitmap = viewModel.SelectedPreview as BitmapSource;
        var loadedLongestAxis = loadedBitmap is null ? 0 : Math.Max(loadedBitmap.PixelWidth, loadedBitmap.PixelHeight);
        // The fixture must be 1600 pixels on its longest side, so any change to the sample image
        // has to change this check as well.
        Require(sourceLongestAxis == 1600 && loadedLongestAxis == expectedLoadedAxis && loadedLongestAxis > 720,
            $"The product preview did not load deterministic high detail (source {sourceLongestAxis}, detail {loadedLongestAxis}).");
        Require(Math.Abs(window.ProductPreviewZoom - 1.0d) < 0.001d, "The Vault product preview did not open at fit size.");
        // A wheel delta of −120 is one notch down. At fit zoom the preview must leave this event
        // unhandled, so the page's scroll viewer can scroll instead.
        var unusedPreviewGesture = new MouseWheelEventArgs(Mouse.PrimaryDevice, Environment.TickCount, -120)
        {
            RoutedEvent = UIElement.PreviewMouseWheelEvent,
            Source = productPreview,
        };
        productPreview.RaiseEvent(unusedPreviewGesture);
        Require(!unusedPreviewGesture.Handled,
            "The fit-size Vault preview swallowed a no-op wheel gesture instead of allowing product-page scrolling.");

        // The window switches to docked presentation and is laid out at the narrow size before the
        // viewport interaction checks and the docked render.
        window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Docked);
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Layout(renderHost, NarrowHeight, 700);
        var productViewportInteraction = AssertProductViewportInteraction(
            window,
            renderHost,
            productPage,
            productPreview,
            productScrollViewer,
            outputDirectory);
        var docked = Render(renderHost, Path.Combine(outputDirectory, "asset-library-product-page-docked.png"), NarrowHeight, 700);
        // The page must be at least 658 wide, and the preview must fill the viewport to within 1
        // pixel, so the image uses the full dock width.
        Require(productPage.ActualWidth >= 658.0d && productPreview.ActualWidth >= productScrollViewer.ViewportWidth - 1.0d,
            $"The product preview did not use the dock content width (page {productPage.ActualWidth:0.#}, viewport {productScrollViewer.ViewportWidth:0.#}, preview {productPreview.ActualWidth:0.#}).");
        var productImage = Descendants(productPreview).OfType<System.Windows.Controls.Image>().Single(image => image.Name == "ProductPreviewImage");
        // The preview height must match width × source height ÷ source width to within 2 pixels.
        // For example, a 660-wide preview of a 1600 × 1200 image must be about 495 high.
        Require(productImage.Stretch == Stretch.Uniform &&
                Math.Abs(productImage.ActualWidth - productPreview.ActualWidth) <= 2.0d &&
                Math.Abs(productPreview.ActualHeight - productPreview.ActualWidth * sourcePixelHeight / sourcePixelWidth) <= 2.0d,
            $"The full-width product image did not preserve its source aspect ratio ({productPreview.ActualWidth:0.#}x{productPreview.ActualHeight:0.#}).");
        // Each sub-assertion returns its own proof object, and these objects are placed in the
        // result unchanged.
        var titleOverlay = AssertProductTitleOverlay(productPage, productPreview, tile.Entry.Title);
        var productInformation = AssertImageProductInformation(productPage, viewModel);
        var purchasableProduct = AssertPurchasableProductBindings(productPage, tile.Entry.FilePath, renderHost, outputDirectory);
        var featureDetections = AssertProductFeatureBadges(window, renderHost, productPage, productPreview, productScrollViewer, viewModel, outputDirectory);
        var assetTypeDetails = AssertAssetTypeDetails(viewModel, outputDirectory);
        var packNavigation = AssertProductPackNavigation(viewModel.RootPath, outputDirectory);
        // The docked chrome must show exactly one collapse chevron and none of the pop-out, dock,
        // close or window-close buttons.
        var collapseChevron = Descendants(renderHost).OfType<System.Windows.Controls.Button>().SingleOrDefault(button =>
                                  string.Equals(AutomationProperties.GetAutomationId(button), "AssetLibrary.Collapse", StringComparison.Ordinal))
                              ?? throw new InvalidOperationException("The product-page capture had no Vault collapse chevron.");
        var hasRedundantHeaderButtons = Descendants(renderHost).OfType<System.Windows.Controls.Button>().Any(button =>
            AutomationProperties.GetAutomationId(button) is "AssetLibrary.PopOut" or "AssetLibrary.CloseDocked" or "AssetLibrary.Dock" or "Window.Close");
        Require(collapseChevron.Visibility == Visibility.Visible && !hasRedundantHeaderButtons,
            "The product-page capture did not use the single-chevron Vault chrome.");
        // The window returns to standalone presentation before the back-routing check, and the
        // gallery must be visible again afterwards.
        window.SetWorkspaceHostPresentation(LocalAssetLibraryHostPresentation.Standalone);
        AssertProductBackRouting(window, productPage, productPreview, backButton);
        PumpDispatcher(TimeSpan.FromMilliseconds(25));
        Require(productPage.Visibility == Visibility.Collapsed && galleryPage.Visibility == Visibility.Visible,
            "The Vault product page did not return to the gallery.");
        // Most flags are literal true values because reaching this line means every check above
        // passed. The per-evaluation figures divide by 10,000 iterations. For example, 40 ms ×
        // 1000 ÷ 10,000 = 4 µs.
        return new
        {
            productPageNavigated = true,
            productPageHiddenUntilSelection = true,
            backgroundFilterRefreshPreservesProductPage = true,
            unusedProductPreviewGestureReleasedToPageScroll = true,
            productScrollViewportWidth = productScrollViewer.ViewportWidth,
            productPreviewWidth = productPreview.ActualWidth,
            previewFillsAdjustableDock = true,
            fullWidthOriginalAspectRatio = true,
            titleOverlay,
            singleCollapseChevron = true,
            productBackRoutesToGallery = true,
            productInformation,
            purchaseAndUseControlsPresent = true,
            bylineAndZoomControlsRemoved = true,
            directProductPageViewport = productViewportInteraction,
            purchasableProduct,
            featureDetections,
            assetTypeDetails,
            packNavigation,
            dragPayload = new
            {
                trustedFormat = "InRef.Vault.AssetInsertRequest",
                fileDropPath = fileDropData![0],
                trustedTokenResolved = true,
                nonCheckoutOriginalRejected = true,
                unsupportedAssetProducesNoPayload = true,
            },
            dropMetadata = new
            {
                iterations = 10000,
                dropMetadataEvaluationMilliseconds,
                hoverMicrosecondsPerEvaluation = dropMetadataEvaluationMilliseconds * 1000.0d / 10000.0d,
                dropMetadataAllocatedBytes,
                dropMetadataEvaluationMillisecondsPer10000,
                webMicrosecondsPerEvaluation = dropMetadataEvaluationMillisecondsPer10000 * 1000.0d / 10000.0d,
                dropMetadataAllocationPer10000,
            },
            materialMigrationProof,
            sourceLongestAxis,
            detailLongestAxis = loadedLongestAxis,
            docked,
        };
    }
}
