/*
 * Code-behind for a details view built on InspectorDetailsViewBase; its constructor only loads the
 * XAML-defined layout and adds no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using InRef.Controls;

namespace InRef.Code.Systems.Inspector.Presentation;

public partial class FolderAndNoteDetailsView : InspectorDetailsViewBase
{
	public FolderAndNoteDetailsView()
	{
		InitializeComponent();
	}
}
