/*
 * Holds bindable state for a video overlay placed over one board item. It tracks bounds, rotation,
 * visibility, navigation URL, status text, suspension with its reason, and the visible fraction.
 * Setters raise a change notification only when the value differs, and the string setters turn
 * null into empty.
 */
using System.Windows;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class VideoOverlayState : ObservableObject
{
    private ImageItemViewModel? _item;
    private Rect _bounds;
    private double _rotation;
    private bool _isVisible;
    private string _navigationUrl = string.Empty;
    private string _statusText = string.Empty;
    private bool _isSuspended;
    private string _suspendReason = string.Empty;
    private double _visibleFraction;

    public ImageItemViewModel? Item
    {
        get => _item;
        set
        {
            if (SetField(ref _item, value))
            {
                // HasItem is computed, so it is raised only when Item actually changes.
                Raise(nameof(HasItem));
            }
        }
    }

    public bool HasItem => Item is not null;

    public Rect Bounds
    {
        get => _bounds;
        set => SetField(ref _bounds, value);
    }

    public double Rotation
    {
        get => _rotation;
        set => SetField(ref _rotation, value);
    }

    public bool IsVisible
    {
        get => _isVisible;
        set => SetField(ref _isVisible, value);
    }

    public string NavigationUrl
    {
        get => _navigationUrl;
        set => SetField(ref _navigationUrl, value ?? string.Empty);
    }

    public string StatusText
    {
        get => _statusText;
        set => SetField(ref _statusText, value ?? string.Empty);
    }

    public bool IsSuspended
    {
        get => _isSuspended;
        set => SetField(ref _isSuspended, value);
    }

    public string SuspendReason
    {
        get => _suspendReason;
        set => SetField(ref _suspendReason, value ?? string.Empty);
    }

    public double VisibleFraction
    {
        get => _visibleFraction;
        // The value is clamped to 0..1, so 1.3 is stored as 1 and -0.2 as 0.
        set => SetField(ref _visibleFraction, value < 0 ? 0 : value > 1 ? 1 : value);
    }

    /// <summary>
    /// Resets through the public setters so each changed value raises its notification. Bounds
    /// becomes Rect.Empty rather than a zero-sized rect, and IsVisible is switched off last.
    /// </summary>
    public void Clear()
    {
        Item = null;
        Bounds = Rect.Empty;
        Rotation = 0;
        NavigationUrl = string.Empty;
        StatusText = string.Empty;
        SuspendReason = string.Empty;
        VisibleFraction = 0;
        IsSuspended = false;
        IsVisible = false;
    }
}
