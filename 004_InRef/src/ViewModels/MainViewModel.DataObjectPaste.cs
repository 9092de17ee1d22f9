/*
 * Turns clipboard and drag-and-drop data into board items, and also applies the disk cache cap,
 * clears caches and tracks the pointer position used as the paste anchor. PasteFromDataObjectAsync
 * tries the data's representations in a fixed priority: native InRef payload, dropped board files,
 * dropped media, explicit code, inferred code, tables, bitmaps, HTML images or video links, then
 * URL or plain text. The first representation that yields a result returns.
 * GetPreferredClipboardDataObject picks between the system clipboard and the internally kept copy,
 * using the age and sequence number recorded at copy time. The download paths share
 * _clipboardPasteLifetime for cancellation, recheck the destination tab after every await, and
 * delete downloaded files that end up unused.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>Persist and apply the disk cache cap (in gigabytes).</summary>
    public void SetDiskCacheMaxGB(int gb)
    {
        // Out-of-range input is clamped rather than rejected, so 0 becomes 1 GB and 5000 becomes
        // 1024 GB.
        gb = Math.Clamp(gb, 1, 1024);
        // The 1024L literal promotes the product to long before the next multiplications, so 1024
        // GB gives 1,099,511,627,776 bytes instead of overflowing int.
        _diskCache.SetMaxBytes(gb * 1024L * 1024L * 1024L);
        Raise(nameof(DiskCacheMaxBytes));
        // A failed preference save is swallowed, so the new cap still applies for the running
        // session even when it cannot be persisted.
        try { UserPreferencesService.Current.CacheDiskGB = gb; UserPreferencesService.Save(); } catch { }
    }

    /// <summary>
    /// Clears the streamer's in-memory cache and then the disk cache, and reports the outcome
    /// through StatusText instead of throwing.
    /// </summary>
    public void ClearCaches()
    {
        try
        {
            // If this first clear throws, the disk cache is left untouched and CacheBytes is not
            // raised, because control jumps straight to the catch.
            _streamer.Cache.Clear();
            _diskCache.ClearAll();
            StatusText = "Cache cleared.";
            Raise(nameof(CacheBytes));
        }
        catch (Exception ex)
        {
            StatusText = "Clear cache failed: " + ex.Message;
        }
    }

    /// <summary>
    /// Stores the last world-space pointer position so later pastes can land under the cursor, and
    /// forwards the same point to collaboration.
    /// </summary>
    public void UpdatePointerWorld(Point world)
    {
        _lastPointerWorld = world;
        UpdateCollaborationPointer(new CollaborationPoint(world.X, world.Y));
    }

    /// <summary>
    /// Until a pointer position has been recorded, pastes fall back to the centre of the viewport.
    /// </summary>
    private Point GetPasteAnchorWorld()
        => _lastPointerWorld ?? GetViewportCenterWorld();

    /// <summary>
    /// The default limit is 1 &lt;&lt; 20 = 1,048,576 characters, and the HTML readers below pass 4
    /// MiB instead.
    /// </summary>
    private static string ReadDataAsString(object? data, int maximumChars = 1 << 20)
        => ClipboardNativePayloadService.ReadDataAsString(data, maximumChars);

    /// <summary>
    /// Reports whether either InRef clipboard format is present. Clipboard access can throw, so any
    /// exception is treated as "no payload".
    /// </summary>
    private static bool HasInRefClipboardPayload(IDataObject? data)
    {
        if (data == null)
            return false;

        try
        {
            return data.GetDataPresent(ClipboardFormat_InRefSelectionV2)
                || data.GetDataPresent(ClipboardFormat_InRefItemsV1);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Chooses the data object a paste should read. The system clipboard wins when it carries InRef
    /// formats or structured table data. The internal copy is used only when the system clipboard
    /// is empty, or when the internal copy is still the newest clipboard content.
    /// </summary>
    private IDataObject? GetPreferredClipboardDataObject()
    {
        var systemData = ClipboardUtil.TryGetDataObject();
        var internalData = _internalClipboardData;

        // Explicit InRef items always win.
        if (HasInRefClipboardPayload(systemData))
            return systemData;

        // Structured table data keeps its system representation even while our own
        // clipboard data is fresh.
        if (ClipboardTableParser.HasStructuredTableData(systemData))
            return systemData;

        // With no system data, the internal copy is returned as is, which may also be null.
        if (systemData == null)
            return internalData;

        // If our own copy is still the freshest clipboard content, prefer it when available.
        if (HasInRefClipboardPayload(internalData))
        {
            // The internal copy is preferred only while it is inside InternalClipboardPreferWindow
            // and the clipboard sequence number still equals the one recorded at copy time,
            // meaning nothing has written the clipboard since. If either sequence number is
            // unavailable, the system data is used.
            var age = DateTime.UtcNow - _internalClipboardUtc;
            var seqNow = ClipboardUtil.TryGetSequenceNumber();
            if (age <= InternalClipboardPreferWindow
                && seqNow != null && _internalClipboardSequenceNumber != null && seqNow == _internalClipboardSequenceNumber)
                return internalData;
        }

        // systemData is non-null at this point, so this returns the system data.
        return systemData ?? internalData;
    }

    /// <summary>
    /// For a native payload, the answer is whether any item has the Image kind. Otherwise the
    /// decision is left to the empty-workspace drop policy.
    /// </summary>
    internal bool ContainsImagePasteData(IDataObject data)
    {
        if (TryReadNativeClipboardPayload(data, out var items, out _))
            return items.Any(item => item.Kind == (byte)ImageItemViewModel.BoardObjectKind.Image);

        return EmptyWorkspaceDropPolicy.CanCreateBoardFromImagePaste(data);
    }

    /// <summary>
    /// Flattens the per-&lt;img&gt; fallback groups into one list of distinct URLs. Duplicates are
    /// compared ordinally, so the comparison is case-sensitive, and the first occurrence is kept.
    /// </summary>
    internal static List<string> ExtractImageUrlsFromHtml(string html)
        => BrowserImageClipboardParser.ExtractImageSourceGroups(html)
            .SelectMany(group => group)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    /// <summary>
    /// CRLF and lone CR are normalized to LF first, so the newline test and the line split below
    /// treat Windows and old Mac line endings alike.
    /// </summary>
    private ImageItemViewModel? AddPlainTextAsNoteOrText(string text, Point anchorWorld)
    {
        // Normalize
        text = (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
        var hasNewlines = text.Contains('\n');
        // Text containing any newline, or longer than 80 characters, becomes a note. For example,
        // a single 81-character line becomes a note, while an 80-character line stays a text item.
        var isLongText = text.Length > 80;

        // The board item quota is checked before anything is created, and the action label matches
        // the kind of item that would be made.
        if (!EnsureCanCreateBoardItems(1, hasNewlines || isLongText ? "paste a note" : "paste text"))
            return null;

        if (hasNewlines || isLongText)
        {
            var note = AddNoteAtWorld(anchorWorld);
            // Only trailing whitespace is trimmed for notes, so leading indentation on the first
            // line survives.
            note.NoteTitleText = text.TrimEnd();

            var lines = note.NoteTitleText.Split('\n');
            int maxLen = lines.Length == 0 ? 0 : lines.Max(l => l.Length);

            // The note is sized from its content. A longest line of 50 characters over 3 lines
            // gives w = 220 + 400 = 620 and h = 140 + 66 = 206. Width reaches its 900 limit at 85
            // characters, and height reaches its limit at 35 lines (140 + 770 = 910, clamped to
            // 900).
            int w = Math.Clamp(220 + maxLen * 8, 240, 900);
            int h = Math.Clamp(140 + lines.Length * 22, 160, 900);

            note.SetVirtualPixelSize(w, h);
            StatusText = "Pasted note";
            ShowTransientStatus("Pasted note");
            return note;
        }

        var t = AddTextAtWorld(anchorWorld);
        // Short single-line text is trimmed at both ends, unlike the note path.
        t.TextContent = text.Trim();
        StatusText = "Pasted text";
        ShowTransientStatus("Pasted text");
        return t;
    }

    public bool CopyCodeBlockText(ImageItemViewModel item)
    {
        // Returns false for null items and for items that are not code blocks, without any status
        // message.
        if (item?.IsCodeBlock != true)
            return false;

        var source = item.TextContent ?? string.Empty;
        if (source.Length == 0)
        {
            StatusText = "Nothing to copy from this code block.";
            ShowTransientStatus(StatusText, 1800);
            return false;
        }

        // The data object is placed with copy: true. A failure is reported as a busy clipboard,
        // and the method returns false.
        if (!ClipboardUtil.TrySetDataObject(CreateCodeBlockClipboardDataObject(source, item.CodeLanguage), copy: true))
        {
            StatusText = "Failed to copy code. The Windows clipboard is busy.";
            ShowTransientStatus(StatusText, 3200, isWarning: true);
            return false;
        }

        var status = "Copied " + item.CodeLanguageDisplayName + " code";
        StatusText = status;
        ShowTransientStatus(status);
        return true;
    }

    /// <summary>
    /// Builds one data object carrying the code as plain Unicode text, as an HTML rendering and as
    /// editor metadata, so each target application can pick the richest form it understands.
    /// </summary>
    internal static DataObject CreateCodeBlockClipboardDataObject(string source, string language)
    {
        var data = new DataObject();
        data.SetData(DataFormats.UnicodeText, source);
        data.SetData(DataFormats.Html, CodeBlockClipboardParser.CreateCodeHtml(source, language));

        // VS Code aliases make the copied snippet recognizable when pasted back into an editor.
        var metadata = CodeBlockClipboardParser.CreateEditorMetadata(language);
        // The same metadata is stored under both format names shown.
        data.SetData("vscode-editor-data", metadata);
        data.SetData("application/vnd.code.copyMetadata", metadata);
        return data;
    }

    public async Task PasteFromDataObjectAsync(IDataObject? data, Point anchorWorld)
    {
        if (data == null)
            return;

        // 0) Native structured clipboard payload.
        if (TryReadNativeClipboardPayload(data, out var nativeItems, out var nativeLinks))
        {
            // A native payload is pasted as is, together with its links, and no other format is
            // consulted.
            PasteClipboardItemsAt(nativeItems, anchorWorld, nativeLinks);
            return;
        }

        // 1) Files (drop / explorer)
        var files = Array.Empty<string>();
        // The shell path list is only read when it is a string[]. A drop of more than 256 paths
        // leaves files empty, so the paste falls through to the other formats.
        if (data.GetDataPresent(DataFormats.FileDrop) && data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            // Cap the shell payload before normalization or filesystem probes. An unexpectedly
            // enormous native file drop should be rejected in constant time rather than after
            // retaining and probing every path it advertises.
            if (paths.Length <= 256)
            {
                // Paths that fail normalization are dropped, and only paths that exist as files at
                // this moment are kept.
                files = paths
                    .Select(path => ClipboardExternalInputPolicy.TryNormalizeLocalFileDropPath(path, out var normalized)
                        ? normalized
                        : null)
                    .Where(path => path != null)
                    .Select(path => path!)
                    .Where(File.Exists)
                    .ToArray();
            }
        }

        // Recognized InRef packages and PureRef scenes are collected separately, because they are
        // imported as whole boards.
        var boardFiles = files
            .Where(path => InRefProjectFormat.IsPackagePath(path) || PureRefSceneImportService.IsPureRefScenePath(path))
            .ToArray();
        if (boardFiles.Length > 0)
        {
            // Board files are complete board documents, not ordinary media to copy into the
            // current canvas. Mixing them with arbitrary files would make the user's intent
            // ambiguous, so require exactly one recognized board for this path.
            if (boardFiles.Length != 1 || files.Length != 1)
            {
                // This branch runs for any drop other than a single board file. For example, one
                // .pur scene plus one .png gives boardFiles.Length 1 and files.Length 2, so it is
                // refused.
                StatusText = "Drop one InRef or PureRef board at a time. Board files cannot be mixed with media files in the same drop.";
                ShowTransientStatus(StatusText, 3600, isWarning: true);
                return;
            }

            if (PureRefSceneImportService.IsPureRefScenePath(boardFiles[0]))
            {
                // PureRef scenes go through the scene importer, and only its failure message is
                // surfaced. InRef packages are appended to the board.
                var imported = await AppendPureRefSceneAsync(boardFiles[0], anchorWorld);
                if (!imported.Success) StatusText = imported.Message;
            }
            else
                await AppendBoardFromPackageAsync(boardFiles[0], anchorWorld);
            return;
        }

        // Explicitly tagged code formats take priority over tables and every text interpretation.
        if (CodeBlockClipboardParser.TryParseExplicit(data, out var explicitCode))
        {
            AddCodeBlockAtWorld(anchorWorld, explicitCode.Code, explicitCode.Language);
            return;
        }

        bool hasTableFormat = data.GetDataPresent(DataFormats.CommaSeparatedValue);
        string? unicodeTextPreview = data.GetDataPresent(DataFormats.UnicodeText)
            ? ReadDataAsString(data.GetData(DataFormats.UnicodeText))
            : null;
        // Text that starts with '[' and contains "Kind" is treated as possible native JSON. Code
        // inference is skipped for it, so the JSON branch in the text path can try to read it.
        bool looksLikeNativeJson = unicodeTextPreview?.TrimStart().StartsWith("[", StringComparison.Ordinal) == true
            && unicodeTextPreview.Contains("\"Kind\"", StringComparison.Ordinal);
        // HTML is read with a 4 MiB limit, and counts as table data only when the parser actually
        // finds a table in it.
        if (!hasTableFormat && data.GetDataPresent(DataFormats.Html))
        {
            // Only parse an HTML fragment when it actually contains a table. Rich text,
            // browser HTML and many image clipboards share this format.
            hasTableFormat = ClipboardTableParser.TryParseHtml(
                ReadDataAsString(data.GetData(DataFormats.Html), 4 * 1024 * 1024),
                out _);
        }

        // Copied source code must be recognized before falling through to the plain-text
        // path. Tables take priority so spreadsheet/HTML table data retains its existing behavior.
        if (!hasTableFormat && !looksLikeNativeJson
            && CodeBlockClipboardParser.TryParseInferred(data, out var code))
        {
            // Inferred code is used only when neither a table nor native-looking JSON was
            // detected.
            AddCodeBlockAtWorld(anchorWorld, code.Code, code.Language);
            return;
        }

        // Structured tables from Excel / Google Sheets / CSV become one native table item.
        if (ClipboardTableParser.TryParse(data, out var tableData))
        {
            if (!EnsureCanCreateBoardItems(1, "paste a table"))
                return;

            // Rows and columns come from the parsed table. The status appends a note when the
            // parser trimmed the data to its supported size.
            AddTableAtWorld(anchorWorld, tableData.RowCount, tableData.ColumnCount, tableData.FlattenedCells(), tableData.HasHeaderRow);
            var status = $"Pasted table ({tableData.RowCount} x {tableData.ColumnCount})"
                + (tableData.WasTruncated ? " - trimmed to the supported size" : string.Empty);
            StatusText = status;
            ShowTransientStatus(status);
            return;
        }

        // Set when staging some dropped images failed. Later paths read it to report the failure
        // instead of pasting the text that came with the drop.
        bool hadUnavailableDroppedImages = false;

        // Stage dropped images into the session import folder so they survive the source
        // being moved or deleted after the drop.
        if (files.Length > 0)
        {
            // Only supported media files count toward the quota check, so unsupported files in the
            // drop neither consume quota nor block it.
            int supportedDroppedCount = files.Count(f =>
                IsSupportedImagePath(f) || IsSupportedVideoPath(f) ||
                IsSupportedModelPath(f) || IsSupportedAudioPath(f));
            if (supportedDroppedCount > 0 && !EnsureCanCreateBoardItems(supportedDroppedCount, "add dropped files"))
                return;

            // The staging object is disposed at the end of this block through using. Its Paths map
            // gives, for each dropped file, a staged copy or null.
            using var droppedImageFiles = DroppedImageFileStaging.Prepare(
                data,
                files,
                _sessionImports,
                IsSupportedImagePath,
                FindReferencedSessionImports);
            hadUnavailableDroppedImages = droppedImageFiles.HadFailures;

            // The tab is captured before the loop. After every await the loop stops silently if
            // the user switched tabs or closed this one, so items never land on the wrong board.
            var destinationTab = ActiveBoardTab;
            Board.ClearSelection();

        // Each added item shifts the next one by (40, 40), giving a diagonal cascade from the
        // anchor.
        var p = anchorWorld;
        int addedVideos = 0;
        int addedModels = 0;
        int addedAudio = 0;
        var addedImageItems = new List<ImageItemViewModel>();

            foreach (var f in files)
            {
            if (!ReferenceEquals(destinationTab, ActiveBoardTab) || !BoardTabs.Contains(destinationTab))
                return;

            if (IsSupportedImagePath(f))
            {
                // A null staged path means this image could not be staged, so it is skipped. The
                // failure is already recorded in HadFailures.
                var stageablePath = droppedImageFiles.Paths[f];
                if (stageablePath == null)
                    continue;

                // Photoshop documents are decoded asynchronously and can be cancelled by the paste
                // lifetime token. Other images are added synchronously, titled with the file name
                // without extension.
                var it = IsPhotoshopDocumentPath(f)
                    ? await AddPhotoshopImageAsync(stageablePath, p, _clipboardPasteLifetime.Token)
                    : AddImage(stageablePath, p, Path.GetFileNameWithoutExtension(f));
                if (!ReferenceEquals(destinationTab, ActiveBoardTab) || !BoardTabs.Contains(destinationTab))
                    return;
                if (it != null)
                {
                    // The cascade advances only when an item was actually created, so failed
                    // images leave no gaps.
                    p = new Point(p.X + 40, p.Y + 40);
                    addedImageItems.Add(it);
                }
            }
            else if (IsSupportedVideoPath(f))
            {
                // Videos are added only if the path parses as a video source, and the cascade
                // advances only then.
                if (VideoUrlParser.TryParse(f, out var videoSource))
                {
                    AddVideoFromParsedSource(videoSource, p);
                    p = new Point(p.X + 40, p.Y + 40);
                    addedVideos++;
                }
            }
            else if (IsSupportedModelPath(f))
            {
                // A model is always counted and the cascade always advances after the await,
                // whatever AddModelAsync produced.
                await AddModelAsync(f, p);
                p = new Point(p.X + 40, p.Y + 40);
                addedModels++;
            }
            else if (IsSupportedAudioPath(f))
            {
                    AddAudio(f, p);
                    p = new Point(p.X + 40, p.Y + 40);
                    addedAudio++;
                }
            }

            // Two or more images are rearranged into a compact grid around the anchor, but only if
            // the original tab is still active.
            if (addedImageItems.Count >= 2 && ReferenceEquals(destinationTab, ActiveBoardTab) && BoardTabs.Contains(destinationTab))
                destinationTab.Board.ArrangeImportedImagesInCompactGrid(addedImageItems, anchorWorld);

            // Produces messages such as "Added 2 image(s) and 1 video(s)." with categories joined
            // by " and ".
            var parts = new List<string>(4);
            if (addedImageItems.Count > 0) parts.Add($"{addedImageItems.Count} image(s)");
            if (addedVideos > 0) parts.Add($"{addedVideos} video(s)");
            if (addedModels > 0) parts.Add($"{addedModels} 3D model(s)");
            if (addedAudio > 0) parts.Add($"{addedAudio} audio clip(s)");
            // When nothing was added, execution continues to the bitmap, HTML and text formats
            // below.
            if (parts.Count > 0)
            {
                var added = "Added " + string.Join(" and ", parts) + ".";
                if (hadUnavailableDroppedImages)
                    added += " Some dropped images could not be loaded.";
                StatusText = added;
                ShowTransientStatus(added);
                return;
            }
        }

        // A bitmap is accepted when each side is between 1 and 32768 pixels and the total is at
        // most 268,435,456 pixels. For example, 16384 x 16384 is exactly the limit and is
        // accepted, while 32768 x 32768 passes the side checks but fails the total.
        if (data.GetDataPresent(DataFormats.Bitmap)
            && data.GetData(DataFormats.Bitmap) is BitmapSource bmp)
        {
            if (bmp.PixelWidth > 0 && bmp.PixelWidth <= 32768
                && bmp.PixelHeight > 0 && bmp.PixelHeight <= 32768
                && (long)bmp.PixelWidth * bmp.PixelHeight <= 256L * 1024 * 1024)
            {
                // A null result ends the paste without a status message.
                if (AddBitmapAsImage(bmp, anchorWorld) is null)
                    return;
                StatusText = "Pasted image";
                ShowTransientStatus("Pasted image");
                return;
            }
            else
            {
                StatusText = "Clipboard image is too large.";
                ShowTransientStatus(StatusText, 2400, isWarning: true);
                return;
            }
        }

        if (data.GetDataPresent(DataFormats.Html))
        {
            var htmlClipboard = ReadDataAsString(data.GetData(DataFormats.Html), 4 * 1024 * 1024);
            if (!string.IsNullOrWhiteSpace(htmlClipboard))
            {
                var imageGroups = BrowserImageClipboardParser.ExtractImageSourceGroups(htmlClipboard);
                var urls = imageGroups.SelectMany(group => group).ToArray();
                // A URL anywhere in the HTML that parses as a video becomes one embedded video,
                // taking precedence over all image groups.
                if (VideoUrlParser.TryParseAny(out var videoSource, urls))
                {
                    if (!EnsureCanCreateBoardItems(1, "embed a video"))
                        return;

                    var videoBoardItem = AddVideoFromParsedSource(videoSource, anchorWorld);
                    var status = $"Embedded {videoBoardItem.VideoProviderLabel} video · double-click to play";
                    StatusText = status;
                    ShowTransientStatus(status);
                    return;
                }
                if (imageGroups.Count > 0)
                {
                    // Several URLs inside one <img> tag are fallback representations of the
                    // same picture. Try the group's addresses in order; never display that
                    // group twice.
                    var p = anchorWorld;
                    var addedImages = new List<ImageItemViewModel>();
                    var destinationTab = ActiveBoardTab;

                    // All image groups share one 25-second budget linked to the paste lifetime, so
                    // closing or cancelling the paste also stops the downloads.
                    var linkedDownloadTimeout = CancellationTokenSource.CreateLinkedTokenSource(_clipboardPasteLifetime.Token);
                    linkedDownloadTimeout.CancelAfter(TimeSpan.FromSeconds(25));
                    StatusText = "Loading browser image...";
                    ShowTransientStatus(StatusText, 25000);

                    try
                    {
                        foreach (var sources in imageGroups)
                        {
                            // The quota is checked before each group, so a large HTML clipboard
                            // stops adding images once the board is full.
                            if (!CanCreateBoardItems(1))
                                break;

                            string? local = null;
                            foreach (var candidateUrl in sources)
                            {
                                // When a group has fallbacks, each candidate gets at most 8
                                // seconds, which leaves time for the next address inside the outer
                                // 25-second budget.
                                using var candidateDownload = CancellationTokenSource.CreateLinkedTokenSource(linkedDownloadTimeout.Token);
                                // A candidate address may still point at an unsupported
                                // representation. Give a same-group fallback a bounded
                                // turn, while leaving the overall wait to the outer timeout.
                                if (sources.Count > 1)
                                    candidateDownload.CancelAfter(TimeSpan.FromSeconds(8));

                                local = await TryDownloadImageToLocalAsync(candidateUrl, candidateDownload.Token);
                                // Candidates are tried in order until one downloads or the overall
                                // budget runs out.
                                if (local != null || linkedDownloadTimeout.IsCancellationRequested)
                                    break;
                            }

                            // After the await, a cancelled paste or a changed tab discards the
                            // just-downloaded file and ends the paste.
                            if (_clipboardPasteLifetime.IsCancellationRequested
                                || !ReferenceEquals(destinationTab, ActiveBoardTab)
                                || !BoardTabs.Contains(destinationTab))
                            {
                                if (local != null)
                                    _sessionImports.TryDeleteOwnedFile(local);
                                return;
                            }

                            if (local != null && File.Exists(local))
                            {
                                // The quota is checked again after the download, because the board
                                // may have gained items during the await. The unused file is
                                // deleted and no more groups are tried.
                                if (!CanCreateBoardItems(1))
                                {
                                    _sessionImports.TryDeleteOwnedFile(local);
                                    break;
                                }

                                try
                                {
                                    addedImages.Add(AddImage(local, p));
                                }
                                catch
                                {
                                    // AddImage may have created an item before throwing, so the
                                    // file is deleted only when no item on any tab references its
                                    // path. The comparison ignores case. The exception is then
                                    // rethrown.
                                    if (!BoardTabs.Any(tab => tab.Board.Items.Any(item => string.Equals(item.Path, local, StringComparison.OrdinalIgnoreCase))))
                                        _sessionImports.TryDeleteOwnedFile(local);
                                    throw;
                                }
                                p = new Point(p.X + 40, p.Y + 40);
                            }
                        }

                        if (addedImages.Count >= 2 && ReferenceEquals(destinationTab, ActiveBoardTab) && BoardTabs.Contains(destinationTab))
                            destinationTab.Board.ArrangeImportedImagesInCompactGrid(addedImages, anchorWorld);

                        // Grouping and status happen only after every group was tried, so a
                        // partial success still reports the number of images added.
                        if (addedImages.Count > 0)
                        {
                            var status = $"Added {addedImages.Count} image(s).";
                            StatusText = status;
                            ShowTransientStatus(status);
                            return;
                        }

                        // If nothing downloaded but the data also advertises a supported image
                        // file drop, the paste reports a load failure instead of continuing to the
                        // text paths.
                        if (EmptyWorkspaceDropPolicy.HasSupportedImageFileDrop(data))
                        {
                            StatusText = "The clipboard image could not be loaded.";
                            ShowTransientStatus(StatusText, 2400, isWarning: true);
                            return;
                        }
                    }
                    finally
                    {
                        // The linked timeout source is disposed on every exit path, including the
                        // early returns and the rethrow above.
                        linkedDownloadTimeout.Dispose();
                    }
                }

                // The clipboard did contain an image element, but the source was a temporary
                // blob URL, a relative local path, or the network could not satisfy it. Do not
                // reinterpret that HTML as a web link or text.
                if (BrowserImageClipboardParser.HasImageElement(htmlClipboard))
                {
                    // Reached when the HTML had image elements but none produced an item. Stopping
                    // here keeps the markup from being pasted as a link or as text.
                    StatusText = "The browser image could not be downloaded. Try Copy image in your browser, then paste it here.";
                    ShowTransientStatus(StatusText, 3600, isWarning: true);
                    return;
                }
            }
        }

        // 3) Text (URL or plain)
        var urlCandidate = BrowserImageClipboardParser.ReadUrlCandidate(data);
        // A URL candidate from the data takes priority. Unicode text is read only when there is no
        // candidate, and ANSI text only when Unicode text is absent.
        string? txt = null;
        if (string.IsNullOrWhiteSpace(urlCandidate))
        {
            if (data.GetDataPresent(DataFormats.UnicodeText))
                txt = ReadDataAsString(data.GetData(DataFormats.UnicodeText));
            else if (data.GetDataPresent(DataFormats.Text))
                txt = ReadDataAsString(data.GetData(DataFormats.Text));
        }
        else
        {
            // A URL-only clipboard item often has no text-flavored representation. Keep it as
            // plain text before attempting the normal webpage/image download path.
            txt = urlCandidate;
        }

        if (!string.IsNullOrWhiteSpace(txt))
        {
            txt = txt.Trim();

            // JSON text that looks like a native payload is deserialized and normalized with
            // allowInternalPaths: false. Payloads arriving as plain text therefore cannot refer to
            // internal file paths.
            if (txt.StartsWith("[") && txt.Contains("\"Kind\""))
            {
                try
                {
                    // When deserialization throws or normalization rejects the payload, the text
                    // continues to the URL and plain-text handling below.
                    if (ClipboardExternalInputPolicy.TryNormalizeNativeClipboardPayload(
                            JsonSerializer.Deserialize<List<ClipboardItem>>(
                                txt,
                                ClipboardExternalInputPolicy.ClipboardJsonOptions),
                            null,
                            allowInternalPaths: false,
                            out var textPayload,
                            out _))
                    {
                        PasteClipboardItemsAt(textPayload, anchorWorld);
                        return;
                    }
                }
                catch { }
            }

            // Only URLs that pass public HTTP validation are downloaded. Anything else falls
            // through to the plain-text paste.
            if (ClipboardExternalInputPolicy.TryValidatePublicHttpUri(txt, out var validatedUri))
            {
                var txtUrl = validatedUri.AbsoluteUri;

                // Video page links become video items without an image download.
                if (TryAddVideoFromUrl(txtUrl, anchorWorld)) return;

                if (!EnsureCanCreateBoardItems(1, "add an image"))
                    return;

                // 2) Only image types: download to local file and add it.
                var destinationTab = ActiveBoardTab;
                // A single download gets the same 25-second limit, linked to the paste lifetime,
                // as the HTML image path.
                var pasteDownload = CancellationTokenSource.CreateLinkedTokenSource(_clipboardPasteLifetime.Token);
                pasteDownload.CancelAfter(TimeSpan.FromSeconds(25));
                StatusText = "Loading browser image...";
                ShowTransientStatus(StatusText, 25000);
                try
                {
                    var local = await TryDownloadImageToLocalAsync(txtUrl, pasteDownload.Token);
                    // After the await, a cancelled paste or a switched or closed tab deletes the
                    // downloaded file and ends the paste.
                    if (_clipboardPasteLifetime.IsCancellationRequested
                        || !ReferenceEquals(destinationTab, ActiveBoardTab)
                        || !BoardTabs.Contains(destinationTab))
                    {
                        if (local != null)
                            _sessionImports.TryDeleteOwnedFile(local);
                        return;
                    }
                    if (local != null && File.Exists(local))
                    {
                        // The quota is rechecked after the download, because items may have been
                        // added during the await.
                        if (!EnsureCanCreateBoardItems(1, "add an image"))
                        {
                            _sessionImports.TryDeleteOwnedFile(local);
                            return;
                        }

                        // On failure, the file is kept if any board item references it, otherwise
                        // it is deleted. The exception is then rethrown.
                        try { AddImage(local, anchorWorld); }
                        catch
                        {
                            if (!BoardTabs.Any(tab => tab.Board.Items.Any(item => string.Equals(item.Path, local, StringComparison.OrdinalIgnoreCase))))
                                _sessionImports.TryDeleteOwnedFile(local);
                            throw;
                        }
                        StatusText = "Added image";
                        ShowTransientStatus("Added image");
                        return;
                    }
                }
                finally
                {
                    // A failed download (null local) leaves this block without returning, so the
                    // URL text continues to the plain-text paste below.
                    pasteDownload.Dispose();
                }
            }

            // Dropped images that could not be loaded are reported instead of pasting
            // their accompanying text.
            if (hadUnavailableDroppedImages)
            {
                // This check runs before the plain-text paste, so a drop whose images failed
                // reports the failure instead of pasting the text that came with the dropped
                // images.
                ReportUnavailableDroppedImage();
                return;
            }

            // Text paste (note if long)
            AddPlainTextAsNoteOrText(txt, anchorWorld);
            // The plain-text paste is the last resort for any non-empty text. It becomes a note or
            // a text item as decided above.
            return;
        }

        if (hadUnavailableDroppedImages)
        {
            // Reached when there was no usable text. A failed image drop is still reported instead
            // of "Nothing to paste."
            ReportUnavailableDroppedImage();
            return;
        }

        StatusText = "Nothing to paste.";
        ShowTransientStatus("Nothing to paste.", 1800);
    }

    /// <summary>
    /// Shows a warning with a 3600 ms duration and points the user to the browser's Copy image
    /// action.
    /// </summary>
    private void ReportUnavailableDroppedImage()
    {
        StatusText = "The dropped image could not be loaded. " +
            "Try Copy image in your browser, then paste it here.";
        ShowTransientStatus(StatusText, 3600, isWarning: true);
    }
}
