/*
 * Event data that carries a single gauge style value from its constructor to handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed class GaugeStyleChosenEventArgs(ImageItemViewModel.GaugeStyleKind interactiveStyle) : EventArgs
{
    public ImageItemViewModel.GaugeStyleKind GaugeStyle { get; } = interactiveStyle;
}
