using System.Windows;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Walks the text workflow on a headless board: a text item placed at a point is added and
/// selected, its content and size reach the rendered board, and the inline editor's caret lands
/// on grapheme boundaries at every rotation (InlineTextCaretRegressionChecks).
/// </summary>
public static class TextWorkflowSmokeHarness
{
    public const string CommandLineSwitch = "--text-workflow-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        using var viewModel = new MainViewModel(suppressStartupRecovery: true);
        byte[] empty = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "text-workflow-empty.png"));

        ImageItemViewModel text = viewModel.AddTextAtWorld(new Point(0, 0));
        Require(text.Kind == ImageItemViewModel.BoardObjectKind.Text && text.IsSelected && viewModel.Board.Items.Contains(text),
            "Placing text did not add one selected text item.");
        text.TextContent = "Text workflow smoke";
        text.TextSize = 48;
        Require(text.TextContent == "Text workflow smoke" && text.TextSize == 48, "The text item did not keep its content and size.");

        byte[] withText = DiagnosticSmokeRun.CaptureBoard(viewModel, Path.Combine(outputDirectory, "text-workflow.png"));
        int changed = DiagnosticSmokeRun.CountChangedPixels(empty, withText);
        Require(changed > 200, $"The text item barely reached the rendered board ({changed} pixels changed).");

        int caretChecks = InlineTextCaretRegressionChecks.Run();
        Require(caretChecks > 2, "The inline caret checks probed no grapheme boundary.");
        return new { changedPixels = changed, caretChecks };
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
