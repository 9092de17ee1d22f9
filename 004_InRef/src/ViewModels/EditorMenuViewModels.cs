/*
 * Defines bindable view models for an editor menu. Groups own flat lists of items, and each item
 * can own nested children, which forms a tree. Most string setters trim and replace null with an
 * empty string before calling SetField, but CommandParameter keeps its whitespace. HasChildren and
 * ItemCount are computed on each read rather than stored.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Media;
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// Editor menu item.
/// </summary>
public sealed class EditorMenuItemViewModel : ObservableObject
{
    private string _id = string.Empty;
    private string _label = string.Empty;
    private string _toolTip = string.Empty;
    private string _gestureText = string.Empty;
    private string _menuPath = string.Empty;
    private string _commandParameter = string.Empty;
    private ImageSource? _iconData;
    private bool _isSubmenuOpen;
    private bool _isEnabled = true;
    private bool _isPromoted;
    private bool _isToggle;
    private bool _isChecked;
    private bool _isSeparator;

    public EditorMenuItemViewModel()
    {
        // HasChildren has no backing field, so every add, remove, replace or reset of Children
        // raises its name. Without this, a bound view would keep a stale value after the tree
        // changes.
        Children.CollectionChanged += (_, _) => Raise(nameof(HasChildren));
    }

    /// <summary>
    /// Created once and never replaced, so the handler hooked in the constructor stays attached for
    /// the item's whole lifetime.
    /// </summary>
    public ObservableCollection<EditorMenuItemViewModel> Children { get; } = [];

    public bool HasChildren => Children.Count > 0;
    public ImageSource? IconData { get => _iconData; set => SetField(ref _iconData, value); }

    public string Id { get => _id; set => SetField(ref _id, value?.Trim() ?? string.Empty); }
    public string Label { get => _label; set => SetField(ref _label, value?.Trim() ?? string.Empty); }
    public string ToolTip { get => _toolTip; set => SetField(ref _toolTip, value?.Trim() ?? string.Empty); }
    public string GestureText { get => _gestureText; set => SetField(ref _gestureText, value?.Trim() ?? string.Empty); }
    public string MenuPath { get => _menuPath; set => SetField(ref _menuPath, value?.Trim() ?? string.Empty); }
    /// <summary>
    /// Unlike the other strings, this one is not trimmed: leading or trailing spaces pass through,
    /// and only null becomes empty.
    /// </summary>
    public string CommandParameter { get => _commandParameter; set => SetField(ref _commandParameter, value ?? string.Empty); }

    public bool IsSubmenuOpen { get => _isSubmenuOpen; set => SetField(ref _isSubmenuOpen, value); }
    public bool IsEnabled { get => _isEnabled; set => SetField(ref _isEnabled, value); }
    public bool IsPromoted { get => _isPromoted; set => SetField(ref _isPromoted, value); }
    public bool IsToggle { get => _isToggle; set => SetField(ref _isToggle, value); }
    public bool IsChecked { get => _isChecked; set => SetField(ref _isChecked, value); }
    public bool IsSeparator { get => _isSeparator; set => SetField(ref _isSeparator, value); }
}

/// <summary>
/// Editor menu group holding menu items.
/// </summary>
public sealed class EditorMenuGroupViewModel : ObservableObject
{
    private string _id = string.Empty;
    private string _title = string.Empty;
    private string _toolTip = string.Empty;

    public ObservableCollection<EditorMenuItemViewModel> Items { get; } = [];

    public string Id { get => _id; set => SetField(ref _id, value?.Trim() ?? string.Empty); }
    public string Title { get => _title; set => SetField(ref _title, value?.Trim() ?? string.Empty); }
    public string ToolTip { get => _toolTip; set => SetField(ref _toolTip, value?.Trim() ?? string.Empty); }
    /// <summary>
    /// Counts only non-separator items, so three items with one separator give 2. It is recomputed
    /// on every read.
    /// </summary>
    public int ItemCount => Items.Count(x => !x.IsSeparator);
}
