/*
 * Defines a picker for built-in model primitives that reports choices through events and does not
 * act on them itself. Each primitive button's string Tag is parsed into a BuiltInModelPrimitive
 * and raised as PrimitiveChosen, and the import button raises ImportRequested.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using InRef.Services;

namespace InRef.Controls;

public sealed class ModelPrimitiveChosenEventArgs : EventArgs
{
	public ModelPrimitiveChosenEventArgs(BuiltInModelPrimitive primitive)
	{
		Primitive = primitive;
	}

	public BuiltInModelPrimitive Primitive { get; }
}

public partial class ModelPrimitivePickerView : UserControl
{
	public ModelPrimitivePickerView()
	{
		InitializeComponent();
	}

	public bool ShowImportAction
	{
		get => (bool)GetValue(ShowImportActionProperty);
		set => SetValue(ShowImportActionProperty, value);
	}

	/// <summary>
	/// Registered as a dependency property so XAML can set or bind it. It defaults to false.
	/// </summary>
	public static readonly DependencyProperty ShowImportActionProperty =
		DependencyProperty.Register(
			nameof(ShowImportAction),
			typeof(bool),
			typeof(ModelPrimitivePickerView),
			new PropertyMetadata(false));

	public event EventHandler<ModelPrimitiveChosenEventArgs> PrimitiveChosen;

	public event EventHandler ImportRequested;

	private void OnPrimitiveClick(object sender, RoutedEventArgs e)
	{
		// Tags are matched case-insensitively. A missing or unparsable tag raises nothing, but the
		// click is still marked handled.
		if (sender is FrameworkElement { Tag: string primitiveName }
			&& Enum.TryParse(primitiveName, ignoreCase: true, out BuiltInModelPrimitive primitive))
		{
			PrimitiveChosen?.Invoke(this, new ModelPrimitiveChosenEventArgs(primitive));
		}

		e.Handled = true;
	}

	private void OnImportClick(object sender, RoutedEventArgs e)
	{
		ImportRequested?.Invoke(this, EventArgs.Empty);
		e.Handled = true;
	}
}
