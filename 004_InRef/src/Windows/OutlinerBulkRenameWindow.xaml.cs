/*
 * Runs a modal batch rename of selected outliner items, with a live preview computed by the board
 * and applied only when the user accepts it. ShowAndApply removes nulls and duplicate items, shows
 * the window and turns the result into a status message. The numbering fields are plain text
 * boxes; TrySyncNumberingOptions parses them into Options on every preview refresh and again at
 * apply time. Any Options change or text edit calls RefreshPreview, and the _initialized and
 * _refreshingPreview flags keep that call from running during construction or inside itself. Apply
 * passes the exact previewed plan back to the board. If the board rejects it, the preview is
 * rebuilt and the dialog stays open.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Windows;

public partial class OutlinerBulkRenameWindow : Window, System.ComponentModel.INotifyPropertyChanged
{
	/// <summary>
	/// Base size handed to EntryWindowLayout.FitAndCenter together with the current UI scale.
	/// </summary>
	private const double DesignWindowWidth = 440;
	private const double DesignWindowHeight = 560;

	private readonly BoardViewModel _board;
	private readonly IReadOnlyList<ImageItemViewModel> _items;
	/// <summary>
	/// Starts as an empty list so bindings have something to show before the first refresh.
	/// </summary>
	private IReadOnlyList<OutlinerBatchRenamePreviewItem> _previewItems = System.Array.Empty<OutlinerBatchRenamePreviewItem>();
	private string _previewSummary = string.Empty;
	private bool _canApply;
	/// <summary>
	/// Stays false while the constructor seeds the text boxes, so the TextChanged events raised by
	/// that seeding do nothing.
	/// </summary>
	private bool _initialized;
	/// <summary>
	/// Guards against re-entry. TrySyncNumberingOptions writes into Options, and if those setters
	/// raise PropertyChanged the nested RefreshPreview call returns at once.
	/// </summary>
	private bool _refreshingPreview;

	public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

	public OutlinerBulkRenameOptions Options { get; } = new();
	public string SelectionSummary { get; }

	public IReadOnlyList<OutlinerBatchRenamePreviewItem> PreviewItems
	{
		get => _previewItems;
		private set => SetField(ref _previewItems, value);
	}

	public string PreviewSummary
	{
		get => _previewSummary;
		private set => SetField(ref _previewSummary, value);
	}

	public bool CanApply
	{
		get => _canApply;
		private set => SetField(ref _canApply, value);
	}

	/// <summary>
	/// Set only after the board accepts the plan, so it stays 0 when the dialog is cancelled.
	/// </summary>
	public int AppliedRenameCount { get; private set; }

	public static string? ShowAndApply(
		Window owner,
		BoardViewModel board,
		IEnumerable<ImageItemViewModel> items)
	{
		// DistinctBy keeps the first item for each Id. An empty result returns null without
		// opening a window.
		var selectedItems = items
			.Where(item => item is not null)
			.DistinctBy(item => item.Id)
			.ToList();

		if (selectedItems.Count == 0)
			return null;

		var window = new OutlinerBulkRenameWindow(board, selectedItems)
		{
			Owner = owner,
		};

		if (window.ShowDialog() != true)
			return null;

		// For example, 3 gives "Renamed 3 objects.". A count of 0, which is possible if the board
		// accepts a plan but renames nothing, gives the "no changes" text.
		return window.AppliedRenameCount switch
		{
			1 => "Renamed 1 object.",
			> 1 => $"Renamed {window.AppliedRenameCount} objects.",
			_ => "Batch rename made no changes.",
		};
	}

	public OutlinerBulkRenameWindow(
		BoardViewModel board,
		IReadOnlyList<ImageItemViewModel> items)
	{
		_board = board ?? throw new System.ArgumentNullException(nameof(board));
		_items = items ?? throw new System.ArgumentNullException(nameof(items));
		InitializeComponent();

		SelectionSummary = items.Count == 1 ? "1 selected item" : $"{items.Count} selected items";
		DataContext = this;

		// These values come from the Options defaults and are parsed back into Options by
		// TrySyncNumberingOptions.
		StartNumberTextBox.Text = Options.StartNumber.ToString(CultureInfo.InvariantCulture);
		StepTextBox.Text = Options.NumberStep.ToString(CultureInfo.InvariantCulture);
		PaddingTextBox.Text = Options.NumberPadding.ToString(CultureInfo.InvariantCulture);

		// OnWindowClosed removes all four of these handlers.
		Options.PropertyChanged += OnOptionsPropertyChanged;
		Closed += OnWindowClosed;
		SourceInitialized += OnSourceInitialized;
		DpiChanged += OnDpiChanged;
		_initialized = true;
		// This first preview runs only because _initialized has just been set.
		RefreshPreview();

		Loaded += (_, _) =>
		{
			PrefixTextBox.Focus();
			PrefixTextBox.SelectAll();
		};
	}

	private void OnApplyClicked(object sender, RoutedEventArgs e)
	{
		if (!TryApplyAcceptedPreview())
			return;

		DialogResult = true;
		Close();
	}

	private void OnCancelClicked(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
		Close();
	}

	private bool TryApplyAcceptedPreview()
	{
		// The text boxes are checked again here because the last preview may have been blocked by
		// invalid input.
		if (!TrySyncNumberingOptions(out var numberingError))
		{
			MessageBox.Show(this, numberingError, "Batch Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
			return false;
		}

		if (Options.NameSource == OutlinerBatchRenameNameSource.Custom
		    && string.IsNullOrWhiteSpace(Options.CustomName))
		{
			MessageBox.Show(this, "Enter a custom base name.", "Batch Rename", MessageBoxButton.OK, MessageBoxImage.Warning);
			CustomNameTextBox.Focus();
			return false;
		}

		// CanApply reflects the last preview: it is true only if at least one item would be
		// renamed.
		if (!CanApply)
		{
			MessageBox.Show(this, "The current settings do not change any eligible names.", "Batch Rename", MessageBoxButton.OK, MessageBoxImage.Information);
			return false;
		}

		// The board gets the exact previewed items. A false result means they no longer match the
		// scene, so the plan is rebuilt and must be accepted again.
		if (!_board.TryApplyBatchRenamePlan(PreviewItems, Options.EnsureUniqueNames, out var renamedCount))
		{
			RefreshPreview();
			MessageBox.Show(this, "The scene changed while this preview was open. Review the refreshed names, then apply again.", "Batch Rename", MessageBoxButton.OK, MessageBoxImage.Information);
			return false;
		}

		AppliedRenameCount = renamedCount;
		return true;
	}

	private void OnOptionsPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
	{
		RefreshPreview();
	}

	private void OnNumberingTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
	{
		if (_initialized)
			RefreshPreview();
	}

	private void RefreshPreview()
	{
		if (!_initialized || _refreshingPreview)
			return;

		_refreshingPreview = true;
		try
		{
			if (!TrySyncNumberingOptions(out var numberingError))
			{
				PreviewItems = System.Array.Empty<OutlinerBatchRenamePreviewItem>();
				PreviewSummary = numberingError;
				CanApply = false;
				return;
			}

			if (Options.NameSource == OutlinerBatchRenameNameSource.Custom
			    && string.IsNullOrWhiteSpace(Options.CustomName))
			{
				PreviewItems = System.Array.Empty<OutlinerBatchRenamePreviewItem>();
				PreviewSummary = "Enter a custom base name to preview the result.";
				CanApply = false;
				return;
			}

			// Each refresh asks the board for a new plan from the fixed item list and the current
			// Options.
			var items = _board.PreviewBatchRenameOutlinerItems(_items, Options);
			PreviewItems = items;

			var renameCount = items.Count(item => item.WillRename);
			var skippedCount = items.Count(item => item.IsSkipped);
			// Items counted as neither renamed nor skipped. For example, 10 items with 6 renamed
			// and 2 skipped give "6 will be renamed · 2 locked · 2 unchanged".
			var unchangedCount = items.Count - renameCount - skippedCount;
			CanApply = renameCount > 0;
			PreviewSummary = renameCount == 0
				? skippedCount > 0 ? $"No editable items · {skippedCount} locked" : "No names would change."
				: $"{renameCount} will be renamed" +
				  (skippedCount > 0 ? $" · {skippedCount} locked" : string.Empty) +
				  (unchangedCount > 0 ? $" · {unchangedCount} unchanged" : string.Empty);
		}
		finally
		{
			// Clears the guard on both the early returns and any exception, so later refreshes
			// still run.
			_refreshingPreview = false;
		}
	}

	/// <summary>
	/// When numbering is off, the text boxes are ignored even if invalid. Otherwise the start
	/// number may be any int, the step must be at least 1 and the padding 1 to 8. Options is
	/// written only after all three parse, so one bad field leaves the earlier values in place.
	/// </summary>
	private bool TrySyncNumberingOptions(out string error)
	{
		error = string.Empty;
		if (!Options.ApplyNumbering)
			return true;

		if (!int.TryParse(StartNumberTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var startNumber))
		{
			error = "Start number must be a whole number.";
			return false;
		}

		if (!int.TryParse(StepTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var numberStep) || numberStep < 1)
		{
			error = "Increment must be a whole number of 1 or more.";
			return false;
		}

		if (!int.TryParse(PaddingTextBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var padding) ||
		    padding is < 1 or > 8)
		{
			error = "Number padding must be between 1 and 8.";
			return false;
		}

		Options.StartNumber = startNumber;
		Options.NumberStep = numberStep;
		Options.NumberPadding = padding;
		// A null separator is replaced with an empty string so later code never sees null.
		Options.NumberSeparator ??= string.Empty;
		return true;
	}

	private void OnWindowClosed(object? sender, System.EventArgs e)
	{
		Options.PropertyChanged -= OnOptionsPropertyChanged;
		Closed -= OnWindowClosed;
		SourceInitialized -= OnSourceInitialized;
		DpiChanged -= OnDpiChanged;
	}

	private void ConfigureResponsiveWindowSize()
	{
		// Runs on SourceInitialized and again on every DPI change, so the window is refitted on
		// each monitor.
		EntryWindowLayout.FitAndCenter(
			this,
			DesignWindowWidth,
			DesignWindowHeight,
			UiScaleService.Instance.UiScale,
			16
		);
	}

	private void OnSourceInitialized(object? sender, System.EventArgs e)
		=> ConfigureResponsiveWindowSize();

	private void OnDpiChanged(object sender, DpiChangedEventArgs e)
		=> ConfigureResponsiveWindowSize();

	/// <summary>
	/// Raises PropertyChanged, using the calling property's name, only when the value actually
	/// changes. It returns whether a change was made.
	/// </summary>
	private bool SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
	{
		if (EqualityComparer<T>.Default.Equals(field, value))
			return false;

		field = value;
		PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
		return true;
	}

}
