/*
 * Smoke checks for the Interactives feature, run in a fixed order by Run: a live MainWindow is
 * opened to confirm that the action-bar category holds exactly one Checkbox item plus three gauge
 * buttons and routes each to a pending placement. A placed Checkbox is then restyled through
 * SelectionOptionsBarContext with undo, redo, rejected edits and a save-and-reopen round trip.
 * Finally editor snapshots are rendered to PNG under two themes. Every expectation goes through
 * Require, so the first failed check throws InvalidOperationException and stops the rest. Only the
 * snapshot paths are returned.
 */
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
using AutomationProperties = System.Windows.Automation.AutomationProperties;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Panel = System.Windows.Controls.Panel;
using PixelFormats = System.Windows.Media.PixelFormats;
using Point = System.Windows.Point;
using RenderTargetBitmap = System.Windows.Media.Imaging.RenderTargetBitmap;
using StackPanel = System.Windows.Controls.StackPanel;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Stateless apart from the ExpectedStyles table; each check builds its own window or view models
/// and disposes or closes them before returning.
/// </summary>
internal static class InteractiveCategoryRegressionChecks
{
    /// <summary>
    /// Every interactive style except Gauge, in enum declaration order. The restyle loop skips the
    /// first entry and appends Checkbox, so the specimen ends back on Checkbox, which the reopen
    /// check after saving depends on.
    /// </summary>
    private static readonly ImageItemViewModel.InteractiveStyleKind[]
        ExpectedStyles = Enum.GetValues<ImageItemViewModel.InteractiveStyleKind>()
            .Where(style => style != ImageItemViewModel.InteractiveStyleKind.Gauge)
            .ToArray();

    /// <summary>Validate the shippable Interactives command, popup, and Checkbox editor.</summary>
    internal static IReadOnlyList<string> Run(string outputDirectory)
    {
        // The shell check runs first and closes its window in its finally block before the
        // view-model-only checks and rendering begin.
        ValidateCategoryShellContract();
        ValidateCheckboxRestyleLifecycle(outputDirectory);
        return RenderEditorSnapshots(outputDirectory);
    }

