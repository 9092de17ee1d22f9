/*
 * Runs a headless self-check of the Search command palette when the process is started with the
 * smoke switch, then reports the outcome as a process exit code. TryRunFromArgs builds a sample
 * catalog and an unshown palette, then drives it through typed, cleared and unmatched queries.
 * After each query it asserts the ranking, filtering, selection, placeholder, layout, keycap
 * rendering and pointer placement, and renders PNG snapshots. VerifySpaceShortcutRouting
 * separately boots a hidden main window and synthesizes Space and F3 key events to prove shortcut
 * routing. Every check goes through Require, so the first failed expectation throws, aborts the
 * remaining checks and is logged as the single failure.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Collections;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.UI;
using InRef.Windows;
using static InRef.Windows.CommandSearchWindow;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Deterministic native smoke checks for every visual and projection state
/// reachable without human interaction. Pixel-heading direction is covered
/// by the main-window mouse-route smoke.
/// </summary>
public static class SearchPaletteSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against every argument; the argument right after it may name the
    /// output directory.
    /// </summary>
    public const string CommandLineSwitch = "--search-palette-smoke";

    /// <summary>
    /// Returns false only when the switch is absent, so normal startup continues; otherwise it
    /// always returns true and reports pass or fail through exitCode (0 or 1).
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Searching `args ?? []` gives -1 for a null array, so the later `args!` is reached only
        // when args is non-null.
        int switchIndex = Array.FindIndex(args ?? [], argument =>
            string.Equals(argument, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        try
        {
            // The next argument counts as a directory only if it exists and does not start with
            // "--". For example `--search-palette-smoke out` resolves `out` to a full path, while
            // `--search-palette-smoke --other` falls back to the generated diagnostics location.
            string outputDirectory = switchIndex + 1 < args!.Length &&
                                     !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : GeneratedArtifactPaths.Diagnostics("search-palette-smoke");
            Directory.CreateDirectory(outputDirectory);
            var entries = CreateEntries();
            var selectAll = entries.Single(entry => entry.ActionId == "board.select_all");
            var window = new CommandSearchWindow();
            // Setup receives a callback that ignores its argument.
            window.Setup(entries, _ => { });
            // The palette's default gestures are asserted before any UI probing, because the
            // shortcut routing test below depends on Space and F3 being the defaults.
            var requirement = KeyBindingService.GetDefinition("app.command_search") ??
                              throw new InvalidOperationException("Search has no keybinding definition.");
            Require(requirement is not null &&
                    requirement.DefaultPrimary == "Space" &&
                    requirement.DefaultSecondary == "F3",
                "Search must default to Space with F3 as its fallback shortcut.");
            Require(string.Equals(KeyBindingService.GetDisplayString("Space"), "Space", StringComparison.Ordinal),
                "The Space shortcut must have a stable user-facing label.");
            // Runs before the palette checks below; it restores the user's binding and the
            // application's shutdown mode on exit, even when it throws.
            VerifySpaceShortcutRouting();
            Require(window.Title == "Search", "The palette title must be Search.");
            Require(window.PaletteChrome.Width <= 420,
                "The visible Search palette must remain compact.");
            // The window itself must be wider than the visible chrome, so that the drop shadow has
            // room to draw inside the window bounds.
            Require(window.Width > window.PaletteChrome.Width,
                "The Search window must reserve transparent gutter space for its shadow.");
            // These checks treat a lower CalculateMatchScore as a better rank, and a score under
            // 1,000,000 as a match.
            Require(CalculateMatchScore(selectAll, "sel al") <
                    CalculateMatchScore(entries.Single(entry => entry.ActionId == "edit.arrange"), "sel al"),
                "Multi-token fuzzy ranking must prefer Select All for 'sel al'.");
            // "stb" is checked as an ordered match against the initials of Send to Blender.
            Require(CalculateMatchScore(entries.Single(entry => entry.ActionId == "bridge.blender.send"), "stb") < 1_000_000,
                "Ordered fuzzy search must find Send to Blender from 'stb'.");
            // "Ctrl+A" must come back as the two tokens Ctrl and A, not as one string; entries
            // with an empty shortcut must yield zero tokens.
            Require(selectAll.ShortcutTokens.SequenceEqual(["Ctrl", "A"]),
                "Search must split Ctrl+A into the same per-key tokens used by the bottom bar.");
            Require(entries.Single(entry => entry.ActionId == "edit.arrange").ShortcutTokens.Count == 0,
                "Commands without a hotkey must not render an empty keycap.");

            // Results and selection are read right after assigning Text, so the palette must
            // filter and select synchronously on text change.
            window.SearchBox.Text = "sel al";
            var visibleResults = window.ResultsList.Items.Cast<CommandEntry>().ToArray();
            Require(visibleResults.Length == 1,
                "'sel al' must reduce the sample catalog to one result; got [" +
                string.Join(", ", visibleResults.Select(entry => entry.Title)) + "].");
            Require(ReferenceEquals(window.ResultsList.SelectedItem, selectAll),
                "The best result must be selected automatically.");
            var toggleGrid = entries.Single(entry => entry.ActionId == "view.toggleGrid");
            // "grid" also puts a descender (g) in the typed text for the snapshot rendered below.
            window.SearchBox.Text = "grid";
            Require(ReferenceEquals(window.ResultsList.SelectedItem, toggleGrid),
                "The typed descender probe must select Toggle Grid.");
            Require(window.SearchPlaceholder.Visibility == Visibility.Collapsed,
                "The Search placeholder must disappear as soon as the user types.");
            string typedPath = Path.Combine(outputDirectory, "search-palette-typed.png");
            Render(window, typedPath);
            // Clearing the query restores the full list, which the full render and
            // VerifyResultRows both need, because they walk one row per catalog entry.
            window.SearchBox.Text = string.Empty;
            Require(window.SearchPlaceholder.Visibility == Visibility.Visible,
                "The Search placeholder must return when the query is cleared.");
            Require(window.ResultsList.Items.Count == entries.Length,
                "The visual smoke must render the complete unfiltered result list.");

            string renderPath = Path.Combine(outputDirectory, "search-palette.png");
            // Render performs Measure, Arrange and UpdateLayout, so the ActualWidth and
            // ActualHeight values read by the visual checks after this line come from this layout
            // pass.
            var renderSize = Render(window, renderPath);
            VerifyVisualContract(window);
            VerifyResultRows(window, entries);
            VerifyPointerPlacementMath(window.PaletteChrome.Margin);
            // Runs last, because it leaves the list empty and would break the per-row checks
            // above.
            window.SearchBox.Text = "no matching action";
            Require(window.ResultsList.Items.Count == 0, "An unrelated query must show no results.");
            Require(window.ResultsList.SelectedItem is null, "The selection must clear when no result exists.");
            // Query and ResultCount describe the full-list render, not the unmatched query that
            // ran last.
            var report = new
            {
                Passed = true,
                Title = window.Title,
                WindowWidth = renderSize.Width,
                WindowHeight = renderSize.Height,
                PaletteWidth = window.PaletteChrome.ActualWidth,
                Query = string.Empty,
                ResultCount = entries.Length,
                TypingQuery = "grid",
                TypingSelection = toggleGrid.Title,
                FuzzyQuery = "stb",
                SpaceShortcut = requirement!.DefaultPrimary,
                FallbackShortcut = requirement.DefaultSecondary,
                PointerPlacement = "right/below, flip, 4 DIP work-area clamp",
                RenderedImage = renderPath,
                TypingImage = typedPath
            };
            // Written only after every check has passed; on failure no report file is produced.
            File.WriteAllText(Path.Combine(outputDirectory, "search-palette-smoke-report.json"),
                JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"SEARCH PALETTE SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Any exception, whether a failed Require or an unexpected error, ends up here, and
            // its full text goes to standard error.
            Console.Error.WriteLine($"SEARCH PALETTE SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Checks brushes, effects, padding and borders against shared resources, then measures
    /// relative positions inside the search field. It relies on the layout from the preceding
    /// Render call.
    /// </summary>
    private static void VerifyVisualContract(CommandSearchWindow window)
    {
        // Search shares the common popup surface, not a third selected-grey
        // surface invented inside this one window.
        Require(window.PaletteChrome.Background is SolidColorBrush paletteBackground &&
                window.FindResource("Brush.PanelBg") is SolidColorBrush panelBackground &&
                paletteBackground.Color == panelBackground.Color,
            "Search must use the primary panel background without a grey tint.");
        // The shadow must match these exact values. Any change to the shared popup shadow means
        // updating these numbers too.
        Require(window.PaletteChrome.Effect is DropShadowEffect shadow &&
                shadow.ShadowDepth == 6 &&
                shadow.Direction == 270 &&
                shadow.BlurRadius == 16 &&
                shadow.Opacity == 0.38,
            "Search must use the shared popup drop shadow.");
        // Reference equality requires the exact shared image instance, not an equivalent copy.
        Require(ReferenceEquals(window.SearchGlyph.Source, Icons.ToolbarSearch),
            "Search must use the shared generated magnifying-glass icon.");
        Require(window.SearchGlyph.Tint is SolidColorBrush glyphTint &&
                window.FindResource("Brush.Icon") is SolidColorBrush iconBrush &&
                glyphTint.Color == iconBrush.Color,
            "Search must use the standard UI icon colour.");
        Require(window.SearchGlyphHost.ActualWidth >= 20 &&
                window.SearchGlyphHost.ActualHeight >= 20,
            "The Search magnifying glass must render at least 20 DIP square.");
        Require(window.SearchBox.FocusVisualStyle is null,
            "Search must use one full-field focus border rather than an inner text-button adorner.");
        Require(window.SearchBox.Padding.Left == 0 &&
                window.SearchBox.Padding.Right == 0 &&
                window.SearchBox.Padding.Top == 0 &&
                window.SearchBox.Padding.Bottom == 0,
            "Search text must not receive the shared text-box padding twice.");
        // Zero border on the text box plus a one-DIP border on the surrounding chrome gives a
        // single outline that encloses both icon and text.
        Require(window.SearchBox.BorderThickness.Equals(new Thickness(0)) &&
                window.SearchFieldChrome.BorderThickness.Equals(new Thickness(1)),
            "Search must draw one focus outline around the complete icon-and-text field.");
        Require(window.SearchBox.TextAlignment == TextAlignment.Left &&
                window.SearchBox.HorizontalContentAlignment == HorizontalAlignment.Stretch,
            "Typed Search text must stay left-aligned within its full viewport.");
        Require(IsTransparent(window.ResultsSurface.Background),
            "Search results must not have a nested grey surface.");
        Require(IsTransparent(window.ResultsList.Background),
            "The Search results list must remain transparent on the popup surface.");

        // Use the template's actual text host, not an approximated text box.
        if (window.SearchBox.Template.FindName("PART_ContentHost", window.SearchBox) is not ScrollViewer textHost)
            throw new InvalidOperationException("Search must expose a text content host.");
        // Takes the icon host's right edge at its vertical middle, in SearchFieldChrome
        // coordinates, so it can be compared directly with the text and placeholder origins.
        var iconTrailingEdge = window.SearchGlyphHost.TranslatePoint(
            new Point(window.SearchGlyphHost.ActualWidth, window.SearchGlyphHost.ActualHeight / 2),
            window.SearchFieldChrome).X;
        var textLeadingEdge = textHost.TranslatePoint(new Point(), window.SearchFieldChrome).X;
        var placeholderLeadingEdge = window.SearchPlaceholder.TranslatePoint(new Point(), window.SearchFieldChrome).X;
        // Requires at least a 4 DIP gap between the icon and the text. For example, an icon edge
        // at 30 needs the text to start at 34 or later.
        Require(textLeadingEdge >= iconTrailingEdge + 4,
            $"Search text must begin after the icon ({textLeadingEdge:0.##} DIP versus icon edge {iconTrailingEdge:0.##} DIP).");
        // A blank editable text box contributes allowance for caret overshoot.
        // Adding that allowance to the typed text origin would displace the
        // first typed glyph even though the placeholder uses its exact layout
        // origin. The check therefore compares blank-state origins only.
        Require(textLeadingEdge < placeholderLeadingEdge &&
                placeholderLeadingEdge - textLeadingEdge <= 6,
            $"Typed Search text must begin just before the placeholder ({textLeadingEdge:0.##} DIP versus {placeholderLeadingEdge:0.##} DIP).");
        // A minimum width of 300 DIP keeps the editable viewport usable inside a chrome that is
        // capped at 420.
        Require(textHost.ActualWidth >= 300,
            $"Search text viewport must remain wide enough for input; got {textHost.ActualWidth:0.##} DIP.");
        // Measure the actual text line so the host is never shorter than
        // the rendered glyphs, including descenders.
        var actualTypeface = new Typeface(
            window.SearchBox.FontFamily,
            window.SearchBox.FontStyle,
            window.SearchBox.FontWeight,
            window.SearchBox.FontStretch);
        // "gypQ" combines descenders (g, y, p) with a capital, so its line height covers the full
        // vertical extent of the SearchBox font at the current DPI.
        var actualLine = new FormattedText(
            "gypQ",
            CultureInfo.CurrentUICulture,
            window.SearchBox.FlowDirection,
            actualTypeface,
            window.SearchBox.FontSize,
            Brushes.Black,
            VisualTreeHelper.GetDpi(window.SearchBox).PixelsPerDip);
        // The 0.5 DIP allowance absorbs layout rounding. For example, a 17.6 DIP line passes with
        // a 17.1 DIP host but fails with a 17.0 DIP host.
        Require(textHost.ActualHeight + 0.5 >= actualLine.Height,
            $"Search text host is too short ({textHost.ActualHeight:0.##} DIP for {actualLine.Height:0.##} DIP text).");
    }

    /// <summary>
    /// Expects the unfiltered list, so that every entry has a row. UpdateLayout realizes the
    /// containers; without it ContainerFromItem would return null for rows that have not been
    /// generated yet.
    /// </summary>
    private static void VerifyResultRows(
        CommandSearchWindow window,
        IReadOnlyList<CommandEntry> entries)
    {
        window.ResultsList.UpdateLayout();
        // The keycaps found below are matched by reference to this style instance, so a copied or
        // derived style would not count.
        var keycapStyle = window.FindResource("Style.EditorKeycap") as Style;
        Require(keycapStyle is not null,
            "Search and the bottom bar must share the Editor keycap style.");
        foreach (var entry in entries)
        {
            var item = window.ResultsList.ItemContainerGenerator.ContainerFromItem(entry) as ListBoxItem;
            Require(item is not null, $"The complete visual smoke must realize the '{entry.Title}' row.");
            Require(IsTransparent(item!.Background),
                $"The '{entry.Title}' row must never paint a grey selection or hover fill.");

            var title = FindDescendant<TextBlock>(item, "Search.Result.Title");
            var hotkeys = FindDescendant<ItemsControl>(item, "Search.Result.ShortcutKeycaps");
            Require(title is not null && hotkeys is not null,
                $"The '{entry.Title}' row must contain a title and right-side hotkey host.");

            // The title and the hotkey host must share one direct parent Grid: a star column on
            // the left and an auto column on the right.
            var grid = VisualTreeHelper.GetParent(title!) as Grid;
            Require(grid is not null &&
                    ReferenceEquals(VisualTreeHelper.GetParent(hotkeys!), grid) &&
                    grid.ColumnDefinitions.Count == 2 &&
                    grid.ColumnDefinitions[0].Width.IsStar &&
                    grid.ColumnDefinitions[1].Width.IsAuto,
                $"The '{entry.Title}' row must use exactly title-left and hotkey-right columns.");
            Require(Grid.GetColumn(title!) == 0 && Grid.GetColumn(hotkeys!) == 1,
                $"The '{entry.Title}' title and hotkey are not in the expected columns.");
            Require(string.Equals(title!.Text, entry.Title, StringComparison.Ordinal),
                $"The '{entry.Title}' row title was not rendered verbatim.");
            Require(hotkeys!.HorizontalAlignment == HorizontalAlignment.Right,
                $"The '{entry.Title}' hotkey must align to the right edge.");
            Require(hotkeys.Items.Count == entry.ShortcutTokens.Count,
                $"The '{entry.Title}' row rendered {hotkeys.Items.Count} keycaps for {entry.ShortcutTokens.Count} tokens.");
            // Laying out the hotkey host realizes its item templates, so the keycap borders exist
            // before they are searched.
            hotkeys.UpdateLayout();
            var keycaps = FindDescendants<Border>(hotkeys)
                .Where(border => ReferenceEquals(border.Style, keycapStyle))
                .ToArray();
            Require(keycaps.Length == entry.ShortcutTokens.Count,
                $"The '{entry.Title}' row did not realize the expected shared-style keycaps.");
            // Rows without a shortcut stop here, after confirming that zero keycaps were rendered.
            if (keycaps.Length == 0) continue;

            // This is the key produced from each binding token itself; ensure
            // that nothing in the visual tree appends an unrelated word.
            var renderedTokens = keycaps
                .Select(keycap => FindDescendants<TextBlock>(keycap).FirstOrDefault()?.Text ?? string.Empty)
                .ToArray();
            Require(renderedTokens.SequenceEqual(entry.ShortcutTokens),
                $"The '{entry.Title}' keycap order differs from its gesture.");

            // Each keycap must carry the bottom bar's geometry, fill and
            // typography; a mere token-count check would not catch a
            // regression in any of them.
            foreach (var keycap in keycaps)
            {
                Require(keycap.MinWidth == 20 &&
                        keycap.Padding == new Thickness(4, 1, 4, 1) &&
                        keycap.BorderThickness == new Thickness(1) &&
                        keycap.CornerRadius == new CornerRadius(3),
                    "Search keycap geometry must match the bottom bar exactly.");
                Require(keycap.Background is SolidColorBrush keycapFill &&
                        window.FindResource("Brush.Text") is SolidColorBrush textBrush &&
                        keycapFill.Color == textBrush.Color,
                    "Search keycap fill must match the bottom bar.");
                var renderedText = FindDescendants<TextBlock>(keycap).First();
                Require(renderedText.FontSize == 11 &&
                        renderedText.FontWeight == FontWeights.SemiBold,
                    "Search keycap typography must match the bottom bar.");
                Require(renderedText.Foreground is SolidColorBrush keycapText &&
                        window.FindResource("Brush.PanelBg") is SolidColorBrush panelBrush &&
                        keycapText.Color == panelBrush.Color,
                    "Search keycap text colour must match the bottom bar.");
            }
        }
    }

    /// <summary>
    /// Treats a brush as transparent if it is null, has zero opacity, or is a solid colour with
    /// alpha 0. A non-solid brush with positive opacity counts as not transparent, because the
    /// null-conditional alpha never equals 0.
    /// </summary>
    private static bool IsTransparent(Brush? brush) =>
        brush is null || brush.Opacity <= 0 || (brush as SolidColorBrush)?.Color.A == 0;

    /// <summary>
    /// Returns the first visual descendant of type T whose AutomationId matches exactly, or null if
    /// there is none.
    /// </summary>
    private static T? FindDescendant<T>(DependencyObject root, string automationId)
        where T : FrameworkElement
    {
        return FindDescendants<T>(root).FirstOrDefault(element =>
            string.Equals(AutomationProperties.GetAutomationId(element), automationId, StringComparison.Ordinal));
    }

    /// <summary>
    /// Lazy, depth-first, pre-order walk of the visual tree below root. The root itself is never
    /// yielded, and only visual children are visited.
    /// </summary>
    private static IEnumerable<T> FindDescendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        int childCount = VisualTreeHelper.GetChildrenCount(root);
        for (int index = 0; index < childCount; index++)
        {
            var child = VisualTreeHelper.GetChild(root, index);
            if (child is T typed) yield return typed;
            foreach (var descendant in FindDescendants<T>(child))
                yield return descendant;
        }
    }

    /// <summary>
    /// Checks three placements against CalculatePointerWindowPosition: a free spot, a corner that
    /// forces a flip, and a monitor with negative coordinates. The arguments 12 and 4 correspond to
    /// the 12 DIP pointer offset and the 4 DIP edge inset that the assertions check.
    /// </summary>
    private static void VerifyPointerPlacementMath(Thickness chromeMargin)
    {
        var size = new Size(448, 180);
        var workingArea = new Rect(100, 50, 1400, 900);
        var pointer = new Point(400, 300);
        var position = CalculatePointerWindowPosition(pointer, size, chromeMargin, workingArea, 12, 4);
        // Tolerance is 0.01 DIP. With pointer (400, 300), the chrome's top-left must land at (412,
        // 312), so the window X must equal 412 minus the left margin.
        Require(Math.Abs(position.X + chromeMargin.Left - (pointer.X + 12)) <= .01 &&
                Math.Abs(position.Y + chromeMargin.Top - (pointer.Y + 12)) <= .01,
            "Search must prefer opening 12 DIP right and below the pointer.");
        Require(IsInsideWorkingArea(position, size, workingArea),
            "Unconstrained Search placement must remain inside the work area.");

        // With the work area spanning 100..1500 by 50..950, the pointer sits at (1494, 944). A
        // right-and-below placement cannot fit there.
        pointer = new Point(workingArea.Right - 6, workingArea.Bottom - 6);
        position = CalculatePointerWindowPosition(pointer, size, chromeMargin, workingArea, 12, 4);
        // The visible rect is the window minus its transparent margins. Only that rect has to
        // clear the pointer, not the shadow gutter.
        var visible = new Rect(
            position.X + chromeMargin.Left,
            position.Y + chromeMargin.Top,
            size.Width - chromeMargin.Left - chromeMargin.Right,
            size.Height - chromeMargin.Top - chromeMargin.Bottom);
        Require(visible.Right < pointer.X && visible.Bottom < pointer.Y,
            "Search must flip left and above near the bottom-right work-area edge.");
        Require(IsInsideWorkingArea(position, size, workingArea),
            "Flipped Search placement must remain inside the work area.");

        // This work area spans x from -1920 to 0 and y from -120 to 960. The pointer is 12 DIP
        // inside its top-left corner.
        workingArea = new Rect(-1920, -120, 1920, 1080);
        pointer = new Point(-1908, -108);
        position = CalculatePointerWindowPosition(pointer, size, chromeMargin, workingArea, 12, 4);
        Require(IsInsideWorkingArea(position, size, workingArea),
            "Search placement must clamp correctly on monitors with negative coordinates.");
    }

    /// <summary>
    /// Tests the whole window, gutter included, against the work area inset by 4 DIP, with 0.01
    /// tolerance. With Left = 100, X must be at least 103.99.
    /// </summary>
    private static bool IsInsideWorkingArea(Point position, Size size, Rect workingArea) =>
        position.X >= workingArea.Left + 4 - .01 &&
        position.Y >= workingArea.Top + 4 - .01 &&
        position.X + size.Width <= workingArea.Right - 4 + .01 &&
        position.Y + size.Height <= workingArea.Bottom - 4 + .01;

    private static void VerifySpaceShortcutRouting()
    {
        // Removing any saved override makes the shortcut service fall back to its defaults (Space,
        // then F3). The finally block puts the user's entry back.
        var bindings = UserPreferencesService.Current.KeyBindings;
        bool hadBinding = bindings.TryGetValue("app.command_search", out var savedBinding);
        bindings.Remove("app.command_search");

        var application = Application.Current;
        var previousShutdownMode = application.ShutdownMode;
        // With explicit shutdown, closing the probe main window cannot end the application while
        // the smoke run is still in progress.
        application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        MainWindow? shortcutWindow = null;
        Button? target = null;
        try
        {
            // Full window construction initializes the same editors and
            // Search gateway wiring as the shipped shell, but keeps the
            // hidden probe off the user's work area.
            shortcutWindow = new MainWindow(suppressUserWorkspaceState: true, createInitialBoard: false)
            {
                ShowInTaskbar = false,
                WindowStartupLocation = WindowStartupLocation.Manual,
                Left = SystemParameters.VirtualScreenLeft - 2_000,
                Top = SystemParameters.VirtualScreenTop - 2_000
            };
            // The window is placed 2,000 DIP beyond the virtual screen's top-left, so it is shown
            // but lies outside the visible desktop.
            shortcutWindow.Show();
            // Invoking at ApplicationIdle returns only after queued higher-priority work has run,
            // such as loading, layout and focus changes.
            PumpDispatcher(shortcutWindow.Dispatcher);
            // Only a DockPanel content is accepted; any other root aborts the routing test.
            if (shortcutWindow.Content as DockPanel is not Panel root)
                throw new InvalidOperationException("The main window has no testable root panel.");

            var textInput = new TextBox { Width = 80, Height = 24 };
            root.Children.Add(textInput);
            textInput.Focus();
            Keyboard.Focus(textInput);
            PumpDispatcher(shortcutWindow.Dispatcher);

            // Space must remain ordinary input when a text field owns focus.
            var textDown = RaiseKey(textInput, shortcutWindow, Keyboard.PreviewKeyDownEvent, Key.Space);
            var textUp = RaiseKey(textInput, shortcutWindow, Keyboard.PreviewKeyUpEvent, Key.Space);
            PumpDispatcher(shortcutWindow.Dispatcher);
            Require(!textDown.Handled && !textUp.Handled,
                "Space must remain available when a text input owns focus.");
            Require(VisibleSearchWindows().Length == 0,
                "Space in a text input must not open Search.");

            root.Children.Remove(textInput);
            // A button is a focus target that does not take text input, so the Space gesture
            // should open Search here.
            target = new Button { Content = "Shortcut focus probe", Width = 120, Height = 24 };
            root.Children.Add(target);
            target.Focus();
            Keyboard.Focus(target);
            PumpDispatcher(shortcutWindow.Dispatcher);
            // The pointer is recorded in screen coordinates, the same space used for the palette
            // bounds below.
            var pointerBeforeShortcut = shortcutWindow.PointToScreen(Mouse.GetPosition(shortcutWindow));

            // A bare Space tap opens Search at the live pointer and consumes
            // both the key-down and the key-up.
            var spaceDown = RaiseKey(target, shortcutWindow, Keyboard.PreviewKeyDownEvent, Key.Space);
            Require(spaceDown.Handled,
                "The Search Space key-down must be consumed before focused controls can act on it.");
            var spaceUp = RaiseKey(target, shortcutWindow, Keyboard.PreviewKeyUpEvent, Key.Space);
            PumpDispatcher(shortcutWindow.Dispatcher);
            Require(spaceUp.Handled,
                "The Search Space key-up must be consumed after opening Search.");
            var opened = VisibleSearchWindows();
            Require(opened.Length == 1,
                $"A Space tap must open exactly one Search window; found {opened.Length}.");
            Require(opened[0].SearchBox.IsKeyboardFocusWithin,
                "Search must focus its query field after opening from Space.");
            Require(opened[0].WindowStartupLocation == WindowStartupLocation.Manual,
                "Search opened from Space must use cursor-relative manual placement.");
            // Both corners go through PointToScreen, so the bounds are in screen coordinates and
            // can be compared with the recorded pointer.
            var bounds = new Rect(
                opened[0].PaletteChrome.PointToScreen(new Point()),
                opened[0].PaletteChrome.PointToScreen(new Point(
                    opened[0].PaletteChrome.ActualWidth,
                    opened[0].PaletteChrome.ActualHeight)));
            // Allows up to 64 units between the pointer and the nearest edge of the palette; the
            // distance is 0 when the pointer lies inside.
            Require(DistanceToRect(pointerBeforeShortcut, bounds) <= 64,
                "Search opened from Space must appear next to the live pointer.");
            opened[0].Close();

            // Restore focus for the available fallback shortcut, then prove
            // F3 also still reaches Search once.
            target.Focus();
            Keyboard.Focus(target);
            PumpDispatcher(shortcutWindow.Dispatcher);
            // F3 is an immediate fallback: it must not require a Space hold.
            var fallback = RaiseKey(target, shortcutWindow, Keyboard.PreviewKeyDownEvent, Key.F3);
            PumpDispatcher(shortcutWindow.Dispatcher);
            Require(fallback.Handled,
                "F3 must remain an active fallback for Search.");
            opened = VisibleSearchWindows();
            Require(opened.Length == 1,
                $"F3 must open exactly one Search window; found {opened.Length}.");
            opened[0].Close();
            root.Children.Remove(target);
            // Clearing target after a successful removal means the finally block only detaches the
            // button when an earlier step threw.
            target = null;
        }
        finally
        {
            // If there was no saved binding before the probe, the entry is removed rather than
            // left in place.
            if (hadBinding && savedBinding is not null)
                bindings["app.command_search"] = savedBinding;
            else
                bindings.Remove("app.command_search");

            // Closes any Search window a failed check left open, before the main window is closed.
            foreach (var candidate in VisibleSearchWindows())
                candidate.Close();
            (target?.Parent as System.Windows.Controls.Panel)?.Children.Remove(target);
            shortcutWindow?.Close();
            application.ShutdownMode = previousShutdownMode;
        }
    }

    /// <summary>
    /// Builds a KeyEventArgs tied to the window's presentation source and raises it on target. For
    /// tunnelling preview events, handlers on ancestors such as the main window see the event
    /// before the target. The returned arguments let callers check Handled.
    /// </summary>
    private static KeyEventArgs RaiseKey(
        UIElement target,
        Visual presentationRoot,
        RoutedEvent routedEvent,
        Key key)
    {
        // KeyEventArgs needs a presentation source, so the window must already be shown.
        var source = PresentationSource.FromVisual(presentationRoot) ??
                     throw new InvalidOperationException("The shortcut probe has no presentation source.");
        var arguments = new KeyEventArgs(
            Keyboard.PrimaryDevice,
            source,
            Environment.TickCount,
            key)
        {
            RoutedEvent = routedEvent
        };
        target.RaiseEvent(arguments);
        return arguments;
    }

    /// <summary>
    /// Filters the application's windows to visible Search palettes. A closed or hidden palette is
    /// not counted.
    /// </summary>
    private static CommandSearchWindow[] VisibleSearchWindows() =>
        Application.Current.Windows.OfType<CommandSearchWindow>()
            .Where(candidate => candidate.IsVisible)
            .ToArray();

    /// <summary>
    /// Euclidean distance from a point to the nearest point of a rectangle, 0 when the point is
    /// inside. For the point (10, 5) and a rect spanning x 20..30, y 0..10: dx = 10, dy = 0,
    /// distance 10.
    /// </summary>
    private static double DistanceToRect(Point point, Rect rect)
    {
        double dx = point.X < rect.Left ? rect.Left - point.X :
            point.X > rect.Right ? point.X - rect.Right : 0;
        double dy = point.Y < rect.Top ? rect.Top - point.Y :
            point.Y > rect.Bottom ? point.Y - rect.Bottom : 0;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// A no-op delegate sent synchronously at idle priority makes the call block until the
    /// dispatcher has worked through its queue.
    /// </summary>
    private static void PumpDispatcher(Dispatcher dispatcher) =>
        dispatcher.Invoke(DispatcherPriority.ApplicationIdle, new Action(() => { }));

    /// <summary>
    /// Six fixed entries: three carry a shortcut and three have an empty one. The ranking and
    /// filtering assertions above depend on exactly these titles.
    /// </summary>
    private static CommandEntry[] CreateEntries() =>
    [
        Entry("file.new", "New Board", "File", "Create a new board.",
            "Ctrl+N", "File/New Board"),
        Entry("board.select_all", "Select All", "Edit", "Select every item.",
            "Ctrl+A", "Edit/Select All"),
        Entry("edit.arrange", "Quick Arrange Items", "Object",
            "Arrange selected items.", "", "Object/Quick Arrange Items"),
        Entry("view.toggleGrid", "Toggle Grid", "View", "Show or hide the grid.",
            "", "View/Toggle Grid"),
        Entry("workspace.preferences", "Preferences…", "Edit", "Open preferences.",
            "", "Edit/Preferences"),
        Entry("bridge.blender.send", "Send to Blender", "Bridge",
            "Send selected images.", "Ctrl+Shift+B", "Bridge/Blender/Send to Blender")
    ];

    /// <summary>
    /// Passes true and null for the last two constructor arguments of every sample entry.
    /// </summary>
    private static CommandEntry Entry(
        string actionId,
        string title,
        string group,
        string description,
        string shortcut,
        string menuPath) =>
        new(actionId, title, group, description, shortcut, menuPath, true, null);

    /// <summary>
    /// Lays out the palette content at the window's rounded-up width, capped at 500 in height, then
    /// saves it as a PNG. At 96 DPI one pixel equals one DIP. The height is at least 1, because
    /// RenderTargetBitmap rejects zero dimensions.
    /// </summary>
    private static Size Render(CommandSearchWindow window, string outputPath)
    {
        if (window.Content is not FrameworkElement content)
            throw new InvalidOperationException("Search has no renderable content.");

        // A width such as 447.3 rounds up to 448, so no column of content is cropped.
        var width = (int)Math.Ceiling(window.Width);
        content.Measure(new Size(width, 500));
        var height = Math.Max(1, (int)Math.Ceiling(content.DesiredSize.Height));
        content.Arrange(new Rect(0, 0, width, height));
        content.UpdateLayout();

        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(outputPath);
        encoder.Save(file);
        return new Size(width, height);
    }

    /// <summary>
    /// Every assertion in this harness goes through here; the thrown message becomes the failure
    /// text printed by TryRunFromArgs.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
