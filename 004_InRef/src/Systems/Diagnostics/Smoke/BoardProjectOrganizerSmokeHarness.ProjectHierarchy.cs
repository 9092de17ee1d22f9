/*
 * Checks that a rendered project tree in the live WPF element tree matches its board project view
 * model. It finds elements under the project container by automation id and ties each one to the
 * model through its DataContext. It then compares item order, row visibility, folder icon and
 * name, disclosure state and indentation against the model. Finally it rebuilds the expected order
 * of visible boards by walking the expanded folders, and passes every check with a failure message
 * to Require.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using InRef.Controls;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class BoardProjectOrganizerSmokeHarness
{
    /// <summary>
    /// Returns every board row found under the container, hidden ones included.
    /// requireEveryBoardVisible adds a stricter check that assumes all folders are expanded, so
    /// every board row must be shown exactly once.
    /// </summary>
    private static FrameworkElement[] VerifyProjectHierarchy(
        FrameworkElement projectContainer, BoardProjectViewModel project,
        bool requireEveryBoardVisible)
    {
        // Single throws if the automation id is missing or appears twice, so a broken template
        // fails here before any Require runs.
        var rootBoards = FindDescendants<ItemsControl>(projectContainer).Single(items =>
            AutomationProperties.GetAutomationId(items) == "ProjectRootBoards");
        var rootFolders = FindDescendants<ItemsControl>(projectContainer).Single(items =>
            AutomationProperties.GetAutomationId(items) == "ProjectFolders");
        var folderRows = FindDescendants<FrameworkElement>(projectContainer).Where(element =>
            AutomationProperties.GetAutomationId(element) == "ProjectFolderRow").ToArray();
        // Rendered folder rows are compared with project.Folders in sequence. The order of that
        // collection must therefore match the order in which rows appear in the visual tree.
        Guid[] expectedFolderIds = project.Folders.Select(folder => folder.Id).ToArray();
        Guid[] renderedFolderIds = folderRows.Select(row =>
            ((BoardProjectFolderViewModel)row.DataContext).Id).ToArray();
        Require(rootBoards.Items.Cast<BoardProjectBoardViewModel>()
            .SequenceEqual(project.RootBoards) &&
                rootFolders.Items.Cast<BoardProjectFolderViewModel>()
            .SequenceEqual(project.RootFolders) &&
            renderedFolderIds.SequenceEqual(expectedFolderIds) &&
            folderRows.All(row => row.IsVisible == IsFolderVisible(
                (BoardProjectFolderViewModel)row.DataContext)),
            "The permanent project hierarchy did not render root boards and folders in model order.");
        // This search is limited to the root boards host, so board rows nested inside folders are
        // left out of the root order check.
        var rootBoardRows = FindDescendants<FrameworkElement>(rootBoards).Where(element =>
            AutomationProperties.GetAutomationId(element) == "ProjectDirectBoardRow").ToArray();
        Require(rootBoardRows.Select(row => ((BoardProjectBoardViewModel)row.DataContext).Id)
            .SequenceEqual(project.RootBoards.Select(board => board.Id)),
            "The permanent project hierarchy did not render root boards in root order.");

        foreach (var folder in project.Folders)
        {
            // ReferenceEquals ties the row to this exact view model instance, not to an
            // equal-looking copy.
            var row = folderRows.Single(candidate => ReferenceEquals(candidate.DataContext, folder));
            // A folder row also contains its nested folders' rows, so each lookup also filters on
            // DataContext to pick only this folder's own header, toggle and children panel.
            var header = FindDescendants<EditorButton>(row).Single(button =>
                AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader" &&
                ReferenceEquals(button.DataContext, folder));
            var disclosure = FindDescendants<EditorToggleButton>(row).Single(button =>
                AutomationProperties.GetAutomationId(button) == "ProjectFolderDisclosure" &&
                ReferenceEquals(button.DataContext, folder));
            var children = FindDescendants<FrameworkElement>(row).Single(element =>
                AutomationProperties.GetAutomationId(element) == "ProjectFolderChildren" &&
                ReferenceEquals(element.DataContext, folder));
            var disclosureIcon = FindDescendants<TintedIcon>(disclosure).Single();
            var folderIcons = FindDescendants<IconVectorPresenter>(header).Where(icon =>
                AutomationProperties.GetAutomationId(icon) == "ProjectFolderIcon" &&
                ReferenceEquals(icon.DataContext, folder)).ToArray();
            var folderNames = FindDescendants<TextBlock>(header).Where(text =>
                ReferenceEquals(text.DataContext, folder)).ToArray();
            // Requiring exactly one TextBlock bound to the folder inside the header rules out any
            // extra text, such as a board count, rendered next to the name.
            Require(folderIcons.Length == 1 &&
                folderIcons[0].CatalogId == folder.IconCatalogId &&
                folderIcons[0].Glyph == folder.IconGlyph &&
                folderNames.Length == 1 && folderNames[0].Text == folder.Name,
                $"Folder '{folder.Name}' did not render exactly one catalog icon and one name, or still rendered a separate board-count label.");
            // An empty folder's toggle must be Hidden rather than Collapsed, so it keeps its
            // layout space. The chevron must be the exact shared icon instance for the current
            // expansion state.
            Require(disclosure.IsChecked == folder.IsExpanded && disclosure.Visibility ==
                (folder.HasContents
                    ? Visibility.Visible
                    : Visibility.Hidden) && ReferenceEquals(disclosureIcon.Source,
                (folder.IsExpanded ? Icons.ToolbarChevronDown : Icons.ToolbarChevronRight)),
                $"Folder '{folder.Name}' did not expose an accurate, usable disclosure state.");
            // Bounds are converted into the container's coordinates so that left edges from
            // different rows can be compared directly.
            var titleBounds = folderNames[0].TransformToAncestor(projectContainer)
                .TransformBounds(new Rect(folderNames[0].RenderSize));
            switch (folder.ParentFolder)
            {
                // A top-level folder title must line up with each root board title within 1.5
                // pixels of horizontal drift.
                case null:
                    foreach (var boardRow in rootBoardRows)
                    {
                        var boardPresenter = (BoardProjectBoardViewModel)boardRow.DataContext;
                        var boardTitle = FindDescendants<TextBlock>(boardRow).Single(text =>
                            text.Text == boardPresenter.Title);
                        var boardBounds = boardTitle.TransformToAncestor(projectContainer)
                            .TransformBounds(new Rect(boardTitle.RenderSize));
                        Require(Math.Abs(boardBounds.Left - titleBounds.Left) <= 1.5,
                            "Root board and folder titles do not share a consistent first-level tree column.");
                    }
                    break;
                // The null case is matched first, so this pattern catches every folder that has a
                // parent.
                case var parent:
                    var parentRow = folderRows.Single(candidate =>
                        ReferenceEquals(candidate.DataContext, parent));
                    var parentTitle = FindDescendants<TextBlock>(
                        FindDescendants<EditorButton>(parentRow).Single(button =>
                            AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader" &&
                            ReferenceEquals(button.DataContext, parent))).Single(text =>
                        ReferenceEquals(text.DataContext, parent) &&
                        text.Text == parent.Name);
                    var parentTitleBounds = parentTitle.TransformToAncestor(projectContainer)
                        .TransformBounds(new Rect(parentTitle.RenderSize));
                    // A nested title must start at least 18 pixels to the right of its parent's
                    // title. For example, a parent title at 24 requires the child at 42 or more.
                    Require(titleBounds.Left >= parentTitleBounds.Left + 18,
                        $"Folder '{folder.Name}' is not visibly indented beneath folder '{parent.Name}'.");
                    break;
            }

            var nestedFoldersHost = FindDescendants<ItemsControl>(row).Single(items =>
                AutomationProperties.GetAutomationId(items) == "ProjectChildFolders" &&
                ReferenceEquals(items.DataContext, folder));
            var boardsHost = FindDescendants<ItemsControl>(row).Single(items =>
                AutomationProperties.GetAutomationId(items) == "ProjectFolderBoards" &&
                ReferenceEquals(items.DataContext, folder));
            // Only board rows under this folder's own boards host are taken, not those of nested
            // folders.
            var childBoardRows = FindDescendants<FrameworkElement>(boardsHost).Where(element =>
                AutomationProperties.GetAutomationId(element) == "ProjectDirectBoardRow").ToArray();
            Require(nestedFoldersHost.Items.Cast<BoardProjectFolderViewModel>()
                .SequenceEqual(folder.ChildFolders) &&
                boardsHost.Items.Cast<BoardProjectBoardViewModel>()
                    .SequenceEqual(folder.Boards),
                $"Folder '{folder.Name}' did not bind its child folders and boards in model order.");
            // Visibility checks run only for folders that are shown, because every row under a
            // hidden folder is invisible whatever the folder's own state.
            if (folder.IsExpanded &&
                IsFolderVisible(folder))
            {
                Require(children.Visibility == Visibility.Visible &&
                    childBoardRows.Select(boardRow => ((BoardProjectBoardViewModel)boardRow.DataContext).Id)
                        .SequenceEqual(folder.Boards.Select(board => board.Id)) &&
                        childBoardRows.All(boardRow => boardRow.IsVisible),
                    $"Expanded folder '{folder.Name}' did not show its board rows in order.");
                foreach (var boardRow in childBoardRows)
                {
                    var childBoard = (BoardProjectBoardViewModel)boardRow.DataContext;
                    var title = FindDescendants<TextBlock>(boardRow).Single(text =>
                        text.Text == childBoard.Title);
                    var bounds = title.TransformToAncestor(projectContainer)
                        .TransformBounds(new Rect(title.RenderSize));
                    // Each board title under an expanded folder must also be indented by at least
                    // 18 pixels past the folder's title.
                    Require(bounds.Left >= titleBounds.Left + 18,
                        $"Board '{childBoard.Title}' is not visibly indented beneath folder '{folder.Name}'.");
                }
            }
            else if (!folder.IsExpanded &&
                IsFolderVisible(folder))
                Require(children.Visibility == Visibility.Collapsed &&
                    children.ActualHeight <= 0.01 &&
                    childBoardRows.All(boardRow => !boardRow.IsVisible),
                    $"Collapsed folder '{folder.Name}' left a child board row visible.");
        }

        // This collects board rows from the whole container, both root rows and folder rows.
        var boardRows = FindDescendants<FrameworkElement>(projectContainer).Where(element =>
            AutomationProperties.GetAutomationId(element) == "ProjectDirectBoardRow").ToArray();
        // Expected visible order is all root boards first, then a depth-first walk of each root
        // folder. For example, with root board A and expanded folder F holding collapsed subfolder
        // G (board C) and board B, the result is [A, B].
        var renderedIds = new List<Guid>(project.RootBoards.Select(board => board.Id));
        foreach (var rootFolder in project.RootFolders)
            AppendVisibleBoardIds(rootFolder, renderedIds);
        var expectedIds = project.AllBoards.Select(board => board.Id).ToArray();
        var visibleIds = boardRows.Where(row => row.IsVisible)
            .Select(row => ((BoardProjectBoardViewModel)row.DataContext).Id)
            .ToArray();
        // These checks confirm that the count matches AllBoards, that ids are unique, that visible
        // rows follow the expected order, and that no board id is rendered by more than one row.
        Require(project.BoardCount == expectedIds.Length && expectedIds.Distinct().Count() ==
            expectedIds.Length && visibleIds.SequenceEqual(renderedIds) &&
            boardRows.GroupBy(row => ((BoardProjectBoardViewModel)row.DataContext).Id)
                .All(group => group.Count() == 1),
            "The permanent project hierarchy duplicated, lost, or misplaced a board row.");
        // Sorting both id lists turns the last check into a set comparison, so this holds
        // regardless of display order.
        if (requireEveryBoardVisible)
            Require(project.Folders.All(folder => folder.IsExpanded) &&
                boardRows.Length == project.BoardCount &&
                boardRows.All(row => row.IsVisible) &&
                boardRows.Select(row => ((BoardProjectBoardViewModel)row.DataContext).Id)
                    .OrderBy(id => id)
                    .SequenceEqual(expectedIds.OrderBy(id => id)),
                "The fully expanded project hierarchy did not render every board exactly once.");
        return boardRows;

        // Within each folder, child folders are walked before its own boards, which matches the
        // order the rows must appear in.
        void AppendVisibleBoardIds(BoardProjectFolderViewModel folder,
            ICollection<Guid> destination)
        {
            // Stopping at a collapsed folder drops all of its descendants, even ones that are
            // expanded themselves.
            if (!folder.IsExpanded)
                return;
            foreach (var childFolder in folder.ChildFolders)
                AppendVisibleBoardIds(childFolder, destination);
            foreach (var childBoard in folder.Boards)
                destination.Add(childBoard.Id);
        }
    }
}
