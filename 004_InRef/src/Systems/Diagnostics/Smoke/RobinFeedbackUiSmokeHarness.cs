/*
 * Runs six named UI regression checks when its command-line switch is present, then writes a JSON
 * summary and a console line. Each check is an Action that signals failure by throwing through
 * Require. The runner catches each check on its own, so one failure does not stop the rest, and
 * the exit code is 1 if any check failed. The checks build real view models, WPF controls and
 * bindings directly, without a shell window. CheckArrow reads and writes private BoardCanvas
 * fields through reflection to fix its transform and sampled background. Current user preferences
 * are held in a using scope for the whole run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Globalization;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.Tools;
using InRef.UI;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// UI-scoped regression checks for reported feedback fixes.
/// The checks construct the real inspectors, bindings, profile
/// serialiser, and retained Pen/Arrow tool path.
/// </summary>
public static class RobinFeedbackUiSmokeHarness
{
    public const string CommandLineSwitch = "--elwen-feedback-ui-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        string[] tokens = args ?? [];
        int index = Array.FindIndex(
            tokens, value => string.Equals(
                value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
        {
            return false;
        }

        // The token after the switch is taken as the output folder unless there is none or it
        // starts with "--". Either choice passes through GetFullPath.
        string output = Path.GetFullPath(index + 1 < tokens.Length &&
                                         !tokens[index + 1].StartsWith(
                                             "--", StringComparison.Ordinal)
            ? tokens[index + 1]
            : GeneratedArtifactPaths.Diagnostics("elwen-feedback-ui-smoke"));
        Directory.CreateDirectory(output);

        // Disposed when the runner returns, after every check and the summary file.
        using var preferenceRestore = UserPreferencesService.PreserveCurrentForDiagnostics();
        (string Name, Action Check)[] checks =
        [
            ("CharcoalDefaultPreservesExplicitThemes", CheckPreferences),
            ("TextDefaultsAndAuthoredOutline", CheckText),
            ("NoteSizeAcrossZoomAndDraft", CheckNotes),
            ("PercentageBindingAndInvalidInput", CheckOpacity),
            ("DisabledTextEffectControls", CheckTextControls),
            ("SmartArrowContrastOptOutAndGesture", CheckArrow)
        ];

        // Each record becomes one element of focusedChecks in the JSON. The error is null for a
        // pass and the full exception text for a failure.
        var records = new List<object>();
        int failures = 0;
        foreach ((string name, Action check) in checks)
        {
            try
            {
                check();
                records.Add(new { name, passed = true, error = (string?)null });
            }
            catch (Exception exception)
            {
                failures++;
                records.Add(new { name, passed = false, error = exception.ToString() });
                Console.Error.WriteLine("ELWEN UI FAILURE: " + name + ": " + exception.Message);
            }
        }

        // For example, six checks with one failure give "5/6 passed, 1 failed.", and the exit code
        // becomes 1.
        string summaryText = "ELWEN FEEDBACK UI SMOKE: " +
            (checks.Length - failures) + "/" + checks.Length + " passed, " +
            failures + " failed.";
        File.WriteAllText(Path.Combine(output, "elwen-feedback-ui-smoke.json"),
            JsonSerializer.Serialize(new {
                succeeded = failures == 0,
                summary = summaryText,
                focusedChecks = records
            }, new JsonSerializerOptions { WriteIndented = true }));
        Console.WriteLine(summaryText);
        exitCode = failures == 0 ? 0 : 1;
        return true;
    }

    /// <summary>
    /// Checks the default theme both from the constructor and from an empty JSON object, so an
    /// absent property must also yield the default. Each explicit theme, including one outside the
    /// built-in names, must round-trip unchanged.
    /// </summary>
    private static void CheckPreferences()
    {
        Require(new UserPreferences().ThemeId == "charcoal-arc",
            "New profiles do not select Charcoal.");
        Require(JsonSerializer.Deserialize<UserPreferences>("{}")!.ThemeId
                == "charcoal-arc",
            "Profiles without a theme do not select Charcoal.");
        string[] explicitThemes = ["light-arc", "dark-arc", "fantasy-arc", "custom-theme"];
        foreach (string theme in explicitThemes)
        {
            string json = JsonSerializer.Serialize(
                new UserPreferences { ThemeId = theme });
            Require(JsonSerializer.Deserialize<UserPreferences>(json)!.ThemeId == theme,
                "An explicitly saved theme was replaced.");
        }

        Require(new UserPreferences().PenSmartColor &&
                new UserPreferences().ArrowSmartColor,
            "Smart ink must default on.");
        // Both smart-colour flags saved as false must come back false, so the default of true must
        // not override a stored value.
        UserPreferences decoded = JsonSerializer.Deserialize<UserPreferences>(
            "{\"arrowSmartColor\":false,\"penSmartColor\":false}")!;
        Require(!decoded.ArrowSmartColor && !decoded.PenSmartColor,
            "Saved smart-colour opt-outs were lost.");
    }

    /// <summary>
    /// A first text item on a cleared board must have no outline or shadow. The outline is then
    /// enabled on the placement style, and the next text item must pick up its colour and 4 px
    /// thickness. The earlier item must stay without an outline, which shows each item holds its
    /// own effects rather than sharing the style object.
    /// </summary>
    private static void CheckText()
    {
        using var main = new MainViewModel(true, true);
        main.Board.Clear();
        var staleAppearance = main.AddTextAtWorld(new Point(0, 0));
        Require(!staleAppearance.TextEffects.OutlineEnabled &&
                !staleAppearance.TextEffects.DropShadowEnabled,
            "New text has implicit glyph effects.");

        var previous = TextPlacementStyle.For(main);
        previous.TextEffects.OutlineEnabled = true;
        previous.TextEffects.OutlineColorArgb = 0xFFB42020u;
        previous.TextEffects.OutlineThicknessPx = 4;
        var inherited = main.AddTextAtWorld(new Point(400, 0));
        Require(inherited.TextEffects.OutlineEnabled &&
                inherited.TextEffects.OutlineColorArgb ==
                    previous.TextEffects.OutlineColorArgb &&
                inherited.TextEffects.OutlineThicknessPx == 4 &&
                !staleAppearance.TextEffects.OutlineEnabled,
            "Placement did not preserve explicitly authored text effects independently.");
    }

    /// <summary>
    /// At each zoom, a new note must measure 320 by 220 screen units, that is, world size times
    /// zoom. At zoom 0.25, for example, the world width must be 1280. Applying a draft scale of
    /// 0.75 must give 240 screen units while keeping the horizontal centre at x = 123.
    /// </summary>
    private static void CheckNotes()
    {
        using var main = new MainViewModel(true, true);
        main.Board.Clear();
        foreach (double zoom in new[] { 0.05, 0.25, 1.0, 4.0, 32.0 })
        {
            // The visible world rectangle is the same 8000 by 6000 area every time; only the zoom
            // changes between iterations.
            main.UpdateViewport(
                new ViewportState(
                    new Rect(-4000, -3000, 8000, 6000), zoom),
                candidateItems: null,
                requestMedia: false,
                overviewMediaOnly: false,
                interactionActive: false,
                hasCompleteOverview: null);
            var point = new Point(123, 456);
            var note = main.AddNoteAtWorld(point);
            Require(Math.Abs(note.WorldBounds.Width * zoom - 320) < 0.01,
                "New note covered the viewport at a changed zoom.");
            Require(Math.Abs(note.WorldBounds.Height * zoom - 220) < 0.01,
                "Note proportions changed with zoom.");

            main.PlacementDrafts.Note.Scale = 0.75;
            main.PlacementDrafts.ApplyTo(BoardItemPlacementKind.Note, note, point);
            Require(Math.Abs(note.WorldBounds.Width * zoom - 240) < 0.01,
                "Draft reset viewport-aware note size.");
            // Left plus half the width is the note's horizontal centre, compared with the
            // requested point.
            Require(Math.Abs(note.WorldBounds.Left + note.WorldBounds.Width / 2 - point.X) < 0.01,
                "Note draft changed the requested placement centre.");
        }
    }

    /// <summary>
    /// A tile opacity of 0.72 must appear as 72 in a 0 to 100 editor through the percentage
    /// converter. An edit to 35 must write 0.35 back to the tile. NaN passed to ConvertBack must
    /// return Binding.DoNothing, which leaves the source unchanged.
    /// </summary>
    private static void CheckOpacity()
    {
        var tile = new ImageItemViewModel("", new FileStamp(0, 0), 320, 220, false, false)
        {
            Opacity = 0.72
        };
        var editor = new EditorScrubBox
        {
            Minimum = 0,
            Maximum = 100,
            Step = 1,
            DecimalPlaces = 0
        };
        editor.SetBinding(EditorScrubBox.ValueProperty, new Binding
        {
            Source = tile,
            Path = new PropertyPath(nameof(ImageItemViewModel.Opacity)),
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            Converter = UnitIntervalPercentageConverter.Instance
        });
        // Pulls the current source value into the editor before the displayed value is read.
        editor.GetBindingExpression(EditorScrubBox.ValueProperty)!.UpdateTarget();
        Require(Math.Abs(editor.Value - 72) < 0.01,
            "Persisted opacity was not displayed as percent.");

        // SetCurrentValue changes the value without removing the binding, and UpdateSource pushes
        // it back through ConvertBack.
        editor.SetCurrentValue(EditorScrubBox.ValueProperty, 35.0);
        editor.GetBindingExpression(EditorScrubBox.ValueProperty)!.UpdateSource();
        Require(Math.Abs(tile.Opacity - 0.35) < 0.001,
            "A percentage edit corrupted the document opacity.");
        Require(UnitIntervalPercentageConverter.Instance.ConvertBack(
                    double.NaN, typeof(double), null,
                    CultureInfo.InvariantCulture) == Binding.DoNothing,
            "Invalid percentage input was accepted.");
    }

    /// <summary>
    /// Uses a text item with its frame and outline turned off. The inspector is measured and
    /// arranged at 1600 by 200 so its visual tree exists without a window.
    /// </summary>
    private static void CheckTextControls()
    {
        var text = new ImageItemViewModel("", new FileStamp(0, 0), 320, 80, false, false)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Text
        };
        text.TextBoxEnabled = false;
        text.TextEffects.OutlineEnabled = false;
        var inspector = new TextItemDetailsView { DataContext = text };
        inspector.Measure(new Size(1600, 200));
        inspector.Arrange(new Rect(0, 0, 1600, 200));
        inspector.UpdateLayout();
        // Because && binds tighter than ||, this selects Frame-prefixed ids other than the label,
        // plus the two outline ids. Exactly 10 such controls must be found, and all must be
        // disabled.
        FrameworkElement[] controls = Descendants(inspector)
            .Where(element =>
                AutomationProperties.GetAutomationId(element).StartsWith(
                    "TextDetails.Frame.", StringComparison.Ordinal) &&
                AutomationProperties.GetAutomationId(element) != "TextDetails.Frame.Label" ||
                AutomationProperties.GetAutomationId(element) is
                    "TextDetails.Outline.Colour" or "TextDetails.Outline.Thickness")
            .ToArray();
        Require(controls.Length == 10 &&
                controls.All(field => !field.IsEnabled),
            "Disabled frame/outline settings still accept input.");

        text.TextBoxEnabled = true;
        text.TextEffects.OutlineEnabled = true;
        // An empty call at DataBind priority lets pending binding updates apply before IsEnabled
        // is read again on the same control instances.
        inspector.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.DataBind);
        Require(controls.All(field => field.IsEnabled),
            "Enabling frame/outline did not restore its settings.");
    }

    /// <summary>
    /// Checks that new arrows default to a 3 px stroke and full alpha (top byte 255), then sets the
    /// draft colour to black. A canvas laid out at 640 by 480 gets an identity transform and a
    /// black background through reflection. The smart colour must then reach a contrast ratio of at
    /// least 3 against black, while the draft stays black. Opting out must return black as chosen.
    /// </summary>
    private static void CheckArrow()
    {
        using var main = new MainViewModel(true, true);
        main.Board.Clear();
        main.ArrowSmartColor = true;
        main.ArrowToolEnabled = true;
        Require(main.ArrowPlacementDraft.StrokeWidthPx == 3 &&
                (main.ArrowPlacementDraft.ColorArgb >> 24) == 255,
            "New arrow defaults are too thin or translucent.");
        main.ArrowPlacementDraft.ColorArgb = 0xFF000000u;

        var canvas = new BoardCanvas
        {
            Width = 640,
            Height = 480,
            ViewModel = main
        };
        canvas.Measure(new Size(640, 480));
        canvas.Arrange(new Rect(0, 0, 640, 480));
        var context = new BoardToolContext(canvas, main, static () => { },
            static () => { });
        try
        {
            Set(canvas, "_worldToScreen", Matrix.Identity);
            Set(canvas, "_smartPenPresentedBackground", Brushes.Black);
            Set(canvas, "_smartPenPresentedGradient", null);
            Require(PenColorContrastResolver.ContrastRatio(
                        canvas.ResolveSmartArrowColorArgb(
                            main, new Point(100, 100)),
                        0xFF000000u) >= 3,
                "Black arrow disappears on a black board.");
            Require(main.ArrowPlacementDraft.ColorArgb == 0xFF000000u,
                "Smart arrow overwrote the chosen colour.");
            main.ArrowSmartColor = false;
            Require(canvas.ResolveSmartArrowColorArgb(
                        main, new Point(100, 100)) == 0xFF000000u,
                "Smart arrow opt-out ignored.");
            main.ArrowSmartColor = true;

            // The drag starts at mouse down, and the colour captured then is read from the private
            // gesture field.
            Require(canvas.TryBeginArrowToolDrag(context, Button(canvas, Mouse.MouseDownEvent)),
                "Arrow gesture failed to start.");
            long originalSampleCount = canvas.SmartPenBackgroundSampleCount;
            uint previewColour = (uint)Get(canvas, "_arrowGestureColorArgb")!;
            Require(PenColorContrastResolver.ContrastRatio(
                        previewColour, 0xFF000000u) >= 3,
                "Preview did not capture contrasting arrow paint.");
            // Switching the sampled background to white after capture means a colour chosen again
            // at commit could differ from the preview. The sample counter is therefore compared
            // along with the link colour.
            Set(canvas, "_smartPenPresentedBackground", Brushes.White);
            MouseButtonEventArgs mouseUp = Button(canvas, Mouse.MouseUpEvent);
            // Places the link start 140 by 80 units away from the release point, so the committed
            // arrow has nonzero length.
            Set(canvas, "_linkFromWorld", mouseUp.GetPosition(canvas) - new Vector(140, 80));
            Require(canvas.TryCommitArrowToolDrag(context, mouseUp),
                "Arrow release was not handled.");
            Require(main.Board.Links.Count == 1 &&
                    main.Board.Links[0].ColorArgb == previewColour &&
                    canvas.SmartPenBackgroundSampleCount == originalSampleCount,
                "Arrow commit resampled or lost its preview colour.");
        }
        finally
        {
            // Runs even when a Require throws, so the arrow tool is deactivated and the canvas
            // detached from the view model in every case.
            canvas.DeactivateArrowToolFromManager(context);
            canvas.ViewModel = null;
        }
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding each FrameworkElement before its children. It
    /// still descends through children that are not FrameworkElements.
    /// </summary>
    private static IEnumerable<FrameworkElement> Descendants(DependencyObject parent)
    {
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, index);
            if (child is FrameworkElement element)
            {
                yield return element;
            }
            foreach (FrameworkElement descendant in Descendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// Builds a left-button event from the primary mouse device, with the given routed event and
    /// the canvas as its source.
    /// </summary>
    private static MouseButtonEventArgs Button(
        BoardCanvas canvas, RoutedEvent routedEvent) =>
        new(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left)
        {
            RoutedEvent = routedEvent,
            Source = canvas
        };

    /// <summary>
    /// Reads a private instance field by name. If the field does not exist, GetField returns null
    /// and the call throws NullReferenceException.
    /// </summary>
    private static object? Get(object target, string field) =>
        target.GetType().GetField(field,
                BindingFlags.Instance | BindingFlags.NonPublic)!
            .GetValue(target);
    /// <summary>
    /// Writes a private instance field by name. A missing field throws in the same way as Get.
    /// </summary>
    private static void Set(object target, string field, object? value) =>
        target.GetType().GetField(field,
                BindingFlags.Instance | BindingFlags.NonPublic)!
            .SetValue(target, value);
    /// <summary>
    /// Throws on failure; the runner's per-check catch turns this into a failed record.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
