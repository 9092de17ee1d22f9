/*
 * Runs headless checks on the editor status bar when the process arguments carry a switch, and
 * reports pass or fail on the console and through an exit code. TryRunFromArgs looks for the
 * switch and calls Run, which hands each named check to RunCase. A failing check is recorded
 * there, the remaining checks still run, and all recorded failures are joined into one exception
 * at the end. Action checks build their own registry fixture loaded with the built-in providers,
 * resolve a context made by NewContext and NewItem, and compare the resulting offers with the
 * Require helpers. Hint checks drive a new shell state and watch its change events, and the
 * activity check walks one tracker through a sequence of leases.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using InRef.Models;
using InRef.Systems.Shell.Application;
using InRef.Systems.Shell.Domain;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Headless regression checks for the editor status bar, run when the command-line switch is given.
/// </summary>
public static class EditorStatusBarRegressionChecks
{
    /// <summary>
    /// TryRunFromArgs matches this switch ignoring case, so any casing of it on the command line
    /// starts the checks.
    /// </summary>
    public const string CommandLineSwitch = "--status-bar-smoke";

    /// <summary>
    /// Wraps a registry with every built-in provider registered and undoes those registrations on
    /// disposal. Each action check creates its own fixture with using, so extra providers
    /// registered by one check never reach another.
    /// </summary>
    private sealed class RegistryFixture : IDisposable
    {
        /// <summary>
        /// Tokens returned by Register, kept in registration order so Dispose can undo each one.
        /// </summary>
        private readonly List<IDisposable> _registrations = new();

        public EditorStatusActionRegistry Registry { get; } = new();

        public RegistryFixture()
        {
            // Each provider is registered in the order Create yields it, and its token is appended
            // to the list.
            foreach (IEditorStatusActionProvider provider in BuiltInEditorStatusActionProviders.Create())
                _registrations.Add(Registry.Register(provider));
        }

        public void Dispose()
        {
            // Undoes the registrations last-registered first, the mirror of the constructor's
            // order. Clearing the list afterwards means a second Dispose finds no tokens and
            // disposes nothing again.
            for (int index = _registrations.Count - 1; index >= 0; index--)
                _registrations[index].Dispose();
            _registrations.Clear();
        }
    }

    /// <summary>
    /// Returns false when args is null or lacks the switch, so the caller can go on with normal
    /// startup. Returns true whenever the checks ran, with exitCode set to 0 if Run returned and 1
    /// if it threw.
    /// </summary>
    public static bool TryRunFromArgs(string[]? args, out int exitCode)
    {
        // An out parameter must be assigned on every path; 0 is also the value left behind when
        // the method returns false.
        exitCode = 0;
        if (args is null || !args.Any(arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)))
            return false;

        try
        {
            // Run throws if any check failed, so reaching the next line means every check passed.
            Run();
            Console.WriteLine("STATUS BAR SMOKE PASSED");
        }
        catch (Exception ex)
        {
            // The full exception text goes to standard error, including the joined list of failed
            // checks that Run builds.
            Console.Error.WriteLine($"STATUS BAR SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        // True on failure as well, because it tells the caller the switch was handled; the outcome
        // is carried only by exitCode.
        return true;
    }

    public static void Run()
    {
        // Collects one "name: message" entry per failed check, filled by RunCase.
        List<string> failures = new();
        // Each check builds its own fixture, shell or tracker, so the order here only affects the
        // order of the messages in the final report.
        RunCase("Idle", TestIdleActions, failures);
        RunCase("SingleImage", TestSingleImageActions, failures);
        RunCase("UnavailableImage", TestUnavailableImageActions, failures);
        RunCase("TwoImages", TestTwoImageActions, failures);
        RunCase("MixedSelection", TestMixedSelectionActions, failures);
        RunCase("LockedSelection", TestLockedSelectionActions, failures);
        RunCase("SelectedLink", TestSelectedLinkActions, failures);
        RunCase("ToolContexts", TestToolContexts, failures);
        RunCase("EyedropperContext", TestEyedropperContext, failures);
        RunCase("SnipContext", TestSnipContext, failures);
        RunCase("ExtensibleProviders", TestExtensibleProviders, failures);
        RunCase("ActivityLeases", TestActivityLeases, failures);
        RunCase("ContextualHintPresentation", TestContextualHintPresentation, failures);
        RunCase("StableHintPresentation", TestStableHintPresentation, failures);
        RunCase("VisibleHintMembership", TestVisibleHintMembership, failures);
        RunCase("VisibleHintLimitsAndBlocking", TestVisibleHintLimitsAndBlocking, failures);

        // One exception covers every failure, e.g. two failures give "2 editor status-bar
        // regression check(s) failed: Idle: … | SnipContext: …".
        if (failures.Count > 0)
            throw new InvalidOperationException($"{failures.Count} editor status-bar regression check(s) failed: {string.Join(" | ", failures)}");
    }

    private static void TestIdleActions()
    {
        using RegistryFixture fixture = new();
        // The call binds to the list overload of NewContext, because "idle" cannot fill the bool
        // slot of the single-item overload. A null list becomes an empty selection, so this is the
        // context with no item, no link and the idle mode.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(null, null, "idle"));
        // With no selection only the three global actions may appear, and RequireOnly also fails
        // if any of them is offered twice.
        RequireOnly(actions, "app.command_search", "file.save", "file.open");
        RequireUniqueStableIds(actions);
    }

    /// <summary>
    /// Requires that hints for global actions leave the bar visible but not contextual, while a
    /// tool hint with no action id counts as contextual.
    /// </summary>
    private static void TestContextualHintPresentation()
    {
        EditorShellState shell = new();
        // Positional fields, as the with-expressions and StableId checks below show, are stable
        // id, action id, key tokens, description, priority and enabled flag.
        shell.SetStatusHints(new EditorStatusHintSpec[]
        {
            new("action:app.command_search", "app.command_search", new[] { "Space" }, "Search", 100, true),
            new("action:file.save", "file.save", new[] { "Ctrl", "S" }, "Save", 90, true),
            new("action:file.open", "file.open", new[] { "Ctrl", "O" }, "Open", 80, true)
        });
        // All three hints name global actions, so the check needs visible hints without the
        // contextual flag.
        Require(shell.HasVisibleStatusHints && !shell.HasContextualStatusHints,
            "Global idle shortcuts must not pin the auto-hidden bottom bar.");

        // Replaces the whole set with one hint that has an empty action id and an interaction
        // stable id, which the check requires to read as contextual.
        shell.SetStatusHints(new[] { new EditorStatusHintSpec("interaction.pen:lmb", string.Empty, new[] { "LMB" }, "Draw", 100, true) });
        Require(shell.HasContextualStatusHints, "Tool-specific hotkey guidance must identify itself as contextual.");
    }

    /// <summary>
    /// Requires SetStatusHints to update view models in place when the stable id stays "save": same
    /// enumerable, same hint, same token collection and same token objects, with change events only
    /// for what really changed.
    /// </summary>
    private static void TestStableHintPresentation()
    {
        EditorShellState shell = new();
        EditorStatusHintSpec original = new("save", "file.save", new[] { "Ctrl", "S" }, "Save", 100, true);
        shell.SetStatusHints(new[] { original });
        // The enumerable reference is kept so that later identity checks can tell whether the
        // bound source was replaced.
        IEnumerable<EditorStatusHintViewModel> enumerable = shell.VisibleStatusHints;
        EditorStatusHintViewModel hint = enumerable.Single();
        ObservableCollection<EditorStatusHintTokenViewModel> tokens = hint.KeyTokens;
        EditorStatusHintTokenViewModel originalToken = tokens[0];
        HashSet<string> shellChanges = new();
        HashSet<string> hintChanges = new();
        bool tokenChanged = false, tokenMembershipChanged = false;
        // Handlers are attached after the first SetStatusHints, so only events from the later
        // calls are recorded.
        shell.PropertyChanged += (_, args) => shellChanges.Add(args.PropertyName ?? string.Empty);
        hint.PropertyChanged += (_, args) => hintChanges.Add(args.PropertyName ?? string.Empty);
        // Only Text changes set the flag, and |= keeps it true once any such change has been seen.
        originalToken.PropertyChanged += (_, args) => tokenChanged |= args.PropertyName == nameof(EditorStatusHintTokenViewModel.Text);
        tokens.CollectionChanged += (_, _) => tokenMembershipChanged = true;

        // The with-expression builds a new record holding a fresh but equal token array, so the
        // check needs content comparison: a new array alone must raise no event on shell, hint or
        // tokens.
        shell.SetStatusHints(new[] { original with { KeyTokens = new[] { "Ctrl", "S" } } });
        Require(ReferenceEquals(enumerable, shell.VisibleStatusHints) && shellChanges.Count == 0,
            "Unchanged hints must retain the bound ItemsSource without republishing shell presentation.");
        Require(hintChanges.Count == 0 && !tokenChanged && !tokenMembershipChanged,
            "Unchanged key tokens must not refresh their bound collection or text.");

        // Keeps only the stable id and changes everything else: a non-global action, both token
        // texts, description, priority and enabled flag.
        EditorStatusHintSpec edited = original with { ActionId = "board.draw", KeyTokens = new[] { "Alt", "D" }, Description = "Dessiner", Priority = 90, IsEnabled = false };
        shell.SetStatusHints(new[] { edited });
        Require(ReferenceEquals(enumerable, shell.VisibleStatusHints) && ReferenceEquals(hint, shell.StatusHints[0]) &&
                ReferenceEquals(tokens, hint.KeyTokens) && ReferenceEquals(originalToken, tokens[0]),
            "Live hint edits must preserve the visible source, hint, token collection, and retained token identities.");
        // Tokens are updated by position: the retained first token goes from "Ctrl" to "Alt" and
        // the second from "S" to "D". The count stays two, so no membership change is needed for
        // this step.
        Require(hint.Description == "Dessiner" && hint.Priority == 90 && !hint.IsEnabled && originalToken.Text == "Alt" &&
                tokens[1].Text == "D" && tokenChanged && hintChanges.Contains(nameof(EditorStatusHintViewModel.Description)),
            "Description and keybinding edits must still reach observable hint and token models.");
        // The action moves from file.save to board.draw, which must turn the contextual flag on
        // and raise that property alone, with no VisibleStatusHints or KeyTokens replacement.
        Require(shell.HasContextualStatusHints && shellChanges.Contains(nameof(EditorShellState.HasContextualStatusHints)) &&
                !shellChanges.Contains(nameof(EditorShellState.VisibleStatusHints)) && !hintChanges.Contains(nameof(EditorStatusHintViewModel.KeyTokens)),
            "Changing a retained hint's ActionId must update contextual chrome without replacing ItemsSource.");

        // The token list shrinks from two to one, so the collection must drop the second token and
        // keep the first ("Alt") object. Switching back to file.save clears the contextual flag.
        shell.SetStatusHints(new[] { edited with { ActionId = "file.save", KeyTokens = new[] { "Alt" } } });
        Require(!shell.HasContextualStatusHints && tokenMembershipChanged && tokens.Count == 1 && ReferenceEquals(originalToken, tokens[0]),
            "Returning to a global action and shortening its shortcut must update context and token membership.");
    }

    /// <summary>
    /// Requires order or membership changes to publish a new visible enumerable while keeping the
    /// existing view model for each stable id.
    /// </summary>
    private static void TestVisibleHintMembership()
    {
        EditorShellState shell = new();
        EditorStatusHintSpec save = new("first", "file.save", new[] { "S" }, "Save", 100, true);
        EditorStatusHintSpec open = new("second", "file.open", new[] { "O" }, "Open", 90, true);
        shell.SetStatusHints(new[] { save, open });
        IEnumerable<EditorStatusHintViewModel> before = shell.VisibleStatusHints;
        // The first call passed save then open, so First is the save view model and Last is the
        // open one.
        EditorStatusHintViewModel saveViewModel = before.First();
        EditorStatusHintViewModel openViewModel = before.Last();

        // Unlike value-only edits, a reorder must produce a new enumerable instance, holding the
        // same two view models in the new order.
        shell.SetStatusHints(new[] { open, save });
        Require(!ReferenceEquals(before, shell.VisibleStatusHints) &&
                shell.VisibleStatusHints.SequenceEqual(new[] { openViewModel, saveViewModel }),
            "Reordering hints must publish the new visible order while retaining hint models.");

        shell.SetStatusHints(new[] { save });
        Require(ReferenceEquals(shell.VisibleStatusHints.Single(), saveViewModel),
            "Removing a hint must update visible membership.");
        // Adds to the public collection directly, bypassing SetStatusHints; the VisibleStatusHints
        // getter must still show the added model.
        shell.StatusHints.Add(openViewModel);
        Require(shell.VisibleStatusHints.SequenceEqual(new[] { saveViewModel, openViewModel }),
            "The visible getter must also reflect direct edits to the public hint collection.");
        // Passing null must behave like an empty set and clear every flag.
        shell.SetStatusHints(null);
        Require(!shell.HasStatusHints && !shell.HasVisibleStatusHints && !shell.HasContextualStatusHints,
            "Clearing hints must clear all presentation flags.");
    }

    /// <summary>
    /// Requires a visible cap of ten in compact mode and fourteen in expanded mode, and requires
    /// blocking status to hide hints without discarding them.
    /// </summary>
    private static void TestVisibleHintLimitsAndBlocking()
    {
        EditorShellState shell = new();
        // Builds fifteen hints: indexes 0–9 use file.save and 10–14 use board.draw, with priority
        // 100 − index (hint 0 at 100, hint 14 at 86).
        EditorStatusHintSpec[] hints = Enumerable.Range(0, 15)
            .Select(index => new EditorStatusHintSpec($"hint:{index}", index < 10 ? "file.save" : "board.draw", new[] { "LMB" }, $"Action {index}", 100 - index, true))
            .ToArray();
        shell.SetStatusHints(hints);
        // The first ten shown are hints 0–9, all file.save, so no contextual hint is visible even
        // though five exist.
        Require(shell.VisibleStatusHints.Count() == 10 && !shell.HasContextualStatusHints,
            "Compact hints must cap the visible source at ten and exclude hidden contextual actions.");

        HashSet<string> changes = new();
        // The handler reads VisibleStatusHints while the mode or blocking change is being raised.
        // The checks that follow require the VisibleStatusHints notification to arrive even after
        // that early read.
        shell.PropertyChanged += (_, args) =>
        {
            changes.Add(args.PropertyName ?? string.Empty);
            if (args.PropertyName is nameof(EditorShellState.CompactStatusHints) or nameof(EditorShellState.HasBlockingStatus))
                _ = shell.VisibleStatusHints.ToArray();
        };
        shell.CompactStatusHints = false;
        // Fourteen visible now means hints 10–13, all board.draw, are shown, which turns the
        // contextual flag on.
        Require(shell.VisibleStatusHints.Count() == 14 && shell.HasContextualStatusHints &&
                changes.Contains(nameof(EditorShellState.VisibleStatusHints)),
            "Expanded hints must cap at fourteen and publish membership even after an earlier getter read.");
        changes.Clear();

        // Starts blocking status, which must empty the visible source while HasStatusHints stays
        // true.
        shell.ShowBlockingStatus("Loading", EditorStatusMessageTone.Error);
        IEnumerable<EditorStatusHintViewModel> blocked = shell.VisibleStatusHints;
        Require(!blocked.Any() && shell.HasStatusHints && !shell.HasVisibleStatusHints && !shell.HasContextualStatusHints &&
                changes.Contains(nameof(EditorShellState.VisibleStatusHints)),
            "Blocking status must hide visible hints and contextual chrome while retaining available hints.");

        // Reversing the first twelve gives input order hint 11 down to hint 0. While blocked, the
        // visible source must remain the same empty instance.
        shell.SetStatusHints(hints.Take(12).Reverse());
        Require(ReferenceEquals(blocked, shell.VisibleStatusHints),
            "Updating hidden hints must retain the empty visible source.");
        shell.ClearBlockingStatus();
        // All twelve fit under the expanded cap of fourteen. hint:11 comes first even though its
        // priority (89) is below hint 0's (100), so the check requires visible order to follow
        // input order. Hints 10 and 11 make the bar contextual.
        Require(shell.VisibleStatusHints.Count() == 12 &&
                shell.VisibleStatusHints.First().StableId == "hint:11" &&
                shell.HasVisibleStatusHints && shell.HasContextualStatusHints,
            "Clearing blocking status must restore the latest hint membership and contextual state.");

        // Compact mode cuts the same twelve hints back to ten.
        shell.CompactStatusHints = true;
        Require(shell.VisibleStatusHints.Count() == 10,
            "Returning to compact mode must restore the ten-hint limit.");
    }
    /// <summary>
    /// One unlocked, available image must yield exactly these ten actions, crop, skew and
    /// perspective among them.
    /// </summary>
    private static void TestSingleImageActions()
    {
        using RegistryFixture fixture = new();
        ImageItemViewModel image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Reference");
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(image));
        RequireOnly(
            actions,
            "edit.copy_selection",
            "board.transform_move_mode",
            "board.crop_selection",
            "board.transform_scale_mode",
            "board.transform_rotate_mode",
            "board.transform_skew_mode",
            "board.transform_perspective_mode",
            "board.reset_rotation",
            "board.frame_selection",
            "board.delete_selected");
        RequireUniqueStableIds(actions);
    }

    private static void TestTwoImageActions()
    {
        using RegistryFixture fixture = new();
        ImageItemViewModel first = NewItem(ImageItemViewModel.BoardObjectKind.Image, "First");
        ImageItemViewModel second = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Second");
        // Both flags are set, so normalize and arrange join the list. Crop, skew and perspective
        // are not in the expected set, so for two images the check requires them to be absent.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(new[] { first, second }, canNormalizeSelection: true, canArrangeSelection: true));
        RequireOnly(
            actions,
            "board.normalize_size",
            "board.arrange_selection",
            "edit.copy_selection",
            "board.transform_move_mode",
            "board.transform_scale_mode",
            "board.transform_rotate_mode",
            "board.reset_rotation",
            "board.frame_selection",
            "board.delete_selected");
        RequireUniqueStableIds(actions);
    }

    /// <summary>
    /// The missing flag and the unsupported flag must each remove crop for a single image.
    /// </summary>
    private static void TestUnavailableImageActions()
    {
        using RegistryFixture fixture = new();
        ImageItemViewModel missing = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Missing reference", isMissing: true);
        IReadOnlyList<EditorStatusActionOffer> missingActions = fixture.Registry.Resolve(NewContext(missing));
        RequireAbsent(missingActions, "board.crop_selection");

        ImageItemViewModel unsupported = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Unsupported reference", isUnsupported: true);
        IReadOnlyList<EditorStatusActionOffer> unsupportedActions = fixture.Registry.Resolve(NewContext(unsupported));
        RequireAbsent(unsupportedActions, "board.crop_selection");
    }

    private static void TestMixedSelectionActions()
    {
        using RegistryFixture fixture = new();
        ImageItemViewModel image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Reference");
        ImageItemViewModel text = NewItem(ImageItemViewModel.BoardObjectKind.Text, "Caption");
        // canNormalizeSelection is true here, yet the expected set leaves normalize out, so mixing
        // an image with a text item must suppress it while arrange stays.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(new[] { image, text }, canNormalizeSelection: true, canArrangeSelection: true));
        RequireOnly(
            actions,
            "board.arrange_selection",
            "edit.copy_selection",
            "board.transform_move_mode",
            "board.transform_scale_mode",
            "board.transform_rotate_mode",
            "board.reset_rotation",
            "board.frame_selection",
            "board.delete_selected");
        RequireAbsent(actions, "board.normalize_size");
    }

    private static void TestLockedSelectionActions()
    {
        using RegistryFixture fixture = new();
        // A locked image must keep copy, frame and delete and drop every transform-related action.
        ImageItemViewModel locked = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Locked reference", locked: true);
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(locked));
        RequireOnly(actions, "edit.copy_selection", "board.frame_selection", "board.delete_selected");
        RequireAbsent(actions,
            "board.transform_move_mode",
            "board.transform_scale_mode",
            "board.transform_rotate_mode",
            "board.reset_rotation");
    }

    private static void TestSelectedLinkActions()
    {
        using RegistryFixture fixture = new();
        BoardLinkViewModel link = new() { FromId = Guid.NewGuid(), ToId = Guid.NewGuid(), IsSelected = true };
        // With no selected items, PrimaryItem is null and only the link is selected; frame and
        // delete must remain, and copy and transforms must not appear.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(selectedLink: link));
        RequireOnly(actions, "board.frame_selection", "board.delete_selected");
        RequireAbsent(actions, "edit.copy_selection", "board.transform_move_mode", "board.transform_scale_mode", "board.transform_rotate_mode", "board.reset_rotation");
    }

    private static void TestToolContexts()
    {
        using RegistryFixture fixture = new();
        // Two strokes: the first is also reused alone below for the scale, rotate and crop
        // contexts.
        ImageItemViewModel first = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Stroke one");
        ImageItemViewModel second = NewItem(ImageItemViewModel.BoardObjectKind.Stroke, "Stroke two");

        // Default idle mode with the join flag set must offer stroke joining alongside delete.
        IReadOnlyList<EditorStatusActionOffer> selectActions = fixture.Registry.Resolve(NewContext(new[] { first, second }, canJoinSelection: true));
        RequireContains(selectActions, "board.join_selected_strokes", "board.delete_selected");

        IReadOnlyList<EditorStatusActionOffer> penActions = fixture.Registry.Resolve(NewContext(
            new[] { first, second }, interactionMode: "pen-freehand", penToolEnabled: true, canJoinSelection: true));
        // Literal offers are matched by gesture and label, not by action id.
        RequireOffer(penActions, "LMB", "Draw");
        RequireOffer(penActions, "Shift", "Straight line");
        RequireOffer(penActions, "Ctrl+LMB", "Connected line");
        // Requires order as well as presence: LMB at index 0 and the Shift straight-line offer at
        // index 1.
        Require(penActions.Count >= 2 &&
                string.Equals(penActions[0].LiteralGesture, "LMB", StringComparison.Ordinal) &&
                string.Equals(penActions[1].LiteralGesture, "Shift", StringComparison.Ordinal) &&
                string.Equals(penActions[1].Label, "Straight line", StringComparison.Ordinal),
            "The Shift straight-line hint should appear immediately after the primary LMB action.");
        Require(!penActions.Any(action =>
                (string.Equals(action.LiteralGesture, "Shift", StringComparison.Ordinal) &&
                 string.Equals(action.Label, "Chain", StringComparison.Ordinal)) ||
                (string.Equals(action.LiteralGesture, "Alt", StringComparison.Ordinal) &&
                 string.Equals(action.Label, "Straight", StringComparison.Ordinal))),
            "Pen status actions must not advertise retired modifier gestures.");
        RequireContains(penActions, "board.toggle_snap", "board.transform_cancel");
        // In pen mode the selection actions must be gone even though canJoinSelection is still
        // true.
        RequireAbsent(penActions, "board.join_selected_strokes", "edit.copy_selection", "board.delete_selected");

        IReadOnlyList<EditorStatusActionOffer> brushActions = fixture.Registry.Resolve(NewContext(
            new[] { first, second }, interactionMode: "brush-ready", boardBrushToolEnabled: true));
        RequireOffer(brushActions, "LMB", "Paint");
        RequireOffer(brushActions, "[", "Smaller brush");
        RequireOffer(brushActions, "]", "Larger brush");
        RequireOffer(brushActions, "Esc", "Exit");
        RequireAbsent(brushActions, "edit.copy_selection", "board.delete_selected", "board.transform_cancel");
        // The same brush tool in the painting mode must relabel Esc from "Exit" to "Cancel
        // stroke".
        RequireOffer(fixture.Registry.Resolve(NewContext(
            new[] { first, second }, interactionMode: "brush-painting", boardBrushToolEnabled: true)), "Esc", "Cancel stroke");

        // The string binds to interactionMode, the second parameter of the single-item NewContext
        // overload.
        IReadOnlyList<EditorStatusActionOffer> scaleActions = fixture.Registry.Resolve(NewContext(first, "transform-scale"));
        RequireOffer(scaleActions, "Shift", "Keep aspect");
        RequireAbsent(scaleActions, "board.reset_rotation");
        IReadOnlyList<EditorStatusActionOffer> rotateActions = fixture.Registry.Resolve(NewContext(first, "transform-rotate-drag"));
        RequireOffer(rotateActions, "Shift", "Snap 15°");
        RequireContains(rotateActions, "board.reset_rotation");

        // Default shortcut lookups through KeyBindingService, checked against the expected
        // defaults.
        InRef.Services.KeyBindingService.ActionDef? resetRotation = InRef.Services.KeyBindingService.GetDefinition("board.reset_rotation");
        Require(resetRotation is not null && resetRotation.DefaultPrimary == "Alt+R",
            "Reset Rotation must default to the Blender-style Alt+R shortcut.");
        InRef.Services.KeyBindingService.ActionDef? skewMode = InRef.Services.KeyBindingService.GetDefinition("board.transform_skew_mode");
        InRef.Services.KeyBindingService.ActionDef? perspectiveMode = InRef.Services.KeyBindingService.GetDefinition("board.transform_perspective_mode");
        Require(skewMode is not null && skewMode.DefaultPrimary == "K",
            "Skew must default to the dedicated K shortcut.");
        Require(perspectiveMode is not null && perspectiveMode.DefaultPrimary == "P",
            "Perspective must default to the dedicated P shortcut.");
        // Uses a new image item rather than the stroke, in the perspective-drag mode.
        IReadOnlyList<EditorStatusActionOffer> warpActions = fixture.Registry.Resolve(NewContext(
            NewItem(ImageItemViewModel.BoardObjectKind.Image, "Warp target"),
            "transform-perspective-drag"));
        RequireContains(warpActions, "board.transform_skew_mode", "board.transform_perspective_mode");
        RequireOffer(warpActions, "Shift", "Precision");

        IReadOnlyList<EditorStatusActionOffer> cropActions = fixture.Registry.Resolve(NewContext(first, "crop-ready"));
        RequireOffer(cropActions, "LMB", "Adjust crop");
        RequireOffer(cropActions, "Shift", "Keep aspect");
        RequireOffer(cropActions, "Enter", "Apply");
        RequireOffer(cropActions, "Esc", "Cancel");
        RequireOffer(cropActions, "R", "Reset");
        RequireAbsent(cropActions, "board.crop_selection", "board.transform_move_mode", "board.delete_selected");

        // Exact set for scale mode: four bound actions plus two literal offers, whose stable ids
        // are expected in the form literal:Gesture:Label.
        RequireOnly(
            scaleActions,
            new[] { "board.transform_move_mode", "board.transform_scale_mode", "board.transform_rotate_mode", "board.transform_cancel" },
            new[] { "literal:Shift:Keep aspect", "literal:LMB:Apply" });
    }

    private static void TestSnipContext()
    {
        using RegistryFixture fixture = new();
        ImageItemViewModel selected = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Selected behind snip");
        // An image stays selected, so the check shows that snip mode hides selection actions.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(
            selected,
            interactionMode: "snip-select",
            snipToolEnabled: true));

        RequireOffer(actions, "LMB", "Select Area");
        RequireOffer(actions, "Space+LMB", "Pan");
        RequireOffer(actions, "Esc", "Cancel");
        // Exactly three offers, so nothing else may be added beside the three literal ones.
        Require(actions.Count == 3, "Snip mode should exclusively expose its three pointer affordances.");
        RequireAbsent(actions, "edit.copy_selection", "board.transform_move_mode", "board.delete_selected");
    }

    private static void TestEyedropperContext()
    {
        using RegistryFixture fixture = new();
        // The radius of 7 is passed through the context and must appear in the literal label
        // "Average 7 px".
        IReadOnlyList<EditorStatusActionOffer> average = fixture.Registry.Resolve(NewContext(
            interactionMode: "eyedropper-average",
            eyedropperToolEnabled: true,
            eyedropperMode: InRef.Services.EyedropperSamplingMode.Average,
            eyedropperRadiusPx: 7));
        RequireOffer(average, "LMB", "Average 7 px");
        // Exact set for average mode: six bound actions, including both radius steps, plus the one
        // literal offer; even the global command search is excluded.
        RequireOnly(average, new[]
        {
            "board.activate_eyedropper", "eyedropper.mode_average", "eyedropper.mode_gradient",
            "eyedropper.radius_decrease", "eyedropper.radius_increase", "board.transform_cancel"
        }, new[] { "literal:LMB:Average 7 px" });
        RequireAbsent(average, "app.command_search", "edit.copy_selection", "board.delete_selected");

        IReadOnlyList<EditorStatusActionOffer> gradient = fixture.Registry.Resolve(NewContext(
            interactionMode: "eyedropper-gradient",
            eyedropperToolEnabled: true,
            eyedropperMode: InRef.Services.EyedropperSamplingMode.Gradient,
            eyedropperRadiusPx: 7));
        RequireOffer(gradient, "LMB", "Drag Gradient");
        // Gradient mode has no radius, so both radius actions must disappear.
        RequireAbsent(gradient, "eyedropper.radius_decrease", "eyedropper.radius_increase");

        // Uses the default mode (Point) and default radius (5) of NewContext, so only the
        // interaction mode and tool flag set this context.
        IReadOnlyList<EditorStatusActionOffer> point = fixture.Registry.Resolve(NewContext(
            interactionMode: "eyedropper-point",
            eyedropperToolEnabled: true));
        RequireOffer(point, "LMB", "Sample Pixel");

        InRef.Services.KeyBindingService.ActionDef? activate = InRef.Services.KeyBindingService.GetDefinition("board.activate_eyedropper");
        // "I" is expected as the default both here, in the board context, and for pixel mode in
        // the eyedropper context, so the Context value is what tells the two bindings apart.
        Require(activate is not null &&
                activate.Context == "board" && activate.DefaultPrimary == "I",
            "Eyedropper activation must remain the configurable board-context I shortcut.");
        activate = InRef.Services.KeyBindingService.GetDefinition("eyedropper.mode_point");
        Require(activate is not null &&
                activate.Context == "eyedropper" && activate.DefaultPrimary == "I",
            "Pixel mode must remain the configurable eyedropper-context I shortcut.");
        activate = InRef.Services.KeyBindingService.GetDefinition("eyedropper.mode_average");
        Require(activate is not null &&
                activate.Context == "eyedropper" && activate.DefaultPrimary == "R",
            "Average mode must remain the configurable eyedropper-context R shortcut.");
        activate = InRef.Services.KeyBindingService.GetDefinition("eyedropper.mode_gradient");
        Require(activate is not null &&
                activate.Context == "eyedropper" && activate.DefaultPrimary == "G",
            "Gradient mode must remain the configurable eyedropper-context G shortcut.");
        activate = InRef.Services.KeyBindingService.GetDefinition("eyedropper.radius_decrease");
        Require(activate is not null &&
                activate.Context == "eyedropper" && activate.DefaultPrimary == "[",
            "Average radius decrease must remain the configurable eyedropper-context [ shortcut.");
        activate = InRef.Services.KeyBindingService.GetDefinition("eyedropper.radius_increase");
        Require(activate is not null &&
                activate.Context == "eyedropper" && activate.DefaultPrimary == "]",
            "Average radius increase must remain the configurable eyedropper-context ] shortcut.");
    }

    /// <summary>
    /// Registers three extra providers on the fixture's registry: two share the id
    /// extension.object-actions, and the third always throws.
    /// </summary>
    private static void TestExtensibleProviders()
    {
        using RegistryFixture fixture = new();
        using IDisposable registration = fixture.Registry.Register(new DelegateEditorStatusActionProvider(
            "extension.object-actions",
            _ => Standard("extension.object-actions",
                EditorStatusActionOffer.Bound("extension.obsolete", "Obsolete", 1, null, true))));
        using IDisposable replacement = fixture.Registry.Register(new DelegateEditorStatusActionProvider(
            "extension.object-actions",
            context => context.PrimaryItem?.Kind == ImageItemViewModel.BoardObjectKind.Image
                ? Standard("extension.object-actions",
                    EditorStatusActionOffer.Bound("extension.inspect_pixels", "Inspect Pixels", 100, null, true))
                : null));
        using IDisposable failing = fixture.Registry.Register(new DelegateEditorStatusActionProvider(
            "extension.broken",
            _ => throw new InvalidOperationException("Expected provider failure")));
        // Disposes the older token after the same-id replacement is registered. The checks below
        // require that this removes only the older provider's offers and leaves the replacement
        // working.
        registration.Dispose();

        ImageItemViewModel image = NewItem(ImageItemViewModel.BoardObjectKind.Image, "Extensible reference");
        // The image primary item makes the replacement contribute Inspect Pixels, and the throwing
        // provider is called during the same Resolve.
        IReadOnlyList<EditorStatusActionOffer> actions = fixture.Registry.Resolve(NewContext(image));
        RequireContains(actions, "extension.inspect_pixels", "board.delete_selected");
        RequireAbsent(actions, "extension.obsolete");
        // Requires one reported error for the single throwing provider, and requires that the
        // failure does not stop other offers from resolving.
        Require(fixture.Registry.LastProviderErrors.Count == 1,
            "A throwing provider should be isolated and reported exactly once.");
        Require(fixture.Registry.LastProviderErrors[0].Contains("extension.broken", StringComparison.Ordinal),
            "The isolated provider error should identify the broken provider.");
    }

    /// <summary>
    /// Walks one tracker through leases of three priorities. The visible activity must be the
    /// highest priority and, among equals, the newest live lease, and disposing a lease must remove
    /// only that lease.
    /// </summary>
    private static void TestActivityLeases()
    {
        EditorStatusActivityTracker tracker = new();
        int changeCount = 0;
        tracker.ActivityChanged += (_, _) => changeCount++;

        // Starts as the only activity, determinate at 0.25 progress with detail text.
        EditorStatusActivityHandle background = tracker.Begin(
            "Loading previews",
            EditorStatusActivityPriority.Background,
            isIndeterminate: false,
            progress: 0.25,
            detail: "4 remaining");
        long backgroundId = RequireCurrent(tracker, "Background activity was not made current.").Id;

        // Normal outranks Background, so this lease must become current with its own id.
        EditorStatusActivityHandle firstNormal = tracker.Begin("Saving", EditorStatusActivityPriority.Normal);
        long firstNormalId = RequireCurrent(tracker, "Normal activity did not outrank background work.").Id;
        Require(firstNormalId != backgroundId, "The normal activity should own a distinct lease.");

        // Same priority as the first Normal lease, so the newer one must take over.
        EditorStatusActivityHandle secondNormal = tracker.Begin("Exporting", EditorStatusActivityPriority.Normal);
        long secondNormalId = RequireCurrent(tracker, "Newest equal-priority activity was not selected.").Id;
        Require(secondNormalId != firstNormalId, "Equal-priority activities should retain distinct lease ids.");

        // Disposes the older Normal lease while the newer one is showing; the current activity
        // must not change.
        firstNormal.Dispose();
        Require(RequireCurrent(tracker, "Disposing a stale normal lease cleared newer work.").Id == secondNormalId,
            "Completing an older lease must not clear a newer equal-priority activity.");

        // A newer Background lease must stay hidden behind the live Normal lease.
        EditorStatusActivityHandle background2 = tracker.Begin("Indexing", EditorStatusActivityPriority.Background);
        Require(RequireCurrent(tracker, "Background work unexpectedly hid normal work.").Id == secondNormalId,
            "A newer low-priority activity must not replace visible normal work.");

        EditorStatusActivityHandle foreground = tracker.Begin(
            "Opening board",
            EditorStatusActivityPriority.Foreground,
            isIndeterminate: true);
        long foregroundId = RequireCurrent(tracker, "Foreground activity did not become visible.").Id;
        // Starts indeterminate; reporting a number must make it determinate, and 2.5 must be
        // clamped to 1.
        foreground.Report(2.5, null, "Complete");
        EditorStatusActivitySnapshot progress = RequireCurrent(tracker, "Foreground activity disappeared after progress update.");
        Require(progress.Id == foregroundId && !progress.IsIndeterminate && progress.Progress == 1,
            "Determinate progress should clamp values above one.");
        // −4 is clamped to 0, and positive infinity is expected to become 0, not 1.
        foreground.Report(-4, null, null);
        Require(RequireCurrent(tracker, "Foreground activity disappeared after negative progress.").Progress == 0,
            "Determinate progress should clamp values below zero.");
        foreground.Report(double.PositiveInfinity, null, null);
        Require(RequireCurrent(tracker, "Foreground activity disappeared after non-finite progress.").Progress == 0,
            "Non-finite progress should normalize to zero.");

        // Disposes the hidden Normal lease while Foreground is showing; Foreground must stay
        // current.
        secondNormal.Dispose();
        Require(RequireCurrent(tracker, "Completing hidden work cleared the foreground activity.").Id == foregroundId,
            "A hidden stale completion must not clear visible foreground work.");
        foreground.Dispose();
        // The remaining leases are "Loading previews" and "Indexing", both Background, so the
        // newer "Indexing" must resume.
        EditorStatusActivitySnapshot resumedBackground = RequireCurrent(tracker, "Background work did not resume after foreground completion.");
        Require(resumedBackground.Priority == EditorStatusActivityPriority.Background && resumedBackground.Message == "Indexing",
            "The newest remaining background activity should resume after foreground completion.");

        background2.Dispose();
        Require(RequireCurrent(tracker, "Original background work was lost.").Id == backgroundId,
            "Completing a newer background lease should reveal the older live background operation.");
        // Disposing the last live lease must leave Current null.
        background.Dispose();
        Require(tracker.Current is null, "Completing every activity should clear the activity lane.");

        // Report on an already disposed handle must not bring back any activity.
        foreground.Report(0.5, "Must not return", null);
        Require(tracker.Current is null, "A disposed activity handle must not resurrect completed work.");
        Require(changeCount > 0, "Activity transitions should publish change notifications.");
    }

    /// <summary>
    /// Wraps a single item in a one-element list and forwards to the full builder. Its second
    /// parameter is interactionMode, and the link, highlighter, straight-line, eraser, arrow and
    /// renaming options stay at their false or null defaults.
    /// </summary>
    private static EditorStatusActionContext NewContext(
        ImageItemViewModel selectedItem,
        string interactionMode = "idle",
        bool penToolEnabled = false,
        bool snipToolEnabled = false,
        bool canJoinSelection = false,
        bool canNormalizeSelection = false,
        bool canArrangeSelection = false,
        bool boardBrushToolEnabled = false,
        bool eyedropperToolEnabled = false,
        InRef.Services.EyedropperSamplingMode eyedropperMode = InRef.Services.EyedropperSamplingMode.Point,
        int eyedropperRadiusPx = 5) =>
        NewContext(new[] { selectedItem }, interactionMode: interactionMode, penToolEnabled: penToolEnabled,
            snipToolEnabled: snipToolEnabled, canJoinSelection: canJoinSelection, canNormalizeSelection: canNormalizeSelection,
            canArrangeSelection: canArrangeSelection, boardBrushToolEnabled: boardBrushToolEnabled,
            eyedropperToolEnabled: eyedropperToolEnabled, eyedropperMode: eyedropperMode,
            eyedropperRadiusPx: eyedropperRadiusPx);

    /// <summary>
    /// Builds the context from optional named settings, each defaulting to off, with the idle mode,
    /// Point sampling and a radius of 5.
    /// </summary>
    private static EditorStatusActionContext NewContext(
        IReadOnlyList<ImageItemViewModel>? selectedItems = null,
        BoardLinkViewModel? selectedLink = null,
        string interactionMode = "idle",
        bool penToolEnabled = false,
        bool penHighlighter = false,
        bool penStraightLine = false,
        bool eraserToolEnabled = false,
        bool arrowToolEnabled = false,
        bool snipToolEnabled = false,
        bool isOutlinerRenaming = false,
        bool canJoinSelection = false,
        bool canNormalizeSelection = false,
        bool canArrangeSelection = false,
        bool boardBrushToolEnabled = false,
        bool eyedropperToolEnabled = false,
        InRef.Services.EyedropperSamplingMode eyedropperMode = InRef.Services.EyedropperSamplingMode.Point,
        int eyedropperRadiusPx = 5)
    {
        // A null selection becomes an empty list, so PrimaryItem below is the first selected item,
        // or null when none is selected.
        IReadOnlyList<ImageItemViewModel> resolvedItems = selectedItems ?? [];
        return new EditorStatusActionContext(
            resolvedItems,
            resolvedItems.FirstOrDefault(),
            selectedLink,
            interactionMode,
            penToolEnabled,
            penHighlighter,
            penStraightLine,
            eraserToolEnabled,
            arrowToolEnabled,
            snipToolEnabled,
            isOutlinerRenaming,
            canJoinSelection,
            canNormalizeSelection,
            canArrangeSelection,
            boardBrushToolEnabled,
            eyedropperToolEnabled,
            eyedropperMode,
            eyedropperRadiusPx);
    }

    /// <summary>
    /// Creates a selected item with a fresh Guid, so items made in one check never share an id; the
    /// lock, missing and unsupported flags drive the unavailable and locked cases.
    /// </summary>
    private static ImageItemViewModel NewItem(
        ImageItemViewModel.BoardObjectKind kind,
        string name,
        bool locked = false,
        bool isMissing = false,
        bool isUnsupported = false) =>
        new(string.Empty, default, 100, 80, isMissing: isMissing, isUnsupported: isUnsupported)
        {
            Id = Guid.NewGuid(),
            Kind = kind,
            Name = name,
            IsSelected = true,
            Locked = locked
        };

    /// <summary>
    /// Wraps offers into a non-exclusive contribution with a fixed priority of 600, used by the
    /// extension providers.
    /// </summary>
    private static EditorStatusActionContribution Standard(
        string providerId,
        params EditorStatusActionOffer[] actions) =>
        new(providerId, Priority: 600, IsExclusive: false, Actions: actions);

    /// <summary>
    /// Returns the current snapshot or throws the given message, so a null Current fails with this
    /// message before any Require condition is evaluated.
    /// </summary>
    private static EditorStatusActivitySnapshot RequireCurrent(EditorStatusActivityTracker tracker, string message) =>
        tracker.Current ?? throw new InvalidOperationException(message);

    /// <summary>
    /// Shorthand for an exact check with bound actions only and no literal offers.
    /// </summary>
    private static void RequireOnly(
        IReadOnlyList<EditorStatusActionOffer> actions,
        params string[] actionIds) =>
        RequireOnly(actions, actionIds, Array.Empty<string>());

    private static void RequireOnly(
        IReadOnlyList<EditorStatusActionOffer> actions,
        IReadOnlyList<string> actionIds,
        IReadOnlyList<string> literalStableIds)
    {
        // Compares stable ids, not action ids, so literal offers take part in the exact check.
        HashSet<string> actual = actions.Select(action => action.StableId).ToHashSet(StringComparer.Ordinal);
        // Action ids are prefixed with "action:" to match the stable ids of bound offers; literal
        // stable ids are used as given.
        HashSet<string> expected = actionIds.Select(actionId => $"action:{actionId}")
            .Concat(literalStableIds)
            .ToHashSet(StringComparer.Ordinal);
        // The count test catches duplicates that SetEquals alone would miss: two offers sharing
        // one stable id give a set of 1 against a list of 2 and fail.
        if (!actual.SetEquals(expected) || actual.Count != actions.Count)
            throw new InvalidOperationException($"Action set mismatch. Expected [{string.Join(", ", expected.OrderBy(id => id))}], " +
                                                $"got [{string.Join(", ", actual.OrderBy(id => id))}].");
    }

    private static void RequireContains(
        IReadOnlyList<EditorStatusActionOffer> actions,
        params string[] actionIds)
    {
        // Compares ActionId, so literal offers cannot satisfy this check; extra actions are
        // allowed.
        HashSet<string> actual = actions.Select(action => action.ActionId).ToHashSet(StringComparer.Ordinal);
        string[] missing = actionIds.Where(actionId => !actual.Contains(actionId)).ToArray();
        if (missing.Length > 0)
            throw new InvalidOperationException($"Missing action(s): {string.Join(", ", missing)}.");
    }

    private static void RequireAbsent(
        IReadOnlyList<EditorStatusActionOffer> actions,
        params string[] actionIds)
    {
        // Only the listed ids are forbidden; any other action may still be present.
        HashSet<string> actual = actions.Select(action => action.ActionId).ToHashSet(StringComparer.Ordinal);
        string[] unexpected = actionIds.Where(actual.Contains).ToArray();
        if (unexpected.Length > 0)
            throw new InvalidOperationException($"Unexpected action(s): {string.Join(", ", unexpected)}.");
    }

    /// <summary>
    /// Passes when any offer matches both the gesture and the label exactly, with ordinal,
    /// case-sensitive comparison.
    /// </summary>
    private static void RequireOffer(
        IReadOnlyList<EditorStatusActionOffer> actions,
        string gesture,
        string label) =>
        Require(actions.Any(action => string.Equals(action.LiteralGesture, gesture, StringComparison.Ordinal) &&
                                      string.Equals(action.Label, label, StringComparison.Ordinal)),
            $"Missing literal status offer '{gesture} {label}'.");

    /// <summary>
    /// Compares stable ids ignoring case, so two ids that differ only in case count as duplicates
    /// here, unlike the ordinal sets in RequireOnly.
    /// </summary>
    private static void RequireUniqueStableIds(IReadOnlyList<EditorStatusActionOffer> actions) =>
        Require(actions.Select(action => action.StableId).Distinct(StringComparer.OrdinalIgnoreCase).Count() ==
                actions.Count,
            "Resolved status actions must have unique stable ids.");

    /// <summary>
    /// Runs one check and keeps only the exception message under the check's name, so a failure
    /// never stops the checks after it.
    /// </summary>
    private static void RunCase(string name, Action test, ICollection<string> failures)
    {
        try
        {
            test();
        }
        catch (Exception ex)
        {
            failures.Add($"{name}: {ex.Message}");
        }
    }

    /// <summary>
    /// Throws InvalidOperationException with the given message when the condition is false, ending
    /// the current check at that point.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
