/*
 * Defines a catalog of board-object selection specs and two visual checks for the bottom context
 * bar. One check expands the Table bar and the other walks through Text placement. Both follow the
 * same order: they change state through the view model or a control, wait for the dispatcher to go
 * idle, run layout, and only then measure bounds or read properties. Each assertion passes a
 * condition and a failure message to Require. Rendered frames are written to the output directory
 * and returned, so callers can collect the screenshots alongside the pass or fail result.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using InRef.Controls;
using InRef.Services;
using InRef.Systems.Boards.Application;
using InRef.ViewModels;
using SkiaSharp;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
	private sealed partial record ArrowResponsiveGeometry(
		double UiScale,
		string WindowSize,
		double WindowWidth,
		double ViewportWidth,
		double AvailableWidth,
		double ChromeWidth,
		double IntrinsicWidth,
		int PrimaryRows,
		int ExpandedRows);

	/// <summary>
	/// Each entry holds a short key, a display label, the automation id of a control expected on
	/// that kind's bar, and a factory for the item. Code and Text both use the Text kind, and Code
	/// differs only through the configure callback. Pen stroke uses CreateStroke instead of Item.
	/// </summary>
	private static readonly SelectionSpec[] Specs =
	[
		new("image", "Image", "ContextBar.Image.Opacity", () => Item(ImageItemViewModel.BoardObjectKind.Image, "Reference image")),
		new("text", "Text", "ContextBar.Text.Size", () => Item(
			ImageItemViewModel.BoardObjectKind.Text,
			"Heading",
			item => item.TextContent = "Design heading")),
		new("code", "Code", "ContextBar.Code.Copy", () => Item(
			ImageItemViewModel.BoardObjectKind.Text,
			"Code sample",
			item =>
			{
				// Marking the item as a code block is what makes this Text-kind item show the Code
				// bar with its Copy action instead of the Text bar.
				item.IsCodeBlock = true;
				item.CodeLanguage = "csharp";
				item.TextContent = "public void Draw() { }";
			})),
		new("table", "Table", "ContextBar.Table.FontPicker", () => Item(ImageItemViewModel.BoardObjectKind.Table, "Schedule")),
		new("note", "Note", "ContextBar.Note.Size", () => Item(ImageItemViewModel.BoardObjectKind.Note, "Review this")),
		new("mesh", "3D Model", "ToolOptions.Model3D.Mesh", () => Item(
			ImageItemViewModel.BoardObjectKind.Model3D,
			"Robot mesh",
			item => item.ReplaceModelSource("robot-mesh.obj"))),
		new("shape", "Shape", "ContextBar.Shape.Preset", () => Item(ImageItemViewModel.BoardObjectKind.Shape, "Decision")),
		new("emoji", "Emoji", "ContextBar.Emoji.Glyph", () => Item(
			ImageItemViewModel.BoardObjectKind.Emoji,
			"Icon",
			item =>
			{
				// The glyph and its size are set together so the Emoji item has visible content at
				// a known size when it is rendered.
				item.TextContent = "⭐";
				item.TextSize = 52;
			})),
		new("video", "Video", "ContextBar.Video.Play", () => Item(ImageItemViewModel.BoardObjectKind.Video, "Reference video")),
		new("audio", "Audio", "ContextBar.Audio.Play", () => Item(ImageItemViewModel.BoardObjectKind.Audio, "Sound effect")),
		new("empty", "Empty", "ContextBar.Empty.Scale", () => Item(ImageItemViewModel.BoardObjectKind.Empty, "Anchor")),
		new("group", "Group", "ContextBar.Group.Shape", () => Item(
			ImageItemViewModel.BoardObjectKind.Group,
			"Reference group",
			item =>
			{
				// The tint matches the first gradient stop, and the gradient has three stops.
				item.GroupTitleVisible = false;
				item.TintArgb = 0xFF2F6FD6U;
				item.SetGroupFillGradient([0xFF2F6FD6U, 0xFF37B5C8U, 0xFF8DE0B4U]);
			})),
		new("folder", "Folder", "ContextBar.Folder.Colour", () => Item(ImageItemViewModel.BoardObjectKind.Folder, "References")),
		new("stroke", "Pen stroke", "ToolOptions.Pen.Size", CreateStroke)
	];
	/// <summary>
	/// Pairs a visible label with the role key it maps to. Two labels differ from their roles:
	/// "Colour" maps to BaseColor and "Opacity" maps to Opacity, while the rest repeat the label.
	/// </summary>
	private static readonly (string Label, string Role)[] MeshTextureSlots =
	[
		("Colour", "BaseColor"), ("Normal", "Normal"), ("Roughness", "Roughness"),
		("Metallic", "Metallic"), ("Opacity", "Opacity"), ("Emissive", "Emissive")
	];

	/// <summary>
	/// Returns the expanded bar frame and, through out parameters, the font popup geometry and font
	/// menu frame. It leaves the table's row and column counts one higher than they started, while
	/// Header is restored.
	/// </summary>
	private static RenderedFrame ValidateExpandedTable(
		MainWindow window,
		FrameworkElement root,
		MainViewModel vm,
		string outputDirectory,
		out ActionBarPopupGeometry fontPopupGeometry,
		out RenderedFrame fontMenuFrame)
	{
		// Single needs exactly one table named "Schedule" on the board, which the "table" spec
		// supplies; none or duplicates throw here.
		var item = vm.Board.Items.Single(candidate => candidate.IsTable && candidate.Name == "Schedule");
		SelectItem(vm, item);
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);
		// Expansion changes which surfaces exist, so the dispatcher wait and a second layout pass
		// must run before any bounds are read below.
		var expand = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") as ToggleButton
			 ?? throw new InvalidOperationException("The Table context expand control is missing.");
		expand.IsChecked = true;
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);

		// Rows and Columns are searched only inside the expanded surface and Header only inside
		// the primary one, so a missing control also means the control landed in the wrong row.
		var primary = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.PrimarySurface") as FrameworkElement
			?? throw new InvalidOperationException("Expanded Table settings are missing their compact primary row.");
		var secondary = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.ExpandedSurface") as FrameworkElement
			?? throw new InvalidOperationException("Expanded Table settings are missing their flat structure row.");
		var rows = FindByAutomationId(secondary, "ContextBar.Table.Rows") as EditorScrubBox
			 ?? throw new InvalidOperationException("Expanded Table settings are missing Rows.");
		var columns = FindByAutomationId(secondary, "ContextBar.Table.Columns") as EditorScrubBox
			 ?? throw new InvalidOperationException("Expanded Table settings are missing Columns.");
		var header = FindByAutomationId(primary, "ContextBar.Table.Header") as System.Windows.Controls.CheckBox
			 ?? throw new InvalidOperationException("Expanded Table settings lost Header from the primary row.");
		var continuation = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.MoreSettings") as System.Windows.Controls.Border
			 ?? throw new InvalidOperationException("Expanded Table settings are missing their continuation surface.");
		// The scroll viewer may be null, and the Require below rejects that case.
		var scroll = FindVisualDescendants<System.Windows.Controls.ScrollViewer>(continuation).FirstOrDefault();
		var chrome = GetContextChrome(window);
		var primaryBounds = BoundsIn(primary, chrome);
		var continuationBounds = BoundsIn(secondary, chrome);
		var rowsBounds = BoundsIn(rows, chrome);
		var columnsBounds = BoundsIn(columns, chrome);
		// The layout rules are: Rows sits left of Columns, the expanded row begins at most 8 units
		// below the primary row, the whole chrome is at most 90 tall, and at most half a unit is
		// left to scroll, which allows for rounding.
		Require(primary.IsVisible && secondary.IsVisible
			 && ActionBarSmokeMetrics.IsSingleRow(primary) && ActionBarSmokeMetrics.IsSingleRow(secondary)
			 && ActionBarSmokeMetrics.IsCompactControl(rows) && ActionBarSmokeMetrics.IsCompactControl(columns)
			 && continuation.BorderThickness.Top == 0
			 && rowsBounds.Right < columnsBounds.Left
			 && primaryBounds.Bottom <= continuationBounds.Top
			 && continuationBounds.Top - primaryBounds.Bottom <= 8
			 && chrome.ActualHeight <= 90
			 && scroll is not null && scroll.ScrollableHeight <= .5
			 && FindByAutomationId(primary, "ContextBar.Table.Edit") is null
			 && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Edit") is not (FrameworkElement { IsVisible: true })
			 && FindVisualDescendants<InspectorSection>(window.ToolOptionsBarHost).All(section => !section.IsVisible)
			 && FindVisualDescendants<TableDetailsView>(window.ToolOptionsBarHost).All(view => !view.IsVisible)
			 && FindVisualDescendants<TransformAndGroupDetailsView>(window.ToolOptionsBarHost).All(view => !view.IsVisible),
			 "Expanded Table retained the retired Edit action, inspector cards, scrolling, duplicated rows, or excessive chrome.");

		// These values are captured first so the checks below can compare deltas instead of
		// absolute sizes.
		var originalRows = item.TableRowCount;
		var originalColumns = item.TableColumnCount;
		var originalWidth = item.PixelWidth;
		var originalHeight = item.PixelHeight;
		var hadHeader = item.TableHasHeaderRow;
		rows.Value = originalRows + 1;
		columns.Value = originalColumns + 1;
		header.IsChecked = !hadHeader;
		WaitForDispatcherIdle(window.Dispatcher);
		// Each added row grows the item by 38 and each added column by 150. For example, a table
		// of width W and height H must become W+150 by H+38 after one of each.
		Require(item.TableRowCount == originalRows + 1
			 && item.TableColumnCount == originalColumns + 1
			 && item.PixelHeight == originalHeight + 38
			 && item.PixelWidth == originalWidth + 150
			 && item.TableHasHeaderRow == !hadHeader,
			 "The compact expanded Table controls did not update rows, columns, sizing, and Header state.");
		// Header is put back before rendering, so the frame shows the table's original header
		// state.
		header.IsChecked = hadHeader;
		WaitForDispatcherIdle(window.Dispatcher);
		var expandedFrame = RenderFrame(root, chrome, outputDirectory, "table-expanded");

		var fontPicker = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.FontPicker") as ToggleButton
			 ?? throw new InvalidOperationException("The compact Table action bar did not expose the font picker.");
		// Setting IsChecked does not raise Click, so the click is raised explicitly as well, to
		// run whatever opens the menu.
		fontPicker.IsChecked = true;
		fontPicker.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
		WaitForDispatcherIdle(window.Dispatcher);
		var fontMenu = FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Table.FontMenu") as EditorPopupSurface
			 ?? throw new InvalidOperationException("The searchable Table font menu is missing.");
		// ApplyTemplate ensures the template's named parts exist before FindName looks them up.
		fontMenu.ApplyTemplate();
		// The popup is not null-checked here; the Require below guards it through popup?.Child.
		var popup = fontMenu.Template.FindName("PART_Popup", fontMenu) as System.Windows.Controls.Primitives.Popup;
		var chromeSurface = fontMenu.Template.FindName("PopupChrome", fontMenu) as EditorPopupChrome
			 ?? throw new InvalidOperationException("The Table font menu is missing the shared action-bar popup chrome.");
		Require(fontMenu.IsOpen && fontMenu.Placement == System.Windows.Controls.Primitives.PlacementMode.Top
			 && popup?.Child is FrameworkElement, "The compact Table font menu did not use the shared searchable action-bar popup.");
		fontPopupGeometry = ValidateActionBarPopupGeometry(chromeSurface, fontPicker, "Table font");
		// Popup content lives in its own visual tree outside the window, so it is rendered
		// detached instead of through the root.
		fontMenuFrame = RenderDetachedFrame(popup.Child as FrameworkElement, outputDirectory, "table-font-menu");
		// The menu is closed and the toggle reset so later checks start without an open popup.
		fontMenu.Close();
		fontPicker.IsChecked = false;
		return expandedFrame;
	}

	/// <summary>
	/// Moves from the Pen bar to a Text pre-placement bar, places a styled text item, then checks
	/// that Add Text reuses the same draft and that cancelling leaves nothing behind. Returns the
	/// pre-placement frame.
	/// </summary>
	private static RenderedFrame ValidateTextPlacement(
		MainWindow window,
		FrameworkElement root,
		MainViewModel viewModel,
		string outputDirectory)
	{
		// Clearing and updating the selection before activating the selection tool gives a clean
		// baseline for the item count.
		viewModel.Board.ClearSelection();
		viewModel.Board.UpdateSelection();
		viewModel.ActivateSelectionTool();
		var initialItemCount = viewModel.Board.Items.Count;
		// Pen is enabled first so the test covers switching to Text from another tool's bar and
		// not from an empty state.
		viewModel.PenToolEnabled = true;
		WaitForDispatcherIdle(window.Dispatcher);
		var pen = viewModel.ToolOptionsBar;
		Require(pen is not null && pen.ToolId == ToolDetailsId.Pen && pen.IsVisible,
			 "The Text placement regression could not establish the preceding Pen action bar.");

		// SetCurrentValue keeps the button's binding in place, and UpdateSource then pushes the
		// value to the view model the way a real click would.
		window.TextToolButton.SetCurrentValue(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, true);
		window.TextToolButton.GetBindingExpression(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty)?.UpdateSource();
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);
		var textBar = viewModel.ToolOptionsBar.Content as SelectionOptionsBarContext
			 ?? throw new InvalidOperationException("Text activation did not create a placement action-bar context.");
		var draft = textBar.Item
			 ?? throw new InvalidOperationException("The Text placement action bar has no detached style draft.");
		// Activating Text must only arm placement: the item count is unchanged and nothing is
		// selected.
		Require(viewModel.TextToolEnabled && !viewModel.PenToolEnabled
			 && viewModel.Board.Items.Count == initialItemCount
			 && viewModel.Board.SelectionCount == 0,
			 "Clicking Text created or selected a board item before placement.");
		Require(viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Text, IsVisible: true }
			 && textBar is { IsTextPlacement: true, IsText: true, CanExpand: false }
			 && window.ToolOptionsBarHost is { Visibility: Visibility.Visible, IsHitTestVisible: true }
			 && FindByAutomationId(window.ToolOptionsBarHost, "ContextBar.Expand") is not (FrameworkElement { IsVisible: true }),
			 "Clicking Text did not expose an interactive pre-placement bottom action bar.");
		// The ids are listed in their expected left-to-right order, and any missing id throws with
		// that id in the message.
		var textControls = new[]
		{
			"ContextBar.Text.FontPicker", "ContextBar.Text.Size", "ContextBar.Text.Colour",
			"ContextBar.Text.Bold", "ContextBar.Text.Italic", "ContextBar.Text.Underline",
			"ContextBar.Text.Strikethrough", "ContextBar.Text.Justification"
		}.Select(id => FindByAutomationId(window.ToolOptionsBarHost, id) as FrameworkElement
			 ?? throw new InvalidOperationException($"The Text placement action bar is missing '{id}'.")).ToArray();
		// Zip pairs each control's left edge with the next one's, so lefts 10, 40, 70 give (10,40)
		// and (40,70), and each pair must strictly increase.
		Require(textControls.All(control => control.IsVisible)
			 && textControls.Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left)
				  .Zip(textControls.Skip(1).Select(control => BoundsIn(control, window.ToolOptionsBarHost).Left))
				  .All(pair => pair.First < pair.Second),
			 "The pre-placement Text controls are not visible in their compact authored order.");

		// Every style property is set on the draft so the placed item can be checked for
		// inheriting each one.
		draft.TextFontFamilyName = "Consolas";
		draft.TextSize = 64;
		draft.TextColorArgb = 0xFF2FA7C9;
		draft.TextBold = true;
		draft.TextItalic = true;
		draft.TextUnderline = true;
		draft.TextStrikethrough = true;
		draft.TextAlignment = TextAlignment.Right;
		draft.NoteVerticalAlignment = VerticalAlignment.Bottom;
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);
		var frame = RenderFrame(root, GetContextChrome(window), outputDirectory, "text-placement");

		// TextSize is a double, so it is compared within .001 while the other properties must
		// match exactly.
		var added = viewModel.AddTextAtWorld(new Point(735.5, -215.25));
		Require(added.TextFontFamilyName == draft.TextFontFamilyName && Math.Abs(added.TextSize - draft.TextSize) <= .001
			 && added.TextColorArgb == draft.TextColorArgb && added.TextBold == draft.TextBold
			 && added.TextItalic == draft.TextItalic && added.TextUnderline == draft.TextUnderline
			 && added.TextStrikethrough == draft.TextStrikethrough && added.TextAlignment == draft.TextAlignment
			 && added.NoteVerticalAlignment == draft.NoteVerticalAlignment,
			 "The placed Text item did not inherit the pre-placement action-bar style.");
		// Turning Text off after placement must leave a Selection bar whose item is the exact
		// instance just added.
		viewModel.TextToolEnabled = false;
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);
		Require(viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Selection, IsVisible: true } selected
			 && selected.Content is SelectionOptionsBarContext { IsTextPlacement: false } selectedContext
			 && ReferenceEquals(selectedContext.Item, added),
			 "Placement did not transition the bottom bar from Text defaults to the placed Text selection.");
		// The added item is removed and the tool reset so the Add Text check starts from the
		// baseline.
		viewModel.Board.Remove(added, false);
		viewModel.Board.ClearSelection();
		viewModel.Board.UpdateSelection();
		viewModel.ActivateSelectionTool();
		viewModel.ToolOptionsBar.Refresh();
		// The Add Text command must show the bar holding the same draft instance, which
		// ReferenceEquals checks, so styles chosen earlier carry over.
		viewModel.AddTextCommand.Execute(null);
		WaitForDispatcherIdle(window.Dispatcher);
		Layout(root);
		Require(viewModel.PendingBoardItemPlacement?.Kind == BoardItemPlacementKind.Text
			 && viewModel.ToolOptionsBar is { ToolId: ToolDetailsId.Text, IsVisible: true } addBar
			 && addBar.Content is SelectionOptionsBarContext { IsTextPlacement: true } addContext
			 && ReferenceEquals(addContext.Item, draft),
			 "Add Text placement did not reuse the same pre-placement action bar and style draft.");
		// After cancelling, the item count must return to the baseline and the bar must be hidden.
		viewModel.CancelBoardItemPlacement(false);
		viewModel.ActivateSelectionTool();
		viewModel.ToolOptionsBar.Refresh();
		WaitForDispatcherIdle(window.Dispatcher);
		Require(viewModel.Board.Items.Count == initialItemCount && !viewModel.ToolOptionsBar.IsVisible,
			 "Cancelling Text placement left an item or stale bottom action bar behind.");
		return frame;
	}
}
