/*
 * A status bar control whose code only loads its XAML-defined content.
 */
using System.Windows.Controls.Primitives;

namespace InRef.Systems.Shell.Presentation;

public partial class EditorStatusBar : StatusBar
{
    public EditorStatusBar()
    {
        InitializeComponent();
    }
}
