/*
 * Runs a smoke check of InlineTextCaretPolicy.GetInsertionIndex against a wrapped TextBox hosted
 * in a borderless window placed far off screen. For each specimen text and each rotation, it
 * measures the on-screen edges of every text element and probes one point near each edge,
 * expecting the element's start or end index. It finishes by checking that empty text yields index
 * zero and that the editor's background still has visible alpha. The application's ShutdownMode is
 * switched for the run and restored in finally, and the window is closed there too.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using InRef.Controls;

namespace InRef.Systems.Diagnostics.Smoke;

internal static class InlineTextCaretRegressionChecks
{
    /// <summary>
    /// Returns the count of passed probes plus two for the closing checks, and throws on the first
    /// mismatch.
    /// </summary>
    internal static int Run()
    {
        var editor = new TextBox
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 28d,
            Width = 220d,
            Height = 200d,
            Padding = new Thickness(0d),
            TextWrapping = TextWrapping.Wrap,
            Background = InlineTextCaretPolicy.HitTestBackground
        };
        var stage = new Canvas();
        stage.Children.Add(editor);
        // Keep the native layout live in GPU-free runners while leaving the
        // visible screen space to parallel frontier animation.
        var probeWindow = new Window
        {
            Content = stage,
            Width = 500d,
            Height = 350d,
            Left = -10000d,
            Top = -10000d,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None
        };
        var checks = 0;
        var application = Application.Current;
        // Nullable, so the finally block restores the mode only when an application existed.
        var previousShutdownMode = application?.ShutdownMode;
        try
        {
            if (application is not null)
                application.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // Under OnExplicitShutdown, closing this window later cannot end the application.
            probeWindow.Show();
            string[] specimens = ["Click between words", "A🙂éZ", "Wrap this long line onto the next line", "אבג דהו"];
            foreach (var specimen in specimens)
            {
                editor.Text = specimen;
                editor.UpdateLayout();
                // Yields the start index of each text element, so an emoji made of a surrogate
                // pair counts as one step spanning two UTF-16 units.
                var boundaries = StringInfo.ParseCombiningCharacters(specimen);
                double[] rotations = [0d, 31d, -27d];
                foreach (var rotation in rotations)
                {
                    editor.RenderTransform = new RotateTransform(rotation);
                    for (var boundaryIndex = 0; boundaryIndex < boundaries.Length; boundaryIndex++)
                    {
                        var start = boundaries[boundaryIndex];
                        // The last element ends at the text length.
                        var end = boundaryIndex + 1 < boundaries.Length ? boundaries[boundaryIndex + 1] : specimen.Length;
                        var leading = editor.GetRectFromCharacterIndex(start);
                        // Takes the trailing edge of the element's last code unit, giving the
                        // right bound of the whole cluster.
                        var trailing = editor.GetRectFromCharacterIndex(end - 1, trailingEdge: true);
                        if (leading.IsEmpty || trailing.IsEmpty)
                            throw new InvalidOperationException("Caret regression specimen did not produce native text layout.");
                        // Skips elements narrower than half a unit and elements whose edges lie on
                        // different lines, as at a wrap point.
                        if (Math.Abs(leading.X - trailing.X) < 0.5d || Math.Abs(leading.Y - trailing.Y) > 0.5d) continue;
                        foreach (var fraction in new[] { .12d, .88d })
                        {
                            // With leading.X 10 and trailing.X 30, fraction .12 gives X 12.4, at
                            // the vertical middle of the leading line box.
                            var target = new Point(leading.X + (trailing.X - leading.X) * fraction, leading.Y + leading.Height * .5d);
                            // Passes the point out to screen coordinates and back under the
                            // current rotation.
                            target = editor.PointFromScreen(editor.PointToScreen(target));
                            // A point near the leading edge expects the start index, and a point
                            // near the trailing edge expects the end index.
                            var expected = fraction < .5d ? start : end;
                            var actual = InlineTextCaretPolicy.GetInsertionIndex(editor, target);
                            if (actual != expected)
                                throw new InvalidOperationException($"Caret hit {actual}, expected {expected}, text '{specimen}', rotation {rotation}, fraction {fraction}.");
                            checks++;
                        }
                    }
                }
            }
            editor.Text = string.Empty;
            if (InlineTextCaretPolicy.GetInsertionIndex(editor, new Point(20d, 20d)) != 0)
                throw new InvalidOperationException("Empty text did not place the caret at zero.");
            // Also fails when the background is not a SolidColorBrush.
            if (editor.Background is not SolidColorBrush hitTestLayer || hitTestLayer.Color.A <= 0)
                throw new InvalidOperationException("The layered text editor lost its native whitespace hit surface.");
            checks += 2;
            return checks;
        }
        finally
        {
            probeWindow.Close();
            if (application is not null && previousShutdownMode is { } mode)
                application.ShutdownMode = mode;
        }
    }
}