    private static void ValidateCategoryShellContract()
    {
        // Null when no WPF Application exists, as in a bare test host; the shutdown-mode swap is
        // then skipped.
        var application = System.Windows.Application.Current;
        var previousShutdownMode = application?.ShutdownMode;
        MainWindow? window = null;
        try
        {
            // OnExplicitShutdown keeps WPF from ending the application when this fixture window,
            // possibly the only one, is closed in the finally block.
            if (application is not null)
                application.ShutdownMode =
                    System.Windows.ShutdownMode.OnExplicitShutdown;
            // Built with user workspace state suppressed, so the check starts from a default
            // editor rather than a restored session.
            window = new MainWindow(suppressUserWorkspaceState: true);
            var viewModel = window.DataContext as MainViewModel
                ?? throw new InvalidOperationException(
                    "The Interactives shell fixture has no editor view model.");
            var category = window.FindName("InteractiveToolButton")
                as EditorDropDownButton
                ?? throw new InvalidOperationException(
                    "The action bar has no Interactives category.");
            // Checkboxes and gauges must share one category: the single Interactives button must
            // carry the expected automation id and name, and no separate gauge tool button may
            // exist.
            Require(AutomationProperties.GetAutomationId(category)
                    == "ToolRail.Interactives"
                    && AutomationProperties.GetName(category)
                    == "Interactives"
                    && window.FindName("GaugeToolButton") is null,
                "Checkboxes and gauges do not share the single Interactives " +
                "action-bar category.");
            var picker = category.DropDownContent as InteractiveItemPickerView
                ?? throw new InvalidOperationException(
                    "The Interactives category did not host its item picker.");
            // The picker is expected to wrap a Border whose Child is a StackPanel; any other
            // structure fails with the message below.
            var itemPanel = (picker.Content as System.Windows.Controls.Border)?
                .Child as StackPanel
                ?? throw new InvalidOperationException(
                    "The Interactives category did not host its item picker.");
            // Cycle keeps Tab focus inside the dropdown instead of letting it move on to the rest
            // of the action bar.
            Require(System.Windows.Input.KeyboardNavigation.GetTabNavigation(picker)
                    == System.Windows.Input.KeyboardNavigationMode.Cycle,
                "Keyboard navigation escapes the Interactives category.");
            var buttons = itemPanel.Children.OfType<Button>().ToArray();
            Require(buttons.Length == 1
                    && buttons[0].Tag is
                        ImageItemViewModel.InteractiveStyleKind.Checkbox
                    && AutomationProperties.GetAutomationId(buttons[0])
                        == "ToolRail.Interactives.Checkbox",
                "The Interactives creation menu does not expose exactly one " +
                "Checkbox item.");
            // Raising ClickEvent directly runs the button's real Click handler without needing
            // mouse input or a visible window.
            buttons[0].RaiseEvent(new System.Windows.RoutedEventArgs(Button.ClickEvent));
            var placement = viewModel.PendingBoardItemPlacement;
            Require(placement is not null
                    && placement.Kind
                        == BoardItemPlacementKind.Interactive
                    && placement.InteractiveStyle
                        == ImageItemViewModel.InteractiveStyleKind
                            .Checkbox,
                "The shell Checkbox action did not arm a default Checkbox.");
            // The gauge buttons sit in a UniformGrid inside a Border inside the only
            // GaugeStylePickerView in the panel. A different structure fails here with a cast or
            // Single exception rather than a Require message.
            var gaugeButtons = ((System.Windows.Controls.Primitives.UniformGrid)
                    ((System.Windows.Controls.Border)itemPanel.Children
                        .OfType<GaugeStylePickerView>()
                        .Single()
                        .Content!).Child!)
                .Children.OfType<Button>()
                .ToArray();
            Require(gaugeButtons.Length == 3,
                "The Interactives category does not contain all three gauge " +
                "choices.");
            // Each button's Tag must unbox to a GaugeStyleKind. After its click the pending
            // placement must be a Gauge of that exact style and the dropdown must have closed.
            foreach (var gaugeButton in gaugeButtons)
            {
                var expectedStyle =
                    (ImageItemViewModel.GaugeStyleKind)gaugeButton.Tag!;
                gaugeButton.RaiseEvent(new System.Windows.RoutedEventArgs(
                    Button.ClickEvent));
                placement = viewModel.PendingBoardItemPlacement;
                Require(placement?.Kind == BoardItemPlacementKind.Gauge
                        && placement.GaugeStyle == expectedStyle
                        && !category.IsDropDownOpen,
                    $"The Interactives category did not route and close after " +
                    $"choosing the {expectedStyle} gauge.");
            }
        }
        finally
        {
            // Prompts are suppressed while closing so an unsaved-board confirmation cannot block
            // the smoke run.
            using (BoardCloseGuard.SuppressConfirmedPrompts())
            {
                window?.Close();
            }
            // The shutdown mode is restored only when one was captured, so a null Application is
            // never touched.
            if (application is not null && previousShutdownMode is not null)
                application.ShutdownMode = previousShutdownMode.Value;
        }
    }

