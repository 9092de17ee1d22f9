/*
 * Code-behind for a panel that edits image adjustments of a raster document. Show binds the panel
 * to a document and labels its target, ClosePanel hides it and drops that binding, and the reset
 * button forwards to the bound document.
 */
using System;
using InRef.ViewModels;
using InRef.Controls;
using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

public partial class ImageAdjustmentsView : UserControl
{
	public ImageAdjustmentsView()
	{
		InitializeComponent();
		this.FilterPresetComboBox.ItemsSource = Enum.GetValues<RasterImageFilterPreset>();
	}

	public RasterDocumentViewModel Document => DataContext as RasterDocumentViewModel;

	public void Show(RasterDocumentViewModel document, string targetName)
	{
		DataContext = document;
		// A blank or whitespace name falls back to "Image", the same label ClosePanel restores.
		TargetNameText.Text = string.IsNullOrWhiteSpace(targetName) ? "Image" : targetName;
		Visibility = Visibility.Visible;
	}

	public void ClosePanel()
	{
		Visibility = Visibility.Collapsed;
		DataContext = null;
		TargetNameText.Text = "Image";
	}

	private void OnClose(object sender, RoutedEventArgs e) => ClosePanel();

	private void OnReset(object sender, RoutedEventArgs e) => Document?.ResetImageAdjustments();
}
