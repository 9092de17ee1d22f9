/*
 * Routed event arguments carrying the library entry that a navigation request targets; a null
 * entry is rejected when the arguments are constructed.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using InRef.Models.AssetLibrary;
using InRef.Services.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed class AssetNavigationRequestedEventArgs(
    RoutedEvent routedEvent,
    LocalAssetLibraryEntry entry) : RoutedEventArgs(routedEvent)
{
    public LocalAssetLibraryEntry Entry { get; } = entry
        ?? throw new ArgumentNullException(nameof(entry));

    /// <summary>
    /// Handlers must be EventHandler&lt;AssetNavigationRequestedEventArgs&gt;; any other delegate
    /// type throws InvalidCastException here.
    /// </summary>
    protected override void InvokeEventHandler(Delegate genericHandler, object genericTarget) =>
        ((EventHandler<AssetNavigationRequestedEventArgs>)genericHandler).Invoke(genericTarget, this);
}
