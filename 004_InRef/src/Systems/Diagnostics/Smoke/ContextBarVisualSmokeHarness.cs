/*
 * Runs a visual smoke test of the editor's bottom context bar from the command line. It opens a
 * real main window at a fixed size and UI scale, selects one board item per spec and checks that
 * each resolves through the shared selection bar with the expected compact controls. It then
 * drives the expanded Text, Shape, Table, Note, Group and Arrow surfaces, their anchored popups
 * and colour-picker placement, and finishes with feedback notes and a cleared selection. Each step
 * waits for the dispatcher and re-runs layout before measuring. Rendered frames feed a PNG gallery
 * and a JSON report. The finally block restores the UI scale, the preferences scope and the
 * shutdown mode whether the run passed or failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Automation;
using InRef.Controls;
using InRef.Services;
using InRef.UI;
using InRef.ViewModels;
using WpfPoint = System.Windows.Point;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Verifies that every selection family resolves through the shared compact
/// bottom action bar.
/// </summary>
public static partial class ContextBarVisualSmokeHarness
{
    /// <summary>
    /// Returns false only when the harness switch is absent, so the caller can continue normal
    /// start-up. Every return after the switch is found yields true, and the outcome is carried in
    /// exitCode instead: 0 after a passing run, 1 when an exception inside the try block was caught
    /// and written to the report. The optional argument after the switch names the output
    /// directory, and three flags narrow the run to the emoji, table-cell or mesh checks.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null argument array is treated as empty, so the FindIndex and Any scans below run
        // without a null check and simply find nothing.
        var arguments = args ?? [];
        // The switch's position matters as well as its presence, because the argument right after
        // it may hold the output directory. The match ignores case, so any casing of the switch is
        // accepted.
        var switchIndex = Array.FindIndex(
            arguments,
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            return false;
        }

        // The mode flags are matched anywhere in the arguments and ignore case. When several are
        // given, emoji-only is handled first, then table-cell, then mesh-only, because each of the
        // first two branches returns before the later ones are tested.
        var tableCellActionBarOnly = arguments.Any(value => string.Equals(value, "--table-cell-edit-only", StringComparison.OrdinalIgnoreCase));
        var emojiOnly = arguments.Any(value => string.Equals(value, "--emoji-only", StringComparison.OrdinalIgnoreCase));
        var mesh3DOnly = arguments.Any(value => string.Equals(value, "--mesh-only", StringComparison.OrdinalIgnoreCase));

        // The next argument is used as the directory only when it exists and does not start with
        // "--". For "switch out" the directory is the full path of "out"; for "switch
        // --mesh-only", or when the switch is last, the generated diagnostics folder is used.
        var outputDirectory = switchIndex + 1 < arguments.Length && !arguments[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(arguments[switchIndex + 1])
            : GeneratedArtifactPaths.Diagnostics("context-bar-visual-smoke");
        // This runs before the try block, as do GetFullPath and the preferences scope below. A
        // failure in any of them propagates to the caller without writing a report or setting
        // exitCode.
        Directory.CreateDirectory(outputDirectory);

        // The window stays null until it is constructed, which lets the finally block close it
        // conditionally if construction or an earlier step throws.
        MainWindow? window = null;
        var application = System.Windows.Application.Current;
        // This is a nullable snapshot. It is null when no WPF application exists, and in that case
        // the finally block leaves the shutdown mode untouched.
        var originalShutdownMode = application?.ShutdownMode;
        // The user's scale is captured before the harness forces 1.0 and later 0.75 to 2.25. The
        // finally block restores it only if the current scale differs by more than 0.0001.
        var originalUiScale = UiScaleService.Instance.UiScale;
        // The scope returned here is disposed explicitly in the finally block, before the UI scale
        // is restored and the window is closed.
        using var preferences = UserPreferencesService.PreserveCurrentForDiagnostics();
        try
        {
            if (application is not null)
            {
                // With explicit shutdown, closing the harness window in the finally block does not
                // end the hosting application. The previous mode is put back at the very end.
                application.ShutdownMode = System.Windows.ShutdownMode.OnExplicitShutdown;
            }

            // Required widths and shared popup geometry are authored in
            // logical WPF pixels, independently of the user's display scale.
            UiScaleService.Instance.SetUiScale(1.0, persist: false);
            // A fixed 1540 by 940 window, offset 32 pixels from the work-area corner and kept off
            // the taskbar, gives the layout and width checks the same geometry on every machine.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1540,
                Height = 940,
                Left = System.Windows.SystemParameters.WorkArea.Left + 32,
                Top = System.Windows.SystemParameters.WorkArea.Top + 32,
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                ShowInTaskbar = false
            };
            window.Show();
            // The harness needs both the visual root, for layout and rendering, and the main view
            // model, for selection and board changes. Either one missing aborts the run through
            // the catch block.
            var root = window.Content as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("MainWindow has no renderable root.");
            var editor = window.DataContext as MainViewModel
                ?? throw new InvalidOperationException("MainWindow has no editor view model.");
            // Pending dispatcher work from showing the window is flushed before any view-model
            // state is changed. The same wait-then-layout pair follows every mutation below, so
            // measurements read settled values.
            WaitForDispatcherIdle(window.Dispatcher);

            // These settings put the editor in one known chrome state before anything is measured:
            // auto-hide off, status bar and sidebar shown, and the selection tool active.
            editor.IsAutoHideUiEnabled = false;
            editor.IsStatusBarVisible = true;
            editor.IsSidebarOpen = true;
            editor.ActivateSelectionTool();
            Layout(root);

            // The name lookups must return null. A Details host or a reserved Details row left in
            // the window fails the run.
            Require(window.FindName("InspectorPanel") is null,
                "The removed sidebar Details host is still present in MainWindow.");
            Require(window.FindName("DetailsRowDef") is null,
                "The sidebar still reserves a Details row beneath the Outliner.");
            // The Vault button has to be visible, carry the accessible name "Open Vault" and
            // contain a tinted icon whose source is the same object as the shared toolbar Vault
            // icon. The check uses reference equality, so an equal but separate image fails.
            var vaultButton = FindByAutomationId(window.ToolRailHost, "ToolRail.Vault") as System.Windows.Controls.Button
                ?? throw new InvalidOperationException("The side action bar did not expose Vault.");
            Require(vaultButton.IsVisible
                    && AutomationProperties.GetName(vaultButton) == "Open Vault"
                    && FindVisualDescendants<TintedIcon>(vaultButton).Any(icon => ReferenceEquals(icon.Source, Icons.ToolbarVault)),
                "The side action bar did not use the accessible generated Vault icon.");

            // Frames are collected across every check and composited into the gallery at the end.
            // The footprint validators after the matrix loop also read from this list.
            var frames = new List<RenderedFrame>();
            // Emoji-only mode adds just the emoji spec's item and validates its popup with no
            // earlier popup chrome or geometry to compare against, which is why both of those
            // arguments are null.
            if (emojiOnly)
            {
                var emojiSpec = Specs.Single(spec => spec.Id == "emoji");
                var emojiOnlyItem = emojiSpec.Create();
                editor.Board.Add(emojiOnlyItem, false, true);
                var emojiOnlyValidation = ValidateEmojiPopup(window, root, editor, emojiOnlyItem, null, null, outputDirectory);
                frames.Add(emojiOnlyValidation.RenderedPopup);
                // The report records fixed true flags. It is written only when ValidateEmojiPopup
                // returns without throwing; if it throws, the catch block writes the failure
                // report to the same file instead.
                File.WriteAllText(
                    Path.Combine(outputDirectory, "context-bar-visual-smoke-report.json"),
                    JsonSerializer.Serialize(new
                    {
                        Passed = true,
                        EmojiPaletteFastPath = true,
                        EmojiPaletteAtomicNarrowExpansion = true,
                        EmojiPaletteCompactActivation = true,
                        EmojiPaletteSearchKeyboardSelection = true,
                        EmojiPaletteIconAlignment = true,
                        EmojiPaletteIsolatedBoardMutation = true
                    }, new JsonSerializerOptions { WriteIndented = true }));
                Console.WriteLine($"EMOJI CONTEXT BAR SMOKE PASSED: {outputDirectory}");
                // Returning here still runs the finally block, so the scale, preferences, window
                // and shutdown mode are restored as they are for a full run.
                return true;
            }

            if (tableCellActionBarOnly)
            {
                // Table-cell mode hands the window, editor, directory and frame list to its own
                // runner. This method writes no report for this mode and only prints the pass line
                // once the runner returns.
                RunTableCellActionBarOnly(window, root, editor, outputDirectory, frames);
                Console.WriteLine($"TABLE CELL ACTION BAR SMOKE PASSED: {outputDirectory}");
                return true;
            }

            // The text placement validation runs first, and its result is passed straight into the
            // placement action-bar validation. Mesh-only mode skips both.
            if (!mesh3DOnly)
            {
                frames.AddRange(
                    ValidatePlacementActionBars(
                        window,
                        root,
                        editor,
                        outputDirectory,
                        ValidateTextPlacement(window, root, editor, outputDirectory)));
            }

            // This captures the first item created by the matrix. It later becomes the source end
            // of the arrow link, so it must outlive the loop.
            ImageItemViewModel? firstItem = null;

            ImageItemViewModel? emojiItem = null;
            // This is set only inside the mesh branch of the loop, and the mesh-only report
            // records it.
            var mesh3DWorkingAreaValidated = false;

            // In mesh-only mode the matrix is narrowed to the spec whose id is "mesh"; otherwise
            // every spec runs, in declaration order.
            var matrixSpecs = mesh3DOnly
                ? Specs.Where(spec => spec.Id == "mesh")
                : Specs;

            foreach (var spec in matrixSpecs)
            {
                // Each spec makes a fresh item, and it stays on the board after its iteration.
                // Later steps look items up again by name, such as the "Heading" text and the
                // "Decision" shape.
                var item = spec.Create();
                firstItem ??= item;
                if (spec.Id == "emoji")
                {
                    emojiItem = item;
                }
                // Adding, selecting, waiting and laying out happen in this order so that the tool
                // options bar has been rebuilt for the new selection before its title, content and
                // controls are read.
                editor.Board.Add(item, false, false);
                SelectItem(editor, item);
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);

                var options = editor.ToolOptionsBar;
                // The bar counts as shared only when it exists, is visible and is owned by the
                // selection tool. The failure message includes the selection count and primary
                // kind to help diagnose a mismatch.
                var isShared = options is not null
                    && options.IsVisible
                    && options.ToolId == ToolDetailsId.Selection;
                Require(isShared,
                    $"{spec.Title} did not resolve through the shared selection context bar " +
                    $"(selection={editor.Board.SelectionCount}, primary={editor.Board.SelectedItem?.KindLabel ?? "none"}, tool={editor.ToolOptionsBar.ToolId}, visible={editor.ToolOptionsBar.IsVisible}).");
                // The title must equal the spec's title with an ordinal, case-sensitive
                // comparison.
                Require(string.Equals(editor.ToolOptionsBar.Title, spec.Title, StringComparison.Ordinal),
                    $"{spec.Id} resolved the title '{editor.ToolOptionsBar.Title}' instead of '{spec.Title}'.");
                // The host must be both visible and hit-testable. A bar that renders but ignores
                // input fails here.
                Require(window.ToolOptionsBarHost.Visibility == System.Windows.Visibility.Visible
                        && window.ToolOptionsBarHost.IsHitTestVisible,
                    $"{spec.Title} did not produce an interactive bottom bar.");
                // Every spec names one compact control that must be present in the bar host as a
                // framework element. If it is missing, the run aborts straight away with the
                // spec's title and automation id.
                if (FindByAutomationId(window.ToolOptionsBarHost, spec.CompactAutomationId) is not System.Windows.FrameworkElement)
                {
                    throw new InvalidOperationException($"{spec.Title} did not expose its compact control '{spec.CompactAutomationId}'.");
                }

                // The content type shows which provider built the bar. Stroke items must use the
                // pen/brush context in selection-editing mode, mesh items the 3D options context,
                // and every other kind the generic selection context.
                var usesCanonicalProvider = spec.Id switch
                {
                    "stroke" => editor.ToolOptionsBar.Content is PenBrushDetailsContext { IsEditingSelection: true },
                    "mesh" => editor.ToolOptionsBar.Content is Model3DOptionsBarContext,
                    _ => editor.ToolOptionsBar.Content is SelectionOptionsBarContext
                };
                Require(usesCanonicalProvider,
                    $"{spec.Title} bypassed the canonical context provider.");

                // Stroke is the one spec excluded from the visible boolean-field check; every
                // other kind runs it.
                if (spec.Id != "stroke")
                {
                    ValidateVisibleBooleanFields(window.ToolOptionsBarHost);
                }
                if (spec.Id == "image")
                {
                    ValidateDeferredImageSections(window.ToolOptionsBarHost, editor.ToolOptionsBar.Content, outputDirectory);
                }

                if (spec.Id == "text")
                {
                    // With the font menu closed, the visible font picker must report zero results.
                    // Single also requires exactly one visible picker in the bar.
                    Require(FindVisualDescendants<FontFamilyPickerView>(window.ToolOptionsBarHost).Single(picker => picker.IsVisible).VisibleFontResultCount == 0,
                        "The closed font menu eagerly populated installed font results.");

                    var toolHeaderIcon = FindByAutomationId(window.ToolOptionsBarHost, "ToolOptions.ToolIcon") as System.Windows.Controls.Viewbox;
                    // The expected icon frame comes from the shared action-bar resource token.
                    // Width and height must each be within 0.1 of it, and the viewbox must wrap a
                    // tinted icon that has a source.
                    var toolIconFrame = (double)window.FindResource("Token.Size.ActionBar.IconFrame");
                    Require(toolHeaderIcon is not null
                            && toolHeaderIcon.IsVisible
                            && Math.Abs(toolHeaderIcon.Width - toolIconFrame) < 0.1
                            && Math.Abs(toolHeaderIcon.Height - toolIconFrame) < 0.1
                            && toolHeaderIcon.Child is TintedIcon { Source: not null },
                        "The Text header did not expose its centered raster icon at the shared action-bar scale.");

                    // Each lookup throws if its control is missing, so by the next check the array
                    // holds all eight controls in the listed order.
                    var directTextControls = new[]
                    {
                        "ContextBar.Text.FontPicker",
                        "ContextBar.Text.Size",
                        "ContextBar.Text.Colour",
                        "ContextBar.Text.Bold",
                        "ContextBar.Text.Italic",
                        "ContextBar.Text.Underline",
                        "ContextBar.Text.Strikethrough",
                        "ContextBar.Text.Justification"
                    }.Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as System.Windows.FrameworkElement
                        ?? throw new InvalidOperationException($"The compact Text context is missing '{id}'.")).ToArray();
                    // Pairing each control's left edge with the next control's left edge requires
                    // a strictly increasing sequence. For example, lefts of 10, 40 and 70 give the
                    // pairs (10, 40) and (40, 70), which pass, while any tie or reversal fails.
                    Require(directTextControls.All(control => control.IsVisible)
                            && directTextControls.Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left)
                                .Zip(directTextControls.Skip(1).Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left))
                                .All(pair => pair.First < pair.Second),
                        "The compact Text context is not ordered Font, Size, Colour, formatting, Justification.");
                    // The item must auto-size its text width by default, and none of the three
                    // Auto-size automation ids may exist in the bar.
                    Require(item.TextAutoSize
                            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.AutoSize") is null
                            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.AutoSize.Field") is null
                            && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.AutoSize.Label") is null,
                        "Text width is not automatic by default, or the removed Auto-size toggle is still present.");
                    // Each formatting and justification control must contain at least one tinted
                    // icon with a source. A plain text glyph fails the check.
                    Require(new[] { "ContextBar.Text.Bold", "ContextBar.Text.Italic", "ContextBar.Text.Underline", "ContextBar.Text.Strikethrough", "ContextBar.Text.Justification" }
                            .Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as System.Windows.FrameworkElement
                                ?? throw new InvalidOperationException($"The compact Text context is missing '{id}'."))
                            .All(control => FindVisualDescendants<TintedIcon>(control).Any(icon => icon.Source is not null)),
                        "Text formatting or justification still uses a text glyph instead of the shared raster icon family.");
                    ValidateCompactTextDropdown(window.ToolOptionsBarHost, "ContextBar.Text.Font.Field", "ContextBar.Text.FontPicker");
                    ValidateCompactTextDropdown(window.ToolOptionsBarHost, "ContextBar.Text.Justification.Field", "ContextBar.Text.Justification");
                    // The pattern passes when a control is missing or present but hidden; only a
                    // visible framework element fails.
                    Require(new[] { "ContextBar.Edit", "ContextBar.Lock", "ContextBar.Frame", "ContextBar.Delete" }.All(id =>
                            FindByAutomationId(window.ToolOptionsBarHost, id) is not System.Windows.FrameworkElement { IsVisible: true }),
                        "Text still exposes Edit, Lock, Frame, or Delete in its compact action bar.");
                }
                else if (spec.Id == "group")
                {
                    ValidateCompactGroup(window, item);
                }
                else if (spec.Id == "shape")
                {
                    ValidateCompactShape(window, item);
                }
                else if (spec.Id == "note")
                {
                    ValidateCompactNote(window, item);
                }
                else if (spec.Id == "mesh")
                {
                    // Mesh uses the same missing-or-hidden pattern for the Yaw, Pitch, Zoom and
                    // Edit ids before checking texture slots.
                    Require(new[] { "ContextBar.Mesh.Yaw", "ContextBar.Mesh.Pitch", "ContextBar.Mesh.Zoom", "ContextBar.Edit" }.All(id =>
                            FindByAutomationId(window.ToolOptionsBarHost, id) is not System.Windows.FrameworkElement { IsVisible: true }),
                        "Mesh still exposes the legacy Yaw, Pitch, Zoom, or Inspect selection bar.");
                    ValidateMeshTextureSlots(window, root, editor, item, outputDirectory, frames);
                    // This flag is set only after ValidateMeshTextureSlots returns.
                    mesh3DWorkingAreaValidated = true;
                }
                else if (spec.Id == "table")
                {
                    ValidateCompactTable(window, root, item, outputDirectory, frames);
                }

                // One frame per spec is rendered from the context chrome and keyed by the spec id,
                // after that spec's checks have passed.
                frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, spec.Id));
            }

            // Mesh-only mode ends here with its own report. The placement, expanded-surface,
            // popup, colour-picker, arrow and feedback stages below are not run.
            if (mesh3DOnly)
            {
                WriteMeshTextureSlotReport(outputDirectory, mesh3DWorkingAreaValidated);
                return true;
            }

            // firstItem is null only when the spec list produced no items. The arrow link later
            // needs a source item, so the run stops here.
            if (firstItem is null)
            {
                throw new InvalidOperationException("The context-bar matrix did not create an image item.");
            }
            // The footprint validators compare frames already rendered by the matrix, so they must
            // run after the loop has filled the list.
            ValidateCompactGroupFootprint(frames);
            ValidateCompactShapeFootprint(frames);
            ValidateCompactTableFootprint(frames);

            // Single requires exactly one regular text item named "Heading" on the board. It
            // throws if the matrix created none or more than one.
            var expandedTextItem = editor.Board.Items.Single(item => item.IsRegularText && item.Name == "Heading");
            SelectItem(editor, expandedTextItem);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            var expandToggle = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as System.Windows.Controls.Primitives.ToggleButton
                ?? throw new InvalidOperationException("The Text context expand control is missing for clipping validation.");
            // Checking the expand toggle directly, rather than clicking it, switches the bar to
            // its expanded surface before the clipping check.
            expandToggle.IsChecked = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            var textExpandedSurface = FindByAutomationId(window.ToolOptionsBarHost, "TextDetails.ExpandedSurface") as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("Expanded Text settings are missing their responsive surface.");
            // The surface's own box in its own coordinates is the containment rectangle, and each
            // control's bounds are taken relative to the same surface.
            var textExpandedBounds = new WpfRect(0, 0, textExpandedSurface.ActualWidth, textExpandedSurface.ActualHeight);
            // A control is listed as clipped when it is missing, hidden, or not fully inside the
            // surface box. The listed ids are joined into the failure message.
            var clippedTextControls = new[]
            {
                "TextDetails.Outline.Enabled", "TextDetails.Outline.Colour", "TextDetails.Outline.Thickness",
                "TextDetails.Shadow.Enabled",
                "TextDetails.Frame", "TextDetails.Frame.Shape", "TextDetails.Frame.FillStyle",
                "TextDetails.Frame.FillColour", "TextDetails.Frame.SecondaryColour", "TextDetails.Frame.BorderColour",
                "TextDetails.Frame.BorderThickness", "TextDetails.Frame.CornerRadius", "TextDetails.Frame.Padding"
            }.Select(id => (Id: id, Control: FindByAutomationId(textExpandedSurface, id) as System.Windows.FrameworkElement))
                .Where(entry => entry.Control is null || !entry.Control.IsVisible ||
                    !textExpandedBounds.Contains(BoundsIn(entry.Control, textExpandedSurface)))
                .Select(entry => entry.Id)
                .ToArray();
            // The expanded surface must be a WrapPanel at least 28 pixels tall with no clipped
            // control. The message reports the actual type and size.
            Require(textExpandedSurface is System.Windows.Controls.WrapPanel
                    && textExpandedSurface.ActualHeight >= 28 && clippedTextControls.Length == 0,
                "Expanded Text settings were cropped instead of wrapping inside the action bar: " +
                $"surface={textExpandedSurface.GetType().Name} {textExpandedSurface.ActualWidth}x{textExpandedSurface.ActualHeight}; " +
                string.Join(", ", clippedTextControls));
            frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, "text-expanded-responsive"));
            // Collapsing the toggle again returns the Text bar to its compact state before the
            // Note and Group expansion checks.
            expandToggle.IsChecked = false;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            // The expanded Note and Group validators each return a frame and output a geometry
            // record that goes into the final report.
            frames.Add(ValidateExpandedNote(window, root, editor, outputDirectory, out var noteResponsiveGeometry));
            frames.Add(ValidateExpandedGroup(window, root, editor, outputDirectory, out var groupResponsiveGeometry));
            var expandedShapeItem = editor.Board.Items.Single(item => item.IsShape && item.Name == "Decision");
            SelectItem(editor, expandedShapeItem);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            // The shape preset menu is an EditorComboBox. Its popup placement and chrome come from
            // that control's template, which is why the template is applied before the named parts
            // are looked up.
            var shapePresetCombo = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Shape.Preset") as global::InRef.Controls.EditorComboBox
                ?? throw new InvalidOperationException("The compact Shape action bar is missing its preset menu.");
            shapePresetCombo.IsDropDownOpen = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            // FindName on a template only resolves after the template has been applied, so
            // ApplyTemplate is called first.
            shapePresetCombo.ApplyTemplate();
            var shapePresetPopup = shapePresetCombo.Template.FindName("PART_Popup", shapePresetCombo) as System.Windows.Controls.Primitives.Popup;
            var shapePresetChrome = shapePresetCombo.Template.FindName("PopupChrome", shapePresetCombo) as global::InRef.Controls.EditorPopupChrome;
            // The menu must opt in to action-bar placement, its popup must be open and placed on
            // top with a framework-element child, and the shared popup chrome part must exist.
            Require(shapePresetCombo.UseActionBarPopupPlacement
                    && shapePresetPopup is not null
                    && shapePresetPopup.IsOpen
                    && shapePresetPopup.Placement == System.Windows.Controls.Primitives.PlacementMode.Top
                    && shapePresetPopup.Child is System.Windows.FrameworkElement
                    && shapePresetChrome is not null,
                "The compact Shape preset menu did not use the shared action-bar popup system.");
            // This geometry is the baseline gap that the table, expanded text frame-shape, font
            // and justification popups are later compared against.
            var shapePresetGeometry = ValidateActionBarPopupGeometry(shapePresetChrome, shapePresetCombo, "Shape preset");
            // Popup content lives in its own window rather than in the main window's visual tree,
            // so it is rendered as a detached frame from the popup child.
            frames.Add(RenderDetachedFrame((System.Windows.FrameworkElement)shapePresetPopup.Child, outputDirectory, "shape-preset-menu"));
            shapePresetCombo.IsDropDownOpen = false;
            WaitForDispatcherIdle(window.Dispatcher);
            frames.Add(ValidateExpandedShape(window, root, expandedShapeItem, outputDirectory, out var shapeResponsiveGeometry));
            // The table validator returns one frame directly and a second one through an out
            // parameter, and both are added.
            frames.Add(ValidateExpandedTable(window, root, editor, outputDirectory, out var tableActionBarGeometry, out var tableFrame));
            frames.Add(tableFrame);
            // Gaps may differ by up to 1.5 pixels. A shape gap of 6.0 against a table gap of 7.2
            // passes with a difference of 1.2, while 7.6 fails.
            Require(Math.Abs(tableActionBarGeometry.GapPx - shapePresetGeometry.GapPx) <= 1.5,
                $"Shape and Table action-bar popup gaps diverged " +
                $"(shape={shapePresetGeometry.GapPx:0.##}, table={tableActionBarGeometry.GapPx:0.##}).");
            // The Heading item is looked up and selected again because the Shape and Table steps
            // moved the selection away from it.
            var textTarget = editor.Board.Items.Single(item => item.IsRegularText && item.Name == "Heading");
            SelectItem(editor, textTarget);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            var textExpandToggle = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as System.Windows.Controls.Primitives.ToggleButton
                ?? throw new InvalidOperationException("The Text context expand control is missing.");
            textExpandToggle.IsChecked = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            var textDetails = FindVisualDescendants<TextItemDetailsView>(window.ToolOptionsBarHost).Single(view => view.IsVisible);
            // The expanded view must not repeat the first row's font picker, style toggles or
            // auto-size control; each of those ids must be absent.
            Require(FindVisualDescendants<FontFamilyPickerView>(textDetails).Any() == false &&
                    FindByAutomationId(textDetails, "TextDetails.Bold") is null &&
                    FindByAutomationId(textDetails, "TextDetails.Italic") is null &&
                    FindByAutomationId(textDetails, "TextDetails.Underline") is null &&
                    FindByAutomationId(textDetails, "TextDetails.Strikethrough") is null &&
                    FindByAutomationId(textDetails, "TextDetails.AutoSize") is null,
                "Expanded Text editing still duplicates controls owned by the compact first row.");
            // Besides the absent ids, no TextBlock may show the strings "Effects", "Box &
            // Geometry" or "Enabled".
            Require(FindByAutomationId(textDetails, "TextDetails.Effects") is null
                    && FindByAutomationId(textDetails, "TextDetails.Box") is null
                    && !FindVisualDescendants<System.Windows.Controls.TextBlock>(textDetails).Any(text =>
                        text.Text is "Effects" or "Box & Geometry" or "Enabled"),
                "Expanded Text retained an Effects group, Box & Geometry label, or redundant Enabled label.");
            var textOutlineCheck = FindByAutomationId(textDetails, "TextDetails.Outline.Enabled") as System.Windows.Controls.CheckBox
                ?? throw new InvalidOperationException("Expanded Text settings are missing the Outline checkbox.");
            var textShadowCheck = FindByAutomationId(textDetails, "TextDetails.Shadow.Enabled") as System.Windows.Controls.CheckBox
                ?? throw new InvalidOperationException("Expanded Text settings are missing the Shadow checkbox.");
            var textFrameCheck = FindByAutomationId(textDetails, "TextDetails.Frame") as System.Windows.Controls.CheckBox
                ?? throw new InvalidOperationException("Expanded Text settings are missing the Frame checkbox.");
            var textFrameShapeCombo = FindByAutomationId(textDetails, "TextDetails.Frame.Shape") as System.Windows.Controls.ComboBox
                ?? throw new InvalidOperationException("Expanded Text settings are missing the Frame shape picker.");
            // The UI checkboxes and the item's model flags must both start off. Outline, drop
            // shadow and text box are each checked separately.
            Require(textOutlineCheck.IsVisible && textShadowCheck.IsVisible && textFrameCheck.IsVisible && textFrameShapeCombo.IsVisible &&
                    textOutlineCheck.IsChecked != true && textShadowCheck.IsChecked != true &&
                    textFrameCheck.IsChecked != true &&
                    !textTarget.TextEffects.OutlineEnabled &&
                    !textTarget.TextEffects.DropShadowEnabled && !textTarget.TextBoxEnabled,
                "Expanded Text did not start with independent Outline, Shadow, and Frame toggles off.");
            var textContinuation = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings") as System.Windows.Controls.Border
                ?? throw new InvalidOperationException("Expanded Text settings are missing their shared continuation surface.");
            var textExpandedRow = FindByAutomationId(textDetails, "TextDetails.ExpandedSurface") as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("Expanded Text settings are missing their flat continuation row.");
            var collapsedTextSize = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.Size")
                as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("The compact Text size field is missing.");
            var textSelection = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Selection")
                as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("Expanded Text settings are missing their selection surface.");
            var textRoot = GetContextChrome(window);
            var firstRowBottom = BoundsIn(collapsedTextSize, textRoot);
            var expandedRowTop = BoundsIn(textExpandedRow, textRoot);
            var continuationBounds = BoundsIn(textContinuation, textRoot);
            var selectionBounds = BoundsIn(textSelection, textRoot);
            // The continuation surface's left edge must be within 12 pixels of the selection
            // surface's, with no top border. The expanded row may start at most 8 pixels below the
            // first row's Size field, and the whole chrome must be no taller than 90 pixels.
            Require(Math.Abs(continuationBounds.Left - selectionBounds.Left) <= 12
                    && textContinuation.BorderThickness.Top == 0
                    && expandedRowTop.Top - firstRowBottom.Bottom <= 8
                    && textRoot.ActualHeight <= 90,
                "Expanded Text retained an extra divider, excessive inter-row spacing, or exceeded the compact two-row height target.");
            frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, "text-expanded"));

            // Turning on only Outline must enable outline, leave drop shadow off, and reveal the
            // outline colour and thickness controls. This shows the toggles act independently.
            textOutlineCheck.IsChecked = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(textTarget.TextEffects.OutlineEnabled &&
                        !textTarget.TextEffects.DropShadowEnabled &&
                        new[] { "TextDetails.Outline.Colour", "TextDetails.Outline.Thickness" }.All(id =>
                            FindByAutomationId(textDetails, id) is System.Windows.FrameworkElement { IsVisible: true }),
                "The Outline checkbox did not independently enable the outline.");

            // Shadow and Frame are switched on together, and the frame-shape index is set only
            // after layout so that the shape picker reflects the enabled frame.
            textShadowCheck.IsChecked = true;
            textFrameCheck.IsChecked = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            // The frame check below expects index 5 of the frame-shape list to give the Diamond
            // shape preset on the item.
            textFrameShapeCombo.SelectedIndex = 5;
            WaitForDispatcherIdle(window.Dispatcher);
            var textFrameShapeMenu = textFrameShapeCombo as global::InRef.Controls.EditorComboBox
                ?? throw new InvalidOperationException("The expanded Text frame shape menu bypassed the editor combo system.");
            // Setting SelectedIndex above uses the ComboBox base, so the cast here confirms the
            // picker really is the editor combo before its popup is opened.
            textFrameShapeMenu.IsDropDownOpen = true;
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            textFrameShapeMenu.ApplyTemplate();
            var textFrameShapePopup = textFrameShapeMenu.Template.FindName("PART_Popup", textFrameShapeMenu) as System.Windows.Controls.Primitives.Popup;
            var textFrameShapeChrome = textFrameShapeMenu.Template.FindName("PopupChrome", textFrameShapeMenu) as global::InRef.Controls.EditorPopupChrome;
            Require(textFrameShapeMenu.UseActionBarPopupPlacement
                    && textFrameShapePopup is not null
                    && textFrameShapePopup.IsOpen
                    && textFrameShapePopup.Placement == System.Windows.Controls.Primitives.PlacementMode.Top
                    && textFrameShapePopup.Child is System.Windows.FrameworkElement
                    && textFrameShapeChrome is not null,
                "The expanded Text frame shape menu did not inherit the shared action-bar popup system.");
            // The expanded frame-shape menu must meet the same popup geometry check as the compact
            // shape preset, and its gap must stay within 1.5 pixels of that baseline.
            var textFrameShapeGeometry = ValidateActionBarPopupGeometry(
                textFrameShapeChrome,
                textFrameShapeMenu,
                "Expanded Text frame shape");
            Require(Math.Abs(textFrameShapeGeometry.GapPx - shapePresetGeometry.GapPx) <= 1.5,
                $"Compact and expanded action-bar combo gaps diverged " +
                $"(compact={shapePresetGeometry.GapPx:0.##}, expanded={textFrameShapeGeometry.GapPx:0.##}).");
            frames.Add(RenderDetachedFrame((System.Windows.FrameworkElement)textFrameShapePopup.Child, outputDirectory, "text-frame-shape-menu"));
            textFrameShapeMenu.IsDropDownOpen = false;
            WaitForDispatcherIdle(window.Dispatcher);
            var textFrameControlIds = new[]
            {
                "TextDetails.Frame.Shape", "TextDetails.Frame.FillStyle",
                "TextDetails.Frame.FillColour", "TextDetails.Frame.SecondaryColour", "TextDetails.Frame.BorderColour",
                "TextDetails.Frame.BorderThickness", "TextDetails.Frame.CornerRadius",
                "TextDetails.Frame.Padding"
            };
            var textFrameLabel = FindByAutomationId(textDetails, "TextDetails.Frame.Label") as System.Windows.Controls.TextBlock;
            // Every frame sub-control must be visible and at most 28 pixels tall. The label must
            // read "Frame", and the model must show outline, shadow, text box and the Diamond
            // shape all enabled at once.
            var textFrameControlsVisible = textFrameControlIds.All(id =>
                    FindByAutomationId(textDetails, id) is System.Windows.FrameworkElement { IsVisible: true } row &&
                    row.ActualHeight <= 28)
                && textFrameLabel is not null && textFrameLabel.Text == "Frame"
                && textTarget.TextEffects.OutlineEnabled
                && textTarget.TextEffects.DropShadowEnabled
                && textTarget.TextBoxEnabled
                && textTarget.TextBoxShape == ImageItemViewModel.ShapePresetKind.Diamond;
            var frameCheckRow = BoundsIn(textFrameCheck, textDetails);
            var shapeRow = BoundsIn(textFrameShapeCombo, textDetails);
            // The Frame checkbox and the shape picker must share a vertical centre within 2
            // pixels. For example, a checkbox with top 4 and height 20 has centre 14, and a combo
            // with top 2 and height 24 also has centre 14.
            var textFrameRowAligned = Math.Abs((frameCheckRow.Top + textFrameCheck.ActualHeight * 0.5) -
                                               (shapeRow.Top + textFrameShapeCombo.ActualHeight * 0.5)) <= 2;
            Require(textFrameControlsVisible && textFrameRowAligned && textRoot.ActualHeight <= 90,
                "Frame was not presented as one inline field with shape, fill, border, radius, and padding settings.");
            frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, "text-outline-shadow-frame"));

            var textFontPickerToggle = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.FontPicker")
                as System.Windows.Controls.Primitives.ToggleButton
                ?? throw new InvalidOperationException("The compact Text action bar did not expose the font picker.");
            // The toggle is checked and a Click routed event is raised on it as well, so both the
            // checked state and any click handler take effect, as they would after a real click.
            textFontPickerToggle.IsChecked = true;
            textFontPickerToggle.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            var fontMenu = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.FontMenu") as global::InRef.Controls.EditorPopupSurface
                ?? throw new InvalidOperationException("The searchable Text font menu is missing.");
            var fontPicker = FindVisualDescendants<FontFamilyPickerView>(window.ToolOptionsBarHost).Single(view => view.IsVisible);
            var fontSearch = fontPicker.FindName("FontSearchBox") as System.Windows.Controls.TextBox
                ?? throw new InvalidOperationException("The Text font search field is missing.");
            var fontResults = fontPicker.FindName("FontResultsList") as System.Windows.Controls.ListBox
                ?? throw new InvalidOperationException("The Text font results list is missing.");
            // The target is the first installed family whose name differs from the item's current
            // font, ignoring case. "Segoe UI" is used only when no such family exists.
            var targetFamily = FontFamilyCatalog.InstalledFamilyNames
                .FirstOrDefault(name => !string.Equals(name, textTarget.TextFontFamilyName, StringComparison.OrdinalIgnoreCase))
                ?? "Segoe UI";
            fontSearch.Text = targetFamily;
            WaitForDispatcherIdle(window.Dispatcher);
            // The result must appear in the filtered list with a case-insensitive name match. If
            // it does not, targetFontResult stays null and the menu check below fails.
            var targetFontResult = fontResults.Items.OfType<string>()
                .FirstOrDefault(name => string.Equals(name, targetFamily, StringComparison.OrdinalIgnoreCase));
            // The font menu must be an open anchored popover with a tail, placed on top and
            // centred on its anchor.
            Require(fontMenu.IsOpen
                    && fontMenu.OverlayKind == global::InRef.Controls.EditorOverlayKind.AnchoredPopover
                    && fontMenu.ShowAnchorTail
                    && fontMenu.Placement == System.Windows.Controls.Primitives.PlacementMode.Top
                    && fontMenu.PlacementHorizontalAlignment == System.Windows.HorizontalAlignment.Center
                    && fontSearch.IsVisible
                    && targetFontResult is not null,
                "The Text font menu did not expose a working searchable installed-font result.");
            fontMenu.ApplyTemplate();
            var fontPopup = fontMenu.Template.FindName("PART_Popup", fontMenu) as System.Windows.Controls.Primitives.Popup;
            Require(fontPopup?.Child is System.Windows.FrameworkElement,
                "The Text font menu did not expose its rendered popup surface.");
            var fontMenuChrome = fontMenu.Template.FindName("PopupChrome", fontMenu) as global::InRef.Controls.EditorPopupChrome
                ?? throw new InvalidOperationException("The Text font menu is missing the shared action-bar popup chrome.");
            var fontGeometry = ValidateActionBarPopupGeometry(
                fontMenuChrome,
                textFontPickerToggle,
                "Text font");
            frames.Add(RenderDetachedFrame((System.Windows.FrameworkElement)fontPopup.Child, outputDirectory, "text-font-menu"));
            // Selecting the result and raising Enter as a PreviewKeyDown on the list simulates
            // keyboard selection. The check then requires the item's font to change and the menu
            // to close.
            fontResults.SelectedItem = targetFontResult;
            var keyDown = new System.Windows.Input.KeyEventArgs(
                System.Windows.Input.Keyboard.PrimaryDevice,
                System.Windows.PresentationSource.FromVisual(window),
                Environment.TickCount,
                System.Windows.Input.Key.Enter)
            {
                RoutedEvent = System.Windows.Input.Keyboard.PreviewKeyDownEvent
            };
            fontResults.RaiseEvent(keyDown);
            WaitForDispatcherIdle(window.Dispatcher);
            Require(string.Equals(textTarget.TextFontFamilyName, targetFamily, StringComparison.OrdinalIgnoreCase) && !fontMenu.IsOpen,
                "Keyboard font selection did not update the Text object and close the menu.");

            var textJustificationToggle = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.Justification")
                as System.Windows.Controls.Primitives.ToggleButton
                ?? throw new InvalidOperationException("The compact Text action bar is missing its justification picker.");
            // The justification toggle is opened the same way as the font picker, by checking it
            // and raising Click.
            textJustificationToggle.IsChecked = true;
            textJustificationToggle.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            var textJustificationPicker = FindVisualDescendants<TextJustificationPickerView>(window.ToolOptionsBarHost).Single(view => view.IsVisible);
            var textJustificationMenu = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Text.Justification.Menu") as global::InRef.Controls.EditorPopupSurface
                ?? throw new InvalidOperationException("The Text justification popup is missing.");
            var justifyLeft = textJustificationPicker.FindName("HorizontalLeftButton") as System.Windows.Controls.Primitives.ToggleButton;
            var justifyCenter = textJustificationPicker.FindName("HorizontalCenterButton") as System.Windows.Controls.Primitives.ToggleButton;
            var justifyRight = textJustificationPicker.FindName("HorizontalRightButton") as System.Windows.Controls.Primitives.ToggleButton;
            var justifyFill = textJustificationPicker.FindName("HorizontalJustifyButton") as System.Windows.Controls.Primitives.ToggleButton;
            var justifyBottom = textJustificationPicker.FindName("VerticalBottomButton") as System.Windows.Controls.Primitives.ToggleButton;
            var justificationTitle = textJustificationPicker.FindName("JustificationTitle") as System.Windows.Controls.TextBlock;
            var horizontalHeading = textJustificationPicker.FindName("HorizontalHeading") as System.Windows.Controls.TextBlock;
            var verticalHeading = textJustificationPicker.FindName("VerticalHeading") as System.Windows.Controls.TextBlock;
            // The popup must be an open, centred anchored popover with its choice buttons. Its
            // title must read "Justify" at size 13, and both row headings must be size 13, normal
            // weight, solid-brush coloured and not narrower than their desired width, within 0.5
            // pixels.
            Require(textJustificationMenu.IsOpen
                    && textJustificationMenu.OverlayKind == global::InRef.Controls.EditorOverlayKind.AnchoredPopover
                    && textJustificationMenu.ShowAnchorTail
                    && textJustificationMenu.PlacementHorizontalAlignment == System.Windows.HorizontalAlignment.Center
                    && justifyLeft is not null && justifyCenter is not null && justifyRight is not null
                    && justifyFill is not null && justifyBottom is not null
                    && justificationTitle is not null && justificationTitle.Text == "Justify"
                    && justificationTitle.FontSize == 13
                    && new[] { horizontalHeading, verticalHeading }.All(heading =>
                        heading is not null
                        && Math.Abs(heading.FontSize - 13) <= 0.01
                        && heading.FontWeight == System.Windows.FontWeights.Normal
                        && heading.Foreground is System.Windows.Media.SolidColorBrush
                        && heading.ActualWidth + 0.5 >= heading.DesiredSize.Width),
                "The Text justification popup is missing its title, choices, or compact row headings.");
            // The horizontal buttons were null-checked above, so the null-forgiving operators are
            // backed by that check. The top and centre vertical buttons are looked up here and
            // null-checked in the next condition.
            var horizontalChoices = new[] { justifyLeft!, justifyCenter!, justifyRight!, justifyFill! };
            var verticalChoices = new[]
            {
                textJustificationPicker.FindName("VerticalTopButton") as System.Windows.Controls.Primitives.ToggleButton,
                textJustificationPicker.FindName("VerticalCenterButton") as System.Windows.Controls.Primitives.ToggleButton,
                justifyBottom
            };
            // Every choice must be at most 23 pixels tall with centred content, and the horizontal
            // choices must not contain tinted icons.
            Require(new[] { horizontalChoices, verticalChoices }.SelectMany(row => row).ToArray().All(choice =>
                    choice is not null
                    && choice.ActualHeight <= 23
                    && choice.HorizontalContentAlignment == System.Windows.HorizontalAlignment.Center
                    && choice.VerticalContentAlignment == System.Windows.VerticalAlignment.Center)
                && horizontalChoices.All(choice => choice.ActualHeight <= 23
                    && FindVisualDescendants<TintedIcon>(choice).Any() == false),
                "The Text justification popup choices are oversized, off-centre, or repeat alignment icons.");
            // Clicking Justify alone must set the item's horizontal alignment to Justify before
            // the combined centre and bottom case is tried.
            justifyFill.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Require(textTarget.TextAlignment == System.Windows.TextAlignment.Justify,
                "The Text justification popup did not apply horizontal Justify.");
            // Both clicks run before the wait, so the check confirms that the horizontal and
            // vertical rows apply independently in the same pass.
            justifyCenter.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            justifyBottom.RaiseEvent(new System.Windows.RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            WaitForDispatcherIdle(window.Dispatcher);
            Require(textTarget.TextAlignment == System.Windows.TextAlignment.Center &&
                    textTarget.NoteVerticalAlignment == System.Windows.VerticalAlignment.Bottom,
                "The Text justification popup did not apply horizontal centre and vertical bottom.");
            textJustificationMenu.ApplyTemplate();
            var textJustificationPopup = textJustificationMenu.Template.FindName("PART_Popup", textJustificationMenu) as System.Windows.Controls.Primitives.Popup;
            Require(textJustificationPopup?.Child is System.Windows.FrameworkElement,
                "The Text justification popup did not expose its rendered surface.");
            var justificationChrome = textJustificationMenu.Template.FindName("PopupChrome", textJustificationMenu) as global::InRef.Controls.EditorPopupChrome
                ?? throw new InvalidOperationException("The Text justification popup chrome is missing.");
            var justificationGeometry = ValidateActionBarPopupGeometry(
                justificationChrome,
                textJustificationToggle,
                "Text justification");
            // The shape, font and justification gaps are compared in a chain, each consecutive
            // pair within 1.5 pixels.
            Require(Math.Abs(shapePresetGeometry.GapPx - fontGeometry.GapPx) <= 1.5
                    && Math.Abs(fontGeometry.GapPx - justificationGeometry.GapPx) <= 1.5,
                $"Action-bar popup gaps diverged (shape={shapePresetGeometry.GapPx:0.##}, " +
                $"font={fontGeometry.GapPx:0.##}, justify={justificationGeometry.GapPx:0.##}).");
            frames.Add(RenderDetachedFrame((System.Windows.FrameworkElement)textJustificationPopup.Child, outputDirectory, "text-justification-menu"));
            // Closing the popover and unchecking its toggle leaves the bar in a neutral state
            // before the scale probe reopens it.
            textJustificationMenu.Close();
            textJustificationToggle.IsChecked = false;

            // Both lists gather one entry per probed scale and go into the report's Coherence
            // section.
            var popupGeometryScales = new List<ActionBarPopupScaleGeometry>();
            var nonActionPopupScaleGeometry = new List<NonActionBarPopupScaleGeometry>();
            var responsivePopupRoot = window.FindName("ViewportOverlayHost") as System.Windows.Controls.Grid
                ?? throw new InvalidOperationException("The viewport overlay host is missing for the popup scale probe.");
            // This invisible, non-hit-testable 80 by 28 border gives the probe popup a fixed
            // anchor at the centre of the viewport overlay.
            var nonActionPopupPlacementTarget = new System.Windows.Controls.Border
            {
                Width = 80,
                Height = 28,
                Background = System.Windows.Media.Brushes.Transparent,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                IsHitTestVisible = false
            };
            // The probe popup uses right placement with non-zero offsets and margins, so the
            // validator can check that a popup outside the action bar keeps its own geometry at
            // every scale.
            var nonActionPopup = new global::InRef.Controls.EditorPopupSurface
            {
                PlacementTarget = nonActionPopupPlacementTarget,
                Placement = System.Windows.Controls.Primitives.PlacementMode.Right,
                HorizontalOffset = 7,
                VerticalOffset = 5,
                MarginToTarget = new System.Windows.Thickness(11, 13, 17, 3),
                StaysOpen = true,
                CloseOnWindowDeactivate = false,
                Content = new System.Windows.Controls.Border { Width = 120, Height = 60 }
            };
            // Both elements are raised to z-index 200 inside the overlay grid before they are
            // added.
            System.Windows.Controls.Panel.SetZIndex(nonActionPopupPlacementTarget, 200);
            System.Windows.Controls.Panel.SetZIndex(nonActionPopup, 200);
            responsivePopupRoot.Children.Add(nonActionPopupPlacementTarget);
            responsivePopupRoot.Children.Add(nonActionPopup);

            // At each of 0.75, 1.5 and 2.0, the probe popup, the expanded frame-shape menu and the
            // justification popover are opened one at a time and measured. Each one is closed
            // before the next opens.
            foreach (var scale in new[] { 0.75, 1.5, 2.0 })
            {
                UiScaleService.Instance.SetUiScale(scale, persist: false);
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                nonActionPopup.IsOpen = true;
                WaitForDispatcherIdle(window.Dispatcher);
                nonActionPopup.ApplyTemplate();
                var nonActionTooltip = nonActionPopup.Template.FindName("PART_Popup", nonActionPopup) as System.Windows.Controls.Primitives.Popup;
                Require(nonActionTooltip?.Child is System.Windows.FrameworkElement,
                    $"The non-action-bar popup scale probe did not render at {scale:0.##}x.");
                nonActionPopupScaleGeometry.Add(ValidateNonActionBarPopupGeometry(
                    nonActionPopup,
                    (System.Windows.FrameworkElement)nonActionTooltip.Child,
                    nonActionPopupPlacementTarget,
                    scale));
                nonActionPopup.Close();
                WaitForDispatcherIdle(window.Dispatcher);
                textFrameShapeMenu.IsDropDownOpen = true;
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                var topGeometry = ValidateActionBarPopupGeometry(
                    textFrameShapeChrome,
                    textFrameShapeMenu,
                    $"Expanded Text frame shape at {scale:0.##}x");
                textFrameShapeMenu.IsDropDownOpen = false;
                WaitForDispatcherIdle(window.Dispatcher);
                textJustificationToggle.IsChecked = true;
                // The justification surface is opened through IsOpen here rather than by clicking,
                // after checking the toggle to match the earlier state.
                textJustificationMenu.IsOpen = true;
                WaitForDispatcherIdle(window.Dispatcher);
                Layout(root);
                var bottomGeometry = ValidateActionBarPopupGeometry(
                    justificationChrome,
                    textJustificationToggle,
                    $"Text justification at {scale:0.##}x");
                // Each record pairs the scale with the gap and centre offset of the top-anchored
                // menu and of the justification popover.
                popupGeometryScales.Add(new ActionBarPopupScaleGeometry(
                    scale,
                    topGeometry.GapPx,
                    topGeometry.CentreDeltaPx,
                    bottomGeometry.GapPx,
                    bottomGeometry.CentreDeltaPx));
                textJustificationMenu.Close();
                textJustificationToggle.IsChecked = false;
                WaitForDispatcherIdle(window.Dispatcher);
            }

            // The scale is reset to 1.0 and the layout settles before the probe elements are
            // removed.
            UiScaleService.Instance.SetUiScale(1.0, persist: false);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            // Opening and then closing the probe once more at 1.0 leaves it closed before it
            // leaves the overlay's children.
            nonActionPopup.IsOpen = true;
            nonActionPopup.Close();
            WaitForDispatcherIdle(window.Dispatcher);
            responsivePopupRoot.Children.Remove(nonActionPopup);
            responsivePopupRoot.Children.Remove(nonActionPopupPlacementTarget);

            // The emoji item was captured by the matrix. Without it the emoji popup cannot be
            // checked against the justification geometry.
            if (emojiItem is null)
            {
                throw new InvalidOperationException("The context-bar matrix did not create an emoji item.");
            }

            // Unlike emoji-only mode, the emoji popup is validated here against the justification
            // chrome and geometry measured above.
            var emojiValidation = ValidateEmojiPopup(
                window,
                root,
                editor,
                emojiItem,
                justificationChrome,
                justificationGeometry,
                outputDirectory);
            var emojiGeometry = emojiValidation.Geometry;
            frames.Add(emojiValidation.RenderedPopup);

            // These colour-picker checks are pure calculations with no rendering. The anchor is a
            // 22 by 22 swatch at (760, 980), the content is 320 by 420, and the work area is 1920
            // by 1040.
            var colourPickerPlacement = ColorPickerService.CalculateAnchoredPlacement(
                new WpfRect(760, 980, 22, 22),
                new WpfSize(320, 420),
                new WpfRect(0, 0, 1920, 1040));
            // The content must open above the anchor and end at or above y 969, which is at least
            // 11 pixels above the anchor's top at 980. It must also stay 8 pixels inside both side
            // edges.
            Require(colourPickerPlacement.Placement == System.Windows.Controls.Primitives.PlacementMode.Top
                    && colourPickerPlacement.Position.Y + 420 <= 969
                    && colourPickerPlacement.Position.X >= 8
                    && colourPickerPlacement.Position.X + 320 <= 1912,
                "The colour picker placement policy did not open near and above a bottom-bar swatch.");
            var colourPickerTopPlacement = ColorPickerService.CalculateAnchoredPlacement(
                new WpfRect(760, 6, 22, 22),
                new WpfSize(320, 420),
                new WpfRect(0, 0, 1920, 1040));
            // With the anchor at y 6 there is no room above, so the picker must flip below and
            // start at or after y 39, at least 11 pixels under the anchor's bottom at 28.
            Require(colourPickerTopPlacement.Placement == System.Windows.Controls.Primitives.PlacementMode.Bottom
                    && colourPickerTopPlacement.Position.Y >= 39,
                "The colour picker placement policy did not flip below an anchor near the top work-area edge.");
            var colourPickerEdgePlacement = ColorPickerService.CalculateAnchoredPlacement(
                new WpfRect(30, 980, 22, 22),
                new WpfSize(320, 420),
                new WpfRect(0, 0, 1920, 1040));
            // For an anchor at x 30 the picker is clamped to x 8. The tail centre is 8 + 160 +
            // offset and must equal the anchor centre 41, so the offset must be -127.
            var colourPickerTailCentre = colourPickerEdgePlacement.Position.X +
                                         320 / 2d + colourPickerEdgePlacement.AnchorTailOffset;
            Require(Math.Abs(colourPickerEdgePlacement.Position.X - 8) <= 0.1 &&
                    colourPickerEdgePlacement.AnchorTailOffset < 0 &&
                    Math.Abs(colourPickerTailCentre - (30 + 22 / 2d)) <= 0.1,
                "The colour picker tail did not track a horizontally clamped anchor.");
            // The first colour swatch in the bar must report the bar host itself as its vertical
            // placement anchor.
            var barSwatch = FindVisualDescendants<EditorColorSwatch>(window.ToolOptionsBarHost).FirstOrDefault();
            Require(barSwatch is not null
                    && ReferenceEquals(ColorPickerService.GetVerticalPlacementAnchor(barSwatch), window.ToolOptionsBarHost),
                "Bottom-bar controls did not inherit the colour picker's shared vertical anchor.");
            // All rectangles are multiplied by the scale. At 1.5 the bar top is 1395 and the
            // swatch centre is 1140 + 16.5 = 1156.5; the picker must sit on top with its bottom
            // exactly at 1395 and its tail centred at 1156.5, each within 0.1.
            foreach (var scale in new[] { 0.75, 1.0, 1.5, 2.25 })
            {
                var scaledBarBounds = new WpfRect(600 * scale, 930 * scale, 400 * scale, 100 * scale);
                var scaledSwatchBounds = new WpfRect(760 * scale, 980 * scale, 22 * scale, 22 * scale);
                var scaledContentSize = new WpfSize(320 * scale, 420 * scale);
                var scaledWorkArea = new WpfRect(0, 0, 1920 * scale, 1040 * scale);
                var scaledPlacement = ColorPickerService.CalculateAnchoredPlacement(
                    scaledSwatchBounds,
                    scaledContentSize,
                    scaledWorkArea,
                    0,
                    8,
                    scale,
                    scaledBarBounds);
                var scaledCentre = scaledPlacement.Position.X + scaledContentSize.Width / 2d +
                                   scaledPlacement.AnchorTailOffset;
                Require(scaledPlacement.Placement == System.Windows.Controls.Primitives.PlacementMode.Top &&
                        Math.Abs(scaledPlacement.Position.Y + scaledContentSize.Height - scaledBarBounds.Top) <= 0.1 &&
                        Math.Abs(scaledCentre - (scaledSwatchBounds.Left + scaledSwatchBounds.Width / 2d)) <= 0.1,
                    $"The colour picker did not preserve the shared bar edge and swatch-centred tail at {scale:0.##}x.");

                // Rect is a value type, so these assignments change only the local copies. The bar
                // now spans 6s to 106s, and at 1.5 the flipped picker must start at 159.
                scaledBarBounds.Y = 6 * scale;
                scaledSwatchBounds.Y = 40 * scale;
                var flippedPlacement = ColorPickerService.CalculateAnchoredPlacement(
                    scaledSwatchBounds,
                    scaledContentSize,
                    scaledWorkArea,
                    0,
                    8,
                    scale,
                    scaledBarBounds);
                Require(flippedPlacement.Placement == System.Windows.Controls.Primitives.PlacementMode.Bottom &&
                        Math.Abs(flippedPlacement.Position.Y - scaledBarBounds.Bottom) <= 0.1,
                    $"The colour picker did not flip below the shared bar edge at {scale:0.##}x.");
            }

            // The link runs from the first matrix item's right port to the Decision shape's left
            // port, so the board has a selectable arrow between two existing items.
            var link = new BoardLinkViewModel
            {
                FromId = firstItem.Id,
                ToId = expandedShapeItem.Id,
                FromPort = BoardLinkViewModel.Port.Right,
                ToPort = BoardLinkViewModel.Port.Left
            };
            // The link is added without marking the board dirty and with a selection update, then
            // selected directly.
            editor.Board.AddLink(link, markDirty: false, updateSelection: true);
            SelectLink(editor, link);
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            var arrowOptions = editor.ToolOptionsBar;
            Require(arrowOptions is not null
                    && arrowOptions.IsVisible
                    && arrowOptions.ToolId == ToolDetailsId.Selection
                    && arrowOptions.Title == "Arrow"
                    && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Arrow.Style") is not null,
                "Selected arrows did not expose the shared Arrow style context.");
            // The arrow checks continue with the compact layout, a rendered frame, the footprint
            // comparison against earlier frames, the style menu and the expanded surface.
            ValidateCompactArrow(window, link);
            frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, "arrow"));
            ValidateCompactArrowFootprint(frames);
            frames.Add(ValidateArrowStyleMenu(window, root, outputDirectory));
            frames.Add(ValidateExpandedArrow(window, root, link, outputDirectory, out var arrowResponsiveGeometry));

            // CreateFeedbackNoteAt can return null, which aborts the run. The bar is refreshed
            // explicitly after creation so it reflects the new note.
            var feedbackNote = editor.CreateFeedbackNoteAt(
                new WpfPoint(360, 240),
                "Check the compact action bar");
            if (feedbackNote is null)
            {
                throw new InvalidOperationException("Could not create a feedback note for the context-bar smoke.");
            }

            editor.ToolOptionsBar.Refresh();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);

            var resolveControl = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Feedback.Resolve") as System.Windows.Controls.CheckBox
                ?? throw new InvalidOperationException("Feedback notes did not expose the shared resolved slide box in the compact context bar.");
            var colourControl = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Feedback.Colour") as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("Feedback notes did not expose a compact colour swatch.");
            var styleControl = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Feedback.Style") as System.Windows.Controls.ComboBox
                ?? throw new InvalidOperationException("Feedback notes did not expose a compact marker-style field.");
            var scaleControl = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Feedback.Scale") as System.Windows.FrameworkElement
                ?? throw new InvalidOperationException("Feedback notes did not expose a compact scale field.");
            var feedbackOptions = editor.ToolOptionsBar;
            var feedbackVisible = feedbackOptions is not null
                && feedbackOptions.IsVisible
                && feedbackOptions.ToolId == ToolDetailsId.Selection
                && feedbackOptions.Title == "Feedback note";
            // The resolve box must start unchecked, and the colour, style and scale controls must
            // be no wider than 30, 84 and 72 pixels respectively.
            Require(feedbackVisible
                    && resolveControl.IsChecked == false
                    && colourControl.ActualWidth <= 30
                    && styleControl.ActualWidth <= 84
                    && scaleControl.ActualWidth <= 72,
                "Feedback notes did not use the shared compact colour, style, scale, and resolved-slide action-bar treatment.");

            // The marker check runs straight after setting SelectedValue, with no dispatcher wait,
            // so the binding must update the note immediately.
            styleControl.SelectedValue = FeedbackNoteMarkerStyle.Diamond;
            Require(feedbackNote.MarkerStyle == FeedbackNoteMarkerStyle.Diamond,
                "The compact feedback style field did not update the selected marker.");
            // Resolving runs the checkbox's command with its parameter directly, rather than
            // toggling the checkbox, and then waits before checking the note.
            resolveControl.Command.Execute(resolveControl.CommandParameter);
            WaitForDispatcherIdle(window.Dispatcher);
            Require(feedbackNote.IsResolved,
                "The compact feedback action did not resolve the selected note.");
            frames.Add(RenderFrame(root, GetContextChrome(window), outputDirectory, "feedback"));

            // Clearing and updating the selection, then preferring selection details, must
            // collapse the bar host rather than leave an empty bar.
            editor.Board.ClearSelection();
            editor.Board.UpdateSelection();
            editor.PreferSelectionDetails();
            WaitForDispatcherIdle(window.Dispatcher);
            Layout(root);
            Require(window.ToolOptionsBarHost.Visibility == System.Windows.Visibility.Collapsed,
                "The context bar remained visible after the selection was cleared.");

            var outputPath = Path.Combine(outputDirectory, "context-bar-matrix.png");
            // The gallery is rendered only after every check has passed. Its file name is recorded
            // in the report, and FramesRendered counts the frames in it.
            RenderMatrix(frames, outputPath);

            // The report lists every spec id plus "arrow" and "feedback", the measured gaps and
            // centre offsets at 1x, the per-scale popup records, and the responsive geometry
            // records returned by the expanded validators.
            File.WriteAllText(
                Path.Combine(outputDirectory, "context-bar-visual-smoke-report.json"),
                JsonSerializer.Serialize(new
                {
                    Passed = true,
                    SharedSelectionContextBar = true,
                    Specs = Specs.Select(spec => spec.Id).Append("arrow").Append("feedback").ToArray(),
                    ActionBarPopupFamilies = new[] { "note", "group", "shape", "table", "text", "emoji", "arrow" },
                    ControlOrder = new[] { "text", "note", "table", "shape", "group", "arrow" },
                    ActionBarPopupUsingSharedSystem = true,
                    ActionBarPopupScaleCoherence = true,
                    TextFrameShapeMenuActionBarParity = true,
                    PlacementActionBarEdgeAware = true,
                    ColourPickerAnchoredToSharedBarEdge = true,
                    Coherence = new
                    {
                        actionBarPopupGap1x = justificationGeometry.GapPx,
                        emojiPopupVisualGap1x = emojiGeometry.GapPx,
                        shapePresetPopupCentreDelta1x = shapePresetGeometry.CentreDeltaPx,
                        tablePopupCentreDelta1x = tableActionBarGeometry.CentreDeltaPx,
                        textFrameShapePopupCentreDelta1x = textFrameShapeGeometry.CentreDeltaPx,
                        textFontPopupCentreDelta1x = fontGeometry.CentreDeltaPx,
                        textJustificationPopupCentreDelta1x = justificationGeometry.CentreDeltaPx,
                        actionBarPopupBehaviour = popupGeometryScales,
                        nonActionBarPopupBehaviour = nonActionPopupScaleGeometry
                    },
                    TextExpandedWrapsResponsively = true,
                    TextOutlineShadowFrameIndependent = true,
                    TextFontMenuKeyboardSelection = true,
                    TextJustificationPopover = true,
                    TextVerticalAlignmentApplied = true,
                    DeferredImageSections = true,
                    Mesh3DWorkingAreaControlContract = true,
                    GroupResponsiveGeometry = groupResponsiveGeometry,
                    ExpandedGroupControlsResponsive = true,
                    ExpandedShapeControlsResponsive = true,
                    ShapeResponsiveGeometry = shapeResponsiveGeometry,
                    ExpandedNoteColourAndSlideControlsResponsive = true,
                    NoteResponsiveGeometry = noteResponsiveGeometry,
                    NoteColourAndSlideControlsResponsive = true,
                    TableCompactGeometryActions = true,
                    TableIdentitySurfaceResponsive = true,
                    ArrowStyleMenu = true,
                    ExpandedArrowControlsResponsive = true,
                    FeedbackNoteCompactControls = true,
                    SelectionClearedHidesContextBar = true,
                    ArrowResponsiveGeometry = arrowResponsiveGeometry,
                    FramesRendered = frames.Count,
                    Gallery = Path.GetFileName(outputPath),
                    EraserDiameterPx = UserPreferencesService.Current.EraserDiameterPx
                }, new JsonSerializerOptions { WriteIndented = true }));

            Console.WriteLine($"CONTEXT BAR VISUAL SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Any exception thrown inside the try block, including a failed lookup or a Single
            // mismatch, overwrites the report with Passed false and the full exception text, and
            // sets exitCode to 1.
            File.WriteAllText(
                Path.Combine(outputDirectory, "context-bar-visual-smoke-report.json"),
                JsonSerializer.Serialize(new { Passed = false, Error = exception.ToString() },
                    new JsonSerializerOptions { WriteIndented = true }));
            Console.Error.WriteLine($"CONTEXT BAR VISUAL SMOKE FAILED: {exception}");
            exitCode = 1;
        }
        finally
        {
            // The preferences scope is disposed before the UI scale is restored and before the
            // window is closed.
            preferences.Dispose();
            if (Math.Abs(UiScaleService.Instance.UiScale - originalUiScale) > 0.0001)
            {
                UiScaleService.Instance.SetUiScale(originalUiScale, persist: false);
            }

            try
            {
                // The window is closed with confirmed prompts suppressed. Any exception from
                // closing is swallowed so it cannot replace the outcome already written to the
                // report.
                using (BoardCloseGuard.SuppressConfirmedPrompts())
                {
                    window?.Close();
                }
            }
            catch
            {
                // The report above preserves the actionable failure.
            }

            // The original shutdown mode is put back only when an application existed and its mode
            // was captured at the start.
            if (application is not null && originalShutdownMode is not null)
            {
                application.ShutdownMode = originalShutdownMode.Value;
            }
        }

        return true;
    }
}
