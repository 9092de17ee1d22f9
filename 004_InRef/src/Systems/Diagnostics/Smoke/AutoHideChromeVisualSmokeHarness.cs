/*
 * Runs a laid-out WPF smoke test of the main window's shell chrome when a smoke switch is on the
 * command line. It drives the real view model, auto-hide controller, themes and animations, and
 * stops at the first broken expectation. TryRunFromArgs picks a scenario from the first matching
 * switch, opens an off-screen window and records the view model's chrome flags. It then calls the
 * scenario's Validate methods in a fixed order: each changes state, pumps the dispatcher, forces
 * layout, checks through Require and saves PNG captures to the output directory. One catch turns
 * any failure into exit code 1, and the finally block undoes the changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Models.Licensing;
using InRef.Services;
using InRef.Services.Auth;
using InRef.Services.Licensing;
using InRef.UI;
using InRef.ViewModels;
using Path = System.IO.Path;

namespace InRef.Systems.Diagnostics.Smoke
{
    /// <summary>
    /// Laid-out WPF smoke test for the auto-hide chrome. It exercises the same
    /// window, resource, controller and animation path as the product, but writes
    /// only to the requested diagnostic output directory.
    /// </summary>
    public static class AutoHideChromeVisualSmokeHarness
    {
        /// <summary>
        /// Any one of these switches, matched case-insensitively, makes TryRunFromArgs handle the
        /// run. The first match in the argument list picks the scenario, and the argument after it
        /// names the output directory unless it begins with two dashes.
        /// </summary>
        public const string CommandLineSwitch = "--auto-hide-chrome-smoke";
        public const string FantasyToolRailCommandLineSwitch = "--fantasy-tool-rail-smoke";
        public const string ActionRailCommandLineSwitch = "--action-rail-smoke";
        public const string StatusBarCommandLineSwitch = "--status-bar-auto-hide-smoke";
        public const string DocumentTabsCommandLineSwitch = "--document-tabs-auto-hide-smoke";
        public const string UnlinkFlyoutCommandLineSwitch = "--unlink-flyout-smoke";
        public const string NoteFlyoutCommandLineSwitch = "--note-flyout-smoke";
        public const string EditionTopBarCommandLineSwitch = "--top-bar-edition-smoke";
        /// <summary>
        /// Revealed heights of the bottom bar and top bar. Checks compare against them within 0.1
        /// px, while the hidden states are checked against 6 px and 5 px strips in the scenario
        /// code.
        /// </summary>
        private const double ExpectedStatusBarHeight = 28d;
        private const double ExpectedTopBarHeight = 38d;
        /// <summary>
        /// Size of one tool-rail action square. Flyout surfaces must be a whole number of these per
        /// action plus their border, and every visible rail action must be at least this wide and
        /// this tall.
        /// </summary>
        private const double ExpectedToolRailActionSize = 36d;
        /// <summary>
        /// The Viewbox size at which each rail and flyout glyph is drawn. It is also the display
        /// size to which ValidateLineArtMask scales atlas stroke widths before comparing them with
        /// the stroke limits.
        /// </summary>
        private const double ExpectedToolRailGlyphSize = 27.5d;
        /// <summary>
        /// Gap between the shell edge and the floating rail. It is both the rail's expected
        /// Canvas.Left and the smallest Top the centring probe accepts.
        /// </summary>
        private const double ExpectedToolRailEdgeGap = 14d;
        /// <summary>
        /// The rail's hidden transform X must be at or beyond this offset, so a rail that stops
        /// short of fully leaving the view fails the hidden checks.
        /// </summary>
        private const double ExpectedToolRailLeftHiddenOffset = -58d;
        /// <summary>
        /// Number of TintedIcon descendants the rail must hold in every theme. The fantasy check
        /// adds the flyout counts below to it to get its total.
        /// </summary>
        private const int ExpectedToolRailIconCount = 17;
            private const int ExpectedPenFlyoutIconCount = 7;
            private const int ExpectedTextFlyoutIconCount = 1;
            private const int ExpectedArrowStyleFlyoutIconCount = 3;
        /// <summary>
        /// Allowed share of an atlas cell that the larger side of its ink bounding box may span.
        /// For a 64 px cell only 47 px (0.734) or 48 px (0.75) of ink pass; 46 and 49 px fall
        /// outside.
        /// </summary>
        private const double MinimumNormalizedInkExtent = 0.72d;
        private const double MaximumNormalizedInkExtent = 0.76d;
        // The wider-cap tool-rail icons retain the selected-family measurement,
        // while the compact Text, Snip, and Notes action-bar glyphs render
        // their 16 pixel source mask at 14 pixels. One device pixel is therefore
        // the same retina-safe stroke that the validated 27.5 pixel tools produce.
        private const double MinimumEquivalentStrongStrokePixels = 0.95d;
        /// <summary>
        /// Range for the stroke width of one atlas cell after scaling to the 27.5 px display size,
        /// as computed in ValidateLineArtMask. Filled glyphs skip this range check.
        /// </summary>
        private const double MaximumEquivalentStrongStrokePixels = 2.05d;
        /// <summary>
        /// Per-family limits: the median scaled stroke must fall in this range, and the gap between
        /// the 90th and 10th percentile strokes may not exceed the spread limit below.
        /// </summary>
        private const double MinimumFamilyMedianStrongStrokePixels = 1.2d;
        private const double MaximumFamilyMedianStrongStrokePixels = 1.65d;
        private const double MaximumFamilyStrongStrokeSpreadPixels = 0.48d;
        /// <summary>
        /// At least this share of a cell's visible pixels must have alpha of 192 or more, and at
        /// most the next share of the whole cell may have alpha of 128 or more.
        /// </summary>
        private const double MinimumOpaqueCoreRatio = 0.85d;
        private const double MaximumStrongInkDensity = 0.40d;
        /// <summary>
        /// Family sizes come from the icon atlas itself, so the expected cell count follows
        /// whatever families are registered. The cells are laid out family after family in this
        /// order, which ValidateCompleteInterfaceIconFamily relies on when it slices them.
        /// </summary>
        private static IReadOnlyList<int> ExpectedInterfaceAtlasFamilySizes => Icons.GetAtlasFamilySizesForDiagnostics();
        private static int ExpectedInterfaceAtlasCellCount => ExpectedInterfaceAtlasFamilySizes.Sum();

        /// <summary>
        /// One Eyedropper action in the Snip flyout. It is part of the fantasy total of rail and
        /// flyout icons.
        /// </summary>
        private const int ExpectedSnipFlyoutIconCount = 1;

        /// <summary>
        /// Returns false without touching any state when no smoke switch is present, so normal
        /// startup can continue. Otherwise it runs the chosen scenario and returns true even when
        /// that scenario fails. The outcome is reported through exitCode (0 passed, 1 failed) and a
        /// PASSED or FAILED console line.
        /// </summary>
        public static bool TryRunFromArgs(string[] args, out int exitCode)
        {
            exitCode = 0;
            // A null argument array is treated as empty, so it simply yields false.
            string[] values = args ?? Array.Empty<string>();
            int switchIndex = Array.FindIndex(values, arg =>
                string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, FantasyToolRailCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, ActionRailCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, StatusBarCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, DocumentTabsCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, UnlinkFlyoutCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, NoteFlyoutCommandLineSwitch, StringComparison.OrdinalIgnoreCase)
                || string.Equals(arg, EditionTopBarCommandLineSwitch, StringComparison.OrdinalIgnoreCase));
            // No switch found: nothing has been changed yet, so there is nothing to restore.
            if (switchIndex < 0)
            {
                return false;
            }

            // Only the first matching switch decides the scenario. At most one of these flags is
            // true, and when all are false the full auto-hide run is performed.
            bool fantasyOnly = string.Equals(values[switchIndex], FantasyToolRailCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool actionRailOnly = string.Equals(values[switchIndex], ActionRailCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool statusBarOnly = string.Equals(values[switchIndex], StatusBarCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool documentTabsOnly = string.Equals(values[switchIndex], DocumentTabsCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool unlinkFlyoutOnly = string.Equals(values[switchIndex], UnlinkFlyoutCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool noteFlyoutOnly = string.Equals(values[switchIndex], NoteFlyoutCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            bool editionTopBarOnly = string.Equals(values[switchIndex], EditionTopBarCommandLineSwitch, StringComparison.OrdinalIgnoreCase);
            // The finally block writes these defaults back if the run fails before the real values
            // are read from the view model.
            MainWindow window = null;
            MainViewModel viewModel = null;
            bool originalAutoHide = false;
            bool originalSidebar = true;
            bool originalStatusBar = true;
            bool originalSpecificToolRail = true;
            bool originalSpecificOutliner = true;
            bool originalSpecificStatusBar = true;
            bool originalSpecificTopBar = true;
            bool originalSpecificDocumentTabs = true;
            Application application = Application.Current;
            // Null when no Application exists. In that case the shutdown mode is neither changed
            // nor restored.
            ShutdownMode? originalShutdownMode = application?.ShutdownMode;
            string originalThemeId = ThemeManager.CurrentThemeId;
            // The theme definition is loaded up front so the finally block can reapply it after
            // later theme switches. When it cannot be loaded, RestoreTheme falls back to the id.
            Models.ThemeDefinition originalTheme = ThemeManager.TryLoadThemeById(originalThemeId);
            using IDisposable preferenceSnapshot
                = UserPreferencesService.PreserveCurrentForDiagnostics();
            // The preference snapshot just above is a using declaration scoped to the whole
            // method. It is disposed after this try block and its finally have run, so preferences
            // are the last thing put back.
            try
            {
                if (application is not null)
                {
                    // With explicit shutdown, closing the smoke window in the finally block cannot
                    // end the application, even when that window is the main window.
                    application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
                }

                // The next argument names the output directory unless it is missing or is another
                // switch. For example, '--action-rail-smoke out --theme dark-arc' writes to the
                // full path of 'out', while '--action-rail-smoke --theme dark-arc' uses the
                // default diagnostics folder.
                string outputDirectory = switchIndex + 1 < values.Length && !values[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                    ? Path.GetFullPath(values[switchIndex + 1])
                    : GeneratedArtifactPaths.Diagnostics("auto-hide-chrome-smoke");
                Directory.CreateDirectory(outputDirectory);
                // Only the action-rail scenario reads --theme. It must be followed by an id that
                // loads, or the run fails with an ArgumentException before any window exists. The
                // theme is applied before the window is created.
                if (actionRailOnly)
                {
                    int themeIndex = Array.FindIndex(values, arg =>
                        string.Equals(arg, "--theme", StringComparison.OrdinalIgnoreCase));
                    if (themeIndex >= 0)
                    {
                        if (themeIndex + 1 >= values.Length || ThemeManager.TryLoadThemeById(values[themeIndex + 1]) is null)
                        {
                            throw new ArgumentException("The action rail --theme option requires an available theme id, such as light-arc or dark-arc.");
                        }

                        ThemeManager.ApplyThemeById(values[themeIndex + 1]);
                    }
                }
                // The window matches the fixed 1500 by 920 size that Layout measures and arranges
                // to. It sits far off-screen, stays out of the taskbar and is asked to skip the
                // user's saved workspace state.
                window = new MainWindow(suppressUserWorkspaceState: true)
                {
                    Width = 1500d,
                    Height = 920d,
                    Left = -10000d,
                    Top = -10000d,
                    ShowInTaskbar = false
                };
                // Showing the window builds its visual tree and presentation source. Rendering,
                // hit testing and the synthetic keyboard event further down depend on these.
                window.Show();

                // Both the root content and the view model must be present, or the run fails
                // before any flag is captured.
                FrameworkElement root = window.Content as FrameworkElement
                    ?? throw new InvalidOperationException("MainWindow has no renderable root.");
                viewModel = window.DataContext as MainViewModel
                    ?? throw new InvalidOperationException("MainWindow has no editor view model.");
                // The controller is read from a private field by reflection, so renaming or
                // retyping that field makes every scenario fail here.
                WorkspaceChromeAutoHideController controller = typeof(MainWindow)
                    .GetField("_autoHideChrome", BindingFlags.Instance | BindingFlags.NonPublic)?
                    .GetValue(window) as WorkspaceChromeAutoHideController
                    ?? throw new InvalidOperationException("MainWindow has no auto-hide controller.");
                // The dispatcher is drained before the originals are read, so any startup work the
                // window queued has already run.
                WaitForDispatcherIdle(window.Dispatcher);
                originalAutoHide = viewModel.IsAutoHideUiEnabled;
                originalSidebar = viewModel.IsSidebarOpen;
                originalStatusBar = viewModel.IsStatusBarVisible;
                originalSpecificToolRail = viewModel.Shell.AutoHideToolRail;
                originalSpecificOutliner = viewModel.Shell.AutoHideOutliner;
                originalSpecificStatusBar = viewModel.Shell.AutoHideStatusBar;
                originalSpecificTopBar = viewModel.Shell.AutoHideTopBar;
                originalSpecificDocumentTabs = viewModel.Shell.AutoHideDocumentTabs;
                // The action-rail scenario pins the rail open by turning off both general
                // auto-hide and rail-specific auto-hide before checking it.
                if (actionRailOnly)
                {
                    viewModel.IsAutoHideUiEnabled = false;
                    viewModel.Shell.AutoHideToolRail = false;
                    controller.UpdateAllLayout();
                    ValidateActionRail(window, viewModel, root, outputDirectory);
                    Console.WriteLine("ACTION RAIL SMOKE PASSED: theme=" + ThemeManager.CurrentThemeId + "; " + outputDirectory);
                }
                else if (editionTopBarOnly)
                {
                    // The edition check pins the top bar open itself and prints nothing else
                    // beyond this PASSED line.
                    ValidateEditionTopBar(window, viewModel, controller, root, outputDirectory);
                    Console.WriteLine("TOP BAR EDITION SMOKE PASSED: " + outputDirectory);
                }
                else if (fantasyOnly)
                {
                    // The fantasy scenario prints its own PASSED line from inside the called
                    // method.
                    RunFocusedFantasyToolRailSmoke(window, viewModel, controller, root, outputDirectory);
                }
                else if (noteFlyoutOnly)
                {
                    // The note and unlink scenarios only switch general hiding off; their
                    // chrome-specific flags keep the values the window started with.
                    viewModel.IsAutoHideUiEnabled = false;
                    ValidateNoteFlyout(window, viewModel, root, outputDirectory);
                    Console.WriteLine("NOTES FLYOUT SMOKE PASSED: " + outputDirectory);
                }
                else if (unlinkFlyoutOnly)
                {
                    viewModel.IsAutoHideUiEnabled = false;
                    ValidateUnlinkFlyout(window, viewModel, root, outputDirectory);
                    Console.WriteLine("UNLINK FLYOUT SMOKE PASSED: " + outputDirectory);
                }
                else
                {
                // This status-bar section is shared by the full run and by the status-bar and
                // document-tabs switches. General hiding is off while only the bottom bar's own
                // auto-hide is on. The bottom bar alone must therefore collapse to its 6 px strip,
                // while the rail and top bar stay fully shown.
                viewModel.IsSidebarOpen = true;
                viewModel.IsStatusBarVisible = true;
                viewModel.IsAutoHideUiEnabled = false;
                viewModel.Shell.AutoHideStatusBar = true;
                viewModel.ActivateSelectionTool();
                controller.UpdateAllLayout();
                Layout(root);
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "The bottom bar did not default to its idle auto-hidden state when general interface hiding was off.");
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d
                    && System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d,
                    "Independent bottom-bar hiding unexpectedly hid other interface controls.");
                // Every capture is written over any file of the same name in the output directory.
                Render(root, Path.Combine(outputDirectory, "workspace-status-idle-hidden.png"));

                // Text is a board tool that publishes no contextual hotkeys, so it must not pin
                // the bottom bar open. The height check compares against the collapsed 6 px strip.
                viewModel.TextToolEnabled = true;
                WaitForDispatcherIdle(window.Dispatcher);
                controller.UpdateStatusBarLayout();
                Layout(root);
                Require(viewModel.HasActiveBoardTool && !viewModel.Shell.HasContextualStatusHints,
                    "The Text tool unexpectedly published unrelated contextual hotkeys.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "A tool without contextual hotkeys incorrectly pinned the bottom bar open.");

                // Pen does publish hotkey hints, which must reveal the bottom bar to its full 28
                // px. WaitForAnimations gives the reveal its 500 ms before the height is read.
                viewModel.ActivateSelectionTool();
                viewModel.PenToolEnabled = true;
                WaitForDispatcherIdle(window.Dispatcher);
                Require(viewModel.HasActiveBoardTool && viewModel.Shell.HasContextualStatusHints,
                    "An active Pen tool did not publish contextual hotkey guidance.");
                controller.UpdateStatusBarLayout();
                WaitForAnimations(window.Dispatcher);
                Layout(root);
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d,
                    "An active tool did not reveal the independently auto-hidden bottom bar.");
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d,
                    "The tool sidebar changed while only independent bottom-bar hiding was enabled.");
                Render(root, Path.Combine(outputDirectory, "workspace-status-tool-active.png"));

                // These three transitions are read right after layout with no animation wait.
                // Returning to Select and toggling the bar's own flag off and on must therefore
                // take effect at once.
                viewModel.ActivateSelectionTool();
                controller.UpdateStatusBarLayout();
                Layout(root);
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "Returning to Select did not restore the bottom bar's idle hidden state.");
                viewModel.Shell.AutoHideStatusBar = false;
                controller.UpdateStatusBarLayout();
                Layout(root);
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d,
                    "Disabling bottom-bar auto-hide did not keep the idle bar docked.");
                viewModel.Shell.AutoHideStatusBar = true;
                controller.UpdateStatusBarLayout();
                Layout(root);
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "Re-enabling bottom-bar auto-hide did not restore its idle hidden state.");
                // The status-bar switch ends here; the document-tabs switch and the full run
                // continue.
                if (statusBarOnly)
                {
                    Console.WriteLine("STATUS BAR AUTO-HIDE SMOKE PASSED: " + outputDirectory);
                }
                else
                {
                // With only the tab strip's own auto-hide on, the tabs must start more than 5 px
                // above their open position with their reveal indicator shown. The rail and top
                // bar must stay where they are.
                viewModel.Shell.AutoHideDocumentTabs = true;
                controller.UpdateDocumentTabsLayout();
                Layout(root);
                Require(window.DocumentTabsAutoHideTransform.Y < -5d
                    && window.DocumentTabsRevealIndicator.Visibility == Visibility.Visible,
                    "Board and project tabs did not default to their idle auto-hidden state when general interface hiding was off.");
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d
                    && System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d,
                    "Independent board-tab hiding unexpectedly hid the tool sidebar or top menu bar.");
                Render(root, Path.Combine(outputDirectory, "workspace-document-tabs-default-hidden.png"));

                // ShowDocumentTabs must start an animation straight away, which
                // HasAnimatedProperties detects before any wait. After the wait, the transform
                // must be back at 0.
                controller.ShowDocumentTabs();
                Require(window.DocumentTabsAutoHideTransform.HasAnimatedProperties,
                    "Revealing the independently auto-hidden board tabs did not animate.");
                WaitForAnimations(window.Dispatcher);
                Layout(root);
                Require(System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                    "The independently auto-hidden board tabs did not finish their reveal animation.");
                controller.UpdateDocumentTabsLayout();
                // The document-tabs switch also refreshes the board-tab list. The revealed tabs
                // must stay interactive, opaque and in place, while the controller still has a
                // hide pending.
                if (documentTabsOnly)
                {
                    viewModel.NotifyBoardTabCollectionChanged();
                    Require(window.DocumentTabsHost.IsHitTestVisible
                        && window.DocumentTabsContent.Opacity > 0.99d
                        && System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                        "Refreshing the board list dismissed the revealed project hierarchy.");
                    Require(controller.IsHidePendingForDiagnostics,
                        "A revealed project hierarchy outside interaction did not retain its idle cooldown.");

                    Console.WriteLine("DOCUMENT TABS AUTO-HIDE SMOKE PASSED: " + outputDirectory);
                }
                else
                {
                // The full run continues with the outliner's content gate, which leaves a probe
                // stroke on the board. Then every chrome-specific auto-hide flag and general
                // hiding are turned on together.
                ValidateOutlinerContentGate(window, viewModel, controller, root, outputDirectory);
                viewModel.Shell.AutoHideToolRail = true;
                viewModel.Shell.AutoHideOutliner = true;
                viewModel.Shell.AutoHideStatusBar = true;
                viewModel.Shell.AutoHideTopBar = true;
                viewModel.Shell.AutoHideDocumentTabs = true;
                viewModel.IsAutoHideUiEnabled = true;
                Layout(root);
                // The centring probe changes window size and UI scale and restores both before
                // returning.
                ValidateToolRailCenteringAcrossLayoutChanges(window, root);
                Require(viewModel.IsSelectionToolActive, "The editor did not start in Select mode.");
                Require(window.SelectToolButton.IsChecked == true, "The top cursor tool is not visibly selected.");
                // Icon family checks run while Select is active, because the light-theme and
                // selection checks inside expect Select to hold the accent tint.
                ValidateToolbarIconFamily(window, outputDirectory);
                // Text flyout: it must open with the primary Text button checked and no separate
                // Text entry, and a Code Block entry, if shown, must not be checked yet.
                viewModel.TextToolEnabled = true;
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                var textModes = FindVisualDescendants<RadioButton>(window.TextSubToolHost);
                RadioButton textMode = textModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Text.Mode.Text");
                RadioButton codeBlockMode = textModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.CodeBlock");
                Require(window.TextToolButton.IsChecked == true
                    && window.TextSubToolHost.Visibility == Visibility.Visible,
                    "Activating the primary Text action did not open its attached flyout.");
                Require(textMode is null && (codeBlockMode is null || !codeBlockMode.IsChecked.GetValueOrDefault()),
                    "The Text flyout must contain alternatives only while the primary Text action is selected.");
                ValidateFlyoutCenteredBesideAnchor(window, window.TextToolButton, window.TextSubToolHost, "Text");
                Render(root, Path.Combine(outputDirectory, "workspace-text-flyout.png"));

                // Clicking Code Block must switch placement to code blocks and clear the primary
                // Text check. The flyout must stay open with Code Block checked.
                codeBlockMode.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                Require(viewModel.IsCodeBlockPlacementActive && !viewModel.TextToolEnabled,
                    "Choosing Code Block did not switch the Text group to code-block placement.");
                Require(window.TextToolButton.IsChecked == false
                    && window.TextSubToolHost.Visibility == Visibility.Visible
                    && codeBlockMode.IsChecked == true,
                    "The Text group did not stay visibly expanded with Code Block selected.");

                // Feedback note placement is set directly, with no click. It must expand the Notes
                // flyout with Feedback checked and the main Notes button unchecked.
                viewModel.ActivateSelectionTool();
                WaitForDispatcherIdle(window.Dispatcher);
                viewModel.IsFeedbackNotePlacementActive = true;
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                var noteModes = FindVisualDescendants<RadioButton>(window.NoteSubToolHost);
                RadioButton noteMode = noteModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Note.Mode.Note");
                RadioButton feedbackMode = noteModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Note.Mode.Feedback");
                Require(window.NoteToolButton.IsChecked == false
                    && window.NoteSubToolHost.Visibility == Visibility.Visible,
                    "Activating Feedback Note did not expand the Notes action-bar button.");
                Require(noteMode is null && feedbackMode?.IsChecked == true,
                    "The Notes flyout did not identify Feedback Note as the active option.");
                ValidateFlyoutCenteredBesideAnchor(window, window.NoteToolButton, window.NoteSubToolHost, "Notes");
                Render(root, Path.Combine(outputDirectory, "workspace-feedback-note-flyout.png"));

                // ValidateSnipToolGroup returns to Select itself, so the Arrow checks start from
                // the same base.
                viewModel.ActivateSelectionTool();
                WaitForDispatcherIdle(window.Dispatcher);
                ValidateSnipToolGroup(window, viewModel, root, outputDirectory);

                // Exercise the Arrow tool's style flyout and confirm its
                // three styles are present with exactly one active.
                window.ArrowToolButton.IsChecked = true;
                window.ArrowToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                // Descendants come back in visual-tree order, so the index loop below also checks
                // the order of the three styles, not just that they are present.
                var arrowModes = FindVisualDescendants<RadioButton>(window.ArrowStylePaletteHost);
                Require(window.ArrowStylePaletteHost.Visibility == Visibility.Visible,
                    "Activating Arrow did not open its attached style flyout.");
                Require(arrowModes.Count == 3 && arrowModes.FindAll(mode => mode.IsChecked == true).Count == 1,
                    "The Arrow style flyout did not expose three consistent choices with one active style.");
                string[] expectedArrowStyles = { "ToolRail.Arrow.Curved", "ToolRail.Arrow.Straight", "ToolRail.Arrow.Elbow" };
                for (int index = 0; index < expectedArrowStyles.Length; index++)
                {
                    string actualId = AutomationProperties.GetAutomationId(arrowModes[index]);
                    Require(string.Equals(actualId, expectedArrowStyles[index], StringComparison.Ordinal),
                        $"Arrow style flyout action {index + 1} is '{actualId}' instead of '{expectedArrowStyles[index]}'.");
                }

                // The Arrow flyout must be three actions tall (3 × 36 px plus border) and sit 8 px
                // beside the rail, centred on the Arrow button.
                ValidateSharedAttachedFlyoutChrome(window.ArrowStylePaletteHost, 3, "Arrow");
                ValidateFlyoutCenteredBesideAnchor(window, window.ArrowToolButton, window.ArrowStylePaletteHost, "Arrow style");
                Render(root, Path.Combine(outputDirectory, "workspace-arrow-style-flyout.png"));
                // Unchecking Arrow and clicking again closes its palette, and Select is restored
                // before the Unlink flyout check.
                window.ArrowToolButton.IsChecked = false;
                window.ArrowToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                viewModel.ActivateSelectionTool();
                WaitForDispatcherIdle(window.Dispatcher);

                ValidateUnlinkFlyout(window, viewModel, root, outputDirectory);

                // Layout is refreshed from all current flags, then all chrome is snapped hidden
                // without animation so the hidden geometry can be checked at once. The outliner
                // column collapses to zero and its transform moves at least 270 px right. The rail
                // reaches its hidden offset, the bottom and top bars shrink to 6 px and 5 px, and
                // the tabs rise past -5 px. Each must show its reveal indicator.
                controller.UpdateAllLayout();
                controller.HideAllImmediatelyForDiagnostics();
                Layout(root);
                GridLength closedColumn = window.SidebarColumn.Width;
                Require(closedColumn.Value == 0d, "The hidden outliner still reserves board width.");
                Require(window.SidebarTransform.X >= 270d, "The outliner did not move to its right-edge indicator.");
                Require(window.ToolRailAutoHideTransform.X <= ExpectedToolRailLeftHiddenOffset,
                    "The left tool sidebar did not move to its edge indicator.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "The bottom bar did not collapse to its indicator.");
                Require(System.Math.Abs(window.ShellCommandBar.Height - 5d) < 0.1d,
                    "The top bar did not collapse to its indicator.");
                Require(window.DocumentTabsAutoHideTransform.Y < -5d,
                    "The board tabs did not move to their top-edge indicator.");
                Require(window.SidebarRevealIndicator.Visibility == Visibility.Visible,
                    "The outliner reveal indicator is missing.");
                Require(window.ToolRailRevealIndicator.Visibility == Visibility.Visible,
                    "The tool-sidebar reveal indicator is missing.");
                Require(window.StatusBarRevealIndicator.Visibility == Visibility.Visible,
                    "The bottom-bar reveal indicator is missing.");
                Require(window.TopBarRevealIndicator.Visibility == Visibility.Visible,
                    "The top-bar reveal indicator is missing.");
                Require(window.DocumentTabsRevealIndicator.Visibility == Visibility.Visible,
                    "The board-tabs reveal indicator is missing.");
                Render(root, Path.Combine(outputDirectory, "workspace-chrome-hidden.png"));

                // Turning off auto-hide for only the top bar and tabs must bring those two back
                // while the side chrome stays hidden. Both flags are then turned on again and
                // everything is re-hidden before the tool checks.
                viewModel.Shell.AutoHideTopBar = false;
                viewModel.Shell.AutoHideDocumentTabs = false;
                controller.UpdateAllLayout();
                Layout(root);
                Require(System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d,
                    "Disabling top-bar auto-hide did not keep it open.");
                Require(System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                    "Disabling board-tab auto-hide did not keep tabs open.");
                Require(window.SidebarTransform.X >= 270d
                    && window.ToolRailAutoHideTransform.X <= ExpectedToolRailLeftHiddenOffset,
                    "Independent top controls unexpectedly revealed side controls.");
                viewModel.Shell.AutoHideTopBar = true;
                viewModel.Shell.AutoHideDocumentTabs = true;
                controller.UpdateAllLayout();
                controller.HideAllImmediatelyForDiagnostics();
                Layout(root);

                // Arming Pen must clear Select, and UpdateActiveToolVisibility must start reveal
                // animations on the rail and bottom bar. The immediate diagnostic show then
                // settles them, so their open geometry can be checked while the outliner stays
                // hidden.
                viewModel.PenToolEnabled = true;
                Require(viewModel.HasActiveBoardTool, "An armed Pen tool did not publish active-tool state.");
                Require(!viewModel.IsSelectionToolActive && window.SelectToolButton.IsChecked != true,
                    "Select stayed active while the Pen tool was armed.");
                controller.UpdateActiveToolVisibility();
                Require(window.ToolRailAutoHideTransform.HasAnimatedProperties,
                    "Activating a tool did not animate the tool sidebar into view.");
                Require(window.StatusBarAutoHideHost.HasAnimatedProperties,
                    "Activating a tool did not animate the bottom bar into view.");
                controller.ShowPinnedToolChromeImmediatelyForDiagnostics();
                Layout(root);
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d,
                    "The active tool did not keep its sidebar open.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d,
                    "The active tool did not keep the bottom bar visible.");
                Require(window.SidebarTransform.X >= 270d,
                    "The Outliner should remain independently auto-hidden while a tool is active.");
                // The Pen flyout must be centred beside the Pen button with the shared 8 px gap
                // while the tool is armed.
                ValidateFlyoutCenteredBesideAnchor(window, window.PenToolButton, window.PenSubToolHost, "Pen");
                Render(root, Path.Combine(outputDirectory, "workspace-tool-active.png"));

                // A click on the Select button must return the editor to plain selection. The
                // chrome is then snapped hidden and the reveal animations are started from there.
                window.SelectToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Require(viewModel.IsSelectionToolActive && !viewModel.HasActiveBoardTool,
                    "The cursor tool did not return the editor to normal selection mode.");
                controller.HideAllImmediatelyForDiagnostics();
                Layout(root);
                // Every reveal must be animating right after the call. After the 500 ms wait, each
                // value must be back at its open position. The messages include the actual value
                // to help diagnose a slow animation.
                controller.BeginRevealAnimationsForDiagnostics();
                Require(window.SidebarTransform.HasAnimatedProperties, "The outliner reveal is not animated.");
                Require(window.ToolRailAutoHideTransform.HasAnimatedProperties,
                    "The tool-sidebar reveal is not animated.");
                Require(window.StatusBarAutoHideHost.HasAnimatedProperties,
                    "The bottom-bar reveal is not animated.");
                Require(window.ShellCommandBar.HasAnimatedProperties,
                    "The top-bar reveal is not animated.");
                Require(window.DocumentTabsAutoHideTransform.HasAnimatedProperties,
                    "The board-tabs reveal is not animated.");
                WaitForAnimations(window.Dispatcher);
                Layout(root);
                Require(System.Math.Abs(window.SidebarTransform.X) < 0.1d,
                    $"The outliner reveal animation did not finish open (X={window.SidebarTransform.X}).");
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d,
                    $"The tool-sidebar reveal animation did not finish open (X={window.ToolRailAutoHideTransform.X}).");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d,
                    $"The bottom-bar reveal animation did not finish open (Height={window.StatusBarAutoHideHost.Height}).");
                Require(System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d,
                    $"The top-bar reveal animation did not finish open (Height={window.ShellCommandBar.Height}).");
                Require(System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                    $"The board-tabs reveal animation did not finish open (Y={window.DocumentTabsAutoHideTransform.Y}).");
                // Hide animations begin from the revealed state. The bounds are read at once, with
                // no wait, and every value must still be near open, such as the outliner within 40
                // px of 0 and the bottom bar above 22 px. A hide that jumps straight to its hidden
                // value fails here.
                controller.BeginHideAnimationsForDiagnostics();
                Require(window.SidebarTransform.HasAnimatedProperties, "The outliner hide is not animated.");
                Require(window.ToolRailAutoHideTransform.HasAnimatedProperties, "The tool-sidebar hide is not animated.");
                Require(window.StatusBarAutoHideHost.HasAnimatedProperties, "The bottom-bar hide is not animated.");
                Require(window.ShellCommandBar.HasAnimatedProperties, "The top-bar hide is not animated.");
                Require(window.DocumentTabsAutoHideTransform.HasAnimatedProperties, "The board-tabs hide is not animated.");
                Require(Math.Abs(window.SidebarTransform.X) < 40d
                        && Math.Abs(window.ToolRailAutoHideTransform.X) < 10d
                        && window.StatusBarAutoHideHost.Height > 22d
                        && window.ShellCommandBar.Height > 30d
                        && window.DocumentTabsAutoHideTransform.Y > -8d,
                    "Auto-hide chrome jumped to its hidden base value instead of animating from the revealed state.");
                // After the wait, every piece must be at its hidden edge again, using the same
                // limits as the immediate hide above.
                WaitForAnimations(window.Dispatcher);
                Layout(root);
                Require(window.SidebarTransform.X >= 270d, "The outliner hide animation did not finish at its edge.");
                Require(window.ToolRailAutoHideTransform.X <= ExpectedToolRailLeftHiddenOffset,
                    "The tool-sidebar hide animation did not finish at its edge.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - 6d) < 0.1d,
                    "The bottom-bar hide animation did not finish collapsed.");
                Require(System.Math.Abs(window.ShellCommandBar.Height - 5d) < 0.1d,
                    "The top-bar hide animation did not finish collapsed.");
                Require(window.DocumentTabsAutoHideTransform.Y < -5d,
                    "The board-tabs hide animation did not finish at its edge.");

                // After the immediate full reveal, the outliner must be visible and at least 279
                // px wide. The bottom bar's hotkey lane must match the board viewport in width and
                // centre within 1 px, while its background spans the full shell width.
                controller.ShowAllImmediatelyForDiagnostics();
                Layout(root);
                Require(viewModel.IsSidebarOpen && window.SidebarOpen.Visibility == Visibility.Visible,
                    "The logically open outliner is not visible after reveal.");
                Require(window.SidebarOpen.ActualWidth >= 279d,
                    "The revealed outliner lost its expected width.");
                Require(window.StatusBarAutoHideHost.Visibility == Visibility.Visible,
                    "The logically open bottom bar is not visible after reveal.");
                Require(System.Math.Abs(window.SidebarTransform.X) < 0.1d, "The outliner did not fully reveal.");
                Require(System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d,
                    "The tool sidebar did not fully reveal.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d,
                    "The bottom bar did not fully reveal.");
                Require(System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d,
                    "The top bar did not fully reveal.");
                Require(System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                    "The board tabs did not fully reveal.");
                // Both rectangles are transformed into root coordinates so their Left values and
                // centres can be compared directly.
                Rect viewport = window.BoardViewportBorder
                    .TransformToAncestor(root)
                    .TransformBounds(new Rect(window.BoardViewportBorder.RenderSize));
                Rect statusBar = window.MainStatusBar
                    .TransformToAncestor(root)
                    .TransformBounds(new Rect(window.MainStatusBar.RenderSize));
                Require(System.Math.Abs(statusBar.Width - viewport.Width) <= 1d,
                    $"The hotkey lane is {statusBar.Width:0.#} px wide instead of matching the {viewport.Width:0.#} px viewport.");
                Require(System.Math.Abs((statusBar.Left + (statusBar.Width * 0.5d)) - (viewport.Left + (viewport.Width * 0.5d))) <= 1d,
                    "The hotkey lane is not centered on the viewport and bottom action bar.");
                Require(System.Math.Abs(window.StatusBarAutoHideHost.ActualWidth - root.ActualWidth) <= 1d,
                    "The bottom bar background no longer spans the full shell width.");
                // Rail geometry: a 14 px inset, a vertical shape, and equal non-zero radii on all
                // four corners. It also needs a downward drop shadow (Direction 270) with blur 8
                // to 12, depth at least 5 and opacity above 0.30.
                Require(System.Math.Abs(Canvas.GetLeft(window.ToolRailHost) - ExpectedToolRailEdgeGap) < 0.1d,
                    "The vertical tool rail is not inset by the shared floating-bar gap.");
                Require(window.ToolRailHost.ActualHeight > window.ToolRailHost.ActualWidth,
                    "The floating tool rail is no longer vertical.");
                CornerRadius railRadius = window.ToolRailHost.CornerRadius;
                Require(railRadius.TopLeft > 0 && railRadius.TopLeft == railRadius.TopRight
                        && railRadius.TopLeft == railRadius.BottomRight && railRadius.TopLeft == railRadius.BottomLeft,
                    "The floating tool rail does not keep a complete capsule outline.");
                DropShadowEffect railShadow = window.ToolRailHost.Effect as DropShadowEffect;
                Require(railShadow is not null && railShadow.Direction == 270 && railShadow.BlurRadius >= 8
                        && railShadow.BlurRadius <= 12 && railShadow.ShadowDepth >= 5 && railShadow.Opacity > 0.30,
                    "The floating tool rail does not use the bottom bar's offset cast shadow.");

                // Cooldown rule: the pointer over chrome (true) cancels a pending hide, and
                // leaving (false) starts one of at least two seconds. Nothing may move until that
                // time elapses, and returning to the chrome cancels the hide again.
                controller.UpdateHideCooldownForDiagnostics(true);
                Require(!controller.IsHidePendingForDiagnostics,
                    "Hovering auto-hide chrome must cancel its pending hide cooldown.");
                controller.UpdateHideCooldownForDiagnostics(false);
                Require(controller.IsHidePendingForDiagnostics,
                    "Leaving auto-hide chrome did not start a hide cooldown.");
                Require(controller.HideDelayForDiagnostics >= TimeSpan.FromSeconds(2),
                    "The auto-hide cooldown is too short to prevent cursor flicker.");
                Require(System.Math.Abs(window.SidebarTransform.X) < 0.1d
                        && System.Math.Abs(window.ToolRailAutoHideTransform.X) < 0.1d
                        && System.Math.Abs(window.StatusBarAutoHideHost.Height - ExpectedStatusBarHeight) < 0.1d
                        && System.Math.Abs(window.ShellCommandBar.Height - ExpectedTopBarHeight) < 0.1d
                        && System.Math.Abs(window.DocumentTabsAutoHideTransform.Y) < 0.1d,
                    "Starting the hide cooldown changed chrome before the delay elapsed.");
                controller.UpdateHideCooldownForDiagnostics(true);
                Require(!controller.IsHidePendingForDiagnostics,
                    "Returning to auto-hide chrome did not cancel its pending hide.");

                // Standard themes must not switch on fantasy artwork on the rail, and the Pen
                // icon's resolved tint must differ between Light and Dark. Only the light pass
                // checks exact ink colours. Each pass saves a full capture and a rail capture at
                // its own origin.
                ThemeManager.ApplyThemeById("light-arc");
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                ValidateStandardThemeToolRailArtworkDisabled(window, "Light");
                Color lightTint = GetToolbarTintColor(window.PenToolButton);
                ValidateLightThemeToolRailInk(window);
                Render(root, Path.Combine(outputDirectory, "workspace-chrome-revealed-light.png"));
                RenderAtLocalOrigin(window.ToolRailHost, Path.Combine(outputDirectory, "workspace-tool-rail-light-1x.png"));

                ThemeManager.ApplyThemeById("dark-arc");
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                ValidateStandardThemeToolRailArtworkDisabled(window, "Dark");
                Color darkTint = GetToolbarTintColor(window.PenToolButton);
                Require(lightTint != darkTint, "The toolbar icons did not change tint between the Light and Dark themes.");
                Render(root, Path.Combine(outputDirectory, "workspace-chrome-revealed-dark.png"));
                RenderAtLocalOrigin(window.ToolRailHost, Path.Combine(outputDirectory, "workspace-tool-rail-dark-1x.png"));
                // The original theme is restored before the final alignment pass, so the last
                // capture and the state file use the starting theme.
                RestoreTheme(originalTheme, originalThemeId);
                WaitForDispatcherIdle(window.Dispatcher);

                // Match the board margins with the optional upper and side
                // chrome visible, after every resize and armed-tool reflow has
                // completed. Transient tool states may change their height.
                viewModel.IsAutoHideUiEnabled = false;
                viewModel.PenToolEnabled = true;
                controller.UpdateAllLayout();
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                // With Pen armed and general hiding off, the docked lane and the action bar are
                // measured against the same viewport rectangle.
                Rect alignmentViewport = window.BoardViewportBorder
                    .TransformToAncestor(root)
                    .TransformBounds(new Rect(window.BoardViewportBorder.RenderSize));
                Rect alignmentStatusBar = window.MainStatusBar
                    .TransformToAncestor(root)
                    .TransformBounds(new Rect(window.MainStatusBar.RenderSize));
                Rect alignmentToolOptions = window.ToolOptionsBarHost
                    .TransformToAncestor(root)
                    .TransformBounds(new Rect(window.ToolOptionsBarHost.RenderSize));
                Require(System.Math.Abs(alignmentStatusBar.Width - alignmentViewport.Width) <= 1d,
                    $"The docked hotkey lane is {alignmentStatusBar.Width:0.#} px wide instead of matching the {alignmentViewport.Width:0.#} px viewport.");
                Require(System.Math.Abs((alignmentStatusBar.Left + (alignmentStatusBar.Width * 0.5d))
                        - (alignmentViewport.Left + (alignmentViewport.Width * 0.5d))) <= 1d,
                    "The docked hotkey lane is not centered on the viewport and bottom action bar.");
                // The bottom action bar must be visible and share the viewport's centre line with
                // the hotkey lane, within 1 px.
                Require(window.ToolOptionsBarHost.IsVisible && alignmentToolOptions.Width > 0d
                        && System.Math.Abs((alignmentToolOptions.Left + (alignmentToolOptions.Width * 0.5d))
                        - (alignmentViewport.Left + (alignmentViewport.Width * 0.5d))) <= 1d,
                    "The bottom action bar is not visible and centered on the same viewport lane as the hotkeys.");
                Render(root, Path.Combine(outputDirectory, "workspace-chrome-revealed.png"));

                // The state file records one line each for the outliner, rail, bottom bar, action
                // bar and top bar. These are the raw numbers behind the final capture.
                File.WriteAllLines(Path.Combine(outputDirectory, "workspace-chrome-state.txt"), new[]
                {
                    $"SidebarOpen={viewModel.IsSidebarOpen}; HasItems={viewModel.HasOutlinerItems}; Visibility={window.SidebarOpen.Visibility}; "
                    + $"Actual={window.SidebarOpen.ActualWidth}x{window.SidebarOpen.ActualHeight}; "
                    + $"Column={Grid.GetColumn(window.SidebarOpen)}; Span={Grid.GetColumnSpan(window.SidebarOpen)}; X={window.SidebarTransform.X}",
                    $"ToolRail={window.ToolRailHost.Visibility}; Actual={window.ToolRailHost.ActualWidth}x{window.ToolRailHost.ActualHeight}; "
                    + $"Left={Canvas.GetLeft(window.ToolRailHost)}; Top={Canvas.GetTop(window.ToolRailHost)}; X={window.ToolRailAutoHideTransform.X}; Y={window.ToolRailAutoHideTransform.Y}; Radius={window.ToolRailHost.CornerRadius}; Shadow={window.ToolRailHost.Effect}",
                    $"StatusOpen={viewModel.IsStatusBarVisible}; Visibility={window.StatusBarAutoHideHost.Visibility}; "
                    + $"Actual={window.StatusBarAutoHideHost.ActualWidth}x{window.StatusBarAutoHideHost.ActualHeight}; ViewportLane={window.MainStatusBar.ActualWidth}; Height={window.StatusBarAutoHideHost.Height}",
                    $"ActionBar={window.ToolOptionsBarHost.Visibility}; Actual={window.ToolOptionsBarHost.ActualWidth}x{window.ToolOptionsBarHost.ActualHeight}",
                    $"TopBar={window.ShellCommandBar.Visibility}; Height={window.ShellCommandBar.Height}; TabsY={window.DocumentTabsAutoHideTransform.Y}"
                });
                Console.WriteLine("AUTO-HIDE CHROME SMOKE PASSED: " + outputDirectory);
                }
                }
                }
            }
            catch (Exception exception)
            {
                // Any failed Require or unexpected exception ends the scenario here. The full
                // exception text goes to standard error, and the method still returns true with
                // exit code 1.
                Console.Error.WriteLine("AUTO-HIDE CHROME SMOKE FAILED: " + exception);
                exitCode = 1;
            }
            finally
            {
                // Restored only when the view model was obtained. The eight flags go back to the
                // values read at startup, or to the defaults above if that reading never happened.
                if (viewModel is not null)
                {
                    viewModel.IsAutoHideUiEnabled = originalAutoHide;
                    viewModel.IsSidebarOpen = originalSidebar;
                    viewModel.IsStatusBarVisible = originalStatusBar;
                    viewModel.Shell.AutoHideToolRail = originalSpecificToolRail;
                    viewModel.Shell.AutoHideOutliner = originalSpecificOutliner;
                    viewModel.Shell.AutoHideStatusBar = originalSpecificStatusBar;
                    viewModel.Shell.AutoHideTopBar = originalSpecificTopBar;
                    viewModel.Shell.AutoHideDocumentTabs = originalSpecificDocumentTabs;
                }

                // Theme restoration errors are swallowed, so the window is still closed and the
                // shutdown mode still restored.
                try
                {
                    RestoreTheme(originalTheme, originalThemeId);
                }
                catch
                {
                }

                window?.Close();
                // The shutdown mode is put back only after the window has closed, so closing
                // cannot end the application.
                if (application is not null && originalShutdownMode.HasValue)
                {
                    application.ShutdownMode = originalShutdownMode.Value;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks that the top bar's edition label has a fixed automation id, is bound to
        /// CurrentEditionName and sits next to a wordmark text block. It then drives six
        /// entitlement states through the session coordinator. In each state the view model must
        /// raise a CurrentEditionName change and report the expected label, and the bar must show
        /// that label laid out, with one capture per state. The original entitlements are put back
        /// even when a check fails.
        /// </summary>
        private static void ValidateEditionTopBar(MainWindow window,
            MainViewModel viewModel,
            WorkspaceChromeAutoHideController controller,
            FrameworkElement root,
            string outputDirectory)
        {
            Require(string.Equals(AutomationProperties.GetAutomationId(window.TopBarEditionText),
                    "TopBar.Edition", StringComparison.Ordinal),
                "The top-bar edition label is missing its stable TopBar.Edition automation id.");
            // The binding path is compared by name, so the label must be bound directly to that
            // property, not through a converter path or another property.
            Require(string.Equals(BindingOperations.GetBinding(window.TopBarEditionText, TextBlock.TextProperty)?.Path?.Path,
                    nameof(MainViewModel.CurrentEditionName), StringComparison.Ordinal),
                "The top-bar edition label is not bound to MainViewModel.CurrentEditionName.");
            Require(FindVisualDescendants<TextBlock>(window.ShellCommandBar).Find(text =>
                    string.Equals(text.Text, "InRef", StringComparison.Ordinal)) is not null,
                "The InRef wordmark is missing beside the edition label.");

            EntitlementSet originalEntitlements = AuthSessionCoordinator.CurrentEntitlements;
            // Counts only CurrentEditionName notifications. The count is compared before and after
            // each probe, so every change must raise at least one.
            int editionNotifications = 0;
            void CountEditionChanges(object sender, PropertyChangedEventArgs args)
            {
                if (string.Equals(args.PropertyName, nameof(MainViewModel.CurrentEditionName), StringComparison.Ordinal))
                {
                    editionNotifications++;
                }
            }

            // A null entitlement set stands for a signed-out session, which must read Free. The
            // Pro+ case is the Pro tier with the extra flag.
            var probes = new[]
            {
                new EditionTopBarProbe("signed-out", null, "Free"),
                new EditionTopBarProbe("basic", CreateEditionEntitlements(AccountTier.Basic, false), "Basic"),
                new EditionTopBarProbe("pro", CreateEditionEntitlements(AccountTier.Pro, false), "Pro"),
                new EditionTopBarProbe("pro-plus", CreateEditionEntitlements(AccountTier.Pro, true), "Pro+"),
                new EditionTopBarProbe("studio", CreateEditionEntitlements(AccountTier.Studio, false), "Studio"),
                new EditionTopBarProbe("dev", CreateEditionEntitlements(AccountTier.Dev, false), "Dev")
            };

            viewModel.PropertyChanged += CountEditionChanges;
            try
            {
                // The top bar is pinned open so the label has a real layout size to measure and
                // render.
                viewModel.IsAutoHideUiEnabled = false;
                viewModel.Shell.AutoHideTopBar = false;
                controller.UpdateTopBarLayout();
                Layout(root);
                foreach (EditionTopBarProbe probe in probes)
                {
                    int notificationsBeforeProbe = editionNotifications;
                    SetCurrentEntitlementsAndNotify(probe.Entitlements);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);

                    Require(editionNotifications > notificationsBeforeProbe,
                        $"Changing to the {probe.ExpectedLabel} edition did not notify CurrentEditionName.");
                    Require(string.Equals(viewModel.CurrentEditionName, probe.ExpectedLabel, StringComparison.Ordinal),
                        $"The view model reported '{viewModel.CurrentEditionName}' instead of '{probe.ExpectedLabel}'.");
                    Require(string.Equals(window.TopBarEditionText.Text, probe.ExpectedLabel, StringComparison.Ordinal),
                        $"The top bar displayed '{window.TopBarEditionText.Text}' instead of '{probe.ExpectedLabel}'.");
                    Require(window.TopBarEditionText.IsVisible
                        && window.TopBarEditionText.ActualWidth > 0d
                        && window.TopBarEditionText.ActualHeight > 0d,
                        $"The {probe.ExpectedLabel} edition label was not visibly laid out beside InRef.");
                    // Only the command bar is captured, one file per probe named by its slug.
                    Render(window.ShellCommandBar,
                        Path.Combine(outputDirectory, "top-bar-edition-" + probe.Slug + ".png"));
                }

                // Summary lines pair each slug with the wordmark text and the expected label.
                File.WriteAllLines(Path.Combine(outputDirectory, "top-bar-edition-state.txt"),
                    Array.ConvertAll(probes, probe => probe.Slug + "=InRef " + probe.ExpectedLabel));
            }
            finally
            {
                // The handler is detached before the original entitlements are restored, so the
                // restore is not counted. The dispatcher is then drained so bindings show the
                // original edition again.
                viewModel.PropertyChanged -= CountEditionChanges;
                SetCurrentEntitlementsAndNotify(originalEntitlements);
                WaitForDispatcherIdle(window.Dispatcher);
            }
        }

        /// <summary>
        /// Builds a one-seat entitlement set for the given tier. For example, Pro with hasProPlus
        /// gives ProductId diagnostic-pro and the catalog's Pro tier name with a plus appended.
        /// </summary>
        private static EntitlementSet CreateEditionEntitlements(AccountTier tier, bool hasProPlus)
        {
            return new EntitlementSet
            {
                ProductId = "diagnostic-" + tier.ToString().ToLowerInvariant(),
                EditionName = LicensingProductCatalog.GetTierName(tier) + (hasProPlus ? "+" : string.Empty),
                Tier = tier,
                HasProPlus = hasProPlus,
                SeatLimit = 1
            };
        }

        /// <summary>
        /// Writes CurrentEntitlements through its setter found by reflection, including a
        /// non-public setter. It then invokes the private static session-changed notifier so
        /// listeners refresh as after a real session change. Either lookup throws if its member has
        /// been renamed.
        /// </summary>
        private static void SetCurrentEntitlementsAndNotify(EntitlementSet entitlements)
        {
            MethodInfo setter = typeof(AuthSessionCoordinator)
                .GetProperty(nameof(AuthSessionCoordinator.CurrentEntitlements), BindingFlags.Static | BindingFlags.Public)
                ?.GetSetMethod(true)
                ?? throw new InvalidOperationException("The authentication coordinator entitlement setter was not found.");
            setter.Invoke(null, new object[] { entitlements });

            MethodInfo refreshNotifier = typeof(AuthSessionCoordinator).GetMethod(
                    "RaiseSessionStateChanged",
                    BindingFlags.Static | BindingFlags.NonPublic)
                ?? throw new InvalidOperationException("The authentication coordinator refresh notifier was not found.");
            refreshNotifier.Invoke(null, null);
        }

        /// <summary>
        /// Walks each action-rail group in turn: Text, Note, Snip, Pen and Arrow. For each, it
        /// checks the flyout's shared chrome and that choosing the alternative moves the check off
        /// the primary button, while the primary button brings the main tool back. It then tests
        /// closing the Arrow palette by tool switch, by Escape and by an outside click, and
        /// finishes with the Unlink flyout.
        /// </summary>
        private static void ValidateActionRail(MainWindow window, MainViewModel viewModel, FrameworkElement root, string outputDirectory)
        {
            // Drains the dispatcher and then forces layout. Every state change below is followed
            // by this before visuals are read.
            void Refresh()
            {
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
            }

            viewModel.ActivateSelectionTool();
            viewModel.IsPrimaryTextControlActive = true;
            Refresh();
            ValidateSharedAttachedFlyoutChrome(window.TextSubToolHost, 1, "Text");
            var textModes = FindVisualDescendants<RadioButton>(window.TextSubToolHost);
            // Text must offer exactly one alternative, Code Block, and while Text is selected that
            // entry must stay unchecked.
            Require(textModes.Count == 1 && AutomationProperties.GetAutomationId(textModes[0]) == "ToolRail.CodeBlock",
                "Text must expose only Code Block as an alternative.");
            Require(window.TextToolButton.IsChecked == true && textModes[0].IsChecked != true,
                "Text selection is duplicated in its flyout.");
            // A raised Click on the Code Block entry must arm code-block placement and leave the
            // primary Text button unchecked.
            textModes[0].RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Refresh();
            Require(viewModel.IsCodeBlockPlacementActive && window.TextToolButton.IsChecked == false
                && textModes[0].IsChecked == true,
                "Code Block must select its own action without selecting the primary Text action.");
            // Checking the primary Text button directly must drop code-block placement and bring
            // back the Text tool.
            window.TextToolButton.IsChecked = true;
            Refresh();
            Require(viewModel.TextToolEnabled && !viewModel.IsCodeBlockPlacementActive,
                "The primary Text action did not return from Code Block to Text.");
            Render(root, Path.Combine(outputDirectory, "action-rail-text.png"));

            viewModel.IsPrimaryNoteControlActive = true;
            Refresh();
            ValidateSharedAttachedFlyoutChrome(window.NoteSubToolHost, 1, "Note");
            var noteModes = FindVisualDescendants<RadioButton>(window.NoteSubToolHost);
            Require(noteModes.Count == 1 && AutomationProperties.GetAutomationId(noteModes[0]) == "ToolRail.Note.Mode.Feedback",
                "Note must expose only Feedback Note as an alternative.");
            // The Feedback entry is checked by setting IsChecked instead of by a click, unlike
            // Code Block above.
            noteModes[0].IsChecked = true;
            Refresh();
            Require(viewModel.IsFeedbackNotePlacementActive && window.NoteToolButton.IsChecked == false
                && noteModes[0].IsChecked == true,
                "Feedback Note must select its own action without selecting the primary Note action.");
            window.NoteToolButton.IsChecked = true;
            Refresh();
            Require(viewModel.IsNotePlacementActive && !viewModel.IsFeedbackNotePlacementActive,
                "The primary Note action did not return from Feedback Note.");
            Render(root, Path.Combine(outputDirectory, "action-rail-note.png"));

            // ValidateSnipToolGroup ends on Select. Eyedropper is then armed directly, and
            // checking the scissors button must switch back to Snip.
            ValidateSnipToolGroup(window, viewModel, root, outputDirectory);
            viewModel.EyedropperToolEnabled = true;
            Refresh();
            ValidateSharedAttachedFlyoutChrome(window.SnipSubToolHost, 1, "Snip");
            window.SnipToolButton.IsChecked = true;
            Refresh();
            Require(viewModel.SnipToolEnabled && !viewModel.EyedropperToolEnabled,
                "The primary Snip action did not return from Eyedropper.");

            // Each of the seven Pen alternatives needs a non-blank accessible name and must be
            // focusable.
            viewModel.IsPrimaryPenControlActive = true;
            Refresh();
            ValidateSharedAttachedFlyoutChrome(window.PenSubToolHost, ExpectedPenFlyoutIconCount, "Pen");
            var penModes = FindVisualDescendants<RadioButton>(window.PenSubToolHost);
            Require(penModes.Count == ExpectedPenFlyoutIconCount
                    && penModes.TrueForAll(choice => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(choice))
                        && choice.Focusable),
                "Every Pen alternative must expose an accessible name and allow keyboard focus.");

            // Opens the Arrow palette the way a click would and requires it to be visible. It is
            // used before each dismissal test.
            void OpenArrow()
            {
                window.ArrowToolButton.IsChecked = true;
                window.ArrowToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                Refresh();
                Require(window.ArrowStylePaletteHost.Visibility == Visibility.Visible, "Arrow styles did not open.");
            }

            // Arming the highlighter must check its own button and leave the primary Pen button
            // unchecked.
            viewModel.IsPenHighlighterSubToolActive = true;
            Refresh();
            Require(window.PenToolButton.IsChecked == false && window.PenHighlighterSubToolButton.IsChecked == true,
                "Highlighter must select its own action without selecting the primary Pen action.");
            Render(root, Path.Combine(outputDirectory, "action-rail-pen.png"));

            OpenArrow();
            ValidateSharedAttachedFlyoutChrome(window.ArrowStylePaletteHost, ExpectedArrowStyleFlyoutIconCount, "Arrow");
            var arrowModes = FindVisualDescendants<RadioButton>(window.ArrowStylePaletteHost);
            Require(arrowModes.Count == ExpectedArrowStyleFlyoutIconCount
                    && arrowModes.TrueForAll(choice => !string.IsNullOrWhiteSpace(AutomationProperties.GetName(choice))
                        && choice.Focusable),
                "Every Arrow style must expose an accessible name and allow keyboard focus.");
            Render(root, Path.Combine(outputDirectory, "action-rail-arrow.png"));
            // Arming Pen through the view model must close an open Arrow palette.
            viewModel.IsPrimaryPenControlActive = true;
            Refresh();
            Require(window.ArrowStylePaletteHost.Visibility == Visibility.Collapsed,
                "Switching from Arrow to Pen left the Arrow palette open.");

            OpenArrow();
            // A real presentation source is needed to build keyboard event args. Escape is raised
            // as PreviewKeyDown on the Arrow button and must be marked handled, close the palette
            // and keep Arrow as the active tool.
            PresentationSource source = PresentationSource.FromVisual(window)
                                         ?? throw new InvalidOperationException("The rail smoke window has no keyboard source.");
            var escape = new KeyEventArgs(Keyboard.PrimaryDevice, source, Environment.TickCount, Key.Escape)
            {
                RoutedEvent = Keyboard.PreviewKeyDownEvent
            };
            window.ArrowToolButton.RaiseEvent(escape);
            Refresh();
            Require(escape.Handled && window.ArrowStylePaletteHost.Visibility == Visibility.Collapsed
                    && viewModel.ArrowToolEnabled,
                    "Escape must close the Arrow palette while retaining the active Arrow tool.");

            OpenArrow();
            // A left PreviewMouseDown raised on the board stands for a click outside the palette
            // and must close it.
            window.Board.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
            {
                RoutedEvent = Mouse.PreviewMouseDownEvent
            });
            Refresh();
            Require(window.ArrowStylePaletteHost.Visibility == Visibility.Collapsed,
                "Clicking outside the Arrow palette did not dismiss it.");
            ValidateUnlinkFlyout(window, viewModel, root, outputDirectory);
        }

        /// <summary>
        /// Every attached flyout uses one shared chrome: a visible anchor tail, a drop shadow with
        /// positive blur and opacity, and a surface exactly one column of 36 px actions in size.
        /// For example, seven Pen actions inside a 1 px border need a 38 by 254 px surface, within
        /// 1 px.
        /// </summary>
        private static void ValidateSharedAttachedFlyoutChrome(EditorPopupChrome flyout, int actionCount, string name)
        {
            // A missing surface throws directly instead of through Require; both end in the same
            // top-level catch.
            Border surface = flyout.Surface ?? throw new InvalidOperationException($"The {name} flyout has no shared surface.");
            Require(flyout.ShowAnchorTail && flyout.AnchorTail?.Visibility == Visibility.Visible,
                $"The {name} flyout has no visible anchor tail.");
            Require(flyout.ShadowHost?.Effect is DropShadowEffect { BlurRadius: > 0, Opacity: > 0 },
                $"The {name} flyout has no shared drop shadow.");
            Require(Math.Abs(surface.ActualWidth - (ExpectedToolRailActionSize + surface.BorderThickness.Left + surface.BorderThickness.Right)) < 1d
                    && Math.Abs(surface.ActualHeight - ((actionCount * ExpectedToolRailActionSize) + surface.BorderThickness.Top + surface.BorderThickness.Bottom)) < 1d,
                $"The {name} flyout body does not contain {actionCount} complete 36 px actions without clipping.");
        }

        /// <summary>
        /// Runs on its own for the note-flyout switch and matches the Notes part of the full run.
        /// Feedback Note must be the only entry and must be checked, and the main Notes button must
        /// be unchecked. The flyout must use shared chrome centred beside Notes.
        /// </summary>
        private static void ValidateNoteFlyout(MainWindow window, MainViewModel viewModel, FrameworkElement root, string outputDirectory)
        {
            viewModel.ActivateSelectionTool();
            viewModel.IsFeedbackNotePlacementActive = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            var noteModes = FindVisualDescendants<RadioButton>(window.NoteSubToolHost);
            RadioButton noteMode = noteModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Note.Mode.Note");
            RadioButton feedbackMode = noteModes.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Note.Mode.Feedback");
            Require(noteModes.Count == 1, $"Expected only Feedback Note in the Notes flyout, found {noteModes.Count} actions.");
            Require(window.NoteToolButton.IsChecked == false && window.NoteSubToolHost.Visibility == Visibility.Visible,
                "Activating Feedback Note did not expand the Notes action-bar button.");
            Require(noteMode is null && feedbackMode?.IsChecked == true,
                "The Notes flyout did not identify Feedback Note as the active option.");
            ValidateSharedAttachedFlyoutChrome(window.NoteSubToolHost, 1, "Notes");
            ValidateFlyoutCenteredBesideAnchor(window, window.NoteToolButton, window.NoteSubToolHost, "Notes");
            Render(root, Path.Combine(outputDirectory, "workspace-feedback-note-flyout.png"));
        }

        /// <summary>
        /// Lays out the window at a smaller size with 0.8x UI scale and a larger one with 1.35x. In
        /// each, the rail's Canvas.Top must equal half the spare overlay height, but never less
        /// than the 14 px edge gap. For example, a 700 px overlay and a 640 px rail expect Top 30,
        /// while a 690 px rail gives 5, which is raised to 14.
        /// </summary>
        private static void ValidateToolRailCenteringAcrossLayoutChanges(MainWindow window, FrameworkElement root)
        {
            double originalWidth = window.Width;
            double originalHeight = window.Height;
            double originalScale = UiScaleService.Instance.UiScale;
            try
            {
                foreach (var scenario in new[]
                         {
                             new { Width = 1320d, Height = 780d, Scale = 0.8d },
                             new { Width = 1680d, Height = 1040d, Scale = 1.35d }
                         })
                {
                    window.Width = scenario.Width;
                    window.Height = scenario.Height;
                    // persist: false keeps the probe scales out of saved settings, and the finally
                    // block puts back the original scale the same way.
                    UiScaleService.Instance.SetUiScale(scenario.Scale, persist: false);
                    WaitForDispatcherIdle(window.Dispatcher);
                    Layout(root);

                    double expectedViewportTop = System.Math.Max(
                        ExpectedToolRailEdgeGap,
                        (window.ViewportOverlayHost.ActualHeight - window.ToolRailHost.ActualHeight) * 0.5d);
                    double actualViewportTop = Canvas.GetTop(window.ToolRailHost);
                    Require(System.Math.Abs(actualViewportTop - expectedViewportTop) <= 1d,
                        $"The default left tool rail is not vertically centered after a {scenario.Width:0} x {scenario.Height:0} window / {scenario.Scale:0.##}x UI-scale relayout (Top={actualViewportTop:0.##}, expected {expectedViewportTop:0.##}).");
                }

                Console.WriteLine("TOOL RAIL CENTERING PASSED: resize and UI-scale probes stayed centered.");
            }
            finally
            {
                UiScaleService.Instance.SetUiScale(originalScale, persist: false);
                window.Width = originalWidth;
                window.Height = originalHeight;
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
            }
        }

        /// <summary>
        /// Clicks the Link button inside the rail's Parent container, which must enter parenting
        /// mode and open the Unlink flyout. The flyout must hold exactly one TintedIcon and no Path
        /// shapes. Its colours, border, corner radius and padding must equal the Text flyout's.
        /// Clicking Unlink must then leave parenting mode and close the flyout.
        /// </summary>
        private static void ValidateUnlinkFlyout(MainWindow window, MainViewModel viewModel, FrameworkElement root, string outputDirectory)
        {
            // Exercise the primary Link group's attached Unlink sub-action. Its
            // mask must be themeable while its layout and flyout chrome remain
            // shared with every other adaptive tool-rail flyout.
            Button parentingButton = FindVisualDescendants<Button>(window.ParentToolButton)
                .Find(button => AutomationProperties.GetAutomationId(button) == "ToolRail.Parent")
                ?? throw new InvalidOperationException("The Link action is missing from the tool sidebar.");
            parentingButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            Require(viewModel.ParentingMode.IsActive
                    && window.ParentSubToolHost.Visibility == Visibility.Visible,
                "Activating Link did not open its attached Unlink flyout.");
            ValidateFlyoutCenteredBesideAnchor(window, window.ParentToolButton, window.ParentSubToolHost, "Unlink");
            // Path here is the WPF shape, not the file-path alias used for output names.
            var unpairIcons = FindVisualDescendants<System.Windows.Shapes.Path>(window.ParentSubToolHost);
            var unpairTintedIcons = FindVisualDescendants<TintedIcon>(window.ParentSubToolHost);
            Require(unpairIcons.Count == 0 && unpairTintedIcons.Count == 1,
                $"Expected one tintable Unlink icon and no legacy paths; found {unpairTintedIcons.Count} masks and {unpairIcons.Count} paths.");
            ValidateTintedRasterMask(unpairTintedIcons[0]);
            ValidateToolRailGlyphSize(unpairTintedIcons[0]);
            ValidateActionTintedIcon(window.ParentSubToolHost, "ToolRail.Unparent");
            ValidateSharedAttachedFlyoutChrome(window.ParentSubToolHost, 1, "Unlink");
            // Equals on the brushes compares them as objects, so both flyouts must resolve to
            // equal brush values for the match to pass.
            Require(Equals(window.ParentSubToolHost.Background, window.TextSubToolHost.Background)
                    && Equals(window.ParentSubToolHost.BorderBrush, window.TextSubToolHost.BorderBrush)
                    && window.ParentSubToolHost.BorderThickness.Equals(window.TextSubToolHost.BorderThickness)
                    && Equals(window.ParentSubToolHost.Surface?.CornerRadius, window.TextSubToolHost.Surface?.CornerRadius)
                    && window.ParentSubToolHost.Padding.Equals(window.TextSubToolHost.Padding),
                "The Unlink flyout chrome does not match the shared side-action flyout surface.");
            Render(root, Path.Combine(outputDirectory, "workspace-unlink-flyout.png"));

            // Satisfy the human-visible path as well: invoking the sub-action
            // closes its flyout and returns to the normal Select tool.
            Button unpairButton = FindVisualDescendants<Button>(window.ParentSubToolHost)
                .Find(button => AutomationProperties.GetAutomationId(button) == "ToolRail.Unparent")
                ?? throw new InvalidOperationException("The Unlink sub-action is missing from its attached flyout.");
            unpairButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(!viewModel.ParentingMode.IsActive && window.ParentSubToolHost.Visibility != Visibility.Visible,
                "Invoking Unlink did not close its attached flyout and return to selection.");
        }

        /// <summary>
        /// Checks every icon the main toolbars show. It runs the atlas checks, then puts the
        /// Outliner search into its open state, then counts TintedIcon and bans Image and Path in
        /// each host. After that it applies per-icon mask and glyph-size rules, checks the order of
        /// flyout entries, and requires each listed action id to have one tinted icon and a full
        /// hit area. The search state it changes is restored in finally.
        /// </summary>
        private static void ValidateToolbarIconFamily(MainWindow window, string outputDirectory)
        {
            // The atlas scan works on the source bitmaps only, so it needs no layout.
            ValidateCompleteInterfaceIconFamily();

            // Temporarily show the search input together with its fallback glyph.
            // Its state mutation is removed by the finally block and the overlay
            // geometry is recalculated before the original filter can persist.
            bool? originalSearchVisible = window.OutlinerSearchButton.IsChecked;
            string originalSearchText = window.OutlinerSearchBox.Text;
            try
            {
                // Search is opened with empty text, so the focused input must hide its
                // placeholder. A second capture is taken after typing some text.
                window.OutlinerSearchButton.IsChecked = true;
                window.OutlinerSearchBox.Text = string.Empty;
                WaitForDispatcherIdle(window.Dispatcher);
                window.UpdateLayout();

                // WPF negotiates ControlTemplate part entry during the initial
                // parent measurement. Require the post-focus render pass itself
                // to preserve a real gap rather than inspecting the idle initial
                // template and claiming a later void can never appear.
                Require(window.OutlinerSearchBox.IsKeyboardFocusWithin,
                    "Opening Outliner search did not focus the input.");
                Require(window.OutlinerSearchPlaceholder.Visibility == Visibility.Collapsed,
                    "The focused empty search input still overlaps its placeholder.");
                RenderAtLocalOrigin(window.OutlinerToolbar,
                    Path.Combine(outputDirectory, "outliner-search-focused-empty.png"));

                window.OutlinerSearchBox.Text = "glyphs quickly jumping";
                WaitForDispatcherIdle(window.Dispatcher);
                window.UpdateLayout();
                RenderAtLocalOrigin(window.OutlinerToolbar,
                    Path.Combine(outputDirectory, "outliner-search-typed.png"));

                // Raw Image elements are not allowed in any of these hosts; only TintedIcon masks
                // may supply glyphs.
                var rawImages = FindVisualDescendants<Image>(window.BoardViewControls);
                rawImages.AddRange(FindVisualDescendants<Image>(window.ToolRailHost));
                rawImages.AddRange(FindVisualDescendants<Image>(window.PenSubToolHost));
                rawImages.AddRange(FindVisualDescendants<Image>(window.TextSubToolHost));
                rawImages.AddRange(FindVisualDescendants<Image>(window.OutlinerToolbar));
                Require(rawImages.Count == 0,
                    "The primary toolbar reintroduced a raw, untinted Image icon.");
                var boardViewPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.BoardViewControls);
                var toolRailPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.ToolRailHost);
                var penPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.PenSubToolHost);
                var textPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.TextSubToolHost);
                var outlinerPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.OutlinerToolbar);
                var boardViewIcons = FindVisualDescendants<TintedIcon>(window.BoardViewControls);
                var toolRailIcons = FindVisualDescendants<TintedIcon>(window.ToolRailHost);
                var penIcons = FindVisualDescendants<TintedIcon>(window.PenSubToolHost);
                var textIcons = FindVisualDescendants<TintedIcon>(window.TextSubToolHost);
                var outlinerIcons = FindVisualDescendants<TintedIcon>(window.OutlinerToolbar);
                // Expected counts are 4 board-view icons, 17 on the rail, 7 in the Pen flyout, 1
                // in the Text flyout and 6 in the expanded Outliner toolbar.
                Require(boardViewPaths.Count == 0 && boardViewIcons.Count == 4,
                    $"Expected four tintable raster-mask icons and no legacy paths in the board-view toolbar; found {boardViewIcons.Count} masks and {boardViewPaths.Count} paths.");
                Require(toolRailPaths.Count == 0 && toolRailIcons.Count == ExpectedToolRailIconCount,
                    $"Expected {ExpectedToolRailIconCount} tintable raster-mask icons and no legacy paths in the primary/raster tool rail; found {toolRailIcons.Count} masks and {toolRailPaths.Count} paths.");
                Require(penPaths.Count == 0 && penIcons.Count == ExpectedPenFlyoutIconCount,
                    $"Expected Brush, Highlighter, and Eraser tintable raster-mask icons and no legacy paths in the Pen flyout; found {penIcons.Count} masks and {penPaths.Count} paths.");
                Require(textPaths.Count == 0 && textIcons.Count == ExpectedTextFlyoutIconCount,
                    $"Expected Text and Code Block tintable raster-mask icons and no legacy paths in the Text flyout; found {textIcons.Count} masks and {textPaths.Count} paths.");
                Require(outlinerPaths.Count == 0 && outlinerIcons.Count == 6,
                    $"Expected six tintable raster-mask icons and no legacy paths in the expanded Outliner toolbar, including its shared clear-search glyph; found {outlinerIcons.Count} masks and {outlinerPaths.Count} paths.");
                foreach (TintedIcon icon in boardViewIcons)
                {
                    ValidateTintedRasterMask(icon);
                }

                // Rail, Pen and Text flyout glyphs must also sit in a 27.5 px Viewbox. Board-view
                // and Outliner icons only need a valid mask.
                foreach (TintedIcon icon in toolRailIcons)
                {
                    ValidateTintedRasterMask(icon);
                    ValidateToolRailGlyphSize(icon);
                }
                foreach (TintedIcon icon in penIcons)
                {
                    ValidateTintedRasterMask(icon);
                    ValidateToolRailGlyphSize(icon);
                }
                foreach (TintedIcon icon in textIcons)
                {
                    ValidateTintedRasterMask(icon);
                    ValidateToolRailGlyphSize(icon);
                }
                foreach (TintedIcon icon in outlinerIcons)
                {
                    ValidateTintedRasterMask(icon);
                }
                ValidateSharedAttachedFlyoutChrome(window.PenSubToolHost, ExpectedPenFlyoutIconCount, "Pen");
                ValidateSharedAttachedFlyoutChrome(window.TextSubToolHost, ExpectedTextFlyoutIconCount, "Text");
                ValidateSharedAttachedFlyoutChrome(window.NoteSubToolHost, 1, "Notes");

                // FindVisualDescendants returns elements in depth-first child order. These index
                // loops therefore check the order of the flyout entries as well as their ids.
                var orderedPenChoices = FindVisualDescendants<RadioButton>(window.PenSubToolHost);
                Require(orderedPenChoices.Count == ExpectedPenFlyoutIconCount,
                    $"Expected {ExpectedPenFlyoutIconCount} Pen flyout actions, found {orderedPenChoices.Count}.");
                string[] expectedPenChoices =
                {
                    "ToolRail.Brush", "ToolRail.Pen.Mode.Highlighter", "ToolRail.Pen.Mode.Eraser",
                    "ToolRail.Pen.Mode.Smudge", "ToolRail.Pen.Mode.Stamp", "ToolRail.Pen.Mode.Laser",
                    "ToolRail.Pen.Mode.Clone"
                };
                for (int index = 0; index < expectedPenChoices.Length; index++)
                {
                    string actualId = AutomationProperties.GetAutomationId(orderedPenChoices[index]);
                    Require(string.Equals(actualId, expectedPenChoices[index], StringComparison.Ordinal),
                        $"Pen flyout action {index + 1} is '{actualId}' instead of '{expectedPenChoices[index]}'.");
                }

                var orderedTextModes = FindVisualDescendants<RadioButton>(window.TextSubToolHost);
                Require(orderedTextModes.Count == ExpectedTextFlyoutIconCount,
                    $"Expected {ExpectedTextFlyoutIconCount} Text flyout actions, found {orderedTextModes.Count}.");
                string[] expectedTextModes = { "ToolRail.CodeBlock" };
                for (int index = 0; index < expectedTextModes.Length; index++)
                {
                    string actualId = AutomationProperties.GetAutomationId(orderedTextModes[index]);
                    Require(string.Equals(actualId, expectedTextModes[index], StringComparison.Ordinal),
                        $"Text flyout action {index + 1} is '{actualId}' instead of '{expectedTextModes[index]}'.");
                }

                var orderedNoteModes = FindVisualDescendants<RadioButton>(window.NoteSubToolHost);
                Require(orderedNoteModes.Count == 1,
                    $"Expected only Feedback Note in the Notes flyout, found {orderedNoteModes.Count} actions.");
                string[] expectedNoteModes = { "ToolRail.Note.Mode.Feedback" };
                for (int index = 0; index < expectedNoteModes.Length; index++)
                {
                    string actualId = AutomationProperties.GetAutomationId(orderedNoteModes[index]);
                    Require(string.Equals(actualId, expectedNoteModes[index], StringComparison.Ordinal),
                        $"Notes flyout action {index + 1} is '{actualId}' instead of '{expectedNoteModes[index]}'.");
                }

                // Scopes are indexed 0 to 5 in this order. The pairs below tie ids 0 to 3 to the
                // board-view controls, 4 to 19 to the rail, 20 to 22 to Pen, 23 to Text, 24 to
                // Notes and 25 to 29 to the Outliner toolbar. A new id needs a new pair as well.
                UIElement[] actionTintScopes =
                {
                    window.BoardViewControls,
                    window.ToolRailHost,
                    window.PenSubToolHost,
                    window.TextSubToolHost,
                    window.NoteSubToolHost,
                    window.OutlinerToolbar
                };
                string[] newlyExposedActionIds =
                {
                    "TopBar.ToggleGrid", "TopBar.ToggleSnap", "TopBar.Frame", "TopBar.ZoomActual",
                    "ToolRail.Select", "ToolRail.Pen", "ToolRail.Snip", "ToolRail.Text",
                    "ToolRail.Note", "ToolRail.Table", "ToolRail.Interactives", "ToolRail.Mesh",
                    "ToolRail.Arrow", "ToolRail.Shape", "ToolRail.Icon", "ToolRail.Parent",
                    "ToolRail.Group", "ToolRail.Vault",
                    "ToolRail.RasterBrush", "ToolRail.RasterEraser",
                    "ToolRail.Brush", "ToolRail.Pen.Mode.Highlighter", "ToolRail.Pen.Mode.Eraser",
                    "ToolRail.CodeBlock", "ToolRail.Note.Mode.Feedback", "OutlinerExpandButton", "OutlinerSearchButton",
                    "OutlinerSearchClearButton", "OutlinerFilterButton", "OutlinerColumnVisibilityButton"
                };
                foreach ((DependencyObject scope, string automationId) in new[]
                         {
                             (actionTintScopes[0], newlyExposedActionIds[0]),
                             (actionTintScopes[0], newlyExposedActionIds[1]),
                             (actionTintScopes[0], newlyExposedActionIds[2]),
                             (actionTintScopes[0], newlyExposedActionIds[3]),
                             (actionTintScopes[1], newlyExposedActionIds[4]),
                             (actionTintScopes[1], newlyExposedActionIds[5]),
                             (actionTintScopes[1], newlyExposedActionIds[6]),
                             (actionTintScopes[1], newlyExposedActionIds[7]),
                             (actionTintScopes[1], newlyExposedActionIds[8]),
                             (actionTintScopes[1], newlyExposedActionIds[9]),
                             (actionTintScopes[1], newlyExposedActionIds[10]),
                             (actionTintScopes[1], newlyExposedActionIds[11]),
                             (actionTintScopes[1], newlyExposedActionIds[12]),
                             (actionTintScopes[1], newlyExposedActionIds[13]),
                             (actionTintScopes[1], newlyExposedActionIds[14]),
                             (actionTintScopes[1], newlyExposedActionIds[15]),
                             (actionTintScopes[1], newlyExposedActionIds[16]),
                             (actionTintScopes[1], newlyExposedActionIds[17]),
                             (actionTintScopes[1], newlyExposedActionIds[18]),
                             (actionTintScopes[1], newlyExposedActionIds[19]),
                             (actionTintScopes[2], newlyExposedActionIds[20]),
                             (actionTintScopes[2], newlyExposedActionIds[21]),
                             (actionTintScopes[2], newlyExposedActionIds[22]),
                             (actionTintScopes[3], newlyExposedActionIds[23]),
                             (actionTintScopes[4], newlyExposedActionIds[24]),
                             (actionTintScopes[5], newlyExposedActionIds[25]),
                             (actionTintScopes[5], newlyExposedActionIds[26]),
                             (actionTintScopes[5], newlyExposedActionIds[27]),
                             (actionTintScopes[5], newlyExposedActionIds[28]),
                             (actionTintScopes[5], newlyExposedActionIds[29])
                         })
                {
                    // Each pair must match exactly one element in its scope, with one valid tinted
                    // icon.
                    ValidateActionTintedIcon(scope, automationId);
                }

                // Snip and selection checks run last, while search is still open, before the
                // finally block restores it.
                ValidateSnipToolFlyoutFamily(window);
                ValidateToolRailSelectionPresentation(window);
            }
            finally
            {
                window.OutlinerSearchBox.Text = originalSearchText;
                window.OutlinerSearchButton.IsChecked = originalSearchVisible;
                WaitForDispatcherIdle(window.Dispatcher);
                window.UpdateLayout();
            }
        }

        /// <summary>
        /// Finds the single element in the scope whose automation id is set locally to the given
        /// value. Ids that come from styles or bindings are not read here, because ReadLocalValue
        /// then yields something other than a string. The match needs exactly one TintedIcon and no
        /// Image or Path, and visible rail actions also need a full hit area.
        /// </summary>
        private static void ValidateActionTintedIcon(DependencyObject scope, string automationId)
        {
            FrameworkElement match = null;
            foreach (FrameworkElement element in FindVisualDescendants<FrameworkElement>(scope))
            {
                if (string.Equals(element.ReadLocalValue(AutomationProperties.AutomationIdProperty) as string,
                        automationId, StringComparison.Ordinal))
                {
                    // A second element with the same locally set id fails immediately.
                    Require(match is null, $"Toolbar action '{automationId}' is duplicated.");
                    match = element;
                }
            }

            Require(match is not null, $"Toolbar action '{automationId}' is missing.");
            var icons = FindVisualDescendants<TintedIcon>(match);
            var images = FindVisualDescendants<Image>(match);
            var legacyPaths = FindVisualDescendants<System.Windows.Shapes.Path>(match);
            Require(icons.Count == 1 && images.Count == 0 && legacyPaths.Count == 0,
                $"Toolbar action '{automationId}' must contain exactly one TintedIcon raster mask and no raw Image or legacy path.");
            ValidateTintedRasterMask(icons[0]);
            if (automationId.StartsWith("ToolRail.", StringComparison.Ordinal) && match.IsVisible)
            {
                ValidateFullButtonHitArea(match, automationId);
            }
        }

        /// <summary>
        /// The glyph's logical parent must be a Viewbox sized 27.5 by 27.5 px, within 0.1 px.
        /// </summary>
        private static void ValidateToolRailGlyphSize(TintedIcon icon)
        {
            Require(icon.Parent is Viewbox viewbox
                    && Math.Abs(viewbox.Width - ExpectedToolRailGlyphSize) < 0.1d
                    && Math.Abs(viewbox.Height - ExpectedToolRailGlyphSize) < 0.1d,
                $"A tool-rail glyph is not using the expected {ExpectedToolRailGlyphSize:0} px presentation size.");
        }

        /// <summary>
        /// The control must be at least 36 by 36 px, and points 3 px inside each corner must hit
        /// something that is a button or sits under one. For a 36 px square the probes are (3,3),
        /// (33,3), (3,33) and (33,33).
        /// </summary>
        private static void ValidateFullButtonHitArea(FrameworkElement control, string automationId)
        {
            Require(control.ActualWidth >= ExpectedToolRailActionSize
                    && control.ActualHeight >= ExpectedToolRailActionSize,
                $"Toolbar action '{automationId}' is smaller than its {ExpectedToolRailActionSize:0} by {ExpectedToolRailActionSize:0} target.");
            foreach (Point samplePoint in new[]
                     {
                         new Point(3, 3),
                         new Point(control.ActualWidth - 3, 3),
                         new Point(3, control.ActualHeight - 3),
                         new Point(control.ActualWidth - 3, control.ActualHeight - 3)
                     })
            {
                DependencyObject hit = control.InputHitTest(samplePoint) as DependencyObject;
                Require(hit is not null,
                    $"Toolbar action '{automationId}' has an empty, non-clickable region at {samplePoint}.");
                // A control that is itself a button passes the routing check for any non-null hit.
                Require(control is ButtonBase || HasVisualAncestor<ButtonBase>(hit),
                    $"Toolbar action '{automationId}' does not route its corner hit at {samplePoint} to a button.");
            }
        }

        /// <summary>
        /// Walks visual parents starting with the element itself, so a hit that is the button
        /// counts.
        /// </summary>
        private static bool HasVisualAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current is not null)
            {
                if (current is T)
                {
                    return true;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Compares the anchor's vertical centre, in overlay canvas coordinates, with the flyout's
        /// centre from its Canvas.Top; they must agree within 1 px. Sizes not yet measured fall
        /// back to 36 px or the configured size.
        /// </summary>
        private static void ValidateFlyoutCenteredBesideAnchor(
            MainWindow window,
            FrameworkElement anchor,
            FrameworkElement flyout,
            string flyoutName)
        {
            Point anchorOrigin = anchor.TranslatePoint(new Point(0, 0), window.ViewportOverlayCanvas);
            double anchorHeight = anchor.ActualHeight > 0 ? anchor.ActualHeight : ExpectedToolRailActionSize;
            double flyoutHeight = flyout.ActualHeight > 0 ? flyout.ActualHeight : flyout.Height;
            double anchorCentre = anchorOrigin.Y + anchorHeight * 0.5d;
            double flyoutCentre = Canvas.GetTop(flyout) + flyoutHeight * 0.5d;
            Require(Math.Abs(anchorCentre - flyoutCentre) <= 1d,
                $"The {flyoutName} flyout is not vertically centred beside its invoking tool ({flyoutCentre:0.#} vs {anchorCentre:0.#}).");

            double railLeft = Canvas.GetLeft(window.ToolRailHost);
            double flyoutLeft = Canvas.GetLeft(flyout);
            double railWidth = window.ToolRailHost.ActualWidth > 0 ? window.ToolRailHost.ActualWidth : window.ToolRailHost.Width;
            double flyoutWidth = flyout.ActualWidth > 0 ? flyout.ActualWidth : flyout.Width;
            // The gap is taken on whichever side of the rail the flyout lies. For a rail at Left
            // 14 and 52 px wide, a flyout at Left 74 has a gap of 8 px, inside the 7.5 to 8.5 px
            // band.
            double horizontalGap = flyoutLeft >= railLeft + railWidth
                ? flyoutLeft - (railLeft + railWidth)
                : railLeft - (flyoutLeft + flyoutWidth);
            Require(horizontalGap >= 7.5d && horizontalGap <= 8.5d,
                $"The {flyoutName} flyout is {horizontalGap:0.##} px from the tool sidebar instead of the shared 8 px gap.");
        }

        private static void ValidateToolRailSelectionPresentation(MainWindow window)
        {
            // Every primary tool's active state is its individual full-button
            // outline. The previous separate indicator produced a narrow, low
            // blue bar beside only the selected icon.
            Require(GetToolbarTintColor(window.SelectToolButton) != GetToolbarTintColor(window.PenToolButton),
                "The selected tool is not distinguished by its icon tint.");
            // Any visible border at most 3 px wide and at least 12 px tall inside the Select
            // button counts as a separate indicator bar and fails.
            foreach (Border border in FindVisualDescendants<Border>(window.SelectToolButton))
            {
                Require(!(border.IsVisible && border.ActualWidth > 0d && border.ActualWidth <= 3d && border.ActualHeight >= 12d),
                    "The selected tool still renders a narrow indicator bar beside its tinted icon.");
            }
        }

        /// <summary>
        /// In the light theme, every board-view and rail icon must resolve to one of two exact
        /// colours at full effective opacity. Exactly one visible rail icon may use the accent, and
        /// it must be Select's. Every Pen flyout icon must use the neutral ink.
        /// </summary>
        private static void ValidateLightThemeToolRailInk(MainWindow window)
        {
            // Reference-faithful Fluent set: full-strength neutral ink at rest,
            // the platform's non-black utility accent only for emphasised state.
            var neutralInk = Color.FromRgb(69, 71, 75);
            var activeBlue = Color.FromRgb(37, 99, 235);

            var boardViewIcons = FindVisualDescendants<TintedIcon>(window.BoardViewControls);
            Require(boardViewIcons.Count == 4,
                $"Expected four light-theme board-view icons, found {boardViewIcons.Count}.");
            foreach (TintedIcon icon in boardViewIcons)
            {
                Color color = GetIconTintColor(icon);
                Require(color == neutralInk || color == activeBlue,
                    "A light-theme board-view icon is neither the reference neutral ink nor the selected blue accent.");
                Require(Math.Abs(GetEffectiveOpacity(icon, window.BoardViewControls) - 1d) < 0.001d,
                    "A light-theme board-view icon is faded instead of rendering at full opacity.");
            }

            var railIcons = FindVisualDescendants<TintedIcon>(window.ToolRailHost);
            Require(railIcons.Count == ExpectedToolRailIconCount,
                $"Expected {ExpectedToolRailIconCount} light-theme tool-rail icons, found {railIcons.Count}.");
            // Counts are split by visibility. Hidden rail icons still count toward the 17, but
            // only visible ones decide which tool is shown as selected.
            int inactiveIconCount = 0;
            int activeIconCount = 0;
            int visibleInactiveIconCount = 0;
            int visibleActiveIconCount = 0;
            foreach (TintedIcon icon in railIcons)
            {
                Color color = GetIconTintColor(icon);
                if (color == neutralInk)
                {
                    inactiveIconCount++;
                    if (icon.IsVisible)
                    {
                        visibleInactiveIconCount++;
                    }
                }
                else if (color == activeBlue)
                {
                    activeIconCount++;
                    if (icon.IsVisible)
                    {
                        visibleActiveIconCount++;
                    }
                }
                else
                {
                    // Require(false, ...) throws at once for any third colour.
                    Require(false, "A light-theme tool-rail icon is neither the reference neutral ink nor the selected blue accent.");
                }

                Require(Math.Abs(GetEffectiveOpacity(icon, window.ToolRailHost) - 1d) < 0.001d,
                    "A normal light-theme tool-rail icon is faded instead of rendering at full opacity.");
            }

            Require(inactiveIconCount + activeIconCount == ExpectedToolRailIconCount,
                "A light-theme tool-rail icon did not resolve to an allowed state tint.");
            Require(visibleActiveIconCount == 1 && visibleInactiveIconCount > 0,
                $"Expected one visible selected blue tool and the remaining visible tools in reference neutral ink; found {visibleActiveIconCount} blue and {visibleInactiveIconCount} neutral.");
            // Selection is identified independently of absolute left-to-right
            // order. The visibility checks above prove that exactly one of the
            // currently shown heterogeneous tools resolves to blue.
            Require(GetToolbarTintColor(window.SelectToolButton) == activeBlue,
                "The selected light-theme tool-rail icon is not using the blue accent tint.");

            // The Pen flyout icons are checked even when the flyout is not open, since their tint
            // resolves without it.
            var penIcons = FindVisualDescendants<TintedIcon>(window.PenSubToolHost);
            Require(penIcons.Count == ExpectedPenFlyoutIconCount,
                $"Expected {ExpectedPenFlyoutIconCount} light-theme Pen flyout icons, found {penIcons.Count}.");
            foreach (TintedIcon icon in penIcons)
            {
                Require(GetIconTintColor(icon) == neutralInk,
                    "A normal light-theme Pen flyout icon is not rendered with reference neutral ink.");
                Require(Math.Abs(GetEffectiveOpacity(icon, window.PenSubToolHost) - 1d) < 0.001d,
                    "A normal light-theme Pen flyout icon is faded instead of rendering at full opacity.");
            }
        }

        /// <summary>
        /// Calls the icon's private tint resolver by reflection. The result must be a solid brush
        /// with positive opacity, otherwise this throws. Only the brush colour is returned, not its
        /// opacity.
        /// </summary>
        private static Color GetIconTintColor(TintedIcon icon)
        {
            MethodInfo resolver = typeof(TintedIcon).GetMethod("ResolveEffectiveTint", BindingFlags.Instance | BindingFlags.NonPublic)
                                  ?? throw new MissingMethodException(typeof(TintedIcon).FullName, "ResolveEffectiveTint");
            if (resolver.Invoke(icon, null) is not SolidColorBrush brush || brush.Opacity <= 0d)
            {
                throw new InvalidOperationException("A toolbar icon tint did not resolve to a solid theme brush.");
            }

            return brush.Color;
        }

        /// <summary>
        /// Multiplies Opacity from the icon up through each visual parent to the scope, both
        /// included. An icon at 1.0 inside a button at 0.5 gives 0.5 and fails the full-opacity
        /// checks. Throws if the scope is never reached.
        /// </summary>
        private static double GetEffectiveOpacity(DependencyObject start, DependencyObject scope)
        {
            double opacity = 1d;
            for (DependencyObject current = start; current is not null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is UIElement element)
                {
                    opacity *= element.Opacity;
                }

                if (ReferenceEquals(current, scope))
                {
                    return opacity;
                }
            }

            throw new InvalidOperationException("A toolbar icon is not inside its expected visual scope.");
        }

        /// <summary>
        /// A valid mask has a non-empty bitmap source, a tint with non-zero alpha and a finite
        /// positive size. The size comes from layout when available, otherwise from Width and
        /// Height, so an unmeasured icon left at Auto size fails.
        /// </summary>
        private static void ValidateTintedRasterMask(TintedIcon icon)
        {
            if (icon.Source is not BitmapSource source || source.PixelWidth <= 0 || source.PixelHeight <= 0)
            {
                throw new InvalidOperationException("A tintable toolbar icon does not resolve to a non-empty raster mask.");
            }

            if (GetIconTintColor(icon).A <= 0)
            {
                throw new InvalidOperationException("A tintable toolbar icon does not resolve to a visible solid theme tint.");
            }

            double width = icon.ActualWidth > 0 ? icon.ActualWidth : icon.Width;
            double height = icon.ActualHeight > 0 ? icon.ActualHeight : icon.Height;
            if (!double.IsFinite(width) || width <= 0 || !double.IsFinite(height) || height <= 0)
            {
                throw new InvalidOperationException("A tintable toolbar icon has no configured or rendered size.");
            }
        }

        /// <summary>
        /// Scans every atlas cell with ValidateLineArtMask and groups the returned stroke widths by
        /// family, in atlas order. For family sizes 10 and 12, family 0 is cells 0 to 9 and family
        /// 1 is cells 10 to 21. One line per family is printed for diagnosis.
        /// </summary>
        private static void ValidateCompleteInterfaceIconFamily()
        {
            IReadOnlyList<BitmapSource> cells = Icons.GetAtlasCellsForDiagnostics();
            Require(cells.Count == ExpectedInterfaceAtlasCellCount,
                $"Expected {ExpectedInterfaceAtlasCellCount} interface atlas cells, found {cells.Count}.");

            var strokeWidths = new List<double>(cells.Count);
            for (int index = 0; index < cells.Count; index++)
            {
                BitmapSource cell = cells[index];
                // Only the cell that is the same object as the toolbar-more glyph may be filled.
                // Its width comes back as NaN and is dropped before its family's median and spread
                // are taken.
                bool availableAiEllipsis = ReferenceEquals(cell, Icons.ToolbarMore);
                strokeWidths.Add(ValidateLineArtMask(cell, index, allowFilledGlyph: availableAiEllipsis));
            }

            Require(strokeWidths.Count == ExpectedInterfaceAtlasFamilySizes.Sum(),
                "The interface atlas family geometry does not match the registered atlas dimensions.");

            int atlasFamilyStartIndex = 0;
            for (int familyIndex = 0; familyIndex < ExpectedInterfaceAtlasFamilySizes.Count; familyIndex++)
            {
                int familySize = ExpectedInterfaceAtlasFamilySizes[familyIndex];
                var familyWidths = strokeWidths
                    .GetRange(atlasFamilyStartIndex, familySize)
                    .Where(double.IsFinite)
                    .ToList();
                atlasFamilyStartIndex += familySize;
                familyWidths.Sort();
                // The median is the middle value for an odd count and the mean of the two middle
                // values for an even one. Five widths use index 2; six use the mean of indices 2
                // and 3.
                int center = familyWidths.Count / 2;
                double median = familyWidths.Count % 2 == 0
                    ? (familyWidths[center - 1] + familyWidths[center]) * 0.5d
                    : familyWidths[center];
                // Spread is the gap between the interpolated 90th and 10th percentile widths, so
                // one outlier at either end does not decide it alone.
                double spread = Percentile(familyWidths, 0.90d) - Percentile(familyWidths, 0.10d);
                Console.WriteLine($"INTERFACE ICON FAMILY {familyIndex}: min={familyWidths[0]:0.00}px; median={median:0.00}px; max={familyWidths[^1]:0.00}px; spread={spread:0.00}px");
                Require(median >= MinimumFamilyMedianStrongStrokePixels
                        && median <= MaximumFamilyMedianStrongStrokePixels,
                    $"Interface icon family {familyIndex} has a {median:0.00}px median strong stroke instead of the distance-readable line-art range.");
                // A moderate spread among the lighter UIElement.bmp family is the
                // intended display-adaptive variation: each glyph remains a crisp
                // line, while large highlights/shapes do not have to become
                // thicker than tiny note marks merely to satisfy a global maximum.
                Require(spread <= MaximumFamilyStrongStrokeSpreadPixels,
                    $"Interface icon family {familyIndex} varies by {spread:0.00}px between its 10th and 90th percentile strong strokes.");
            }
        }

        /// <summary>
        /// Measures one square BGRA32 cell from its alpha channel. It finds the ink bounding box,
        /// the count of strong pixels (alpha 128 or more) and core pixels (192 or more), and the
        /// outline length of the strong region. It returns the mean stroke width scaled to the rail
        /// display size, or NaN for an allowed filled glyph, which also skips the stroke range
        /// check.
        /// </summary>
        private static double ValidateLineArtMask(BitmapSource source, int index, bool allowFilledGlyph = false)
        {
            Require(source.PixelWidth == source.PixelHeight && source.PixelWidth > 0,
                $"Interface icon cell {index} is not a non-empty square mask.");
            Require(source.Format == PixelFormats.Bgra32,
                $"Interface icon cell {index} is not normalized to BGRA32.");

            int width = source.PixelWidth;
            int height = source.PixelHeight;
            // Four bytes per pixel with alpha last, so the alpha of (x, y) is at y*stride + x*4 +
            // 3. AlphaAt uses the same offset, with the stride rebuilt from the width.
            int stride = width * 4;
            byte[] pixels = new byte[stride * height];
            source.CopyPixels(pixels, stride, 0);

            static byte AlphaAt(byte[] buffer, int width, int x, int y)
            {
                return buffer[(y * width * 4) + (x * 4) + 3];
            }

            // Bounds start inverted so any visible pixel sets them. If none is found, maxX stays
            // below minX and the next Require fails.
            int minX = width;
            int minY = height;
            int maxX = -1;
            int maxY = -1;
            int visiblePixels = 0;
            int strongPixels = 0;
            int opaqueCorePixels = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte alpha = pixels[(y * stride) + (x * 4) + 3];
                    if (alpha == 0)
                    {
                        continue;
                    }

                    minX = Math.Min(minX, x);
                    minY = Math.Min(minY, y);
                    maxX = Math.Max(maxX, x);
                    maxY = Math.Max(maxY, y);
                    visiblePixels++;
                    if (alpha >= 128)
                    {
                        strongPixels++;
                    }

                    if (alpha >= 192)
                    {
                        opaqueCorePixels++;
                    }
                }
            }

            Require(maxX >= minX && maxY >= minY, $"Interface icon cell {index} contains no visible ink.");
            int inkWidth = maxX - minX + 1;
            int inkHeight = maxY - minY + 1;
            // Uses the larger side of the ink box over the cell width; a 64 px cell with 48 by 30
            // px of ink gives 0.75.
            double inkExtent = Math.Max(inkWidth, inkHeight) / (double)width;
            Require(inkExtent >= MinimumNormalizedInkExtent && inkExtent <= MaximumNormalizedInkExtent,
                $"Interface icon cell {index} uses {inkExtent:P0} of its artboard instead of the required line-art scale.");

            // Strong-ink density over the whole cell. Ordinary cells may reach 40%, while the
            // allowed filled glyph must lie between 2% and 40%.
            double denseArea = strongPixels / (double)(width * height);
            Require(allowFilledGlyph
                    ? (denseArea >= 0.02d && denseArea <= MaximumStrongInkDensity)
                    : denseArea <= MaximumStrongInkDensity,
                allowFilledGlyph
                    ? $"Filled ellipsis icon cell {index} has an implausible {denseArea:P0} solid-ink density."
                    : $"Interface icon cell {index} is {denseArea:P0} solid ink and has regressed toward a filled silhouette.");

            // Counts each side of a strong pixel that borders a weak pixel or the cell edge, which
            // gives the length of the strong region's outline in pixel edges.
            int strongPerimeter = 0;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    if (AlphaAt(pixels, width, x, y) < 128)
                    {
                        continue;
                    }

                    if (x == 0 || AlphaAt(pixels, width, x - 1, y) < 128)
                    {
                        strongPerimeter++;
                    }

                    if (x == width - 1 || AlphaAt(pixels, width, x + 1, y) < 128)
                    {
                        strongPerimeter++;
                    }

                    if (y == 0 || AlphaAt(pixels, width, x, y - 1) < 128)
                    {
                        strongPerimeter++;
                    }

                    if (y == height - 1 || AlphaAt(pixels, width, x, y + 1) < 128)
                    {
                        strongPerimeter++;
                    }
                }
            }

            Require(strongPerimeter > 0, $"Interface icon cell {index} contains no measurable strong-stroke perimeter.");

            // A pixel's area is divided by its perimeter to derive the mean
            // width of the glyph's stroke in atlas-mask pixels. Extrapolating
            // that width to the same raster display as the tool-rail glyph lets
            // the atlas-scan, runtime, and visual-capture paths all measure the
            // same 0.95-2.05 px source-to-device range. The 16 px compact glyph
            // and 64 px wider-cap glyph therefore use different artwork scales
            // without permitting either to become coarse or faint on Retina.
            double equivalentStrongStrokePixels = (2d * strongPixels / strongPerimeter)
                * ExpectedToolRailGlyphSize / width;
            // Worked example: a 40 by 3 px strong bar in a 64 px cell has area 120 and outline 86,
            // so 2 × 120 / 86 ≈ 2.79 px. Scaled by 27.5 / 64, that is about 1.20 px, within 0.95
            // to 2.05.
            if (!allowFilledGlyph)
            {
                Require(equivalentStrongStrokePixels >= MinimumEquivalentStrongStrokePixels
                        && equivalentStrongStrokePixels <= MaximumEquivalentStrongStrokePixels,
                    $"Interface icon cell {index} has a {equivalentStrongStrokePixels:0.00}px equivalent strong stroke instead of the reference line-art range.");
            }

            // visiblePixels is at least one here, because the ink-box check above has already
            // passed.
            double opaqueCoreRatio = opaqueCorePixels / (double)visiblePixels;
            Require(opaqueCoreRatio >= MinimumOpaqueCoreRatio,
                $"Interface icon cell {index} has only {opaqueCoreRatio:P0} opaque core ink and may render grey or soft at distance.");

            return allowFilledGlyph ? double.NaN : equivalentStrongStrokePixels;
        }

        /// <summary>
        /// Linear interpolation on an already sorted list, with location = p × (count − 1). With
        /// six values, p 0.9 gives 4.5, halfway between indices 4 and 5, and p 0.1 gives 0.5. A
        /// whole-number location returns that element.
        /// </summary>
        private static double Percentile(IReadOnlyList<double> sortedValues, double percentile)
        {
            double location = percentile * (sortedValues.Count - 1);
            int lowerIndex = (int)Math.Floor(location);
            int upperIndex = (int)Math.Ceiling(location);
            if (lowerIndex == upperIndex)
            {
                return sortedValues[lowerIndex];
            }

            double fraction = location - lowerIndex;
            return sortedValues[lowerIndex] + ((sortedValues[upperIndex] - sortedValues[lowerIndex]) * fraction);
        }

        /// <summary>
        /// Requires exactly one TintedIcon under the element and returns its resolved colour.
        /// </summary>
        private static Color GetToolbarTintColor(DependencyObject root)
        {
            var icons = FindVisualDescendants<TintedIcon>(root);
            Require(icons.Count == 1,
                $"Expected one tintable toolbar icon, found {icons.Count}.");
            return GetIconTintColor(icons[0]);
        }

        /// <summary>
        /// Depth-first search of the visual tree below the root, not including the root itself.
        /// Each match is added before its own descendants, in child order.
        /// </summary>
        private static List<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
        {
            var matches = new List<T>();
            FindVisualDescendants(root, matches);
            return matches;
        }

        private static void FindVisualDescendants<T>(DependencyObject current, List<T> matches) where T : DependencyObject
        {
            int childCount = VisualTreeHelper.GetChildrenCount(current);
            for (int index = 0; index < childCount; index++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(current, index);
                if (child is T match)
                {
                    matches.Add(match);
                }

                FindVisualDescendants(child, matches);
            }
        }

        /// <summary>
        /// Reapplies the saved definition when it could be loaded, otherwise applies the theme by
        /// id.
        /// </summary>
        private static void RestoreTheme(Models.ThemeDefinition originalTheme, string originalThemeId)
        {
            if (originalTheme is not null)
            {
                ThemeManager.ApplyTheme(originalTheme);
            }
            else
            {
                ThemeManager.ApplyThemeById(originalThemeId);
            }
        }

        /// <summary>
        /// Forces a synchronous measure and arrange at the fixed 1500 by 920 size, whatever the
        /// window's current size, then completes any remaining layout.
        /// </summary>
        private static void Layout(FrameworkElement root)
        {
            root.Measure(new Size(1500, 920));
            root.Arrange(new Rect(0, 0, 1500, 920));
            root.UpdateLayout();
        }

        /// <summary>
        /// Runs a nested dispatcher loop for about 500 ms, ended by a background-priority timer, so
        /// animations and queued work can progress. An animation longer than that will not have
        /// finished when the caller resumes.
        /// </summary>
        private static void WaitForAnimations(Dispatcher dispatcher)
        {
            var frame = new DispatcherFrame();
            var timer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(500d)
            };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                frame.Continue = false;
            };
            timer.Start();
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Queues a callback at ApplicationIdle, below input, layout and render priorities, and
        /// pumps a nested frame until it runs. Everything queued earlier at a higher priority has
        /// then been processed.
        /// </summary>
        private static void WaitForDispatcherIdle(Dispatcher dispatcher)
        {
            var frame = new DispatcherFrame();
            dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => frame.Continue = false));
            Dispatcher.PushFrame(frame);
        }

        /// <summary>
        /// Renders the element at 96 DPI into a bitmap of its rounded-up actual size, at least 1 by
        /// 1 pixel, and saves it as a PNG, replacing any existing file.
        /// </summary>
        private static void Render(FrameworkElement root, string outputPath)
        {
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, 96d, 96d, PixelFormats.Pbgra32);
            bitmap.Render(root);

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream stream = File.Create(outputPath);
            encoder.Save(stream);
        }

        /// <summary>
        /// RenderTargetBitmap includes the element's offset, so Canvas.Left and Top are set to 0
        /// for the capture and put back afterwards, even if rendering throws.
        /// </summary>
        private static void RenderAtLocalOrigin(FrameworkElement root, string outputPath)
        {
            double originalLeft = Canvas.GetLeft(root);
            double originalTop = Canvas.GetTop(root);
            try
            {
                Canvas.SetLeft(root, 0d);
                Canvas.SetTop(root, 0d);
                root.UpdateLayout();
                Render(root, outputPath);
            }
            finally
            {
                Canvas.SetLeft(root, originalLeft);
                Canvas.SetTop(root, originalTop);
                root.UpdateLayout();
            }
        }

        /// <summary>
        /// All checks go through this throw, which the top-level catch turns into a FAILED line and
        /// exit code 1.
        /// </summary>
        private static void Require(bool condition, string message)
        {
            if (!condition)
            {
                throw new InvalidOperationException(message);
            }
        }

        /// <summary>
        /// Pins the rail open in Select, checks that Light and Dark leave rail artwork off, and
        /// captures both. It then switches to the fantasy theme for background motion, artwork
        /// transparency, rail icons and the Pen action bar. It leaves the fantasy theme applied;
        /// the caller's finally block restores the original theme.
        /// </summary>
        private static bool RunFocusedFantasyToolRailSmoke(MainWindow window,
            MainViewModel viewModel,
            WorkspaceChromeAutoHideController controller,
            FrameworkElement root,
            string outputDirectory)
        {
            viewModel.IsAutoHideUiEnabled = false;
            viewModel.Shell.AutoHideToolRail = false;
            viewModel.ActivateSelectionTool();
            controller.UpdateAllLayout();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(window.ToolRailHost.IsVisible,
                "The focused fantasy side rail is not visible.");

            // The light and dark pair proves that the same order is
            // inherited by every standard theme instead of a fantasy-only set.
            ThemeManager.ApplyThemeById("light-arc");
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            ValidateStandardThemeToolRailArtworkDisabled(window, "Light");
            RenderAtLocalOrigin(window.ToolRailHost,
                Path.Combine(outputDirectory, "workspace-tool-rail-light-1x.png"));

            ThemeManager.ApplyThemeById("dark-arc");
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            ValidateStandardThemeToolRailArtworkDisabled(window, "Dark");
            RenderAtLocalOrigin(window.ToolRailHost,
                Path.Combine(outputDirectory, "workspace-tool-rail-dark-1x.png"));

            // The remaining checks all run under the fantasy theme and depend on it being applied
            // here first.
            ThemeManager.ApplyThemeById("fantasy-arc");
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            ValidateBoardBackgroundMotion(window, root, outputDirectory);
            ValidateTransparentFantasyArtwork();
            ValidateFantasyThemeToolRailArtwork(window, root, outputDirectory);
            ValidateFantasyPenActionBar(window, viewModel, controller, root, outputDirectory);
            Console.WriteLine("FANTASY TOOL RAIL SMOKE PASSED: " + outputDirectory);
            return true;
        }

        /// <summary>
        /// Runs the non-visual motion checks first, then reaches private camera members of the
        /// board canvas by reflection. It compares how two backgrounds respond to the same camera
        /// moves, writes a report, and restores the background and camera in finally.
        /// </summary>
        private static void ValidateBoardBackgroundMotion(
            MainWindow window,
            FrameworkElement root,
            string outputDirectory)
        {
            BoardBackgroundMotionRegressionChecks.Run();

            BoardCanvas board = window.Board;
            MethodInfo setCamera = typeof(BoardCanvas).GetMethod(
                    "SetWorldToScreen",
                    BindingFlags.Instance | BindingFlags.NonPublic,
                    binder: null,
                    types: new[] { typeof(Matrix) },
                    modifiers: null)
                ?? throw new MissingMethodException(typeof(BoardCanvas).FullName, "SetWorldToScreen(Matrix)");
            FieldInfo worldToScreen = typeof(BoardCanvas).GetField(
                    "_worldToScreen",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                ?? throw new MissingFieldException(typeof(BoardCanvas).FullName, "_worldToScreen");
            BoardBackgroundPresenter presenter = (typeof(BoardCanvas).GetField(
                    "_boardBackgroundPresenter",
                    BindingFlags.Instance | BindingFlags.NonPublic)
                    ?? throw new MissingFieldException(typeof(BoardCanvas).FullName, "_boardBackgroundPresenter"))
                    .GetValue(board) as BoardBackgroundPresenter
                ?? throw new InvalidOperationException("The board has no background presenter.");
            // If the field does not hold a Matrix, identity is used as the camera to restore.
            Matrix initialCamera = worldToScreen.GetValue(board) is Matrix current ? current : Matrix.Identity;
            try
            {
                BoardBackgroundService.Select("theme");
                var neutral = CaptureBoardBackgroundMotionSet(board, root, presenter, setCamera,
                    outputDirectory, "ancient-parchment");
                BoardBackgroundService.Select("deep-starfield");
                var starfield = CaptureBoardBackgroundMotionSet(board, root, presenter, setCamera,
                    outputDirectory, "deep-starfield");

                // Depth order: the theme background must pan and zoom more than the starfield, and
                // the starfield must still zoom above 1.
                Require(neutral.Profile.PanFactor > starfield.Profile.PanFactor,
                    "Parchment no longer reads as a nearer surface than the starfield.");
                Require(neutral.PanTransform.OffsetX > starfield.PanTransform.OffsetX,
                    "Parchment and starfield pan responses were not visibly differentiated.");
                Require(neutral.ZoomTransform.M11 > starfield.ZoomTransform.M11
                        && starfield.ZoomTransform.M11 > 1d,
                    "Parchment and starfield zoom responses were not damped in depth order.");
                File.WriteAllLines(Path.Combine(outputDirectory, "board-background-motion-report.txt"), new[]
                {
                    "BOARD BACKGROUND MOTION SMOKE PASSED",
                    $"Ancient parchment: pan={neutral.Profile.PanFactor:0.###}; zoomExponent={neutral.Profile.ZoomExponent:0.###}; panTransform={neutral.PanTransform}; zoomTransform={neutral.ZoomTransform}; panZoomTransform={neutral.PanZoomTransform}; bitmapLoads={neutral.BrushLoads}",
                    $"Deep starfield: pan={starfield.Profile.PanFactor:0.###}; zoomExponent={starfield.Profile.ZoomExponent:0.###}; panTransform={starfield.PanTransform}; zoomTransform={starfield.ZoomTransform}; panZoomTransform={starfield.PanZoomTransform}; bitmapLoads={starfield.BrushLoads}",
                    "Solid theme colours and non-tiled custom cover images remain fixed."
                });
                Console.WriteLine("BOARD BACKGROUND MOTION SMOKE PASSED: " + outputDirectory);
            }
            finally
            {
                // The theme background and the starting camera are restored even when a check
                // fails, and the board is redrawn.
                BoardBackgroundService.Select("theme");
                setCamera.Invoke(board, new object[] { initialCamera });
                board.InvalidateVisual();
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
            }
        }

        /// <summary>
        /// Sets four cameras on the board and records the presenter's transform for each while
        /// saving a capture. The cameras are identity, a pan of (240, 140), a 2x zoom about the
        /// board centre, and that zoom combined with the pan. For a 1000 px wide board the centre
        /// is 500, the zoom offset is -500, and the combined offset is 500 + 2 × (240 − 500) = −20.
        /// </summary>
        private static (BoardBackgroundMotionProfile Profile, Matrix PanTransform, Matrix ZoomTransform, Matrix PanZoomTransform, long BrushLoads)
            CaptureBoardBackgroundMotionSet(
                BoardCanvas board,
                FrameworkElement root,
                BoardBackgroundPresenter presenter,
                MethodInfo setCamera,
                string outputDirectory,
                string fileStem)
        {
            Matrix Capture(Matrix camera, string state)
            {
                setCamera.Invoke(board, new object[] { camera });
                board.InvalidateVisual();
                WaitForDispatcherIdle(board.Dispatcher);
                Layout(root);
                RenderAtLocalOrigin(board,
                    Path.Combine(outputDirectory, $"board-background-{fileStem}-{state}.png"));
                return presenter.CurrentTransformForDiagnostics;
            }

            // At the identity camera the background transform must be exactly identity.
            Matrix identity = Capture(Matrix.Identity, "1x");
            Require(identity.Equals(Matrix.Identity),
                "The " + fileStem + " background was not neutral at an identity board camera.");

            // The motion profile is read with black as the fallback brush. The brush load count is
            // taken before any camera change, so later moves can be compared against it.
            BoardBackgroundPresentation presentation = BoardBackgroundService.GetPresentation(Brushes.Black);
            Require(presentation.Motion.IsEnabled,
                "The " + fileStem + " background has no navigation motion profile.");
            long brushLoadsBeforeCameraChanges = BoardBackgroundService.BrushLoadCountForDiagnostics;

            Matrix pannedTransform = Capture(new Matrix(1d, 0d, 0d, 1d, 240d, 140d), "pan");
            double center = board.ActualWidth * 0.5d;
            double middle = board.ActualHeight * 0.5d;
            // The 2x camera maps the board centre to itself: world point 500 becomes 2 × 500 − 500
            // = 500.
            Matrix zoomedTransform = Capture(new Matrix(2d, 0d, 0d, 2d, -center, -middle), "2x");
            Matrix pannedZoomTransform = Capture(new Matrix(2d, 0d, 0d, 2d,
                center + 2d * (240d - center),
                middle + 2d * (140d - middle)), "pan-2x");

            // Panning must move the background in the same direction, and a 2x camera zoom must
            // scale it by more than 1 but less than 2.
            Require(pannedTransform.OffsetX > 0d && pannedTransform.OffsetY > 0d,
                "The " + fileStem + " background did not move with a board pan.");
            Require(zoomedTransform.M11 > 1d && zoomedTransform.M11 < 2d,
                "The " + fileStem + " background did not use a restrained zoom response.");
            // Once the ratio is damped, a macro-image's pan offset cannot be
            // decomposed back into a stable zoom centre: its scale can remain
            // unchanged while position shifts. Require that zoom-only points
            // agree and that combining zoom with pan preserves the parallax.
            Require(pannedZoomTransform.M11.Equals(zoomedTransform.M11),
                "The " + fileStem + " background changed zoom depth when pan and zoom were combined.");
            // Adding the pan to the zoom must keep the same scale but change both offsets.
            Require(!pannedZoomTransform.OffsetX.Equals(zoomedTransform.OffsetX)
                    && !pannedZoomTransform.OffsetY.Equals(zoomedTransform.OffsetY),
                "The " + fileStem + " background discarded its parallax signal when pan and zoom were combined.");
            // No bitmap may be decoded again while only the camera changes, so the returned count
            // equals the count after all captures.
            Require(BoardBackgroundService.BrushLoadCountForDiagnostics == brushLoadsBeforeCameraChanges,
                "The " + fileStem + " bitmap was decoded again during camera movement.");

            return (presentation.Motion,
                pannedTransform,
                zoomedTransform,
                pannedZoomTransform,
                brushLoadsBeforeCameraChanges);
        }

        /// <summary>
        /// Under a standard theme, every rail icon must have fantasy artwork inactive. Each of the
        /// 17 rail buttons holding an icon, when not checked, must have a transparent background
        /// and zero border, on both the button and the single Border in its template.
        /// </summary>
        private static void ValidateStandardThemeToolRailArtworkDisabled(MainWindow window, string themeName)
        {
            List<TintedIcon> rasterIcons = FindVisualDescendants<TintedIcon>(window.ToolRailHost);
            Require(rasterIcons.Count == ExpectedToolRailIconCount,
                $"Expected {ExpectedToolRailIconCount} {themeName} side-rail icons; found {rasterIcons.Count}.");
            foreach (TintedIcon icon in rasterIcons)
            {
                Require(!icon.IsFantasyArtworkActiveForDiagnostics,
                    "A " + themeName + " side-rail icon unexpectedly activated fantasy artwork.");
            }

            List<ButtonBase> controls = FindVisualDescendants<ButtonBase>(window.ToolRailHost)
                .Where(button => FindVisualDescendants<TintedIcon>(button).Count > 0)
                .ToList();
            Require(controls.Count == ExpectedToolRailIconCount,
                $"Expected {ExpectedToolRailIconCount} {themeName} side-rail controls; found {controls.Count}.");

            List<ButtonBase> idleControls = controls
                .Where(button => button is not ToggleButton { IsChecked: true })
                .ToList();
            Require(idleControls.Count > 0,
                "The " + themeName + " side rail exposed no idle controls for its chrome regression check.");
            foreach (ButtonBase idleControl in idleControls)
            {
                // ApplyTemplate makes sure the template Border exists before it is looked up.
                // Single throws if the template holds none or several.
                idleControl.ApplyTemplate();
                Border templateSurface = FindVisualDescendants<Border>(idleControl).Single();
                Require(IsTransparentBrush(idleControl.Background)
                        && idleControl.BorderThickness == new Thickness(0)
                        && IsTransparentBrush(templateSurface.Background)
                        && templateSurface.BorderThickness == new Thickness(0),
                    "An idle " + themeName + " side-rail icon retained boxed button chrome.");
            }
        }

        /// <summary>
        /// Null, near-zero opacity and a fully transparent solid colour all count as transparent.
        /// </summary>
        private static bool IsTransparentBrush(Brush brush)
        {
            return brush is null || brush.Opacity <= 0.001d || brush is SolidColorBrush { Color.A: 0 };
        }

        /// <summary>
        /// With the fantasy theme applied, all rail and attached flyout icons must use the shared
        /// raster masks instead of painted artwork, as must the Arrow picker, board-view and
        /// Outliner icons. Selected and idle buttons must still differ in both background colour
        /// and border colour.
        /// </summary>
        private static void ValidateFantasyThemeToolRailArtwork(MainWindow window, FrameworkElement root, string outputDirectory)
        {
            const string expectedTheme = "fantasy-arc";
            Require(string.Equals(ThemeManager.CurrentThemeId, expectedTheme, StringComparison.Ordinal),
                $"The fantasy rail check applied '{ThemeManager.CurrentThemeId}' instead of '{expectedTheme}'.");

            DependencyObject[] railScopes =
            {
                window.ToolRailHost,
                window.PenSubToolHost,
                window.SnipSubToolHost,
                window.TextSubToolHost,
                window.NoteSubToolHost,
                window.ParentSubToolHost
            };
            var icons = new List<TintedIcon>();
            foreach (DependencyObject scope in railScopes)
            {
                icons.AddRange(FindVisualDescendants<TintedIcon>(scope));
            }
            // The total is 17 rail icons, 7 Pen, 1 Snip, 1 Text, 1 Feedback Note and 1 Unlink,
            // which makes 28.
            const int expectedIconCount = ExpectedToolRailIconCount + ExpectedPenFlyoutIconCount +
                                          ExpectedSnipFlyoutIconCount + ExpectedTextFlyoutIconCount +
                                          1 + // Feedback Note's flyout action.
                                          1;  // Unlink flyout action.
            Require(icons.Count == expectedIconCount,
                $"Expected {expectedIconCount} fantasy side-rail icons across the rail and attached flyouts; found {icons.Count}.");
            foreach (TintedIcon icon in icons)
            {
                Require(!TintedIcon.GetFantasyArtworkEnabled(icon),
                    "A side-rail icon still opts into the superseded painted icon set.");
                Require(!icon.IsFantasyArtworkActiveForDiagnostics,
                    "A themed side-rail icon replaced the approved shared raster family.");
                ValidateTintedRasterMask(icon);
            }

            // The Arrow palette may not have built its visual tree yet, so either no icons or all
            // three are accepted.
            List<TintedIcon> arrowStyleIcons = FindVisualDescendants<TintedIcon>(window.ArrowStylePaletteHost);
            Require(arrowStyleIcons.Count == 0 || arrowStyleIcons.Count == 3,
                $"Expected either an unmaterialized Arrow picker or {3} neutral icons; found {arrowStyleIcons.Count}.");
            foreach (TintedIcon icon in arrowStyleIcons)
            {
                Require(!icon.IsFantasyArtworkActiveForDiagnostics,
                    "An Arrow style glyph incorrectly resolved to unrelated painted fantasy artwork.");
            }
            foreach (TintedIcon icon in FindVisualDescendants<TintedIcon>(window.BoardViewControls))
            {
                Require(!icon.IsFantasyArtworkActiveForDiagnostics,
                    "Fantasy side-rail artwork leaked into the board-view toolbar.");
            }
            foreach (TintedIcon icon in FindVisualDescendants<TintedIcon>(window.OutlinerToolbar))
            {
                Require(!icon.IsFantasyArtworkActiveForDiagnostics,
                    "Fantasy side-rail artwork leaked into the Outliner toolbar.");
            }

            // Single requires each button template to hold exactly one Border, which is the
            // surface whose colours are compared.
            Border selectToolSurface = FindVisualDescendants<Border>(window.SelectToolButton).Single();
            Border penToolSurface = FindVisualDescendants<Border>(window.PenToolButton).Single();
            Require(selectToolSurface.Background is SolidColorBrush selectedBackground
                    && penToolSurface.Background is SolidColorBrush inactiveBackground
                    && selectedBackground.Color != inactiveBackground.Color,
                "The selected fantasy tool does not retain a distinct full-button background state.");
            Require(selectToolSurface.BorderBrush is SolidColorBrush selectedBorder
                    && penToolSurface.BorderBrush is SolidColorBrush inactiveBorder
                    && selectedBorder.Color != inactiveBorder.Color,
                "The selected fantasy tool does not retain a distinct full-button border state.");

            RenderAtLocalOrigin(window.ToolRailHost,
                Path.Combine(outputDirectory, "workspace-tool-rail-fantasy-1x.png"));
            Render(root, Path.Combine(outputDirectory, "workspace-chrome-revealed-fantasy.png"));
        }

        /// <summary>
        /// Each of the 22 fantasy cells and the endcap must have an alpha-capable format and enough
        /// near-transparent pixels.
        /// </summary>
        private static void ValidateTransparentFantasyArtwork()
        {
            IReadOnlyList<BitmapSource> cells = FantasyActionBarArtwork.GetCellsForDiagnostics();
            Require(cells.Count == 22, $"Expected 22 generated fantasy icon cells; found {cells.Count}.");
            for (int index = 0; index < cells.Count; index++)
            {
                BitmapSource cell = cells[index];
                Require(cell.Format == PixelFormats.Bgra32 || cell.Format == PixelFormats.Pbgra32,
                    $"A fantasy icon cell has no alpha-capable pixel format ({cell.Format}).");
                Require(HasTransparentArea(cell), $"Fantasy icon cell {index} retained an opaque generated tile background.");
            }

            BitmapSource endcap = FantasyActionBarArtwork.Endcap as BitmapSource
                                  ?? throw new InvalidOperationException("Fantasy endcap artwork is not a bitmap source.");
            Require(endcap.Format == PixelFormats.Bgra32 || endcap.Format == PixelFormats.Pbgra32,
                $"The fantasy endcap has no alpha-capable pixel format ({endcap.Format}).");
            Require(HasTransparentArea(endcap), "The fantasy endcap retained an opaque generated tile background.");
        }

        /// <summary>
        /// Counts pixels with alpha of 16 or less and requires at least one in twenty, with a
        /// minimum of one; a 64 by 64 image of 4096 pixels needs 204. Checked arithmetic throws if
        /// the size overflows. Both accepted formats keep alpha in the fourth byte.
        /// </summary>
        private static bool HasTransparentArea(BitmapSource source)
        {
            int stride = checked(source.PixelWidth * 4);
            byte[] pixels = new byte[checked(stride * source.PixelHeight)];
            source.CopyPixels(pixels, stride, 0);

            int transparent = 0;
            for (int alphaOffset = 3; alphaOffset < pixels.Length; alphaOffset += 4)
            {
                if (pixels[alphaOffset] <= 16)
                {
                    transparent++;
                }
            }

            int total = checked(source.PixelWidth * source.PixelHeight);
            return transparent >= Math.Max(1, total / 20);
        }

        /// <summary>
        /// Arms Pen so the action bar shows. It then requires the icon frame resource to be no
        /// larger than the control height resource, with both present as doubles. It also requires
        /// exactly two endcap images using the shared endcap source, each with a lower ZIndex than
        /// the bar's chrome border.
        /// </summary>
        private static void ValidateFantasyPenActionBar(
            MainWindow window,
            MainViewModel viewModel,
            WorkspaceChromeAutoHideController controller,
            FrameworkElement root,
            string outputDirectory)
        {
            viewModel.PenToolEnabled = true;
            controller.UpdateAllLayout();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            FrameworkElement actionBar = window.ToolOptionsBarHost;
            Require(actionBar is not null && actionBar.IsVisible
                    && actionBar.ActualWidth > 0d && actionBar.ActualHeight > 0d,
                "The focused fantasy Pen action bar is not visible.");
            // The full transparent tile may protrude, but its icon frame
            // must still fit within the layout row and render below the chrome.
            double frame = window.TryFindResource("Token.Size.ActionBar.IconFrame") is double value
                ? value
                : double.NaN;
            double rowHeight = window.TryFindResource("Token.Size.ActionBar.ControlHeight") is double height
                ? height
                : double.NaN;
            // A missing or non-double resource becomes NaN and fails this check, since NaN
            // compares false.
            Require(!double.IsNaN(frame) && !double.IsNaN(rowHeight) && frame <= rowHeight,
                $"Fantasy action-bar icon frame {frame:0.#} exceeds its {rowHeight:0.#}-pixel control row.");

            Border chrome = FindVisualDescendants<Border>(window.ToolOptionsBarHost)
                .Single(border => string.Equals(AutomationProperties.GetAutomationId(border), "ToolOptions.Chrome", StringComparison.Ordinal));
            var endcaps = FindVisualDescendants<Image>(window.ToolOptionsBarHost)
                .Where(image => ReferenceEquals(image.Source, FantasyActionBarArtwork.Endcap))
                .ToList();
            Require(endcaps.Count == 2, $"Expected two fantasy action-bar endcaps; found {endcaps.Count}.");
            Require(endcaps.All(endcap => Panel.GetZIndex(endcap) < Panel.GetZIndex(chrome)),
                "A fantasy action-bar endcap can render above interactive chrome.");

            Render(root, Path.Combine(outputDirectory, "workspace-chrome-pen-fantasy.png"));
        }

        /// <summary>
        /// Checks that the outliner follows board content. On an empty board it is collapsed and
        /// reserves no column. A first item shows it as an overlay at least 279 px wide whose
        /// centre lies on the board, and removing the item hides it again. It then covers delayed
        /// reveal for both drawing tools and leaves the probe stroke on the board, so later steps
        /// start with content.
        /// </summary>
        private static void ValidateOutlinerContentGate(MainWindow window,
            MainViewModel viewModel,
            WorkspaceChromeAutoHideController controller,
            FrameworkElement root,
            string outputDirectory)
        {
            controller.UpdateAllLayout();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(!viewModel.HasOutlinerItems && viewModel.Board.Items.Count == 0,
                "The auto-hide smoke did not start with an empty board.");
            Require(window.SidebarOpen.Visibility == Visibility.Collapsed && window.SidebarColumn.Width.Value == 0d,
                "An empty board still shows or reserves space for the Outliner.");
            Render(root, Path.Combine(outputDirectory, "workspace-empty-board-no-outliner.png"));

            // A stroke exercises the ordinary board-content path without
            // implying a synthetic picture gate.
            var visibilityProbeStroke = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0L, 0L),
                160,
                40,
                false,
                false,
                false)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                Name = "Outliner visibility diagnostic stroke",
                X = -50_000d,
                Y = -50_000d,
                Z = viewModel.Board.NextZ()
            };
            // A three-point stroke gives the item real geometry. It is added without marking the
            // board dirty and without being named automatically.
            visibilityProbeStroke.SetStrokeLocalPoints(new[]
            {
                new Point(0, 20), new Point(80, 0), new Point(160, 20)
            });
            viewModel.Board.Add(visibilityProbeStroke, markDirty: false, autoAssignName: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            // The sidebar column width stays 0 while the outliner shows, because the outliner lies
            // over the board instead of taking a column.
            Require(viewModel.HasOutlinerItems && window.SidebarOpen.Visibility == Visibility.Visible
                    && window.SidebarColumn.Width.Value == 0d && window.SidebarOpen.ActualWidth >= 279d,
                "The first drawn board item did not reveal the Outliner.");
            Rect viewportBounds = window.Board.TransformToAncestor(root)
                .TransformBounds(new Rect(window.Board.RenderSize));
            Rect sidebarBounds = window.SidebarOpen.TransformToAncestor(root)
                .TransformBounds(new Rect(window.SidebarOpen.RenderSize));
            Require(viewportBounds.Contains(new Point(
                    sidebarBounds.Left + (sidebarBounds.Width / 2d),
                    sidebarBounds.Top + (sidebarBounds.Height / 2d))),
                "The pinned outliner has no board behind its translucent surface.");
            Console.WriteLine("OUTLINER TRANSPARENCY LAYOUT PASSED: pinned outliner overlays the board without reserving viewport width.");
            Render(root, Path.Combine(outputDirectory, "workspace-first-item-outliner.png"));

            // The same stroke object is removed and re-added throughout, so each reveal case
            // starts from a board that is empty again.
            viewModel.Board.Remove(visibilityProbeStroke, markDirty: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(!viewModel.HasOutlinerItems && window.SidebarOpen.Visibility == Visibility.Collapsed
                    && window.SidebarColumn.Width.Value == 0d,
                "Removing the final board item did not hide the Outliner again.");

            // Cover both first drawing entry points. Their strokes are added
            // while the real board surface owns pointer capture, matching the
            // continuous path on which ordinary drawing reflow is still wet.
            ValidateDrawingOutlinerReveal(window, viewModel, root, visibilityProbeStroke, useRasterBrush: false);
            ValidateDrawingOutlinerReveal(window, viewModel, root, visibilityProbeStroke, useRasterBrush: true);

            viewModel.Board.Add(visibilityProbeStroke, markDirty: false, autoAssignName: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(viewModel.HasOutlinerItems && window.SidebarOpen.Visibility == Visibility.Visible
                    && window.SidebarColumn.Width.Value == 0d && window.SidebarOpen.ActualWidth >= 279d,
                "Re-adding board content did not restore the Outliner.");
        }

        /// <summary>
        /// Arms Pen or the board brush, takes real mouse capture on the board and adds the stroke.
        /// While capture is held the reveal must stay deferred, even after 500 ms. Releasing
        /// capture and waiting must end the deferral and show the outliner. Removing and re-adding
        /// straight away must defer again, and switching to Select must cancel that deferral and
        /// show the outliner at once.
        /// </summary>
        private static void ValidateDrawingOutlinerReveal(
            MainWindow window,
            MainViewModel viewModel,
            FrameworkElement root,
            ImageItemViewModel stroke,
            bool useRasterBrush)
        {
            if (useRasterBrush)
            {
                viewModel.BoardBrushToolEnabled = true;
            }
            else
            {
                viewModel.PenToolEnabled = true;
            }

            // CaptureMouse must succeed and report capture within the board, or the deferral
            // checks would not test the held-gesture case.
            Require(window.Board.CaptureMouse() && window.Board.IsMouseCaptureWithin,
                "The drawing reveal fixture could not establish real board pointer capture.");
            viewModel.Board.Add(stroke, markDirty: false, autoAssignName: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(window.IsSidebarContentRevealDeferred
                    && window.SidebarOpen.Visibility == Visibility.Collapsed && window.SidebarColumn.Width.Value == 0d,
                "The first drawing item resized the canvas before the stroke burst was idle.");

            WaitForAnimations(window.Dispatcher);
            Layout(root);
            Require(window.IsSidebarContentRevealDeferred && window.SidebarColumn.Width.Value == 0d,
                "The Outliner reveal timer expired while a drawing gesture was still active.");

            window.Board.ReleaseMouseCapture();
            WaitForAnimations(window.Dispatcher);
            Layout(root);
            Require(!window.IsSidebarContentRevealDeferred && viewModel.IsSidebarOpen
                    && window.SidebarOpen.Visibility == Visibility.Visible && window.SidebarColumn.Width.Value == 0d
                    && window.SidebarOpen.ActualWidth >= 279d,
                "The first drawing item did not reveal the Outliner after drawing became idle.");
            // The re-add happens with no dispatcher pump in between, and the deferral flag is read
            // at once.
            viewModel.Board.Remove(stroke, markDirty: false);
            viewModel.Board.Add(stroke, markDirty: false, autoAssignName: false);

            Require(window.IsSidebarContentRevealDeferred,
                "An empty board did not defer its next drawing reveal.");
            viewModel.ActivateSelectionTool();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(!window.IsSidebarContentRevealDeferred
                    && window.SidebarOpen.Visibility == Visibility.Visible && window.SidebarColumn.Width.Value == 0d
                    && window.SidebarOpen.ActualWidth >= 279d,
                "Switching to Select did not cancel the pending drawing reveal.");
            // The stroke is removed before returning, so the caller decides whether the board ends
            // with content.
            viewModel.Board.Remove(stroke, markDirty: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
        }

        /// <summary>
        /// Clicks the scissors to open the Snip flyout, which must hold an unchecked Eyedropper
        /// entry and no Snip entry. Arming Eyedropper must then uncheck the scissors while keeping
        /// the flyout open with Eyedropper checked. Ends in Select.
        /// </summary>
        private static void ValidateSnipToolGroup(MainWindow window, MainViewModel viewModel, FrameworkElement root, string outputDirectory)
        {
            // A single invocation must open the group without any hover/wiggle
            // deferral. The inactive Eyedropper sub-tool remains an alternative
            // and the scissor button continues to show the active Snip tool.
            window.SnipToolButton.IsChecked = true;
            window.SnipToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            var snipOptions = FindVisualDescendants<RadioButton>(window.SnipSubToolHost);
            RadioButton snipMode = snipOptions.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Snip.Mode.Snip");
            RadioButton eyedropperMode = snipOptions.Find(mode => AutomationProperties.GetAutomationId(mode) == "ToolRail.Snip.Mode.Eyedropper");
            Require(window.SnipToolButton.IsChecked == true
                    && window.SnipSubToolHost.Visibility == Visibility.Visible,
                "Activating the scissors did not open its attached Snip tool flyout.");
            Require(snipMode is null && eyedropperMode?.IsChecked != true,
                "The Snip flyout must contain only the Eyedropper alternative.");
            ValidateFlyoutCenteredBesideAnchor(window, window.SnipToolButton, window.SnipSubToolHost, "Snip");
            Render(root, Path.Combine(outputDirectory, "workspace-snip-flyout.png"));

            // Selecting Eyedropper must not lose its only alternative. The
            // left column remains Snip's distinct already-selected action.
            viewModel.EyedropperToolEnabled = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(window.SnipToolButton.IsChecked == false
                    && window.SnipSubToolHost.Visibility == Visibility.Visible
                    && eyedropperMode?.IsChecked == true
                    && snipMode is null,
                "Choosing Eyedropper did not keep the scissors group expanded with Eyedropper selected.");
            Render(root, Path.Combine(outputDirectory, "workspace-eyedropper-flyout.png"));

            viewModel.ActivateSelectionTool();
            WaitForDispatcherIdle(window.Dispatcher);
        }

        /// <summary>
        /// The Snip flyout must hold exactly one rail-sized tinted glyph and use shared chrome for
        /// one action. That action must have a locally set Eyedropper id and, when visible, a full
        /// hit area.
        /// </summary>
        private static void ValidateSnipToolFlyoutFamily(MainWindow window)
        {
            var actualImages = FindVisualDescendants<Image>(window.SnipSubToolHost);
            var legacyPaths = FindVisualDescendants<System.Windows.Shapes.Path>(window.SnipSubToolHost);
            var tintedIcons = FindVisualDescendants<TintedIcon>(window.SnipSubToolHost);
            Require(actualImages.Count == 0 && legacyPaths.Count == 0 && tintedIcons.Count == 1,
                $"Expected Snip and Eyedropper tintable raster-mask icons and no raw images or legacy paths in the Snip flyout; found {tintedIcons.Count} masks, {actualImages.Count} images, and {legacyPaths.Count} paths.");
            foreach (TintedIcon icon in tintedIcons)
            {
                ValidateTintedRasterMask(icon);
                ValidateToolRailGlyphSize(icon);
            }
            ValidateSharedAttachedFlyoutChrome(window.SnipSubToolHost, 1, "Snip");

            var orderedSnipModes = FindVisualDescendants<RadioButton>(window.SnipSubToolHost);
            Require(orderedSnipModes.Count == 1,
                $"Expected {1} Snip flyout actions, found {orderedSnipModes.Count}.");
            string[] expectedSnipModes = { "ToolRail.Snip.Mode.Eyedropper" };
            for (int index = 0; index < expectedSnipModes.Length; index++)
            {
                string actualId = AutomationProperties.GetAutomationId(orderedSnipModes[index]);
                Require(string.Equals(actualId, expectedSnipModes[index], StringComparison.Ordinal),
                    $"Snip flyout action {index + 1} is '{actualId}' instead of '{expectedSnipModes[index]}'.");
                ValidateActionTintedIcon(window.SnipSubToolHost, expectedSnipModes[index]);
            }
        }

        /// <summary>
        /// Slug names the capture file and summary line, and null Entitlements stands for a
        /// signed-out session. ExpectedLabel is the text that both the view model and the top bar
        /// must show.
        /// </summary>
        private sealed record EditionTopBarProbe(string Slug, EntitlementSet Entitlements, string ExpectedLabel);
    }
}
