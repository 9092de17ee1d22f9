/*
 * Code-behind for an options bar with three drop-down pickers, for mesh, viewport options and
 * material, that works against a Model3DOptionsBarContext data context. Each picker's content is
 * built from a resource template the first time it is open, and the pickers' open state is watched
 * only while the control is loaded. Mesh, texture and saved-material handlers call into the
 * context, and texture changes request a texture thumbnail reload. At most one thumbnail load is
 * tracked. A request made while that load runs for the same context becomes a single pending
 * rerun, and unloading or a data context change cancels the load.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using Microsoft.Win32;

namespace InRef.Controls;

public partial class Model3DOptionsBarView : UserControl
{
	/// <summary>
	/// Token source of the tracked thumbnail load, or null when none runs. Only the load that
	/// created it clears it.
	/// </summary>
	private CancellationTokenSource _textureThumbnailCancellation;
	/// <summary>
	/// Context the tracked load was started for. A request for the same context is queued, while a
	/// request for a different context restarts the load.
	/// </summary>
	private Model3DOptionsBarContext _textureThumbnailContext;
	/// <summary>
	/// Set when a reload is requested while the tracked load for the same context is running, so
	/// that the finishing load starts one more.
	/// </summary>
	private bool _textureThumbnailReloadPending;
	private readonly DependencyPropertyDescriptor _pickerOpenDescriptor;
	/// <summary>
	/// Keeps repeated Loaded or Unloaded events from adding or removing the value-changed handlers
	/// twice.
	/// </summary>
	private bool _isWatchingPickers;

	/// <summary>
	/// When set, this replaces the file dialog in OnTextureClick. It receives the slot key and
	/// returns a path, and a null or blank result changes nothing.
	/// </summary>
	internal Func<string, string> TexturePathPickerOverride { get; set; }

	public Model3DOptionsBarView()
	{
		InitializeComponent();
		// One descriptor for IsDropDownOpen serves all three pickers, and OnLoaded hooks it to
		// each one.
		_pickerOpenDescriptor = DependencyPropertyDescriptor.FromProperty(EditorDropDownButton.IsDropDownOpenProperty, typeof(EditorDropDownButton));
		Loaded += OnLoaded;
		Unloaded += OnUnloaded;
		DataContextChanged += OnDataContextChanged;
	}

	/// <summary>
	/// The picker closes first. ConfigureAwait(true) resumes on the UI thread, so Refresh runs
	/// there after the mesh is replaced.
	/// </summary>
	private async void OnPrimitiveChosen(object sender, ModelPrimitiveChosenEventArgs e)
	{
		MeshPicker.IsDropDownOpen = false;
		if (this.DataContext is Model3DOptionsBarContext context)
		{
			await context.ReplaceMeshAsync(e.Primitive).ConfigureAwait(true);
			context.Refresh();
		}
	}

	private async void OnImportMeshRequested(object sender, EventArgs e)
	{
		MeshPicker.IsDropDownOpen = false;
		if (this.DataContext is Model3DOptionsBarContext context)
		{
			await context.ImportMeshAsync().ConfigureAwait(true);
			context.Refresh();
		}
	}

	private void OnTextureClick(object sender, RoutedEventArgs e)
	{
		// The clicked element's data context names the texture slot. Without a slot or an
		// options-bar context, the click is left unhandled.
		if (sender is not FrameworkElement { DataContext: ModelTextureSlotViewModel slot }
			|| this.DataContext is not Model3DOptionsBarContext context)
		{
			return;
		}

		// Opening the Windows file dialog can close the options-bar picker; reopen it after selection.
		bool reopenPanel = MaterialPicker.IsDropDownOpen;
		string path = TexturePathPickerOverride is { } pathPicker
			? pathPicker(slot.SlotKey)
			: ChooseTexturePath(slot.Label);
		if (!string.IsNullOrWhiteSpace(path))
		{
			context.SetTexture(slot.SlotKey, path);
		}

		// Reopening the picker raises OnPickerOpenChanged, which reloads the thumbnails itself.
		// The else branch reloads only when the picker stayed open and a path was chosen.
		if (reopenPanel && !MaterialPicker.IsDropDownOpen)
		{
			MaterialPicker.IsDropDownOpen = true;
		}
		else if (!string.IsNullOrWhiteSpace(path))
		{
			ReloadTextureThumbnails();
		}

		e.Handled = true;
	}

	/// <summary>
	/// Returns the chosen file name, or null when the dialog is cancelled.
	/// </summary>
	private static string ChooseTexturePath(string label)
	{
		OpenFileDialog dialog = new()
		{
			Filter = ModelTextureFileSupport.OpenFileDialogFilter,
			CheckFileExists = true,
			Multiselect = false,
			Title = $"Choose {label} Texture"
		};

		return dialog.ShowDialog() == true ? dialog.FileName : null;
	}

	private void OnTextureClear(object sender, MouseButtonEventArgs e)
	{
		// Only a right-click clears a slot, by setting an empty path. Other buttons fall through
		// unhandled.
		if (e.ChangedButton != MouseButton.Right
			|| sender is not FrameworkElement { DataContext: ModelTextureSlotViewModel slot }
			|| this.DataContext is not Model3DOptionsBarContext context)
		{
			return;
		}

		context.SetTexture(slot.SlotKey, string.Empty);
		ReloadTextureThumbnails();
		e.Handled = true;
	}

	private void OnSavedMaterialChanged(object sender, SelectionChangedEventArgs e)
	{
		if (this.DataContext is Model3DOptionsBarContext context
			&& sender is EditorComboBox comboBox
			&& comboBox.SelectedItem is ModelMaterialSettings material)
		{
			// Applying a saved material can change its textures, so the thumbnails are reloaded.
			context.ApplySavedMaterial(material);
			ReloadTextureThumbnails();
		}
	}

	private void OnSaveMaterialClick(object sender, RoutedEventArgs e)
	{
		if (this.DataContext is Model3DOptionsBarContext context)
		{
			context.SaveMaterial();
		}

		e.Handled = true;
	}

	private void OnLoaded(object sender, RoutedEventArgs e)
	{
		if (!_isWatchingPickers && _pickerOpenDescriptor is not null)
		{
			EditorDropDownButton[] pickers = [MeshPicker, ViewportOptions, MaterialPicker];
			foreach (EditorDropDownButton picker in pickers)
			{
				_pickerOpenDescriptor.AddValueChanged(picker, OnPickerOpenChanged);
			}

			_isWatchingPickers = true;
		}

		// Pickers that are already open at load time get no open-change notification, so their
		// content is built here.
		EditorDropDownButton[] openPickers = [MeshPicker, ViewportOptions, MaterialPicker];
		foreach (EditorDropDownButton picker in openPickers)
		{
			EnsureOpenPickerContent(picker);
		}

		if (MaterialPicker.IsDropDownOpen)
		{
			ReloadTextureThumbnails();
		}
	}

	private void OnUnloaded(object sender, RoutedEventArgs e)
	{
		if (_isWatchingPickers && _pickerOpenDescriptor is not null)
		{
			EditorDropDownButton[] pickers = [MeshPicker, ViewportOptions, MaterialPicker];
			foreach (EditorDropDownButton picker in pickers)
			{
				_pickerOpenDescriptor.RemoveValueChanged(picker, OnPickerOpenChanged);
			}

			_isWatchingPickers = false;
		}

		// ReloadTextureThumbnails also refuses to start while the control is not loaded.
		CancelTextureThumbnailLoad();
	}

	private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
	{
		// Any running load belongs to the old context, so it is cancelled before a reload for the
		// new one.
		CancelTextureThumbnailLoad();
		if (MaterialPicker.IsDropDownOpen)
		{
			ReloadTextureThumbnails();
		}
	}

	private void OnPickerOpenChanged(object sender, EventArgs e)
	{
		// Only openings matter. Closing a picker keeps its built content.
		if (sender is not EditorDropDownButton picker || !picker.IsDropDownOpen)
		{
			return;
		}

		EnsureOpenPickerContent(picker);

		if ((object)picker == MaterialPicker)
		{
			ReloadTextureThumbnails();
		}
	}

	private void EnsureOpenPickerContent(EditorDropDownButton picker)
	{
		// Content is built only once, on the first open.
		if (!picker.IsDropDownOpen || picker.DropDownContent is not null)
		{
			return;
		}

		// Any picker other than the mesh or viewport picker gets the material template.
		string resourceName = (object)picker == MeshPicker
			? "MeshPickerContent"
			: (object)picker == ViewportOptions
				? "ViewportOptionsContent"
				: "MaterialPickerContent";

		DataTemplate template = (DataTemplate)Resources[resourceName];
		FrameworkElement content = (FrameworkElement)template.LoadContent();

		// Binding the content's DataContext to this control's DataContext lets later context
		// changes flow into content that was already built.
		content.SetBinding(FrameworkElement.DataContextProperty, new System.Windows.Data.Binding("DataContext") { Source = this });
		picker.DropDownContent = content;
	}

	private async void ReloadTextureThumbnails()
	{
		// Does nothing unless the control is loaded, the material picker is open and a context is
		// set.
		if (!IsLoaded
			|| !MaterialPicker.IsDropDownOpen
			|| this.DataContext is not Model3DOptionsBarContext context)
		{
			return;
		}

		// Never orphan the CTS owned by the active scan.
		if (_textureThumbnailCancellation is not null)
		{
			// For the same context the running load is left to finish and one pending reload is
			// noted. For a different context the old load is cancelled and a new one starts.
			if (ReferenceEquals(_textureThumbnailContext, context))
			{
				_textureThumbnailReloadPending = true;
				return;
			}

			CancelTextureThumbnailLoad();
		}

		CancellationTokenSource cancellation = new();
		_textureThumbnailCancellation = cancellation;
		_textureThumbnailContext = context;
		try
		{
			await context.LoadTextureThumbnailsAsync(cancellation.Token).ConfigureAwait(true);
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			// A load that was cancelled or replaced no longer owns the fields, so only the current
			// load clears them.
			bool currentScan = ReferenceEquals(_textureThumbnailCancellation, cancellation);
			if (currentScan)
			{
				_textureThumbnailCancellation = null;
				_textureThumbnailContext = null;
			}

			cancellation.Dispose();
			// Several requests made during one load collapse into this single rerun, and it runs
			// only while the picker is still open on the same context.
			if (currentScan && _textureThumbnailReloadPending)
			{
				_textureThumbnailReloadPending = false;
				if (IsLoaded && MaterialPicker.IsDropDownOpen && ReferenceEquals(DataContext, context))
				{
					ReloadTextureThumbnails();
				}
			}
		}
	}

	private void CancelTextureThumbnailLoad()
	{
		// The fields are detached before cancelling so that the load's finally block sees it is no
		// longer current. Any pending reload is dropped as well.
		CancellationTokenSource cancellation = _textureThumbnailCancellation;
		_textureThumbnailCancellation = null;
		_textureThumbnailContext = null;
		_textureThumbnailReloadPending = false;
		if (cancellation is null)
		{
			return;
		}

		cancellation.Cancel();
		cancellation.Dispose();
	}
}
