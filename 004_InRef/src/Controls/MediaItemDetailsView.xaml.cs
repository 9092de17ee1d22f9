/*
 * Code-behind for a details view based on InspectorDetailsViewBase; the constructor only loads its
 * XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Services;
using InRef.ViewModels;
namespace InRef.Controls;
public partial class MediaItemDetailsView : InspectorDetailsViewBase
{
    public MediaItemDetailsView()
    {
        InitializeComponent();
    }
}
