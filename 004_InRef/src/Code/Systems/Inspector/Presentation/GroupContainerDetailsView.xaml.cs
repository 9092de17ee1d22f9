/*
 * Code-behind for a user control whose layout is defined entirely in its XAML.
 */
using System.Windows.Controls;
using Cursors = System.Windows.Input.Cursors;


namespace InRef.Code.Systems.Inspector.Presentation;

public partial class GroupContainerDetailsView : UserControl
{
	public GroupContainerDetailsView()
	{
		InitializeComponent();
	}
}
