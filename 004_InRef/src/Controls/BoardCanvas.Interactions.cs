/*
 * Implements the board's in-place text editing and the pointer helpers around it. One popup-hosted
 * TextBox is built lazily and reused: StartInlineEdit loads an item's name or body into it,
 * snapshots the item's editable values, and places the caret. Closing the popup runs
 * FinishInlineEdit. While the editor is open, its TextChanged handler keeps hyperlink spans, text
 * bounds, toolbar and placement in step with typing. ComputeRequiredVirtualTextSize and
 * ResolveNoteVirtualFontSize measure text with FormattedText to size text items and fit note
 * fonts. The text tool, the hyperlink and code-block cursors, and a crop entry point share the
 * canvas's selection and interaction state.
 */
using InRef.Services;
using InRef.Tools;
using InRef.ViewModels;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Controls
{
    public sealed partial class BoardCanvas
    {
        /// <summary>
        /// Builds the editor controls once; later calls return at the null check, so the handlers
        /// are attached only once. The nesting is Popup, transparent Canvas host, rounded Border,
        /// then TextBox. StaysOpen is false, so a click outside the popup also closes it, and that
        /// runs FinishInlineEdit through the Closed handler just as the keyboard paths below do.
        /// </summary>
        private void EnsureInlineEditor()
        {
            if (_inlineEditPopup != null)
            {
                return;
            }

            var foreground = GetThemeBrush("Brush.Board.PopupText", new SolidColorBrush(Color.FromArgb(238, 238, 238, 238)));

            _inlineEditTextBox = new TextBox
            {
                BorderThickness = new Thickness(0.0),
                Background = Brushes.Transparent,
                Foreground = foreground,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden,
                Padding = new Thickness(6.0)
            };

            _inlineEditBorder = new Border
            {
                CornerRadius = new CornerRadius(6),
                Child = _inlineEditTextBox,
                SnapsToDevicePixels = true
            };

            _inlineEditHost = new Canvas
            {
                ClipToBounds = false,
                Background = Brushes.Transparent
            };
            _inlineEditHost.Children.Add(_inlineEditBorder);

            _inlineEditPopup = new Popup
            {
                PlacementTarget = this,
                Placement = PlacementMode.Relative,
                AllowsTransparency = true,
                StaysOpen = false,
                Child = _inlineEditHost
            };

            _inlineEditTextBox.TextChanged += (_, _) =>
            {
                // Programmatic Text assignments are wrapped in _inlineEditSyncing, and name edits
                // return early, so only user edits of body text reach the link, bounds and repaint
                // logic below.
                if (_inlineEditSyncing || _inlineEditTextBox == null || _inlineEditItem == null || _inlineEditIsName)
                {
                    return;
                }

                // Bumping the version tells the deferred caret placement queued by StartInlineEdit
                // that the user has already acted, so it will not move the caret under their
                // typing.
                _inlineEditCaretRequestVersion++;
                var currentText = _inlineEditTextBox.Text ?? string.Empty;
                if (_inlineEditItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text)
                {
                    // Hyperlink spans are character ranges, so they are shifted against the
                    // previous text to stay on the same characters after an insert or delete. Code
                    // blocks carry no links. _inlineEditPreviousText must be updated on every
                    // change, or the next adjustment would be diffed against stale text.
                    if (!_inlineEditItem.IsCodeBlock)
                        _inlineEditLinks = InRef.Services.TextHyperlinkService.AdjustForTextChange(_inlineEditPreviousText, currentText, _inlineEditLinks).ToList();
                    _inlineEditPreviousText = currentText;
                    AutoExpandTextBounds(_inlineEditItem, currentText);
                    UpdateInlineToolbarState();
                    UpdateInlineEditorPlacement();
                }

                if (_inlineEditItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note)
                {
                    UpdateInlineEditorPlacement();
                    InvalidateVisual();
                    return;
                }

                // Text items also reach this check after the block above, so both text and shape
                // edits repaint. Other kinds, such as flow boxes, get only the version bump.
                if (_inlineEditItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text
                    || _inlineEditItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Shape)
                {
                    InvalidateVisual();
                }
            };
            _inlineEditTextBox.PreviewMouseDown += (_, _) => _inlineEditCaretRequestVersion++;
            // Every key counts as user activity for the caret version, even a key that then closes
            // the editor.
            _inlineEditTextBox.PreviewKeyDown += (_, e) =>
            {
                _inlineEditCaretRequestVersion++;
                if (_inlineEditPopup == null)
                {
                    return;
                }

                // Escape always closes the editor. With Control held it also sets
                // _inlineEditCancel, which is already set when the Closed event fires. Plain
                // Escape leaves the flag false.
                if (e.Key == Key.Escape)
                {
                    _inlineEditCancel = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
                    _inlineEditPopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                // Name edits are single-line, so a plain Enter closes the editor. Body edits
                // accept Return as a newline and need Control+Enter to close.
                if (_inlineEditIsName && e.Key == Key.Enter)
                {
                    _inlineEditPopup.IsOpen = false;
                    e.Handled = true;
                    return;
                }

                if (!_inlineEditIsName && e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Control) != 0)
                {
                    _inlineEditPopup.IsOpen = false;
                    e.Handled = true;
                }
            };

            _inlineEditPopup.Closed += FinishInlineEdit;
            EnsureInlineEditorToolbar();
        }

        /// <summary>
        /// Returns false when the caret could not be placed, so StartInlineEdit can retry on a
        /// later dispatcher pass. UpdateLayout is forced first because character hit-testing needs
        /// a measured and arranged TextBox. With no stored point, the caret goes to the end of the
        /// text. With a stored point, it goes to the character under that point.
        /// </summary>
        private bool PositionInlineEditorCaret(bool selectAll)
        {
            if (_inlineEditTextBox == null || _inlineEditItem == null)
            {
                return false;
            }

            _inlineEditTextBox.UpdateLayout();

            if (selectAll)
            {
                _inlineEditTextBox.SelectAll();
                return true;
            }

            var textLength = _inlineEditTextBox.Text?.Length ?? 0;
            if (_inlineEditCaretScreenPoint.HasValue)
            {
                try
                {
                    // The stored point is taken as relative to this canvas and converted through
                    // screen space into the TextBox's own space, because the popup is a separate
                    // window. PointToScreen throws when the visual has no presentation source, and
                    // the catch turns that into a false result.
                    var textPoint = this.PointToScreen(_inlineEditCaretScreenPoint.Value);
                    var localPoint = _inlineEditTextBox.PointFromScreen(textPoint);
                    // A body editor on a flipped item is mirrored inside its box, so the point is
                    // reflected. For example, with FlipHorizontal and ActualWidth 200, local X 30
                    // becomes X 170.
                    if (!_inlineEditIsName)
                    {
                        localPoint = new Point(
                            _inlineEditItem.FlipHorizontal ? _inlineEditTextBox.ActualWidth - localPoint.X : localPoint.X,
                            _inlineEditItem.FlipVertical ? _inlineEditTextBox.ActualHeight - localPoint.Y : localPoint.Y);
                    }
                    textLength = InlineTextCaretPolicy.GetInsertionIndex(_inlineEditTextBox, localPoint);
                    if (textLength < 0)
                    {
                        return false;
                    }
                }
                catch
                {
                    return false;
                }
            }

            var index = Math.Clamp(textLength, 0, _inlineEditTextBox.Text?.Length ?? 0);
            _inlineEditTextBox.Select(index, 0);
            _inlineEditTextBox.CaretIndex = index;
            return true;
        }

        /// <summary>
        /// Opens the editor on an item's name (editName true) or on its body. A locked item or a
        /// missing view model is refused silently. An editor that is already open is closed first,
        /// so its Closed handler finishes the previous item before the shared fields are
        /// overwritten.
        /// </summary>
        private void StartInlineEdit(InRef.ViewModels.ImageItemViewModel item, Rect boundsWorld, bool editName, Point? caretScreenPoint = null)
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.Board.IsOutlinerEffectivelyLocked(item))
            {
                return;
            }

            EnsureInlineEditor();
            if (_inlineEditPopup == null || _inlineEditTextBox == null || _inlineEditBorder == null)
            {
                return;
            }

            if (_inlineEditPopup.IsOpen)
            {
                _inlineEditPopup.IsOpen = false;
            }

            _inlineEditItem = item;
            _inlineEditIsName = editName;
            _inlineEditCancel = false;
            _inlineEditCaretScreenPoint = caretScreenPoint;
            // This captured version is compared in the deferred callback below. Any later click,
            // key or text change makes the two values differ.
            var caretRequestVersion = ++_inlineEditCaretRequestVersion;

            // Name edits show ImageLabel for images and Name for other kinds. Body edits show
            // NoteTitleText for notes and TextContent for every other kind.
            var initialText = editName
                ? item.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Image
                    ? item.ImageLabel ?? string.Empty
                    : item.Name ?? string.Empty
                : item.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                ? item.NoteTitleText
                : item.TextContent ?? string.Empty;
            // Snapshot of the item's text, size, alignment, auto-size flag, style and hyperlinks,
            // taken before the editor or its TextChanged handler changes anything.
            _inlineEditBackup = editName
                ? item.Name ?? string.Empty
                : item.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                ? item.NoteTitleText
                : item.TextContent ?? string.Empty;
            _inlineEditBackupPixelWidth = item.PixelWidth;
            _inlineEditBackupPixelHeight = item.PixelHeight;
            _inlineEditBackupTextSize = item.TextSize;
            _inlineEditBackupAlignment = item.TextAlignment;
            _inlineEditBackupAutoSize = item.TextAutoSize;
            _inlineEditBackupStyle = TextObjectStyleSnapshot.Capture(item);
            // Links are copied into a separate list, so in-editor adjustments never touch
            // item.TextHyperlinks directly. A second copy keeps the starting state.
            _inlineEditLinks = item.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text && !item.IsCodeBlock
                ? item.TextHyperlinks.ToList() : new List<InRef.Models.TextHyperlinkSpan>();
            _inlineEditLinksBackup = _inlineEditLinks.ToList();
            _inlineEditPreviousText = initialText;
            // The syncing flag makes the TextChanged handler ignore this load, so loading is not
            // treated as a user edit and neither shifts links nor bumps the caret version.
            _inlineEditSyncing = true;
            _inlineEditTextBox.Text = initialText;
            _inlineEditSyncing = false;
            // An empty body has its bounds expanded here because the handler skipped the load, and
            // no change event arrives until the user types.
            if (!editName && string.IsNullOrEmpty(initialText))
                AutoExpandTextBounds(item, initialText);

            // The TextBox is shared between modes, so every wrapping and scrolling property is set
            // here rather than carried over from the last edit. Code blocks stay unwrapped and can
            // scroll; ordinary text wraps.
            if (editName)
            {
                _inlineEditTextBox.AcceptsReturn = false;
                _inlineEditTextBox.TextWrapping = TextWrapping.NoWrap;
                _inlineEditTextBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                _inlineEditTextBox.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
            }
            else
            {
                _inlineEditTextBox.AcceptsReturn = true;
                _inlineEditTextBox.TextWrapping = item.IsCodeBlock ? TextWrapping.NoWrap : TextWrapping.Wrap;
                _inlineEditTextBox.HorizontalScrollBarVisibility = item.IsCodeBlock ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
                _inlineEditTextBox.VerticalScrollBarVisibility = item.IsCodeBlock ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
            }
            ApplyInlineEditorVisualStyle(item, editName);
            if (_inlineEditLinkRow != null)
            {
                _inlineEditLinkRow.Visibility = Visibility.Collapsed;
            }
            UpdateInlineToolbarState();
            UpdateInlineEditorPlacement();
            _inlineEditPopup.IsOpen = true;
            _inlineEditTextBox.Focus();
            // Name edits always select all. A note body selects all when its title is blank, or
            // when the title is exactly the literal Note and no click point was given. Otherwise
            // the caret goes to the clicked point or to the end.
            var selectAll = editName
                || (!editName
                    && item.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                    && (string.IsNullOrWhiteSpace(item.NoteTitleText)
                        || (!caretScreenPoint.HasValue && item.NoteTitleText == "Note")));
            var caretPositioned = PositionInlineEditorCaret(selectAll);
            // Focus and layout in a freshly opened popup may not be ready yet, so a second attempt
            // runs at Input priority. The attempt gives up if the editor has closed, moved to
            // another item or mode, or if the user has clicked, typed or edited since this call.
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsInlineEditOpen || _inlineEditTextBox == null || _inlineEditItem == null
                    || _inlineEditItem.Id != item.Id || _inlineEditIsName != editName
                    || _inlineEditCaretRequestVersion != caretRequestVersion)
                {
                    return;
                }

                if (!_inlineEditTextBox.IsKeyboardFocusWithin)
                {
                    _inlineEditTextBox.Focus();
                }

                if (!caretPositioned)
                {
                    PositionInlineEditorCaret(selectAll);
                }
            }, DispatcherPriority.Input);
        }

        /// <summary>
        /// Opens the editor from outside pointer handling, using the item's rotated bounding box
        /// and no caret point. The return value reports whether the popup actually ended up open.
        /// </summary>
        public bool BeginContextInlineEdit(InRef.ViewModels.ImageItemViewModel item, bool editName)
        {
            if (item == null || ViewModel == null || ViewModel.Board.IsOutlinerEffectivelyLocked(item))
                return false;

            StartInlineEdit(item, item.RotatedWorldAabb, editName);
            return IsInlineEditOpen;
        }

        private (int Width, int Height) ComputeRequiredVirtualTextSize(
            InRef.ViewModels.ImageItemViewModel textItem,
            string? contentOverride = null)
        {
            var text = contentOverride
                ?? (textItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                    ? textItem.NoteTitleText
                    : textItem.TextContent ?? string.Empty);

            // Line endings are normalised to a single newline, so CRLF and lone CR breaks split
            // the same way.
            var normalized = text
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace("\r", "\n", StringComparison.Ordinal);

            var isPlainText = textItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text;
            // Whitespace-only plain text skips measurement. Auto-sized boxes get 320 by 80;
            // fixed-width boxes keep their clamped width with a height of 80.
            if (isPlainText && string.IsNullOrWhiteSpace(normalized))
            {
                return textItem.TextAutoSize
                    ? (320, 80)
                    : (Math.Clamp(textItem.PixelWidth, 80, 4096), 80);
            }

            var lines = normalized.Split('\n');
            if (lines.Length == 0)
            {
                lines = new[] { string.Empty };
            }

            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            var typeface = textItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                ? new Typeface("Segoe UI Semibold")
                : new Typeface(
                    Services.FontFamilyCatalog.Resolve(
                        textItem.TextFontFamilyName,
                        textItem.TextFontSourcePath,
                        textItem.TextFontAssetId),
                    textItem.TextItalic
                        ? FontStyles.Italic
                        : FontStyles.Normal,
                    textItem.TextBold
                        ? FontWeights.Bold
                        : FontWeights.Normal,
                    FontStretches.Normal);
            var fontSize = Math.Max(1.0, textItem.TextSize);
            // Padding covers both sides, hence the factor of two. Plain text uses its layout
            // inset, notes use 14 per side, and all other kinds use ImageTitleFontSizeWorld per
            // side.
            var padding = (isPlainText
                ? TextBoxLayoutPolicy.GetContentInsetPx(textItem)
                : textItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note
                    ? 14.0
                    : ImageTitleFontSizeWorld) * 2.0;

            // Fixed-width plain text keeps its width, wraps inside it, and only its height is
            // measured. For example, width 200 with padding 16 wraps at 184, and the height is the
            // wrapped block plus 16, clamped to 40..4096.
            if (isPlainText && !textItem.TextAutoSize)
            {
                var fixedWidth = Math.Clamp(textItem.PixelWidth, 80, 4096);
                var fixedContent = Math.Max(1.0, fixedWidth - padding);
                var fixedFormatted = new FormattedText(
                    normalized,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.White,
                    pixelsPerDip)
                {
                    MaxTextWidth = fixedContent,
                    MaxTextHeight = 4096.0,
                    Trimming = TextTrimming.None
                };

                return (fixedWidth, Math.Clamp((int)Math.Ceiling(fixedFormatted.Height + padding), 40, 4096));
            }

            double maxWidth = 0.0;
            double maxHeight = 0.0;
            // Auto-sized text is measured line by line without wrapping. An empty line is measured
            // as a single space, so it still adds height.
            foreach (var line in lines)
            {
                var formatted = new FormattedText(
                    string.IsNullOrEmpty(line) ? " " : line,
                    CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight,
                    typeface,
                    fontSize,
                    Brushes.White,
                    pixelsPerDip);

                // Trailing spaces count toward width, so a line ending in spaces widens the box.
                maxWidth = Math.Max(maxWidth, formatted.WidthIncludingTrailingWhitespace);
                maxHeight = Math.Max(maxHeight, formatted.Height);
            }

            var requiredWidth = (int)Math.Ceiling(maxWidth + padding);
            // Height assumes every line is as tall as the tallest measured line.
            var requiredHeight = (int)Math.Ceiling(maxHeight * lines.Length + padding);

            if (textItem.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Note)
            {
                requiredWidth = Math.Max(requiredWidth, 180);
                requiredHeight = Math.Max(requiredHeight, 140);
            }

            // Plain text may shrink to 24 by 20, while notes and other kinds keep a floor of 80 by
            // 40.
            if (isPlainText)
            {
                requiredWidth = Math.Clamp(requiredWidth, 24, 4096);
                requiredHeight = Math.Clamp(requiredHeight, 20, 4096);
            }
            else
            {
                requiredWidth = Math.Clamp(requiredWidth, 80, 4096);
                requiredHeight = Math.Clamp(requiredHeight, 40, 4096);
            }

            return (requiredWidth, requiredHeight);
        }

        /// <summary>
        /// Finds the hyperlink under a world point by rebuilding the item's text layout and testing
        /// each span's highlight geometry. Non-text items, items without links or content, and
        /// items being edited in place return false. When spans overlap, the first one in
        /// TextHyperlinks order wins.
        /// </summary>
        internal bool TryGetTextHyperlinkAtWorldPoint(
            InRef.ViewModels.ImageItemViewModel item,
            Point worldPoint,
            out InRef.Models.TextHyperlinkSpan? hyperlink)
        {
            hyperlink = null;
            if (item.Kind != InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text || item.TextHyperlinks.Count == 0
                || string.IsNullOrEmpty(item.TextContent) || IsEditingTextInPlace(item))
                return false;

            // The point is mapped into the item's content space. The inset and font size are
            // multiplied by the item's scale, which is never below MinimumImageItemScale, so the
            // layout is built at drawn size.
            var bounds = item.WorldBounds; var point = item.WorldToContentPoint(worldPoint); var scale = Math.Max(MinimumImageItemScale, item.Scale);
            var inset = TextBoxLayoutPolicy.GetContentInsetPx(item) * scale;
            var content = new Rect(bounds.X + inset, bounds.Y + inset, Math.Max(0, bounds.Width - inset * 2), Math.Max(0, bounds.Height - inset * 2));
            if (!content.Contains(point) || content.Width <= 0 || content.Height <= 0) return false;
            // Wrapping inside the content rectangle, the item's alignment and ellipsis trimming
            // decide where each character lands, and therefore where each span's geometry falls.
            var layout = new FormattedText(item.TextContent, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                Services.FontFamilyCatalog.ResolveTypeface(item.TextFontFamilyName, item.TextFontSourcePath, item.TextFontAssetId),
                Math.Max(1, item.TextSize * scale), item.TextColorBrush, VisualTreeHelper.GetDpi(this).PixelsPerDip)
            { MaxTextWidth = content.Width, MaxTextHeight = content.Height, TextAlignment = item.TextAlignment, Trimming = TextTrimming.CharacterEllipsis };
            foreach (var span in item.TextHyperlinks)
                if (layout.BuildHighlightGeometry(content.TopLeft, span.Start, span.Length)?.FillContains(point) == true)
                { hyperlink = span; return true; }
            return false;
        }

        /// <summary>
        /// Launches the link through TextHyperlinkService and shows its status message whether or
        /// not the launch succeeded.
        /// </summary>
        private bool TryOpenTextHyperlink(InRef.Models.TextHyperlinkSpan hyperlink)
        {
            var launched = Services.TextHyperlinkService.TryLaunch(hyperlink, out var status);
            if (ViewModel != null) ViewModel.StatusText = status;
            return launched;
        }

        /// <summary>
        /// Shows a hand cursor over a hyperlink, testing items from the last in the list to the
        /// first. Only selected items qualify unless Control is held. When a tool owns the cursor,
        /// the override is cleared and the viewport sets the cursor. During transforms, panning,
        /// dragging, box selection or pen work, the cursor is left untouched.
        /// </summary>
        private void RefreshTextHyperlinkCursor(
            IReadOnlyList<InRef.ViewModels.ImageItemViewModel> interactionItems,
            Point worldPoint,
            Point screenPoint)
        {
            if (ActiveBoardToolOwnsCursor())
            {
                Mouse.OverrideCursor = null;
                RefreshViewportCursor(screenPoint);
                return;
            }
            else if (_transformMode != TransformMode.None || _panning || _draggingItem || _boxSelecting || IsPenBusy)
            {
                return;
            }

            var insertingLink = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            for (var index = interactionItems.Count - 1; index >= 0; index--)
            {
                var item = interactionItems[index];
                if (!item.IsSelected && !insertingLink)
                {
                    continue;
                }

                if (TryGetTextHyperlinkAtWorldPoint(item, worldPoint, out _))
                {
                    Mouse.OverrideCursor = Cursors.Hand;
                    return;
                }
            }

            Mouse.OverrideCursor = null;
            RefreshViewportCursor(screenPoint);
        }

        /// <summary>
        /// Uses the same gating as the hyperlink cursor, but tests the code-block copy hit area
        /// through CodeBlockRenderer.HitTestCopy. When nothing is hit, this method leaves the
        /// cursor as it was.
        /// </summary>
        private void RefreshCodeBlockCopyCursor(IReadOnlyList<InRef.ViewModels.ImageItemViewModel> interactionItems, Point worldPoint)
        {
            if (ActiveBoardToolOwnsCursor())
            {
                Mouse.OverrideCursor = null;
                RefreshViewportCursor(_hasMousePos ? _lastMouseScreen : null);
                return;
            }
            else if (_transformMode != TransformMode.None || _panning || _draggingItem || _boxSelecting || IsPenBusy)
            {
                return;
            }

            for (var index = interactionItems.Count - 1; index >= 0; index--)
            {
                if (!CodeBlockRenderer.HitTestCopy(interactionItems[index], worldPoint))
                    continue;
                Mouse.OverrideCursor = Cursors.Hand;
                return;
            }
        }

        /// <summary>
        /// Handles a left click while the text tool is on. Every such click returns true and is
        /// marked handled, whether it opens an edit, is refused, or creates text. The first
        /// selectable item in descending Z whose hit box contains the point is chosen, and a group
        /// must also pass its shape hit test.
        /// </summary>
        public bool TryUseTextTool(BoardToolContext context, MouseButtonEventArgs e)
        {
            if (!context.ViewModel.TextToolEnabled ||
                e.ChangedButton != MouseButton.Left)
            {
                return false;
            }

            var screenPos = e.GetPosition(this);
            var worldPoint = ScreenToWorld(screenPos);
            var board = context.Board;
            // Only items within 64 world units of the point are candidates. Hit boxes are cached
            // by item id for this call only.
            var queryResults = QuerySceneItemsNearPoint(board, worldPoint, 64.0);
            var childrenByParent = GetSceneChildrenByParent(board);
            var hitAabbCache = new Dictionary<Guid, Rect>();

            ImageItemViewModel? foundObject = null;
            Rect boundsWorld = default;

            foreach (var item in queryResults.OrderByDescending(item => item.Z))
            {
                if (!board.IsOutlinerEffectivelySelectable(item))
                {
                    continue;
                }

                var hitAabb = GetHitAabb(item, childrenByParent, hitAabbCache);
                if (hitAabb.Contains(worldPoint) && (item.Kind != InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Group || HitTestGroupShape(item, hitAabb, worldPoint)))
                {
                    foundObject = item;
                    boundsWorld = hitAabb;
                    break;
                }
            }

            // Text, flow boxes and shapes are edited in place. A hit on any other kind, or on
            // nothing, falls through to creating new text at the point.
            if (foundObject?.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Text
                || foundObject?.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.FlowBox
                || foundObject?.Kind == InRef.ViewModels.ImageItemViewModel.BoardObjectKind.Shape)
            {
                SelectSingleTextItem(board, foundObject);
                context.ViewModel.PreferSelectionDetails();
                // A locked item stays selected but is not opened, and the tool stays enabled.
                if (board.IsOutlinerEffectivelyLocked(foundObject))
                {
                    context.ViewModel.StatusText = "This text item is locked.";
                    context.RequestInvalidate();
                    e.Handled = true;
                    return true;
                }

                StartInlineEdit(foundObject, boundsWorld, editName: false, screenPos);
                // The tool switches off after one use, so the next click behaves normally.
                context.ViewModel.TextToolEnabled = false;
                context.ViewModel.StatusText = "Editing text on the board.";
                e.Handled = true;
                return true;
            }

            // Checks there is room for one more item before creating anything. At the limit, only
            // a status message is shown.
            if (!context.ViewModel.CanCreateBoardItems(1))
            {
                context.ViewModel.StatusText = $"Cannot add text. The {context.ViewModel.CurrentEditionName} board item limit " +
                    $"of {context.ViewModel.CurrentBoardItemLimit} has been reached.";
                context.RequestInvalidate();
                e.Handled = true;
                return true;
            }

            var text = context.ViewModel.AddTextAtWorld(worldPoint);
            StartInlineEdit(text, text.WorldBounds, editName: false, screenPos);
            context.ViewModel.TextToolEnabled = false;
            context.ViewModel.StatusText = "Editing new text on the board.";
            e.Handled = true;
            return true;
        }

        /// <summary>
        /// Deselects every item and link and selects one item inside a batch, then refreshes
        /// selection and sets the primary item after the batch has ended. The loop iterates a
        /// ToArray snapshot, so changes to SelectedItems caused by deselecting cannot disturb it.
        /// </summary>
        private static void SelectSingleTextItem(BoardViewModel board, ImageItemViewModel item)
        {
            using (board.BeginSelectionUpdateBatch())
            {
                foreach (var other in board.SelectedItems.ToArray())
                {
                    other.IsSelected = false;
                }

                foreach (var link in board.Links)
                {
                    link.IsSelected = false;
                }

                item.IsSelected = true;
            }

            board.UpdateSelection();
            board.SetPrimarySelection(item);
        }

        /// <summary>
        /// Opens the body editor with no caret point and returns the shared TextBox. The caret
        /// therefore lands at the end unless the note select-all rule applies.
        /// </summary>
        internal TextBox? BeginInlineTextEditorCaretSmoke(ImageItemViewModel item)
        {
            StartInlineEdit(item, item.WorldBounds, false);
            return _inlineEditTextBox;
        }

        /// <summary>
        /// The cancel flag is set before closing, so it is already in place when the Closed event
        /// runs FinishInlineEdit.
        /// </summary>
        internal void CancelInlineTextEditorCaretSmoke()
        {
            _inlineEditCancel = true;
            if (_inlineEditPopup != null)
                _inlineEditPopup.IsOpen = false;
        }

        /// <summary>
        /// Loads an item's content into the editor and styles it without opening the popup, fixes
        /// the host and border at 420 by 90, and returns the host. The syncing flag keeps the
        /// TextChanged handler from reacting to the load.
        /// </summary>
        internal FrameworkElement PrepareInlineTextEditorVisualSmoke(ImageItemViewModel item)
        {
            EnsureInlineEditor();
            _inlineEditItem = item;
            _inlineEditIsName = false;
            _inlineEditSyncing = true;
            _inlineEditTextBox!.Text = item.TextContent;
            _inlineEditSyncing = false;
            ApplyInlineEditorVisualStyle(item, false);
            _inlineEditHost!.Width = 420;
            _inlineEditHost.Height = 90;
            _inlineEditBorder!.Width = 420;
            _inlineEditBorder.Height = 90;
            return _inlineEditHost;
        }

        /// <summary>
        /// Returns the note font size: TextSize, floored at 1, when auto-fit is off; otherwise the
        /// size NoteTextLayout fits into the available area, with TextSize as the maximum. Text
        /// being edited is fitted fresh on every call, while committed text goes through a per-item
        /// cache.
        /// </summary>
        private double ResolveNoteVirtualFontSize(
            ImageItemViewModel item,
            double pixelsPerDip,
            string? editingText = null)
        {
            if (!item.NoteAutoFitText)
                return Math.Max(1.0, item.TextSize);

            var text = editingText ?? item.NoteTitleText;
            var w = Math.Max(1, item.PixelWidth);
            var h = Math.Max(1, item.PixelHeight);
            var noteTypeface = new System.Windows.Media.Typeface("Segoe UI Semibold");
            var availW = NoteTextLayout.GetAvailableTextWidth(w, h);
            var availH = NoteTextLayout.GetAvailableTextHeight(h);
            var maximum = Math.Max(1.0, item.TextSize);

            if (editingText is not null)
            {
                return NoteTextLayout.ResolveFontSize(
                    text,
                    noteTypeface,
                    availW,
                    availH,
                    maximum,
                    pixelsPerDip);
            }

            // The cached size is reused only when text, pixel width and height, maximum size and
            // DPI all match, with the doubles compared within 0.0001. Any change, such as a resize
            // from 200 to 201 pixels wide, recomputes and overwrites the entry.
            var cache = _noteTextFitCache.GetOrCreateValue(item);
            if (cache.Text == text
                && cache.Width == w
                && cache.Height == h
                && Math.Abs(cache.MaximumFontSize - maximum) < 0.0001
                && Math.Abs(cache.PixelsPerDip - pixelsPerDip) < 0.0001)
            {
                return cache.ResolvedFontSize;
            }

            cache.Text = text;
            cache.Width = w;
            cache.Height = h;
            cache.MaximumFontSize = maximum;
            cache.PixelsPerDip = pixelsPerDip;
            cache.ResolvedFontSize = NoteTextLayout.ResolveFontSize(
                text,
                noteTypeface,
                availW,
                availH,
                maximum,
                pixelsPerDip);
            return cache.ResolvedFontSize;
        }

        internal bool IsLiveCropActive => _liveCrop.Active;
        internal Rect LiveCropDraftNormalized => _liveCrop.DraftNormalized;

        /// <summary>
        /// Starts a crop only when exactly one item is selected. Otherwise BeginLiveCrop is never
        /// called; when it is called, its result becomes the return value.
        /// </summary>
        public bool BeginCropForSelection()
        {
            var board = ViewModel?.Board;
            var item = board?.SelectedItem;
            return board?.SelectionCount == 1
                && item != null
                && BeginLiveCrop(item);
        }
    }
}
