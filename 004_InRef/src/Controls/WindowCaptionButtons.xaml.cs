/*
 * Holds four boolean dependency properties for the minimize, maximize/restore, fullscreen and
 * close caption buttons, settable from markup or bindings. Minimize, maximize/restore and close
 * default to true and fullscreen to false, so a host only sets the flags it wants changed.
 */
using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

public partial class WindowCaptionButtons : UserControl
{
    public static readonly DependencyProperty ShowMinimizeProperty = DependencyProperty.Register(
        nameof(ShowMinimize), typeof(bool), typeof(WindowCaptionButtons), new PropertyMetadata(true));

    public static readonly DependencyProperty ShowMaxRestoreProperty = DependencyProperty.Register(
        nameof(ShowMaxRestore), typeof(bool), typeof(WindowCaptionButtons), new PropertyMetadata(true));

    /// <summary>
    /// The only flag that defaults to false.
    /// </summary>
    public static readonly DependencyProperty ShowFullscreenProperty = DependencyProperty.Register(
        nameof(ShowFullscreen), typeof(bool), typeof(WindowCaptionButtons), new PropertyMetadata(false));

    public static readonly DependencyProperty ShowCloseProperty = DependencyProperty.Register(
        nameof(ShowClose), typeof(bool), typeof(WindowCaptionButtons), new PropertyMetadata(true));

    /// <summary>
    /// These wrappers read and write through GetValue and SetValue, so values set by bindings or
    /// styles on the dependency properties are seen here too.
    /// </summary>
    public bool ShowMinimize
    {
        get => (bool)GetValue(ShowMinimizeProperty);
        set => SetValue(ShowMinimizeProperty, value);
    }

    public bool ShowMaxRestore
    {
        get => (bool)GetValue(ShowMaxRestoreProperty);
        set => SetValue(ShowMaxRestoreProperty, value);
    }

    public bool ShowFullscreen
    {
        get => (bool)GetValue(ShowFullscreenProperty);
        set => SetValue(ShowFullscreenProperty, value);
    }

    public bool ShowClose
    {
        get => (bool)GetValue(ShowCloseProperty);
        set => SetValue(ShowCloseProperty, value);
    }

    public WindowCaptionButtons()
    {
        InitializeComponent();
    }
}
