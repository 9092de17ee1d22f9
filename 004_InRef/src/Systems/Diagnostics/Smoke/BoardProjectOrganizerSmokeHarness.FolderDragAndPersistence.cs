/*
 * Drives the project organizer's drag-and-drop by raising synthetic routed DragOver, DragLeave and
 * Drop events on its rendered header, card and gutter elements, then checking the view-model tree
 * after each drop. The steps run in a fixed order that depends on the one before: a root board
 * goes into the empty created folder, boards and folders are reordered, folders are nested two
 * levels deep, promoted back to the project root and nested again, an ancestor-into-descendant
 * drop is rejected, and a board is dropped into a collapsed nested folder. A context-menu move
 * then checks that the destination path is revealed. Finally the index and manifest are read back
 * from disk to confirm the tree persisted. Most drag steps follow the same pattern: DragOver, an
 * optional feedback check or PNG snapshot, Drop, a dispatcher pump with a layout pass, then one
 * combined assertion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Channels;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using InRef.UI;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class BoardProjectOrganizerSmokeHarness
{
    private static void VerifyProjectFolderDragAndPersistence(
        BoardProjectTabStrip control,
        FrameworkElement projectContainer,
        BoardProjectViewModel project,
        BoardProjectFolderViewModel createdFolder,
        Guid vehiclesId,
        string indexPath,
        string outputDirectory)
    {
        // Expands every folder so the board rows inside them are realized, because each hierarchy
        // check here demands that every board be visible.
        foreach (BoardProjectFolderViewModel folder in project.Folders)
        {
            folder.IsExpanded = true;
        }

        // Pumping the dispatcher and then forcing layout lets expansion and collection changes
        // reach the visual tree before elements are searched or hit-tested. The same pair follows
        // every drop below.
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);
        // A sorted snapshot of board ids. It is compared after moves and after reload to prove
        // that boards were moved rather than duplicated or lost. Sorting makes the comparison
        // ignore order.
        Guid[] originalBoardIds = project.AllBoards
            .Select(board => board.Id)
            .OrderBy(id => id)
            .ToArray();
        // The same board is carried through the whole method: into the created folder, then into
        // the nested Environments folder, back to root, and finally through the context menu.
        BoardProjectBoardViewModel rootBoard = project.RootBoards.FirstOrDefault()
            ?? throw new InvalidOperationException("The folder drag fixture has no root board to organize.");
        EditorButton folderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, createdFolder))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader");
        FrameworkElement emptyFolderDropTarget = FindFolderDropTarget(projectContainer, createdFolder);
        // The point sits at x 1, the target's left edge, and at half its height, clamped to at
        // least 1. For example, a height of 30 gives (1, 15).
        Point nestPoint = new(1d, Math.Max(1d, emptyFolderDropTarget.ActualHeight / 2d));
        // Hit-testing must return the target itself rather than a child, so that events raised
        // directly on it match where real mouse input would route.
        Require(
            emptyFolderDropTarget.AllowDrop
                && ReferenceEquals(emptyFolderDropTarget.InputHitTest(nestPoint), emptyFolderDropTarget),
            "The empty folder's disclosure gutter is not an active header drop target.");
        // DragOver runs first so the control computes its drop feedback. "Inside" with a uniform
        // 1-unit border is the nesting indicator.
        DragEventArgs nestOverArgs = RaiseProjectDragEvent(emptyFolderDropTarget, rootBoard, nestPoint, DragDrop.DragOverEvent);
        VerifyFolderDropFeedback(emptyFolderDropTarget, "Inside", new Thickness(1));
        RenderCurrentVisual(
            emptyFolderDropTarget,
            Path.Combine(outputDirectory, "project-folder-nest-feedback.png"));
        // Drop reuses the DragOver point so the drop relation matches the feedback that was just
        // verified.
        DragEventArgs nestDropArgs = RaiseProjectDragEvent(emptyFolderDropTarget, rootBoard, nestPoint, DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // Besides the Move effects, the board must leave the root, appear exactly once in the
        // folder, and the folder must stay expanded. The target's Tag is expected to be null
        // again, which is the cleared-feedback state also checked after DragLeave.
        Require(
            nestOverArgs.Handled
                && nestOverArgs.Effects == DragDropEffects.Move
                && nestDropArgs.Handled
                && nestDropArgs.Effects == DragDropEffects.Move
                && !project.RootBoards.Contains(rootBoard)
                && createdFolder.IsExpanded
                && createdFolder.Boards.Count(board => ReferenceEquals(board, rootBoard)) == 1
                && emptyFolderDropTarget.Tag == null
                && project.AllBoards.Select(board => board.Id).OrderBy(id => id).SequenceEqual(originalBoardIds),
            "Dragging a root board onto a folder did not move it exactly once through the routed drop handlers.");
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);

        // Vehicles is located by the id passed in, not by position, since folder order changes
        // below.
        BoardProjectFolderViewModel vehicles = project.Folders.Single(folder => folder.Id == vehiclesId);
        Require(vehicles.Boards.Count >= 2, "The board reorder fixture needs at least two boards in Vehicles.");
        // The last board is dragged onto the top edge (y 1) of the first card, which should insert
        // it before that card. With boards [A, B, C], dragging C onto A's top gives [C, A, B],
        // which is what the index 0 and index 1 checks expect.
        BoardProjectBoardViewModel lastVehicleBoard = vehicles.Boards[^1];
        BoardProjectBoardViewModel firstVehicleBoard = vehicles.Boards[0];
        EditorButton firstVehicleCard = FindDescendants<EditorButton>(FindBoardRow(projectContainer, firstVehicleBoard)).Single();
        Point boardReorderPoint = new(
            Math.Max(1d, firstVehicleCard.ActualWidth / 2d),
            1d);
        DragEventArgs boardOverArgs = RaiseProjectDragEvent(
            firstVehicleCard,
            lastVehicleBoard,
            boardReorderPoint,
            DragDrop.DragOverEvent);
        DragEventArgs boardDropArgs = RaiseProjectDragEvent(
            firstVehicleCard,
            lastVehicleBoard,
            boardReorderPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            boardOverArgs.Handled
                && boardOverArgs.Effects == DragDropEffects.Move
                && boardDropArgs.Handled
                && boardDropArgs.Effects == DragDropEffects.Move
                && ReferenceEquals(vehicles.Boards[0], lastVehicleBoard)
                && ReferenceEquals(vehicles.Boards[1], firstVehicleBoard),
            "Dragging a project board above a sibling did not reorder the folder UI.");
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);

        // Dragging the created folder onto the top edge of the Vehicles header should produce a
        // "Before" relation. Its feedback is a 2-unit top border only, unlike the full border used
        // for nesting.
        folderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, vehicles))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader");
        Point folderReorderPoint = new(
            Math.Max(1d, folderHeader.ActualWidth / 2d),
            1d);
        DragEventArgs folderOverArgs = RaiseProjectDragEvent(
            folderHeader,
            createdFolder,
            folderReorderPoint,
            DragDrop.DragOverEvent);
        // Feedback is read from Vehicles' folder drop target, not from the header button the event
        // was raised on.
        FrameworkElement reorderDropTarget = FindFolderDropTarget(projectContainer, vehicles);
        VerifyFolderDropFeedback(
            reorderDropTarget,
            expectedDropRelation: "Before",
            expectedBorderThickness: new Thickness(0, 2, 0, 0));
        RenderCurrentVisual(
            projectContainer,
            Path.Combine(outputDirectory, "project-folder-reorder-feedback.png"));
        DragEventArgs folderDropArgs = RaiseProjectDragEvent(
            folderHeader,
            createdFolder,
            folderReorderPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // Success means the created folder now comes first in the project's folder list.
        Require(
            folderOverArgs.Handled
                && folderOverArgs.Effects == DragDropEffects.Move
                && folderDropArgs.Handled
                && folderDropArgs.Effects == DragDropEffects.Move
                && ReferenceEquals(project.Folders[0], createdFolder),
            "Dragging a folder above a sibling did not reorder the project UI.");
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);

        // The DataContext filter keeps Single pinned to Vehicles' own header, because
        // FindDescendants searches the whole row subtree, which can include nested rows.
        folderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, vehicles))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, vehicles));
        // Aiming at the header's center, rather than its top edge, selects the "Inside" relation,
        // so this drop reparents instead of reordering.
        Point folderCenterPoint = new(
            Math.Max(1d, folderHeader.ActualWidth / 2d),
            Math.Max(1d, folderHeader.ActualHeight / 2d));
        DragEventArgs folderNestOverArgs = RaiseProjectDragEvent(
            folderHeader,
            createdFolder,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        VerifyFolderDropFeedback(
            FindFolderDropTarget(projectContainer, vehicles),
            expectedDropRelation: "Inside",
            expectedBorderThickness: new Thickness(1));
        DragEventArgs folderNestDropArgs = RaiseProjectDragEvent(
            folderHeader,
            createdFolder,
            folderCenterPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // Reparenting must make the created folder Vehicles' only child, remove it from the root
        // folders, and leave Vehicles expanded so the moved subtree stays visible.
        Require(
            folderNestOverArgs.Handled
                && folderNestOverArgs.Effects == DragDropEffects.Move
                && folderNestDropArgs.Handled
                && folderNestDropArgs.Effects == DragDropEffects.Move
                && ReferenceEquals(createdFolder.ParentFolder, vehicles)
                && vehicles.ChildFolders.SequenceEqual(new[] { createdFolder })
                && !project.RootFolders.Contains(createdFolder)
                && vehicles.IsExpanded,
            "Center-dropping a folder onto another folder did not reparent the complete folder subtree.");
        // Environments is found by its exact name among the root folders. The other root folders,
        // apart from Vehicles and Environments, keep their current order. After Environments is
        // nested, the root list must read Vehicles followed by that unchanged order.
        BoardProjectFolderViewModel environments = project.RootFolders
            .Single(folder => string.Equals(folder.Name, "Environments", StringComparison.Ordinal));
        BoardProjectFolderViewModel[] rootDrawerOrder = project.RootFolders
            .Where(folder => !ReferenceEquals(folder, vehicles) && !ReferenceEquals(folder, environments))
            .ToArray();
        folderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, createdFolder))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, createdFolder));
        folderCenterPoint = new(
            Math.Max(1d, folderHeader.ActualWidth / 2d),
            Math.Max(1d, folderHeader.ActualHeight / 2d));
        // Dropping Environments on the center of the already-nested created folder builds the
        // chain Vehicles > created folder > Environments.
        DragEventArgs firstNestOverArgs = RaiseProjectDragEvent(
            folderHeader,
            environments,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        DragEventArgs firstNestDropArgs = RaiseProjectDragEvent(
            folderHeader,
            environments,
            folderCenterPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            firstNestOverArgs.Handled
                && firstNestOverArgs.Effects == DragDropEffects.Move
                && firstNestDropArgs.Handled
                && firstNestDropArgs.Effects == DragDropEffects.Move
                && ReferenceEquals(environments.ParentFolder, createdFolder)
                && createdFolder.ChildFolders.SequenceEqual(new[] { environments })
                && project.RootFolders.SequenceEqual(new[] { vehicles }.Concat(rootDrawerOrder))
                && createdFolder.IsExpanded,
            "Folder dragging did not produce a stable two-level nested hierarchy.");

        // The project header is matched by automation id and by DataContext so that only this
        // project's header is used. A drop there must promote a nested folder to root, with a null
        // ParentFolder.
        FrameworkElement projectHeader = FindDescendants<FrameworkElement>(projectContainer)
            .Single(element => AutomationProperties.GetAutomationId(element) == "ProjectTabHeader"
                && ReferenceEquals(element.DataContext, project));
        Point projectHeaderPoint = new(
            Math.Max(1d, projectHeader.ActualWidth / 2d),
            Math.Max(1d, projectHeader.ActualHeight / 2d));
        DragEventArgs rootPromotionOverArgs = RaiseProjectDragEvent(
            projectHeader,
            environments,
            projectHeaderPoint,
            DragDrop.DragOverEvent);
        DragEventArgs rootPromotionDropArgs = RaiseProjectDragEvent(
            projectHeader,
            environments,
            projectHeaderPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            rootPromotionOverArgs.Handled
                && rootPromotionOverArgs.Effects == DragDropEffects.Move
                && rootPromotionDropArgs.Handled
                && rootPromotionDropArgs.Effects == DragDropEffects.Move
                && environments.ParentFolder == null
                && project.RootFolders.Contains(environments)
                && !createdFolder.ChildFolders.Contains(environments),
            "Dragging a nested folder onto the project header did not return it to the project root.");
        // Nesting Environments again through the same center-drop path shows that promotion to
        // root left it in a state that accepts reparenting.
        folderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, createdFolder))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, createdFolder));
        folderCenterPoint = new(
            Math.Max(1d, folderHeader.ActualWidth / 2d),
            Math.Max(1d, folderHeader.ActualHeight / 2d));
        DragEventArgs secondNestOverArgs = RaiseProjectDragEvent(
            folderHeader,
            environments,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        DragEventArgs secondNestDropArgs = RaiseProjectDragEvent(
            folderHeader,
            environments,
            folderCenterPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            secondNestOverArgs.Handled
                && secondNestOverArgs.Effects == DragDropEffects.Move
                && secondNestDropArgs.Handled
                && secondNestDropArgs.Effects == DragDropEffects.Move
                && ReferenceEquals(environments.ParentFolder, createdFolder)
                && createdFolder.ChildFolders.SequenceEqual(new[] { environments }),
            "A folder returned to the project root could not be nested again through the same routed drop path.");
        // The cycle check that follows still expects Environments under the created folder once
        // this call returns.
        VerifyNestedFolderEdgeReorder(control, projectContainer, createdFolder, environments);

        EditorButton nestedFolderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, environments))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, environments));
        folderCenterPoint = new(
            Math.Max(1d, nestedFolderHeader.ActualWidth / 2d),
            Math.Max(1d, nestedFolderHeader.ActualHeight / 2d));
        // Vehicles is dragged onto its own grandchild, Environments. Both events must be handled
        // with effect None, and all three parent links must stay unchanged. No dispatcher pump
        // follows because nothing should have moved.
        DragEventArgs cycleOverArgs = RaiseProjectDragEvent(
            nestedFolderHeader,
            vehicles,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        DragEventArgs cycleDropArgs = RaiseProjectDragEvent(
            nestedFolderHeader,
            vehicles,
            folderCenterPoint,
            DragDrop.DropEvent);
        Require(
            cycleOverArgs.Handled
                && cycleOverArgs.Effects == DragDropEffects.None
                && cycleDropArgs.Handled
                && cycleDropArgs.Effects == DragDropEffects.None
                && vehicles.ParentFolder == null
                && ReferenceEquals(createdFolder.ParentFolder, vehicles)
                && ReferenceEquals(environments.ParentFolder, createdFolder),
            "Dragging an ancestor into its descendant was not rejected without changing the tree.");

        // Environments is collapsed so the next drop targets a collapsed nested folder through its
        // disclosure gutter.
        environments.IsExpanded = false;
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        nestedFolderHeader = FindDescendants<EditorButton>(FindFolderRow(projectContainer, environments))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, environments));
        FrameworkElement nestedDisclosureTarget = FindFolderDropTarget(projectContainer, environments);
        Point disclosurePoint = new(14, Math.Max(1d, nestedDisclosureTarget.ActualHeight / 2d));
        // The event is raised on whatever child element is actually under the gutter point. The
        // point is therefore converted from the drop target's coordinates into that element's
        // coordinates.
        UIElement disclosureHitTarget = nestedDisclosureTarget.InputHitTest(disclosurePoint) as UIElement
            ?? throw new InvalidOperationException("The nested disclosure gutter has no routed input target.");
        folderCenterPoint = nestedDisclosureTarget.TranslatePoint(disclosurePoint, disclosureHitTarget);
        DragEventArgs disclosureOverArgs = RaiseProjectDragEvent(
            disclosureHitTarget,
            rootBoard,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        // The feedback is checked on the folder's drop target, even though the event was raised on
        // the child element.
        VerifyFolderDropFeedback(
            nestedDisclosureTarget,
            expectedDropRelation: "Inside",
            expectedBorderThickness: new Thickness(1));
        // DragLeave must clear the nesting feedback, with Tag back to null. DragOver is then
        // raised again so the Drop that follows has fresh feedback.
        RaiseProjectDragEvent(
            disclosureHitTarget,
            rootBoard,
            folderCenterPoint,
            DragDrop.DragLeaveEvent);
        Require(
            nestedDisclosureTarget.Tag == null,
            "Leaving a folder's disclosure gutter did not clear its nesting feedback.");
        disclosureOverArgs = RaiseProjectDragEvent(
            disclosureHitTarget,
            rootBoard,
            folderCenterPoint,
            DragDrop.DragOverEvent);
        DragEventArgs disclosureDropArgs = RaiseProjectDragEvent(
            disclosureHitTarget,
            rootBoard,
            folderCenterPoint,
            DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // The board must leave the created folder, where the first step placed it, and land
        // exactly once in Environments. Environments must also expand so the result can be seen.
        Require(
            disclosureOverArgs.Handled
                && disclosureOverArgs.Effects == DragDropEffects.Move
                && disclosureDropArgs.Handled
                && disclosureDropArgs.Effects == DragDropEffects.Move
                && environments.IsExpanded
                && !createdFolder.Boards.Contains(rootBoard)
                && environments.Boards.Count(board => ReferenceEquals(board, rootBoard)) == 1
                && project.AllBoards.Select(board => board.Id).OrderBy(id => id).SequenceEqual(originalBoardIds),
            "Dragging a board into a collapsed nested folder did not move it exactly once and reveal the result.");
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);

        // The created folder now holds only the child folder Environments and no boards.
        // HasContents must still be true, and collapsing the folder must hide the nested folder's
        // drop target.
        createdFolder.IsExpanded = false;
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            createdFolder.HasContents
                && createdFolder.Boards.Count == 0
                && !FindFolderDropTarget(projectContainer, environments).IsVisible,
            "Collapsing a folder containing only child folders did not hide its descendants.");
        // Returning the board to root through the organizer API gives the context-menu step a real
        // move to perform.
        Require(
            control.Organizer.MoveProjectBoardToFolder(rootBoard, null),
            "The nested Move to Folder context fixture could not return its board to root.");
        // Vehicles and Environments are collapsed; the created folder was collapsed above. This
        // hides the whole destination path, so the menu action must reveal it.
        vehicles.IsExpanded = false;
        environments.IsExpanded = false;
        // The child id embeds the folder Guid in "N" format, which is 32 hex digits without
        // hyphens. The label must join every ancestor name with " / ". For example, this gives
        // "Vehicles / New / Environments" if the created folder were named New.
        EditorContextMenuItem moveToFolder = control.BuildProjectBoardContextMenu(rootBoard).Items
            .Single(item => item.Id == "project-board.move-to")
            .Children.Single(item => item.Id == $"project-board.move-to.folder.{environments.Id:N}");
        Require(
            moveToFolder.Label == $"{vehicles.Name} / {createdFolder.Name} / {environments.Name}"
                && moveToFolder.IsEnabled,
            "Move to Folder did not identify the full ancestor path of a hidden nested folder.");
        // Invoking the item must move the board and expand all three folders on the path.
        moveToFolder.Invoke();
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(
            vehicles.IsExpanded
                && createdFolder.IsExpanded
                && environments.IsExpanded
                && environments.Boards.Contains(rootBoard),
            "Moving a board through its context menu did not reveal the full destination folder path.");
        VerifyProjectHierarchy(projectContainer, project, requireEveryBoardVisible: true);

        // A fresh store instance reads from disk rather than from in-memory state. The index and
        // manifest JSON files are also deserialized directly, so each file is checked on its own.
        BoardProjectIndexStore reopenedStore = new(indexPath);
        BoardProjectRecord reopenedProject = reopenedStore.LoadProject(project.ProjectFilePath);
        BoardProjectIndexDocument indexDocument =
            JsonSerializer.Deserialize<BoardProjectIndexDocument>(File.ReadAllText(indexPath))
            ?? throw new InvalidDataException("The nested-folder catalog could not be read.");
        BoardProjectManifestDocument manifestDocument =
            JsonSerializer.Deserialize<BoardProjectManifestDocument>(File.ReadAllText(project.ProjectFilePath))
            ?? throw new InvalidDataException("The nested-folder manifest could not be read.");
        BoardProjectRecord indexedProject = indexDocument.Projects.Single(record => record.Id == project.Id);
        BoardProjectRecord manifestProject = manifestDocument.Project;
        // The persisted Order values of the Vehicles boards must reproduce the reordered UI
        // sequence.
        Guid[] persistedVehicleOrder = reopenedProject.Boards
            .Where(board => board.FolderId == vehicles.Id)
            .OrderBy(board => board.Order)
            .Select(board => board.Id)
            .ToArray();
        // Folder id order must match the view model, and each parent link must agree in the
        // reloaded store, the raw index and the manifest. The moved board must be recorded in
        // Environments, and the sorted id set must equal the original snapshot, which rules out
        // duplicated board records.
        bool folderOrderPersisted = reopenedProject.Folders.Select(folder => folder.Id)
            .SequenceEqual(project.Folders.Select(folder => folder.Id))
            && reopenedProject.Folders.Single(folder => folder.Id == vehicles.Id).ParentFolderId == null
            && reopenedProject.Folders.Single(folder => folder.Id == createdFolder.Id).ParentFolderId == vehicles.Id
            && reopenedProject.Folders.Single(folder => folder.Id == environments.Id).ParentFolderId == createdFolder.Id
            && indexedProject.Folders.Single(folder => folder.Id == createdFolder.Id).ParentFolderId == vehicles.Id
            && indexedProject.Folders.Single(folder => folder.Id == environments.Id).ParentFolderId == createdFolder.Id
            && manifestProject.Folders.Single(folder => folder.Id == createdFolder.Id).ParentFolderId == vehicles.Id
            && manifestProject.Folders.Single(folder => folder.Id == environments.Id).ParentFolderId == createdFolder.Id
            && reopenedProject.Boards.Single(board => board.Id == rootBoard.Id).FolderId == environments.Id
            && persistedVehicleOrder.SequenceEqual(vehicles.Boards.Select(board => board.Id))
            && reopenedProject.Boards.Select(board => board.Id).OrderBy(id => id).SequenceEqual(originalBoardIds);
        Require(
            folderOrderPersisted,
            "Folder and board drag order did not persist without duplicating project identities.");
        // A final snapshot of the organized tree is written beside the earlier feedback images.
        RenderCurrentVisual(
            projectContainer,
            Path.Combine(outputDirectory, "project-folders-organized.png"));
    }
}
