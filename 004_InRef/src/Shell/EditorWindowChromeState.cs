/*
 * Holds a window's fullscreen flag and window state for binding, plus the values to put back when
 * fullscreen ends. Each setter raises change notifications for its own property and for the
 * derived ShowRestoreGlyph.
 */
using System.Windows;

namespace InRef.Shell;

public sealed class EditorWindowChromeState : System.ComponentModel.INotifyPropertyChanged
{
    private bool _isFullscreen;
    private WindowState _windowState;

    /// <summary>
    /// These saved values raise no PropertyChanged.
    /// </summary>
    internal WindowState RestoreState { get; set; }
    internal ResizeMode RestoreResizeMode { get; set; }
    internal bool RestoreTopmost { get; set; }
    internal Rect RestoreBounds { get; set; }

    public bool IsFullscreen
    {
        get => _isFullscreen;
        internal set
        {
            // An equal value returns early, so assigning the current value raises no notification.
            if (_isFullscreen == value)
                return;

            _isFullscreen = value;
            OnPropertyChanged(nameof(IsFullscreen));
            // ShowRestoreGlyph is computed from both properties, so each setter also announces it.
            OnPropertyChanged(nameof(ShowRestoreGlyph));
        }
    }

    public WindowState WindowState
    {
        get => _windowState;
        internal set
        {
            if (_windowState == value)
                return;

            _windowState = value;
            OnPropertyChanged(nameof(WindowState));
            OnPropertyChanged(nameof(ShowRestoreGlyph));
        }
    }

    /// <summary>
    /// Example: a window in the Normal state that is fullscreen shows the glyph, and leaving
    /// fullscreen while still Normal hides it.
    /// </summary>
    public bool ShowRestoreGlyph => IsFullscreen || WindowState == WindowState.Maximized;

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}