    private static void ValidateCheckboxRestyleLifecycle(string outputDirectory)
    {
        using var viewModel = new MainViewModel(
            true,
            true);
        // Clearing the board leaves only the attachment target and the new checkbox, which is what
        // the reopen loop's item count of 2 relies on.
        viewModel.Board.Clear();
        // With auto-parenting on, committing the placement over the target attaches the checkbox
        // to it, so ParentId is set and becomes part of the identity being checked.
        viewModel.Board.Settings.AutoParentOnDrop = true;
        var target = AddParentTarget(viewModel.Board);
        Require(viewModel.BeginInteractivePlacement(
                ImageItemViewModel.InteractiveStyleKind.Checkbox),
            "Checkbox placement did not arm.");
        // Commits at world point (180, 240) with the target passed in; a null result means no item
        // was created.
        var checkbox = viewModel.CommitBoardItemPlacement(
                new Point(180, 240),
                target,
                default,
                deferPresentationNotification: false)
            ?? throw new InvalidOperationException(
                "Checkbox placement did not produce a specimen.");
        // Name, scale and rotation are given values away from their defaults so that any reset by
        // a restyle shows up as an identity mismatch.
        checkbox.Name = "Review approved";
        checkbox.Scale = 1.65;
        checkbox.Rotation = 17;
        // The checkbox is switched on so that the checks also show the on state survives each
        // restyle, undo, redo and reopen.
        Require(viewModel.ToggleInteractiveState(checkbox),
            "The restyle specimen could not be checked.");
        // CheckboxIdentity is a record, so == compares every captured field by value;
        // InteractiveStyle is deliberately left out so the identity stays equal across restyles.
        var expected = CaptureCheckboxIdentity(checkbox);
        var itemId = checkbox.Id;

        foreach (var nextStyle in ExpectedStyles
            .Skip(1)
            .Append(ImageItemViewModel.InteractiveStyleKind.Checkbox))
        {
            // A fresh single-item selection and a fresh context each pass keep the editor bound to
            // the current checkbox instance, which Undo and Redo may have swapped out.
            viewModel.Board.ReplaceSelectionWithSingleItem(checkbox);
            var context = new SelectionOptionsBarContext(viewModel);
            var previousStyle = checkbox.InteractiveStyle;
            // Pending gesture history is committed first, so the following Undo is expected to
            // revert only the style change.
            viewModel.CommitBoardGestureHistory();
            Require(context.Title == "Checkbox"
                    && context.CanEditInteractive
                    && context.TrySetInteractiveStyle(nextStyle),
                $"The Checkbox action bar could not choose {nextStyle}.");
            Require(CaptureCheckboxIdentity(checkbox) == expected
                    && checkbox.InteractiveStyle == nextStyle,
                $"Changing Checkbox style to {nextStyle} replaced the item or " +
                "changed its state, name, geometry, or parent.");

            // The item is looked up again by Id after Undo; Single also fails the run if the item
            // vanished or was duplicated.
            viewModel.Undo();
            checkbox = viewModel.Board.Items.Single(candidate =>
                candidate.Id == itemId);
            Require(CaptureCheckboxIdentity(checkbox) == expected
                    && checkbox.InteractiveStyle == previousStyle,
                $"Undoing {nextStyle} did not restore only the previous " +
                "Checkbox style.");
            viewModel.Redo();
            checkbox = viewModel.Board.Items.Single(candidate =>
                candidate.Id == itemId);
            Require(CaptureCheckboxIdentity(checkbox) == expected
                    && checkbox.InteractiveStyle == nextStyle,
                $"Redoing {nextStyle} did not preserve the Checkbox identity, " +
                "state, geometry, and parent.");
        }

        // The rejection cases below use one editor bound to this selection; each edit must be
        // refused and leave the checkbox unchanged.
        viewModel.Board.ReplaceSelectionWithSingleItem(checkbox);
        var editor = new SelectionOptionsBarContext(viewModel);
        checkbox.Locked = true;
        Require(!editor.TrySetInteractiveStyle(
                ImageItemViewModel.InteractiveStyleKind.Radio),
            "A locked Checkbox accepted a style edit.");
        checkbox.Locked = false;
        var parent = viewModel.Board.Items.Single(candidate =>
            candidate.Id == expected.ParentId);
        // A lock on the parent alone must also block the child's style edit.
        parent.Locked = true;
        Require(!editor.TrySetInteractiveStyle(
                ImageItemViewModel.InteractiveStyleKind.Radio),
            "A parent-locked Checkbox accepted a style edit.");
        parent.Locked = false;
        // Gauge is not a checkbox style, and byte.MaxValue cast to the enum stands for any
        // undefined value; both must be refused.
        Require(!editor.TrySetInteractiveStyle(
                ImageItemViewModel.InteractiveStyleKind.Gauge)
                && !editor.TrySetInteractiveStyle(
                    (ImageItemViewModel.InteractiveStyleKind)byte.MaxValue),
            "The Checkbox style action accepted a gauge or unknown style.");
        // Selection moves to the parent while the editor still targets the checkbox, so an editor
        // built for an earlier selection must refuse to apply changes.
        viewModel.Board.ReplaceSelectionWithSingleItem(parent);
        Require(!editor.TrySetInteractiveStyle(
                ImageItemViewModel.InteractiveStyleKind.Radio),
            "A stale Checkbox editor changed the previous selection.");
        Require(CaptureCheckboxIdentity(checkbox) == expected,
            "Rejected Checkbox edits changed its persistent data.");

        var path = Path.GetFullPath(Path.Combine(
            outputDirectory,
            "checkbox-restyle-roundtrip.inref"));
        // On failure the view model's status text is added to the message.
        Require(viewModel.SaveToPath(path, clearDirty: true),
            "Restyled Checkbox save failed: " + viewModel.StatusText);
        using var reopened = new MainViewModel(
            true,
            true);
        reopened.OpenBoardFromPath(path);
        // The board loads in the background, so this loop pumps the dispatcher until the reopened
        // board reports the saved path and both items, or fails after 20 seconds.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (reopened.Board.FilePath != path || reopened.Board.Items.Count != 2)
        {
            Require(DateTime.UtcNow < deadline,
                "Restyled Checkbox package did not reopen.");
            // The ApplicationIdle callback ends the frame, so PushFrame processes all pending
            // higher-priority work once and then returns for the next poll.
            var frame = new DispatcherFrame();
            Dispatcher.CurrentDispatcher.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }
        var reopenedCheckbox = reopened.Board.Items.Single(candidate =>
            candidate.Id == itemId);
        // Besides identity, the style must read back as Checkbox, which is where the restyle loop
        // left it before saving.
        Require(CaptureCheckboxIdentity(reopenedCheckbox) == expected
                && reopenedCheckbox.InteractiveStyle
                    == ImageItemViewModel.InteractiveStyleKind.Checkbox,
            "Package reopen changed the restyled Checkbox identity, state, " +
            "name, geometry, or attachment.");
        // A gauge added to the reopened board checks that the Checkbox editor refuses non-checkbox
        // items for style and state edits alike.
        var gauge = reopened.AddGaugeAtWorld(
            new Point(400, 100),
            ImageItemViewModel.GaugeStyleKind.Scale);
        reopened.Board.ReplaceSelectionWithSingleItem(gauge);
        var gaugeEditor = new SelectionOptionsBarContext(reopened);
        Require(!gaugeEditor.CanEditInteractive
                && !gaugeEditor.TrySetInteractiveStyle(
                    ImageItemViewModel.InteractiveStyleKind.Radio)
                && !gaugeEditor.TryToggleInteractiveState(),
            "The Checkbox action-bar editor accepted a multi-user gauge.");
    }

