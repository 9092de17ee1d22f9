/*
 * Observable model of one floating window, holding an ordered, de-duplicated list of item ids and
 * a selected id. SetItems replaces the list, repairs the selection, and then raises change
 * notifications for the list, the selection, and the derived count, primary id and summary.
 * Setting SelectedItemId alone also raises the derived notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InRef.Foundation;

namespace InRef.Workspace;

public sealed class WorkspaceFloatingWindowState : ObservableObject
{
    private readonly List<string> _itemIds = new List<string>();
    private string _windowId = Guid.NewGuid().ToString("N");
    private string _title = "Floating Window";
    private double _left = double.NaN;
    private double _top = double.NaN;
    /// <summary>
    /// Unlike the layout state, a new window gets a concrete 640 by 420 size while its position
    /// stays NaN.
    /// </summary>
    private double _width = 640;
    private double _height = 420;
    private string? _selectedItemId;

    public string WindowId
    {
        get => _windowId;
        // A blank value is replaced by a fresh 32-hex-digit GUID, and any other value is trimmed.
        set => SetField(ref _windowId, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value.Trim());
    }

    public string Title
    {
        get => _title;
        set => SetField(ref _title, string.IsNullOrWhiteSpace(value) ? "Floating Window" : value.Trim());
    }

    public double Left
    {
        get => _left;
        set => SetField(ref _left, value);
    }

    public double Top
    {
        get => _top;
        set => SetField(ref _top, value);
    }

    public double Width
    {
        get => _width;
        set => SetField(ref _width, value);
    }

    public double Height
    {
        get => _height;
        set => SetField(ref _height, value);
    }

    public string? SelectedItemId
    {
        get => _selectedItemId;
        set
        {
            // A blank value becomes null, and the value is not checked against ItemIds. Derived
            // properties are raised only when SetField reports a change.
            if (SetField(ref _selectedItemId, string.IsNullOrWhiteSpace(value) ? null : value.Trim()))
            {
                RaiseFloatingDerivedState();
            }
        }
    }

    public IReadOnlyList<string> ItemIds => _itemIds;
    public int ItemCount => _itemIds.Count;
    /// <summary>
    /// Returns the selected id if one is set, otherwise the first item, otherwise null.
    /// </summary>
    public string? PrimaryItemId => !string.IsNullOrWhiteSpace(SelectedItemId) ? SelectedItemId : _itemIds.FirstOrDefault();

    public string ItemsSummary
    {
        get
        {
            if (_itemIds.Count == 0) return "No items";
            if (_itemIds.Count == 1) return _itemIds[0];
            // Example: items a, b, c give "a +2".
            return $"{_itemIds[0]} +{_itemIds.Count - 1}";
        }
    }

    public void SetItems(IEnumerable<string> itemIds)
    {
        _itemIds.Clear();
        // A null sequence throws from Where. Blank entries are skipped, and for duplicates that
        // differ only in case the first occurrence is kept before trimming.
        foreach (var itemId in itemIds.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            _itemIds.Add(itemId.Trim());
        }

        // A selection still present in the new list, compared ignoring case, is kept. Otherwise
        // the selection moves to the first item, or to null when the list is empty.
        if (!string.IsNullOrWhiteSpace(_selectedItemId) && !_itemIds.Contains(_selectedItemId, StringComparer.OrdinalIgnoreCase))
        {
            // This writes the field directly; the SelectedItemId change is raised below.
            _selectedItemId = _itemIds.FirstOrDefault();
        }
        else if (string.IsNullOrWhiteSpace(_selectedItemId))
        {
            _selectedItemId = _itemIds.FirstOrDefault();
        }

        // These notifications fire even when neither the list nor the selection actually changed.
        Raise(nameof(ItemIds));
        Raise(nameof(SelectedItemId));
        RaiseFloatingDerivedState();
    }

    private void RaiseFloatingDerivedState()
    {
        Raise(nameof(ItemCount));
        Raise(nameof(PrimaryItemId));
        Raise(nameof(ItemsSummary));
    }
}
