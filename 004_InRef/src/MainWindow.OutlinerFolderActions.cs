/*
 * Builds the main window's outliner and board context-menu actions and wires up the collaboration
 * view. The actions cover media submenus, folder creation, auto-grouping and tinting, favorites,
 * isolation, moving items out of folders, and selection helpers. Most actions start from
 * GetContextOutlinerItems, which finds the right-clicked row through the context-menu owner's
 * DataContext and widens it to the whole selection when that row is selected. They then call board
 * or view-model methods and write a line to StatusText. New folders are placed with
 * ResolveContainingFolderContext. Collaboration setup subscribes timer, board, view-model and
 * input handlers, and its dispose counterpart, guarded by an initialized flag, undoes each one.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using Microsoft.Win32;
using InRef.Controls;
using InRef.Shell;
using InRef.Systems.Shell.Presentation;
using InRef.Tools;
using InRef.UI;
using InRef.ViewModels;
using ImageItemViewModel = InRef.ViewModels.ImageItemViewModel;
using MediaColor = System.Windows.Media.Color;
using SDColor = System.Drawing.Color;

namespace InRef
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds up to three submenus: video, 3D model and audio. Each acts only on the first item
        /// of its kind in the list, so further items of the same kind get no entries. Labels, icons
        /// and enabled states are computed inside each submenu callback from the playback or
        /// inspector state at that moment.
        /// </summary>
        private void AddOutlinerMediaSubmenus(
            EditorContextMenuBuilder builder,
            IReadOnlyList<ImageItemViewModel> items)
        {
            var video = items.FirstOrDefault(item => item.Kind == ImageItemViewModel.BoardObjectKind.Video);
            if (video is not null)
            {
                builder.AddSubmenu("outliner.video", "Video", media =>
                {
                    // The player counts as open if a player window is open for this video or
                    // playback is active for it. Either case turns the entry into Close Player
                    // with the close icon.
                    bool playerOpen = _vm.IsVideoPlayerOpenFor(video) || _vm.VideoPlayback.IsActiveItem(video);
                    media.AddAction(
                        "outliner.video.toggle",
                        playerOpen ? "Close Player" : "Play",
                        () => _vm.ToggleVideoPlayback(video, announce: true),
                        video.CanPlayVideo,
                        playerOpen ? Icons.ToolbarClose : Icons.ToolbarPlay);
                    media.AddAction(
                        "outliner.video.open",
                        "Open in Browser",
                        () => _vm.OpenVideoExternally(video),
                        _vm.CanOpenVideoExternally(video),
                        Icons.ToolbarOpenExternal);
                    media.AddAction(
                        "outliner.video.copy-link",
                        "Copy Link",
                        () => _vm.CopyVideoUrlToClipboard(video),
                        _vm.CanCopyVideoUrl(video),
                        Icons.ToolbarCopy);
                    media.AddAction(
                        "outliner.video.refresh",
                        "Refresh Poster",
                        () => _vm.RefreshVideoPoster(video, announce: true),
                        _vm.CanRefreshVideoPoster(video),
                        Icons.ToolbarRestart);
                }, Icons.ToolbarVideo);
            }

            var model = items.FirstOrDefault(item => item.Kind == ImageItemViewModel.BoardObjectKind.Model);
            if (model is not null)
            {
                builder.AddSubmenu("outliner.model", "3D Model", media =>
                {
                    bool modelOpen = _vm.IsModelInspectorOpenFor(model);
                    media.AddAction(
                        "outliner.model.toggle",
                        modelOpen ? "Close Inspection" : "Inspect Model",
                        () =>
                        {
                            // The toggle checks the inspector state again when it is invoked
                            // instead of reusing modelOpen. If the inspector opened or closed
                            // after the menu was built, the correct branch still runs.
                            if (_vm.IsModelInspectorOpenFor(model))
                            {
                                _vm.RequestCloseActiveModelInspection();
                            }
                            else
                            {
                                _vm.RequestInspectModel(model);
                            }
                        },
                        model.CanInspectModel,
                        modelOpen ? Icons.ToolbarClose : Icons.ToolbarOrbit);
                    media.AddAction(
                        "outliner.model.refresh",
                        "Refresh Preview",
                        async () => await _vm.RefreshModelPreviewAsync(model),
                        model.CanInspectModel,
                        Icons.ToolbarRestart);
                }, Icons.ToolbarPackage);
            }

            var audio = items.FirstOrDefault(item => item.Kind == ImageItemViewModel.BoardObjectKind.Audio);
            if (audio is not null)
            {
                builder.AddSubmenu("outliner.audio", "Audio", media =>
                {
                    // The label has three states. It reads Pause while this audio plays, Resume
                    // when playback is active for it but not playing, and Play otherwise. The icon
                    // only distinguishes playing from not playing.
                    string label = audio.IsAudioPlaying
                        ? "Pause"
                        : _vm.IsAudioPlaybackActiveFor(audio)
                            ? "Resume"
                            : "Play";
                    media.AddAction(
                        "outliner.audio.toggle",
                        label,
                        () => _vm.ToggleAudioPlayback(audio, announce: true),
                        audio.CanPlayAudio,
                        audio.IsAudioPlaying ? Icons.ToolbarPause : Icons.ToolbarPlay);
                    // Stop is enabled only when playback is active for this audio item, and it
                    // stops whatever playback is active.
                    media.AddAction(
                        "outliner.audio.stop",
                        "Stop",
                        () => _vm.StopActiveAudioPlayback(true),
                        _vm.IsAudioPlaybackActiveFor(audio),
                        Icons.ToolbarRemove);
                }, Icons.ToolbarAudio);
            }
        }

        private void BatchRenameContextOutlinerItems()
        {
            ShowBatchRenameTool(GetContextOutlinerItems());
        }

        private void BatchRenameContextBoardItems(IReadOnlyList<ImageItemViewModel> items)
        {
            ShowBatchRenameTool(items);
        }

        /// <summary>
        /// The rename window returns a status string or null. Only a non-null result replaces
        /// StatusText, so a null return leaves the previous status in place.
        /// </summary>
        private void ShowBatchRenameTool(IEnumerable<ImageItemViewModel>? items)
        {
            var status = InRef.Windows.OutlinerBulkRenameWindow.ShowAndApply(
                this,
                _vm.Board,
                items);
            if (status is not null)
            {
                _vm.StatusText = status;
            }
        }

        /// <summary>
        /// Creates a folder relative to the given item and selects its outliner row by matching Id.
        /// It then brings the outliner panel forward. A null result from creation leaves selection
        /// and panels unchanged.
        /// </summary>
        private void CreateFolderFromOutlinerContext(ImageItemViewModel contextItem)
        {
            var folder = _vm.CreateOutlinerFolder(contextItem);
            if (folder is null)
            {
                return;
            }

            _vm.Board.SelectedOutlinerRow = _vm.Board.OutlinerRows.FirstOrDefault(
                r => r.Item.Id == folder.Id);
            _vm.ActivateWorkspaceItem("Panel.Outliner");
            _vm.PreferSelectionDetails();
        }

        /// <summary>
        /// Chooses the folder a new folder should be created in. If every non-null item shares one
        /// FolderId, that value is used. If the items span several folders, or the list is empty,
        /// the anchor's FolderId decides. The result is returned only if it resolves to a board
        /// item of folder kind.
        /// </summary>
        private ImageItemViewModel? ResolveContainingFolderContext(
            IReadOnlyList<ImageItemViewModel> items,
            ImageItemViewModel? anchor)
        {
            var inFolders = items.Where(item => item is not null)
                                 .Select(item => item.FolderId)
                                 .Distinct()
                                 .ToList();
            // When all items sit at the root, the single shared value is null and the anchor is
            // never consulted. Example: items in folders A and B with the anchor in A gives two
            // distinct values, so A is chosen through the anchor.
            Guid? folderId = inFolders.Count == 1 ? inFolders[0] : anchor?.FolderId;
            if (folderId is null)
            {
                return null;
            }

            var folder = _vm.Board.FindItem(folderId.Value);
            return folder is not null && OutlinerItemKinds.IsFolder(folder.Kind) ? folder : null;
        }

        private void SelectOnlyOutlinerItem(ImageItemViewModel item)
        {
            // Replaces the board selection first, then points the outliner row at the same item so
            // the two views agree.
            _vm.Board.ReplaceSelectionWithSingleItem(item);
            _vm.Board.SelectedOutlinerRow = _vm.Board.OutlinerRows.FirstOrDefault(
                r => r.Item.Id == item.Id);
            _vm.ActivateWorkspaceItem("Panel.Outliner");
            _vm.PreferSelectionDetails();
        }

        /// <summary>
        /// Differs from MoveContextSelectionToNewFolder only in naming. This one asks the board for
        /// a name suggested from the items, while the other lets CreateOutlinerFolder choose. The
        /// status text also differs.
        /// </summary>
        private void CreateFolderFromContextSelection()
        {
            var items = GetContextOutlinerItems();
            if (items.Count == 0)
            {
                return;
            }

            var anchor = GetContextOutlinerAnchorItem();
            ImageItemViewModel? containingFolder = ResolveContainingFolderContext(items, anchor);
            var folder = _vm.CreateNamedOutlinerFolder(
                _vm.Board.GetSuggestedOutlinerFolderName(items),
                containingFolder);
            if (folder is null)
            {
                return;
            }

            // The folder has to exist before the move because it is the move's target. Afterwards
            // the selection becomes the new folder alone, not the moved items.
            _vm.Board.MoveItemsToOutlinerFolder(items, folder);
            SelectOnlyOutlinerItem(folder);
            _vm.StatusText = $"Created folder '{folder.DisplayName}' from selection.";
        }

        private void MoveContextSelectionToNewFolder()
        {
            var items = GetContextOutlinerItems();
            if (items.Count == 0)
            {
                return;
            }

            var anchor = GetContextOutlinerAnchorItem();
            ImageItemViewModel? containingFolder = ResolveContainingFolderContext(items, anchor);
            var folder = _vm.CreateOutlinerFolder(containingFolder);
            if (folder is null)
            {
                return;
            }

            _vm.Board.MoveItemsToOutlinerFolder(items, folder);
            SelectOnlyOutlinerItem(folder);
            _vm.StatusText = $"Moved selection to new folder '{folder.DisplayName}'.";
        }

        /// <summary>
        /// Sorts the context items, excluding folders, into one folder per type name. Names are
        /// grouped case-insensitively and processed in current-culture alphabetical order. Existing
        /// folders are reused where possible, so running it twice does not create duplicate type
        /// folders.
        /// </summary>
        private void AutoGroupContextItemsByType()
        {
            var items = GetContextOutlinerItems().Where(item => !OutlinerItemKinds.IsFolder(item.Kind))
                                                 .ToList();
            if (items.Count == 0)
            {
                return;
            }

            var anchor = GetContextOutlinerAnchorItem();
            ImageItemViewModel? preferredParent = ResolveContainingFolderContext(items, anchor);
            var groups = items
                .GroupBy(item => _vm.Board.GetOutlinerTypeFolderName(item), StringComparer.OrdinalIgnoreCase)
                .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
                .ToList();

            int createdFolderCount = 0;
            int moved = 0;

            foreach (var group in groups)
            {
                ImageItemViewModel? folder = null;
                // If the containing folder is itself named after the type, its items stay in it.
                // Example: items inside a folder called Images whose type name is images go into
                // that folder rather than a new nested Images folder.
                if (preferredParent is not null &&
                    string.Equals(preferredParent.DisplayName, group.Key, StringComparison.OrdinalIgnoreCase))
                {
                    folder = preferredParent;
                }

                // Only looks for a same-named folder under the preferred parent when that parent
                // was not matched above. A null parent id is passed when there is no containing
                // folder.
                folder ??= _vm.Board.FindOutlinerFolderByName(group.Key, preferredParent?.Id);
                if (folder is null)
                {
                    folder = _vm.CreateNamedOutlinerFolder(group.Key, preferredParent);
                    if (folder is null)
                    {
                        // A group whose folder cannot be created is skipped. Its items are not
                        // moved and do not count toward moved.
                        continue;
                    }

                    createdFolderCount++;
                }

                var groupItems = group.ToList();
                _vm.Board.MoveItemsToOutlinerFolder(groupItems, folder);
                moved += groupItems.Count;
            }

            // Reselects every grouped item, including those in skipped groups, then refreshes the
            // selection. The primary item is items[0], the first non-folder in context order, not
            // the first item of the first group.
            _vm.Board.ClearSelection();
            foreach (var item in items)
            {
                item.IsSelected = true;
            }

            _vm.Board.UpdateSelection();
            _vm.Board.SetPrimarySelectionOnly(items[0]);
            _vm.Board.SelectedOutlinerRow = _vm.Board.OutlinerRows.FirstOrDefault(
                r => r.Item.Id == items[0].Id);
            _vm.PreferSelectionDetails();
            // The first message appears if at least one folder was created. groups.Count there
            // counts every group, whether its folder was reused, created or skipped.
            _vm.StatusText = createdFolderCount > 0
                ? $"Auto-grouped {moved} item(s) into {groups.Count} type folder(s)."
                : $"Moved {moved} item(s) into existing type folders.";
        }

        /// <summary>
        /// Selected folders take priority. The anchor is used only when no folder is selected and
        /// the anchor is itself a folder; otherwise the result is empty.
        /// </summary>
        private List<ImageItemViewModel> GetFolderTintTargets(ImageItemViewModel? anchorFolder = null)
        {
            var selectedFolders = _vm.Board.Items
                .Where(item => item.IsSelected && OutlinerItemKinds.IsFolder(item.Kind))
                .ToList();
            if (selectedFolders.Count > 0)
            {
                return selectedFolders;
            }

            return anchorFolder is not null && OutlinerItemKinds.IsFolder(anchorFolder.Kind)
                ? new List<ImageItemViewModel> { anchorFolder }
                : new List<ImageItemViewModel>();
        }

        private void OpenFolderTintPicker(IEnumerable<ImageItemViewModel> folders)
        {
            var targets = folders.Where(item => item is not null && OutlinerItemKinds.IsFolder(item.Kind)).ToList();
            if (targets.Count == 0)
            {
                return;
            }

            // The picker starts from the first target's tint. The preview callback writes tints
            // live while picking; on cancel each folder gets its own tint back.
            var initial = ArgbToColor(targets[0].TintArgb);
            // The tints must be captured before the picker opens, because the preview callback
            // overwrites them while the user picks.
            var restoreTints = CaptureColors(targets, folder => folder.TintArgb, (folder, argb) => folder.TintArgb = argb);
            var selected = PickColorWithSuppressedStatusBar(
                initial,
                allowAlpha: true,
                title: "Pick Folder Colour",
                previewChanged: CreateColorPreview(targets, (folder, argb) => folder.TintArgb = argb));
            if (!selected.HasValue)
            {
                restoreTints();
                return;
            }

            // On confirm, the chosen colour is written to every target again as packed ARGB, and
            // the status line is set.
            SetFolderTintForItems(targets, ColorToArgb(selected.Value));
        }

        private void SetFolderTintForItems(IEnumerable<ImageItemViewModel> folders, uint color)
        {
            // Distinct keeps a folder listed twice from being counted twice in the status message.
            var targets = folders.Where(item => item is not null && OutlinerItemKinds.IsFolder(item.Kind))
                                 .Distinct()
                                 .ToList();
            if (targets.Count == 0)
            {
                return;
            }

            foreach (var folder in targets)
            {
                folder.TintArgb = color;
            }

            _vm.StatusText = targets.Count == 1
                ? "Folder colour updated."
                : $"Updated colour for {targets.Count} folders.";
        }

        /// <summary>
        /// Prefers the item behind the element that opened the context menu, when its DataContext
        /// is an outliner row. It then falls back to the selected outliner row's item, then the
        /// board's selected item. It can still return null.
        /// </summary>
        private ImageItemViewModel? GetContextOutlinerAnchorItem()
        {
            return _contextMenuOwner is FrameworkElement owner &&
                   (owner.DataContext as OutlinerRowViewModel)?.Item is ImageItemViewModel rowItem
                ? rowItem
                : _vm.Board.SelectedOutlinerRow?.Item ?? _vm.Board.SelectedItem;
        }

        private List<ImageItemViewModel> GetContextOutlinerItems()
        {
            var anchor = GetContextOutlinerAnchorItem();
            if (anchor is null)
            {
                // With no anchor at all, the action applies to the current board selection, which
                // may be empty.
                return _vm.Board.Items.Where(item => item.IsSelected).ToList();
            }
            // Right-clicking a selected item applies to the whole selection; otherwise just the item you clicked.
            if (anchor.IsSelected)
            {
                var sel = _vm.Board.Items.Where(item => item.IsSelected).ToList();
                // Checked because the anchor may report IsSelected without being found in
                // Board.Items. In that case the action falls back to the anchor alone.
                if (sel.Count > 0)
                {
                    return sel;
                }
            }
            return new List<ImageItemViewModel> { anchor };
        }

        private void DuplicateContextOutlinerItems()
        {
            // The context list only decides whether anything happens. The duplicate itself works
            // on the board's current selection, offset by 28 on each axis.
            if (GetContextOutlinerItems().Count == 0)
            {
                return;
            }

            _vm.DuplicateSelectionWithOffset(28d, 28d);
            _vm.PreferSelectionDetails();
        }

        private void ToggleFavoriteForContextItems()
        {
            var items = GetContextOutlinerItems();
            if (items.Count == 0)
            {
                return;
            }

            // Favoriting wins if any item is not pinned. Example: two pinned items and one
            // unpinned item are all pinned; only a fully pinned set is unpinned.
            bool shouldFavorite = items.Any(item => !item.OutlinerPinned);
            _vm.Board.SetOutlinerPinnedState(items, shouldFavorite);
            _vm.StatusText = shouldFavorite
                ? "Favorited outliner item(s)."
                : "Removed outliner favorite(s).";
        }

        private void IsolateContextOutlinerItems()
        {
            var items = GetContextOutlinerItems();
            if (items.Count == 0)
            {
                return;
            }

            _vm.Board.IsolateOutlinerItems(items);
            _vm.StatusText = "Isolated outliner selection.";
        }

        private void RemoveContextItemsFromFolder()
        {
            var items = GetContextOutlinerItems();
            if (items.Count == 0)
            {
                return;
            }

            // Moving to a null folder takes the items out of their folders.
            _vm.Board.MoveItemsToOutlinerFolder(items, null);
            _vm.StatusText = "Removed outliner item(s) from folder.";
        }

        private bool HasParentForContextItem(ImageItemViewModel item)
        {
            // An item counts as having a parent if it belongs to a folder or has a parent item.
            return item.FolderId.HasValue || item.ParentId.HasValue;
        }

        private int GetSelectableChildCount(ImageItemViewModel item)
        {
            // Folders count items whose FolderId points at them, and other items count by
            // ParentId. Only direct children are counted.
            return OutlinerItemKinds.IsFolder(item.Kind)
                ? _vm.Board.Items.Count(candidate => candidate.FolderId == item.Id)
                : _vm.Board.Items.Count(candidate => candidate.ParentId == item.Id);
        }

        private void RevealParentForContextItem()
        {
            var item = GetContextOutlinerAnchorItem();
            if (item is null)
            {
                return;
            }

            // Status and the details preference change only when the board reports that a parent
            // was revealed.
            if (_vm.Board.RevealOutlinerParent(item))
            {
                _vm.StatusText = "Revealed parent in outliner.";
                _vm.PreferSelectionDetails();
            }
        }

        private void SelectChildrenForContextItem()
        {
            var item = GetContextOutlinerAnchorItem();
            if (item is null)
            {
                return;
            }

            // Nothing is reported when the item has no children to select.
            int selected = _vm.Board.SelectOutlinerChildren(item);
            if (selected > 0)
            {
                _vm.StatusText = $"Selected {selected} child item(s).";
                _vm.PreferSelectionDetails();
            }
        }

        private void DeleteEmptyOutlinerFolders()
        {
            // The board returns how many folders it removed, and zero selects the "none found"
            // message.
            int removed = _vm.Board.DeleteEmptyOutlinerFolders();
            _vm.StatusText = removed > 0
                ? $"Deleted {removed} empty folder(s)."
                : "No empty folders found.";
        }

        /// <summary>
        /// Walks up from the event source through visual or logical parents. The first
        /// FrameworkElement with a non-blank context-menu key wins, and the key is trimmed.
        /// Reaching the root returns false with both outputs null.
        /// </summary>
        private static bool TryResolveContextMenuTarget(
            DependencyObject source,
            out string? key,
            out FrameworkElement? owner)
        {
            for (DependencyObject? cursor = source; cursor is not null; cursor = GetVisualOrLogicalParent(cursor))
            {
                if (cursor is FrameworkElement element)
                {
                    string? candidate = ContextMenus.GetKey(element);
                    if (!string.IsNullOrWhiteSpace(candidate))
                    {
                        key = candidate.Trim();
                        owner = element;
                        return true;
                    }
                }
            }

            key = null;
            owner = null;
            return false;
        }

        /// <summary>
        /// Checks the source itself before its ancestors, so a source of type T is returned as is.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            for (DependencyObject? cursor = source; cursor is not null; cursor = GetVisualOrLogicalParent(cursor))
            {
                if (cursor is T typed)
                {
                    return typed;
                }
            }

            return null;
        }

        private EditorContextMenuDefinition BuildBoardContextMenuDefinition()
        {
            // The menu model is resolved once from the prepared target. Every action callback
            // receives that same model, so actions use the state from when the menu was built.
            var model = BoardContextMenuResolver.Resolve(_vm, _preparedBoardContextTarget);
            return BoardContextMenuDefinitionFactory.Create(
                model,
                actionId => InvokeSmartBoardContextAction(actionId, model));
        }

        internal async Task<bool> OpenImageAdjustmentsAsync(ImageItemViewModel item)
        {
            // The raster document is loaded or created first. If that fails, the panel is not
            // shown and false is returned, so the null-forgiving access below runs only after
            // success.
            if (!await _vm.EnsureRasterDocumentAsync(item))
            {
                return false;
            }

            ImageAdjustmentsPanel.Show(item.RasterDocument!, item.ImageLabel);
            _vm.StatusText = $"Adjusting filters and colour for {item.ImageLabel}.";
            return true;
        }

        /// <summary>
        /// Both CanExecute and Execute get a null parameter, and a command that cannot execute is
        /// skipped without notice.
        /// </summary>
        private static void Execute(System.Windows.Input.ICommand command)
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        /// <summary>
        /// Like the three wrappers below, this runs one board operation and then sets the given
        /// status, whether or not anything changed.
        /// </summary>
        private void AlignSelection(BoardSelectionAlignment alignment, string status)
        {
            _vm.Board.AlignSelected(alignment);
            _vm.StatusText = status;
        }

        private void ArrangeSelection(BoardArrangementPattern pattern, string status)
        {
            _vm.Board.ArrangeSelected(pattern);
            _vm.StatusText = status;
        }

        private void ArrangeSelectionSpacing(BoardArrangementSpacing spacing, string status)
        {
            _vm.Board.ArrangeSelectedWithSpacing(spacing);
            _vm.StatusText = status;
        }

        private void DistributeSelection(BoardSelectionDistribution distribution, string status)
        {
            _vm.Board.DistributeSelected(distribution);
            _vm.StatusText = status;
        }

        /// <summary>
        /// Same flow as SelectChildrenForContextItem, but it takes the item directly. A null item
        /// or zero children leaves status unchanged.
        /// </summary>
        private void SelectContextChildren(ImageItemViewModel? primary)
        {
            if (primary is null)
            {
                return;
            }

            int selected = _vm.Board.SelectOutlinerChildren(primary);
            if (selected <= 0)
            {
                return;
            }

            _vm.StatusText = $"Selected {selected} child item(s).";
            _vm.PreferSelectionDetails();
        }


        private void InitializeCollaborationPresentation()
        {
            // The camera publish timer runs at Background priority on this window's dispatcher, so
            // its ticks come after higher-priority input and rendering work.
            _collaborationCameraPublishTimer = new System.Windows.Threading.DispatcherTimer(
                System.Windows.Threading.DispatcherPriority.Background,
                Dispatcher)
            {
                Interval = CollaborationCameraPublishInterval
            };
            _collaborationCameraPublishTimer.Tick += OnCollaborationCameraPublishTimerTick;

            AttachCollaborationPresentation(_vm.ActiveBoardTab.Collaboration);
            Board.ViewportTransformChanged += OnCollaborationViewportChanged;
            _vm.PropertyChanged += OnCollaborationViewModelPropertyChanged;
            _vm.CollaborationDialogRequested += OnCollaborationDialogRequested;
            PreviewMouseMove += OnCollaborationPreviewMouseMove;
            PreviewMouseDown += OnCollaborationPreviewMouseDown;
            PreviewMouseWheel += OnCollaborationPreviewMouseWheel;
            PreviewKeyDown += OnCollaborationPreviewKeyDown;

            // Pushes the current viewport once right away rather than waiting for the first
            // transform change. The initialized flag is set last, after every subscription.
            OnCollaborationViewportChanged(Board, EventArgs.Empty);
            _collaborationPresentationInitialized = true;
        }

        /// <summary>
        /// Cleanup runs only after setup. The flag is cleared first, so a second call does nothing.
        /// </summary>
        private void DisposeCollaborationPresentation()
        {
            if (!_collaborationPresentationInitialized)
            {
                return;
            }

            _collaborationPresentationInitialized = false;
            if (_collaborationCameraPublishTimer is not null)
            {
                _collaborationCameraPublishTimer.Stop();
                _collaborationCameraPublishTimer.Tick -= OnCollaborationCameraPublishTimerTick;
                _collaborationCameraPublishTimer = null;
            }

            // Clearing the pending flag and the remote camera motion keeps a later setup from
            // acting on stale camera state.
            _collaborationCameraPublishPending = false;
            _remoteCameraMotion?.Dispose();
            _remoteCameraMotion = null;

            PreviewMouseMove -= OnCollaborationPreviewMouseMove;
            PreviewMouseDown -= OnCollaborationPreviewMouseDown;
            PreviewMouseWheel -= OnCollaborationPreviewMouseWheel;
            PreviewKeyDown -= OnCollaborationPreviewKeyDown;
            _vm.CollaborationDialogRequested -= OnCollaborationDialogRequested;
            _vm.PropertyChanged -= OnCollaborationViewModelPropertyChanged;
            Board.ViewportTransformChanged -= OnCollaborationViewportChanged;
            // Passing null detaches the presentation from the current tab's collaboration session.
            AttachCollaborationPresentation(null);

            if (_collaborationWindow is not null)
            {
                try
                {
                    _collaborationWindow.Close();
                }
                catch
                {
                    // The window may already be closing with the main window.
                }

                _collaborationWindow = null;
            }
        }

        /// <summary>
        /// On a tab switch, it reattaches to the new tab's collaboration and republishes the
        /// viewport. Turning collaboration on republishes the viewport, and turning it off cancels
        /// any pending camera publish.
        /// </summary>
        private void OnCollaborationViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(MainViewModel.ActiveBoardTab))
            {
                AttachCollaborationPresentation(_vm.ActiveBoardTab.Collaboration);
                OnCollaborationViewportChanged(Board, EventArgs.Empty);
            }
            else if (e.PropertyName == nameof(MainViewModel.IsCollaborationActive))
            {
                if (_vm.IsCollaborationActive)
                {
                    OnCollaborationViewportChanged(Board, EventArgs.Empty);
                }
                else
                {
                    CancelPendingCollaborationCameraPublish();
                }
            }
        }
    }
}
