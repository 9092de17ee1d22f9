/*
 * Shows a small filter popup bound to the main view model. It closes on its close button, on
 * Enter, or as soon as it loses activation.
 */
using System.Windows;
using System.Windows.Input;
using InRef.ViewModels;

namespace InRef.Windows;

public partial class OutlinerFilterWindow : Window
{
	public OutlinerFilterWindow(MainViewModel viewModel)
	{
		InitializeComponent();
		DataContext = viewModel;

		Loaded += (_, _) => ImagesCheckBox.Focus();
		// Set once closing has begun, so a Deactivated event raised during closing does not call
		// Close a second time. The IsLoaded check ignores deactivation that happens before the
		// window has loaded.
		var closing = false;
		Closing += (_, _) => closing = true;
		Deactivated += (_, _) =>
		{
			if (IsLoaded && !closing)
				Close();
		};
	}

	private void OnCloseClicked(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (e.Key != Key.Enter)
			return;

		Close();
		// Marked handled so the focused control does not also act on Enter.
		e.Handled = true;
	}
}
