/*
 * Lets the user pick one of three arrow styles and keeps its toggle buttons in step with the main
 * view model's arrow placement draft. A click parses the sender's Tag into a style, writes it to
 * the draft when a MainViewModel is the data context, checks the matching button and raises
 * StyleChosen. Loading, data context changes and visibility changes re-read the draft so the
 * buttons show its current style.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed class ArrowStyleChosenEventArgs(BoardLinkViewModel.ArrowStyle style) : EventArgs
{
    public BoardLinkViewModel.ArrowStyle Style { get; } = style;
}

public partial class ArrowStylePickerView : UserControl
{
    public ArrowStylePickerView()
    {
        InitializeComponent();
        Loaded += (_, _) => SyncFromDraft();
        DataContextChanged += (_, _) => SyncFromDraft();
        IsVisibleChanged += (_, _) => SyncFromDraft();
        // Curved stays checked until a MainViewModel data context supplies the draft's style.
        UpdateSelectedStyle(BoardLinkViewModel.ArrowStyle.Curved);
    }

    public event EventHandler<ArrowStyleChosenEventArgs>? StyleChosen;

    private void OnStyleClicked(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag })
        {
            return;
        }

        if (!Enum.TryParse(tag, ignoreCase: true, out BoardLinkViewModel.ArrowStyle style))
        {
            return;
        }

        if (DataContext is MainViewModel viewModel)
        {
            viewModel.ArrowPlacementDraft.Style = style;
        }

        UpdateSelectedStyle(style);
        StyleChosen?.Invoke(this, new ArrowStyleChosenEventArgs(style));
    }

    private void SyncFromDraft()
    {
        if (DataContext is MainViewModel viewModel)
        {
            UpdateSelectedStyle(viewModel.ArrowPlacementDraft.Style);
        }
    }

    private void UpdateSelectedStyle(BoardLinkViewModel.ArrowStyle style)
    {
        CurvedStyleButton.IsChecked = style == BoardLinkViewModel.ArrowStyle.Curved;
        StraightStyleButton.IsChecked = style == BoardLinkViewModel.ArrowStyle.Straight;
        ElbowStyleButton.IsChecked = style == BoardLinkViewModel.ArrowStyle.Elbow;
    }
}
