/*
 * Shows a dialog that lists autosave files and records which of three choices the user makes. The
 * constructor turns each FileInfo into a row of ready-formatted strings and binds the window to
 * itself. Each button, and the Enter key, goes through Complete, which stores the choice and
 * closes the dialog.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace InRef.Windows;

public partial class AutosaveRecoveryWindow : Window
{
	public AutosaveRecoveryWindow(IEnumerable<FileInfo> files)
	{
		// The modified time is formatted with the current culture, so the month name follows the
		// user's locale.
		RecoveryFiles = files.Select(file => new RecoveryFileRow(
			file.Name,
			file.DirectoryName ?? string.Empty,
			file.LastWriteTime.ToString("dd MMM yyyy, HH:mm"),
			FormatSize(file.Length))).ToArray();
		InitializeComponent();
		DataContext = this;
	}

	public IReadOnlyList<RecoveryFileRow> RecoveryFiles { get; }
	public AutosaveRecoveryDecision Decision { get; private set; }

	private void OnRestoreClick(object sender, RoutedEventArgs e) => Complete(AutosaveRecoveryDecision.Restore);
	private void OnDiscardClick(object sender, RoutedEventArgs e) => Complete(AutosaveRecoveryDecision.Discard);
	private void OnIgnoreClick(object sender, RoutedEventArgs e) => Complete(AutosaveRecoveryDecision.Ignore);

	private void Complete(AutosaveRecoveryDecision decision)
	{
		Decision = decision;
		// DialogResult is true for every choice, including Discard and Ignore, so callers must
		// read Decision to learn what was picked.
		DialogResult = true;
		Close();
	}

	private void OnPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
			return;

		// Enter is treated as the cautious Ignore choice, not as whichever button has focus.
		e.Handled = true;
		Complete(AutosaveRecoveryDecision.Ignore);
	}

	/// <summary>
	/// Shows at most one decimal place. For example, 1023 gives "1023 B", 1536 gives 1536/1024 =
	/// "1.5 KB", and 1048576 gives "1 MB".
	/// </summary>
	private static string FormatSize(long bytes)
	{
		return bytes switch
		{
			< 1024 => $"{bytes} B",
			< 1024 * 1024 => $"{bytes / 1024d:0.#} KB",
			_ => $"{bytes / (1024d * 1024d):0.#} MB"
		};
	}

	public sealed record RecoveryFileRow(string Name, string Path, string Modified, string Size);
}
