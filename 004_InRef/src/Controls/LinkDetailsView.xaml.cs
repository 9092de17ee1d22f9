/*
 * Code-behind for a details view based on InspectorDetailsViewBase; the constructor only loads its
 * XAML content.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using InRef.Services;
using InRef.ViewModels;
using InRef.UI;
namespace InRef.Controls;

public partial class LinkDetailsView : InspectorDetailsViewBase
{
    public LinkDetailsView()
    {
        InitializeComponent();
    }
}
