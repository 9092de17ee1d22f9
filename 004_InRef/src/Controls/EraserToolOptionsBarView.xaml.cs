/*
 * Code-behind for the eraser tool options bar; it only loads its markup.
 */
using System.Windows.Controls;

namespace InRef.Controls;

public partial class EraserToolOptionsBarView : UserControl
{
    public EraserToolOptionsBarView()
    {
        InitializeComponent();
    }
}
