/*
 * Positions the board's inline text editor popup and builds and drives its toolbar for styling and
 * hyperlinks. UpdateInlineEditorPlacement maps the edited item's world bounds to a screen
 * rectangle and lays out the editor border and, when visible, the toolbar inside one popup host.
 * It also sets the font size from the current zoom. The link methods share the pending range
 * fields and the _inlineEditLinks list: ShowInlineLinkEditor fills the range, and ApplyInlineLink
 * and RemoveInlineLink consume it. Most edits end by calling UpdateInlineEditorPlacement and
 * giving focus back to the text box.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using Size = System.Windows.Size;
using DrawPen = System.Windows.Media.Pen;
using Point = System.Windows.Point;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Recomputes popup offset, host size, editor position, rotation and font size from the item,
    /// zoom and toolbar state, so it is called again after anything that can change the editor's
    /// size.
    /// </summary>
    private void UpdateInlineEditorPlacement()
    {
        // Nothing is placed unless a full edit session exists, meaning the popup, host, border,
        // text box and item are all set.
        if (_inlineEditPopup == null || _inlineEditHost == null || _inlineEditBorder == null || _inlineEditTextBox == null || _inlineEditItem == null)
            return;

        // Body edits of text, note and shape items follow the item's rotation, so they start from
        // the unrotated WorldBounds and rotate the editor itself. Name edits and other kinds stay
        // upright over the rotated axis-aligned bounds.
        var rotatesWithItem = !_inlineEditIsName && (
            _inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Text ||
            _inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Note ||
            _inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Shape);
        var editsImageTitle = _inlineEditIsName && _inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Image;
        var placementRotation = rotatesWithItem ? _inlineEditItem.Rotation : 0.0;
        var visibleAabb = rotatesWithItem ? _inlineEditItem.WorldBounds : _inlineEditItem.RotatedWorldAabb;
        // An image title is edited over the title strip above the image, rotated about the image
        // centre. For an image at (0,0) sized 200x100 with title height 20, the strip is
        // (0,-20,200,20) and the pivot is (100,50).
        if (editsImageTitle)
        {
            var metrics = _inlineEditItem.WorldBounds;
            var titleHeight = GetImageTitleBarHeightWorld();
            var titleBounds = new Rect(metrics.X, metrics.Y - titleHeight, metrics.Width, titleHeight);
            var center = new Point(metrics.X + metrics.Width * 0.5, metrics.Y + metrics.Height * 0.5);
            visibleAabb = ComputeRotatedAabbAroundPivot(titleBounds, center, _inlineEditItem.Rotation);
        }
        var geometry = InlineTextEditorGeometry.CalculatePopupGeometry(
            GetInlineEditorScreenRect(_inlineEditItem, visibleAabb, _inlineEditIsName),
            placementRotation);
        // EditorRect is relative to the popup, so it is shifted by the popup origin into absolute
        // canvas coordinates.
        var editorRect = new Rect(
            geometry.PopupRect.X + geometry.EditorRect.X,
            geometry.PopupRect.Y + geometry.EditorRect.Y,
            geometry.EditorRect.Width,
            geometry.EditorRect.Height);
        var popupRect = geometry.PopupRect;
        // The toolbar is measured against the canvas width less 8, with a floor of 160. Its width
        // is at least 320 but never wider than that limit, so with ActualWidth 1000 and a desired
        // width of 250 it becomes 320.
        if (_inlineEditToolbar?.Visibility == Visibility.Visible)
        {
            _inlineEditToolbar.Measure(new Size(Math.Max(160, ActualWidth - 8), double.PositiveInfinity));
            var width = Math.Min(Math.Max(320, _inlineEditToolbar.DesiredSize.Width), Math.Max(160, ActualWidth - 8));
            var height = Math.Max(36, _inlineEditToolbar.DesiredSize.Height);
            // The toolbar is centred over the popup but kept at least 4 units from both canvas
            // edges.
            var desiredLeft = Math.Clamp(geometry.PopupRect.X + (geometry.PopupRect.Width - width) * 0.5, 4, Math.Max(4, ActualWidth - width - 4));
            // The toolbar sits 6 units above the editor. If that puts it above the top margin, it
            // moves 6 units below the editor, capped so its bottom stays 4 units above the canvas
            // bottom, and it is then floored at 4 again.
            var desiredTop = geometry.PopupRect.Y - height - 6;
            if (desiredTop < 4)
                desiredTop = Math.Min(ActualHeight - height - 4, geometry.PopupRect.Bottom + 6);
            desiredTop = Math.Max(4, desiredTop);
            var toolbarRect = new Rect(desiredLeft, desiredTop, width, height);
            // The popup rectangle grows to include the toolbar, so one host holds both. Child
            // offsets are taken from this union's origin, which is why the border is positioned
            // afterwards.
            popupRect.Union(toolbarRect);
            _inlineEditToolbar.Width = toolbarRect.Width;
            _inlineEditToolbar.Height = toolbarRect.Height;
            Canvas.SetLeft(_inlineEditToolbar, toolbarRect.X - popupRect.X);
            Canvas.SetTop(_inlineEditToolbar, toolbarRect.Y - popupRect.Y);
        }
        _inlineEditPopup.HorizontalOffset = popupRect.X;
        _inlineEditPopup.VerticalOffset = popupRect.Y;
        _inlineEditHost.Width = popupRect.Width;
        _inlineEditHost.Height = popupRect.Height;
        _inlineEditBorder.Width = geometry.EditorRect.Width;
        _inlineEditBorder.Height = geometry.EditorRect.Height;
        Canvas.SetLeft(_inlineEditBorder, editorRect.X - popupRect.X);
        Canvas.SetTop(_inlineEditBorder, editorRect.Y - popupRect.Y);
        _inlineEditBorder.RenderTransformOrigin = new Point(0.5, 0.5);
        // Rotations at or below 0.0001 degrees use the identity transform instead of a
        // RotateTransform.
        _inlineEditBorder.RenderTransform = Math.Abs(geometry.RotationDegrees) > 0.0001
            ? new RotateTransform(geometry.RotationDegrees)
            : Transform.Identity;

        // Zoom is floored at SmoothZoomSnapLogScale and item scale at MinimumImageItemScale before
        // both feed padding and font size.
        var zoom = Math.Max(SmoothZoomSnapLogScale, WorldScale);
        var itemScale = System.Math.Max(MinimumImageItemScale, _inlineEditItem.Scale);
        // Note bodies get right padding equal to a quarter of the note's fold size, scaled to the
        // screen, so text stays clear of that area. Other edits leave the padding as it is.
        if (!_inlineEditIsName && _inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Note)
        {
            var notePadding = NoteTextLayout.GetFoldSize(_inlineEditItem.PixelWidth, _inlineEditItem.PixelHeight)
                              * itemScale * zoom * 0.25;
            _inlineEditTextBox.Padding = new Thickness(0, 0, notePadding, 0);
        }
        // The world font size is worked out, then multiplied by zoom. Note bodies use
        // ResolveNoteVirtualFontSize with the current text and DPI; everything else uses TextSize.
        // Either value is multiplied by item scale and floored at 1. For example, TextSize 12,
        // scale 2 and zoom 1.5 give 36.
        var worldFontSize = (_inlineEditItem.Kind == ImageItemViewModel.BoardObjectKind.Note
                             && !_inlineEditIsName
            ? System.Math.Max(
                1.0,
                ResolveNoteVirtualFontSize(
                    _inlineEditItem,
                    VisualTreeHelper.GetDpi(this).PixelsPerDip,
                    _inlineEditTextBox.Text ?? string.Empty) * itemScale)
            : System.Math.Max(1.0, _inlineEditItem.TextSize * itemScale)) * zoom;
        // Image titles use the fixed ImageTitleFontSizeWorld at the current zoom. Other name edits
        // use 85% of the computed size.
        _inlineEditTextBox.FontSize = editsImageTitle
            ? ImageTitleFontSizeWorld * zoom
            : _inlineEditIsName ? worldFontSize * 0.85 : worldFontSize;
    }

    /// <summary>
    /// Builds a 28-high toolbar button with a tooltip, an automation id and a click handler.
    /// </summary>
    private static Button CreateInlineToolbarButton(string content, string toolTip, string automationId, RoutedEventHandler onClick, double minWidth = 30)
    {
        var button = new Button
        {
            Content = content,
            Height = 28,
            MinWidth = minWidth,
            Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(7, 1, 7, 1),
            ToolTip = toolTip
        };
        // Non-focusable, so clicking keeps keyboard focus and selection in the text box, which the
        // link actions read.
        button.Focusable = false;
        AutomationProperties.SetAutomationId(button, automationId);
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Builds the toolbar once and adds it to the popup host, collapsed. It does nothing if the
    /// toolbar already exists or there is no host yet; UpdateInlineToolbarState later decides
    /// visibility.
    /// </summary>
    private void EnsureInlineEditorToolbar()
    {
        if (_inlineEditToolbar != null || _inlineEditHost == null)
            return;

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _inlineEditLinkButton = CreateInlineToolbarButton("Link", "Add or edit a hyperlink (Ctrl+K)", "TextEditor.Link", (_, _) => ShowInlineLinkEditor(), 48);
        buttons.Children.Add(_inlineEditLinkButton);
        _inlineEditLinkCountText = new TextBlock
        {
            Margin = new Thickness(7, 0, 3, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = 0.72
        };
        buttons.Children.Add(_inlineEditLinkCountText);
        // Done finishes editing by closing the popup.
        buttons.Children.Add(CreateInlineToolbarButton("Done", "Finish editing (Esc or Ctrl+Enter)", "TextEditor.Done", (_, _) =>
        {
            if (_inlineEditPopup != null)
                _inlineEditPopup.IsOpen = false;
        }, 54));

        _inlineEditLinkTargetBox = new TextBox
        {
            Height = 28,
            MinWidth = 180,
            Margin = new Thickness(4, 4, 2, 0),
            Padding = new Thickness(7, 2, 7, 2),
            VerticalContentAlignment = VerticalAlignment.Center,
            ToolTip = "Web address, mail address, or absolute local file/folder path"
        };
        AutomationProperties.SetAutomationId(_inlineEditLinkTargetBox, "TextEditor.LinkTarget");
        // Enter applies the link and Escape closes only the link row. Both keys are marked
        // handled, so they stop routing and do not reach other key handlers.
        _inlineEditLinkTargetBox.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                ApplyInlineLink();
                e.Handled = true;
            }
            else if (e.Key == Key.Escape)
            {
                HideInlineLinkEditor();
                e.Handled = true;
            }
        };
        // The link row starts collapsed; ShowInlineLinkEditor reveals it.
        _inlineEditLinkRow = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed };
        _inlineEditLinkRow.Children.Add(_inlineEditLinkTargetBox);
        _inlineEditLinkRow.Children.Add(CreateInlineToolbarButton("Apply", "Apply hyperlink", "TextEditor.LinkApply", (_, _) => ApplyInlineLink(), 52));
        _inlineEditLinkRow.Children.Add(CreateInlineToolbarButton("Remove", "Remove hyperlink from this text", "TextEditor.LinkRemove", (_, _) => RemoveInlineLink(), 62));
        _inlineEditLinkRow.Children.Add(CreateInlineToolbarButton("Close", "Close link controls", "TextEditor.LinkClose", (_, _) => HideInlineLinkEditor(), 48));

        // ??= keeps an existing style toolbar. Its lambdas read the current item and board at call
        // time. The last callback lets it toggle the popup's StaysOpen.
        _inlineEditStyleToolbar ??= new InlineTextStyleToolbar(
            this,
            () => _inlineEditItem,
            () => ViewModel?.Board,
            ApplyInlineTextStyleChange,
            keepOpen => { if (_inlineEditPopup != null) _inlineEditPopup.StaysOpen = keepOpen; });
        // Four auto-height rows stack, in order: the main buttons, text style, fill and the link
        // row.
        _inlineEditToolbarGrid = new Grid();
        _inlineEditToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _inlineEditToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _inlineEditToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _inlineEditToolbarGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(buttons, 0);
        var textStyleRow = _inlineEditStyleToolbar.TextStyleRow;
        var backgroundRow = _inlineEditStyleToolbar.FillRow;
        Grid.SetRow(textStyleRow, 1);
        Grid.SetRow(backgroundRow, 2);
        Grid.SetRow(_inlineEditLinkRow, 3);
        _inlineEditToolbarGrid.Children.Add(buttons);
        _inlineEditToolbarGrid.Children.Add(textStyleRow);
        _inlineEditToolbarGrid.Children.Add(backgroundRow);
        _inlineEditToolbarGrid.Children.Add(_inlineEditLinkRow);

        // Theme brushes are used when present; otherwise dark translucent fallbacks apply.
        _inlineEditToolbar = new Border
        {
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(4),
            Background = GetThemeBrush("Brush.Board.PopupBg", new SolidColorBrush(Color.FromArgb(0xF6, 0x20, 0x20, 0x20))),
            BorderBrush = GetThemeBrush("Brush.Board.PopupBorder", new SolidColorBrush(Color.FromArgb(0xE0, 0x58, 0x58, 0x58))),
            BorderThickness = new Thickness(1),
            Child = _inlineEditToolbarGrid,
            Visibility = Visibility.Collapsed
        };
        AutomationProperties.SetAutomationId(_inlineEditToolbar, "TextEditor.Toolbar");
        _inlineEditHost.Children.Add(_inlineEditToolbar);
    }

    /// <summary>
    /// Applies only to text items. It updates both the model and the text box, then re-places the
    /// editor, because alignment can change layout.
    /// </summary>
    private void SetInlineTextAlignment(TextAlignment alignment)
    {
        if (_inlineEditItem?.Kind != ImageItemViewModel.BoardObjectKind.Text || _inlineEditTextBox == null)
            return;

        _inlineEditItem.TextAlignment = alignment;
        _inlineEditTextBox.TextAlignment = alignment;
        UpdateInlineEditorPlacement();
        _inlineEditTextBox.Focus();
    }

    private void ChangeInlineTextSize(double delta)
    {
        if (_inlineEditItem?.Kind != ImageItemViewModel.BoardObjectKind.Text || _inlineEditTextBox == null)
            return;

        // Size is clamped to 6..4096. Bounds are then expanded for the text at its new size before
        // the editor is re-placed.
        _inlineEditItem.TextSize = System.Math.Clamp(_inlineEditItem.TextSize + delta, 6, 4096);
        AutoExpandTextBounds(_inlineEditItem, _inlineEditTextBox.Text ?? string.Empty);
        UpdateInlineEditorPlacement();
        _inlineEditTextBox.Focus();
    }

    /// <summary>
    /// With a selection, returns the first link overlapping the half-open range [start, end). With
    /// a caret (length 0 or less), returns the first link containing the caret. For a link covering
    /// 5..10, caret 9 matches but caret 10 does not.
    /// </summary>
    private TextHyperlinkSpan? FindInlineLink(int start, int length)
    {
        var end = start + System.Math.Max(0, length);
        return _inlineEditLinks.FirstOrDefault(link =>
            length > 0
                ? link.Start < end && link.End > start
                : start >= link.Start && start < link.End);
    }

    /// <summary>
    /// Opens the link row for a text item and pre-fills both the range and the target. Its early
    /// return leaves the row hidden.
    /// </summary>
    private void ShowInlineLinkEditor()
    {
        if (_inlineEditItem?.Kind != ImageItemViewModel.BoardObjectKind.Text ||
            _inlineEditTextBox == null ||
            _inlineEditLinkRow == null ||
            _inlineEditLinkTargetBox == null)
        {
            return;
        }

        var start = _inlineEditTextBox.SelectionStart;
        var length = _inlineEditTextBox.SelectionLength;
        var existing = FindInlineLink(start, length);
        // When the caret or selection touches an existing link, the whole link becomes the range
        // being edited.
        if (existing != null)
        {
            start = existing.Start;
            length = existing.Length;
        }
        else if (length == 0)
        {
            // With a bare caret and no link, the whitespace-bounded word around it is found and
            // bracket and quote characters are trimmed from it. The word is adopted only if
            // NormalizeTarget accepts it. For example, word "(xyz)" at index 4 gives candidate
            // "xyz", offset 1, start 5 and length 3.
            var text = _inlineEditTextBox.Text ?? string.Empty;
            var wordStart = Math.Clamp(start, 0, text.Length);
            while (wordStart > 0 && !char.IsWhiteSpace(text[wordStart - 1]))
                wordStart--;
            var wordEnd = wordStart;
            while (wordEnd < text.Length && !char.IsWhiteSpace(text[wordEnd]))
                wordEnd++;
            var wordCandidate = text[wordStart..wordEnd].Trim('(', ')', '[', ']', '{', '}', '<', '>', '"', '\'');
            if (TextHyperlinkService.NormalizeTarget(wordCandidate) != null)
            {
                // Ordinal IndexOf locates the trimmed word inside the raw word; the offset is
                // floored at 0.
                var offset = text[wordStart..wordEnd].IndexOf(wordCandidate, StringComparison.Ordinal);
                start = wordStart + Math.Max(0, offset);
                length = wordCandidate.Length;
            }
        }
        // The range is stored because focus moves to the target box. ApplyInlineLink and
        // RemoveInlineLink use these fields, not the live selection.
        _inlineEditPendingLinkStart = start;
        _inlineEditPendingLinkLength = length;
        // Selected text is taken only when the range fits inside the current text; otherwise it is
        // empty.
        var selected = length > 0 && start + length <= (_inlineEditTextBox.Text?.Length ?? 0)
            ? (_inlineEditTextBox.Text ?? string.Empty).Substring(start, length)
            : string.Empty;
        // The prefill order is: the existing link's target, then the selected text if it
        // normalizes to a target, then empty.
        _inlineEditLinkTargetBox.Text = existing?.Target ?? TextHyperlinkService.NormalizeTarget(selected) ?? string.Empty;
        _inlineEditLinkRow.Visibility = Visibility.Visible;
        UpdateInlineEditorPlacement();
        _inlineEditLinkTargetBox.Focus();
        _inlineEditLinkTargetBox.SelectAll();
    }

    /// <summary>
    /// Collapsing the row shrinks the toolbar, so placement is recomputed before focus returns to
    /// the text box.
    /// </summary>
    private void HideInlineLinkEditor()
    {
        if (_inlineEditLinkRow != null)
            _inlineEditLinkRow.Visibility = Visibility.Collapsed;
        UpdateInlineEditorPlacement();
        _inlineEditTextBox?.Focus();
    }

    private void ApplyInlineLink()
    {
        if (_inlineEditTextBox == null || _inlineEditLinkTargetBox == null)
            return;
        // The typed target must normalize. If it does not, a status hint is shown and the link row
        // stays open for correction.
        var link = TextHyperlinkService.NormalizeTarget(_inlineEditLinkTargetBox.Text);
        if (link == null)
        {
            ViewModel!.StatusText = "Enter a web address, mail address, or absolute local file/folder path.";
            _inlineEditLinkTargetBox.Focus();
            return;
        }
        // ApplyLink returns the new link list and may change the text. It also reports the
        // selection to restore afterwards.
        var links = TextHyperlinkService.ApplyLink(_inlineEditTextBox.Text ?? string.Empty, _inlineEditLinks,
            _inlineEditPendingLinkStart, _inlineEditPendingLinkLength, link,
            out var newText, out var selectionStart, out var selectionLength);
        // _inlineEditSyncing is true only while Text is replaced, so code reading the flag can
        // recognise this programmatic change. The previous text is updated to match.
        _inlineEditSyncing = true;
        _inlineEditTextBox.Text = newText;
        _inlineEditSyncing = false;
        _inlineEditPreviousText = newText;
        _inlineEditLinks = links.ToList();
        _inlineEditTextBox.Select(selectionStart, selectionLength);
        AutoExpandTextBounds(_inlineEditItem!, newText);
        // The links live only in the editor's fields until editing finishes, which is what the
        // status message says.
        ViewModel!.StatusText = "Hyperlink applied. Finish editing to save it.";
        HideInlineLinkEditor();
        UpdateInlineToolbarState();
    }

    private void RemoveInlineLink()
    {
        if (_inlineEditTextBox == null)
            return;
        // While the link row is open, the pending range is used; otherwise the current selection
        // is used.
        var start = _inlineEditLinkRow?.Visibility == Visibility.Visible ? _inlineEditPendingLinkStart : _inlineEditTextBox.SelectionStart;
        var length = _inlineEditLinkRow?.Visibility == Visibility.Visible ? _inlineEditPendingLinkLength : _inlineEditTextBox.SelectionLength;
        var existing = FindInlineLink(start, length);
        // A found link supplies its full range. Length is floored at 1, so a caret with no link
        // still removes links over the one character after it. For example, a caret at 7 inside
        // link 5..10 removes 5..10.
        start = existing?.Start ?? start;
        var removeLength = existing?.Length ?? length;
        _inlineEditLinks = TextHyperlinkService.RemoveLinksInRange(_inlineEditTextBox.Text ?? string.Empty,
            _inlineEditLinks, start, Math.Max(1, removeLength)).ToList();
        ViewModel!.StatusText = "Hyperlink removed. Finish editing to save the change.";
        HideInlineLinkEditor();
        UpdateInlineToolbarState();
    }

    private void UpdateInlineToolbarState()
    {
        // The toolbar shows only for body edits of regular text items. When it is hidden, the
        // button label, count and style refresh are skipped.
        var showToolbar = !_inlineEditIsName &&
            _inlineEditItem?.Kind == ImageItemViewModel.BoardObjectKind.Text &&
            _inlineEditItem.IsRegularText;
        if (_inlineEditToolbar != null)
            _inlineEditToolbar.Visibility = showToolbar ? Visibility.Visible : Visibility.Collapsed;
        if (!showToolbar)
            return;
        if (_inlineEditLinkButton != null && _inlineEditTextBox != null)
        {
            // The button reads "Edit link" when the caret or selection touches a link.
            _inlineEditLinkButton.Content = FindInlineLink(_inlineEditTextBox.SelectionStart, _inlineEditTextBox.SelectionLength) != null
                ? "Edit link"
                : "Link";
        }
        if (_inlineEditLinkCountText != null)
            _inlineEditLinkCountText.Text = _inlineEditLinks.Count == 0 ? string.Empty : $"{_inlineEditLinks.Count} link{(_inlineEditLinks.Count == 1 ? string.Empty : "s")}";
        _inlineEditStyleToolbar?.Refresh();
    }

    /// <summary>
    /// Callback from the style toolbar. resizeBounds asks to regrow the text bounds first, then the
    /// style is reapplied, the toolbar refreshed, the editor re-placed, the canvas redrawn and
    /// focus restored.
    /// </summary>
    private void ApplyInlineTextStyleChange(bool resizeBounds)
    {
        if (_inlineEditItem?.Kind != ImageItemViewModel.BoardObjectKind.Text || _inlineEditTextBox == null)
            return;
        if (resizeBounds)
            AutoExpandTextBounds(_inlineEditItem, _inlineEditTextBox.Text ?? string.Empty);
        ApplyInlineEditorVisualStyle(_inlineEditItem, false);
        _inlineEditStyleToolbar?.Refresh();
        UpdateInlineEditorPlacement();
        InvalidateVisual();
        _inlineEditTextBox.Focus();
    }

    /// <summary>
    /// Opens the editor from a keystroke, then applies the key later at Input priority, once the
    /// editor exists.
    /// </summary>
    private void StartInlineEditForKeyboard(ImageItemViewModel item, string initialText, bool backspace)
    {
        StartInlineEdit(item, item.WorldBounds, false);
        Dispatcher.BeginInvoke(() =>
        {
            // The deferred step is skipped if editing closed or moved to another item in the
            // meantime.
            if (_inlineEditTextBox == null || _inlineEditItem?.Id != item.Id)
                return;
            _inlineEditTextBox.CaretIndex = _inlineEditTextBox.Text?.Length ?? 0;
            // With the caret at the end, backspace deletes the last character; otherwise the typed
            // text is inserted there.
            if (backspace && _inlineEditTextBox.CaretIndex > 0)
            {
                _inlineEditTextBox.Select(_inlineEditTextBox.CaretIndex - 1, 1);
                _inlineEditTextBox.SelectedText = string.Empty;
            }
            else if (!string.IsNullOrEmpty(initialText))
            {
                _inlineEditTextBox.SelectedText = initialText;
            }
            _inlineEditTextBox.Focus();
        }, DispatcherPriority.Input);
    }
}