    /// <summary>
    /// Captures everything that should survive a restyle (id, name, on state, parent, pixel size,
    /// position, scale, rotation) but not the style itself.
    /// </summary>
    private static CheckboxIdentity CaptureCheckboxIdentity(
        ImageItemViewModel item) => new(
            item.Id,
            item.Name,
            item.InteractiveIsOn,
            item.ParentId,
            item.PixelWidth,
            item.PixelHeight,
            item.X,
            item.Y,
            item.Scale,
            item.Rotation);

    /// <summary>
    /// Renders three snapshots for each of the two themes, six PNG paths in all. Along the way it
    /// drives the selection bar's real style popup and state toggle for a checked Checkbox.
    /// </summary>
    private static IReadOnlyList<string> RenderEditorSnapshots(
        string outputDirectory)
    {
        // The current theme is loaded before switching, so the finally block can put it back even
        // when a check throws.
        var active = ThemeManager.TryLoadThemeById(ThemeManager.CurrentThemeId);
        var images = new List<string>();
        try
        {
            foreach (var themeId in new[] { "light-arc", "dark-arc" })
            {
                ThemeManager.ApplyThemeById(themeId);
                images.Add(RenderControl(
                    new InteractiveItemPickerView(),
                    outputDirectory,
                    $"interactives-category-{themeId}.png"));
                images.Add(RenderControl(
                    new InteractiveStylePickerView(),
                    outputDirectory,
                    $"checkbox-styles-{themeId}.png"));

                // A separate view model per theme, disposed at the end of each pass.
                using var viewModel = new MainViewModel(
                    true,
                    true);
                viewModel.Board.Clear();
                var checkbox = viewModel.AddInteractiveAtWorld(
                    new Point(60, 60),
                    ImageItemViewModel.InteractiveStyleKind.Checkbox);
                viewModel.ToggleInteractiveState(checkbox);
                viewModel.Board.ReplaceSelectionWithSingleItem(checkbox);
                var context = new SelectionOptionsBarContext(viewModel);
                var bar = new SelectionOptionsBarView { DataContext = context };
                // Measuring and arranging at natural size, then UpdateLayout, lets the bar build
                // its template parts so the private fields below are filled.
                bar.Measure(new System.Windows.Size(
                    double.PositiveInfinity,
                    double.PositiveInfinity));
                bar.Arrange(new System.Windows.Rect(new Point(), bar.DesiredSize));
                bar.UpdateLayout();
                // The toggle, picker and popup are read from private fields by reflection; a
                // missing field yields null, which the Require checks below turn into a failure.
                var toggle = (System.Windows.Controls.Primitives.ToggleButton?)
                    typeof(SelectionOptionsBarView)
                        .GetField("_interactiveStylePickerToggle",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(bar);
                var picker = (InteractiveStylePickerView?)
                    typeof(SelectionOptionsBarView)
                        .GetField("_actionBarInteractiveStylePicker",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(bar);
                var popup = (EditorPopupSurface?)
                    typeof(SelectionOptionsBarView)
                        .GetField("_interactiveStylePickerPopup",
                            System.Reflection.BindingFlags.Instance
                            | System.Reflection.BindingFlags.NonPublic)
                        ?.GetValue(bar);
                Require(toggle is not null && picker is not null
                        && toggle.IsEnabled,
                    "The selected Checkbox did not realize its compact Style editor.");
                Require(AutomationProperties.GetAutomationId(toggle!)
                        == "ContextBar.Checkbox.Style"
                        && picker!.SelectedStyle == checkbox.InteractiveStyle,
                    "The Checkbox Style control did not expose the current style.");
                // SetCurrentValue sets IsChecked without replacing any binding, and the popup is
                // expected to open in response.
                toggle!.SetCurrentValue(
                    System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty,
                    true);
                Require(toggle.IsChecked is true && popup?.IsOpen is true,
                    "The compact Style toggle did not open its style popup.");
                ((System.Windows.Controls.Primitives.UniformGrid)
                        ((System.Windows.Controls.Border)picker!.Content!).Child!)
                    .Children.OfType<Button>()
                    .Single(button => Equals(
                        button.Tag,
                        ImageItemViewModel.InteractiveStyleKind.Radio))
                    .RaiseEvent(new System.Windows.RoutedEventArgs(
                        Button.ClickEvent));
                // Clicking Radio in the real picker must restyle the same item and keep it
                // switched on.
                Require(checkbox.InteractiveStyle
                            == ImageItemViewModel.InteractiveStyleKind.Radio
                        && checkbox.InteractiveIsOn,
                    "The actual compact style-picker callback did not restyle " +
                    "the checked Checkbox.");
                Require(toggle.IsChecked is false
                        && popup?.IsOpen is false,
                    "Choosing a Checkbox style did not close its popup and " +
                    "reset the toggle.");
                // The state CheckBox is found by automation id in the bar's visual tree, and its
                // click must switch the item off without touching its style.
                VisualDescendants<System.Windows.Controls.CheckBox>(bar)
                    .Single(control =>
                        AutomationProperties.GetAutomationId(control)
                        == "ContextBar.Checkbox.State")
                    .RaiseEvent(new System.Windows.RoutedEventArgs(
                        Button.ClickEvent));
                Require(!checkbox.InteractiveIsOn
                        && checkbox.InteractiveStyle
                            == ImageItemViewModel.InteractiveStyleKind.Radio,
                    "The compact Checkbox state action did not toggle the " +
                    "existing item.");
                // The header and bar are placed side by side so the snapshot shows the action bar
                // as a whole.
                var composition = new StackPanel
                {
                    Orientation = System.Windows.Controls.Orientation.Horizontal,
                };
                composition.Children.Add(new ActionBarHeaderView
                {
                    Title = context.Title,
                    IconData = context.IconData,
                });
                composition.Children.Add(bar);
                images.Add(RenderControl(
                    composition,
                    outputDirectory,
                    $"checkbox-action-bar-{themeId}.png"));
            }
        }
        finally
        {
            // The previous theme is reapplied only if it could be loaded at the start.
            if (active is not null)
                ThemeManager.ApplyTheme(active);
        }
        return images;
    }

    /// <summary>
    /// Lazy, recursive, depth-first, pre-order walk of the visual tree that yields every descendant
    /// of type T. The root itself is never yielded, and an element with no children yields nothing.
    /// </summary>
    private static IEnumerable<T> VisualDescendants<T>(
        System.Windows.DependencyObject root)
        where T : System.Windows.DependencyObject
    {
        for (var index = 0;
             index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);
             index++)
        {
            var child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T typed)
                yield return typed;
            foreach (var descendant in VisualDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Wraps content in a padded Border with the theme's panel background, lays it out at its
    /// natural size, renders it at 96 DPI and writes a PNG. At 96 DPI one device-independent unit
    /// maps to one pixel.
    /// </summary>
    private static string RenderControl(
        System.Windows.FrameworkElement content,
        string outputDirectory,
        string fileName)
    {
        var host = new System.Windows.Controls.Border
        {
            Padding = new System.Windows.Thickness(8),
            Child = content,
        };
        // A resource reference rather than a fixed brush, so the background follows whichever
        // theme is active.
        host.SetResourceReference(
            System.Windows.Controls.Border.BackgroundProperty,
            "Brush.PanelBg2");
        host.Measure(new System.Windows.Size(
            double.PositiveInfinity,
            double.PositiveInfinity));
        // Sizes are rounded up and floored at 1 pixel, since RenderTargetBitmap needs positive
        // dimensions; a desired width of 123.2 becomes 124, and 0 becomes 1.
        var width = Math.Max(1, (int)Math.Ceiling(host.DesiredSize.Width));
        var height = Math.Max(1, (int)Math.Ceiling(host.DesiredSize.Height));
        host.Arrange(new System.Windows.Rect(0, 0, width, height));
        host.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            width,
            height,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(host);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        var path = Path.Combine(outputDirectory, fileName);
        using var stream = File.Create(path);
        encoder.Save(stream);
        // A PNG under 1000 bytes is taken as a blank or nearly empty render; the length is read
        // while the stream is still open after Save.
        Require(stream.Length >= 1000,
            $"The {fileName} snapshot did not render meaningful content.");
        return path;
    }

    /// <summary>
    /// Adds a 280 by 180 image item with no source path and a zero file stamp, without dirtying the
    /// board or auto-naming it. If X and Y mark its top-left corner at scale 1, it spans 40 to 320
    /// by 180 to 360, which contains the checkbox drop point (180, 240).
    /// </summary>
    private static ImageItemViewModel AddParentTarget(BoardViewModel board)
    {
        var target = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            280,
            180,
            useTiles: false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            Name = "Interactive attachment target",
            X = 40,
            Y = 180,
            Scale = 1,
        };
        board.Add(target, markDirty: false, autoAssignName: false);
        return target;
    }

    /// <summary>
    /// Value-equality snapshot used to prove that restyles, undo, redo, rejected edits and
    /// reopening change nothing except the style.
    /// </summary>
    private sealed record CheckboxIdentity(
        Guid Id,
        string Name,
        bool IsOn,
        Guid? ParentId,
        int Width,
        int Height,
        double X,
        double Y,
        double Scale,
        double Rotation);

    /// <summary>
    /// Converts a failed expectation into an InvalidOperationException carrying the message, which
    /// ends the smoke run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
