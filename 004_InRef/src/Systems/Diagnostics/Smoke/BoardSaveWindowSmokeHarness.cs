using System.Windows;
using InRef.Services;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Closes the editor window over an unsaved board with each answer of the unsaved-board prompt
/// (given through INREF_CLOSE_DIRTY_RESPONSE, so no dialog opens): cancel keeps the window and
/// the changes, save writes the board and leaves it clean, and discard lets the window close.
/// </summary>
public static class BoardSaveWindowSmokeHarness
{
    public const string CommandLineSwitch = "--board-save-window-smoke";

    public static bool TryRunFromArgs(string[] args, out int exitCode)
        => DiagnosticSmokeRun.TryRun(args, CommandLineSwitch, Run, out exitCode);

    private static object Run(string outputDirectory)
    {
        string? previousResponse = Environment.GetEnvironmentVariable(BoardCloseGuard.CloseDirtyResponseEnvironmentVariable);
        var (window, viewModel) = DiagnosticSmokeRun.OpenMainWindow();
        try
        {
            viewModel.AddNoteAtWorld(new Point(0, 0));
            Require(viewModel.Board.IsDirty, "Adding a note did not mark the board unsaved.");
            int tabs = viewModel.BoardTabs.Count;

            Environment.SetEnvironmentVariable(BoardCloseGuard.CloseDirtyResponseEnvironmentVariable, "cancel");
            window.Close();
            DiagnosticSmokeRun.FlushRender();
            Require(window.IsVisible && viewModel.Board.IsDirty && viewModel.BoardTabs.Count == tabs,
                "Cancelling the unsaved-board prompt did not keep the window, its tabs and the changes.");

            string path = Path.Combine(outputDirectory, "board-save-window.inref");
            // The board must be bound to its file here: an untitled board would open the Save As dialog.
            Require(viewModel.SaveToPath(path, true) && !viewModel.Board.IsDirty && File.Exists(path)
                    && string.Equals(Path.GetFullPath(viewModel.Board.FilePath ?? string.Empty), path, StringComparison.OrdinalIgnoreCase),
                "The board could not be saved to its file to start with.");
            DateTime firstSave = File.GetLastWriteTimeUtc(path);
            viewModel.AddNoteAtWorld(new Point(200, 0));
            Environment.SetEnvironmentVariable(BoardCloseGuard.CloseDirtyResponseEnvironmentVariable, "save");
            Require(BoardCloseGuard.ConfirmClose(viewModel, viewModel.ActiveBoardTab!) && !viewModel.Board.IsDirty
                    && File.GetLastWriteTimeUtc(path) >= firstSave && new FileInfo(path).Length > 0,
                "Answering save did not write the board and leave it clean.");

            viewModel.AddNoteAtWorld(new Point(400, 0));
            Environment.SetEnvironmentVariable(BoardCloseGuard.CloseDirtyResponseEnvironmentVariable, "discard");
            window.Close();
            DiagnosticSmokeRun.FlushRender();
            Require(!window.IsVisible, "Answering discard did not let the window close.");
            return new { savedBoard = path };
        }
        finally
        {
            Environment.SetEnvironmentVariable(BoardCloseGuard.CloseDirtyResponseEnvironmentVariable, previousResponse);
            DiagnosticSmokeRun.Close(window);
        }
    }

    private static void Require(bool condition, string message) => DiagnosticSmokeRun.Require(condition, message);
}
