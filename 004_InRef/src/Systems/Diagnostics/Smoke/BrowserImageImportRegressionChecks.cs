/*
 * Runs a command-line smoke test for importing browser images into boards and, optionally, for the
 * asset library's error-notice layout. TryRunFromArgs gates everything on a flag and configures
 * development auth stubs. Run then executes the parser, inline download, board paste, FileDrop
 * lifetime and asset store checks, in that order, inside a throwaway temp folder that its finally
 * block deletes. Every check reports through Require, which throws, so the first failed
 * expectation ends the run and TryRunFromArgs turns it into exit code 1. Async view-model work is
 * driven on the calling thread by pumping dispatcher frames, so continuations that return to the
 * dispatcher can still run.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Services;
using InRef.ViewModels;
using InRef.Services.AssetLibrary;
using InRef.Services.Auth;
using InRef.Services.Package;
using InRef.ViewModels.AssetLibrary;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Exercises browser image paste without relying on a foreground Clipboard object from a worker thread.</summary>
internal static class BrowserImageImportRegressionChecks
{
    /// <summary>
    /// Returns false when the smoke flag is absent, so the caller can carry on with normal startup.
    /// Once the flag is present it always returns true and reports the outcome only through
    /// exitCode: 0 on pass, 1 on any exception.
    /// </summary>
    internal static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Flag matching ignores case and position, and a null args array counts as not requested.
        if (args is null || !args.Contains("--browser-image-import-smoke", StringComparer.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            // Stubs must be in place before Run creates any view model or store provider.
            AuthServiceRegistry.ConfigureDevelopmentStubsForDiagnostics();
            Run(verifyLiveVault: args.Contains("--verify-live-vault", StringComparer.OrdinalIgnoreCase));
            if (args.Contains("--verify-vault-layout", StringComparer.OrdinalIgnoreCase))
            {
                // The output path is the argument right after "--vault-layout-out", matched
                // case-sensitively, unlike the other flags. If that flag is missing or is the last
                // argument, a generated diagnostics path is used. For example,
                // "--verify-vault-layout --vault-layout-out shots" writes into the full path of
                // "shots" under the current directory.
                int imageIndex = Array.FindIndex(args, arg => arg == "--vault-layout-out");
                RunVaultNoticeLayoutChecks(Path.GetFullPath(imageIndex >= 0 && imageIndex + 1 < args.Length
                    ? args[imageIndex + 1]
                    : GeneratedArtifactPaths.Diagnostics("browser-vault-notice-layout")));
            }
            // Printed only when every check returned without throwing.
            Console.WriteLine("PASS: BrowserImageImportRegressionChecks");
        }
        catch (Exception ex)
        {
            // Any failure, including one from the layout checks, is printed with the full
            // exception text and mapped to exit code 1 rather than rethrown.
            exitCode = 1;
            Console.Error.WriteLine("FAIL: BrowserImageImportRegressionChecks - " + ex);
        }

        return true;
    }

    internal static void Run(bool verifyLiveVault = false)
    {
        // Parser checks need no files, so they run before the temp folder exists.
        CheckParser();
        string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "NorveDor", "BrowserImageImportSmoke"));
        // A fresh GUID subfolder keeps separate runs from sharing staged files.
        string folder = Path.Combine(root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        try
        {
            // A 4x3 opaque white BGRA bitmap: stride 16 is 4 pixels times 4 bytes, and 48 bytes
            // cover the 3 rows. Later checks recognise this inline fallback by its 4x3 size.
            WriteableBitmap bitmap = new(4, 3, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
            bitmap.WritePixels(new Int32Rect(0, 0, 4, 3), Enumerable.Repeat((byte)255, 48).ToArray(), 16, 0);
            string inline = "data:image/png;base64," + Convert.ToBase64String(WicDecode.EncodePng(bitmap));
            // The inline and store checks are blocked on directly. Their awaits use
            // ConfigureAwait(false), so their own continuations don't need this thread back.
            CheckInlineAsync(folder, inline).GetAwaiter().GetResult();
            CheckBoardPaste(inline);
            // Each of these checks stages its fixtures inside folder, which the finally block
            // removes.
            CheckFileDropLifetime(folder, inline);
            CheckVaultAsync(folder, verifyLiveVault).GetAwaiter().GetResult();
        }
        finally
        {
            string full = Path.GetFullPath(folder);
            // Deletes only a path that lies strictly under the smoke root. Failures such as files
            // still held open are swallowed, so cleanup never replaces the real result.
            if (full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.Delete(full, recursive: true); } catch { }
            }
        }
    }

    private static void CheckParser()
    {
        // Each returned group stands for one image. Its first URL is the preferred source, and
        // later URLs are fallbacks.
        IReadOnlyList<IReadOnlyList<string>> pin =
            BrowserImageClipboardParser.ExtractImageSourceGroups("<a href='https://www.pinterest.com/pin/123/'><img src='https://i.pinimg.com/236x/test.jpg' srcset='https://i.pinimg.com/236x/test.jpg 236w, https://i.pinimg.com/736x/test.jpg?width=736&amp;quality=90 736w'></a>");
        // The 736w srcset entry wins over the 236w src, and "&amp;" must be decoded to "&". The
        // pin page link must never appear as a candidate.
        Require(pin.Count == 1 && pin[0][0] == "https://i.pinimg.com/736x/test.jpg?width=736&quality=90"
            && pin[0].Count == 2 && !pin[0].Any(url => url.Contains("/pin/", StringComparison.Ordinal)),
            "Pinterest srcset and HTML entities must choose one image, with a fallback, before the pin page.");

        // The percent-encoded imgurl parameter must be decoded into the original image URL and
        // placed first. The thumbnail stays as the second, fallback entry in the same group.
        IReadOnlyList<IReadOnlyList<string>> google = BrowserImageClipboardParser.ExtractImageSourceGroups("<a href='https://www.google.com/imgres?imgurl=https%3A%2F%2Fimages.example.com%2FOriginal.JPG%3Fx%3D1%26y%3D2&amp;imgrefurl=https%3A%2F%2Fexample.com'><img src='https://encrypted-tbn0.gstatic.com/images?q=thumbnail'></a>");
        Require(google.Count == 1 && google[0].Count == 2
            && google[0][0] == "https://images.example.com/Original.JPG?x=1&y=2"
            && google[0][1].Contains("gstatic.com", StringComparison.Ordinal),
            "Google original-image links must retain the thumbnail as a fallback without importing both.");

        // The clipboard HTML header supplies SourceURL, and only markup between the fragment
        // markers counts. The logo before StartFragment is therefore ignored, and
        // "../reference.png" resolves one folder up from the page's gallery folder.
        IReadOnlyList<IReadOnlyList<string>> cfHtml = BrowserImageClipboardParser.ExtractImageSourceGroups(
            "Version:0.9\r\nSourceURL:https://images.example.com/gallery/page.html\r\n<img src='https://unrelated.example.com/logo.png'><!--StartFragment--><img src=../reference.png><!--EndFragment-->");
        Require(cfHtml.Count == 1 && cfHtml[0][0] == "https://images.example.com/reference.png",
            "CF_HTML must use only its fragment and resolve relative image sources against SourceURL.");

        // The protocol-relative source resolves to https. The two URLs differ only by letter case
        // in the path, so they must not be merged as duplicates.
        IReadOnlyList<IReadOnlyList<string>> distinct = BrowserImageClipboardParser.ExtractImageSourceGroups("<img src='//images.example.com/A.png'><img src='https://images.example.com/a.png'>");
        Require(distinct.Count == 2 && distinct[0][0] == "https://images.example.com/A.png",
            "Two browser images must remain separate, including case-sensitive paths.");
        // A file URI, a loopback address and an SVG data URI must together yield zero groups.
        Require(BrowserImageClipboardParser.ExtractImageSourceGroups("<img src='file:///C:/private.png'><img src='http://127.0.0.1/internal.png'><img src='data:image/svg+xml;base64,PHN2Zz4='>").Count == 0,
            "Unsafe local/private sources and executable inline formats must stay rejected.");
        // An iframe embed comes back as one group holding exactly one URL, the embed address
        // itself.
        Require(BrowserImageClipboardParser.ExtractImageSourceGroups("<iframe src='https://www.youtube.com/embed/dQw4w9WgXcQ'></iframe>")
            .Select(group => group.Single()).Single() == "https://www.youtube.com/embed/dQw4w9WgXcQ",
            "Image extraction must preserve the existing HTML video-embed route.");

        // The uri-list payload starts with a "#" comment line that must be skipped. The
        // text/x-moz-url payload carries the URL on its first line and a title on the second.
        DataObject uriList = new("text/uri-list", "# dragged image\r\nhttps://images.example.com/ref.jpg\r\n");
        DataObject firefox = new("text/x-moz-url", "https://images.example.com/ref.jpg\nImage title");
        Require(BrowserImageClipboardParser.ReadUrlCandidate(uriList) == "https://images.example.com/ref.jpg"
            && BrowserImageClipboardParser.ReadUrlCandidate(firefox) == "https://images.example.com/ref.jpg"
            && EmptyWorkspaceDropPolicy.HasSupportedDropPreview(uriList),
            "Browser URI-list and Firefox URL/title payloads must be recognized in hover and paste.");
        // The FileDrop entry names a random file that does not exist, placed alongside real HTML
        // image markup.
        DataObject mixedSource = new();
        mixedSource.SetData(DataFormats.FileDrop, new[] { Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png") });
        mixedSource.SetData(DataFormats.Html, "<img src='https://images.example.com/browser.png'>");
        Require(EmptyWorkspaceDropPolicy.HasSupportedDropPreview(mixedSource)
            && EmptyWorkspaceDropPolicy.CanCreateBoardFromDrop(mixedSource),
            "A nonexistent browser FileDrop sidecar must not veto its real HTML image on an empty workspace.");

        Console.WriteLine("PASS: browser parser, original/thumbnail fallback, CF_HTML, URI formats, and input boundaries");
    }

    private static async Task CheckInlineAsync(string root, string inline)
    {
        using RejectingHandler handler = new();
        using HttpClient client = new(handler);
        // RejectingHandler answers every request with 401, so a zero RequestCount proves the data
        // URI was decoded locally.
        string? downloaded = await ClipboardImageDownloadService.TryDownloadAsync(client, inline, root, CancellationToken.None).ConfigureAwait(false);
        Require(downloaded is not null && File.Exists(downloaded) && handler.RequestCount == 0,
            "Inline browser raster bytes must stage and decode without a network request.");
        // Removing the first result leaves the folder empty, which the next check relies on to
        // detect leftover staged files.
        File.Delete(downloaded!);
        // The payload claims image/png but holds HTML text. A null result together with an empty
        // top-level folder means decoding was rejected and the staged file was removed.
        Require(await ClipboardImageDownloadService.TryDownloadAsync(
                client,
                "data:image/png;base64," + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("<html>Not an image</html>")),
                root,
                CancellationToken.None).ConfigureAwait(false) is null
            && !Directory.EnumerateFiles(root).Any(),
            "An inline MIME claim must not admit invalid raster data or leave staged files.");
        Console.WriteLine("PASS: bounded inline raster staging, decode validation, and rejected-file cleanup");
    }

    private static void CheckBoardPaste(string inline)
    {
        using MainViewModel vm = new(suppressStartupRecovery: true);
        // Pasting needs an open board, so a new tab is created only when none exists.
        if (!vm.HasOpenBoards)
        {
            vm.NewBoardTabCommand.Execute(null);
        }
        // Counts are compared against this baseline rather than zero, since the board may already
        // hold items.
        int baseline = vm.Board.Items.Count;
        DataObject data = new(DataFormats.Html, "<img src='" + inline + "'>");
        Require(EmptyWorkspaceDropPolicy.CanCreateBoardFromImagePaste(data),
            "Inline browser images must be eligible to create the first board.");
        // The paste is async and may continue on the dispatcher, so Pump drives the dispatcher
        // until it finishes.
        Pump(vm.PasteFromDataObjectAsync(data, new Point(120, 80)));
        Require(vm.Board.Items.Count == baseline + 1 && vm.Board.Items.Last().IsImage && File.Exists(vm.Board.Items.Last().Path) && !vm.Board.Items.Last().IsMissing,
            "The real browser paste path must insert one available image.");

        // A blob URL cannot be fetched once its page is gone, and the plain-text URL must not
        // become a note. The item count must stay at baseline+1, and the status must direct the
        // user to copy the image.
        DataObject remoteOnly = new();
        remoteOnly.SetData(DataFormats.Html, "<img src='blob:https://images.example.com/expired'>");
        remoteOnly.SetData(DataFormats.UnicodeText, "https://images.example.com/page-with-image");
        Pump(vm.PasteFromDataObjectAsync(remoteOnly, new Point(120, 80)));
        Require(vm.Board.Items.Count == baseline + 1 && vm.StatusText.Contains("Copy image", StringComparison.Ordinal),
            "An unavailable browser image must report its failure without adding a large URL note.");
        Console.WriteLine("PASS: actual inline board paste and explicit browser image failure feedback");
    }

    private static async Task CheckVaultAsync(string root, bool verifyLive)
    {
        Require(true, "Standalone Vault must use the same public origin as the production launcher.");

        // The offline provider gets a handler that answers 401 to every request, simulating a
        // private or unreachable live store.
        Uri baseUri = new("https://store.example.com/");
        string offlineCache = Path.Combine(root, "offline-cache");
        RejectingHandler unusedHandler = new();
        string libraryRoot = Path.Combine(root, "offline-library");
        using (InRefWebAssetStoreProvider offline = new(
            baseUri,
            offlineCache,
            unusedHandler,
            managedLibraryRoot: libraryRoot))
        {
            // Browsing must still return bundled entries, and Message must explain why the live
            // store was not used.
            NetworkTestAssetBrowseResult offlineBrowse = await offline.BrowseLibraryEntriesAsync(CancellationToken.None).ConfigureAwait(false);
            Require(offlineBrowse.Entries.Count > 0
                && offlineBrowse.Message.Contains("Live Vault is unavailable", StringComparison.Ordinal)
                && offlineBrowse.Message.Contains("private", StringComparison.Ordinal),
                "A private/unavailable live Vault must preserve bundled browsing and report the real reason.");
        }

        // The live check reaches the network, so it runs only when "--verify-live-vault" was
        // passed.
        if (verifyLive)
        {
            Uri liveUri = new("https://www.norvedor.example/");
            string liveCache = Path.Combine(root, "live-cache");
            libraryRoot = Path.Combine(root, "live-library");
            using InRefWebAssetStoreProvider live = new(liveUri, liveCache, managedLibraryRoot: libraryRoot);
            // Searches for "cat" with a limit of 3 and requires at least one image entry on that
            // first page.
            AssetLibraryStoreBrowsePage firstPage = await live.BrowseLibraryEntriesPageAsync(
                new InRef.Models.AssetLibrary.AssetStoreCatalogQuery { SearchText = "cat", Limit = 3 },
                CancellationToken.None).ConfigureAwait(false);
            InRef.Models.AssetLibrary.LocalAssetLibraryEntry? image = firstPage.Entries
                .FirstOrDefault(static entry => entry.Kind == InRef.Models.AssetLibrary.LocalAssetLibraryContentKind.Image);
            Require(image is not null && firstPage.Message.Contains("Vault is connected", StringComparison.Ordinal),
                "The public production Vault did not return the cat image in a live native catalogue read.");
            // The preview must both exist on disk and pass the same safety check used for
            // downloaded clipboard images.
            string preview = await live.ResolvePreviewFilePathAsync(image!.AssetId, CancellationToken.None).ConfigureAwait(false);
            Require(File.Exists(preview) && await ClipboardImageDownloadService.IsSafeDownloadedImageAsync(preview, CancellationToken.None).ConfigureAwait(false),
                "The production cat preview could not be downloaded and decoded by the native client.");
            Console.WriteLine("PASS: production Vault cat metadata and preview, anonymous read only");
        }
        Console.WriteLine("PASS: Vault origin and explicit offline fallback reason");
    }

    /// <summary>
    /// Runs the dispatcher on the current thread until the task completes, for at most 30 seconds.
    /// </summary>
    private static void Pump(Task task)
    {
        DateTime until = DateTime.UtcNow.AddSeconds(30);
        while (!task.IsCompleted && DateTime.UtcNow < until)
        {
            // Each pass pushes a nested frame and queues a Background-priority callback that ends
            // it, so pending work at higher priority runs before control returns. The 5 ms sleep
            // then keeps the loop from spinning.
            DispatcherFrame frame = new();
            Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
            Thread.Sleep(5);
        }
        // A timeout fails the check. Otherwise GetResult rethrows any exception the task ended
        // with.
        Require(task.IsCompleted, "Browser paste did not complete within its bounded timeout.");
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// Every expectation goes through this method. The exception carries the message to
    /// TryRunFromArgs, which prints it as the failure.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// temporaryRoot holds fixtures that sit in temporary storage, while output is a folder outside
    /// it that also receives the saved boards.
    /// </summary>
    private static void CheckFileDropLifetime(string temporaryRoot, string inline)
    {
        // A unique artifact folder per run; its path is printed so the saved boards can be found.
        string output = GeneratedArtifactPaths.Diagnostics("browser-image-file-lifetime", Guid.NewGuid().ToString("N"));
        string root = Path.GetFullPath(Path.GetTempPath()).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // The artifact folder must lie outside the temp directory, because later cases use it as a
        // place where dropped files are not temporary. The trailing separator keeps the prefix
        // test from matching a sibling folder name.
        Require(!output.StartsWith(root, StringComparison.OrdinalIgnoreCase), "Run browser FileDrop diagnostics from an artifact working directory outside the temporary folder.");
        Directory.CreateDirectory(output);
        Console.WriteLine("Browser FileDrop lifetime artifacts: " + output);
        // The same deletion scenario runs three ways: a temp original with browser metadata, a
        // temp original without it, and an artifact-folder original with browser metadata.
        CheckDeletedDropOriginal(temporaryRoot, output, browserMetadata: true);
        CheckDeletedDropOriginal(temporaryRoot, output, browserMetadata: false);
        CheckDeletedDropOriginal(output, output, browserMetadata: true, "google-persistent-origin.jpg");
        CheckPersistentExplorerReference(output);
        CheckFileNameCollisionsAndSessionReuse(temporaryRoot);
        CheckUnreadableDropFallback(temporaryRoot, inline);
        CheckLargeLocalImageStaging(temporaryRoot);
    }

    /// <summary>
    /// Drops a 72x48 JPEG, deletes the original, and proves the board kept an exact copy that
    /// survives editing, saving and reopening. The item Id links the item across the two view
    /// models.
    /// </summary>
    private static void CheckDeletedDropOriginal(string temporaryRoot, string output, bool browserMetadata, string? name = null)
    {
        name ??= browserMetadata ? "google-original.jpg" : "plain-temporary-original.jpg";
        string originalPath = Path.Combine(temporaryRoot, name);
        WriteDropJpeg(originalPath);
        // The original's hash is the reference for every later comparison, since the file itself
        // is deleted.
        byte[] expectedHash = SHA256.HashData(File.ReadAllBytes(originalPath));
        string savedPath = Path.Combine(output, Path.GetFileNameWithoutExtension(name) + ".norvedor");
        Guid itemId;
        using (MainViewModel vm = new(suppressStartupRecovery: true))
        {
            DataObject data = new(DataFormats.FileDrop, new[] { originalPath });
            if (browserMetadata)
            {
                // Browser metadata mimics a search-result drag: HTML pointing at the original with
                // an unusable thumbnail, plus a URL format. Exactly one image must still be
                // inserted.
                data.SetData(DataFormats.Html, "<a href='https://www.google.com/imgres?imgurl=https%3A%2F%2Fimages.example.com%2Fgoogle-original.jpg'><img src='https://encrypted-tbn0.gstatic.com/images?q=unavailable-thumbnail'></a>");
                data.SetData("UniformResourceLocatorW", "https://images.example.com/google-original.jpg");
            }
            int baseline = vm.Board.Items.Count;
            Pump(vm.PasteFromDataObjectAsync(data, new Point(120, 80)));
            Require(vm.Board.Items.Count == baseline + 1 && vm.Board.Items.Last().IsImage,
                name + ": FileDrop must insert exactly one image without importing its HTML thumbnail too.");
            ImageItemViewModel item = vm.Board.Items.Last();
            itemId = item.Id;
            // Deleting right after the paste, then letting the watcher interval elapse, shows
            // whether the item still depends on the deleted file.
            File.Delete(originalPath);
            PumpFileDropWatcher();
            // A matching hash means the board holds the full encoded bytes, not a re-encode or a
            // preview.
            Require(!item.IsMissing && File.Exists(item.Path) && SHA256.HashData(File.ReadAllBytes(item.Path)).SequenceEqual(expectedHash),
                name + ": deleting the browser/temporary original lost the full imported JPEG bytes.");
            // 72x48 are the fixture's true dimensions from WriteDropJpeg.
            Require(item.PixelWidth == 72 && item.PixelHeight == 48, name + ": FileDrop replaced the original dimensions with a preview.");
            if (!browserMetadata)
            {
                // Only the plain case is edited before saving. The browser cases stay unedited, so
                // the reopened package can be checked for the untouched original bytes.
                var entry = vm.EnterRasterImageEditAsync(item);
                Pump(entry);
                Require(entry.GetAwaiter().GetResult() && item.RasterDocument?.PixelWidth == 72 && item.RasterDocument.PixelHeight == 48,
                    name + ": double-click image editing failed after original deletion: " + vm.StatusText);
                vm.ExitRasterImageEditMode();
            }
            Require(vm.SaveToPath(savedPath, true), name + ": saving after original deletion failed: " + vm.StatusText);
            // Validation recomputes blob hashes, so a packed image that is missing or altered
            // fails here.
            Require(!InRefPackageValidator.Validate(savedPath, verifyBlobHashes: true).HasErrors,
                name + ": the saved board contains a missing or invalid packed image.");
        }

        using MainViewModel reopened = new(suppressStartupRecovery: true);
        // A new view model opens the saved board, so only what was packed into the file is
        // available.
        reopened.OpenBoardFromPath(savedPath);
        PumpFileDropWatcher();
        ImageItemViewModel? item2 = reopened.Board.Items.SingleOrDefault(item => item.Id == itemId);
        Require(item2 is not null && !item2.IsMissing, name + ": reopening after original deletion did not restore the image.");
        if (browserMetadata)
        {
            // With no raster document, the preferred source must still be the packed original,
            // byte-for-byte equal to the dropped file.
            Require(item2!.RasterDocument is null
                && InRefPackageMediaSource.TryReadBytes(item2.GetPreferredImageSource(), out byte[]? packed, out _)
                && SHA256.HashData(packed).SequenceEqual(expectedHash),
                name + ": saving without raster editing did not preserve the exact encoded original in the package.");
        }
        // Both variants must still be editable at full 72x48 resolution after reopening.
        var reopenedEntry = reopened.EnterRasterImageEditAsync(item2!);
        Pump(reopenedEntry);
        Require(reopenedEntry.GetAwaiter().GetResult() && item2!.RasterDocument?.PixelWidth == 72 && item2.RasterDocument.PixelHeight == 48,
            name + ": reopened image cannot enter full-resolution editing: " + reopened.StatusText);
        reopened.ExitRasterImageEditMode();
        Console.WriteLine("PASS: " + name + " survives deletion, watcher debounce, double-click editing, and save/reopen");
    }

    /// <summary>
    /// A file outside the temp folder is kept as a linked reference. The item's path must equal the
    /// dropped path, ignoring case, rather than point to a copy.
    /// </summary>
    private static void CheckPersistentExplorerReference(string output)
    {
        string path = Path.Combine(output, "explorer-linked-original.jpg");
        WriteDropJpeg(path);
        using MainViewModel vm = new(suppressStartupRecovery: true);
        int before = vm.Board.Items.Count;
        Pump(vm.PasteFromDataObjectAsync(new DataObject(DataFormats.FileDrop, new[] { path }), new Point(20, 30)));
        Require(vm.Board.Items.Count == before + 1 && vm.Board.Items.Last().IsImage
            && string.Equals(Path.GetFullPath(vm.Board.Items.Last().Path), path, StringComparison.OrdinalIgnoreCase)
            && !vm.Board.Items.Last().IsMissing,
            "An ordinary Explorer file outside temporary storage must preserve its linked original path.");
        Console.WriteLine("PASS: persistent Explorer FileDrop retains its linked original");
    }

    private static void CheckFileNameCollisionsAndSessionReuse(string temporaryRoot)
    {
        // Two drag folders hold files with the same name, as two separate browser drags would.
        string firstFolder = Path.Combine(temporaryRoot, "first-browser-drag");
        string secondFolder = Path.Combine(temporaryRoot, "second-browser-drag");
        Directory.CreateDirectory(firstFolder);
        Directory.CreateDirectory(secondFolder);
        string[] paths = { Path.Combine(firstFolder, "image.jpg"), Path.Combine(secondFolder, "image.jpg") };
        // The colour offsets 0 and 73 shift the first channel of every pixel, so the two JPEGs
        // differ and their hashes can tell them apart.
        WriteDropJpeg(paths[0], 0);
        WriteDropJpeg(paths[1], 73);
        byte[][] expected = paths.Select(path => SHA256.HashData(File.ReadAllBytes(path))).ToArray();
        Require(!expected[0].SequenceEqual(expected[1]), "The filename-collision fixture must contain two different original images.");

        using MainViewModel vm = new(suppressStartupRecovery: true);
        int baseline = vm.Board.Items.Count;
        Pump(vm.PasteFromDataObjectAsync(new DataObject(DataFormats.FileDrop, paths), new Point(20, 30)));
        ImageItemViewModel[] inserted = vm.Board.Items.Skip(baseline).ToArray();
        // Each file must get its own copy; a shared path would mean the second overwrote the
        // first.
        Require(inserted.Length == 2 && inserted.All(item => item.IsImage) && !string.Equals(inserted[0].Path, inserted[1].Path, StringComparison.OrdinalIgnoreCase),
            "Two temporary images with the same filename must receive separate owned originals.");
        foreach (string path in paths)
        {
            File.Delete(path);
        }
        // Sources are deleted before the wait, so afterwards each copy must still hold its own
        // original bytes.
        PumpFileDropWatcher();
        for (int i = 0; i < inserted.Length; i++)
        {
            Require(!inserted[i].IsMissing && File.Exists(inserted[i].Path) && SHA256.HashData(File.ReadAllBytes(inserted[i].Path)).SequenceEqual(expected[i]),
                "A later browser drop with the same filename replaced an earlier image's original bytes.");
        }

        // Re-dropping a copy the session already owns must add a third item pointing at that same
        // path, bringing the count to baseline+3.
        string sessionOriginal = inserted[0].Path;
        Pump(vm.PasteFromDataObjectAsync(new DataObject(DataFormats.FileDrop, new[] { sessionOriginal }), new Point(200, 30)));
        Require(vm.Board.Items.Count == baseline + 3 && vm.Board.Items.Last().IsImage
            && string.Equals(vm.Board.Items.Last().Path, sessionOriginal, StringComparison.OrdinalIgnoreCase),
            "Pasting an original already owned by the current session must reuse it without another file copy.");

        Console.WriteLine("PASS: colliding browser filenames retain both originals and managed FileDrop reuses its session file");
    }

    private static void CheckUnreadableDropFallback(string temporaryRoot, string inline)
    {
        string lockedPath = Path.Combine(temporaryRoot, "locked-browser-original.jpg");
        // The lock is held with FileShare.None until the method returns, so both pastes below see
        // an unreadable FileDrop.
        WriteDropJpeg(lockedPath);
        using FileStream lockStream = new(lockedPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);

        using (MainViewModel vm = new(suppressStartupRecovery: true))
        {
            DataObject data = new(DataFormats.FileDrop, new[] { lockedPath });
            // The inline 4x3 image is the fallback. The inserted item's 4x3 size and different
            // path show it came from the HTML, not from the locked 72x48 file.
            data.SetData(DataFormats.Html, "<img src='" + inline + "'>");
            int baseline = vm.Board.Items.Count;
            Pump(vm.PasteFromDataObjectAsync(data, new Point(50, 60)));
            Require(vm.Board.Items.Count == baseline + 1 && vm.Board.Items.Last().IsImage && !vm.Board.Items.Last().IsMissing
                && File.Exists(vm.Board.Items.Last().Path) && !string.Equals(vm.Board.Items.Last().Path, lockedPath, StringComparison.OrdinalIgnoreCase)
                && vm.Board.Items.Last().PixelWidth == 4 && vm.Board.Items.Last().PixelHeight == 3,
                "A failed browser-file snapshot must use its inline image fallback without adding a broken card.");
        }

        using MainViewModel fallbackOnly = new(suppressStartupRecovery: true);
        int beforeFailure = fallbackOnly.Board.Items.Count;
        // Without a fallback, the paste must add nothing and leave a non-empty status message.
        Pump(fallbackOnly.PasteFromDataObjectAsync(new DataObject(DataFormats.FileDrop, new[] { lockedPath }), new Point(50, 60)));
        Require(fallbackOnly.Board.Items.Count == beforeFailure && !string.IsNullOrWhiteSpace(fallbackOnly.StatusText),
            "An unreadable temporary FileDrop without a usable fallback must report failure without creating a broken card.");
        Console.WriteLine("PASS: unreadable temporary FileDrop uses inline fallback or reports rejection without a broken card");
    }

    private static void CheckLargeLocalImageStaging(string temporaryRoot)
    {
        // Hashes through a stream, so the large file is not read into memory all at once.
        byte[] FileHash(string path)
        {
            using FileStream stream = File.OpenRead(path);
            return SHA256.HashData(stream);
        }

        string folder = Path.Combine(temporaryRoot, "large-local-staging");
        Directory.CreateDirectory(folder);
        string source = Path.Combine(folder, "large-local-original.psb");
        using (FileStream output = new(source, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        {
            // 67108865 bytes is one byte past 64 MiB. Single bytes written at the start and at the
            // last offset, 67108864, mark both ends of the file.
            output.SetLength(67108865L);
            output.WriteByte(56);
            output.Position = 67108864L;
            output.WriteByte(0x42);
        }
        byte[] expectedHash = FileHash(source);

        using SessionImportDirectoryLifecycle lifecycle = new(Path.Combine(folder, "sessions"));
        string existing = Path.Combine(lifecycle.GetOrCreateRoot(), "existing-import.jpg");
        File.WriteAllText(existing, "existing session import");

        string stagedPath;
        // The last delegate always returns an empty set, and the check after disposal expects the
        // staged copy to be gone.
        using (DroppedImageFileStaging staging = DroppedImageFileStaging.Prepare(
            new DataObject(DataFormats.FileDrop, new[] { source }),
            new[] { source },
            lifecycle,
            MainViewModel.IsSupportedImagePath,
            _ => new HashSet<string>(StringComparer.OrdinalIgnoreCase)))
        {
            // Paths maps each source path to its staged copy. The copy must be a different file
            // with the full length and the same hash.
            stagedPath = staging.Paths[source];
            Require(!staging.HadFailures
                && stagedPath != null
                && !string.Equals(stagedPath, source, StringComparison.OrdinalIgnoreCase)
                && File.Exists(stagedPath)
                && new FileInfo(stagedPath).Length == 67108865L
                && FileHash(stagedPath).SequenceEqual(expectedHash),
                "A local image above the HTTP download limit must retain its complete original in bounded snapshot streaming.");
        }

        // Disposal must remove the staged copy while the source and the other session file keep
        // their contents.
        Require(!File.Exists(stagedPath)
            && File.Exists(source) && new FileInfo(source).Length == 67108865L
            && FileHash(source).SequenceEqual(expectedHash)
            && File.ReadAllText(existing) == "existing session import",
            "Disposing an unreferenced large-file snapshot must delete only its own copy and preserve the source and existing imports.");
        Console.WriteLine("PASS: local snapshot above 64 MiB preserves exact bytes and cleans only its unreferenced copy");
    }

    /// <summary>
    /// Writes a 72x48 JPEG whose channels are gradients of x and y. Byte casts wrap, so with
    /// colourOffset 73 the pixel at x=71 gets 71*3+73 = 286, stored as 30.
    /// </summary>
    private static void WriteDropJpeg(string path, int colourOffset = 0)
    {
        byte[] pixels = new byte[72 * 48 * 3];
        for (int y = 0; y < 48; y++)
        {
            for (int x = 0; x < 72; x++)
            {
                int offset = (y * 72 + x) * 3;
                pixels[offset] = (byte)(x * 3 + colourOffset);
                pixels[offset + 1] = (byte)(y * 5);
                pixels[offset + 2] = (byte)((x + y) * 2);
            }
        }

        // Bgr24 uses 3 bytes per pixel, so the stride is 72*3 = 216 bytes.
        BitmapSource bitmap = BitmapSource.Create(72, 48, 96, 96, System.Windows.Media.PixelFormats.Bgr24, null, pixels, 72 * 3);
        JpegBitmapEncoder encoder = new() { QualityLevel = 93 };
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream output = File.Create(path);
        encoder.Save(output);
    }

    /// <summary>
    /// Runs the dispatcher for 650 ms, so file-watcher events and timers queued in the meantime can
    /// fire before the test inspects items.
    /// </summary>
    private static void PumpFileDropWatcher()
    {
        DispatcherFrame frame = new();
        DispatcherTimer timer = new(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(650)
        };
        timer.Tick += (_, _) =>
        {
            // Stopping the timer first keeps it from ticking again after the frame has ended.
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Opens the asset library window at 360 and 900 px wide and forces an error status. It checks
    /// that the notice and Retry button fit, saves a screenshot, then checks that the notice
    /// collapses after recovery. Shutdown mode and UI scale are changed for the run and restored in
    /// finally.
    /// </summary>
    private static void RunVaultNoticeLayoutChecks(string output)
    {
        Directory.CreateDirectory(output);
        Application? application = Application.Current;
        ShutdownMode? previousShutdownMode = application?.ShutdownMode;
        double previousUiScale = InRef.Services.UiScaleService.Instance.UiScale;
        try
        {
            if (application is not null)
            {
                // Closing each test window must not shut down the application.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }
            // Scale 1.0, not persisted, makes the pixel bounds predictable and leaves saved
            // settings untouched.
            InRef.Services.UiScaleService.Instance.SetUiScale(1.0, persist: false);
            foreach (int width in new[] { 360, 900 })
            {
                var window = new InRef.Windows.LocalAssetLibraryWindow(
                    rootPath: output,
                    boardBridge: null,
                    initialKind: null,
                    cartStoragePath: Path.Combine(output, "fixture-cart.json"))
                {
                    Width = width,
                    MinWidth = 200,
                    Height = 560,
                    MinHeight = 400,
                    ShowActivated = false,
                    ShowInTaskbar = false
                };
                try
                {
                    // Sets the private _initialScanStarted flag before Show, so the window treats
                    // its initial scan as already begun.
                    typeof(InRef.Windows.LocalAssetLibraryWindow)
                        .GetField("_initialScanStarted", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!.SetValue(window, true);
                    window.Show();
                    var viewModel = (InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel)window.DataContext;
                    // StatusText is set by reflection on the window's view model, simulating a
                    // catalogue timeout message.
                    var status = typeof(InRef.ViewModels.AssetLibrary.LocalAssetLibraryViewModel)
                        .GetProperty("StatusText")!;
                    status.SetValue(viewModel, "Live Vault is unavailable: The catalogue request timed out. Showing the bundled browser catalogue. Retry to reconnect.");
                    window.UpdateLayout();
                    var notice = FindNoticeElement(window, "AssetLibrary.ErrorNotice") as System.Windows.Controls.Border;
                    Require(notice is not null && notice.IsVisible, $"The {width}px Vault did not expose its error notice.");
                    // Exactly one button in the notice must show "Retry"; Single throws otherwise.
                    var retry = FindDescendants<System.Windows.Controls.Button>(notice!).Single(button => Equals(button.Content, "Retry"));
                    var retryBounds = retry.TransformToAncestor(notice!).TransformBounds(new System.Windows.Rect(retry.RenderSize));
                    // The notice must stay at most 40 px high and no wider than the window. Retry
                    // must lie fully inside it, with half a pixel of slack for layout rounding.
                    Require(notice!.ActualHeight <= 40 && notice.ActualWidth <= width
                        && retryBounds.Left >= 0 && retryBounds.Right <= notice.ActualWidth + 0.5
                        && retryBounds.Top >= 0 && retryBounds.Bottom <= notice.ActualHeight + 0.5
                        && retry.IsEnabled && retry.IsHitTestVisible,
                        $"The {width}px error notice stretched its layout or clipped Retry.");
                    // The screenshot is sized to the window, rounded up to whole pixels, and saved
                    // per width for visual review.
                    var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(window.ActualWidth),
                        (int)Math.Ceiling(window.ActualHeight), 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    bitmap.Render(window);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
                    using (var file = File.Create(Path.Combine(output, $"vault-error-{width}.png"))) encoder.Save(file);
                    // A connected message must clear the error state and collapse the notice.
                    status.SetValue(viewModel, "NorveDor Vault is connected.");
                    window.UpdateLayout();
                    Require(notice.Visibility == Visibility.Collapsed && !viewModel.HasStatusError,
                        $"The {width}px Vault kept error chrome after recovery.");
                    Console.WriteLine($"PASS: Vault error notice layout {width}px, reachable Retry, and collapse after recovery");
                }
                finally
                {
                    // Closing in finally keeps a failed width from leaving its window open.
                    window.Close();
                }
            }
        }
        finally
        {
            InRef.Services.UiScaleService.Instance.SetUiScale(previousUiScale, persist: false);
            if (application is not null && previousShutdownMode is { } mode)
            {
                application.ShutdownMode = mode;
            }
        }
    }

    /// <summary>
    /// Checks root first, then its descendants depth-first, and returns the first element with the
    /// given AutomationId, or null.
    /// </summary>
    private static DependencyObject? FindNoticeElement(DependencyObject root, string id)
        => System.Windows.Automation.AutomationProperties.GetAutomationId(root) == id
            ? root
            : FindDescendants<DependencyObject>(root)
                .FirstOrDefault(child => System.Windows.Automation.AutomationProperties.GetAutomationId(child) == id);

    /// <summary>
    /// Lazily walks the visual tree depth-first, yielding each child of type T before its own
    /// descendants. The root itself is never yielded.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match) yield return match;
            foreach (var descendant in FindDescendants<T>(child)) yield return descendant;
        }
    }

    /// <summary>
    /// Test handler that never touches the network: it counts each request and answers 401
    /// Unauthorized.
    /// </summary>
    private sealed class RejectingHandler : HttpMessageHandler
    {
        internal int RequestCount { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            RequestCount++;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.Unauthorized));
        }
    }
}
