/*
 * Header control that exposes a title string and an optional icon image as dependency properties,
 * so markup can bind or style them; the CLR properties are thin wrappers over GetValue and
 * SetValue.
 */
using System.Windows;
using System.Windows.Controls;

namespace InRef.Controls;

public partial class ActionBarHeaderView : UserControl
{
    /// <summary>
    /// Defaults to an empty string rather than null.
    /// </summary>
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(ActionBarHeaderView),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IconDataProperty = DependencyProperty.Register(
        nameof(IconData),
        typeof(System.Windows.Media.ImageSource),
        typeof(ActionBarHeaderView),
        new PropertyMetadata(null));

    public ActionBarHeaderView()
    {
        InitializeComponent();
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public System.Windows.Media.ImageSource? IconData
    {
        get => (System.Windows.Media.ImageSource?)GetValue(IconDataProperty);
        set => SetValue(IconDataProperty, value);
    }
}
