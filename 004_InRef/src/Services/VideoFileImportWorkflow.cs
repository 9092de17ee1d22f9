/*
 * Imports user-chosen video files onto the board. It shows a multi-select file dialog, keeps only
 * supported video paths, and checks board capacity for the whole batch. Each file is then added as
 * a video item near the anchor and trusted for external opening. Per-file failures are logged, and
 * the outcome is summarised in the view model's status text.
 */
using System.Windows;
using InRef.ViewModels;

namespace InRef.Services;

public static class VideoFileImportWorkflow
{
    public static void Run(Window owner, MainViewModel viewModel, Point anchor)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter =
                "Video Files (*.mp4;*.m4v;*.webm;*.mov;*.wmv;*.avi;*.mkv;*.mpeg;*.mpg)|*.mp4;*.m4v;*.webm;*.mov;*.wmv;*.avi;*.mkv;*.mpeg;*.mpg|All Files (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true,
            Title = "Add Video File"
        };

        // Cancelling the dialog returns without touching the status text.
        if (dialog.ShowDialog(owner) != true || dialog.FileNames.Length == 0)
        {
            return;
        }

        var files = dialog.FileNames.Where(VideoUrlParser.IsSupportedDirectVideoPath).ToArray();
        if (files.Length == 0)
        {
            viewModel.StatusText = "No supported video files were selected.";
            return;
        }

        // Capacity is checked once for the whole filtered batch; on refusal, the status text set
        // by the view model is shown in a warning box.
        if (!viewModel.EnsureCanCreateBoardItems(files.Length, "add videos"))
        {
            MessageBox.Show(owner, viewModel.StatusText, "Add Video File", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var added = 0;
        var failures = new List<string>();
        foreach (var file in files)
        {
            try
            {
                var item = viewModel.AddVideo(file, anchor);
                // Trusting the chosen path right after adding the item is what later lets its
                // local file be opened externally.
                viewModel.TrustVideoForExternalOpen(item, file);
                // Point is a value type, so only this local anchor moves, and only after a
                // success. For example, anchor (100,100) with three successes places items at
                // (100,100), (140,140) and (180,180).
                anchor.Offset(40, 40);
                added++;
            }
            catch (Exception ex)
            {
                // A failure is recorded and the loop moves on to the next file.
                failures.Add(Path.GetFileName(file) + ": " + ex.Message);
                AppLog.Warn("VideoImport", $"Could not import '{file}'.", ex);
            }
        }

        // For example, 3 added with 1 failure gives "Added 3 video file(s); 1 failed."; when none
        // were added, only the first failure is reported.
        viewModel.StatusText = added > 0
            ? failures.Count == 0
                ? $"Added {added} video file(s)."
                : $"Added {added} video file(s); {failures.Count} failed."
            : failures.Count > 0
                ? "Video import failed: " + failures[0]
                : "No video files were added.";
    }
}
