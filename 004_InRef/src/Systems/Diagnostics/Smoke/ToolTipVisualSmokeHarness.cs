/*
 * Runs an off-screen visual check of the editor's tooltips when the smoke switch is on the command
 * line, and reports the outcome through an exit code. TryRunFromArgs shows a MainWindow far
 * off-screen and waits for the dispatcher to go idle. It then checks the tool rail tooltips and
 * the board's tooltip registration. Next it switches to each of two themes, builds standalone
 * simple and rich tooltips, checks their template parts and text contrast, and saves each as a
 * PNG. Every check goes through Require, which throws, so the first failure ends the run; the
 * finally block restores the previous theme, window and shutdown mode either way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.UI;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Visual verification for the shared simple/rich editor tooltips and the
/// toolbar tooltip ownership.
/// </summary>
public static class ToolTipVisualSmokeHarness
{
    /// <summary>
    /// Matched case-insensitively against the arguments. Only the first occurrence counts, and the
    /// argument right after it may name the output directory.
    /// </summary>
    public const string CommandLineSwitch = "--tooltip-visual-smoke";

    /// <summary>
    /// Returns false when the switch is absent. Once the switch is found it returns true even on
    /// failure, with exitCode 0 for a pass and 1 when any check threw.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, which gives index -1 and an early false, so the
        // later args.Length reads only happen with a non-null array.
        int switchIndex = Array.FindIndex(
            args ?? Array.Empty<string>(),
            arg => string.Equals(arg, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
            return false;

        MainWindow? window = null;
        Application? application = Application.Current;
        // Captured before anything changes so the finally block can put the shutdown mode and
        // theme back. The theme definition is loaded up front because restoring from it is tried
        // before falling back to the id.
        ShutdownMode? originalShutdownMode = application?.ShutdownMode;
        string originalThemeId = ThemeManager.CurrentThemeId;
        ThemeDefinition? originalTheme = ThemeManager.TryLoadThemeById(originalThemeId);

        try
        {
            // With OnExplicitShutdown, closing the smoke window in the finally block does not end
            // the application, which stops only when Shutdown is called.
            if (application is not null)
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;

            // For example, with args "--tooltip-visual-smoke out" the token "out" becomes an
            // absolute path under the working directory. If the switch is last or is followed by
            // another "--" option, the default diagnostics folder is used.
            string outputDirectory = switchIndex + 1 < args.Length
                && !args[switchIndex + 1].StartsWith("--", StringComparison.Ordinal)
                    ? Path.GetFullPath(args[switchIndex + 1])
                    : GeneratedArtifactPaths.Diagnostics("tooltip-visual-smoke");
            // Creates the folder and any missing parents, leaving an existing folder as is. PNGs
            // and the report written later overwrite files of the same name.
            Directory.CreateDirectory(outputDirectory);

            // An off-screen owner provides the complete WPF visual tree for the
            // toolbar tooltips without taking focus or pointer input from the
            // developer's desktop.
            window = new MainWindow(suppressUserWorkspaceState: true)
            {
                Width = 1500,
                Height = 920,
                Left = -10000,
                Top = -10000,
                ShowInTaskbar = false
            };
            window.Show();
            // Lets the loading, binding and layout work queued by Show run, so the tool rail's
            // visual children are in place before they are searched.
            WaitForDispatcherIdle(window.Dispatcher);
            window.UpdateLayout();

            // Both structural checks run once, before any theme switch, because they look only at
            // how tooltips are assigned and not at colors.
            ValidateToolRailLabels(window);
            ValidateViewportHoverToolTipOwnership(window);

            // The dispatcher is drained after each theme is applied, so resource lookups in
            // ValidateAndRenderTheme see the new theme's styles and brushes.
            ThemeManager.ApplyThemeById("light-arc");
            WaitForDispatcherIdle(window.Dispatcher);
            ValidateAndRenderTheme(outputDirectory, "light");

            ThemeManager.ApplyThemeById("dark-arc");
            WaitForDispatcherIdle(window.Dispatcher);
            ValidateAndRenderTheme(outputDirectory, "dark");

            // Reached only after every check has passed, since a failure throws past this line.
            File.WriteAllLines(Path.Combine(outputDirectory, "tooltip-visual-smoke-report.txt"), new[]
            {
                "Result=PASS",
                "SimpleLabels=Select,Pen,Snip,Text,Note,Table,3D Model,Arrow,Shape,Icon,Link,Group,Vault",
                "SimpleSurface=near-black themed background; near-white text; contrast >= 7:1",
                "RichRegions=frame,icon,title,badge,description,body,footer",
                "ViewportHoverToolTip=manual, content-gated",
                "Themes=light-arc,dark-arc"
            });
            Console.WriteLine($"TOOLTIP VISUAL SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"TOOLTIP VISUAL SMOKE FAILED: {ex}");
            exitCode = 1;
        }
        finally
        {
            // Prefers the definition loaded at start and falls back to applying by id when that
            // load returned null.
            try
            {
                if (originalTheme is not null)
                    ThemeManager.ApplyTheme(originalTheme);
                else
                    ThemeManager.ApplyThemeById(originalThemeId);
            }
            catch
            {
                // Closing the smoke process is more important than restoring a
                // preference when application resources have already failed.
            }

            // Safe to reach when the window was never created. The shutdown mode is put back only
            // when an application existed at the start, since otherwise nothing was captured.
            window?.Close();
            if (application is not null && originalShutdownMode.HasValue)
                application.ShutdownMode = originalShutdownMode.Value;
        }

        return true;
    }

    /// <summary>
    /// Checks that each tool rail action appears exactly once by its local AutomationId, shows its
    /// short label as a plain string tooltip, and still carries the longer description as
    /// accessibility help text.
    /// </summary>
    private static void ValidateToolRailLabels(MainWindow window)
    {
        (string AutomationId, string ExpectedLabel, string ExpectedHelpText)[] expectations =
        {
            ("ToolRail.Select", "Select", "Select: click or drag to select board items"),
            ("ToolRail.Pen", "Pen", "Pen: draw freehand; hold Shift for a straight line"),
            ("ToolRail.Snip", "Snip", "Snip tools: choose capture or screen eyedropper"),
            ("ToolRail.Text", "Text", "Text: choose regular text or a code block"),
            ("ToolRail.Note", "Note", "Notes: choose a regular note or feedback note"),
            ("ToolRail.Table", "Table", "Add editable table"),
            ("ToolRail.Interactives", "Interactives", "Choose a boolean interactive style to place"),
            ("ToolRail.Mesh", "3D Model", "Mesh: choose a built-in 3D primitive"),
            ("ToolRail.Arrow", "Arrow", "Arrow: connect object snap points or draw freely in empty space"),
            ("ToolRail.Shape", "Shape", "Shapes: choose a primitive or browse for a custom shape"),
            ("ToolRail.Icon", "Icon", "Browse and add an icon"),
            ("ToolRail.Parent", "Link", "Link: click the first object, Shift-click to add more, then click their parent; right-click cancels"),
            ("ToolRail.Group", "Group", "Create group from selection"),
            ("ToolRail.Vault", "Vault", "Browse and add assets from Vault")
        };

        List<FrameworkElement> candidates = FindVisualDescendants<FrameworkElement>(window.ToolRailHost);
        foreach ((string automationId, string expectedLabel, string expectedHelpText) in expectations)
        {
            // ReadLocalValue sees only a locally set AutomationId. An unset value comes back as
            // DependencyProperty.UnsetValue, which the as-cast turns into null, so it never
            // matches.
            List<FrameworkElement> matches = candidates
                .Where(candidate => string.Equals(
                    candidate.ReadLocalValue(AutomationProperties.AutomationIdProperty) as string,
                    automationId,
                    StringComparison.Ordinal))
                .ToList();
            // Checked before matches[0] is read, so a missing action fails with this message
            // rather than an index error.
            Require(matches.Count == 1, $"Tooltip action '{automationId}' is missing or duplicated.");

            // A tooltip set to any non-string object casts to null here and fails the exact-label
            // check.
            string? toolTip = ToolTipService.GetToolTip(matches[0]) as string;
            Require(toolTip is not null && string.Equals(toolTip, expectedLabel, StringComparison.Ordinal),
                $"Toolbar action '{automationId}' does not use the exact simple tooltip '{expectedLabel}'.");
            Require(string.Equals(AutomationProperties.GetHelpText(matches[0]), expectedHelpText, StringComparison.Ordinal),
                $"Toolbar action '{automationId}' did not preserve its descriptive accessibility help text.");
        }
    }

    private static void ValidateViewportHoverToolTipOwnership(MainWindow window)
    {
        // BoardCanvas controls its hover tooltip manually. Keeping
        // ToolTipService.ToolTip empty prevents the built-in automatic mode from
        // opening empty chrome before the canvas has item content.
        var board = (window.FindName("Board") as BoardCanvas)
            ?? throw new InvalidOperationException("The tooltip smoke could not resolve the board canvas.");
        Require(ToolTipService.GetToolTip(board) is null,
            "The board canvas must not register its manually controlled hover tooltip with ToolTipService; automatic opening can display empty rich-tooltip chrome before item content exists.");
    }

    /// <summary>
    /// Resolves the implicit simple and rich tooltip styles from application resources under the
    /// current theme and builds one of each without a popup. It checks their template parts and
    /// colors, then writes one PNG per tooltip, named with the theme label.
    /// </summary>
    private static void ValidateAndRenderTheme(string outputDirectory, string themeLabel)
    {
        Application application = Application.Current
            ?? throw new InvalidOperationException("Tooltip validation requires an active WPF application.");
        Style simpleStyle = application.TryFindResource(typeof(ToolTip)) as Style
            ?? throw new InvalidOperationException("The universal simple ToolTip style is missing.");
        Style richStyle = application.TryFindResource(typeof(EditorToolTip)) as Style
            ?? throw new InvalidOperationException("The rich EditorToolTip style is missing.");

        var simple = new ToolTip { Content = "Select", Style = simpleStyle };
        Prepare(simple);
        // Template.FindName needs the template to be applied first, which Prepare does; before
        // that, the part lookups would return null.
        ContentPresenter? simpleContentHost = simple.Template.FindName("ContentHost", simple) as ContentPresenter;
        // RecognizesAccessKey false keeps an underscore as a literal character rather than an
        // access key marker. The path tooltip below tests exactly that.
        Require(simpleContentHost is not null
            && simpleContentHost.Margin.Equals(simple.Padding)
            && simpleContentHost.RecognizesAccessKey is false,
            "The simple tooltip template must apply shared padding and preserve literal underscores.");
        ValidateContrast(simple.Background, simple.Foreground, themeLabel, "simple");
        Render(simple, Path.Combine(outputDirectory, $"tooltip-simple-{themeLabel}.png"));

        var symbolSimple = new ToolTip
        {
            Content = "C:\\Exports\\file_name.png",
            Style = simpleStyle
        };
        Prepare(symbolSimple);
        ContentPresenter? symbolContentHost = symbolSimple.Template.FindName("ContentHost", symbolSimple) as ContentPresenter;
        Require(symbolContentHost is not null
            && symbolContentHost.RecognizesAccessKey is false
            && string.Equals(symbolContentHost.Content as string, "C:\\Exports\\file_name.png", StringComparison.Ordinal),
            "The universal tooltip did not preserve a literal path containing an underscore.");

        Brush accent = application.TryFindResource("Brush.ToolTipAccent") as Brush
            ?? throw new InvalidOperationException("The tooltip accent theme brush is missing.");
        var details = new StackPanel();
        details.Children.Add(new TextBlock { Text = "Type  3D model" });
        details.Children.Add(new TextBlock { Text = "State  Inspectable", Margin = new Thickness(0, 2, 0, 0) });

        // Every optional region is filled so the check below can require all of them to be visible
        // at once.
        var rich = new EditorToolTip
        {
            Style = richStyle,
            Icon = new TintedIcon { Source = Icons.ToolMesh, Tint = accent, Width = 24, Height = 24 },
            Title = "Mesh",
            Badge = "3D",
            Description = "Import an inspectable model item.",
            Content = details,
            Footer = "Optional frame, icon, title, body, badge, and footer"
        };
        Prepare(rich);

        var iconFrame = rich.Template.FindName("IconFrame", rich) as Border;
        Require(iconFrame is not null && iconFrame.Visibility == Visibility.Visible, "The rich tooltip icon frame is missing.");
        var titleContent = rich.Template.FindName("TitleContent", rich) as ContentPresenter;
        var badgeFrame = rich.Template.FindName("BadgeFrame", rich) as Border;
        var descriptionContent = rich.Template.FindName("DescriptionContent", rich) as ContentPresenter;
        var bodyContent = rich.Template.FindName("BodyContent", rich) as ContentPresenter;
        var footerFrame = rich.Template.FindName("FooterFrame", rich) as Border;
        Require(titleContent is not null && titleContent.Visibility == Visibility.Visible
            && badgeFrame is not null && badgeFrame.Visibility == Visibility.Visible
            && descriptionContent is not null && descriptionContent.Visibility == Visibility.Visible
            && bodyContent is not null && bodyContent.Visibility == Visibility.Visible
            && footerFrame is not null && footerFrame.Visibility == Visibility.Visible,
            "The rich tooltip did not materialize all optional item-style regions.");

        // Accepts either the same brush instance as Brush.ToolTipAccent or a SolidColorBrush with
        // an equal color.
        Require(ReferenceEquals(rich.AccentBrush, accent)
            || (rich.AccentBrush is SolidColorBrush actualAccent
                && accent is SolidColorBrush expectedAccent
                && actualAccent.Color == expectedAccent.Color),
            "The rich tooltip accent did not resolve from Brush.ToolTipAccent.");
        ValidateContrast(rich.Background, rich.Foreground, themeLabel, "rich");
        Render(rich, Path.Combine(outputDirectory, $"tooltip-rich-{themeLabel}.png"));
    }

    /// <summary>
    /// Lays a tooltip out without opening it. The template is applied, and the tooltip is measured
    /// with width capped at 420 and unlimited height. It is then arranged at its desired size, so
    /// the template parts and ActualWidth and ActualHeight are ready for lookup and rendering.
    /// </summary>
    private static void Prepare(ToolTip toolTip)
    {
        toolTip.ApplyTemplate();
        toolTip.Measure(new Size(420, double.PositiveInfinity));
        toolTip.Arrange(new Rect(toolTip.DesiredSize));
        toolTip.UpdateLayout();
        Require(toolTip.ActualWidth > 0 && toolTip.ActualHeight > 0, "A tooltip did not produce a renderable layout.");
    }

    private static void ValidateContrast(Brush background, Brush foreground, string themeLabel, string kind)
    {
        // Only solid brushes can be compared, so gradients or other brush types fail outright.
        if (background is not SolidColorBrush backgroundBrush || foreground is not SolidColorBrush foregroundBrush)
            throw new InvalidOperationException($"The {kind} {themeLabel} tooltip did not resolve solid theme brushes.");

        double backgroundLuminance = RelativeLuminance(backgroundBrush.Color);
        double foregroundLuminance = RelativeLuminance(foregroundBrush.Color);
        // WCAG contrast ratio, (lighter + 0.05) / (darker + 0.05). For example, background 0.01
        // and text 0.9 give 0.95 / 0.06, about 15.8, which passes.
        double ratio = (Math.Max(backgroundLuminance, foregroundLuminance) + 0.05)
            / (Math.Min(backgroundLuminance, foregroundLuminance) + 0.05);

        // The same thresholds apply to the light and dark runs, so both themes must give a
        // near-black tooltip surface.
        Require(backgroundLuminance < 0.04,
            $"The {kind} {themeLabel} tooltip background is not the requested near-black surface.");
        Require(foregroundLuminance > 0.82 && ratio >= 7.0,
            $"The {kind} {themeLabel} tooltip does not maintain high-contrast near-white text (ratio {ratio:0.00}:1).");
    }

    /// <summary>
    /// Computes sRGB relative luminance: each channel is linearized, then weighted. Black gives 0,
    /// and white gives 0.2126 + 0.7152 + 0.0722 = 1.0; alpha is ignored.
    /// </summary>
    private static double RelativeLuminance(System.Windows.Media.Color color)
    {
        static double Linear(byte value)
        {
            double normalized = value / 255.0;
            // Small values use the linear segment of the sRGB curve and the rest use the 2.4 power
            // segment. For example, 128 normalizes to about 0.502 and linearizes to about 0.216.
            return normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        }

        return 0.2126 * Linear(color.R) + 0.7152 * Linear(color.G) + 0.0722 * Linear(color.B);
    }

    /// <summary>
    /// Walks the visual tree below root depth-first, in pre-order. Root itself is never tested, and
    /// children that exist only in the logical tree are not reached.
    /// </summary>
    private static List<T> FindVisualDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        var matches = new List<T>();
        Collect(root, matches);
        return matches;

        static void Collect(DependencyObject current, List<T> matches)
        {
            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = System.Windows.Media.VisualTreeHelper.GetChild(current, i);
                if (child is T typed)
                    matches.Add(typed);
                Collect(child, matches);
            }
        }
    }

    /// <summary>
    /// Pushes a nested message loop that exits when a callback queued at ApplicationIdle runs. That
    /// priority comes after layout, render and input work, so returning means the higher-priority
    /// work queued so far has been processed.
    /// </summary>
    private static void WaitForDispatcherIdle(Dispatcher dispatcher)
    {
        var frame = new DispatcherFrame();
        dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, () => frame.Continue = false);
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Sizes the bitmap from the arranged size rounded up, with at least one pixel per side. For
    /// example, 123.4 by 40 gives 124 by 40 pixels; at 96 DPI one device-independent unit is one
    /// pixel.
    /// </summary>
    private static void Render(FrameworkElement root, string outputPath)
    {
        int width = Math.Max(1, (int)Math.Ceiling(root.ActualWidth));
        int height = Math.Max(1, (int)Math.Ceiling(root.ActualHeight));
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(root);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using FileStream stream = File.Create(outputPath);
        // The file was created, or truncated if it already existed, just above. The stream is
        // closed when the method returns.
        encoder.Save(stream);
    }

    /// <summary>
    /// Every check in this class reports failure through this exception. TryRunFromArgs catches it,
    /// prints it and sets exit code 1.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
