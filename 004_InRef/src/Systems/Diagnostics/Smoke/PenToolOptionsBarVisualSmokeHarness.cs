/*
 * Drives the real main window, placed off-screen, through a fixed script of tool switches: Select,
 * Pen, the nested Brush, Highlighter, Eraser, a selected Pen stroke, Snip with its Eyedropper,
 * Text and Arrow. After each switch it checks layout geometry, bindings, persisted preferences,
 * the colour picker window and desktop colour sampling, and it writes PNG captures plus a JSON
 * report into one output directory. The window, the view model and the shared Pen context
 * (`context`) carry state from step to step, so the order of steps matters. For example, the Pen
 * colour 0x80336699, the Highlighter colour 0x6655c7e8 and the three-stop gradient added through
 * the picker are all relied on by later checks. Cleanup in the finally block closes whatever was
 * created and restores the application's shutdown mode.
 */
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.UI;
using InRef.ViewModels;
using InRef.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class PenToolOptionsBarVisualSmokeHarness
{
    /// <summary>
    /// Returns false with exitCode 0 when neither command-line switch is present, so the caller can
    /// continue a normal start. Otherwise it returns true after running exactly one smoke, and
    /// exitCode is 0 on success or 1 when any step throws. The external-capture switch is looked
    /// for first and wins when both switches appear. All UI work runs synchronously on the calling
    /// thread, which must be able to create and show WPF windows.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so both searches yield -1 and the method returns
        // false. args itself is only indexed after a switch was found in sourceArgs, and that can
        // only happen when args is non-null.
        string[] sourceArgs = args ?? [];
        int externalCaptureIndex = Array.FindIndex(
            sourceArgs,
            arg => string.Equals(
                arg,
                ExternalCaptureCommandLineSwitch,
                StringComparison.OrdinalIgnoreCase));
        if (externalCaptureIndex >= 0)
        {
            // The external-capture path receives the full argument list and the position of its
            // switch, and its integer result becomes the exit code unchanged; none of the window
            // setup below runs on that path.
            exitCode = RunExternalCaptureSmoke(sourceArgs, externalCaptureIndex);
            return true;
        }
        int switchIndex = Array.FindIndex(
            sourceArgs,
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }
        // The argument right after the switch names the output directory only when it exists and
        // does not start with "--"; it is then made absolute against the current directory.
        // Example: switch followed by "shots" writes into the current directory's shots folder. A
        // switch followed by "--other", or a switch as the last argument, falls back to the
        // generated diagnostics folder named pen-options-bar-visual-smoke.
        string outputDirectory = switchIndex + 1 < args.Length &&
                                 !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(args[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("pen-options-bar-visual-smoke");

        // The directory must exist before the swatch store file below is placed in it and before
        // any Render or report writes into it; CreateDirectory does nothing when it already
        // exists.
        Directory.CreateDirectory(outputDirectory);

        // These three are declared outside the try block so the finally block can close whichever
        // of them had been created before a failure.
        MainWindow? window = null;
        MainViewModel? viewModel = null;
        Window? screenProbe = null;
        var application = Application.Current;
        // Stays null when there is no current Application, and the finally block then restores
        // nothing.
        ShutdownMode? previousShutdownMode = application?.ShutdownMode;
        // Both diagnostic scopes are using declarations, so they are disposed when the method
        // returns, after the finally block has already closed the windows. The swatch store is
        // pointed at a file inside the output directory, so the swatches the picker adds and
        // removes during this run are written there.
        using var preservedUserPreferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        // ColorPickerWindow reads the authoritative application store directly.
        using var preservedUserSwatches =
            UserColorSwatchStore.UseStorageFileForDiagnostics(
                Path.Combine(outputDirectory, "color-swatches.smoke.json"));
        try
        {
            if (application is not null)
            {
                // Under OnExplicitShutdown, closing the main window, the probe windows or the
                // picker does not end the application; the previous mode is put back in the
                // finally block.
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            }

            // The window is 1500 × 920, matching every later Layout call, so all pixel thresholds
            // are measured against one viewport size. It sits at -10 000 on both axes with no
            // taskbar entry, so it renders without covering the desktop probes shown later.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1500,
                Height = 920,
                Left = -10_000,
                Top = -10_000,
                ShowInTaskbar = false
            };
            // The window must be shown before any check: unshown elements have zero ActualWidth
            // and ActualHeight, and TranslatePoint needs a connected visual tree.
            window.Show();

            // Both lookups throw before any check runs when the window's root content or
            // DataContext is of an unexpected type, so later code can use root and viewModel
            // without null tests.
            var root = window.Content as FrameworkElement ??
                       throw new InvalidOperationException("MainWindow has no renderable root.");
            viewModel = window.DataContext as MainViewModel ??
                        throw new InvalidOperationException("MainWindow has no editor view model.");

            // The same pattern follows every state change below: drain the dispatcher so bindings
            // and queued work settle, then force a layout pass at 1500 × 920 before reading sizes
            // or positions.
            WaitForDispatcherIdle(window.Dispatcher);
            // Prove the layered per-pixel eyedropper surface against the live Windows
            // desktop. The opaque probe colour lets this path distinguish a transparent
            // click-through window from a successful sample.
            var desktopProbeColor = Color.FromRgb(45, 134, 196);
            // The probe is a separate window painted with this opaque colour.
            // WaitForUniformDesktopProbe returns the screen point to sample, and it is given the
            // same radius of 7 that the average below uses.
            screenProbe = CreateScreenSampleProbe(desktopProbeColor);
            screenProbe.Show();
            Point probePoint = WaitForUniformDesktopProbe(screenProbe, desktopProbeColor, 7);
            Color desktopSample = ColorPickerService.SampleScreenPixelForDiagnostics(probePoint);
            // Over a uniform area, a circular average of radius 7 must equal the single centre
            // pixel; any difference would show that the average picks up pixels from outside the
            // probe colour or weights them unevenly.
            Color desktopAverage = ColorPickerService.SampleScreenAverage(probePoint, 7);
            Require(
                ColorPickerService.ScreenEyedropperHitTestAlpha > 0,
                "The layered desktop Eyedropper surface is fully transparent and would pass external clicks through.");
            // Alpha 255 rules out a transparent read, and the non-black condition rules out an
            // all-zero capture. The probe RGB itself is not compared here; later steps compare
            // samples with each other.
            Require(
                desktopSample.A == 255 &&
                (desktopSample.R != 0 || desktopSample.G != 0 || desktopSample.B != 0),
                $"The Windows desktop sampler returned an invalid probe colour {desktopSample}.");
            Require(
                desktopAverage == desktopSample,
                $"The circular desktop average changed a uniform probe ({desktopAverage} vs {desktopSample}).");
            // Each probe is closed and the variable cleared as soon as its checks are done, so the
            // finally block only closes a probe left open by a failure.
            screenProbe.Close();
            screenProbe = null;

            // This fixes a known chrome layout with auto-hide off, status bar and sidebar shown,
            // and Select active. The board height measured next is taken under these settings.
            viewModel.IsAutoHideUiEnabled = false;
            viewModel.IsStatusBarVisible = true;
            viewModel.IsSidebarOpen = true;
            viewModel.ActivateSelectionTool();
            Layout(root, 1500, 920);

            // This baseline board height is reused twice: the Pen bar must not change it by more
            // than 1 px, and restoring Select at the end must return to it.
            double boardHeightInactive = window.BoardViewportBorder.ActualHeight;
            Require(
                window.ToolOptionsBarHost.Visibility == Visibility.Collapsed,
                "The Pen options bar reserved space while Select was active.");
            // The 0.1 px tolerance allows floating-point layout noise while still catching any
            // reserved row.
            Require(
                window.ToolOptionsBarHost.ActualHeight <= 0.1,
                $"The collapsed Pen options bar retained {window.ToolOptionsBarHost.ActualHeight:0.#} px of height.");
            Render(root, Path.Combine(outputDirectory, "pen-options-inactive.png"));

            // Exercise the public rail/model binding itself; do not satisfy the smoke by
            // moving ToolOptionsBarPresenter's input collection directly.
            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // After the rail binding, the view model must report Pen active; the options bar is
            // only inspected after this.
            Require(viewModel.PenToolEnabled, "The real Pen rail binding did not activate the Pen tool.");
            Require(
                window.ToolOptionsBarHost.Visibility == Visibility.Visible,
                "The Pen options bar did not appear when Pen was armed.");
            Require(
                window.ToolOptionsBarHost.IsHitTestVisible,
                "The visible Pen options bar is not interactive.");
            // The property pattern requires a visible bar for the Pen tool. Its content must be
            // the very PenBrushDetails instance that is later stored as context and edited
            // directly by the Highlighter and selected-stroke steps.
            Require(
                viewModel.ToolOptionsBar is { IsVisible: true, ToolId: ToolDetailsId.Pen } &&
                ReferenceEquals(
                    viewModel.ToolOptionsBar.Content,
                    viewModel.PenBrushDetails),
                "Pen did not resolve through the generic tool-options descriptor context.");
            Require(
                viewModel.DetailsContext is not ToolDetailsContext { ToolId: ToolDetailsId.Pen },
                "Pen still consumed the Details panel instead of leaving it available for inspection.");

            var chrome = FindSingle<Border>(window.ToolOptionsBarHost, "ToolOptions.Chrome");
            // Brush colours are compared by value rather than by reference, so two distinct
            // brushes of the same colour pass. Thickness, CornerRadius and Padding are compared
            // with their struct equality.
            Require(
                chrome.Background is SolidColorBrush penBackground &&
                window.ToolRailHost.Background is SolidColorBrush railBackground &&
                penBackground.Color == railBackground.Color &&
                chrome.BorderBrush is SolidColorBrush penBorder &&
                window.ToolRailHost.BorderBrush is SolidColorBrush railBorder &&
                penBorder.Color == railBorder.Color &&
                chrome.BorderThickness == window.ToolRailHost.BorderThickness &&
                chrome.CornerRadius == window.ToolRailHost.CornerRadius &&
                chrome.Padding == window.ToolRailHost.Padding,
                "The bottom action bar frame no longer matches the main side action bar frame.");
            // Kept as the compact reference height: expansion must add at least 28 px to it,
            // collapsing must return within 1 px of it, and the Eraser bar must not exceed it by
            // more than 1 px.
            double collapsedOptionsHeight = window.ToolOptionsBarHost.ActualHeight;
            Require(
                collapsedOptionsHeight is >= 40 and <= 52,
                $"The Pen options capsule resolved an implausible {collapsedOptionsHeight:0.#} px height.");
            // A change of more than 1 px in the board height would mean the capsule took layout
            // space instead of floating over the board.
            Require(
                Math.Abs(boardHeightInactive - window.BoardViewportBorder.ActualHeight) <= 1,
                "The Pen options capsule changed the board height instead of overlaying the viewport.");
            // Enumerable.Single throws unless exactly one visible header exists in the host, so a
            // duplicated or missing header also fails here.
            var header = Enumerable.Single(
                FindVisualDescendants<ActionBarHeaderView>(window.ToolOptionsBarHost),
                header => header.IsVisible);
            Require(
                string.Equals(header.Title, "Pen", StringComparison.Ordinal) &&
                ReferenceEquals(header.IconData, Icons.ToolPen) &&
                string.Equals(AutomationProperties.GetName(header), "Pen options", StringComparison.Ordinal),
                "The shared action-bar host did not render the Pen identity through its header contract.");
            // Stored for the Highlighter width allowance: the growth of the header between Pen and
            // Highlighter is what lets the Highlighter capsule be wider.
            double collapsedTitleWidth = header.ActualWidth;
            double collapsedChromeWidth = chrome.ActualWidth;
            // The chrome must be at least 130 px wide and at least 80 px narrower than the
            // viewport. For a 1300 px viewport, that means anything from 130 to just under 1220
            // px.
            Require(
                collapsedChromeWidth >= 130 &&
                collapsedChromeWidth < window.BoardViewportBorder.ActualWidth - 80,
                $"The Pen options chrome did not content-size into a capsule ({collapsedChromeWidth:0.#} px).");

            var shadow = chrome.Effect as DropShadowEffect;
            // In WPF a DropShadowEffect Direction of 270 degrees points straight down. The depth
            // must be at least 5 px and at least half the blur radius, so a blur of 12 needs a
            // depth of 6 or more.
            Require(
                chrome.CornerRadius.TopLeft >= 7 &&
                chrome.BorderThickness.Left >= 1 &&
                shadow is { Direction: 270 } &&
                shadow.BlurRadius is >= 8 and <= 12 &&
                shadow.ShadowDepth >= 5 &&
                shadow.Opacity > 0.30 &&
                shadow.ShadowDepth >= shadow.BlurRadius * 0.5,
                "The Pen options chrome is missing a clearly downward-offset cast shadow.");
            // Both bottoms are mapped into root coordinates so they can be subtracted. Example:
            // bar bottom at 860 and viewport bottom at 875 give a gap of 15 px, inside the
            // required 10–20 px.
            double barBottom = window.ToolOptionsBarHost
                .TranslatePoint(new Point(0, window.ToolOptionsBarHost.ActualHeight), root).Y;
            double viewportBottom = window.BoardViewportBorder
                .TranslatePoint(
                    new Point(0, window.BoardViewportBorder.ActualHeight),
                    root).Y;
            double collapsedViewportGap = viewportBottom - barBottom;
            Require(
                collapsedViewportGap is >= 10 and <= 20,
                $"The Pen options capsule has an implausible {collapsedViewportGap:0.##} px viewport-bottom gap.");
            Require(
                window.MainStatusBar.Visibility == Visibility.Visible,
                "The contextual status/hotkey bar was replaced by the tool options capsule.");
            // The controls are located by AutomationId through FindSingle. These references are
            // looked up again after each tool switch instead of being kept, because later checks
            // must read the elements the host shows at that moment.
            var penOptions = FindSingle<PenToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Pen");
            var sideVaultButton = FindSingle<Button>(window.ToolRailHost, "ToolRail.Vault");
            var primarySurface = FindSingle<WrapPanel>(penOptions, "ToolOptions.Pen.PrimarySurface");
            var colourSwatch = FindSingle<EditorColorSwatch>(penOptions, "ToolOptions.Pen.Colour");
            var sizeScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Size");
            var opacityScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Opacity");
            var smoothingScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Smoothing");
            var joinScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.JoinRadius");
            var expandButton = FindSingle<ToggleButton>(penOptions, "ToolOptions.Pen.Expand");
            var moreSettings = FindSingle<Border>(penOptions, "ToolOptions.Pen.MoreSettings");

            // collapsedCentreDelta only goes into the report. The bounds are used to require that
            // at most 10 px of chrome lies to the right of the primary row.
            double collapsedCentreDelta = HorizontalCentreDelta(primarySurface, chrome);
            Rect collapsedPrimaryBounds = BoundsIn(primarySurface, chrome);
            Require(
                chrome.ActualWidth - collapsedPrimaryBounds.Right <= 10,
                "The compact Pen row retained unused trailing space instead of ending with the expand action.");
            // No Image or Path glyphs may remain in the chrome, and exactly two visible
            // TintedIcons are allowed; the failure message names them as the context and expand
            // icons.
            var legacyCompactImages = FindVisualDescendants<Image>(chrome);
            var legacyCompactGlyphs = FindVisualDescendants<System.Windows.Shapes.Path>(chrome);
            var tintedCompactIcons = FindVisualDescendants<TintedIcon>(chrome);
            Require(
                legacyCompactImages.Count == 0 &&
                legacyCompactGlyphs.Count == 0 &&
                tintedCompactIcons.Count(icon => icon.IsVisible) == 2,
                "The Pen options bar should use tintable context and expand icons without legacy image/path glyphs.");
            // The Vault button is checked through its automation name, its tooltip text, and a
            // TintedIcon whose Source is the same object as Icons.ToolbarVault.
            Require(
                sideVaultButton.IsVisible &&
                string.Equals(AutomationProperties.GetName(sideVaultButton), "Open Vault", StringComparison.Ordinal) &&
                string.Equals(sideVaultButton.ToolTip?.ToString(), "Vault", StringComparison.Ordinal) &&
                FindVisualDescendants<TintedIcon>(sideVaultButton).Any(icon =>
                    ReferenceEquals(icon.Source, Icons.ToolbarVault)),
                "The side action bar did not expose an accessible generated Vault icon.");
            // Single fails unless exactly one visible TextBlock carries the ToolOptions.ToolName
            // id; its text must be exactly "Pen".
            Require(
                string.Equals(
                    Enumerable.Single(
                        FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost),
                        label => label.IsVisible &&
                                 string.Equals(
                                     AutomationProperties.GetAutomationId(label),
                                     "ToolOptions.ToolName",
                                     StringComparison.Ordinal)).Text,
                    "Pen",
                    StringComparison.Ordinal),
                "The active tool name is not shown as plain text.");
            // Both positions are taken in rail coordinates, where y grows downward. The top of
            // Vault must lie strictly below the bottom of the Group button.
            var sideToolGroupButton = FindSingle<Button>(window.ToolRailHost, "ToolRail.Group");
            double sideVaultTop = sideVaultButton
                .TranslatePoint(new Point(0, 0), window.ToolRailHost).Y;
            double sideToolGroupBottom = sideToolGroupButton
                .TranslatePoint(
                    new Point(0, sideToolGroupButton.ActualHeight),
                    window.ToolRailHost).Y;
            Require(
                sideVaultTop > sideToolGroupBottom,
                "Vault is not separated beneath the board tools in the side action bar.");
            // These AutomationIds must be absent from the Pen bar; the Smart colour checkbox is
            // instead found in the picker header later.
            Require(
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartColour") &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartSizing") &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.ColourExpandedSurface"),
                "A colour or Highlighter policy toggle remained owned by the Pen action bar.");
            // This covers every labelled control in the Pen bar, including the ones hidden while
            // collapsed, since ToolTip is a property and does not depend on visibility.
            foreach (var control in new FrameworkElement[] {
                colourSwatch,
                sizeScrub,
                opacityScrub,
                smoothingScrub,
                joinScrub,
                expandButton
            })
            {
                Require(
                    control.ToolTip is not null,
                    $"The labelled control '{AutomationProperties.GetAutomationId(control)}' has no hover tooltip.");
            }
            // Visible texts are collected into a set, which must contain "Pen" and "Size", must
            // not contain "Colour", and must hold no text ending in a colon.
            var expectedVisibleLabels = new HashSet<string>(StringComparer.Ordinal)
            {
                "Pen",
                "Size"
            };
            var visibleLabels = FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
                .Where(label => label.IsVisible && !string.IsNullOrWhiteSpace(label.Text))
                .Select(label => label.Text!)
                .ToHashSet(StringComparer.Ordinal);
            Require(
                expectedVisibleLabels.IsSubsetOf(visibleLabels),
                "The Pen options bar did not restore all concise name labels.");
            Require(
                !visibleLabels.Contains("Colour"),
                "The Pen colour square still has a redundant visible Colour label.");
            Require(
                !visibleLabels.Any(label => label.EndsWith(":", StringComparison.Ordinal)),
                "A Pen options name label still includes a colon.");
            // Requiring exactly two matches means each expected label is shown once. Both must be
            // at least 13 units in font size.
            var compactLabels = FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
                .Where(label => label.IsVisible && expectedVisibleLabels.Contains(label.Text ?? string.Empty))
                .ToArray();
            Require(
                compactLabels.Length == expectedVisibleLabels.Count &&
                compactLabels.All(label => label.FontSize >= 13),
                "A Pen options name label is still smaller than the value-field typography.");
            // Centres are measured in host coordinates. Every label centre must be within 2 px of
            // the others and within 2 px of the Size field's centre, for example 23.0, 23.5 and
            // 24.4 all pass.
            var labelCentreYs = compactLabels
                .Select(label => label.TranslatePoint(
                    new Point(0, label.ActualHeight * 0.5),
                    window.ToolOptionsBarHost).Y)
                .ToArray();
            double valueCentreY = sizeScrub
                .TranslatePoint(
                    new Point(0, sizeScrub.ActualHeight * 0.5),
                    window.ToolOptionsBarHost).Y;
            Require(
                labelCentreYs.Max() - labelCentreYs.Min() <= 2 &&
                labelCentreYs.All(centreY => Math.Abs(centreY - valueCentreY) <= 2),
                "The Pen options labels do not share the value-box vertical centreline.");
            // In the default collapsed state the expand toggle is unchecked, and the More settings
            // border plus the Opacity, Smoothing and Join fields are not visible.
            Require(
                expandButton.IsVisible &&
                expandButton.IsChecked != true &&
                !moreSettings.IsVisible &&
                !opacityScrub.IsVisible &&
                !smoothingScrub.IsVisible &&
                !joinScrub.IsVisible,
                "More settings, including Join, leaked into the default compact action bar.");
            // This icon element is kept and checked again after expanding and collapsing, so its
            // Source must switch in place between the right and down chevrons. It is looked up
            // again after the Highlighter switch.
            var expandIcon = Enumerable.Single(FindVisualDescendants<TintedIcon>(expandButton));
            Require(
                ReferenceEquals(expandIcon.Source, Icons.ToolbarChevronRight),
                "The compact action-bar expand control is not using the Outliner-style right chevron.");
            // The divider is found by comparing its Style with the resource looked up from the
            // host. Single fails if there is no divider among the primary row's direct Border
            // children, or more than one.
            var colourDividerBorder = Enumerable
                .Single(primarySurface.Children.OfType<Border>(), border =>
                    ReferenceEquals(
                        border.Style,
                        window.ToolOptionsBarHost.FindResource("Style.ActionBar.Divider")));
            double dividerRight = colourDividerBorder
                .TranslatePoint(
                    new Point(colourDividerBorder.ActualWidth, 0),
                    primarySurface).X;
            double expandLeft = expandButton
                .TranslatePoint(new Point(0, 0), primarySurface).X;
            // The expand toggle must be the last child of the primary row and begin no more than 5
            // px after the divider's right edge.
            Require(
                ReferenceEquals(primarySurface.Children[^1], expandButton) &&
                expandLeft - dividerRight <= 5,
                "The Pen controls left a dead gap before the expand action instead of forming one centred compact group.");
            // The compact swatch role is 22 × 22, with margin 5,0,3,0 and corner radius 5,
            // focusable and without any text. The same values are required later of the Brush,
            // Highlighter and Eyedropper swatches.
            Require(
                AreClose(colourSwatch.Width, colourSwatch.Height) &&
                AreClose(colourSwatch.Width, 22) &&
                colourSwatch.Margin == new Thickness(5, 0, 3, 0) &&
                colourSwatch.CornerRadius == new CornerRadius(5) &&
                colourSwatch.Focusable &&
                FindVisualDescendants<TextBlock>(colourSwatch).Count == 0,
                "The Pen colour control does not use the shared accessible compact swatch role.");

            // Turning Smart colour on here means the picker's checkbox must start checked, so
            // unchecking it inside the callback can be seen in three places: the view model, this
            // context and the persisted preferences.
            var context = viewModel.PenBrushDetails;
            context.SmartColor = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.PenSmartColor &&
                context.SmartColor &&
                UserPreferencesService.Current.PenSmartColor,
                "The canonical Smart colour state could not be prepared for the colour-popout probe.");
            // These flags start false and are set only inside the dispatcher callback below. If
            // the callback never runs or throws part-way, the flags it did not reach stay false
            // and the combined check after the swatch click fails. alphaPickerCaptureCompleted is
            // set only as the callback's final step.
            bool alphaPickerCaptureCompleted = false;
            bool pickerMatchesActionBarChrome = false;
            bool pickerHasTail = false;
            bool pickerOpacityIsInline = false;
            bool pickerEyedropperIsInHeader = false;
            bool pickerPaletteTabsAreLive = false;
            bool pickerCustomSwatchesAreLive = false;
            bool pickerSwatchesAreSquare = false;
            bool pickerSolidPaletteHasThreeRows = false;
            bool pickerSavedSwatchesAreScrollable = false;
            bool pickerGradientEditingIsLive = false;
            bool pickerSmartColourOptionIsLive = false;
            // The board's gradient count before the picker opens. The picker's gradient edits must
            // leave exactly one extra gradient of three stops on the board, which the combined
            // check verifies.
            int originalBoardGradientCount = viewModel.Board.ColorGradientPaletteArgb.Count;

            // Prove deterministic sampled interpolation directly before the UI mutates
            // the temporary Pen.
            Require(
                ColorPickerWindow.SampleGradient(
                    new[] { Colors.Red, Colors.Blue },
                    0.5) == Color.FromRgb(128, 0, 128),
                "The gradient palette did not interpolate a real selectable colour.");

            // The callback is queued at ApplicationIdle before the swatch click that opens the
            // picker, so it runs once the picker exists. It closes the picker itself, and the
            // outer code reads its flags only after the click and WaitForDispatcherIdle.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // Single requires exactly one ColorPickerWindow among the application's windows; a
                // leftover picker from an earlier step would make this throw.
                var picker = Application.Current.Windows
                    .OfType<ColorPickerWindow>()
                    .Single();
                picker.UpdateLayout();
                // The named parts are fetched with direct casts, so a name change or a different
                // element type throws an InvalidCastException or NullReferenceException inside the
                // callback, leaving the flags false.
                var pickerChrome = (EditorPopupChrome)picker.FindName("PickerChrome");
                FrameworkElement surface = pickerChrome.ShadowHost;
                var backgroundSurface = pickerChrome.Surface;
                var tail = pickerChrome.AnchorTail!;
                var pickerHeader = (Grid)picker.FindName("PickerHeader");
                var smartColour = FindSingle<CheckBox>(picker, "ColorPicker.SmartColour");
                var valueRow = (Grid)picker.FindName("ValueRow");
                var hex = (EditorTextBox)picker.FindName("HexBox");
                var alphaGroup = (StackPanel)picker.FindName("AlphaInlineGroup");
                var eyedropper = (Button)picker.FindName("EyedropperButton");
                var defaultTabButton = (RadioButton)picker.FindName("DefaultSwatchesTab");
                var customTabButton = (RadioButton)picker.FindName("CustomSwatchesTab");
                var gradientTabButton = (RadioButton)picker.FindName("GradientSwatchesTab");
                var addButton = (Button)picker.FindName("AddSwatchButton");
                var removeButton = (Button)picker.FindName("RemoveSwatchButton");
                var swatchContentHost = (Grid)picker.FindName("SwatchContentHost");
                var swatchScrollViewer = (ScrollViewer)picker.FindName("SwatchScrollViewer");
                var swatchPanel = (UniformGrid)picker.FindName("SwatchPanel");
                var gradientPanel = (UniformGrid)picker.FindName("GradientPanel");
                var pickerShadow = surface.Effect as DropShadowEffect;
                // The width of the first solid swatch is the reference size that every gradient
                // tile must match.
                double solidSwatchSize = swatchPanel.Children
                    .OfType<FrameworkElement>()
                    .Select(swatch => swatch.ActualWidth)
                    .First();
                // The picker size on the Default tab, compared later with the Gradient and Custom
                // tab sizes to prove that switching tabs never resizes the window.
                var defaultSize = new Size(picker.ActualWidth, picker.ActualHeight);
                // Rows are counted as distinct top offsets rounded to 0.1 px, so sub-pixel layout
                // noise does not create extra rows.
                int solidRowCount = swatchPanel.Children
                    .OfType<FrameworkElement>()
                    .Select(swatch => Math.Round(
                        swatch.TranslatePoint(new Point(0, 0), swatchPanel).Y,
                        1))
                    .Distinct()
                    .Count();
                int solidChildCount = swatchPanel.Children.Count;
                // With 8 columns, 24 swatches fill exactly three rows of eight, and the counted
                // distinct row offsets must agree.
                pickerSolidPaletteHasThreeRows =
                    swatchPanel.Columns == 8 &&
                    solidChildCount == 24 &&
                    solidRowCount == 3;
                // The saved-colour viewport must be 272 × 96 with a 96 max height and an automatic
                // vertical scrollbar. This is combined later with a real scroll test once 32
                // colours have been added.
                bool savedPaletteHasFixedScrollableDepth =
                    AreClose(swatchScrollViewer.Width, 272) &&
                    AreClose(swatchScrollViewer.Height, 96) &&
                    AreClose(swatchScrollViewer.MaxHeight, 96) &&
                    swatchScrollViewer.VerticalScrollBarVisibility == ScrollBarVisibility.Auto &&
                    ReferenceEquals(swatchScrollViewer.Content, swatchContentHost);
                // The picker's inner surface must copy the bar chrome's corner radius, border
                // thickness and colours, and its shadow must match the bar's shadow in direction,
                // blur, depth and opacity within AreClose.
                pickerMatchesActionBarChrome =
                    backgroundSurface.CornerRadius == chrome.CornerRadius &&
                    backgroundSurface.BorderThickness == chrome.BorderThickness &&
                    backgroundSurface.Background is SolidColorBrush pickerBackground &&
                    chrome.Background is SolidColorBrush barBackground &&
                    pickerBackground.Color == barBackground.Color &&
                    backgroundSurface.BorderBrush is SolidColorBrush pickerBorder &&
                    chrome.BorderBrush is SolidColorBrush actionBarBorder &&
                    pickerBorder.Color == actionBarBorder.Color &&
                    pickerShadow is not null &&
                    AreClose(pickerShadow.Direction, shadow.Direction) &&
                    AreClose(pickerShadow.BlurRadius, shadow.BlurRadius) &&
                    AreClose(pickerShadow.ShadowDepth, shadow.ShadowDepth) &&
                    AreClose(pickerShadow.Opacity, shadow.Opacity);
                // The anchor tail must be visible, horizontally centred, at least 19 × 9 px and
                // have geometry.
                pickerHasTail =
                    tail.IsVisible &&
                    tail.HorizontalAlignment == HorizontalAlignment.Center &&
                    tail.ActualWidth >= 19 &&
                    tail.ActualHeight >= 9 &&
                    tail.Data is not null;
                // Opacity counts as inline when its group shares the hex box's parent and grid
                // row, sits in the next column, and the value row shows a "Colour" label while the
                // group shows "Opacity".
                pickerOpacityIsInline =
                    alphaGroup.IsVisible &&
                    alphaGroup.ActualWidth > 0 &&
                    VisualTreeHelper.GetParent(hex) == VisualTreeHelper.GetParent(alphaGroup) &&
                    Grid.GetRow(hex) == Grid.GetRow(alphaGroup) &&
                    Grid.GetColumn(alphaGroup) == Grid.GetColumn(hex) + 1 &&
                    FindVisualDescendants<TextBlock>(valueRow).Any(label => label.Text == "Colour") &&
                    FindVisualDescendants<TextBlock>(alphaGroup).Any(label => label.Text == "Opacity");
                // The eyedropper must be a direct child of the header and must not appear anywhere
                // in the value row.
                pickerEyedropperIsInHeader =
                    eyedropper.IsVisible &&
                    VisualTreeHelper.GetParent(eyedropper) == pickerHeader &&
                    !FindVisualDescendants<Button>(valueRow).Contains(eyedropper);

                // The picker header owns the Smart colour checkbox; clearing it must
                // reach the live Pen model and the persisted preferences.
                bool pickerSmartToggleIsChecked = smartColour.IsVisible &&
                    smartColour.IsChecked == true &&
                    string.Equals(smartColour.Content as string, "Smart colour", StringComparison.Ordinal) &&
                    string.Equals(AutomationProperties.GetName(smartColour), "Use smart colour", StringComparison.Ordinal) &&
                    smartColour.ToolTip is not null &&
                    VisualTreeHelper.GetParent(smartColour) == pickerHeader;
                // SetCurrentValue changes the checkbox value without removing its binding, so the
                // change must flow through that binding to the view model, the context and the
                // preferences for the flag below to become true.
                smartColour.SetCurrentValue(ToggleButton.IsCheckedProperty, false);
                picker.UpdateLayout();
                pickerSmartColourOptionIsLive = pickerSmartToggleIsChecked &&
                    smartColour.IsChecked == false &&
                    !viewModel.PenSmartColor &&
                    !context.SmartColor &&
                    !UserPreferencesService.Current.PenSmartColor;

                // Gradients share the swatch geometry. Add/Remove edit whole gradients,
                // while the last row's own buttons add and remove its stops.
                gradientTabButton.IsChecked = true;
                picker.UpdateLayout();
                bool pickerGradientTabIsActive =
                    gradientPanel.IsVisible &&
                    !swatchPanel.IsVisible &&
                    gradientPanel.Columns == swatchPanel.Columns &&
                    gradientPanel.Children.Count == originalBoardGradientCount;
                var gradientSize = new Size(picker.ActualWidth, picker.ActualHeight);
                // The picker's gradient count is the baseline for the add, remove and add sequence
                // that follows.
                int gradientCountBeforeChanges = picker.GradientPaletteArgb.Count;
                // Every gradient tile must be square and the same width as the solid swatch
                // measured above.
                bool gradientTilesAreSquare = gradientPanel.Children
                    .OfType<FrameworkElement>()
                    .All(tile =>
                        AreClose(tile.ActualWidth, tile.ActualHeight) &&
                        AreClose(tile.ActualWidth, solidSwatchSize));
                // Only the first gradient row is inspected, and it must contain exactly two
                // buttons.
                bool firstGradientRowHasEditButtons = gradientPanel.Children
                    .OfType<Grid>()
                    .Take(1)
                    .SelectMany(row => FindVisualDescendants<Button>(row))
                    .Count() == 2;

                // Finds the one button in a gradient row whose TintedIcon content uses the given
                // icon object. Single throws when there is none or there are several.
                Button GradientRowButton(Grid row, object icon) =>
                    FindVisualDescendants<Button>(row).Single(button =>
                        button.Content is TintedIcon rowIcon &&
                        ReferenceEquals(rowIcon.Source, icon));

                // Raising Click directly goes through the picker's handlers. Counts are traced as
                // N before, N + 1 after Add, N after Remove, and N + 1 after the second Add, which
                // is the extra gradient the outer check expects on the board.
                addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                bool addAppendedGradient =
                    picker.GradientPaletteArgb.Count == gradientCountBeforeChanges + 1 &&
                    gradientPanel.Children.Count == gradientCountBeforeChanges + 1 &&
                    removeButton.IsEnabled;
                removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                bool removeRestoredGradientCount =
                    picker.GradientPaletteArgb.Count == gradientCountBeforeChanges;
                addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                // The hex box is set before the stop edits that follow.
                hex.Text = "#010203";
                picker.UpdateLayout();
                var lastGradientRow = gradientPanel.Children.OfType<Grid>().Last();
                var addStopButton = GradientRowButton(lastGradientRow, Icons.ToolbarAdd);
                // The result is discarded; the call only requires that the new last row holds
                // exactly one Remove-stop button.
                GradientRowButton(lastGradientRow, Icons.ToolbarRemove);
                addStopButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                // A newly added gradient is expected to have two stops: Add stop gives 3, Remove
                // stop gives 2, Add stop gives 3 again. The last row is looked up again before
                // each click rather than reusing lastGradientRow.
                bool addStopReachedThree = picker.GradientPaletteArgb.Last().Count == 3;
                GradientRowButton(gradientPanel.Children.OfType<Grid>().Last(), Icons.ToolbarRemove)
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                bool removeStopLeftTwo = picker.GradientPaletteArgb.Last().Count == 2;
                GradientRowButton(gradientPanel.Children.OfType<Grid>().Last(), Icons.ToolbarAdd)
                    .RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                bool addStopRestoredThree = picker.GradientPaletteArgb.Last().Count == 3;
                pickerGradientEditingIsLive = addAppendedGradient &&
                    removeRestoredGradientCount &&
                    firstGradientRowHasEditButtons &&
                    addStopReachedThree &&
                    removeStopLeftTwo &&
                    addStopRestoredThree;
                // Only the gradient tiles' squareness is recorded here; the solid swatch part is
                // added after the Custom-tab checks below.
                pickerSwatchesAreSquare = gradientTilesAreSquare;
                Render(picker, Path.Combine(outputDirectory, "pen-options-colour-picker-gradients.png"));

                // The Default tab shows the solid swatches only.
                defaultTabButton.IsChecked = true;
                // Switching back to Default is checked together with the earlier gradient-tab
                // result, so both tab transitions feed into one flag.
                picker.UpdateLayout();
                pickerPaletteTabsAreLive =
                    pickerGradientTabIsActive &&
                    defaultTabButton.IsChecked == true &&
                    string.Equals(defaultTabButton.Content as string, "Default", StringComparison.Ordinal) &&
                    swatchPanel.IsVisible &&
                    !gradientPanel.IsVisible;

                // Add saves to the Custom tab; Default swatches cannot be removed. The
                // editor's original hex value is restored afterwards.
                string originalPickerHex = hex.Text;
                // The count comes from the swatch store, which was redirected to the output
                // directory for this run, so the numbers start from that file's contents.
                int swatchCountBeforeChanges = UserColorSwatchStore.Snapshot().Count;
                // Adding 0xff010203 must switch the picker to the Custom tab, show one more swatch
                // than before and enable Remove.
                hex.Text = "#010203";
                addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                bool customTabAfterAdd = customTabButton.IsChecked == true &&
                    string.Equals(customTabButton.Content as string, "Custom", StringComparison.Ordinal) &&
                    swatchPanel.Children.Count == swatchCountBeforeChanges + 1 &&
                    removeButton.IsEnabled;
                // On the Default tab the grid must show exactly the 24 built-in swatches, Remove
                // must be disabled, and the saved colour must still be in the store.
                defaultTabButton.IsChecked = true;
                picker.UpdateLayout();
                bool defaultPaletteRejectsRemove =
                    swatchPanel.Children.Count == solidChildCount &&
                    !removeButton.IsEnabled &&
                    UserColorSwatchStore.Snapshot().Contains(0xff010203u);
                // RaiseEvent delivers Click to handlers even while the button is disabled. This
                // therefore checks that the Remove handler itself leaves the Default palette and
                // the store untouched.
                removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                defaultPaletteRejectsRemove &=
                    swatchPanel.Children.Count == solidChildCount &&
                    UserColorSwatchStore.Snapshot().Contains(0xff010203u);
                customTabButton.IsChecked = true;
                picker.UpdateLayout();
                // The Default, Gradient and Custom sizes must match in width and height within
                // AreClose.
                var customPanelSize = new Size(picker.ActualWidth, picker.ActualHeight);
                bool pickerSizeIsFixed =
                    AreClose(defaultSize.Width, gradientSize.Width) &&
                    AreClose(defaultSize.Height, gradientSize.Height) &&
                    AreClose(defaultSize.Width, customPanelSize.Width) &&
                    AreClose(defaultSize.Height, customPanelSize.Height);
                defaultPaletteRejectsRemove &=
                    swatchPanel.Children.Count == swatchCountBeforeChanges + 1 &&
                    removeButton.IsEnabled;
                // Removing the saved colour from the Custom tab must bring the grid back to the
                // count from before the add.
                removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                picker.UpdateLayout();
                pickerCustomSwatchesAreLive = customTabAfterAdd &&
                    defaultPaletteRejectsRemove &&
                    pickerSizeIsFixed &&
                    customTabButton.IsChecked == true &&
                    swatchPanel.Children.Count == swatchCountBeforeChanges;

                // Fill and fully scroll the fixed saved-colour viewport, then remove the
                // synthetic colours again.
                var syntheticSavedColours = Enumerable.Range(1, 32)
                    .Select(index => 0x80000000u | (uint)(index * 0x010203))
                    .ToArray();
                // Each colour is typed into the hex box before Add. Layout is only updated after
                // the loop, so the scroll measurement sees all 32 added colours at once.
                foreach (uint syntheticSavedColour in syntheticSavedColours)
                {
                    hex.Text = $"#{syntheticSavedColour:X8}";
                    addButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                picker.UpdateLayout();
                swatchScrollViewer.UpdateLayout();
                // Scrolling is proven when the content is taller than the fixed viewport and the
                // scrollable height exceeds 0.1 px.
                pickerSavedSwatchesAreScrollable = savedPaletteHasFixedScrollableDepth &&
                    customTabButton.IsChecked == true &&
                    swatchPanel.Children.Count == swatchCountBeforeChanges + syntheticSavedColours.Length &&
                    swatchScrollViewer.ExtentHeight > swatchScrollViewer.ViewportHeight &&
                    swatchScrollViewer.ScrollableHeight > 0.1;
                // Remove is raised with each synthetic colour in the hex box, newest first, and
                // the count must return to where it started.
                foreach (uint syntheticSavedColour in Enumerable.Reverse(syntheticSavedColours))
                {
                    hex.Text = $"#{syntheticSavedColour:X8}";
                    removeButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                }
                picker.UpdateLayout();
                pickerSavedSwatchesAreScrollable &=
                    swatchPanel.Children.Count == swatchCountBeforeChanges;
                // The hex text saved before the swatch edits is put back, so the picker shows its
                // original value again when it is captured.
                hex.Text = originalPickerHex;
                picker.UpdateLayout();

                // The solid grid must fill the host width within 1 px, and every swatch button
                // must be square and at least 28 px wide.
                pickerSwatchesAreSquare =
                    pickerSwatchesAreSquare &&
                    Math.Abs(swatchPanel.ActualWidth - swatchContentHost.ActualWidth) <= 1 &&
                    swatchPanel.Children.OfType<Button>().All(button =>
                        AreClose(button.ActualWidth, button.ActualHeight) &&
                        button.ActualWidth >= 28);
                // Reflection calls the private instance method SelectGradientPaint with the index
                // of the last gradient, which is the three-stop gradient added above. The
                // null-forgiving operator means a renamed method fails here with a
                // NullReferenceException. The outer check then expects this gradient to be the
                // active Pen paint.
                typeof(ColorPickerWindow)
                    .GetMethod("SelectGradientPaint", BindingFlags.Instance | BindingFlags.NonPublic)!
                    .Invoke(picker, [picker.GradientPaletteArgb.Count - 1]);
                Render(picker, Path.Combine(outputDirectory, "pen-options-colour-picker.png"));
                // Set only after the render, so a capture that throws also leaves this flag false.
                alphaPickerCaptureCompleted = true;
                picker.Close();
            }));
            // The click opens the picker. WaitForDispatcherIdle after it lets the queued callback
            // run to completion before any of its flags are read.
            colourSwatch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            // Besides the callback's flags, the board must hold one more gradient than before, the
            // last one with three stops. The active Pen gradient must also have three stops,
            // painted through a LinearGradientBrush.
            Require(
                alphaPickerCaptureCompleted &&
                pickerMatchesActionBarChrome &&
                pickerHasTail &&
                pickerOpacityIsInline &&
                pickerEyedropperIsInHeader &&
                pickerPaletteTabsAreLive &&
                pickerCustomSwatchesAreLive &&
                pickerSwatchesAreSquare &&
                pickerSolidPaletteHasThreeRows &&
                pickerSavedSwatchesAreScrollable &&
                pickerGradientEditingIsLive &&
                pickerSmartColourOptionIsLive &&
                viewModel.Board.ColorGradientPaletteArgb.Count ==
                    originalBoardGradientCount + 1 &&
                viewModel.Board.ColorGradientPaletteArgb.Last().Count == 3 &&
                viewModel.ActivePenGradientArgb is { Count: 3 } &&
                viewModel.PenColorBrush is LinearGradientBrush,
                $"The colour picker did not match the shared action-bar or palette contract. " +
                $"chrome={pickerMatchesActionBarChrome}, tail={pickerHasTail}, opacity={pickerOpacityIsInline}, " +
                $"header={pickerEyedropperIsInHeader}, tabs={pickerPaletteTabsAreLive}, custom={pickerCustomSwatchesAreLive}, " +
                $"square={pickerSwatchesAreSquare}, rows={pickerSolidPaletteHasThreeRows}, scroll={pickerSavedSwatchesAreScrollable}, " +
                $"gradient={pickerGradientEditingIsLive}, smart={pickerSmartColourOptionIsLive}.");

            // Both flyout buttons are looked up by AutomationId inside the Pen sub-tool host. The
            // Brush entry uses ToolRail.Brush.
            var freehandModeButton = FindSingle<RadioButton>(
                window.PenSubToolHost,
                "ToolRail.Brush");
            var eraserModeButton = FindSingle<RadioButton>(
                window.PenSubToolHost,
                "ToolRail.Pen.Mode.Eraser");
            // The gap is the flyout's left edge minus the rail's right edge, both in root
            // coordinates. Example: a rail at x = 12 with width 48 ends at 60, and a flyout at 68
            // gives the expected 8 px, within 7.5–8.5.
            Point railTopLeft = window.ToolRailHost.TranslatePoint(
                new Point(0, 0),
                root);
            Point flyoutTopLeft = window.PenSubToolHost.TranslatePoint(new Point(0, 0), root);
            double railRight = railTopLeft.X + window.ToolRailHost.ActualWidth;
            double flyoutGap = flyoutTopLeft.X - railRight;
            var flyoutShell = window.PenSubToolHost.Surface.CornerRadius;
            Require(
                flyoutGap is >= 7.5 and <= 8.5,
                $"The Pen flyout did not clear the parent action rail by the expected 8 px gap ({flyoutGap:0.##} px).");
            // All four corner radii must equal the top-left radius, which must be at least 7.
            Require(
                flyoutShell.TopLeft >= 7 &&
                AreClose(flyoutShell.TopLeft, flyoutShell.TopRight) &&
                AreClose(flyoutShell.TopLeft, flyoutShell.BottomRight) &&
                AreClose(flyoutShell.TopLeft, flyoutShell.BottomLeft),
                "The Pen flyout is not fully rounded on all four corners.");

            // The grip reveals its secondary controls only while expanded and returns
            // to the compact height immediately when collapsed.
            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // These expanded measurements go into the report, and the expanded chrome width is the
            // upper bound for the selected-stroke bar later.
            double expandedHeight = window.ToolOptionsBarHost.ActualHeight;
            double expandedChromeWidth = chrome.ActualWidth;
            double expandedCentreDelta = HorizontalCentreDelta(
                FindSingle<WrapPanel>(penOptions, "ToolOptions.Pen.ExpandedSurface"),
                chrome);
            // Expansion must add at least 28 px, for example a 46 px bar must reach 74 px. The
            // expanded row must also be centred within 1.5 px, and Opacity, Smoothing and Join
            // must be visible.
            Require(
                expandedHeight >= collapsedOptionsHeight + 28 &&
                moreSettings.IsVisible &&
                opacityScrub.IsVisible &&
                smoothingScrub.IsVisible &&
                joinScrub.IsVisible &&
                Math.Abs(expandedCentreDelta) <= 1.5,
                "Expanding the bottom action bar did not grow it and reveal Opacity, Smoothing, and Join.");
            // This is the same icon element captured while collapsed; only its Source may change.
            Require(
                ReferenceEquals(expandIcon.Source, Icons.ToolbarChevronDown),
                "The expanded action-bar control did not switch to the Outliner-style down chevron.");
            // All five labels must be visible at once, with Opacity written as "Opacity %".
            var expectedExpandedLabels = new HashSet<string>(StringComparer.Ordinal)
            {
                "Pen",
                "Size",
                "Opacity %",
                "Smoothing",
                "Join"
            };
            var expandedLabels = FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
                .Where(label => label.IsVisible && !string.IsNullOrWhiteSpace(label.Text))
                .Select(label => label.Text!)
                .ToHashSet(StringComparer.Ordinal);
            Require(
                expectedExpandedLabels.IsSubsetOf(expandedLabels),
                "The expanded Pen action bar did not expose its full secondary control set.");
            // Index 0 is Size, 1 Opacity, 2 Smoothing and 3 Join, all measured in chrome
            // coordinates. Opacity must sit at least 28 px below Size, on the continuation row,
            // while Opacity, Smoothing and Join share one row within 2 px.
            var expandedLabelCentreYs = new[]
            {
                sizeScrub,
                opacityScrub,
                smoothingScrub,
                joinScrub
            }
            .Select(control => control.TranslatePoint(
                new Point(0, control.ActualHeight * 0.5),
                chrome).Y)
            .ToArray();
            Require(
                expandedLabelCentreYs[1] - expandedLabelCentreYs[0] >= 28 &&
                Math.Abs(expandedLabelCentreYs[1] - expandedLabelCentreYs[2]) <= 2 &&
                Math.Abs(expandedLabelCentreYs[2] - expandedLabelCentreYs[3]) <= 2,
                "Expanded Pen controls did not align within their primary and continuation rows.");
            // The value returned is only stored in the report; the wide and narrow screenshot
            // names in the report's list belong to this step and its Highlighter counterpart.
            var responsivePen = ValidateResponsiveExpandedPen(window, root, outputDirectory);

            // Exercise live bindings from every primary control.
            context.ColorArgb = 0xff336699;
            // The colour is first set on the context as opaque 0xff336699, then the Opacity field
            // is set to 50. The checks expect the stored ARGB 0x80336699: 50 % of 255 is 127.5,
            // and the alpha expected is 0x80 = 128.
            SetBoundValue(sizeScrub, EditorScrubBox.ValueProperty, 11.5);
            SetBoundValue(opacityScrub, EditorScrubBox.ValueProperty, 50.0);
            SetBoundValue(smoothingScrub, EditorScrubBox.ValueProperty, 0.42);
            SetBoundValue(joinScrub, EditorScrubBox.ValueProperty, 22.0);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // Smart colour was cleared through the picker checkbox and must still be off after the
            // field edits.
            Require(
                !viewModel.PenSmartColor && !context.SmartColor,
                "The Smart colour toggle did not update the canonical Pen context.");
            Require(
                viewModel.PenColorArgb == 0x80336699 &&
                context.ColorArgb == 0x80336699,
                $"Pen colour/opacity binding produced #{viewModel.PenColorArgb:X8} instead of #{0x80336699:X8}.");
            Require(
                AreClose(viewModel.PenWidthPx, 11.5) &&
                AreClose(context.WidthPx, 11.5),
                "The Size scrub field did not update the canonical Pen width.");
            Require(
                AreClose(viewModel.PenSmoothing, 0.42) &&
                AreClose(context.Smoothing, 0.42),
                "The Smoothing scrub field did not update the canonical Pen smoothing.");
            Require(
                AreClose(viewModel.PenJoinTolerancePx, 22.0) &&
                AreClose(context.JoinTolerancePx, 22.0),
                "The Join scrub field did not update the canonical endpoint radius.");
            // Every edited value must also appear in the preferences, which the fresh
            // MainViewModel near the end is expected to reload.
            Require(
                UserPreferencesService.Current.PenColorArgb == 0x80336699 &&
                UserPreferencesService.Current.PenSmartColor == false &&
                AreClose(UserPreferencesService.Current.PenWidthPx, 11.5) &&
                AreClose(UserPreferencesService.Current.PenSmoothing, 0.42) &&
                AreClose(UserPreferencesService.Current.PenJoinTolerancePx, 22.0),
                "The Pen bar changes did not reach the persisted preference model.");
            // The swatch must show the half-alpha colour through a SolidColorBrush, not the opaque
            // colour typed earlier.
            Require(
                colourSwatch.Background is SolidColorBrush pickerSwatchBrush &&
                pickerSwatchBrush.Color == Color.FromArgb(0x80, 0x33, 0x66, 0x99),
                $"The colour swatch did not refresh to the authored Pen colour (actual {colourSwatch.Background}).");

            Render(root, Path.Combine(outputDirectory, "pen-options-freehand-expanded.png"));

            // Collapsing must return the bar to within 1 px of the compact height and switch the
            // icon back to the right chevron without any further user action.
            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            Require(
                Math.Abs(window.ToolOptionsBarHost.ActualHeight - collapsedOptionsHeight) <= 1 &&
                !moreSettings.IsVisible &&
                !joinScrub.IsVisible &&
                ReferenceEquals(expandIcon.Source, Icons.ToolbarChevronRight),
                "Collapsing the action bar did not restore its compact height and hide Join immediately.");
            Render(root, Path.Combine(outputDirectory, "pen-options-freehand.png"));

            // Checking the nested Brush entry must turn off Pen and Eraser while keeping the Pen
            // family marked active.
            SetBoundValue(freehandModeButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            Require(
                viewModel.BoardBrushToolEnabled &&
                !viewModel.PenToolEnabled &&
                !viewModel.EraserToolEnabled,
                "The nested Brush did not become the mutually exclusive active Pen-family tool.");
            // While Brush is active, the primary Pen rail button must be unchecked and the flyout
            // must stay open, with the sub-tool name reported as "Brush".
            Require(
                viewModel.IsPenToolGroupActive &&
                !viewModel.IsPrimaryPenControlActive &&
                window.PenToolButton.IsChecked == false &&
                freehandModeButton.IsChecked == true &&
                window.PenSubToolHost.Visibility == Visibility.Visible &&
                string.Equals(viewModel.PenSubToolName, "Brush", StringComparison.Ordinal),
                "Brush did not exclusively highlight itself while keeping the Pen-family flyout visible.");
            Require(
                !viewModel.IsPenFreehandSubToolActive &&
                !viewModel.IsPenHighlighterSubToolActive,
                "A Pen ink mode remained active while the nested Brush was selected.");
            // Brush is board ink rather than a general selection; the dedicated raster-brush
            // inspector owns its brush and colour authoring.
            var brushOptions = FindSingle<RasterBrushOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.RasterBrush");
            var brushColourSwatch = FindSingle<EditorColorSwatch>(
                brushOptions,
                "ToolOptions.Raster.ColourSwatch");
            var brushPrimaryPicker = FindSingle<ToggleButton>(
                brushOptions,
                "ToolOptions.Raster.BrushPicker");
            // Brush must get its own bar content type under the Brush tool id, with a visible
            // brush picker and the same 22 px compact swatch contract as Pen.
            Require(
                viewModel.ToolOptionsBar is { IsVisible: true, ToolId: ToolDetailsId.Brush } &&
                viewModel.ToolOptionsBar.Content is RasterBrushOptionsBarContext &&
                window.ToolOptionsBarHost.Visibility == Visibility.Visible &&
                brushPrimaryPicker.IsVisible &&
                AreClose(brushColourSwatch.Width, brushColourSwatch.Height) &&
                AreClose(brushColourSwatch.Width, 22) &&
                brushColourSwatch.Margin == new Thickness(5, 0, 3, 0) &&
                brushColourSwatch.CornerRadius == new CornerRadius(5) &&
                FindVisualDescendants<TextBlock>(brushColourSwatch).Count == 0 &&
                brushColourSwatch.Focusable,
                "Brush did not expose its shared bottom settings bar with the accessible compact colour swatch.");
            Render(root, Path.Combine(outputDirectory, "pen-options-brush.png"));

            // Checking the Highlighter sub-tool turns Pen back on in Highlighter mode, while the
            // primary Pen button remains unchecked.
            SetBoundValue(window.PenHighlighterSubToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // Highlighter reuses the same canonical Pen state but only advertises the
            // compact active surface required for visible screen-width translucent ink.
            penOptions = FindSingle<PenToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Pen");
            // The Highlighter bar is inspected through fresh lookups. All the references from the
            // Pen steps are replaced, including the expand icon.
            primarySurface = FindSingle<WrapPanel>(penOptions, "ToolOptions.Pen.PrimarySurface");
            colourSwatch = FindSingle<EditorColorSwatch>(penOptions, "ToolOptions.Pen.Colour");
            sizeScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Size");
            opacityScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Opacity");
            smoothingScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Smoothing");
            joinScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.JoinRadius");
            expandButton = FindSingle<ToggleButton>(penOptions, "ToolOptions.Pen.Expand");
            moreSettings = FindSingle<Border>(penOptions, "ToolOptions.Pen.MoreSettings");
            expandIcon = Enumerable.Single(FindVisualDescendants<TintedIcon>(expandButton));

            // The centring result of the Highlighter's primary row is kept for the report only.
            double highlighterCentreDelta = HorizontalCentreDelta(primarySurface, chrome);
            Require(
                viewModel.PenToolEnabled &&
                viewModel.PenHighlighter &&
                context.IsHighlighterMode &&
                !viewModel.BoardBrushToolEnabled &&
                !viewModel.EraserToolEnabled &&
                !viewModel.IsPrimaryPenControlActive &&
                window.PenToolButton.IsChecked == false &&
                window.PenSubToolHost.Visibility == Visibility.Visible,
                "Highlighter did not exclusively highlight itself while keeping the Pen-family flyout visible.");
            // Title and icon come from the options bar descriptor, and the icon is compared by
            // reference with Icons.ToolHighlighter.
            Require(
                string.Equals(viewModel.ToolOptionsBar.Title, "Highlighter", StringComparison.Ordinal) &&
                ReferenceEquals(viewModel.ToolOptionsBar.IconData, Icons.ToolHighlighter),
                "The shared options chrome did not adopt the Highlighter identity.");
            var highlighterLabels = FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
                .Where(label => label.IsVisible && !string.IsNullOrWhiteSpace(label.Text))
                .Select(label => label.Text!)
                .ToHashSet(StringComparer.Ordinal);
            // The compact Highlighter labels must include the tool name and "Size", and must not
            // show "Screen px", "Join" or any text ending in a colon.
            Require(
                new[] { "Highlighter", "Size" }.All(highlighterLabels.Contains) &&
                !highlighterLabels.Contains("Screen px") &&
                !highlighterLabels.Contains("Join") &&
                !highlighterLabels.Any(label => label.EndsWith(":", StringComparison.Ordinal)),
                "The compact Highlighter action bar did not keep its secondary controls hidden.");
            Require(
                FindVisualDescendants<TextBlock>(window.ToolOptionsBarHost)
                    .Where(label => label.IsVisible && label.Text is "Highlighter" or "Size")
                    .All(label => label.FontSize >= 13),
                "A Highlighter options name label is still smaller than the value-field typography.");
            // The context must allow colour editing but not combined colour and opacity editing.
            // That means the swatch stays enabled while the Opacity and Smoothing fields stay
            // hidden.
            Require(
                context.CanEditColor && !context.CanEditColorAndOpacity &&
                colourSwatch.IsVisible && colourSwatch.IsEnabled &&
                !opacityScrub.IsVisible && !smoothingScrub.IsVisible &&
                chrome.ActualWidth - BoundsIn(primarySurface, chrome).Right <= 10,
                "Highlighter did not expose its editable colour square while keeping opacity and smoothing out of the compact capsule.");
            Require(
                AreClose(colourSwatch.Width, colourSwatch.Height) &&
                AreClose(colourSwatch.Width, 22) &&
                colourSwatch.Margin == new Thickness(5, 0, 3, 0) &&
                colourSwatch.CornerRadius == new CornerRadius(5) &&
                FindVisualDescendants<TextBlock>(colourSwatch).Count == 0 &&
                !highlighterLabels.Contains("Colour"),
                "The Highlighter colour control does not match the bare Text, Shape, and Pen colour square.");
            Require(
                !joinScrub.IsVisible && !moreSettings.IsVisible &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartColour") &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartSizing"),
                "A Highlighter secondary setting leaked into the compact bottom action bar.");

            // Highlighter colour is normalized to its fixed alpha and stored apart from
            // the Pen colour.
            context.ColorArgb = 0xff55c7e8;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            // The opaque input 0xff55c7e8 must be stored as 0x6655c7e8. 0x66 is 102, and 102 / 255
            // = 0.40, the opacity the later Highlighter check expects.
            Require(
                viewModel.PenHighlighterColorArgb == 0x6655c7e8 &&
                viewModel.ActivePenColorArgb == 0x6655c7e8 &&
                context.ColorArgb == 0x6655c7e8 &&
                // The Pen colour remains untouched by a Highlighter-colour edit.
                viewModel.PenColorArgb == 0x80336699 &&
                UserPreferencesService.Current.PenHighlighterColorArgb == 0x6655c7e8,
                "Highlighter colour did not normalize to its fixed alpha, persist independently, and become the active ink colour.");
            // The Highlighter swatch must show the normalised colour, not the opaque value that
            // was assigned.
            Require(
                colourSwatch.Background is SolidColorBrush highlighterSwatchBrush &&
                highlighterSwatchBrush.Color == Color.FromArgb(0x66, 0x55, 0xc7, 0xe8),
                $"The Highlighter colour square did not refresh to the authored colour (actual {colourSwatch.Background}).");

            // A recoloured Highlighter stroke keeps its semantic identity when selected,
            // and an explicit Pen stroke is never mistaken for a Highlighter.
            var temporaryHighlighterStroke = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                40,
                20,
                false,
                false,
                false,
                null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                StrokeColorArgb = 0x6655c7e8,
                StrokeInkKind = ImageItemViewModel.PenStrokeInkKind.Highlighter
            };
            // A temporary Highlighter stroke is added and selected, then recoloured to 0x66010203
            // after selection, so the title and icon must come from StrokeInkKind rather than from
            // the colour.
            viewModel.Board.Add(temporaryHighlighterStroke, false, false);
            viewModel.Board.ReplaceSelectionWithSingleItem(temporaryHighlighterStroke);
            temporaryHighlighterStroke.StrokeColorArgb = 0x66010203;
            Require(
                string.Equals(
                    SelectionOptionsBarContext.ResolveTitle(viewModel),
                    "Highlighter stroke",
                    StringComparison.Ordinal) &&
                ReferenceEquals(
                    SelectionOptionsBarContext.ResolveIcon(viewModel),
                    Icons.ToolHighlighter),
                "A recoloured Highlighter stroke lost its semantic title or icon when selected.");
            // Each temporary stroke is removed right after its check, so it cannot affect later
            // selection or title checks.
            viewModel.Board.Remove(temporaryHighlighterStroke, false);
            // This stroke uses a translucent yellow but is marked as Pen ink, and it must resolve
            // to "Pen stroke" with the Pen icon.
            var explicitPenStroke = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                40,
                20,
                false,
                false,
                false,
                null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                StrokeColorArgb = 0x66ffe34d,
                StrokeInkKind = ImageItemViewModel.PenStrokeInkKind.Pen
            };
            viewModel.Board.Add(explicitPenStroke, false, false);
            viewModel.Board.ReplaceSelectionWithSingleItem(explicitPenStroke);
            Require(
                string.Equals(
                    SelectionOptionsBarContext.ResolveTitle(viewModel),
                    "Pen stroke",
                    StringComparison.Ordinal) &&
                ReferenceEquals(
                    SelectionOptionsBarContext.ResolveIcon(viewModel),
                    Icons.ToolPen),
                "An explicit Pen stroke using the legacy yellow paint was misidentified as a Highlighter.");
            viewModel.Board.Remove(explicitPenStroke, false);

            // These compact Highlighter metrics are kept for the report and for the width
            // allowance below.
            double compactHighlighterHeight = window.ToolOptionsBarHost.ActualHeight;
            double compactHighlighterWidth = chrome.ActualWidth;
            double titleWidthBeforeHighlighter = header.ActualWidth;
            // The allowance is twice the header's growth since Pen. Example: a header growing from
            // 60 to 90 px allows 60 px, so a Pen chrome of 200 px permits up to 200 + 60 + 3 = 263
            // px.
            double measuredExtraTitleWidth =
                Math.Max(0, titleWidthBeforeHighlighter - collapsedTitleWidth) * 2;
            Require(
                compactHighlighterWidth <= collapsedChromeWidth + measuredExtraTitleWidth + 3,
                $"The Highlighter capsule did not remain compact after accounting for its longer tool name " +
                $"({compactHighlighterWidth:0.#} vs {collapsedChromeWidth:0.#} px).");
            Render(root, Path.Combine(outputDirectory, "pen-options-highlighter.png"));

            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            double expandedHighlighterHeight = window.ToolOptionsBarHost.ActualHeight;
            double expandedHighlighterWidth = chrome.ActualWidth;
            double expandedHighlighterCentreDelta = HorizontalCentreDelta(
                FindSingle<WrapPanel>(penOptions, "ToolOptions.Pen.ExpandedSurface"),
                chrome);
            // Expanded Highlighter must grow by at least 28 px, show Join and keep the swatch,
            // hide Opacity and Smoothing, centre within 1.5 px, and show the down chevron.
            Require(
                expandedHighlighterHeight >= compactHighlighterHeight + 28 &&
                moreSettings.IsVisible &&
                colourSwatch.IsVisible &&
                joinScrub.IsVisible &&
                !opacityScrub.IsVisible && !smoothingScrub.IsVisible &&
                Math.Abs(expandedHighlighterCentreDelta) <= 1.5 &&
                ReferenceEquals(expandIcon.Source, Icons.ToolbarChevronDown),
                "Expanded Highlighter settings did not reveal Join while retaining the colour square and hiding Pen-only controls.");
            var responsiveHighlighter = ValidateResponsiveExpandedHighlighter(window, root, outputDirectory);
            // Size 31 and Smart sizing off must reach the Highlighter-specific view model and
            // preference fields, while the normalised colour, the 0.40 opacity and a smoothing of
            // 0 stay unchanged.
            SetBoundValue(sizeScrub, EditorScrubBox.ValueProperty, 31.0);
            context.HighlighterSmartSizing = false;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            Require(
                AreClose(viewModel.PenHighlighterWidthPx, 31) &&
                viewModel.PenHighlighterSmartSizing == false &&
                context.HighlighterSmartSizing == false &&
                UserPreferencesService.Current.PenHighlighterSmartSizing == false &&
                viewModel.PenHighlighterColorArgb == 0x6655c7e8 &&
                viewModel.ActivePenColorArgb == 0x6655c7e8 &&
                context.ColorArgb == 0x6655c7e8 &&
                AreClose(context.Opacity, 0.40) &&
                AreClose(context.Smoothing, 0),
                "The Highlighter-specific bar state did not preserve its independent colour, fixed alpha, and sizing contract.");
            Render(
                root,
                Path.Combine(outputDirectory, "pen-options-highlighter-expanded.png"));

            // The Highlighter bar is collapsed again before Eraser is selected.
            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // Selecting Eraser in the flyout must turn off Pen, Brush and both Pen ink sub-modes.
            SetBoundValue(eraserModeButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            Require(
                viewModel.EraserToolEnabled &&
                !viewModel.PenToolEnabled &&
                !viewModel.BoardBrushToolEnabled &&
                !viewModel.IsPenFreehandSubToolActive &&
                !viewModel.IsPenHighlighterSubToolActive,
                "The Pen flyout Eraser did not become the mutually exclusive active Pen-family mode.");
            Require(
                !viewModel.IsPrimaryPenControlActive &&
                window.PenToolButton.IsChecked == false &&
                window.PenSubToolHost.Visibility == Visibility.Visible,
                "Eraser did not exclusively highlight itself while keeping the Pen-family flyout visible.");
            var eraserOptions = FindSingle<EraserToolOptionsBarView>(window.ToolOptionsBarHost, "ToolOptions.Eraser");
            var eraserScrub = FindSingle<EditorScrubBox>(eraserOptions, "ToolOptions.Eraser.Size");
            var eraserSurface = FindSingle<StackPanel>(eraserOptions, "ToolOptions.Eraser.PrimarySurface");
            var eraserLabels = FindVisualDescendants<TextBlock>(eraserOptions)
                .Where(label => label.IsVisible && !string.IsNullOrWhiteSpace(label.Text))
                .Select(label => label.Text!)
                .ToArray();
            // The Eraser bar's content must be its primary surface itself, with no expand or
            // more-settings parts, exactly one visible label "Size", and no more than 1 px taller
            // than the compact Pen bar.
            Require(
                viewModel.ToolOptionsBar is { IsVisible: true, ToolId: ToolDetailsId.Eraser } &&
                viewModel.ToolOptionsBar.Content is EraserOptionsBarContext &&
                window.ToolOptionsBarHost.Visibility == Visibility.Visible &&
                viewModel.DetailsContext is not ToolDetailsContext { ToolId: ToolDetailsId.Eraser } &&
                ReferenceEquals(eraserOptions.Content, eraserSurface) &&
                !HasAutomationId(eraserOptions, "ToolOptions.Eraser.Expand") &&
                !HasAutomationId(eraserOptions, "ToolOptions.Eraser.MoreSettings") &&
                eraserLabels.SequenceEqual(new[] { "Size" }, StringComparer.Ordinal) &&
                window.ToolOptionsBarHost.ActualHeight <= collapsedOptionsHeight + 1,
                "Eraser did not move from the sidebar Details panel into the shared bottom context bar.");
            // The content object is held so that the check below can prove that a view-model
            // change updates the existing surface instead of replacing it.
            var eraserOptionsContent = viewModel.ToolOptionsBar.Content;
            viewModel.EraserDiameterPx = 72.0;
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                ReferenceEquals(eraserOptionsContent, viewModel.ToolOptionsBar.Content) &&
                AreClose(eraserScrub.Value, 72.0),
                "A programmatic Eraser size change rebuilt the options surface or failed to reach its retained binding.");
            // A field edit of 48 must reach both the view model and the preferences; the reload
            // check near the end expects this 48.
            SetBoundValue(eraserScrub, EditorScrubBox.ValueProperty, 48.0);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            Require(
                AreClose(viewModel.EraserDiameterPx, 48.0) &&
                AreClose(UserPreferencesService.Current.EraserDiameterPx, 48.0),
                "The Eraser size control did not update the live cursor and persisted preference state.");
            Render(root, Path.Combine(outputDirectory, "pen-options-eraser.png"));

            // Returning to Pen restores the Pen bar's independent canonical state from
            // the Eraser surface.
            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            // Returning to Pen brings back the Pen bar, so the controls are looked up again.
            penOptions = FindSingle<PenToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Pen");
            colourSwatch = FindSingle<EditorColorSwatch>(penOptions, "ToolOptions.Pen.Colour");
            sizeScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Size");
            opacityScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Opacity");
            smoothingScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Smoothing");
            // The primary Pen button must restore plain Pen in freehand mode, with Highlighter off
            // and the sub-tool name back to "Pen".
            Require(
                viewModel.PenToolEnabled &&
                !viewModel.BoardBrushToolEnabled &&
                !viewModel.EraserToolEnabled &&
                !viewModel.PenHighlighter &&
                viewModel.IsPenFreehandSubToolActive &&
                context.IsFreehandMode &&
                string.Equals(viewModel.PenSubToolName, "Pen", StringComparison.Ordinal),
                "The primary Pen control did not restore canonical Pen from the active family sub-tool.");
            // The alpha 0x80 set earlier reads back as 128 / 255 × 100 = 50.196…, which is why
            // Opacity is compared with that value instead of 50. The Highlighter colour must stay
            // untouched.
            Require(
                AreClose(sizeScrub.Value, 11.5) &&
                AreClose(opacityScrub.Value, 50.19607843137255) &&
                AreClose(smoothingScrub.Value, 0.42) &&
                viewModel.PenColorArgb == 0x80336699 &&
                viewModel.ActivePenColorArgb == 0x80336699 &&
                context.ColorArgb == 0x80336699 &&
                viewModel.PenHighlighterColorArgb == 0x6655c7e8 &&
                colourSwatch.Background is SolidColorBrush restoredPenBrush &&
                restoredPenBrush.Color == Color.FromArgb(0x80, 0x33, 0x66, 0x99),
                "Returning from Highlighter did not restore the independent Pen settings in the bar.");
            // The Pen chrome must be at least as wide as the first compact Pen chrome, less 1 px.
            Require(
                string.Equals(viewModel.ToolOptionsBar.Title, "Pen", StringComparison.Ordinal) &&
                chrome.ActualWidth >= collapsedChromeWidth - 1,
                "Returning to Pen did not restore the full Pen capsule identity and width.");
            Render(root, Path.Combine(outputDirectory, "pen-options-pen-restored.png"));

            // Seed one gradient stroke and select it while Pen stays active, then switch
            // to Select so the bar edits the selected stroke.
            var strokeObject = new ImageItemViewModel(
                string.Empty,
                new FileStamp(0, 0),
                160,
                40,
                false,
                false,
                false,
                null)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Stroke,
                Name = "Action bar transition stroke"
            };
            // The stroke takes the last board gradient, which is the three-stop gradient added
            // through the picker, and it must render with a LinearGradientBrush.
            strokeObject.SetStrokeLocalPoints([new Point(0, 0), new Point(80, 20), new Point(160, 0)]);
            strokeObject.SetStrokeGradient(viewModel.Board.ColorGradientPaletteArgb[^1]);
            Require(
                strokeObject.HasStrokeGradient &&
                strokeObject.StrokeGradientArgb.Count == 3 &&
                strokeObject.StrokeColorBrush is LinearGradientBrush,
                "The selected Pen gradient did not become renderable stroke paint.");
            // The stroke is selected while Pen is still active, and after Refresh the bar must
            // remain the Pen bar, so a selection alone does not replace the active tool's bar.
            viewModel.Board.Add(strokeObject, false, false);
            viewModel.Board.ReplaceSelectionWithSingleItem(strokeObject);
            viewModel.ToolOptionsBar.Refresh();
            Require(
                viewModel.ToolOptionsBar.ToolId == ToolDetailsId.Pen,
                "Selecting a stroke displaced the active Pen action bar before the tool switch.");

            // Clicking the Select rail button is raised directly as a Click event; Refresh then
            // rebuilds the bar for the selection.
            window.SelectToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            viewModel.ToolOptionsBar.Refresh();
            Layout(root, 1500, 920);

            penOptions = FindSingle<PenToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Pen");
            colourSwatch = FindSingle<EditorColorSwatch>(penOptions, "ToolOptions.Pen.Colour");
            sizeScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Size");
            opacityScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Opacity");
            smoothingScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.Smoothing");
            joinScrub = FindSingle<EditorScrubBox>(penOptions, "ToolOptions.Pen.JoinRadius");
            expandButton = FindSingle<ToggleButton>(penOptions, "ToolOptions.Pen.Expand");
            moreSettings = FindSingle<Border>(penOptions, "ToolOptions.Pen.MoreSettings");

            // Keep this surface's compact height for the visual selected-stroke probe.
            double collapsedSelectionHeight = window.ToolOptionsBarHost.ActualHeight;
            // With Select active, the bar uses the Selection id and titles itself "Pen stroke",
            // while its content is the same context instance used by Pen, now in its
            // editing-selection state.
            Require(
                !viewModel.PenToolEnabled &&
                viewModel.IsSelectionToolActive &&
                context.IsEditingSelection &&
                viewModel.ToolOptionsBar is
                {
                    IsVisible: true,
                    ToolId: ToolDetailsId.Selection,
                    Title: "Pen stroke"
                } &&
                ReferenceEquals(viewModel.ToolOptionsBar.Content, context),
                "Selecting a Pen stroke did not expose its compact integrated action bar.");
            // Expanding the selected-stroke bar is measured against the compact height kept just
            // before.
            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            double selectedStrokeExpandedHeight = window.ToolOptionsBarHost.ActualHeight;
            double selectedStrokeExpandedWidth = chrome.ActualWidth;
            // Expanded selection must grow by at least 28 px but stay narrower than the expanded
            // Pen bar, showing Colour, Size and Opacity while hiding Smoothing and Join.
            Require(
                selectedStrokeExpandedHeight >= collapsedSelectionHeight + 28 &&
                selectedStrokeExpandedWidth < expandedChromeWidth &&
                colourSwatch.IsVisible && sizeScrub.IsVisible &&
                opacityScrub.IsVisible && moreSettings.IsVisible &&
                !smoothingScrub.IsVisible && !joinScrub.IsVisible &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartColour") &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.SmartSizing") &&
                !HasAutomationId(penOptions, "ToolOptions.Pen.ColourExpandedSurface"),
                "Expanded selected-stroke settings did not stay compact around Colour, Size, and Opacity.");
            Render(
                root,
                Path.Combine(outputDirectory, "pen-options-selected-stroke-expanded.png"));

            // Collapse and return to Pen; the Pen action bar must come back.
            SetBoundValue(expandButton, ToggleButton.IsCheckedProperty, false);
            // The stroke bar is collapsed and the dispatcher drained before Pen is re-armed.
            WaitForDispatcherIdle(window.Dispatcher);
            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // Either title is accepted here, since the Pen bar may return in Pen or Highlighter
            // mode.
            Require(
                viewModel.PenToolEnabled &&
                viewModel.ToolOptionsBar is
                {
                    ToolId: ToolDetailsId.Pen,
                    Title: "Pen" or "Highlighter"
                },
                "Returning from selected-stroke editing did not restore the Pen action bar.");

            // Scissors is one group: sequential primary clicks keep producing Snip, while
            // its secondary button switches only the shared sampling object to Eyedropper.
            var snipRailButton = FindSingle<ToggleButton>(window, "ToolRail.Snip");
            var textRailButton = FindSingle<ToggleButton>(window, "ToolRail.Text");

            // Checking the Snip rail button must select Snip itself, open a flyout with a single
            // radio entry for the Eyedropper, collapse the options bar and show Snip in the
            // Details panel.
            SetBoundValue(snipRailButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            var snipModes = FindVisualDescendants<RadioButton>(window.SnipSubToolHost);
            var eyedropperModeButton = FindSingle<RadioButton>(
                window.SnipSubToolHost,
                "ToolRail.Snip.Mode.Eyedropper");

            Require(
                viewModel.SnipToolEnabled &&
                !viewModel.PenToolEnabled &&
                viewModel.IsSnipToolGroupActive &&
                window.SnipSubToolHost.Visibility == Visibility.Visible &&
                snipRailButton.IsChecked == true &&
                snipModes.Count == 1 && eyedropperModeButton.IsChecked != true &&
                eyedropperModeButton.IsVisible &&
                window.ToolOptionsBarHost.Visibility == Visibility.Collapsed &&
                viewModel.DetailsContext is ToolDetailsContext { ToolId: ToolDetailsId.Snip },
                "Clicking Scissors did not select the primary Snip action and expose only the Eyedropper alternative.");

            // Eyedropper is enabled through the view model rather than a click, and Refresh
            // rebuilds the options bar for it.
            viewModel.EyedropperToolEnabled = true;
            viewModel.ToolOptionsBar.Refresh();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            var eyedropperOptions = FindSingle<EyedropperToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Eyedropper");
            var eyedropperPrimary = FindSingle<StackPanel>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Colour");
            var eyedropperButton = FindSingle<EditorButton>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Sample");
            var activeColourSwatch = FindSingle<EditorColorSwatch>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.ColourSwatch");
            var activeColourSaveButton = FindSingle<Button>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.SaveSwatch");
            var modeControl = FindSingle<EditorComboBox>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Mode");
            var radiusControl = FindSingle<EditorScrubBox>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Radius");
            var eyedropperSurface = FindSingle<WrapPanel>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.PrimarySurface");
            // Later steps edit the bar through this typed context; a content of another type
            // throws here with a specific message.
            var eyedropperBarContext = viewModel.ToolOptionsBar.Content as EyedropperOptionsBarContext ??
                throw new InvalidOperationException("Eyedropper did not provide its typed options context.");
            // Snip must be off while the Snip group stays active, the Snip rail button unchecked
            // and the Eyedropper radio checked, with its own title and icon.
            Require(
                viewModel.EyedropperToolEnabled &&
                !viewModel.SnipToolEnabled &&
                viewModel.IsSnipToolGroupActive &&
                snipRailButton.IsChecked == false &&
                eyedropperModeButton.IsChecked == true &&
                window.SnipSubToolHost.Visibility == Visibility.Visible &&
                viewModel.ToolOptionsBar is
                {
                    ToolId: ToolDetailsId.Eyedropper,
                    Title: "Eyedropper"
                } &&
                ReferenceEquals(viewModel.ToolOptionsBar.IconData, Icons.ToolEyedropper) &&
                window.ToolOptionsBarHost.Visibility == Visibility.Visible,
                "The flyout Eyedropper did not become a distinct active tool with its own icon and options bar.");
            var eyedropperLabels = FindVisualDescendants<TextBlock>(eyedropperOptions)
                .Where(label => label.IsVisible)
                .Select(label => label.Text)
                .ToArray();
            // WPF reports an unset Width as NaN, so both NaN checks require the bar and its
            // surface to size to their content. The bar must contain exactly one button, one
            // swatch and one combo box, and must not show the hex text as a label.
            Require(
                eyedropperPrimary.IsVisible &&
                eyedropperPrimary.IsEnabled &&
                eyedropperButton.IsVisible &&
                eyedropperButton.IsEnabled &&
                FindVisualDescendants<EditorButton>(eyedropperOptions).Count == 1 &&
                FindVisualDescendants<EditorColorSwatch>(eyedropperOptions).Count == 1 &&
                FindVisualDescendants<EditorComboBox>(eyedropperOptions).Count == 1 &&
                ReferenceEquals(eyedropperOptions.Content, eyedropperSurface) &&
                double.IsNaN(eyedropperOptions.Width) &&
                double.IsNaN(eyedropperSurface.Width) &&
                activeColourSaveButton.IsVisible &&
                activeColourSaveButton.IsEnabled &&
                !HasAutomationId(eyedropperOptions, "ToolOptions.Eyedropper.Hex") &&
                !eyedropperLabels.Contains(eyedropperBarContext.SelectedHex, StringComparer.Ordinal) &&
                eyedropperLabels.Contains("Sample", StringComparer.Ordinal) &&
                Equals(modeControl.SelectedValue, EyedropperSamplingMode.Point) &&
                !radiusControl.IsVisible &&
                AreClose(activeColourSwatch.Width, activeColourSwatch.Height) &&
                AreClose(activeColourSwatch.Width, 22) &&
                activeColourSwatch.CornerRadius == new CornerRadius(5) &&
                activeColourSwatch.Focusable,
                "The Eyedropper action bar was not the compact auto-width preview, mode, and Sample surface.");

            // Switching to Average with radius 7 must reveal the radius field with that value;
            // switching back to Point must hide it.
            eyedropperBarContext.SampleMode = EyedropperSamplingMode.Average;
            eyedropperBarContext.AverageRadiusPx = 7;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            Require(
                radiusControl.IsVisible &&
                AreClose(radiusControl.Value, 7) &&
                Equals(modeControl.SelectedValue, EyedropperSamplingMode.Average),
                "Average mode did not reveal the compact physical-pixel radius scrubber.");
            Render(root, Path.Combine(outputDirectory, "pen-options-eyedropper-average.png"));

            eyedropperBarContext.SampleMode = EyedropperSamplingMode.Point;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            Require(
                !radiusControl.IsVisible,
                "Pixel mode retained Average-only radius clutter in the Eyedropper bar.");

            // A fresh opaque probe is shown. Its PreviewMouseDown counter stays at 0 only if the
            // overlay's synthetic click never reaches the probe window.
            screenProbe = CreateScreenSampleProbe(desktopProbeColor);
            int probeProcessInputCount = 0;
            screenProbe.PreviewMouseDown += (_, _) => probeProcessInputCount++;
            screenProbe.Show();
            probePoint = WaitForUniformDesktopProbe(screenProbe, desktopProbeColor, 7);

            // Exercise the production pointer dispatch of the desktop overlay. External
            // input must not reach the probe window.
            desktopSample = ColorPickerService.SampleScreenPixelForDiagnostics(probePoint);
            // The uniform-probe equality is checked again before the overlay sample, since a new
            // probe window was created.
            desktopAverage = ColorPickerService.SampleScreenAverage(probePoint, 7);
            Require(
                desktopAverage == desktopSample,
                $"The board's circular average changed a uniform desktop probe ({desktopAverage} vs {desktopSample}).");
            eyedropperBarContext.SampleMode = EyedropperSamplingMode.Point;
            // The first sample opens the desktop overlay and stays pending. A second request
            // through the view model while it is pending must complete at once with false.
            var cancellableSample = eyedropperBarContext.SampleFromScreenAsync(window);
            var coordinatorSample = viewModel.SampleEyedropperFromScreenAsync();
            Require(
                coordinatorSample.IsCompletedSuccessfully && !coordinatorSample.GetAwaiter().GetResult(),
                "The shared Eyedropper coordinator allowed a second desktop overlay while one was active.");
            // Clicking on the overlay at the probe point completes the pending sample.
            PostDesktopOverlayClick(probePoint, window.Dispatcher, cancellableSample);
            // The sample must return true, the Pen colour must equal the probe pixel with alpha
            // forced to 255, and the probe must have seen no mouse down.
            Require(
                cancellableSample.GetAwaiter().GetResult() &&
                viewModel.PenColorArgb == ToOpaqueArgb(desktopSample) &&
                probeProcessInputCount == 0,
                $"The real Eyedropper overlay did not apply the external probe colour " +
                $"without clicking through (Pen=#{viewModel.PenColorArgb:X8}, " +
                $"Expected=#{ToOpaqueArgb(desktopSample):X8}, ProbeClicks={probeProcessInputCount}).");
            // Selection ids are sorted so that the later comparisons ignore order, and the primary
            // item is kept to compare by reference.
            Guid[] selectionIdsBeforeScreenSample = [.. viewModel.Board.SelectedItems
                .Select(item => item.Id)
                .OrderBy(id => id)];
            var selectionPrimaryBeforeSample = viewModel.Board.SelectedItem;
            // The board applies a point sample and then an average sample of radius 7 at the same
            // probe point. Both must succeed for the later combined check to pass.
            bool appliedScreenSample = window.Board.TryApplyEyedropperDesktopSampleForDiagnostics(
                probePoint);
            viewModel.EyedropperMode = EyedropperSamplingMode.Average;
            viewModel.EyedropperAverageRadiusPx = 7;
            bool appliedAveragedScreenSample = window.Board.TryApplyEyedropperDesktopSampleForDiagnostics(
                probePoint);
            bool appliedBoardSamples = appliedScreenSample &&
                appliedAveragedScreenSample;
            // On the uniform probe the average equals the point sample, so this single colour is
            // the value both board samples are expected to leave as the active colour.
            var ringAverageColorRed = desktopAverage;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            screenProbe.Close();
            screenProbe = null;

            // A split two-colour probe checks that circular averaging honours the
            // configured physical radius.
            screenProbe = CreateSplitScreenSampleProbe(
                Color.FromRgb(0xf0, 0x28, 0x28),
                Color.FromRgb(0x18, 0x54, 0xe8));
            screenProbe.Show();
            WaitForDispatcherIdle(window.Dispatcher);
            // Composition is flushed before any pixel of the new split probe is read, so the
            // sampler sees the probe's painted colours.
            ColorPickerService.FlushDesktopComposition();
            // The sample point is probe coordinate (40, 32) converted to screen coordinates.
            var ringAverageProbeTopLeft = screenProbe
                .PointToScreen(new Point(40, 32));
            Color radiusOneProbe = ColorPickerService.SampleScreenPixelForDiagnostics(
                ringAverageProbeTopLeft);
            // Self-check the deterministic partition against an independent calculation.
            Color radiusOneCentre = ComputeExpectedCircularDesktopAverage(
                ringAverageProbeTopLeft,
                1);
            // Each expected average is computed independently by
            // ComputeExpectedCircularDesktopAverage. The sampler must match it at radius 1 and at
            // radius 7, and the radius 7 result must differ from the centre pixel, showing that
            // the larger ring reached the second colour.
            Color radiusSevenCentre = ComputeExpectedCircularDesktopAverage(
                ringAverageProbeTopLeft,
                7);
            Color radiusOneAverage = ColorPickerService.SampleScreenAverage(
                ringAverageProbeTopLeft,
                1);
            Color radiusSevenAverage = ColorPickerService.SampleScreenAverage(
                ringAverageProbeTopLeft,
                7);
            Require(
                radiusOneAverage == radiusOneCentre &&
                radiusSevenAverage == radiusSevenCentre &&
                radiusSevenAverage != radiusOneProbe,
                $"Circular desktop averaging did not use the configured physical radius. " +
                $"Centre={radiusOneProbe}, r1={radiusOneAverage}/{radiusOneCentre}, " +
                $"r7={radiusSevenAverage}/{radiusSevenCentre}.");
            screenProbe.Close();
            screenProbe = null;

            // A horizontal drag across the gradient probe yields eight ordered stops,
            // reversed when dragged in the opposite direction.
            screenProbe = CreateGradientScreenSampleProbe();
            screenProbe.Show();
            WaitForDispatcherIdle(window.Dispatcher);
            ColorPickerService.FlushDesktopComposition();
            // Start and end are probe coordinates (10, 32) and (150, 32), converted to screen
            // coordinates, so the drag runs horizontally across the gradient.
            var gradientProbeStart = screenProbe.PointToScreen(new Point(10, 32));
            var gradientProbeEnd = screenProbe.PointToScreen(new Point(150, 32));
            var gradientForward = ColorPickerService.SampleScreenGradient(
                gradientProbeStart,
                gradientProbeEnd);
            var gradientReverse = ColorPickerService.SampleScreenGradient(
                gradientProbeEnd,
                gradientProbeStart);
            // Stop i is read at fraction i / 7 along the drag, so stop 0 is the start pixel and
            // stop 7 the end pixel. Each stop is packed as 0xff RRGGBB. The reverse drag must give
            // the same eight stops in reverse order.
            var expectedGradient = Enumerable.Range(0, 8)
                .Select(index =>
                {
                    double offset = index / 7.0;
                    Color color = ColorPickerService.SampleScreenPixelForDiagnostics(new Point(
                        gradientProbeStart.X + (gradientProbeEnd.X - gradientProbeStart.X) * offset,
                        gradientProbeStart.Y + (gradientProbeEnd.Y - gradientProbeStart.Y) * offset));
                    return (uint)(0xff000000 | (color.R << 16) | (color.G << 8) | color.B);
                })
                .ToArray();
            Require(
                gradientForward.SequenceEqual(expectedGradient) &&
                gradientReverse.SequenceEqual(Enumerable.Reverse(expectedGradient)),
                "Desktop gradient sampling did not preserve the eight ordered stops or reverse with drag direction.");
            // Zero length and 3.9 px spans must be rejected and exactly 4 px accepted.
            Require(
                !ColorPickerService.HasMinimumGradientSpan(
                    new Point(0, 0),
                    new Point(0, 0)) &&
                !ColorPickerService.HasMinimumGradientSpan(
                    new Point(0, 0),
                    new Point(3.9, 0)) &&
                ColorPickerService.HasMinimumGradientSpan(
                    new Point(0, 0),
                    new Point(4, 0)),
                "The gradient gesture threshold did not reject stationary and sub-four-pixel drags.");
            screenProbe.Close();
            screenProbe = null;

            // Both expectations are built from the uniform-probe colour: the ARGB with alpha
            // forced to 0xff, and the hex as #RRGGBB without alpha.
            uint expectedSampledArgb =
                0xff000000u |
                ((uint)ringAverageColorRed.R << 16) |
                ((uint)ringAverageColorRed.G << 8) |
                ringAverageColorRed.B;
            string expectedSampledHex =
                $"#{ringAverageColorRed.R:X2}{ringAverageColorRed.G:X2}{ringAverageColorRed.B:X2}";
            // The board samples must have succeeded, the Pen colour, the bar context and its
            // swatch must all carry the sampled opaque colour, and the selected items must match
            // the snapshot taken before sampling.
            bool likelyEyedropperCommittedToActivePen =
                appliedBoardSamples &&
                viewModel.EyedropperToolEnabled &&
                viewModel.PenColorArgb == expectedSampledArgb &&
                eyedropperBarContext.SelectedArgb == expectedSampledArgb &&
                string.Equals(
                    eyedropperBarContext.SelectedHex,
                    expectedSampledHex,
                    StringComparison.Ordinal) &&
                activeColourSwatch.Background is SolidColorBrush &&
                ((SolidColorBrush)activeColourSwatch.Background!).Color == ringAverageColorRed &&
                ReferenceEquals(viewModel.Board.SelectedItem, selectionPrimaryBeforeSample) &&
                selectionIdsBeforeScreenSample.SequenceEqual(
                    viewModel.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id));
            Require(
                likelyEyedropperCommittedToActivePen,
                $"Sampling through BoardCanvas did not update the live opaque colour while preserving the board selection. " +
                $"Applied={appliedBoardSamples}, Enabled={viewModel.EyedropperToolEnabled}, " +
                $"Pen=#{viewModel.PenColorArgb:X8}, Expected=#{expectedSampledArgb:X8}, " +
                $"Context=#{eyedropperBarContext.SelectedArgb:X8}/{eyedropperBarContext.SelectedHex}, " +
                $"Swatch={(activeColourSwatch.Background as SolidColorBrush)?.Color}, Probe={ringAverageColorRed}, " +
                $"PrimaryPreserved={ReferenceEquals(viewModel.Board.SelectedItem, selectionPrimaryBeforeSample)}.");

            // The sampled colour must survive an action-bar refresh.
            viewModel.ToolOptionsBar.Refresh();
            // After Refresh, every Eyedropper control reference is looked up again and must still
            // show the sampled colour.
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            eyedropperOptions = FindSingle<EyedropperToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Eyedropper");
            eyedropperPrimary = FindSingle<StackPanel>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Colour");
            eyedropperButton = FindSingle<EditorButton>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Sample");
            activeColourSwatch = FindSingle<EditorColorSwatch>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.ColourSwatch");
            activeColourSaveButton = FindSingle<Button>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.SaveSwatch");
            eyedropperBarContext = viewModel.ToolOptionsBar.Content as EyedropperOptionsBarContext ??
                throw new InvalidOperationException("Refreshing Eyedropper discarded its typed options context.");
            Require(
                eyedropperBarContext.SelectedArgb == expectedSampledArgb &&
                string.Equals(
                    eyedropperBarContext.SelectedHex,
                    expectedSampledHex,
                    StringComparison.Ordinal) &&
                eyedropperButton.IsEnabled &&
                activeColourSwatch.Background is SolidColorBrush refreshedSwatchBrush &&
                refreshedSwatchBrush.Color == ringAverageColorRed,
                "The sampled Eyedropper colour did not survive an action-bar refresh.");

            // Leaving for Snip and re-entering Eyedropper keeps the sampled colour and
            // the board selection.
            viewModel.SnipToolEnabled = true;
            WaitForDispatcherIdle(window.Dispatcher);
            // Mode and radius are changed while Snip is active. After re-entering, the sampled
            // colour and the selection must be unchanged.
            viewModel.EyedropperMode = EyedropperSamplingMode.Point;
            viewModel.EyedropperAverageRadiusPx = 5;
            viewModel.EyedropperToolEnabled = true;
            WaitForDispatcherIdle(window.Dispatcher);
            viewModel.ToolOptionsBar.Refresh();
            Layout(root, 1500, 920);
            eyedropperOptions = FindSingle<EyedropperToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Eyedropper");
            eyedropperPrimary = FindSingle<StackPanel>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Colour");
            activeColourSwatch = FindSingle<EditorColorSwatch>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.ColourSwatch");
            activeColourSaveButton = FindSingle<Button>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.SaveSwatch");
            eyedropperBarContext = viewModel.ToolOptionsBar.Content as EyedropperOptionsBarContext ??
                throw new InvalidOperationException("Re-entering Eyedropper discarded its typed options context.");
            Require(
                viewModel.EyedropperToolEnabled &&
                !viewModel.SnipToolEnabled &&
                viewModel.PenColorArgb == expectedSampledArgb &&
                eyedropperBarContext.SelectedArgb == expectedSampledArgb &&
                !HasAutomationId(eyedropperOptions, "ToolOptions.Eyedropper.Hex") &&
                ReferenceEquals(viewModel.Board.SelectedItem, selectionPrimaryBeforeSample) &&
                selectionIdsBeforeScreenSample.SequenceEqual(
                    viewModel.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id)),
                $"The sampled Eyedropper colour or board selection did not survive leaving and re-entering the tool. " +
                $"Enabled={viewModel.EyedropperToolEnabled}, Snip={viewModel.SnipToolEnabled}, " +
                $"Pen=#{viewModel.PenColorArgb:X8}, Expected=#{expectedSampledArgb:X8}, " +
                $"Context=#{eyedropperBarContext.SelectedArgb:X8}/{eyedropperBarContext.SelectedHex}, " +
                $"PrimaryPreserved={ReferenceEquals(viewModel.Board.SelectedItem, selectionPrimaryBeforeSample)}, " +
                $"SelectionPreserved={selectionIdsBeforeScreenSample.SequenceEqual(viewModel.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id))}.");

            // A directed gradient sample becomes the active paint; only the + action
            // saves it to the reusable palette.
            uint[] expectedGestureGradient =
            [
                0xff102030,
                0xff29405a,
                0xff425a74,
                0xff5b748e,
                0xff748ea8,
                0xff8da8c2,
                0xffa6c2dc,
                0xffbfd6f4
            ];
            // The board gradient count before the gesture sample; applying the sample must leave
            // it unchanged until the + action is used.
            int gradientCountBeforeSample = viewModel.Board.ColorGradientPaletteArgb.Count;
            // A gradient sample with eight stops is applied, with a primary colour equal to the
            // first stop and a horizontal 160 px drag between its two points.
            viewModel.ApplyEyedropperSample(new ScreenColorSample(
                EyedropperSamplingMode.Gradient,
                Color.FromRgb(0x10, 0x20, 0x30),
                expectedGestureGradient,
                new Point(20, 20),
                new Point(180, 20),
                0));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // The sample must become the eight-stop Pen gradient, shown as "8 stops" on a gradient
            // swatch with the save button enabled, and the selection must still match the
            // snapshot.
            Require(
                viewModel.PenGradientArgb is { Count: 8 } &&
                eyedropperBarContext.SelectedHex == "8 stops" &&
                activeColourSwatch.Background is LinearGradientBrush &&
                viewModel.Board.ColorGradientPaletteArgb.Count == gradientCountBeforeSample &&
                activeColourSaveButton.IsEnabled &&
                ReferenceEquals(viewModel.Board.SelectedItem, selectionPrimaryBeforeSample) &&
                selectionIdsBeforeScreenSample.SequenceEqual(
                    viewModel.Board.SelectedItems.Select(item => item.Id).OrderBy(id => id)),
                "A directed Eyedropper sample did not become active reusable gradient paint while preserving selection.");
            // Save must add exactly one gradient and then report that there is nothing left to
            // save.
            activeColourSaveButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Require(
                viewModel.Board.ColorGradientPaletteArgb.Count == gradientCountBeforeSample + 1 &&
                !eyedropperBarContext.CanSaveSample,
                "The Eyedropper + action did not save the sampled gradient exactly once.");
            Render(root, Path.Combine(outputDirectory, "pen-options-eyedropper-gradient.png"));

            int gradientCountBeforeRedundantSample = viewModel.Board.ColorGradientPaletteArgb.Count;
            // Applying the identical gradient again must not add a palette entry on its own.
            viewModel.ApplyEyedropperSample(new ScreenColorSample(
                EyedropperSamplingMode.Gradient,
                Color.FromRgb(0x10, 0x20, 0x30),
                expectedGestureGradient,
                new Point(20, 20),
                new Point(180, 20),
                0));
            Require(
                viewModel.Board.ColorGradientPaletteArgb.Count == gradientCountBeforeRedundantSample,
                "Sampling the same gradient duplicated it without the explicit + action.");
            // After Refresh, the rebuilt bar must still preview the gradient with its save button
            // disabled, since this gradient was already saved.
            viewModel.ToolOptionsBar.Refresh();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            eyedropperOptions = FindSingle<EyedropperToolOptionsBarView>(
                window.ToolOptionsBarHost,
                "ToolOptions.Eyedropper");
            eyedropperPrimary = FindSingle<StackPanel>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.Colour");
            activeColourSwatch = FindSingle<EditorColorSwatch>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.ColourSwatch");
            activeColourSaveButton = FindSingle<Button>(
                eyedropperOptions,
                "ToolOptions.Eyedropper.SaveSwatch");
            eyedropperBarContext = viewModel.ToolOptionsBar.Content as EyedropperOptionsBarContext ??
                throw new InvalidOperationException("Refreshing a sampled gradient discarded the Eyedropper context.");
            Require(
                eyedropperBarContext.SelectedHex == "8 stops" &&
                activeColourSwatch.Background is LinearGradientBrush &&
                !activeColourSaveButton.IsEnabled,
                "The sampled gradient preview did not survive an action-bar refresh.");

            // Restore a solid colour before opening the picker from the Eyedropper swatch.
            viewModel.EyedropperMode = EyedropperSamplingMode.Point;
            // A solid opaque colour is set again so that the picker opens on a solid colour and
            // the manual hex entry below can be checked.
            viewModel.PenColorArgb = expectedSampledArgb;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            bool pickerInteractionCompleted = false;
            bool pickerUsesSingleSurface = false;
            bool pickerControlsAreLive = false;
            bool pickerIsCompact = false;

            // The field must reach both ends of its range. Pixel 0 and pixel 163 of a 164-wide
            // field must map to 0 and 1, and the vertical value must read 1 at the top row and 0
            // at row 143. The hue check requires position 179.5 of 360 to land within 0.01 of
            // 179.9995.
            var colourFieldTopLeft = ColorPickerWindow.CalculateColorFieldSelection(
                new Point(0, 0),
                new Size(164, 144));
            var colourFieldBottomRight = ColorPickerWindow.CalculateColorFieldSelection(
                new Point(163, 143),
                new Size(164, 144));
            double hueRailMiddle = ColorPickerWindow.CalculateHueSelection(179.5, 360);
            Require(
                AreClose(colourFieldTopLeft.Item1, 0.0) &&
                AreClose(colourFieldTopLeft.Item2, 1.0) &&
                AreClose(colourFieldBottomRight.Item1, 1.0) &&
                AreClose(colourFieldBottomRight.Item2, 0.0) &&
                Math.Abs(hueRailMiddle - 179.9995) <= 0.01,
                "The flat colour field or hue rail did not map its full interactive range.");

            // This callback follows the same queue-before-click pattern as the first picker check
            // and closes the picker itself after capturing it.
            window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                var picker = Application.Current.Windows.OfType<ColorPickerWindow>().Single();
                picker.UpdateLayout();
                var surface = ((EditorPopupChrome)picker.FindName("PickerChrome")).Surface;
                var colourField = (Image)picker.FindName("ColorFieldImage");
                var hueRail = (Image)picker.FindName("HueImage");
                var swatchPanel = (UniformGrid)picker.FindName("SwatchPanel");
                var eyedropper = (Button)picker.FindName("EyedropperButton");
                var pickerLabels = FindVisualDescendants<TextBlock>(picker)
                    .Where(label => label.IsVisible)
                    .Select(label => label.Text)
                    .Where(text => !string.IsNullOrWhiteSpace(text))
                    .ToArray();

                // The surface must have an 8 px corner radius and clip its content, and no visible
                // label may read "Selected" or "Value".
                pickerUsesSingleSurface =
                    surface.CornerRadius == new CornerRadius(8) &&
                    surface.ClipToBounds &&
                    !pickerLabels.Contains("Selected", StringComparer.Ordinal) &&
                    !pickerLabels.Contains("Value", StringComparer.Ordinal);
                // The field and hue rail must be WriteableBitmap images, the solid grid must hold
                // the default board palette, and the eyedropper must be visible and enabled.
                pickerControlsAreLive =
                    colourField.Source is WriteableBitmap &&
                    hueRail.Source is WriteableBitmap &&
                    swatchPanel.Children.Count == ColorPaletteDefaults.DefaultBoardPaletteArgb.Count &&
                    eyedropper.IsVisible && eyedropper.IsEnabled;
                // The picker must fit within 510 × 280 px at the current UI scale.
                pickerIsCompact =
                    picker.ActualWidth <= 510 &&
                    picker.ActualHeight <= 280;
                // Typing #123456 into the hex box is the manual value that the outer check expects
                // to arrive as 0xff123456 in the Eyedropper context and its swatch.
                FindVisualDescendants<EditorTextBox>(picker)
                    .Single(control => string.Equals(control.Name, "HexBox", StringComparison.Ordinal))
                    .Text = "#123456";
                picker.UpdateLayout();
                Render(
                    picker,
                    Path.Combine(outputDirectory, "pen-options-eyedropper-picker.png"));
                pickerInteractionCompleted = true;
                picker.Close();
            }));
            activeColourSwatch.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            Require(
                pickerInteractionCompleted &&
                pickerUsesSingleSurface &&
                pickerControlsAreLive &&
                pickerIsCompact &&
                eyedropperBarContext.SelectedArgb == 0xff123456 &&
                string.Equals(
                    eyedropperBarContext.SelectedHex,
                    "#123456",
                    StringComparison.Ordinal) &&
                activeColourSwatch.Background is SolidColorBrush pickerBrush &&
                pickerBrush.Color == Color.FromRgb(0x12, 0x34, 0x56),
                $"The Eyedropper's secondary colour control did not open the flat shared picker and accept a manual value " +
                $"(completed={pickerInteractionCompleted}, surface={pickerUsesSingleSurface}, live={pickerControlsAreLive}, " +
                $"compact={pickerIsCompact}, selected={eyedropperBarContext.SelectedHex}).");

            // Capture the Eyedropper bar after the manual colour entry.
            Render(
                root,
                Path.Combine(outputDirectory, "pen-options-eyedropper.png"));

            // Restore the contextual product state before proving the collapsed state.
            viewModel.PenColorArgb = 0x80336699;
            // Pen is armed before each of the Text and Arrow switches, so both switches start from
            // the Pen bar.
            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            SetBoundValue(textRailButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            // Text must replace the bar with the Selection bar content in text-placement mode,
            // showing a visible ContextBar.Text.Size control.
            Require(
                viewModel.TextToolEnabled &&
                !viewModel.PenToolEnabled &&
                viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Text } &&
                viewModel.ToolOptionsBar.Content is SelectionOptionsBarContext
                {
                    IsTextPlacement: true
                } &&
                window.ToolOptionsBarHost.Visibility == Visibility.Visible &&
                Enumerable.Any<FrameworkElement>(
                    FindVisualDescendants<FrameworkElement>(window.ToolOptionsBarHost),
                    control => control.IsVisible &&
                               AutomationProperties.GetAutomationId(control) == "ContextBar.Text.Size"),
                "Switching from Pen to Text did not replace the Pen bar with the pre-placement Text action bar.");

            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            SetBoundValue(window.ArrowToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);
            // Arrow must show an Arrow bar whose Selection content is both in placement mode and a
            // link, with a visible Arrow primary surface.
            Require(
                viewModel.ArrowToolEnabled &&
                !viewModel.PenToolEnabled &&
                viewModel.ToolOptionsBar is
                {
                    ToolId: ToolDetailsId.Arrow,
                    Title: "Arrow",
                    Content: SelectionOptionsBarContext
                    {
                        IsPlacement: true,
                        IsLink: true
                    }
                } &&
                window.ToolOptionsBarHost.Visibility == Visibility.Visible &&
                Enumerable.Any<FrameworkElement>(
                    FindVisualDescendants<FrameworkElement>(window.ToolOptionsBarHost),
                    control => control.IsVisible &&
                               string.Equals(
                                   AutomationProperties.GetAutomationId(control),
                                   "ContextBar.Arrow.PrimarySurface",
                                   StringComparison.Ordinal)),
                "Switching from Pen to Arrow did not replace the Pen bar with the pre-placement Arrow action bar.");

            SetBoundValue(window.PenToolButton, ToggleButton.IsCheckedProperty, true);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            // The selection is cleared and the bar refreshed with Pen armed before the reload
            // check and the final capture.
            viewModel.Board.ClearSelection();
            viewModel.ToolOptionsBar.Refresh();

            // A fresh view model must reload the same authored tool options.
            using (var reloaded = new MainViewModel(true, true))
            {
                // Each value must equal the one authored through the bars in this run: Pen colour,
                // Smart colour off, Highlighter colour, width 11.5, smoothing 0.42, Highlighter
                // width 31 with Smart sizing off, Eraser 48 and Join 22.
                Require(
                    reloaded.PenColorArgb == 0x80336699 &&
                    !reloaded.PenSmartColor &&
                    reloaded.PenHighlighterColorArgb == 0x6655c7e8 &&
                    AreClose(reloaded.PenWidthPx, 11.5) &&
                    AreClose(reloaded.PenSmoothing, 0.42) &&
                    AreClose(reloaded.PenHighlighterWidthPx, 31) &&
                    reloaded.PenHighlighterSmartSizing == false &&
                    AreClose(reloaded.EraserDiameterPx, 48) &&
                    AreClose(reloaded.PenJoinTolerancePx, 22),
                    "A fresh MainViewModel did not reload the Pen options authored through the bar.");
            }

            // With Pen armed again, the Pen bar is configured and captured through its shared
            // colour control and picker.
            ConfigureAndCapture(window, viewModel, outputDirectory);

            // Clicking Select must turn off Pen and collapse the bar to at most 0.1 px, and the
            // board must return within 1 px of the height measured at the start.
            window.SelectToolButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root, 1500, 920);

            Require(
                !viewModel.PenToolEnabled &&
                window.ToolOptionsBarHost.Visibility == Visibility.Collapsed,
                "The Pen options bar did not collapse when Select was restored.");
            Require(
                window.ToolOptionsBarHost.ActualHeight <= 0.1 &&
                Math.Abs(
                    window.BoardViewportBorder.ActualHeight - boardHeightInactive) <= 1,
                "The collapsed Pen options capsule affected the viewport layout.");

            // The colour picker must grow with the UI scale.
            double previousUiScale = UiScaleService.Instance.UiScale;
            // Both sizes are declared outside the try block and read after it. If a measurement
            // throws, the exception leaves the method before they are read.
            Size compactPickerSize;
            Size largePickerSize;
            try
            {
                compactPickerSize = MeasureResponsivePicker(0.75);
                largePickerSize = MeasureResponsivePicker(1.5);
            }
            finally
            {
                // The UI scale is restored even when a measurement throws, followed by a layout
                // pass at the usual window size.
                UiScaleService.Instance.SetUiScale(previousUiScale, false);
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root, 1500, 920);
            }
            // Doubling the scale from 0.75 to 1.5 must grow the picker by more than 1.5 times on
            // both axes. Example: a 300 × 200 picker at 75 % must exceed 450 × 300 at 150 %.
            Require(
                largePickerSize.Width > compactPickerSize.Width * 1.5 &&
                largePickerSize.Height > compactPickerSize.Height * 1.5,
                $"The colour picker did not size itself with UI scale (75% {compactPickerSize}, 150% {largePickerSize}).");

            // The report is only written after every step above has completed. Its boolean fields
            // are literal trues, while the sizes, gaps, deltas and shadow values come from the
            // measurements taken along the way.
            WriteReport(outputDirectory, new
            {
                Passed = true,
                CollapsedHeightPx = collapsedOptionsHeight,
                ExpandedHeightPx = expandedHeight,
                ExpandedWidthPx = expandedChromeWidth,
                SelectedStrokeExpandedHeightPx = selectedStrokeExpandedHeight,
                SelectedStrokeExpandedWidthPx = selectedStrokeExpandedWidth,
                CollapsedWidthPx = collapsedChromeWidth,
                HighlighterCollapsedHeightPx = compactHighlighterHeight,
                HighlighterCollapsedWidthPx = compactHighlighterWidth,
                HighlighterExpandedHeightPx = expandedHighlighterHeight,
                HighlighterExpandedWidthPx = expandedHighlighterWidth,
                ViewportBottomGapPx = collapsedViewportGap,
                FlyoutGapPx = flyoutGap,
                MatchesSideRailChrome = true,
                HasDownwardShadow = true,
                OverlaysViewport = true,
                KeepsStatusBar = true,
                UsesTintedIcons = true,
                VaultSeparated = true,
                ControlsHaveTooltips = true,
                LabelsAligned = true,
                CompactColourSwatch = true,
                PickerMatchesActionBarChrome = true,
                PickerHasTail = true,
                PickerOpacityIsInline = true,
                PickerSizeAt75Percent = compactPickerSize,
                PickerSizeAt150Percent = largePickerSize,
                PickerEyedropperIsInHeader = true,
                PickerPaletteTabsAreLive = true,
                PickerCustomSwatchesAreLive = true,
                PickerSwatchesAreSquare = true,
                PickerSolidPaletteHasThreeRows = true,
                PickerSavedSwatchesAreScrollable = true,
                PickerGradientEditingIsLive = true,
                PickerSmartColourOptionIsLive = true,
                PickerScalesWithUi = true,
                FlyoutFullyRounded = true,
                ExpandRevealsSecondaryControls = true,
                CollapseRestoresCompactHeight = true,
                BrushUsesSharedBar = true,
                HighlighterIdentity = true,
                HighlighterCompact = true,
                HighlighterColourIndependent = true,
                HighlighterStrokeIdentity = true,
                HighlighterExpandedRevealsJoin = true,
                ResponsivePen = responsivePen,
                ResponsiveHighlighter = responsiveHighlighter,
                PenGroupsCentred = true,
                CollapsedCentreDeltaPx = collapsedCentreDelta,
                ExpandedCentreDeltaPx = expandedCentreDelta,
                HighlighterGroupsCentred = true,
                HighlighterCentreDeltaPx = highlighterCentreDelta,
                HighlighterExpandedCentreDeltaPx = expandedHighlighterCentreDelta,
                EraserUsesBottomBar = true,
                PenStateRestored = true,
                SelectedStrokeCompact = true,
                EyedropperIsDistinctTool = true,
                ToolSwitches = new[] { "Snip", "Text", "Arrow", "Select" },
                MinimumLabelFontSize = compactLabels.Min(label => label.FontSize),
                LabelCentreSpreadPx = labelCentreYs.Max() - labelCentreYs.Min(),
                ShadowDirection = shadow.Direction,
                ShadowDepth = shadow.ShadowDepth,
                ShadowBlurRadius = shadow.BlurRadius,
                ShadowOpacity = shadow.Opacity,
                PenColor = $"#{0x80336699:X8}",
                PenSmartColor = false,
                PenWidthPx = 11.5,
                PenOpacity = 0.5019607843137255,
                PenSmoothing = 0.42,
                HighlighterColor = $"#{0x6655c7e8:X8}",
                HighlighterWidthPx = 31.0,
                HighlighterSmartSizing = false,
                JoinTolerancePx = 22.0,
                EyedropperDesktopSampleApplied = true,
                EyedropperAverageHonoursRadius = true,
                EyedropperGradientOrdered = true,
                EyedropperGradientSaved = true,
                EyedropperManualColourAccepted = true,
                PreferencesReloaded = true,
                TextAndArrowReplacePenBar = true,
                SelectCollapsesBar = true,
                Screenshots = new[]
                {
                    "pen-options-inactive.png",
                    "pen-options-freehand.png",
                    "pen-options-freehand-expanded.png",
                    "pen-options-freehand-expanded-wide-0-75x.png",
                    "pen-options-freehand-expanded-wide-1x.png",
                    "pen-options-freehand-expanded-wide-1-5x.png",
                    "pen-options-freehand-expanded-narrow-0-75x.png",
                    "pen-options-freehand-expanded-narrow-1x.png",
                    "pen-options-freehand-expanded-narrow-1-5x.png",
                    "pen-options-colour-picker.png",
                    "pen-options-colour-picker-gradients.png",
                    "pen-options-brush.png",
                    "pen-options-highlighter.png",
                    "pen-options-highlighter-expanded.png",
                    "pen-options-highlighter-expanded-wide-0-75x.png",
                    "pen-options-highlighter-expanded-wide-1x.png",
                    "pen-options-highlighter-expanded-wide-1-5x.png",
                    "pen-options-highlighter-expanded-narrow-0-75x.png",
                    "pen-options-highlighter-expanded-narrow-1x.png",
                    "pen-options-highlighter-expanded-narrow-1-5x.png",
                    "pen-options-eraser.png",
                    "pen-options-pen-restored.png",
                    "pen-options-selected-stroke-expanded.png",
                    "pen-options-eyedropper-average.png",
                    "pen-options-eyedropper-gradient.png",
                    "pen-options-eyedropper.png",
                    "pen-options-eyedropper-picker.png"
                }
            });
            // The success line names the output directory holding the report and captures.
            Console.WriteLine($"PEN TOOL OPTIONS BAR VISUAL SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Any exception from any step ends up here: a failure report is attempted in the same
            // directory, the exception goes to standard error, and the exit code becomes 1. The
            // method still returns true because the switch was handled.
            TryWriteFailureReport(outputDirectory, exception);
            Console.Error.WriteLine($"PEN TOOL OPTIONS BAR VISUAL SMOKE FAILED: {exception}");
            exitCode = 1;
        }
        finally
        {
            // Only a probe left open by a failure is still referenced here; the normal path has
            // already closed and cleared each one.
            screenProbe?.Close();
            // The board's dirty flag is cleared before the window closes, after this run added and
            // removed temporary strokes on it.
            if (viewModel != null) viewModel.Board.IsDirty = false;
            window?.Close();
            // The shutdown mode is only restored when it was captured from an existing
            // application.
            if (application is not null && previousShutdownMode.HasValue)
            {
                application.ShutdownMode = previousShutdownMode.Value;
            }
        }

        // Reached on both the success and the failure path, since the switch was found and the run
        // was attempted.
        return true;
    }
}
