/*
 * Loads its XAML inspector layout on construction; adds no other behavior.
 */
using System.Windows;

namespace InRef.Controls;

public partial class TransformAndGroupDetailsView : InspectorDetailsViewBase
{
    public TransformAndGroupDetailsView() => InitializeComponent();
}
