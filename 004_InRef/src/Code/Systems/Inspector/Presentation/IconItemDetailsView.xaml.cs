/*
 * Code-behind for an inspector details view that loads its XAML layout and exposes one bindable
 * flag, ShowCatalogPicker, for the XAML to use.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

using InRef.Controls;

namespace InRef.Code.Systems.Inspector.Presentation;

public partial class IconItemDetailsView : InspectorDetailsViewBase
{
    public IconItemDetailsView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Defaults to true, so the picker counts as shown unless a binding or setter turns it off.
    /// </summary>
    public static readonly DependencyProperty ShowCatalogPickerProperty =
        DependencyProperty.Register(
            nameof(ShowCatalogPicker),
            typeof(bool),
            typeof(IconItemDetailsView),
            new PropertyMetadata(true));

    public bool ShowCatalogPicker
    {
        get => (bool)GetValue(ShowCatalogPickerProperty);
        set => SetValue(ShowCatalogPickerProperty, value);
    }
}
