/*
 * Renders a fixed set of status-bar states to PNG files when the smoke switch is on the command
 * line, and fails if the rendered control breaks its keycap styling or hint rebinding rules.
 * TryRunFromArgs picks an output folder, each Build*State method fills a fresh EditorShellState
 * with labels and hint specs, and RenderState lays out an EditorStatusBar over that state at a
 * fixed 34-pixel height. Before each bitmap is written, the keycap style check and the container
 * reuse check walk the visual tree. Any exception they throw stops the remaining renders and
 * becomes exit code 1.
 */
using System.Collections;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Systems.Shell.Presentation;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>Renders deterministic status-bar visual fixtures and validates keycap styling and hint container reuse.</summary>
public static class EditorStatusBarVisualSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively at any position in args, not only as the first argument.
    /// </summary>
    public const string CommandLineSwitch = "--status-bar-visual-smoke";

    /// <summary>
    /// Returns false only when the switch is absent. Once the switch is found it returns true
    /// whether the run passed or failed, and exitCode tells which (0 or 1).
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // Null args become an empty array, so FindIndex yields -1 and the method returns false.
        int switchIndex = Array.FindIndex(args ?? [], arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0) return false;

        try
        {
            // The argument after the switch names the output folder unless it starts with "--".
            // For example, "--status-bar-visual-smoke out" resolves "out" against the current
            // directory, while "--status-bar-visual-smoke --x" falls back to the diagnostics
            // artifact path. The null-forgiving args! holds because a found index means args was
            // not null.
            string output = switchIndex + 1 < args!.Length && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                ? Path.GetFullPath(args[switchIndex + 1])
                : InRef.Services.GeneratedArtifactPaths.Diagnostics("status-bar-visual-smoke");
            // CreateDirectory does nothing if the folder exists, so a rerun overwrites the same
            // five file names.
            Directory.CreateDirectory(output);
            RenderState(Path.Combine(output, "status-idle-wide.png"), 1280, BuildIdleState());
            RenderState(Path.Combine(output, "status-image-selected-wide.png"), 1280, BuildImageSelectionState());
            RenderState(Path.Combine(output, "status-rotate-active-wide.png"), 1280, BuildRotateState());
            RenderState(Path.Combine(output, "status-crop-active-wide.png"), 1280, BuildCropState());
            // The selection state, with its nine hints, is rendered a second time at 760 pixels to
            // capture the narrow layout as well.
            RenderState(Path.Combine(output, "status-image-selected-narrow.png"), 760, BuildImageSelectionState());
            Console.WriteLine($"STATUS BAR VISUAL SMOKE PASSED: {output}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"STATUS BAR VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Carries only the shell state. RenderState sets it as the DataContext, and the reuse check
    /// reads state.Shell back out.
    /// </summary>
    private sealed record ProbeViewModel(EditorShellState Shell);

    private static ProbeViewModel BuildIdleState()
    {
        EditorShellState shell = new()
        {
            StatusText = "Ready",
            StatusPassiveSummary = "Board 1 of 1",
        };
        shell.SetStatusHints(new[]
        {
            Hint("action:app.command_search", "app.command_search", "Space", "Search", 100),
            Hint("action:file.save", "file.save", "Ctrl+S", "Save", 90),
            Hint("action:file.open", "file.open", "Ctrl+O", "Open", 80)
        });
        return new ProbeViewModel(shell);
    }

    private static ProbeViewModel BuildImageSelectionState()
    {
        EditorShellState shell = new()
        {
            StatusContextLabel = "Selection",
            StatusContextSummary = "Selection active",
            StatusSelectionSummary = "Image: mountain-reference.png · 1920×1080 · 100%",
        };
        shell.SetStatusHints(new[]
        {
            Hint("action:board.transform_move_mode", "board.transform_move_mode", "G", "Move", 120),
            Hint("action:board.crop_selection", "board.crop_selection", "C", "Crop", 118),
            Hint("action:board.transform_scale_mode", "board.transform_scale_mode", "S", "Scale", 115),
            Hint("action:board.transform_skew_mode", "board.transform_skew_mode", "K", "Skew", 114),
            Hint("action:board.transform_perspective_mode", "board.transform_perspective_mode", "P", "Perspective", 113),
            Hint("action:board.transform_rotate_mode", "board.transform_rotate_mode", "R", "Rotate", 110),
            Hint("action:board.reset_rotation", "board.reset_rotation", "Alt+R", "Reset Rotation", 105),
            Hint("action:board.frame_selection", "board.frame_selection", "F", "Frame", 70),
            Hint("action:board.delete_selected", "board.delete_selected", "Del", "Delete", 60)
        });
        return new ProbeViewModel(shell);
    }

    private static ProbeViewModel BuildRotateState()
    {
        EditorShellState shell = new()
        {
            StatusContextLabel = "Rotate",
            StatusContextSummary = "Rotate mode — drag the round handle; Shift snaps to 15°",
            StatusSelectionSummary = "Image: mountain-reference.png · Rot 27°",
        };
        shell.SetStatusHints(new[]
        {
            Hint("action:board.transform_move_mode", "board.transform_move_mode", "G", "Move", 110),
            Hint("action:board.transform_scale_mode", "board.transform_scale_mode", "S", "Scale", 100),
            Hint("action:board.transform_skew_mode", "board.transform_skew_mode", "K", "Skew", 99),
            Hint("action:board.transform_perspective_mode", "board.transform_perspective_mode", "P", "Perspective", 98),
            Hint("action:board.transform_rotate_mode", "board.transform_rotate_mode", "R", "Rotate", 90),
            Hint("literal:Shift:Snap 15°", string.Empty, "Shift", "Snap 15°", 89),
            Hint("action:board.reset_rotation", "board.reset_rotation", "Alt+R", "Reset Rotation", 88),
            Hint("literal:LMB:Apply", string.Empty, "LMB", "Apply", 80),
            Hint("action:board.transform_cancel", "board.transform_cancel", "Esc", "Cancel", 70)
        });
        return new ProbeViewModel(shell);
    }

    private static ProbeViewModel BuildCropState()
    {
        EditorShellState shell = new()
        {
            StatusContextLabel = "Crop",
            StatusContextSummary = "Drag the crop frame or drag inside it to reposition",
            StatusSelectionSummary = "Image: mountain-reference.png · 1920×1080 · 100%",
        };
        // Every crop hint uses an "interaction.crop:" stable id with an empty action id.
        shell.SetStatusHints(new[]
        {
            Hint("interaction.crop:lmb", string.Empty, "LMB", "Adjust crop", 110),
            Hint("interaction.crop:shift", string.Empty, "Shift", "Keep aspect", 100),
            Hint("interaction.crop:enter", string.Empty, "Enter", "Apply", 90),
            Hint("interaction.crop:escape", string.Empty, "Esc", "Cancel", 80),
            Hint("interaction.crop:reset", string.Empty, "R", "Reset", 70)
        });
        return new ProbeViewModel(shell);
    }

    /// <summary>
    /// The gesture is split on '+' and trimmed into key tokens, so "Alt+R" becomes ["Alt", "R"] and
    /// "Del" becomes ["Del"]. The trailing true fills the parameter that the reuse check later
    /// reads back as IsEnabled.
    /// </summary>
    private static EditorStatusHintSpec Hint(
        string stableId,
        string actionId,
        string gesture,
        string description,
        int priority)
        => new(stableId, actionId, gesture.Split('+').Select(token => token.Trim()).ToArray(), description, priority, true);

    /// <summary>
    /// The control never enters a window. Measure, Arrange and UpdateLayout force template
    /// application and layout, so the visual-tree searches below find realized elements.
    /// </summary>
    private static void RenderState(string outputPath, int width, ProbeViewModel state)
    {
        EditorStatusBar control = new()
        {
            DataContext = state,
            Width = width,
            Height = 34,
        };

        control.Measure(new Size(width, 34));
        control.Arrange(new Rect(0, 0, width, 34));
        control.UpdateLayout();
        ValidateStatusKeycapStyle(control);
        ValidateStatusHintContainerReuse(control, state.Shell);
        if (control.Background is not SolidColorBrush)
            throw new InvalidOperationException("The status bar background must resolve to a solid brush.");

        // At 96 DPI one device-independent unit maps to one pixel, so the 1280-wide state produces
        // a 1280×34 PNG.
        RenderTargetBitmap bitmap = new(width, 34, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(control);
        bitmap.Freeze();

        PngBitmapEncoder encoder = new();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(outputPath);
        // The using declaration disposes the stream when the method returns, after the encoder has
        // written all its bytes.
        encoder.Save(stream);
    }

    private static void ValidateStatusHintContainerReuse(EditorStatusBar control, EditorShellState shell)
    {
        // Single throws unless exactly one items control in the tree carries this automation id.
        EditorItemsControl hints = FindVisualDescendants<EditorItemsControl>(control)
            .Single(candidate => AutomationProperties.GetAutomationId(candidate) == "Shell.StatusBar.ContextHints");
        IEnumerable? originalSource = hints.ItemsSource;
        // Captures the container at each index before the refresh. ContainerFromIndex returns null
        // for an item that has no realized container, which the next check rejects.
        DependencyObject[] containers = Enumerable.Range(0, hints.Items.Count)
            .Select(hints.ItemContainerGenerator.ContainerFromIndex)
            .ToArray();
        if (containers.Length == 0 || containers.Any(container => container == null))
            throw new InvalidOperationException("Status hint containers were not realized for the reuse check.");

        // Rebuilds every spec from the current hints with identical values, with token texts read
        // back from the token view models. An unchanged refresh must keep the same ItemsSource
        // object and the same container at each index.
        shell.SetStatusHints(shell.StatusHints.Select(hint => new EditorStatusHintSpec(
            hint.StableId,
            hint.ActionId,
            hint.KeyTokens.Select(token => token.Text).ToArray(),
            hint.Description,
            hint.Priority,
            hint.IsEnabled)).ToArray());
        // An empty delegate invoked at DataBind priority runs only after queued work at higher
        // priority has run, so pending binding updates are applied before layout is checked.
        control.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);
        control.UpdateLayout();
        if (!ReferenceEquals(originalSource, hints.ItemsSource)
            || containers.Where((container, index) => !ReferenceEquals(container, hints.ItemContainerGenerator.ContainerFromIndex(index))).Any())
        {
            throw new InvalidOperationException("An unchanged status refresh rebuilt the bound hint containers.");
        }

        // Takes the first token of the first hint, such as "Space" in the idle state or "LMB" in
        // the crop state. Changing its text checks that an existing keycap updates in place.
        EditorStatusHintTokenViewModel token = shell.StatusHints[0].KeyTokens[0];
        string originalText = token.Text;
        try
        {
            token.Text = "Live token probe";
            control.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);
            control.UpdateLayout();
            if (!FindVisualDescendants<TextBlock>(control).Any(label => label.Text == token.Text))
                throw new InvalidOperationException("A retained status keycap did not display its live token update.");
        }
        finally
        {
            // Restores the text and flushes bindings again, so the PNG rendered afterwards shows
            // the original token.
            token.Text = originalText;
            control.Dispatcher.Invoke(() => { }, DispatcherPriority.DataBind);
            control.UpdateLayout();
        }
    }

    private static void ValidateStatusKeycapStyle(EditorStatusBar control)
    {
        // FindResource throws by itself when the key is missing. The ?? branch only catches a
        // resource of the wrong type.
        Style keycapStyle = control.FindResource("Style.EditorStatusKeycap") as Style
            ?? throw new InvalidOperationException("The status bar keycap style is missing.");
        // The keycap colours are inverted: fill and border use the muted text colour, and the
        // label uses the panel background colour.
        SolidColorBrush expectedFill = control.FindResource("Brush.TextMuted") as SolidColorBrush
            ?? throw new InvalidOperationException("The muted text brush is unavailable for status keycaps.");
        SolidColorBrush expectedText = control.FindResource("Brush.PanelBg") as SolidColorBrush
            ?? throw new InvalidOperationException("The panel background brush is unavailable for status keycap text.");

        // Matches the style by reference, so a border whose style is merely based on the keycap
        // style is not counted.
        Border[] keycaps = FindVisualDescendants<Border>(control)
            .Where(border => border.Style == keycapStyle)
            .ToArray();
        if (keycaps.Length == 0)
            throw new InvalidOperationException("The rendered status bar has no styled keycaps.");

        foreach (Border keycap in keycaps)
        {
            // Colours are compared by value rather than by brush instance, so a separate brush of
            // the same colour still passes.
            if (keycap.Background is not SolidColorBrush backgroundBrush
                || backgroundBrush.Color != expectedFill.Color
                || keycap.BorderBrush is not SolidColorBrush borderBrush
                || borderBrush.Color != expectedFill.Color)
            {
                throw new InvalidOperationException("Status keycaps must use the lower-emphasis muted fill and border.");
            }

            // Takes the first TextBlock found depth-first inside the keycap. If there is none,
            // label?.Foreground is null, which fails the pattern and throws.
            TextBlock? label = FindVisualDescendants<TextBlock>(keycap).FirstOrDefault();
            if (label?.Foreground is not SolidColorBrush foregroundBrush || foregroundBrush.Color != expectedText.Color)
                throw new InvalidOperationException("Status keycap text must retain its inverse panel-background colour.");
        }
    }

    /// <summary>
    /// Lazy, pre-order, depth-first walk: each child is yielded before its own descendants. Every
    /// level adds a nested iterator, and the child count is read again on each pass of the loop.
    /// </summary>
    private static IEnumerable<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        for (int index = 0; index < System.Windows.Media.VisualTreeHelper.GetChildrenCount(root); index++)
        {
            DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(root, index);
            if (child is T match)
                yield return match;
            foreach (T descendant in FindVisualDescendants<T>(child))
                yield return descendant;
        }
    }
}
