using System.Windows.Controls;

namespace InRef.Controls;

public partial class BoardSecurityPreferencesView : UserControl
{
    /// <summary>
    /// Button, checkbox and colour-swatch wiring is done by code outside this type, so the layout
    /// stays declarative.
    /// </summary>
    public BoardSecurityPreferencesView()
    {
        InitializeComponent();
    }
}
