/*
 * Fixed color palettes, timing values and a read-only dependency property for the main window,
 * plus a helper that asks the board whether an outliner row's item can be selected.
 */
using System;
using System.Windows;
using InRef.ViewModels;

namespace InRef;

public partial class MainWindow
{
    private static readonly TimeSpan CollaborationCameraPublishInterval = TimeSpan.FromMilliseconds(50);

    /// <summary>
    /// Name and ARGB pairs; every value has alpha FF, so each tint is fully opaque.
    /// </summary>
    private static readonly (string Name, uint Argb)[] FolderTintOptions =
    {
        ("Blue", 0xFF3B82F6u),
        ("Green", 0xFF22C55Eu),
        ("Amber", 0xFFF59E0Bu),
        ("Purple", 0xFFA855F7u),
        ("Pink", 0xFFEC4899u),
        ("Teal", 0xFF14B8A6u),
        ("Red", 0xFFEF4444u),
        ("Slate", 0xFF94A3B8u),
    };

    /// <summary>
    /// Unlike the folder tints, the first entry carries no color value, so this list can express
    /// having no color.
    /// </summary>
    private static readonly (string Name, uint? Argb)[] OutlinerRowLabelOptions =
    {
        ("Clear", null),
        ("Red", 0xFFEF4444u),
        ("Amber", 0xFFF59E0Bu),
        ("Green", 0xFF22C55Eu),
        ("Blue", 0xFF3B82F6u),
        ("Purple", 0xFFA855F7u),
        ("Pink", 0xFFEC4899u),
        ("Slate", 0xFF94A3B8u),
    };

    /// <summary>
    /// Only this class can set the value, because the key stays private; the default is false.
    /// </summary>
    private static readonly DependencyPropertyKey IsSidebarContentRevealDeferredPropertyKey =
        DependencyProperty.RegisterReadOnly(
            "IsSidebarContentRevealDeferred",
            typeof(bool),
            typeof(MainWindow),
            new PropertyMetadata(false));

    public static readonly DependencyProperty IsSidebarContentRevealDeferredProperty =
        IsSidebarContentRevealDeferredPropertyKey.DependencyProperty;

    private static readonly TimeSpan SidebarContentRevealDelay = TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Non-null row required, since its Item is read; the board alone decides selectability.
    /// </summary>
    private bool IsOutlinerRowUnselectable(OutlinerRowViewModel row)
    {
        return !_vm.Board.IsOutlinerEffectivelySelectable(row.Item);
    }
}
