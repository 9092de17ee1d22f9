/*
 * Picker that shows and sets the horizontal and vertical text alignment of the item in its Item
 * dependency property. When Item changes, the handler moves from the old item's PropertyChanged to
 * the new one. Unloading detaches, and loading refreshes the buttons. UpdateState checks exactly
 * one horizontal and one vertical button to match the item. Each click handler writes the
 * alignment to the item and then calls UpdateState to sync the buttons again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using InRef.UI;
using InRef.ViewModels;
namespace InRef.Controls;

public partial class TextJustificationPickerView : UserControl
{
    /// <summary>
    /// OnItemChanged runs whenever the bound item is replaced, including when it is set to null.
    /// </summary>
    public static readonly DependencyProperty ItemProperty = DependencyProperty.Register(
        nameof(Item), typeof(ImageItemViewModel), typeof(TextJustificationPickerView),
        new PropertyMetadata(null, OnItemChanged));

    public TextJustificationPickerView()
    {
        InitializeComponent();
        Loaded += (_, _) => UpdateState();
        Unloaded += (_, _) => Detach(Item);
    }

    public ImageItemViewModel? Item
    {
        get => (ImageItemViewModel?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    private static void OnItemChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        // Detaches before attaching so the control never listens to two items at once.
        var control = (TextJustificationPickerView)dependencyObject;
        control.Detach(e.OldValue as ImageItemViewModel);
        control.Attach(e.NewValue as ImageItemViewModel);
        control.UpdateState();
    }
    private void Attach(ImageItemViewModel? item) { if (item is not null) item.PropertyChanged += OnItemPropertyChanged; }
    private void Detach(ImageItemViewModel? item) { if (item is not null) item.PropertyChanged -= OnItemPropertyChanged; }
    /// <summary>
    /// A null or empty property name means every property may have changed, so it refreshes as
    /// well.
    /// </summary>
    private void OnItemPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName is nameof(ImageItemViewModel.TextAlignment) or nameof(ImageItemViewModel.NoteVerticalAlignment)) UpdateState(); }
    private void UpdateState()
    {
        // With no item the buttons show Left and Top.
        var horizontal = Item?.TextAlignment ?? TextAlignment.Left;
        var vertical = Item?.NoteVerticalAlignment ?? System.Windows.VerticalAlignment.Top;
        HorizontalLeftButton.IsChecked = horizontal == TextAlignment.Left;
        HorizontalCenterButton.IsChecked = horizontal == TextAlignment.Center;
        HorizontalRightButton.IsChecked = horizontal == TextAlignment.Right;
        HorizontalJustifyButton.IsChecked = horizontal == TextAlignment.Justify;
        VerticalTopButton.IsChecked = vertical == System.Windows.VerticalAlignment.Top;
        VerticalCenterButton.IsChecked = vertical == System.Windows.VerticalAlignment.Center;
        VerticalBottomButton.IsChecked = vertical == System.Windows.VerticalAlignment.Bottom;
        CurrentAlignmentIcon.Source = Icons.FormattingJustify;
    }
    /// <summary>
    /// Calls UpdateState even without an item, so the buttons go back to the item's real state
    /// after a click.
    /// </summary>
    private void SetHorizontal(TextAlignment alignment) { if (Item is not null) Item.TextAlignment = alignment; UpdateState(); }
    private void SetVertical(System.Windows.VerticalAlignment alignment) { if (Item is not null) Item.NoteVerticalAlignment = alignment; UpdateState(); }
    /// <summary>
    /// The main picker button only refreshes the checked states.
    /// </summary>
    private void OnJustificationButtonClick(object sender, RoutedEventArgs e) => UpdateState();
    private void OnHorizontalLeftClick(object sender, RoutedEventArgs e) => SetHorizontal(TextAlignment.Left);
    private void OnHorizontalCenterClick(object sender, RoutedEventArgs e) => SetHorizontal(TextAlignment.Center);
    private void OnHorizontalRightClick(object sender, RoutedEventArgs e) => SetHorizontal(TextAlignment.Right);
    private void OnHorizontalJustifyClick(object sender, RoutedEventArgs e) => SetHorizontal(TextAlignment.Justify);
    private void OnVerticalTopClick(object sender, RoutedEventArgs e) => SetVertical(System.Windows.VerticalAlignment.Top);
    private void OnVerticalCenterClick(object sender, RoutedEventArgs e) => SetVertical(System.Windows.VerticalAlignment.Center);
    private void OnVerticalBottomClick(object sender, RoutedEventArgs e) => SetVertical(System.Windows.VerticalAlignment.Bottom);
}
