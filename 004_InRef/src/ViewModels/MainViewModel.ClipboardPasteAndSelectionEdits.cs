using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Services;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Applies an internal copy buffer or an external Explorer/browser drop through one
    /// provenance-aware path. Empty-workspace dragged files create one Easel; public image URLs
    /// download only after this handler is already executing from a direct user Ctrl+V command.
    /// </summary>
    internal async Task PasteClipboardDataAsync(IDataObject data)
    {
        if (data is null)
        {
            StatusText = "Nothing to paste.";
            ShowTransientStatus("Nothing to paste.");
            return;
        }

        // Browser pastes can need a short network fetch. Account for it in the same rollback
        // transaction that would cover local image decoding and InRef-payload validation.
        string downloadedImagePath = null;
        BoardTabViewModel provisionalPasteTab = null;
        string provisionalPasteTitle = null;
        try
        {
            bool sourceClassified = false;
            bool acceptedImageDrop = false;
            bool imageLoadFailed = false;
            if (!HasOpenBoards)
            {
                (sourceClassified, acceptedImageDrop, imageLoadFailed) =
                    await EmptyWorkspaceDropPolicy
                        .ClassifyFileDropImagePasteAsync(data, _clipboardPasteLifetime.Token)
                        .ConfigureAwait(true);
            }

            // The asynchronous dimension/GIF probing must report the exact cause if the body
            // disappeared or could not be decoded while it was running.
            if (!HasOpenBoards && imageLoadFailed)
            {
                StatusText = "The clipboard image could not be loaded.";
                ShowTransientStatus(StatusText, 2400, isWarning: true);
                return;
            }

            // An empty workspace can turn either a completed local file drop or a supported
            // image-only paste into its initial Easel. Native payloads remain payloads even if
            // the source application also supplied a preview bitmap.
            bool shouldCreateBoardIfNeeded = !HasOpenBoards;
            // When the empty-workspace probe ran, its verdict replaces the synchronous format
            // check so the two cannot disagree.
            bool containsImagePasteData = sourceClassified
                ? acceptedImageDrop
                : ContainsImagePasteData(data);

            // URL fetching is attempted only on an empty workspace, and only when the data carries
            // neither an image nor a native payload, so a copied preview bitmap or own payload
            // always takes precedence over its link.
            if (!HasOpenBoards
                && !containsImagePasteData
                && !HasInRefClipboardPayload(data)
                && EmptyWorkspaceDropPolicy.TryGetPublicImageUrlPasteCandidate(data, out var remoteImageUrl))
            {
                using var remoteImageLifetime =
                    CancellationTokenSource.CreateLinkedTokenSource(_clipboardPasteLifetime.Token);
                // Caps the fetch at 25 seconds, matching the 25000 ms status shown below, while
                // still ending early if the paste lifetime is cancelled.
                remoteImageLifetime.CancelAfter(TimeSpan.FromSeconds(25));
                StatusText = "Loading browser image...";
                ShowTransientStatus(StatusText, 25000);
                downloadedImagePath = await TryDownloadImageToLocalAsync(
                    remoteImageUrl,
                    remoteImageLifetime.Token);
                // A cancelled owner lifetime ends the paste silently; the finally block then keeps
                // any downloaded file instead of deleting it.
                if (_clipboardPasteLifetime.IsCancellationRequested)
                    return;
                if (downloadedImagePath is null || !File.Exists(downloadedImagePath))
                {
                    StatusText = "The clipboard URL did not resolve to an image.";
                    ShowTransientStatus(StatusText, 2400, isWarning: true);
                    return;
                }

                // From here on the downloaded file travels the same file-drop path as a local
                // Explorer drop, so board creation and decoding are shared.
                data = new DataObject(DataFormats.FileDrop, new[] { downloadedImagePath });
                shouldCreateBoardIfNeeded = !HasOpenBoards;
            }

            // Recording the new tab and its title lets the finally block recognise and remove this
            // board if nothing lands on it.
            if (shouldCreateBoardIfNeeded && !HasOpenBoards)
            {
                // Reuse the ordinary Easel naming/activation path; do not invent a second
                // clipboard-only board factory.
                NewBoardTabCommand.Execute(null);
                // ActiveBoardTab is read right after the command on the assumption that the
                // command activates the new tab; a null here just disables later cleanup.
                provisionalPasteTab = ActiveBoardTab;
                provisionalPasteTitle = provisionalPasteTab?.Title;
            }

            await PasteFromDataObjectAsync(data, GetPasteAnchorWorld()).ConfigureAwait(true);
        }
        finally
        {
            // A downloaded image stays on disk when the owner was closed or a board image uses it.
            bool keepDownloadedImage = _clipboardPasteLifetime.IsCancellationRequested ||
                                       downloadedImagePath is not null &&
                                       BoardTabs.Any(tab => tab.Board.Items.Any(item =>
                                           item.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                                           string.Equals(
                                               item.Path,
                                               downloadedImagePath,
                                               StringComparison.OrdinalIgnoreCase)));

            // Any rejected transfer removes a board synthesized only for this
            // paste. It never removes a nonempty pre-existing active board.
            if (provisionalPasteTab is not null
                && !_clipboardPasteLifetime.IsCancellationRequested
                && BoardTabs.Contains(provisionalPasteTab)
                && provisionalPasteTab.Board.Items.Count == 0
                && provisionalPasteTab.Board.Links.Count == 0
                && provisionalPasteTab.Board.FeedbackNotes.Count == 0
                && !provisionalPasteTab.Board.IsDirty
                && provisionalPasteTab.Board.FilePath is null
                && !provisionalPasteTab.IsPinned
                && !provisionalPasteTab.IsRenaming
                && string.Equals(
                    provisionalPasteTab.Title,
                    provisionalPasteTitle,
                    StringComparison.Ordinal))
            {
                // Closing a tab can overwrite the status line, so the paste outcome message is
                // saved and restored when the close actually went through.
                var pasteStatus = StatusText;
                CloseBoardTabCommand.Execute(provisionalPasteTab);
                if (!BoardTabs.Contains(provisionalPasteTab))
                    StatusText = pasteStatus;
            }

            if (downloadedImagePath is not null && !keepDownloadedImage)
                _sessionImports.TryDeleteOwnedFile(downloadedImagePath);
        }
    }

    /// <summary>
    /// async void because it is invoked as a command handler; every exception must be caught here,
    /// since nothing awaits this method.
    /// </summary>
    public async void PasteFromClipboard()
    {
        try
        {
            var data = GetPreferredClipboardDataObject();

            await PasteClipboardDataAsync(data).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            var message = $"Paste failed: {ex.Message}";
            StatusText = message;
            ShowTransientStatus(message, 3200, isWarning: true);
        }
    }

    private void ParentSelectionToActive()
    {
        var parent = Board.SelectedItem;
        if (parent is null)
            return;

        // The parent itself is excluded so an item is never parented to itself.
        var selectedItems = Board.Items
            .Where(i => i.IsSelected && !ReferenceEquals(i, parent))
            .ToList();

        if (selectedItems.Count == 0)
            return;

        // The batch groups all SetParent calls into one hierarchy mutation.
        using (Board.BeginHierarchyMutationBatch())
        {
            foreach (var item in selectedItems)
                Board.SetParent(item, parent);
        }
        StatusText = $"Parented {selectedItems.Count} item(s) to '{parent.DisplayName}'.";
    }

    private void ClearParentSelection()
    {
        ParentingMode.TryClearSelection(this);
    }

    private void DeleteSelection()
    {
        // Pending brush strokes are committed first; if that fails nothing is deleted, so strokes
        // are not lost with their items.
        if (!FlushPendingBoardBrushCommits(Board))
        {
            StatusText = "Delete stopped because a Brush stroke could not be staged.";
            return;
        }

        int selectedItemCount = Board.Items.Count(i => i.IsSelected);
        int selectedLinkCount = Board.Links.Count(l => l.IsSelected);
        var selectedFeedbackNote = Board.SelectedFeedbackNote;
        if (selectedItemCount <= 0 && selectedLinkCount <= 0
            && selectedFeedbackNote is null)
            return;

        // A selected feedback note takes priority: only the note is removed, and selected items
        // and links stay untouched on this call.
        if (selectedFeedbackNote is not null)
        {
            Board.RemoveFeedbackNote(selectedFeedbackNote);
            StatusText = "Feedback deleted. Undo is available.";
            ShowTransientStatus(StatusText);
            RaiseDetailsInspectorBindings();
            return;
        }

        // Stop the active preview content before the selected items are removed.
        if (ActiveModelItem?.IsSelected == true)
            StopActiveModelInspection();
        if (_audioPlaybackCoordinator.ActiveItem?.IsSelected == true)
            StopActiveAudioPlayback();
        Board.RemoveSelected();
        // Deleted items may have been linked folders, so the watchers are rebuilt from the
        // remaining board.
        RefreshLinkedFolderWatchers();
        string status;
        if (selectedItemCount > 0 && selectedLinkCount > 0)
            status = $"Deleted {selectedItemCount} item(s) and {selectedLinkCount} link(s).";
        else if (selectedItemCount > 0)
            status = $"Deleted {selectedItemCount} item(s).";
        else
            status = $"Deleted {selectedLinkCount} link(s).";

        StatusText = status;
        ShowTransientStatus(status);
    }

    private bool TryReadNativeClipboardPayload(
        IDataObject data,
        out List<ClipboardItem> items,
        out List<ClipboardLink> links)
        => ClipboardNativePayloadService.TryRead(
            data,
            ClipboardFormat_InRefSelectionV2,
            ClipboardFormat_InRefItemsV1,
            _internalClipboardData,
            _internalClipboardSequenceNumber,
            _internalClipboardSelectionJson,
            _internalClipboardItemsJson,
            out items,
            out links);
}
