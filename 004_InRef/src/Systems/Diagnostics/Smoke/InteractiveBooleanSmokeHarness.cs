/*
 * Runs an end-to-end check of the seven on/off Interactive board item styles when the app is
 * started with a command-line switch, and writes a JSON report plus PNG artifacts to an output
 * folder. TryRunFromArgs finds the switch, chooses the folder and calls Run, which isolates user
 * preferences and then runs the checks in a fixed order. Each check goes through Require, so the
 * first failed condition throws, stops every later check, and its message becomes the report's
 * error text. Several checks call private BoardCanvas, MainViewModel and KeyEventArgs members by
 * reflection to drive the real input, history and redraw paths without a window. The static
 * ExpectedStyles order is the contract that the enum, picker, persistence and rendering checks all
 * compare against.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;
using WpfSize = System.Windows.Size;
using WpfThickness = System.Windows.Thickness;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfColor = System.Windows.Media.Color;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Production-path verification for the seven persisted Interactive
/// boolean styles. The renderer sheets use the default specimen size
/// for every style, scaled uniformly into each cell.
/// </summary>
public static class InteractiveBooleanSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively anywhere in the arguments; the argument after it, if it does not
    /// start with "--", is taken as the output folder.
    /// </summary>
    public const string CommandLineSwitch = "--interactive-boolean-smoke";

    /// <summary>
    /// The order here is the contract: the enum must declare these values first, as bytes 0..6 and
    /// followed only by Gauge; the picker buttons, report StyleNames and grid columns must all
    /// follow this same order.
    /// </summary>
    private static readonly ImageItemViewModel.InteractiveStyleKind[] ExpectedStyles =
    [
        ImageItemViewModel.InteractiveStyleKind.Checkbox,
        ImageItemViewModel.InteractiveStyleKind.TickBox,
        ImageItemViewModel.InteractiveStyleKind.Radio,
        ImageItemViewModel.InteractiveStyleKind.Slider,
        ImageItemViewModel.InteractiveStyleKind.CapsuleSlider,
        ImageItemViewModel.InteractiveStyleKind.TrafficLight,
        ImageItemViewModel.InteractiveStyleKind.RedGreen,
    ];

    /// <summary>
    /// Returns false with exitCode 0 when the switch is absent, so the caller continues its normal
    /// startup. Returns true whenever the switch is present, whatever the outcome, with exitCode 0
    /// on pass and 1 on any exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // A null args array is searched as an empty one, so the result is -1 and the method
        // returns false.
        var switchIndex = Array.FindIndex(
            args ?? [],
            value => string.Equals(
                value,
                CommandLineSwitch,
                StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            exitCode = 0;
            return false;
        }

        // The null-forgiving operator holds because a match means args was non-null. For example
        // "--interactive-boolean-smoke out" resolves "out" against the current directory, while
        // "--interactive-boolean-smoke --verbose" or a trailing switch falls back to the default
        // diagnostics folder.
        var artifactRoot = switchIndex + 1 < args!.Length
            && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("interactive-boolean-smoke");
        // Runs before the try block, so a failure to create the folder propagates to the caller
        // and is not written to the report.
        Directory.CreateDirectory(artifactRoot);
        var resultPath = Path.Combine(
            artifactRoot,
            "interactive-boolean-smoke-report.json");

        try
        {
            // Any exception from Run, including a failed Require, is handled by the catch below.
            var result = Run(artifactRoot);
            // The success report lists the document version, the display names in ExpectedStyles
            // order, the fixed check descriptions and the artifact paths returned by Run.
            File.WriteAllText(
                resultPath,
                JsonSerializer.Serialize(new
                {
                    Success = true,
                    DocumentVersion = BoardDocument.CurrentVersion,
                    StyleNames = ExpectedStyles
                        .Select(ImageItemViewModel.GetInteractiveStyleDisplayName)
                        .ToArray(),
                    Checks = result.Checks,
                    Snapshots = result.Snapshots,
                },
                new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("INTERACTIVE BOOLEAN SMOKE PASSED: " + resultPath);
            exitCode = 0;
        }
        catch (Exception exception)
        {
            // The failure report replaces the whole file with only Success false and the
            // exception's full text, stack trace and inner exceptions included.
            File.WriteAllText(
                resultPath,
                JsonSerializer.Serialize(
                    new { Success = false, Error = exception.ToString() },
                    new JsonSerializerOptions { WriteIndented = true }));
            Console.Error.WriteLine($"INTERACTIVE BOOLEAN SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        // True here means the switch was handled, not that the checks passed; exitCode carries the
        // outcome.
        return true;
    }

    /// <summary>
    /// The order matters: contract checks that need no board run first, the creation check returns
    /// the items and parent that the round-trip check reads, and the rendering checks run last.
    /// Each later check builds its own MainViewModel, so only the first two share board state.
    /// </summary>
    private static SmokeResult Run(string outputDirectory)
    {
        // Redirects preference storage into a "preferences" subfolder of the output directory; the
        // using declaration disposes the isolation when Run returns or throws.
        using var isolatedPreferences = UserPreferencesService.UseIsolatedProfileForDiagnostics(
            Path.Combine(outputDirectory, "preferences"));
        // Current is read after the isolation is set up, so these assignments change the isolated
        // profile rather than the user's.
        var diagnosticsPreferences = UserPreferencesService.Current;
        diagnosticsPreferences.AutoSaveEnabled = false;
        diagnosticsPreferences.WorkspaceStartupRecoveryEnabled = false;

        GaugeRegressionChecks.Run(outputDirectory);
        ValidateStyleContract();
        ValidateToolPickerContract();
        // Its result is kept until the end and appended to the snapshot list, so those paths
        // appear after the renderer and live-canvas artifacts.
        var interactiveCategoryChecks = InteractiveCategoryRegressionChecks.Run(outputDirectory);

        using var viewModel = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true);
        // Clearing the initial board gives a known item count, which the placement check compares
        // against before each commit.
        viewModel.Board.Clear();
        // Enabled on this board so the targeted placement at index 0 can be checked for attachment
        // to the parent target.
        viewModel.Board.Settings.AutoParentOnDrop = true;
        // This image item is the attachment target and also serves as the non-Interactive item
        // that ToggleInteractiveState must reject.
        var parent = AddParentTarget(viewModel.Board);

        var items = ValidateCreationToggleAndAttachment(viewModel, parent);
        ValidateDocumentRoundTrip(viewModel, parent, items, outputDirectory);
        ValidateEditAndHistoryLifecycle();
        ValidateSelectionClickLifecycle();
        ValidateKeyboardActivation();
        InteractivePersistenceRegressionChecks.Run(outputDirectory);

        // Artifact order is: the two renderer grids and the two picker images, then the three
        // live-canvas images, then the category-check outputs.
        var snapshots = RenderSnapshots(outputDirectory)
            .Concat(ValidateCanvasInvalidation(outputDirectory))
            .Concat(interactiveCategoryChecks)
            .ToArray();
        // The descriptions are fixed text rather than built from results; reaching this return
        // means every Require above has passed.
        return new SmokeResult(
        [
            "seven stable interactive style values and Checkbox default",
            "Interactives is one action-bar category containing one Checkbox creation action and three gauges",
            "Checkbox style picker exposes and routes all seven persisted styles in stable order",
            "restyling the same Checkbox through its action-bar context preserves identity, state, name, geometry, and parent through Undo/Redo and package reopen",
            "Checkbox action-bar edits reject stale selection, direct locks, parent locks, gauges, and invalid styles",
            "one-shot placement creates every style off and centred at the requested point",
            "toggle changes only valid Interactive items outside direct, parent, and folder locks",
            "state and style changes publish dirty/edit pulses and survive real Undo/Redo commands",
            "stationary canvas clicks retain pending state without a hold-to-drag timer and toggle on release",
            "non-owner releases, distant releases, and completed drags do not toggle",
            "Enter toggles the selected Interactive, suppresses repeats, and respects effective locks",
            "targeted Interactive placement records an ordinary canvas parent",
            "v54 document DTO JSON round-trip preserves style, state, and attachment",
            "missing optional Interactive DTO fields restore to Checkbox and off",
            "invalid model and DTO style values consistently restore to Checkbox",
            "real package save/open preserves all seven styles in both states and their attachments",
            "production native copy/paste remaps identities and hierarchy without changing the system clipboard",
            "isolated state and style edits publish normal timer-driven local collaboration patches",
            "retained renderer produces distinct off/on pixels for every style",
            "programmatic state and style changes invalidate and redraw the actual BoardCanvas",
        ], snapshots);
    }

    /// <summary>
    /// Pins the enum shape and the model's defaulting rules that persisted boards rely on: the
    /// exact declared order, byte values, the default for a new model and the normalization of
    /// undeclared values.
    /// </summary>
    private static void ValidateStyleContract()
    {
        var values = Enum.GetValues<ImageItemViewModel.InteractiveStyleKind>();
        // GetValues returns members in value order, so Gauge must be the last and largest value
        // and no other member may exist.
        Require(
            values.SequenceEqual(ExpectedStyles.Append(ImageItemViewModel.InteractiveStyleKind.Gauge)),
            $"Interactive styles were [{string.Join(", ", values)}]; expected the seven stable values [{string.Join(", ", ExpectedStyles)}].");
        // Each style is cast to byte and compared with 0, 1 ... 6, so any gap, reorder or
        // renumbering fails even if the names are unchanged.
        Require(
            ExpectedStyles.Select(style => (byte)style).SequenceEqual(Enumerable.Range(0, 7).Select(value => (byte)value)),
            "Interactive style persisted values are not the stable contiguous byte range 0..6.");

        // A bare 40x40 model with an empty path and zero file stamp that belongs to no board; only
        // Kind is set, so the style and state it reports are the model's own defaults.
        var model = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            40,
            40,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Interactive
        };
        Require(
            model.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox
                && !model.InteractiveIsOn,
            "A new Interactive model did not default to Checkbox and off.");
        // 255 is not a declared member; the setter must map it back to Checkbox rather than store
        // it.
        model.InteractiveStyle = (ImageItemViewModel.InteractiveStyleKind)255;
        Require(
            model.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox,
            "An unknown Interactive model style did not normalize to Checkbox.");
    }

    /// <summary>
    /// Builds the picker without a window and inspects its visual content directly: a Border
    /// holding a UniformGrid of buttons tagged with styles. Every non-Gauge button must match
    /// ExpectedStyles by position, take focus, carry the expected help text and automation id, and
    /// raise StyleChosen when clicked.
    /// </summary>
    private static void ValidateToolPickerContract()
    {
        var picker = new InteractiveStylePickerView();
        // Tab must cycle and arrow keys must stay within the picker, so keyboard focus cannot
        // leave the style grid.
        Require(
            KeyboardNavigation.GetTabNavigation(picker) == KeyboardNavigationMode.Cycle
                && KeyboardNavigation.GetDirectionalNavigation(picker) == KeyboardNavigationMode.Contained,
            "The Checkbox style picker does not retain contained keyboard navigation.");

        // Throws when the content is not a Border whose child is a UniformGrid, so any layout
        // change in the picker fails here with an explicit message.
        var grid = picker.Content as Border is { Child: UniformGrid panel }
            ? panel
            : throw new InvalidOperationException("The Checkbox style editor did not create its native style grid.");
        // The unboxing cast requires every Button in the grid to carry an InteractiveStyleKind
        // tag; a button with another tag type throws InvalidCastException. Gauge buttons are
        // filtered out so only the seven boolean styles are counted.
        var styleChoices = grid.Children
            .OfType<Button>()
            .Where(button => (ImageItemViewModel.InteractiveStyleKind)button.Tag != ImageItemViewModel.InteractiveStyleKind.Gauge)
            .ToArray();
        Require(
            styleChoices.Length == ExpectedStyles.Length,
            $"The Checkbox style editor exposed {styleChoices.Length} choices instead of seven.");
        // Enum member names by ExpectedStyles index; each is the suffix of the automation id
        // expected on the button at that position.
        var styleAutomationNames = new[]
        {
            "Checkbox",
            "TickBox",
            "Radio",
            "Slider",
            "CapsuleSlider",
            "TrafficLight",
            "RedGreen",
        };

        var chosen = new List<ImageItemViewModel.InteractiveStyleKind>(ExpectedStyles.Length);
        // Collects one entry per StyleChosen event so the final comparison can check both the
        // count and the order.
        picker.StyleChosen += (_, eventArgs) => chosen.Add(eventArgs.InteractiveStyle);
        for (var index = 0; index < styleChoices.Length; index++)
        {
            var button = styleChoices[index];
            Require(
                button.Tag is ImageItemViewModel.InteractiveStyleKind buttonStyle
                    && buttonStyle == ExpectedStyles[index],
                $"Interactive picker choice {index + 1} did not retain the stable {ExpectedStyles[index]} identity.");
            Require(
                button.Focusable,
                $"Interactive picker choice {index + 1} cannot receive keyboard focus.");
            // SelectedStyle is set before the check so the "current" help text should move onto
            // this button; the Count == 1 test fails if the previously selected button keeps its
            // marker.
            picker.SelectedStyle = ExpectedStyles[index];
            Require(
                styleChoices.Count(choice => AutomationProperties.GetHelpText(choice) == "Current checkbox style") == 1
                    && AutomationProperties.GetHelpText(button) == "Current checkbox style",
                $"The style picker did not identify {ExpectedStyles[index]} as its single current style.");
            Require(
                string.Equals(
                    AutomationProperties.GetAutomationId(button),
                    "ContextBar.Checkbox.Style." + styleAutomationNames[index],
                    StringComparison.Ordinal),
                $"Interactive picker choice {index + 1} has the wrong automation identity.");
            // Raises Click as a routed event with no mouse input, so the event path from the
            // button to StyleChosen is tested on its own.
            button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        }

        // Seven clicks must yield exactly seven events in ExpectedStyles order; a missing,
        // duplicated or remapped event fails.
        Require(
            chosen.SequenceEqual(ExpectedStyles),
            "The Checkbox style picker did not route every style in visual order.");
    }

    /// <summary>
    /// Places one item per style through the two-step arm/commit path, checks kind, style, off
    /// default, centring, default size and attachment, then toggles each one. It then checks that
    /// direct, parent and folder locks each block the toggle without an edit. The returned items
    /// are in ExpectedStyles order, with a mix of on and off states for the persistence check.
    /// </summary>
    private static IReadOnlyList<ImageItemViewModel> ValidateCreationToggleAndAttachment(
        MainViewModel viewModel,
        ImageItemViewModel parent)
    {
        var items = new List<ImageItemViewModel>(ExpectedStyles.Length);
        for (var index = 0; index < ExpectedStyles.Length; index++)
        {
            var style = ExpectedStyles[index];
            // Columns are 145 apart and alternate rows differ by 120: index 0 is (120, 260), index
            // 1 is (265, 380) and index 6 is (990, 260).
            var requestedCenter = new WpfPoint(120 + index * 145, 260 + (index % 2) * 120);
            var itemCountBefore = viewModel.Board.Items.Count;
            Require(viewModel.BeginInteractivePlacement(style), $"{style} placement did not arm.");
            // The property pattern also requires PendingBoardItemPlacement to be non-null, so a
            // placement that is not armed fails here.
            Require(
                viewModel.PendingBoardItemPlacement is
                {
                    Kind: BoardItemPlacementKind.Interactive,
                    InteractiveStyle: var pendingStyle,
                } && pendingStyle == style,
                $"{style} placement did not retain its pending style.");
            // Arming alone must not add to the board; the item appears only on commit.
            Require(
                viewModel.Board.Items.Count == itemCountBefore,
                $"{style} created an item before the placement click.");

            // Only the first placement passes the parent as its target; the rest pass null and
            // should stay unparented.
            var item = viewModel.CommitBoardItemPlacement(
                requestedCenter,
                index == 0 ? parent : null)
                ?? throw new InvalidOperationException($"{style} placement returned no item.");
            Require(
                item.Kind == ImageItemViewModel.BoardObjectKind.Interactive
                    && item.InteractiveStyle == style,
                $"{style} placement created the wrong object kind or style.");
            Require(!item.InteractiveIsOn, $"{style} placement did not default to off.");
            RequireCentered(item, requestedCenter, style.ToString());
            // Item1 is compared with PixelWidth and Item2 with PixelHeight.
            var defaultSize = ImageItemViewModel.GetInteractiveDefaultSize(style);
            Require(
                item.PixelWidth == defaultSize.Item1 && item.PixelHeight == defaultSize.Item2,
                $"{style} used {item.PixelWidth}x{item.PixelHeight}; expected {defaultSize.Item1}x{defaultSize.Item2}.");
            // Short-circuits to true for every index but 0, so only the targeted Checkbox has to
            // carry the parent's Id.
            Require(
                index != 0 || item.ParentId == parent.Id,
                "Targeted Checkbox placement did not attach to the hovered board item.");

            Require(viewModel.ToggleInteractiveState(item) && item.InteractiveIsOn, $"{style} did not toggle on.");
            Require(viewModel.ToggleInteractiveState(item) && !item.InteractiveIsOn, $"{style} did not toggle back off.");
            // Even indexes 0, 2, 4 and 6 (Checkbox, Radio, CapsuleSlider, RedGreen) end on;
            // TickBox, Slider and TrafficLight end off, so the round trip covers both states.
            if ((index % 2) == 0)
            {
                Require(
                    viewModel.ToggleInteractiveState(item) && item.InteractiveIsOn,
                    $"{style} could not establish its persisted on specimen.");
            }
            items.Add(item);
        }

        var checkbox = items[0];
        // Each lock is applied alone and cleared before the next, so each rejection can only come
        // from that one scope.
        checkbox.Locked = true;
        RequireRejectedToggleWithoutEdit(viewModel, checkbox, "directly locked");
        checkbox.Locked = false;

        parent.Locked = true;
        RequireRejectedToggleWithoutEdit(viewModel, checkbox, "beneath a locked canvas parent");
        parent.Locked = false;

        // A 1x1 Folder item serves only as the outliner folder for the folder-lock case.
        var lockedFolder = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            1,
            1,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Folder,
            Name = "Interactive locked folder",
        };
        // Added with markDirty false so that the dirty flag seen by the rejection check comes only
        // from the toggle attempt.
        viewModel.Board.Add(lockedFolder, markDirty: false);
        viewModel.Board.SetFolder(checkbox, lockedFolder);
        lockedFolder.Locked = true;
        RequireRejectedToggleWithoutEdit(viewModel, checkbox, "inside a locked Outliner folder");
        lockedFolder.Locked = false;
        // The Checkbox is taken out of the folder and the folder removed, so the round-trip check
        // sees only the parent and the seven items.
        viewModel.Board.SetFolder(checkbox, null);
        viewModel.Board.Remove(lockedFolder);

        // The parent is an Image item, so toggling it must return false.
        Require(
            !viewModel.ToggleInteractiveState(parent),
            "ToggleInteractiveState accepted a non-Interactive board item.");
        return items;
    }

    /// <summary>
    /// Clears IsDirty and counts Edited events around one toggle attempt; the attempt must return
    /// false, leave the state as it was, leave the board clean and raise no edit. The handler is
    /// removed in finally, so later checks on this board are not counted.
    /// </summary>
    private static void RequireRejectedToggleWithoutEdit(
        MainViewModel viewModel,
        ImageItemViewModel item,
        string scope)
    {
        var before = item.InteractiveIsOn;
        var editCount = 0;
        viewModel.Board.IsDirty = false;
        // A named local function, so the same handler that is subscribed can be unsubscribed.
        void CountEdit() => editCount++;
        viewModel.Board.Edited += CountEdit;
        try
        {
            Require(
                !viewModel.ToggleInteractiveState(item) && item.InteractiveIsOn == before,
                $"An Interactive item {scope} changed state.");
            Require(
                !viewModel.Board.IsDirty && editCount == 0,
                $"Rejecting an Interactive toggle {scope} published an edit.");
        }
        finally
        {
            viewModel.Board.Edited -= CountEdit;
        }
    }

    /// <summary>
    /// Uses its own view model and checks that toggles and restyles mark the board dirty, raise
    /// Edited, and undo and redo as single steps, and that assigning unchanged values raises
    /// nothing. Undo, redo and autosave preferences are changed for the test and restored in
    /// finally, even on failure.
    /// </summary>
    private static void ValidateEditAndHistoryLifecycle()
    {
        var preferences = UserPreferencesService.Current;
        var previousUndoSteps = preferences.UndoSteps;
        var previousRedoSteps = preferences.RedoSteps;
        var previousAutoSave = preferences.AutoSaveEnabled;
        // Math.Max raises only smaller limits: a limit of 3 becomes 8, while 50 stays 50.
        preferences.UndoSteps = Math.Max(previousUndoSteps, 8);
        preferences.RedoSteps = Math.Max(previousRedoSteps, 8);
        preferences.AutoSaveEnabled = false;
        try
        {
            using var viewModel = new MainViewModel(
                suppressStartupRecovery: true,
                createInitialBoard: true);
            viewModel.Board.Clear();
            var item = viewModel.AddInteractiveAtWorld(
                new WpfPoint(120, 90),
                ImageItemViewModel.InteractiveStyleKind.Checkbox);
            var id = item.Id;
            // Closes the placement into its own history entry, so the first Undo is expected to
            // revert only the toggle.
            viewModel.CommitBoardGestureHistory();

            var editCount = 0;
            // Counts every Edited event for the rest of the check; the view model is disposed at
            // the end of the try block, so the handler is not removed.
            viewModel.Board.Edited += () => editCount++;
            viewModel.Board.IsDirty = false;
            Require(
                viewModel.ToggleInteractiveState(item) && item.InteractiveIsOn,
                "The history specimen could not toggle on.");
            Require(
                viewModel.Board.IsDirty && editCount > 0,
                "An Interactive state change did not publish the dirty/edit signal used by history, autosave, and collaboration.");
            viewModel.Undo();
            // The item is looked up again by Id after each Undo or Redo instead of reusing the old
            // reference, so the check holds whether history restores the same instance or a new
            // one.
            item = viewModel.Board.Items.Single(candidate => candidate.Id == id);
            Require(
                !item.InteractiveIsOn
                    && item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox,
                "Undo did not restore the pre-toggle Interactive state in one step.");
            viewModel.Redo();
            item = viewModel.Board.Items.Single(candidate => candidate.Id == id);
            Require(item.InteractiveIsOn, "Redo did not restore the toggled Interactive state.");

            // A second commit separates the redone toggle from the style change, so the next Undo
            // should revert only the style and keep the item on.
            viewModel.CommitBoardGestureHistory();
            viewModel.Board.IsDirty = false;
            var editCountBeforeStyle = editCount;
            item.InteractiveStyle = ImageItemViewModel.InteractiveStyleKind.Radio;
            Require(
                viewModel.Board.IsDirty && editCount > editCountBeforeStyle,
                "An Interactive style change did not publish a dirty/edit signal.");
            viewModel.Undo();
            item = viewModel.Board.Items.Single(candidate => candidate.Id == id);
            Require(
                item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox
                    && item.InteractiveIsOn,
                "Undo did not restore the previous Interactive style without changing its completion state.");
            viewModel.Redo();
            item = viewModel.Board.Items.Single(candidate => candidate.Id == id);
            Require(
                item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Radio
                    && item.InteractiveIsOn,
                "Redo did not restore the changed Interactive style and completion state.");

            // The clean flag and saved count form the baseline for the no-op check below.
            viewModel.Board.IsDirty = false;
            var editCountBeforeFalseAssignment = editCount;
            // Self-assignments: the setters must treat an equal value as no change, leaving
            // IsDirty false and the edit count unchanged.
            item.InteractiveStyle = item.InteractiveStyle;
            item.InteractiveIsOn = item.InteractiveIsOn;
            Require(
                !viewModel.Board.IsDirty && editCount == editCountBeforeFalseAssignment,
                "Assigning unchanged Interactive style/state produced a spurious edit.");
        }
        finally
        {
            preferences.UndoSteps = previousUndoSteps;
            preferences.RedoSteps = previousRedoSteps;
            preferences.AutoSaveEnabled = previousAutoSave;
        }
    }

    /// <summary>
    /// Drives the canvas's private selection handlers by reflection on a canvas that is never
    /// shown. Four cases run in order on one Checkbox: a stationary press stays pending with no
    /// hold timer, a right-button release is ignored, a left release toggles it on, and a release
    /// far from the press or after a drag starts is consumed without toggling. The finally block
    /// undoes capture, timer, cursor and view model state.
    /// </summary>
    private static void ValidateSelectionClickLifecycle()
    {
        using var viewModel = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true);
        viewModel.Board.Clear();
        // Switched off here, unlike the board in Run.
        viewModel.Board.Settings.AutoParentOnDrop = false;
        var world = new WpfPoint(120, 80);
        var item = viewModel.AddInteractiveAtWorld(
            world,
            ImageItemViewModel.InteractiveStyleKind.Checkbox);
        var canvas = new BoardCanvas
        {
            Width = 240,
            Height = 160,
            ViewModel = viewModel,
        };

        try
        {
            // The release event is built first so its position can be passed as the press point,
            // making press and release coincide for a stationary click.
            var mouseUpEvent = PointerEvent(canvas, MouseButton.Left, Mouse.MouseUpEvent);
            ArmSelectionClick(
                canvas,
                viewModel,
                item,
                mouseUpEvent.GetPosition(canvas),
                world);
            // Reads the private hold-to-drag timer; a missing field or a null value throws
            // MissingFieldException.
            var holdTimer = ReadCanvasField<DispatcherTimer>(canvas, "_holdToDragTimer");
            Require(
                canvas.PerformancePendingItemDrag
                    && canvas.PerformancePendingItemId == item.Id
                    && !holdTimer.IsEnabled,
                "An Interactive press must retain its pending click without the 220ms hold-to-drag timer.");

            // The right-button release must return false and leave the pending click armed, so the
            // following left release can still finish it.
            var rightMouseUp = PointerEvent(canvas, MouseButton.Right, Mouse.MouseUpEvent);
            Require(
                InvokeCanvas(
                    canvas,
                    "TryFinalizeSelectionToolMouseUp",
                    rightMouseUp) is false
                    && canvas.PerformancePendingItemDrag
                    && !item.InteractiveIsOn,
                "A non-owner release toggled or consumed an Interactive click.");
            // The owning release must be consumed, toggle the item once and clear the pending
            // click.
            Require(
                InvokeCanvas(
                    canvas,
                    "TryFinalizeSelectionToolMouseUp",
                    mouseUpEvent) is true
                    && item.InteractiveIsOn
                    && !canvas.PerformancePendingItemDrag,
                "A stationary Interactive click did not toggle exactly once on left-button release.");

            // Each case arms with a fresh event so no handler state carries over from the previous
            // release.
            mouseUpEvent = PointerEvent(canvas, MouseButton.Left, Mouse.MouseUpEvent);
            ArmSelectionClick(
                canvas,
                viewModel,
                item,
                mouseUpEvent.GetPosition(canvas) + new Vector(64, 0),
                world);
            Require(
                InvokeCanvas(
                    canvas,
                    "TryFinalizeSelectionToolMouseUp",
                    mouseUpEvent) is true && item.InteractiveIsOn,
                "An Interactive toggled after a distant release with no intervening move packet.");

            mouseUpEvent = PointerEvent(canvas, MouseButton.Left, Mouse.MouseUpEvent);
            ArmSelectionClick(
                canvas,
                viewModel,
                item,
                mouseUpEvent.GetPosition(canvas),
                world);
            // Arguments are passed by position to the private signature; reflection throws if the
            // parameter count or types no longer match.
            InvokeCanvas(
                canvas,
                "BeginItemDrag",
                viewModel.Board,
                item,
                world,
                new Dictionary<Guid, List<ImageItemViewModel>>());
            Require(
                !canvas.PerformancePendingItemDrag,
                "Promoting an Interactive press to an item drag left the click armed.");
            // The release after a drag must still be consumed, and the item staying on shows no
            // toggle happened.
            Require(
                InvokeCanvas(
                    canvas,
                    "TryFinalizeSelectionToolMouseUp",
                    mouseUpEvent) is true
                    && item.InteractiveIsOn,
                "Completing an Interactive item drag also toggled its state.");
        }
        finally
        {
            // Stops the timer, releases any mouse capture and clears the global override cursor,
            // since these can outlast the canvas; clearing ViewModel detaches the canvas before
            // the view model is disposed.
            InvokeCanvas(canvas, "StopHoldToDragTimer");
            if (canvas.IsMouseCaptured)
            {
                canvas.ReleaseMouseCapture();
            }
            Mouse.OverrideCursor = null;
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Invokes the private selection mouse-down handler with a hit list holding only this item,
    /// empty lookup maps, the given screen and world points and a final false flag; the call must
    /// return true, or the click was not accepted.
    /// </summary>
    private static void ArmSelectionClick(
        BoardCanvas canvas,
        MainViewModel viewModel,
        ImageItemViewModel item,
        WpfPoint screen,
        WpfPoint world)
    {
        var mouseDown = PointerEvent(canvas, MouseButton.Left, Mouse.MouseDownEvent);
        Require(
            InvokeCanvas(
                canvas,
                "TryHandleSelectionToolMouseDown",
                mouseDown,
                viewModel.Board,
                new[] { item },
                new Dictionary<Guid, List<ImageItemViewModel>>(),
                new Dictionary<Guid, WpfRect>(),
                screen,
                world,
                false) is true,
            "The real selection hit-test path did not accept the Interactive press.");
    }

    /// <summary>
    /// Raises Enter key-downs on a detached canvas and checks in order: a first press turns the
    /// item on, a repeat is handled without toggling, a press while locked is handled without
    /// toggling, and after unlocking a press turns it off. It relies on the item just added by
    /// AddInteractiveAtWorld being the one the key handler acts on.
    /// </summary>
    private static void ValidateKeyboardActivation()
    {
        using var viewModel = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true);
        viewModel.Board.Clear();
        var item = viewModel.AddInteractiveAtWorld(
            new WpfPoint(120, 80),
            ImageItemViewModel.InteractiveStyleKind.Checkbox);
        var canvas = new BoardCanvas
        {
            Width = 240,
            Height = 160,
            ViewModel = viewModel,
        };
        // KeyEventArgs requires a PresentationSource, and the canvas has no window to supply one.
        var source = new StubPresentationSource { RootVisual = canvas };

        try
        {
            Require(
                RaiseKeyDown(canvas, source).Handled && item.InteractiveIsOn,
                "Enter did not toggle the selected Interactive on through the real canvas key handler.");
            // Handled must stay true for the repeat, so the key is consumed even though no toggle
            // happens.
            Require(
                RaiseKeyDown(canvas, source, isRepeat: true).Handled && item.InteractiveIsOn,
                "A held Enter key repeatedly toggled the selected Interactive.");
            item.Locked = true;
            Require(
                RaiseKeyDown(canvas, source).Handled && item.InteractiveIsOn,
                "Enter changed a locked Interactive item.");
            item.Locked = false;
            Require(
                RaiseKeyDown(canvas, source).Handled && !item.InteractiveIsOn,
                "A second non-repeat Enter press did not toggle the Interactive back off.");
        }
        finally
        {
            // Detaches the canvas so it no longer holds the view model when the using declaration
            // disposes it.
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Builds a mouse-button event from the primary device at the current tick count; RoutedEvent
    /// and Source are set so the handlers see the canvas as the source. Positions come from the
    /// live device, so callers use the same reading for press and release rather than fixed values.
    /// </summary>
    private static MouseButtonEventArgs PointerEvent(
        BoardCanvas canvas,
        MouseButton button,
        RoutedEvent routedEvent) => new(
        Mouse.PrimaryDevice,
        Environment.TickCount,
        button)
    {
        RoutedEvent = routedEvent,
        Source = canvas,
    };

    /// <summary>
    /// Calls a private instance method by name and returns its boxed result, which callers test
    /// with "is true" or "is false". A missing method throws MissingMethodException, an overloaded
    /// name makes GetMethod throw AmbiguousMatchException, and exceptions thrown inside arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    private static object? InvokeCanvas(
        BoardCanvas canvas,
        string methodName,
        params object?[] arguments) => (typeof(BoardCanvas)
            .GetMethod(methodName, BindingFlags.Instance | BindingFlags.NonPublic)
            ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, methodName))
            .Invoke(canvas, arguments);

    /// <summary>
    /// Reads a private instance field and unboxes it to T; a missing field or a null value both
    /// surface as MissingFieldException.
    /// </summary>
    private static T ReadCanvasField<T>(
        BoardCanvas canvas,
        string fieldName) => (T)(typeof(BoardCanvas)
            .GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic)
            ?.GetValue(canvas)
            ?? throw new MissingFieldException(typeof(BoardCanvas).FullName, fieldName));

    /// <summary>
    /// Renders a real BoardCanvas holding a 2x-scaled Checkbox, then changes state and style in
    /// code. Each change must set the private _invalidatePending counter to 1 at once and, after
    /// rendering, change at least 24 pixels. The three renders are saved as PNGs and their paths
    /// returned.
    /// </summary>
    private static IReadOnlyList<string> ValidateCanvasInvalidation(string outputDirectory)
    {
        using var viewModel = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true);
        viewModel.Board.Clear();
        viewModel.Board.Settings.ShowGrid = false;
        // The specimen is built off-board and added directly, so no placement or history logic is
        // involved.
        var item = CreateInteractiveSpecimen(
            ImageItemViewModel.InteractiveStyleKind.Checkbox,
            isOn: false);
        item.X = 60;
        item.Y = 50;
        item.Scale = 2;
        viewModel.Board.Add(item, markDirty: false);
        viewModel.Board.IsDirty = true;
        viewModel.Board.RememberViewCamera(new BoardCameraPresence(120, 100, 1));
        var canvas = new BoardCanvas
        {
            Width = 240,
            Height = 200,
            ViewModel = viewModel,
        };
        try
        {
            // RenderCanvas drains the dispatcher first, so any invalidation queued during setup
            // has run before the counter is read.
            var offSnapshot = RenderCanvas(canvas);
            Require(
                ReadCanvasField<int>(canvas, "_invalidatePending") == 0,
                "The live-canvas redraw fixture did not reach a settled baseline.");
            // Checked before any dispatcher pump, so the invalidation must be queued synchronously
            // by the property change.
            item.InteractiveIsOn = true;
            Require(
                ReadCanvasField<int>(canvas, "_invalidatePending") == 1,
                "Changing InteractiveIsOn did not queue the actual BoardCanvas invalidation.");
            var onSnapshot = RenderCanvas(canvas);
            // Uses the same 24-pixel threshold as the off-screen renderer check.
            Require(
                CountDifferentPixels(offSnapshot, onSnapshot) >= 24,
                "The actual BoardCanvas did not redraw a programmatic Interactive state change.");

            item.InteractiveStyle = ImageItemViewModel.InteractiveStyleKind.Radio;
            Require(
                ReadCanvasField<int>(canvas, "_invalidatePending") == 1,
                "Changing InteractiveStyle did not queue the actual BoardCanvas invalidation.");
            var restyleSnapshot = RenderCanvas(canvas);
            Require(
                CountDifferentPixels(onSnapshot, restyleSnapshot) >= 24,
                "The actual BoardCanvas did not redraw a programmatic Interactive style change.");

            var snapshots = new[]
                {
                    Path.Combine(outputDirectory, "interactive-live-canvas-off.png"),
                    Path.Combine(outputDirectory, "interactive-live-canvas-on.png"),
                    Path.Combine(outputDirectory, "interactive-live-canvas-restyled.png"),
                };
            var renderedSnapshots = new[] { offSnapshot, onSnapshot, restyleSnapshot };
            // Each snapshot is encoded into its own PNG; the using declaration closes each file at
            // the end of its iteration.
            for (var index = 0; index < snapshots.Length; index++)
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(renderedSnapshots[index]));
                using var output = File.Create(snapshots[index]);
                encoder.Save(output);
            }
            return snapshots;
        }
        finally
        {
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Pushes a nested dispatcher frame that ends when an ApplicationIdle callback runs, so all
    /// queued work of higher priority, including pending invalidations, is processed first. Then it
    /// lays out the canvas at its explicit Width and Height and renders it into a 96-dpi bitmap,
    /// with the size truncated to whole pixels.
    /// </summary>
    private static RenderTargetBitmap RenderCanvas(BoardCanvas canvas)
    {
        var frame = new DispatcherFrame();
        canvas.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
        Dispatcher.PushFrame(frame);
        canvas.Measure(new WpfSize(canvas.Width, canvas.Height));
        canvas.Arrange(new WpfRect(0, 0, canvas.Width, canvas.Height));
        canvas.UpdateLayout();
        var rendered = new RenderTargetBitmap(
            (int)canvas.Width,
            (int)canvas.Height,
            96,
            96,
            PixelFormats.Pbgra32);
        rendered.Render(canvas);
        return rendered;
    }

    /// <summary>
    /// Requires document version 54 or newer, captures the live board through the private history
    /// builder and checks each Interactive DTO. It then sends the document through JSON into a
    /// fresh view model and compares the results. Two hand-built single-item documents then check
    /// the fallbacks: missing fields give Checkbox and off, and an undeclared style gives Checkbox
    /// while keeping the stored on state.
    /// </summary>
    private static void ValidateDocumentRoundTrip(
        MainViewModel source,
        ImageItemViewModel parent,
        IReadOnlyList<ImageItemViewModel> items,
        string outputDirectory)
    {
        Require(
            BoardDocument.CurrentVersion >= 54,
            $"Interactive DTO persistence requires document v54 or newer, but production reports v{BoardDocument.CurrentVersion}.");
        var document = CaptureHistoryDocument(source);
        Require(
            document.Version == BoardDocument.CurrentVersion,
            $"Captured document version was {document.Version}; expected {BoardDocument.CurrentVersion}.");

        // Expected values are keyed by item Id; ToDictionary throws on a duplicate Id, which would
        // also fail the check.
        var expected = items.ToDictionary(
            item => item.Id,
            item => new PersistedInteractive(
                item.InteractiveStyle,
                item.InteractiveIsOn,
                item.ParentId));
        foreach (var (id, state) in expected)
        {
            var dto = document.Items.Single(candidate => candidate.Id == id);
            // Interactive DTOs must carry Kind 16, the style as its int value, the on flag and the
            // parent Id.
            Require(
                dto.Kind == 16
                    && dto.InteractiveStyle == (int)state.Style
                    && dto.InteractiveIsOn == state.IsOn
                    && dto.ParentId == state.ParentId,
                $"Document DTO omitted the style, state, or attachment for {state.Style}.");
        }

        var parentDto = document.Items.Single(candidate => candidate.Id == parent.Id);
        // The Interactive-only DTO fields are nullable and must stay null on the image parent.
        Require(
            parentDto.InteractiveStyle is null && parentDto.InteractiveIsOn is null,
            "Interactive-only DTO fields leaked onto a non-Interactive item.");
        var json = JsonSerializer.Serialize(
            document,
            new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(
            Path.Combine(outputDirectory, "interactive-boolean-document.json"),
            json);
        // Deserialized with default options, matching the serializer's defaults apart from
        // indentation, so property names round-trip unchanged.
        var decoded = JsonSerializer.Deserialize<BoardDocument>(json)
            ?? throw new InvalidDataException("Interactive document JSON deserialized to null.");
        using (var restored = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true))
        {
            restored.ApplyHistoryDocument(decoded, string.Empty);
            foreach (var (id, state) in expected)
            {
                var item = restored.Board.Items.Single(candidate => candidate.Id == id);
                Require(
                    item.Kind == ImageItemViewModel.BoardObjectKind.Interactive
                        && item.InteractiveStyle == state.Style
                        && item.InteractiveIsOn == state.IsOn
                        && item.ParentId == state.ParentId,
                    $"JSON history restore changed the style, state, or attachment for {state.Style}.");
            }
            Require(
                restored.Board.Items.Any(candidate => candidate.Id == parent.Id),
                "JSON history restore dropped the Interactive attachment target.");
        }

        // Only the base fields are set; InteractiveStyle and InteractiveIsOn stay null, so the
        // fallback case is tested.
        var legacyId = Guid.NewGuid();
        var legacyDocument = new BoardDocument
        {
            Version = BoardDocument.CurrentVersion,
            Items =
            [
                new BoardDocument.BoardItemDto
                {
                    Id = legacyId,
                    Kind = 16,
                    Name = "Legacy boolean",
                    W = 40,
                    H = 40,
                    Scale = 1.0,
                    Opacity = 1.0,
                },
            ],
        };
        using (var restored = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true))
        {
            restored.ApplyHistoryDocument(legacyDocument, string.Empty);
            var item = restored.Board.Items.Single(candidate => candidate.Id == legacyId);
            Require(
                item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox
                    && !item.InteractiveIsOn,
                "Missing optional Interactive DTO fields did not restore to Checkbox and off.");
        }

        // The same document object is changed and reused: 255 is not a declared style, while the
        // on flag must survive the fallback to Checkbox.
        legacyDocument.Items[0].InteractiveStyle = 255;
        legacyDocument.Items[0].InteractiveIsOn = true;
        using (var restored = new MainViewModel(
            suppressStartupRecovery: true,
            createInitialBoard: true))
        {
            restored.ApplyHistoryDocument(legacyDocument, string.Empty);
            var item = restored.Board.Items.Single(candidate => candidate.Id == legacyId);
            Require(
                item.InteractiveStyle == ImageItemViewModel.InteractiveStyleKind.Checkbox
                    && item.InteractiveIsOn,
                "An unknown persisted Interactive style did not restore as Checkbox while preserving its completion state.");
        }
    }

    /// <summary>
    /// Renders each style off and on into a 120x96 cell, so at least 24 of the 11,520 pixels must
    /// differ. It then saves an OFF grid and an ON grid and renders both picker controls to PNG,
    /// returning the four paths in that order.
    /// </summary>
    private static IReadOnlyList<string> RenderSnapshots(string outputDirectory)
    {
        var offSpecimens = new List<RenderTargetBitmap>(ExpectedStyles.Length);
        var onSpecimens = new List<RenderTargetBitmap>(ExpectedStyles.Length);
        foreach (var style in ExpectedStyles)
        {
            var off = RenderStyle(style, isOn: false);
            var on = RenderStyle(style, isOn: true);
            Require(
                CountDifferentPixels(off, on) >= 24,
                $"{style} off/on renderer output did not materially differ.");
            offSpecimens.Add(off);
            onSpecimens.Add(on);
        }

        var offGrid = Path.Combine(outputDirectory, "interactive-boolean-off.png");
        var onGrid = Path.Combine(outputDirectory, "interactive-boolean-on.png");
        SaveGrid(offSpecimens, "OFF", offGrid);
        SaveGrid(onSpecimens, "ON", onGrid);
        var styleSnapshot = RenderPickerSnapshot(
            outputDirectory,
            new InteractiveStylePickerView(),
            "checkbox-style-picker.png");
        var categorySnapshot = RenderPickerSnapshot(
            outputDirectory,
            new InteractiveItemPickerView(),
            "interactives-category.png");
        return [offGrid, onGrid, styleSnapshot, categorySnapshot];
    }

    /// <summary>
    /// Measures the picker at its own Width with unlimited height to get its natural height, then
    /// wraps it in a Border with 8 units of padding per side. For example a desired height of 213.4
    /// becomes a 230-high root (rounded up to 214, plus 16). It relies on the picker having an
    /// explicit Width, and requires the encoded PNG to be at least 1000 bytes.
    /// </summary>
    private static string RenderPickerSnapshot(
        string outputDirectory,
        WpfUserControl picker,
        string fileName)
    {
        picker.Measure(new WpfSize(picker.Width, double.PositiveInfinity));
        var root = new Border
        {
            Width = picker.Width + 16,
            Height = Math.Ceiling(picker.DesiredSize.Height) + 16,
            Child = picker,
            Padding = new WpfThickness(8),
        };
        // Uses a resource reference, so the background comes from the app's "Brush.PanelBg2"
        // resource when one resolves.
        root.SetResourceReference(Border.BackgroundProperty, "Brush.PanelBg2");
        root.Measure(new WpfSize(root.Width, root.Height));
        root.Arrange(new WpfRect(0, 0, root.Width, root.Height));
        root.UpdateLayout();
        var bitmap = new RenderTargetBitmap(
            (int)root.Width,
            (int)root.Height,
            96,
            96,
            PixelFormats.Pbgra32);
        bitmap.Render(root);

        var snapshotPath = Path.Combine(outputDirectory, fileName);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = File.Create(snapshotPath);
        encoder.Save(output);
        // The stream is still open after Save, so Length is the full number of bytes written.
        Require(
            output.Length >= 1000,
            $"Rendered action-bar picker was unexpectedly small ({output.Length} bytes).");
        return snapshotPath;
    }

    /// <summary>
    /// Draws one specimen with BoardInteractiveRenderer into a 120x96 cell on a solid background at
    /// world scale 1. The specimen is fitted into the 100x80 box at (10, 8), leaving 10-unit side
    /// and 8-unit top and bottom margins. FrozenBrush is passed as the brush factory, and the
    /// bitmap is frozen before the grid reuses it.
    /// </summary>
    private static RenderTargetBitmap RenderStyle(
        ImageItemViewModel.InteractiveStyleKind style,
        bool isOn)
    {
        var canvas = FrozenBrush(0xFF15191Fu);
        var highlight = FrozenBrush(0xFF242A32u);
        var outline = FrozenBrush(0xFF596372u);
        var text = FrozenBrush(0xFFF4F6F8u);
        var accent = FrozenBrush(0xFF4D8DFFu);
        var model = CreateInteractiveSpecimen(style, isOn);
        var bounds = FitBounds(style, new WpfRect(10, 8, 100, 80));
        var drawing = new DrawingVisual();
        using (var context = drawing.RenderOpen())
        {
            context.DrawRectangle(canvas, null, new WpfRect(0, 0, 120, 96));
            BoardInteractiveRenderer.Draw(
                context,
                model,
                bounds,
                worldScale: 1,
                surfaceBrush: highlight,
                borderBrush: outline,
                foregroundBrush: text,
                accentBrush: accent,
                getBrush: FrozenBrush);
        }

        var rendered = new RenderTargetBitmap(120, 96, 96, 96, PixelFormats.Pbgra32);
        rendered.Render(drawing);
        rendered.Freeze();
        return rendered;
    }

    /// <summary>
    /// Lays the specimens out in 146-unit columns (120-unit cells plus a 26-unit gap) on a 150-high
    /// sheet: the state label at y 5, cells at y 24 to 120 and names at y 124. For seven specimens
    /// the width is 24 + 146 × 7 = 1046 and the last cell spans x 888 to 1008. Names are taken from
    /// ExpectedStyles by index, so specimens must follow that order and number at most seven.
    /// </summary>
    private static void SaveGrid(
        IReadOnlyList<RenderTargetBitmap> specimens,
        string stateLabel,
        string outputPath)
    {
        const int CellWidth = 120;
        const int Gap = 26;
        var width = 24 + (CellWidth + Gap) * specimens.Count;
        var height = 150;
        var canvas = FrozenBrush(0xFF11151Au);
        var text = FrozenBrush(0xFFF4F6F8u);
        var label = FrozenBrush(0xFFABB4C0u);
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            context.DrawRectangle(canvas, null, new WpfRect(0, 0, width, height));
            context.DrawText(CreateText(stateLabel, 13, text), new WpfPoint(12, 5));
            for (var index = 0; index < specimens.Count; index++)
            {
                var x = 12 + index * (CellWidth + Gap);
                context.DrawImage(specimens[index], new WpfRect(x, 24, CellWidth, 96));
                context.DrawText(
                    CreateText(
                        ImageItemViewModel.GetInteractiveStyleDisplayName(ExpectedStyles[index]),
                        11,
                        label),
                    new WpfPoint(x, 124));
            }
        }

        var grid = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        grid.Render(visual);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(grid));
        using var fileStream = File.Create(outputPath);
        encoder.Save(fileStream);
        Require(
            fileStream.Length >= 1000,
            $"Rendered artifact {Path.GetFileName(outputPath)} was unexpectedly small ({fileStream.Length} bytes).");
    }

    /// <summary>
    /// Invariant culture, a fixed typeface and pixelsPerDip 1.0 match the 96-dpi bitmaps the text
    /// is drawn into.
    /// </summary>
    private static FormattedText CreateText(string text, double size, Brush brush) => new(
        text,
        CultureInfo.InvariantCulture,
        FlowDirection.LeftToRight,
        new Typeface("Segoe UI"),
        size,
        brush,
        1.0);

    /// <summary>
    /// Scales the style's default size uniformly by the smaller fit ratio and centres it in the
    /// available box. For example a 40x40 default in the 100x80 box at (10, 8) scales by min(2.5,
    /// 2) = 2 to 80x80, placed at (20, 8).
    /// </summary>
    private static WpfRect FitBounds(ImageItemViewModel.InteractiveStyleKind style, WpfRect available)
    {
        var natural = ImageItemViewModel.GetInteractiveDefaultSize(style);
        var scale = Math.Min(
            available.Width / natural.Item1,
            available.Height / natural.Item2);
        var width = natural.Item1 * scale;
        var height = natural.Item2 * scale;
        return new WpfRect(
            available.X + (available.Width - width) * 0.5,
            available.Y + (available.Height - height) * 0.5,
            width,
            height);
    }

    /// <summary>
    /// Counts pixels whose four bytes differ in any channel, assuming 4 bytes per pixel as with the
    /// Pbgra32 bitmaps used here; both bitmaps must have the same dimensions.
    /// </summary>
    private static int CountDifferentPixels(BitmapSource first, BitmapSource second)
    {
        Require(
            first.PixelWidth == second.PixelWidth && first.PixelHeight == second.PixelHeight,
            "Renderer comparison bitmaps have different dimensions.");
        // For a 120x96 bitmap the stride is 480 bytes and each buffer holds 46,080 bytes.
        var stride = first.PixelWidth * 4;
        var left = new byte[stride * first.PixelHeight];
        var right = new byte[stride * second.PixelHeight];
        first.CopyPixels(left, stride, 0);
        second.CopyPixels(right, stride, 0);
        var differences = 0;
        for (var offset = 0; offset < left.Length; offset += 4)
        {
            if (left[offset] != right[offset]
                || left[offset + 1] != right[offset + 1]
                || left[offset + 2] != right[offset + 2]
                || left[offset + 3] != right[offset + 3])
            {
                differences++;
            }
        }
        return differences;
    }

    /// <summary>
    /// Adds a 280x180 Image item at (40, 180) without marking the board dirty; Run uses it as the
    /// attachment target and as a non-Interactive item.
    /// </summary>
    private static ImageItemViewModel AddParentTarget(BoardViewModel board)
    {
        var parent = new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            280,
            180,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Image,
            Name = "Interactive attachment target",
            X = 40,
            Y = 180,
            Scale = 1,
        };
        board.Add(parent, markDirty: false);
        return parent;
    }

    /// <summary>
    /// Builds a detached Interactive model at its style's default size with the given state, named
    /// after the style's display name; it joins no board unless the caller adds it.
    /// </summary>
    private static ImageItemViewModel CreateInteractiveSpecimen(
        ImageItemViewModel.InteractiveStyleKind style,
        bool isOn)
    {
        var size = ImageItemViewModel.GetInteractiveDefaultSize(style);
        return new ImageItemViewModel(
            string.Empty,
            new FileStamp(0, 0),
            size.Item1,
            size.Item2,
            useTiles: false,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Interactive,
            InteractiveStyle = style,
            InteractiveIsOn = isOn,
            Name = ImageItemViewModel.GetInteractiveStyleDisplayName(style),
        };
    }

    /// <summary>
    /// Finds the private BuildHistoryDocument overload that takes exactly one BoardViewModel and
    /// calls it on the view model's own board.
    /// </summary>
    private static BoardDocument CaptureHistoryDocument(MainViewModel viewModel)
    {
        var method = typeof(MainViewModel).GetMethod(
            "BuildHistoryDocument",
            BindingFlags.Instance | BindingFlags.NonPublic,
            binder: null,
            [typeof(BoardViewModel)],
            modifiers: null)
            ?? throw new MissingMethodException(
                typeof(MainViewModel).FullName,
                "BuildHistoryDocument(BoardViewModel)");
        try
        {
            return method.Invoke(viewModel, [viewModel.Board]) as BoardDocument
                ?? throw new InvalidDataException("BuildHistoryDocument returned null.");
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw new InvalidOperationException(
                "BuildHistoryDocument failed.",
                exception.InnerException);
        }
    }

    /// <summary>
    /// Centre of WorldBounds must be within 0.001 of the requested point on both axes.
    /// </summary>
    private static void RequireCentered(
        ImageItemViewModel item,
        WpfPoint expected,
        string label)
    {
        var bounds = item.WorldBounds;
        var actual = new WpfPoint(
            bounds.X + bounds.Width * 0.5,
            bounds.Y + bounds.Height * 0.5);
        Require(
            Math.Abs(actual.X - expected.X) < 0.001
                && Math.Abs(actual.Y - expected.Y) < 0.001,
            $"{label} was centred at {actual}; expected {expected}.");
    }

    /// <summary>
    /// The top byte is alpha, followed by red, green and blue: 0x80102030 gives A 0x80, R 0x10, G
    /// 0x20 and B 0x30. Freezing makes each brush immutable, so it can be reused across drawings
    /// and passed to the renderer as its brush factory.
    /// </summary>
    private static SolidColorBrush FrozenBrush(uint argb)
    {
        var brush = new SolidColorBrush(WpfColor.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The single failure path for every check: the message becomes the InvalidOperationException
    /// text written to the failure report.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The style, state and parent Id captured from a live item, which the DTO and the restored
    /// item must both match.
    /// </summary>
    private sealed record PersistedInteractive(
        ImageItemViewModel.InteractiveStyleKind Style,
        bool IsOn,
        Guid? ParentId);

    /// <summary>
    /// Check descriptions and artifact paths serialized into the success report.
    /// </summary>
    private sealed record SmokeResult(
        IReadOnlyList<string> Checks,
        IReadOnlyList<string> Snapshots);

    /// <summary>
    /// Builds an Enter key-down from the primary keyboard with the stub source and raises it on the
    /// canvas, returning the args so the caller can read Handled. IsRepeat has no public setter, so
    /// the repeat case sets it through the private SetRepeat method and confirms the flag took
    /// effect.
    /// </summary>
    private static KeyEventArgs RaiseKeyDown(
        BoardCanvas canvas,
        StubPresentationSource source,
        bool isRepeat = false)
    {
        var eventArgs = new KeyEventArgs(
            Keyboard.PrimaryDevice,
            source,
            Environment.TickCount,
            Key.Enter)
        {
            RoutedEvent = Keyboard.KeyDownEvent,
            Source = canvas,
        };
        if (isRepeat)
        {
            (typeof(KeyEventArgs).GetMethod(
                "SetRepeat",
                BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingMethodException(typeof(KeyEventArgs).FullName, "SetRepeat"))
                .Invoke(eventArgs, [true]);
            Require(eventArgs.IsRepeat, "The keyboard repeat fixture was not marked as a repeat.");
        }
        canvas.RaiseEvent(eventArgs);
        return eventArgs;
    }

    /// <summary>
    /// A minimal source that satisfies the KeyEventArgs constructor: RootVisual holds the canvas,
    /// it never reports being disposed, and it has no composition target.
    /// </summary>
    private sealed class StubPresentationSource : PresentationSource
    {
        public override Visual? RootVisual { get; set; }
        public override bool IsDisposed => false;

        protected override CompositionTarget? GetCompositionTargetCore() => null;
    }
}
