/*
 * Runs a scripted check of the project organizer inside a real MainWindow. It seeds a one-project
 * index in an output directory and points INREF_PROJECT_INDEX_PATH at it. It then opens the window
 * off-screen, finds the organizer control and the rendered project, and passes them to the
 * context-menu checks and then the drag-and-persistence checks. The remaining helpers walk the
 * visual tree, raise synthetic mouse, key and drag events, pump the dispatcher, render PNGs and
 * turn failed conditions into exceptions. On the way out, the environment variable, the
 * application's shutdown mode and the user preferences are put back.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Drives the permanent project organizer in a real MainWindow against an isolated project index:
/// context menus and inline renames, then folder and board drag, nesting and persistence.
/// </summary>
public static partial class BoardProjectOrganizerSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against every argument in TryRunFromArgs.
    /// </summary>
    public const string CommandLineSwitch = "--board-project-organizer-smoke";

    /// <summary>
    /// Returns false with exitCode 0 when the switch is absent, so the caller can continue
    /// normally; otherwise returns true, with exitCode 0 on a pass and 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null array is treated as empty so FindIndex does not throw.
        args ??= [];
        int switchIndex = Array.FindIndex(args, arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        // The argument after the switch is the output directory unless it starts with "--". For
        // example, "--board-project-organizer-smoke out" uses the full path of "out", while
        // "--board-project-organizer-smoke --other" falls back to the default diagnostics folder.
        string outputDirectory = switchIndex + 1 < args.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("board-project-organizer-smoke");
        Directory.CreateDirectory(outputDirectory);
        string indexPath = Path.Combine(outputDirectory, "board-projects.json");
        // Saved so the finally block can restore it; restoring null removes the variable again.
        string? previousIndexPath = Environment.GetEnvironmentVariable("INREF_PROJECT_INDEX_PATH");
        Application? application = Application.Current;
        // Null when no Application exists, in which case the shutdown mode is neither changed nor
        // restored.
        ShutdownMode? previousShutdown = application?.ShutdownMode;
        using IDisposable preserveUserPreferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        MainWindow? window = null;
        try
        {
            // With explicit shutdown, closing the test window cannot end the application that
            // hosts the run.
            if (application is not null)
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // The Vehicles id is kept for the drag checks, which compare against the seeded
            // folder.
            Guid vehiclesId = SeedProjectIndex(outputDirectory, indexPath);
            // The window reads the index during startup, so the variable is set before it exists.
            Environment.SetEnvironmentVariable("INREF_PROJECT_INDEX_PATH", indexPath);
            // Placed at -10000 and kept off the taskbar so the window is real but not seen.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1440,
                Height = 900,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false
            };
            window.Show();
            var host = window.DataContext as MainViewModel
                       ?? throw new InvalidOperationException("MainWindow has no editor view model.");
            // Gives loading, bindings and templates time to finish before the visual tree is
            // searched.
            PumpFor(window.Dispatcher, 250);
            window.UpdateLayout();
            // Single fails the run unless exactly one organizer strip rendered.
            var control = FindDescendants<BoardProjectTabStrip>(window).Single();
            var organizer = host.ProjectOrganizer;
            // The seeded index holds exactly one project, so anything else fails here.
            var project = organizer.Projects.Single();
            // Every later row lookup is scoped to this presenter, the one whose Content is the
            // project view model itself.
            FrameworkElement projectContainer = FindDescendants<ContentPresenter>(control)
                .FirstOrDefault(presenter => ReferenceEquals(presenter.Content, project))
                ?? throw new InvalidOperationException("The seeded project did not render in the organizer.");

            // The menu checks must run first because the folder they create is handed to the drag
            // checks.
            var createdFolder = VerifyProjectContextMenus(
                control, projectContainer, project, host, organizer, window, outputDirectory, indexPath);
            VerifyProjectFolderDragAndPersistence(
                control, projectContainer, project, createdFolder, vehiclesId, indexPath, outputDirectory);
            // The report is written only after both checks pass, and its counts reflect the
            // project as those checks left it.
            File.WriteAllText(Path.Combine(outputDirectory, "board-project-organizer-smoke-report.json"),
                JsonSerializer.Serialize(new { Passed = true, Folders = project.Folders.Count, Boards = project.AllBoards.Count() },
                    new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"PASS: board project organizer smoke: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Every failure, including Require messages, ends up here; the method still returns
            // true because the switch was handled.
            Console.Error.WriteLine($"FAIL: board project organizer smoke: {exception}");
            exitCode = 1;
        }
        finally
        {
            // Runs on pass and on fail, so a failed run does not leave the window, variable or
            // shutdown mode behind.
            window?.Close();
            Environment.SetEnvironmentVariable("INREF_PROJECT_INDEX_PATH", previousIndexPath);
            if (application is not null && previousShutdown.HasValue)
                application.ShutdownMode = previousShutdown.Value;
        }

        return true;
    }

    /// <summary>
    /// One project: the root board "Forest Lighting", a "Vehicles" folder with two boards and an
    /// empty "Environments" folder. Writes the boards, the manifest and the index; returns the
    /// Vehicles folder id.
    /// </summary>
    private static Guid SeedProjectIndex(string outputDirectory, string indexPath)
    {
        // All project files live under the output directory, so the run never touches a user's
        // projects.
        string projectRoot = Path.Combine(outputDirectory, "Organizer Smoke");
        Directory.CreateDirectory(projectRoot);
        var vehicles = new BoardProjectFolderRecord { Id = Guid.NewGuid(), Name = "Vehicles", Order = 0 };
        var environments = new BoardProjectFolderRecord { Id = Guid.NewGuid(), Name = "Environments", Order = 1 };
        // Each board record points at a real file, written as an empty document, so the window can
        // open it.
        BoardProjectBoardRecord Board(string title, Guid? folderId, int order)
        {
            string path = Path.Combine(projectRoot, title + ".inref");
            InRefProjectFormat.Save(path, new BoardDocument());
            return new BoardProjectBoardRecord
            {
                Id = Guid.NewGuid(), LocalDocumentId = Guid.NewGuid(), Title = title, Path = path, FolderId = folderId, Order = order
            };
        }

        // "Forest Lighting" has no FolderId and sits at the project root; the Vehicles boards are
        // ordered 0 and 1 inside their folder.
        var project = new BoardProjectRecord
        {
            Id = Guid.NewGuid(),
            Title = "Organizer Smoke",
            ProjectFilePath = Path.Combine(projectRoot, "Organizer Smoke.inrefproject"),
            Folders = [vehicles, environments],
            Boards = [Board("Forest Lighting", null, 0), Board("Vehicle Exterior", vehicles.Id, 0), Board("Vehicle Interior", vehicles.Id, 1)]
        };
        var options = new JsonSerializerOptions { WriteIndented = true };
        // The manifest and the index are written from the same record so they start out agreeing.
        File.WriteAllText(project.ProjectFilePath, JsonSerializer.Serialize(new BoardProjectManifestDocument { Project = project }, options));
        File.WriteAllText(indexPath, JsonSerializer.Serialize(new BoardProjectIndexDocument { Projects = [project] }, options));
        return vehicles.Id;
    }

    /// <summary>
    /// Creates a subfolder from the menu of the collapsed folder: the parent expands, the child
    /// opens a focused inline editor, Escape keeps the default name; the child is then removed so
    /// the folder (still named "References") has no subfolders again.
    /// </summary>
    private static void VerifyCollapsedFolderCreation(
        BoardProjectTabStrip control,
        FrameworkElement projectContainer,
        BoardProjectFolderViewModel folder,
        BoardProjectOrganizerViewModel organizer,
        Window renameTestWindow)
    {
        // Collapsing first is what makes the later IsExpanded check prove that creation expands
        // the parent.
        folder.IsExpanded = false;
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // Snapshotting the ids lets the new child be identified as the one id not in this set.
        var childIdsBefore = folder.ChildFolders.Select(child => child.Id).ToHashSet();
        var header = FindDescendants<EditorButton>(FindFolderRow(projectContainer, folder))
            .Single(button => AutomationProperties.GetAutomationId(button) == "ProjectFolderHeader"
                && ReferenceEquals(button.DataContext, folder));
        RaiseSecondaryClick(header);
        // The menu is read back from the control rather than found among popups.
        var menu = control.ActiveProjectContextMenu
            ?? throw new InvalidOperationException("Right-clicking a collapsed folder did not open a context menu.");
        // Raising ClickEvent directly runs the item's handler without the menu ever being
        // displayed.
        menu.Items.OfType<MenuItem>()
            .Single(item => AutomationProperties.GetAutomationId(item) == "project-folder.new-folder")
            .RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // Longer pump so the new row and its inline editor can render and take keyboard focus
        // before they are checked.
        PumpFor(control.Dispatcher, 220);
        control.UpdateLayout();
        // Single fails if the command created no folder or more than one.
        var child = folder.ChildFolders.Single(candidate => !childIdsBefore.Contains(candidate.Id));
        var renameBox = FindDescendants<TextBox>(FindFolderRow(projectContainer, child))
            .Single(textBox => AutomationProperties.GetAutomationId(textBox) == "ProjectFolderInlineRename"
                && ReferenceEquals(textBox.DataContext, child));
        Require(folder.IsExpanded && child.IsRenaming && renameBox.IsVisible && renameBox.IsKeyboardFocused
                && ReferenceEquals(child.ParentFolder, folder),
            "Creating a folder inside a collapsed folder did not expand it and focus the new folder's inline editor.");
        // Escape is delivered through the window's presentation source so the editor's
        // PreviewKeyDown handler sees a real key.
        renameBox.RaiseEvent(CreateRenameKey(renameTestWindow, Key.Escape));
        PumpFor(control.Dispatcher, 50);
        // The child is removed through the command rather than the UI, returning the fixture to
        // its prior state for later steps.
        organizer.DeleteFolderCommand.Execute(child);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        Require(!child.IsRenaming && folder.ChildFolders.Count == 0 && folder.Name == "References",
            "The collapsed-folder creation fixture did not return the folder to its prior state.");
    }

    /// <summary>
    /// Drops a nested folder on the bottom edge of its own row: an edge drop reorders among the
    /// siblings and must never un-nest the folder or duplicate it.
    /// </summary>
    private static void VerifyNestedFolderEdgeReorder(
        BoardProjectTabStrip control,
        FrameworkElement projectContainer,
        BoardProjectFolderViewModel parent,
        BoardProjectFolderViewModel nested)
    {
        var target = FindFolderDropTarget(projectContainer, nested);
        // For a 200 by 30 target this gives (100, 29), one pixel above the bottom edge in the
        // target's own coordinates; Math.Max keeps both values at least 1 for a zero-size element.
        var edge = new Point(Math.Max(1d, target.ActualWidth / 2d), Math.Max(1d, target.ActualHeight - 1d));
        // DragOver comes before Drop, matching the order a real drag delivers them in.
        RaiseProjectDragEvent(target, nested, edge, DragDrop.DragOverEvent);
        RaiseProjectDragEvent(target, nested, edge, DragDrop.DropEvent);
        PumpFor(control.Dispatcher, 50);
        control.UpdateLayout();
        // A null Tag means the drop cleared its feedback.
        Require(ReferenceEquals(nested.ParentFolder, parent)
                && parent.ChildFolders.Count(child => ReferenceEquals(child, nested)) == 1
                && target.Tag == null,
            "An edge drop on a nested folder un-nested or duplicated it, or left drop feedback behind.");
    }

    private static void VerifyFolderDropFeedback(
        FrameworkElement dropTarget, string expectedDropRelation, Thickness expectedBorderThickness)
    {
        // The first Border below the drop host is taken as the feedback border.
        var feedback = FindDescendants<Border>(dropTarget).First();
        // Equals also covers a null Tag, which is reported as "none".
        Require(Equals(dropTarget.Tag, expectedDropRelation) && feedback.BorderThickness == expectedBorderThickness,
            $"The folder drop feedback was {dropTarget.Tag ?? "none"} with border {feedback.BorderThickness}; " +
            $"expected {expectedDropRelation} with {expectedBorderThickness}.");
    }

    /// <summary>
    /// Single requires exactly one row per folder view model inside the container.
    /// </summary>
    private static FrameworkElement FindFolderRow(FrameworkElement container, BoardProjectFolderViewModel folder)
        => FindDescendants<FrameworkElement>(container).Single(element =>
            AutomationProperties.GetAutomationId(element) == "ProjectFolderRow" && ReferenceEquals(element.DataContext, folder));

    private static FrameworkElement FindBoardRow(FrameworkElement container, BoardProjectBoardViewModel board)
        => FindDescendants<FrameworkElement>(container).Single(element =>
            AutomationProperties.GetAutomationId(element) is "ProjectDirectBoardRow" or "ProjectBoardRow"
            && ReferenceEquals(element.DataContext, board));

    /// <summary>The folder header's drop host: the element that takes drops and carries the feedback Tag.</summary>
    private static FrameworkElement FindFolderDropTarget(FrameworkElement container, BoardProjectFolderViewModel folder)
        => FindDescendants<FrameworkElement>(FindFolderRow(container, folder))
            .First(element => element.AllowDrop && ReferenceEquals(element.DataContext, folder));

    /// <summary>
    /// Depth-first, parents before children, excluding the root itself; lazy, so First stops at the
    /// first match while Single scans the whole tree.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in FindDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>A folder shows only while every ancestor is expanded.</summary>
    private static bool IsFolderVisible(BoardProjectFolderViewModel folder)
    {
        // A top-level folder has no parent and so counts as visible.
        for (var parent = folder.ParentFolder; parent is not null; parent = parent.ParentFolder)
        {
            if (!parent.IsExpanded)
                return false;
        }

        return true;
    }

    private static bool HasVisualAncestor<T>(DependencyObject element) where T : DependencyObject
    {
        // Starts from the parent, so the element itself never counts.
        for (var parent = VisualTreeHelper.GetParent(element); parent is not null; parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is T)
                return true;
        }

        return false;
    }

    /// <summary>A real keyboard key press for the inline editors' PreviewKeyDown handlers.</summary>
    private static KeyEventArgs CreateRenameKey(Window window, Key key)
        => new(Keyboard.PrimaryDevice, PresentationSource.FromVisual(window)!, Environment.TickCount, key)
        {
            RoutedEvent = Keyboard.PreviewKeyDownEvent
        };

    /// <summary>Raises a right-button release, which opens the organizer's context menus.</summary>
    private static MouseButtonEventArgs RaiseSecondaryClick(UIElement target)
    {
        // Raised straight on the target with no hit-testing, so the target does not need to be
        // under the real pointer.
        var args = new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Right)
        {
            RoutedEvent = UIElement.PreviewMouseRightButtonUpEvent,
            Source = target
        };
        target.RaiseEvent(args);
        // Returned so a caller can inspect the args after they have been routed, such as whether a
        // handler marked them handled.
        return args;
    }

    /// <summary>
    /// Routes a drag event carrying the dragged project item, at a point in the target's space.
    /// WPF only builds DragEventArgs internally, so its constructor is reached by reflection.
    /// </summary>
    private static DragEventArgs RaiseProjectDragEvent(UIElement target, object payload, Point point, RoutedEvent routedEvent)
    {
        // Keyed by the payload's runtime type, so a handler asking the data object for that type
        // gets the payload back.
        var data = new DataObject(payload.GetType(), payload);
        // The constructor's signature must match exactly; if none does, the call throws and the
        // run reports a failure.
        var args = (DragEventArgs)typeof(DragEventArgs)
            .GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic, null,
                [typeof(IDataObject), typeof(DragDropKeyStates), typeof(DragDropEffects), typeof(DependencyObject), typeof(Point)], null)!
            .Invoke([data, DragDropKeyStates.LeftMouseButton, DragDropEffects.Move, target, point]);
        // The constructor does not take the routed event, so it is set before raising.
        args.RoutedEvent = routedEvent;
        target.RaiseEvent(args);
        return args;
    }

    private static void PumpFor(Dispatcher dispatcher, int milliseconds)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            // An empty Background-priority invoke returns only after queued work of higher
            // priority, such as layout, rendering and input, has run; the do loop pumps at least
            // once even for 0 ms.
            dispatcher.Invoke(static () => { }, DispatcherPriority.Background);
            Thread.Sleep(1);
        }
        while (DateTime.UtcNow < until);
    }

    private static void RenderCurrentVisual(FrameworkElement element, string outputPath)
    {
        // Sizes are rounded up and kept at least 1 pixel because the bitmap needs a positive size;
        // for example, 120.4 by 0 becomes 121 by 1. At 96 DPI, pixels equal device-independent
        // units.
        var bitmap = new RenderTargetBitmap(
            Math.Max(1, (int)Math.Ceiling(element.ActualWidth)),
            Math.Max(1, (int)Math.Ceiling(element.ActualHeight)),
            96, 96, PixelFormats.Pbgra32);
        bitmap.Render(element);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        // File.Create overwrites any earlier image at that path.
        using var stream = File.Create(outputPath);
        encoder.Save(stream);
    }

    private static void Require(bool condition, string message)
    {
        // The exception is caught in TryRunFromArgs, which prints the message and sets exitCode to
        // 1.
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
