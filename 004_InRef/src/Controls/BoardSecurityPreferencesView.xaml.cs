using System.Windows.Controls;

namespace InRef.Controls;

public partial class BoardSecurityPreferencesView : UserControl
{
    /// <summary>
    /// Buttons, checkboxes and colour swatches are bound in XAML: the file card to MainViewModel,
    /// the board cards to the active board's BoardDetailsViewModel, so the layout stays declarative.
    /// </summary>
    public BoardSecurityPreferencesView()
    {
        InitializeComponent();
    }
}
