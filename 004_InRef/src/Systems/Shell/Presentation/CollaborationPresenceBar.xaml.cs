/*
 * A WPF user control whose Session dependency property holds the board collaboration view model,
 * so the presence bar's XAML can bind to it.
 */
using System.Windows;
using System.Windows.Controls;
using InRef.ViewModels;

namespace InRef.Systems.Shell.Presentation;

public partial class CollaborationPresenceBar : UserControl
{
    /// <summary>
    /// The default is null, so the bar has no session until one is bound or assigned.
    /// </summary>
    public static readonly DependencyProperty SessionProperty =
        DependencyProperty.Register(nameof(Session), typeof(BoardCollaborationViewModel), typeof(CollaborationPresenceBar), new FrameworkPropertyMetadata(null));

    public CollaborationPresenceBar()
    {
        InitializeComponent();
    }

    public BoardCollaborationViewModel? Session
    {
        get => (BoardCollaborationViewModel?)GetValue(SessionProperty);
        set => SetValue(SessionProperty, value);
    }
}
