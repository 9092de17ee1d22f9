/*
 * Builds and shows the main window's right-click menus from a target recorded in advance.
 * PrepareContextMenuTarget stores the clicked target in _contextMenuKey, _contextMenuOwner,
 * _preparedBoardContextTarget and _preparedBoardContextWorld, and adjusts the selection and the
 * active workspace item. OnPreviewMouseRightButtonUp then calls OpenPreparedContextMenu, which
 * picks a builder method by key and shows the result through EditorContextMenuPresenter. Only one
 * menu is tracked at a time, in _openContextMenu. A menu can only appear if
 * PrepareContextMenuTarget set a key beforehand, because an unset key makes the key switch return
 * null.
 */
using Microsoft.Win32;
using Microsoft.VisualBasic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using InRef.ViewModels;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.UI;

namespace InRef
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Decides on button release whether the custom menu replaces default handling. The event
        /// is marked handled only in raster edit mode on the board, or when a menu actually opens.
        /// </summary>
        private void OnPreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A source that is not a DependencyObject cannot be walked for ancestors, so the event
            // passes through untouched.
            if (e.OriginalSource is not DependencyObject source)
                return;

            // Keep the native Windows text context menu for rename/search/text editors.
            if (source is TextBoxBase || FindAncestor<TextBoxBase>(source) is not null)
                return;

            // In raster image edit mode a right-click on the board must not open a menu. The
            // prepared target is cleared and the event is consumed so no other handler reacts to
            // it.
            if (_vm.IsRasterImageEditMode && FindAncestor<BoardCanvas>(source) is not null)
            {
                ClearPreparedContextMenuTarget();
                e.Handled = true;
                return;
            }

            // When the prepared definition is null or has no items, the event stays unhandled and
            // normal routing continues.
            if (OpenPreparedContextMenu())
                e.Handled = true;
        }

        /// <summary>
        /// Turns the element under the cursor into a menu key and owner, and updates selection and
        /// focus so that the menu's commands act on what was clicked.
        /// </summary>
        private void PrepareContextMenuTarget(DependencyObject source, MouseButtonEventArgs e)
        {
            // Clearing first stops a stale key from a previous click from opening the wrong menu
            // when resolution fails below.
            ClearPreparedContextMenuTarget();

            // On failure, a blank key or a null owner, every field keeps its cleared default, so
            // the later key switch yields null and no menu opens.
            if (!TryResolveContextMenuTarget(source, out var key, out var owner) ||
                string.IsNullOrWhiteSpace(key) ||
                owner is null)
            {
                return;
            }

            _contextMenuKey = key;
            _contextMenuOwner = owner;
            // Holding either Ctrl key adds the clicked item to the existing selection instead of
            // replacing it.
            var preserveSelection =
                Keyboard.IsKeyDown(Key.LeftCtrl) ||
                Keyboard.IsKeyDown(Key.RightCtrl);

            if (key == "BoardCanvas")
            {
                // Generic right-click on board image/group/canvas shows board commands,
                // not Outliner commands. Outliner context menu belongs only to Outliner rows.
                _vm.ActivateWorkspaceItem("Document.Board");
                // The click position is converted into board world coordinates and kept for later
                // use, since screen pixels change with pan and zoom.
                var worldPoint = Board.ScreenToWorld(e.GetPosition(Board));
                _preparedBoardContextWorld = worldPoint;
                // SelectUnderPointForContextMenu takes screen coordinates, so the window-relative
                // point is converted with PointToScreen first.
                var mousePointScreen = PointToScreen(e.GetPosition(this));
                var clickedTarget = Board.SelectUnderPointForContextMenu(mousePointScreen, preserveSelection);
                _preparedBoardContextTarget = clickedTarget;
                // Selection details are shown when a feedback note is selected, or when the click
                // hit something other than bare canvas while items are selected. For example,
                // right-clicking empty canvas with three items selected still shows board details.
                if (_vm.Board.HasSelectedFeedbackNote || (clickedTarget != BoardContextTargetKind.Canvas && _vm.Board.SelectionCount > 0))
                    _vm.PreferSelectionDetails();
                else
                    _vm.PreferBoardDetails();
                return;
            }

            // The board tab commands in the menu act on the active tab, so the clicked tab is made
            // active first. Otherwise they would affect whichever tab was active before.
            if (key == "BoardTab" && owner.DataContext is BoardTabViewModel board)
            {
                _vm.ActiveBoardTab = board;
                _vm.ActivateWorkspaceItem("Document.Board");
                _vm.PreferBoardDetails();
                return;
            }

            if (key == "OutlinerItem" && owner.DataContext is OutlinerRowViewModel row && row.Item is not null)
            {
                if (_vm.Board.IsOutlinerEffectivelySelectable(row.Item))
                {
                    // Right-clicking a row that is already selected keeps the whole
                    // multi-selection, so the menu acts on all of it. An unselected row replaces
                    // the selection unless Ctrl is held.
                    if (!row.Item.IsSelected)
                    {
                        if (!preserveSelection)
                            _vm.Board.ClearSelection();
                        row.Item.IsSelected = true;
                        _vm.Board.UpdateSelection();
                    }

                    // The clicked row becomes the selected row and the primary item even when it
                    // was already part of a larger selection.
                    _vm.Board.SelectedOutlinerRow = row;
                    _vm.Board.SetPrimarySelectionOnly(row.Item);
                    _vm.PreferSelectionDetails();
                }
                else
                {
                    // Clearing the key and owner here means no menu opens for a non-selectable
                    // row; the status text tells the user why.
                    _vm.StatusText = $"Outliner item is not selectable: {row.Item.DisplayName}";
                    _vm.PreferBoardDetails();
                    _contextMenuKey = null;
                    _contextMenuOwner = null;
                }
                // The Outliner panel is activated in both branches, even when no menu will open.
                _vm.ActivateWorkspaceItem("Panel.Outliner");
                return;
            }

            // Empty Outliner space changes no selection. Its menu works from the board's current
            // selection.
            if (key == "Outliner")
            {
                // Right-clicking empty Outliner space opens Outliner tools, not board item tools.
                _vm.ActivateWorkspaceItem("Panel.Outliner");
            }
        }

        /// <summary>
        /// Resets every prepared field to its default. Canvas is the default target kind, so an
        /// unset target builds the board menu, never the feedback note menu.
        /// </summary>
        private void ClearPreparedContextMenuTarget()
        {
            CloseOpenContextMenu();
            _contextMenuKey = null;
            _contextMenuOwner = null;
            _preparedBoardContextTarget = BoardContextTargetKind.Canvas;
            _preparedBoardContextWorld = null;
        }

        /// <summary>
        /// The field is nulled before the menu is closed. The closing menu's Closed handler then
        /// finds a different reference and leaves the field alone.
        /// </summary>
        private void CloseOpenContextMenu()
        {
            var menu = _openContextMenu;
            _openContextMenu = null;
            if (menu?.IsOpen == true)
                menu.IsOpen = false;
        }

        /// <summary>
        /// Replaces any open menu with a new one built from the prepared key. It returns whether a
        /// menu was shown, which tells the caller whether to handle the event.
        /// </summary>
        private bool OpenPreparedContextMenu()
        {
            CloseOpenContextMenu();

            var definition = BuildUnifiedContextMenuDefinition();
            if (definition is null || definition.Items.Count == 0)
                return false;

            var menu = EditorContextMenuPresenter.Create(definition, this);
            _openContextMenu = menu;
            // The handler clears the field only if it still points at this menu, so a late Closed
            // event cannot wipe a newer menu that has replaced it.
            menu.Closed += (_, _) =>
            {
                if (ReferenceEquals(_openContextMenu, menu))
                    _openContextMenu = null;
            };
            // The menu is opened only after it has been stored and its Closed handler attached.
            menu.IsOpen = true;
            return true;
        }

        private EditorContextMenuDefinition? BuildUnifiedContextMenuDefinition()
        {
            // A null or unknown key maps to null. For BoardCanvas, the target kind recorded during
            // preparation chooses between the feedback note menu and the general board menu.
            return _contextMenuKey switch
            {
                "BoardTab" => BuildBoardTabContextMenuDefinition(),
                "BoardCanvas" => _preparedBoardContextTarget == BoardContextTargetKind.FeedbackNote
                    ? BuildFeedbackNoteContextMenuDefinition()
                    : BuildBoardContextMenuDefinition(),
                "OutlinerItem" => BuildOutlinerItemContextMenuDefinition(),
                "Outliner" => BuildOutlinerContextMenuDefinition(),
                _ => null
            };
        }

        /// <summary>
        /// With no selected note the builder returns an empty definition, which makes
        /// OpenPreparedContextMenu return false.
        /// </summary>
        private EditorContextMenuDefinition BuildFeedbackNoteContextMenuDefinition()
        {
            var note = _vm.Board.SelectedFeedbackNote;
            var builder = new EditorContextMenuBuilder("feedback-note");
            if (note is null)
                return builder.Build();

            // The label depends on the note's current state, and enablement comes from CanExecute
            // with the same note that Execute will receive.
            builder.AddAction(
                "feedback.toggle-resolved",
                note.IsResolved ? "Reopen Feedback" : "Resolve Feedback",
                () => _vm.ToggleFeedbackNoteResolvedCommand.Execute(note),
                _vm.ToggleFeedbackNoteResolvedCommand.CanExecute(note),
                Icons.ToolNote);
            builder.AddSeparator();
            builder.AddAction(
                "feedback.delete",
                "Delete Feedback",
                () => _vm.DeleteFeedbackNoteCommand.Execute(note),
                _vm.DeleteFeedbackNoteCommand.CanExecute(note),
                Icons.ToolbarDelete,
                "Delete",
                isDestructive: true);
            return builder.Build();
        }

        /// <summary>
        /// Every enabled flag here is evaluated once, while the menu is built, not when an entry is
        /// clicked.
        /// </summary>
        private EditorContextMenuDefinition BuildBoardTabContextMenuDefinition()
        {
            var builder = new EditorContextMenuBuilder("board-tab");
            builder.AddAction("document.rename", "Rename Board", () => Execute(_vm.BeginRenameActiveBoardTabCommand), _vm.BeginRenameActiveBoardTabCommand.CanExecute(null), Icons.ToolbarRename, "F2");
            builder.AddAction("document.settings", "Board Settings…", OpenBoardSettings, _vm.ActiveBoardTab is not null, Icons.ToolbarSettings);
            builder.AddAction("document.share", "Share Board…", () => Execute(_vm.OpenCollaborationCommand), _vm.OpenCollaborationCommand.CanExecute(null), Icons.ToolbarShare);
            // Pop Out is enabled only when the selection resolver finds a visible image on the
            // current board.
            builder.AddAction("document.pop-out", "Pop Out Selection", PopOutBoardWorkspace, BoardSelectionPopOutResolver.HasVisibleImage(_vm.Board), Icons.ToolbarPanels);
            builder.AddSubmenu("document.move", "Move Board", move =>
            {
                move.AddAction("document.move-left", "Move Left", () => Execute(_vm.MoveActiveBoardTabLeftCommand), _vm.MoveActiveBoardTabLeftCommand.CanExecute(null), Icons.ToolbarChevronLeft);
                move.AddAction("document.move-right", "Move Right", () => Execute(_vm.MoveActiveBoardTabRightCommand), _vm.MoveActiveBoardTabRightCommand.CanExecute(null), Icons.ToolbarChevronRight);
            });
            builder.AddSeparator();
            builder.AddAction("document.close", "Close Board", () => Execute(_vm.CloseActiveBoardTabCommand), _vm.CloseActiveBoardTabCommand.CanExecute(null), Icons.ToolbarClose);
            builder.AddAction("document.close-others", "Close Other Boards", () => Execute(_vm.CloseOtherBoardTabsCommand), _vm.CloseOtherBoardTabsCommand.CanExecute(null), Icons.ToolbarClose);
            return builder.Build();
        }

        private EditorContextMenuDefinition BuildOutlinerItemContextMenuDefinition()
        {
            // The anchor item drives the single-item entries (Copy Style, Add Folder Here,
            // Hierarchy). The item list drives the multi-item entries.
            var contextItem = GetContextOutlinerAnchorItem();
            var contextItems = GetContextOutlinerItems();
            var selectedFolders = contextItems.Where(item => OutlinerItemKinds.IsFolder(item.Kind)).ToList();
            // The Count check matters because All is true for an empty list. Without it, an empty
            // context would show "Remove from Favourites".
            var isFavoriteSelection = contextItems.Count > 0 && contextItems.All(item => item.OutlinerPinned);

            var builder = new EditorContextMenuBuilder("outliner-item");
            builder.AddAction("outliner.rename", selectedFolders.Count > 0 ? "Rename Folder" : "Rename Item", () => Execute(_vm.BeginRenameSelectedOutlinerCommand), _vm.BeginRenameSelectedOutlinerCommand.CanExecute(null), Icons.ToolbarRename, "F2");
            // Batch Rename is enabled if at least one context item is not effectively locked.
            builder.AddAction("outliner.batch-rename", "Batch Rename…", BatchRenameContextOutlinerItems, contextItems.Any(item => !_vm.Board.IsOutlinerEffectivelyLocked(item)), Icons.ToolbarRename);
            builder.AddAction("outliner.duplicate", "Duplicate", DuplicateContextOutlinerItems, contextItems.Count > 0, Icons.ToolbarDuplicate, "Ctrl+D");
            // Copy Style and Paste Style are left out entirely, not shown disabled, when the style
            // clipboard helpers reject the anchor or the items.
            if (BoardItemStyleClipboardCommands.CanCopyBoardItemStyle(_vm, contextItem))
                builder.AddAction("outliner.copy-style", "Copy Style", () => BoardItemStyleClipboardCommands.CopyBoardItemStyle(_vm, contextItem), true, Icons.ToolbarCopy, description: "Copy formatting from this object without copying its content.");
            if (BoardItemStyleClipboardCommands.CanPasteBoardItemStyle(_vm, contextItems))
                builder.AddAction("outliner.paste-style", "Paste Style", () => BoardItemStyleClipboardCommands.PasteBoardItemStyle(_vm, contextItems), true, Icons.ToolbarPaste, description: "Apply compatible copied formatting to the unlocked selection.");
            builder.AddSeparator();
            builder.AddAction("outliner.favorite", isFavoriteSelection ? "Remove from Favourites" : "Add to Favourites", ToggleFavoriteForContextItems, contextItems.Count > 0, isFavoriteSelection ? Icons.ToolbarFavoriteOff : Icons.ToolbarFavoriteOn, "", "", true, isFavoriteSelection);
            builder.AddAction("outliner.isolate", "Isolate", IsolateContextOutlinerItems, contextItems.Count > 0, Icons.ToolbarIsolate);
            builder.AddSeparator();
            builder.AddSubmenu("outliner.organize", "Organize", organize =>
            {
                organize.AddAction("outliner.auto-group", "Auto-Group by Type", AutoGroupContextItemsByType, contextItems.Any(item => !OutlinerItemKinds.IsFolder(item.Kind)), Icons.ToolbarSortManual);
                organize.AddSeparator();
                organize.AddSubmenu("outliner.folder", "Folder", folder =>
                {
                    folder.AddAction("outliner.folder.add-here", "Add Folder Here", () => CreateFolderFromOutlinerContext(contextItem), true, Icons.ToolbarFolderAdd);
                    folder.AddAction("outliner.folder.from-selection", "Create from Selection", CreateFolderFromContextSelection, contextItems.Count > 0, Icons.ToolbarFolderAdd);
                    folder.AddAction("outliner.folder.move-new", "Move to New Folder", MoveContextSelectionToNewFolder, contextItems.Count > 0, Icons.ToolbarMoveToFolder);
                    // The Move to Folder submenu is added only when at least one folder qualifies.
                    AddMoveToFolderSubmenu(folder, contextItems);
                    folder.AddAction("outliner.folder.remove", "Remove from Folder", RemoveContextItemsFromFolder, contextItems.Any(item => item.FolderId.HasValue), Icons.ToolbarFolderRemove);
                }, Icons.ToolbarFolder);
                AddRowLabelSubmenu(organize, contextItems);
                // Folder Colour appears only when at least one context item is a folder. The same
                // folder count also switches the rename label to "Rename Folder".
                if (selectedFolders.Count > 0)
                    AddFolderColourSubmenu(organize, selectedFolders);
                // Hierarchy needs an anchor item, because Reveal Parent and Select Children are
                // computed from it.
                if (contextItem is not null)
                {
                    organize.AddSubmenu("outliner.hierarchy", "Hierarchy", hierarchy =>
                    {
                        hierarchy.AddAction("outliner.reveal-parent", "Reveal Parent", RevealParentForContextItem, HasParentForContextItem(contextItem), Icons.ToolbarRevealParent);
                        hierarchy.AddAction("outliner.select-children", "Select Children", SelectChildrenForContextItem, GetSelectableChildCount(contextItem) > 0, Icons.ToolbarSelectable);
                    });
                }
            });
            AddOutlinerMediaSubmenus(builder, contextItems);
            builder.AddSeparator();
            // Delete runs DeleteSelectedCommand on the current selection. The context items affect
            // only the singular or plural label.
            builder.AddAction("outliner.delete", contextItems.Count > 1 ? "Delete Items" : "Delete", () => Execute(_vm.DeleteSelectedCommand), _vm.DeleteSelectedCommand.CanExecute(null), Icons.ToolbarDelete, "Delete", isDestructive: true);
            return builder.Build();
        }

        /// <summary>
        /// This is the menu for empty Outliner space. Its selection entries read the board's
        /// selected items directly, because no row was clicked.
        /// </summary>
        private EditorContextMenuDefinition BuildOutlinerContextMenuDefinition()
        {
            var selectionCount = _vm.Board.SelectionCount;
            var builder = new EditorContextMenuBuilder("outliner");
            builder.AddAction("outliner.add-folder", "Add Folder", () => CreateFolderFromOutlinerContext(null), true, Icons.ToolbarFolderAdd);
            builder.AddSubmenu("outliner.selection", "Selection", selection =>
            {
                selection.AddAction("outliner.batch-rename", "Batch Rename…", BatchRenameContextOutlinerItems, _vm.Board.Items.Any(item => item.IsSelected && !_vm.Board.IsOutlinerEffectivelyLocked(item)), Icons.ToolbarRename);
                selection.AddAction("outliner.duplicate", "Duplicate", DuplicateSelectedBoardItems, HasSelectedDuplicableBoardItems(), Icons.ToolbarDuplicate, "Ctrl+D");
                selection.AddAction("outliner.folder.from-selection", "Create Folder from Selection", CreateFolderFromContextSelection, selectionCount > 0, Icons.ToolbarFolderAdd);
                selection.AddAction("outliner.folder.move-new", "Move Selection to New Folder", MoveContextSelectionToNewFolder, selectionCount > 0, Icons.ToolbarMoveToFolder);
                selection.AddAction("outliner.auto-group", "Auto-Group by Type", AutoGroupContextItemsByType, _vm.Board.Items.Any(item => item.IsSelected && !OutlinerItemKinds.IsFolder(item.Kind)), Icons.ToolbarSortManual);
            });
            builder.AddSubmenu("outliner.view", "View", view =>
            {
                view.AddAction("outliner.show-all", "Show All Items", () => _vm.Board.ShowAllOutlinerItems(), _vm.Board.Items.Count > 0, Icons.ToolbarVisibility);
                view.AddAction("outliner.expand-all", "Expand All", () => Execute(_vm.ExpandAllOutlinerCommand), _vm.ExpandAllOutlinerCommand.CanExecute(null), null);
                view.AddAction("outliner.collapse-all", "Collapse All", () => Execute(_vm.CollapseAllOutlinerCommand), _vm.CollapseAllOutlinerCommand.CanExecute(null), null);
                view.AddSeparator();
                view.AddAction("outliner.clear-filters", "Clear Filters", () => Execute(_vm.ClearOutlinerFiltersCommand), _vm.ClearOutlinerFiltersCommand.CanExecute(null), Icons.ToolbarFilter);
            });
            builder.AddSeparator();
            // Enablement only checks that a folder exists, not that any folder is empty.
            builder.AddAction("outliner.delete-empty-folders", "Delete Empty Folders", DeleteEmptyOutlinerFolders, _vm.Board.Items.Any(item => OutlinerItemKinds.IsFolder(item.Kind)), Icons.ToolbarFolderRemove, isDestructive: true);
            return builder.Build();
        }

        /// <summary>
        /// Lists the destination folders for the given items as a checkable submenu.
        /// </summary>
        private void AddMoveToFolderSubmenu(EditorContextMenuBuilder builder, IReadOnlyList<ImageItemViewModel> items)
        {
            // With an empty item list every folder qualifies. Otherwise only folders that
            // CanMoveItemsIntoFolder accepts are listed. The list is sorted by name, ignoring
            // case, with Id as the tiebreak so folders with equal names keep a stable order.
            var folders = _vm.Board.Items
                .Where(item => OutlinerItemKinds.IsFolder(item.Kind))
                .Where(folder => items.Count == 0 || _vm.Board.CanMoveItemsIntoFolder(items, folder))
                .OrderBy(folder => folder.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(folder => folder.Id)
                .ToList();
            if (folders.Count == 0)
                return;

            builder.AddSubmenu("outliner.folder.move-to", "Move to Folder", moveTo =>
            {
                foreach (var folder in folders)
                {
                    // A folder counts as current only when every item already sits in it. For
                    // example, two items in folder A and one in B mark neither folder.
                    var isCurrentFolder = items.Count > 0 && items.All(item => item.FolderId == folder.Id);
                    // The action id includes the folder Id in "N" format, so two folders with the
                    // same display name still get distinct ids.
                    moveTo.AddAction($"outliner.folder.move-to.{folder.Id:N}", folder.DisplayName, () => _vm.Board.MoveItemsToOutlinerFolder(items, folder), true, Icons.ToolbarFolder, "", "", true, isCurrentFolder);
                }
            }, Icons.ToolbarMoveToFolder);
        }

        /// <summary>
        /// Adds one entry per row label option, using Item1 as the name and Item2 as the ARGB
        /// value. An entry counts as current only when every item already carries that colour, and
        /// all entries are disabled when there are no items.
        /// </summary>
        private void AddRowLabelSubmenu(EditorContextMenuBuilder builder, IReadOnlyList<ImageItemViewModel> items)
        {
            builder.AddSubmenu("outliner.row-label", "Row Label", labels =>
            {
                foreach (var option in OutlinerRowLabelOptions)
                {
                    // Each pass copies the colour into a local variable, so every entry's click
                    // handler applies its own option.
                    var color = option.Item2;
                    var current = items.Count > 0 && items.All(item => item.OutlinerRowLabelArgb == color);
                    labels.AddAction($"outliner.row-label.{option.Item1.ToLowerInvariant()}", option.Item1, () => _vm.Board.SetOutlinerRowLabel(items, color), items.Count > 0, Icons.ToolbarLabel, "", "", true, current);
                }
            }, Icons.ToolbarLabel);
        }

        /// <summary>
        /// Works like the row label submenu but sets folder tints. A final Custom… entry opens a
        /// tint picker for the same folders.
        /// </summary>
        private void AddFolderColourSubmenu(EditorContextMenuBuilder builder, IReadOnlyList<ImageItemViewModel> folders)
        {
            builder.AddSubmenu("outliner.folder-colour", "Folder Colour", colours =>
            {
                foreach (var option in FolderTintOptions)
                {
                    var color = option.Item2;
                    var current = folders.Count > 0 && folders.All(folder => folder.TintArgb == color);
                    colours.AddAction($"outliner.folder-colour.{option.Item1.ToLowerInvariant()}", option.Item1, () => SetFolderTintForItems(folders, color), folders.Count > 0, Icons.ToolbarPalette, "", "", true, current);
                }

                colours.AddSeparator();
                colours.AddAction("outliner.folder-colour.custom", "Custom…", () => OpenFolderTintPicker(folders), folders.Count > 0, Icons.ToolbarPalette);
            }, Icons.ToolbarPalette);
        }
    }
}
