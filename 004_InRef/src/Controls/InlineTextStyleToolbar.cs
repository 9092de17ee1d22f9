/*
 * Builds two rows of WPF controls that edit the style of the current text object: a text row with
 * font, size, bold, italic, underline, colour and alignment, and a background row with a box
 * toggle, fill kind and two colours. The owner passes in delegates that fetch the current item and
 * board, report a style change, and hold a popup open while a colour picker runs. Refresh copies
 * the item's values into the controls with _syncing set, so the change handlers skip those
 * programmatic updates. User edits go the other way: each handler writes to the item and then
 * calls the style-changed callback. Items whose Kind is not Text are ignored everywhere, because
 * Item returns null for them.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

internal sealed class InlineTextStyleToolbar
{
    /// <summary>
    /// Preset entries for the size combo. Refresh appends any other size an item already uses.
    /// </summary>
    private static readonly string[] CommonSizes =
    [
        "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "32", "36", "48", "64", "96"
    ];

    private readonly FrameworkElement _owner;
    /// <summary>
    /// Invoked on every access instead of being cached, so the toolbar always acts on whatever item
    /// the owner reports at that moment.
    /// </summary>
    private readonly Func<ImageItemViewModel?> _getItem;
    private readonly Func<BoardViewModel?> _getBoard;
    /// <summary>
    /// Receives true for font, size, emphasis and box-toggle edits, and false for alignment,
    /// fill-kind and colour edits. The owner decides what the flag means.
    /// </summary>
    private readonly Action<bool> _styleChanged;
    /// <summary>
    /// Called with true before a colour picker opens and with false in a finally block afterwards.
    /// </summary>
    private readonly Action<bool> _keepPopupOpen;
    private readonly ComboBox _font = new();
    private readonly ComboBox _size = new();
    private readonly ToggleButton _bold;
    private readonly ToggleButton _italic;
    private readonly ToggleButton _underline;
    private readonly Border _textColorSwatch;
    private readonly ComboBox _alignment = new();
    private readonly ToggleButton _box;
    private readonly ComboBox _fillKind = new();
    private readonly Border _primarySwatch;
    private readonly Border _secondarySwatch;
    private readonly Button _secondaryButton;
    /// <summary>
    /// Set only while Refresh writes control values. The selection and toggle handlers return early
    /// while it is set, so that refreshing never writes the same values back to the item or raises
    /// style-change callbacks.
    /// </summary>
    private bool _syncing;

    public InlineTextStyleToolbar(
        FrameworkElement owner,
        Func<ImageItemViewModel?> getItem,
        Func<BoardViewModel?> getBoard,
        Action<bool> styleChanged,
        Action<bool> keepPopupOpen)
    {
        _owner = owner;
        _getItem = getItem;
        _getBoard = getBoard;
        _styleChanged = styleChanged;
        _keepPopupOpen = keepPopupOpen;

        _font.Width = 144;
        _font.Height = 28;
        _font.Margin = new Thickness(2, 0, 4, 0);
        // Lets typing in the closed combo jump to a matching font name.
        _font.IsTextSearchEnabled = true;
        _font.MaxDropDownHeight = 340;
        _font.ToolTip = "Choose the text font";
        // The installed font names are loaded once, here. Refresh may append a name that is not in
        // this list.
        foreach (string font in FontFamilyCatalog.InstalledFamilyNames)
            _font.Items.Add(font);
        _font.SelectionChanged += OnFontChanged;
        AutomationProperties.SetAutomationId(_font, "TextEditor.Font");

        _size.Width = 62;
        _size.Height = 28;
        _size.Margin = new Thickness(0, 0, 4, 0);
        _size.ToolTip = "Set the text size";
        foreach (string size in CommonSizes) _size.Items.Add(size);
        _size.SelectionChanged += OnSizeChanged;
        AutomationProperties.SetAutomationId(_size, "TextEditor.Size");

        _bold = CreateToggle("B", "Bold text", "TextEditor.Bold", FontWeights.Bold, FontStyles.Normal);
        _italic = CreateToggle("I", "Italic text", "TextEditor.Italic", FontWeights.Normal, FontStyles.Italic);
        _underline = CreateToggle("U", "Underline text", "TextEditor.Underline", FontWeights.Normal, FontStyles.Normal, underline: true);
        // A ToggleButton flips IsChecked before raising Click, so each lambda writes the new
        // checked state to the item.
        _bold.Click += (_, _) => ApplyEmphasis(item => item.TextBold = _bold.IsChecked == true);
        _italic.Click += (_, _) => ApplyEmphasis(item => item.TextItalic = _italic.IsChecked == true);
        _underline.Click += (_, _) => ApplyEmphasis(item => item.TextUnderline = _underline.IsChecked == true);

        var textColor = CreateColorButton("Colour", "Pick the text colour", "TextEditor.TextColor", out _textColorSwatch);
        textColor.Click += (_, _) => PickColor(
            "Pick Text Colour",
            allowAlpha: false,
            item => item.TextColorArgb,
            (item, argb) => item.TextColorArgb = argb);
        // The right-click handler sits on the small swatch Border, not the button. It opens the
        // saved-swatch menu for the colour currently on the item.
        _textColorSwatch.MouseRightButtonUp += (sender, e) => ShowSavedSwatchContextMenu(
            sender,
            e,
            item => item.TextColorArgb);

        ConfigureCombo(_alignment, 82, "Align text within the object", "TextEditor.Alignment");
        AddOption(_alignment, "Left", TextAlignment.Left);
        AddOption(_alignment, "Centre", TextAlignment.Center);
        AddOption(_alignment, "Right", TextAlignment.Right);
        AddOption(_alignment, "Justify", TextAlignment.Justify);
        _alignment.SelectionChanged += (_, _) =>
        {
            // The Tag pattern also rejects a null selection, which happens when SelectTag finds no
            // matching option.
            if (_syncing || Item is not { } item
                || _alignment.SelectedItem is not ComboBoxItem { Tag: TextAlignment alignment })
            {
                return;
            }
            item.TextAlignment = alignment;
            _styleChanged(false);
        };

        // Wider than the letter toggles because Refresh switches its label between "Box on" and
        // "Box off".
        _box = CreateToggle("Box", "Show or hide the text background", "TextEditor.BackgroundEnabled", FontWeights.Normal, FontStyles.Normal, width: 62);
        _box.Click += (_, _) =>
        {
            if (_syncing || Item is not { } item) return;
            item.TextBoxEnabled = _box.IsChecked == true;
            _styleChanged(true);
        };

        ConfigureCombo(_fillKind, 142, "Choose the background fill", "TextEditor.BackgroundFillKind");
        AddOption(_fillKind, "Solid", TableCellFillKind.Solid);
        AddOption(_fillKind, "Linear gradient", TableCellFillKind.LinearGradient);
        AddOption(_fillKind, "Diagonal stripes", TableCellFillKind.DiagonalStripes);
        AddOption(_fillKind, "Dots", TableCellFillKind.Dots);
        AddOption(_fillKind, "Crosshatch", TableCellFillKind.Crosshatch);
        _fillKind.SelectionChanged += (_, _) =>
        {
            if (_syncing || Item is not { } item
                || _fillKind.SelectedItem is not ComboBoxItem { Tag: TableCellFillKind kind })
            {
                return;
            }
            item.TextBoxFillKind = kind;
            // Choosing a fill kind also turns the background box on, even if it was off.
            item.TextBoxEnabled = true;
            _styleChanged(false);
        };

        var primary = CreateColorButton("Primary", "Pick the background primary colour", "TextEditor.BackgroundPrimary", out _primarySwatch);
        primary.Click += (_, _) => PickColor(
            "Pick Background Primary Colour",
            allowAlpha: true,
            item => item.TextBoxFillArgb,
            (item, argb) =>
            {
                item.TextBoxFillArgb = argb;
                item.TextBoxEnabled = true;
            });
        _primarySwatch.MouseRightButtonUp += (sender, e) => ShowSavedSwatchContextMenu(
            sender,
            e,
            item => item.TextBoxFillArgb);
        _secondaryButton = CreateColorButton("Secondary", "Pick the background secondary colour", "TextEditor.BackgroundSecondary", out _secondarySwatch, width: 104);
        _secondaryButton.Click += (_, _) => PickColor(
            "Pick Background Secondary Colour",
            allowAlpha: true,
            item => item.TextBoxFillSecondaryArgb,
            (item, argb) =>
            {
                item.TextBoxFillSecondaryArgb = argb;
                item.TextBoxEnabled = true;
            });
        _secondarySwatch.MouseRightButtonUp += (sender, e) => ShowSavedSwatchContextMenu(
            sender,
            e,
            item => item.TextBoxFillSecondaryArgb);

        // NewRow puts a fixed-width caption first, and the controls follow in the order they are
        // added.
        var row = NewRow("Text");
        row.Children.Add(_font);
        row.Children.Add(_size);
        row.Children.Add(_bold);
        row.Children.Add(_italic);
        row.Children.Add(_underline);
        row.Children.Add(textColor);
        row.Children.Add(_alignment);
        TextStyleRow = row;

        var fillRow = NewRow("Background");
        fillRow.Children.Add(_box);
        fillRow.Children.Add(_fillKind);
        fillRow.Children.Add(primary);
        fillRow.Children.Add(_secondaryButton);
        FillRow = fillRow;
    }

    public FrameworkElement TextStyleRow { get; }

    public FrameworkElement FillRow { get; }

    /// <summary>
    /// Calls _getItem twice and returns the second result only when the first one is a Text object.
    /// Otherwise it returns null, which makes every handler and Refresh return early.
    /// </summary>
    private ImageItemViewModel? Item =>
        _getItem() is { Kind: ImageItemViewModel.BoardObjectKind.Text }
            ? _getItem()
            : null;

    public void Refresh()
    {
        // With no text item selected, the controls keep whatever values they showed last.
        if (Item is not { } item) return;
        _syncing = true;
        try
        {
            // The comparison ignores case, so a stored name that differs only in case selects the
            // listed entry instead of adding a duplicate.
            string? font = _font.Items.OfType<string>().FirstOrDefault(value =>
                string.Equals(value, item.TextFontFamilyName, StringComparison.OrdinalIgnoreCase));
            // A name that is not in the list, such as a family that is not installed, is appended
            // so the combo can still display the item's current font.
            if (font is null)
            {
                font = item.TextFontFamilyName;
                _font.Items.Add(font);
            }
            _font.SelectedItem = font;

            // The "0.##" format drops trailing zeros. For example, 12 gives "12" and matches a
            // preset, while 10.125 gives "10.13" in a culture that uses a point.
            string size = item.TextSize.ToString("0.##", CultureInfo.CurrentCulture);
            string? sizeItem = _size.Items.OfType<string>().FirstOrDefault(value =>
                string.Equals(value, size, StringComparison.OrdinalIgnoreCase));
            if (sizeItem is null)
            {
                sizeItem = size;
                _size.Items.Add(sizeItem);
            }
            _size.SelectedItem = sizeItem;
            _bold.IsChecked = item.TextBold;
            _italic.IsChecked = item.TextItalic;
            _underline.IsChecked = item.TextUnderline;
            _textColorSwatch.Background = BrushFromArgb(item.TextColorArgb);
            _box.IsChecked = item.TextBoxEnabled;
            _box.Content = item.TextBoxEnabled ? "Box on" : "Box off";
            _primarySwatch.Background = BrushFromArgb(item.TextBoxFillArgb);
            _secondarySwatch.Background = BrushFromArgb(item.TextBoxFillSecondaryArgb);
            // The secondary colour applies only to non-solid fills, so its button is disabled when
            // the fill is Solid.
            _secondaryButton.IsEnabled = item.TextBoxFillKind is not TableCellFillKind.Solid;
            // SelectTag clears the selection when the value matches no option.
            SelectTag(_alignment, item.TextAlignment);
            SelectTag(_fillKind, item.TextBoxFillKind);
        }
        finally
        {
            // Clearing the flag in finally keeps the handlers from staying muted if a setter
            // throws partway through.
            _syncing = false;
        }
    }

    private void OnFontChanged(object? sender, SelectionChangedEventArgs e)
    {
        // The string pattern rejects a null SelectedItem as well as the non-text case.
        if (_syncing || Item is not { } item || _font.SelectedItem is not string font) return;
        item.TextFontFamilyName = font;
        _styleChanged(true);
    }

    private void OnSizeChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (_syncing || Item is not { } item || _size.SelectedItem is not string text) return;
        // Entries added by Refresh are formatted in the current culture, so that parse is tried
        // first and the invariant parse is the fallback. If neither succeeds, the selection is
        // ignored and the item is left unchanged.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out double size)
            && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out size))
        {
            return;
        }
        item.TextSize = size;
        _styleChanged(true);
    }

    private void ApplyEmphasis(Action<ImageItemViewModel> apply)
    {
        if (_syncing || Item is not { } item) return;
        apply(item);
        _styleChanged(true);
    }

    private void PickColor(
        string title,
        bool allowAlpha,
        Func<ImageItemViewModel, uint> get,
        Action<ImageItemViewModel, uint> set)
    {
        // There is no _syncing check here because a colour pick starts only from a button click.
        if (Item is not { } item) return;
        _keepPopupOpen(true);
        try
        {
            var picked = ColorPickerService.PickColor(
                Window.GetWindow(_owner), ColorFromArgb(get(item)), allowAlpha, title, _getBoard());
            // Writes only when the picker returned a colour and Item still has the same Id. A
            // different or missing current item after the picker returns means nothing is written.
            if (picked is { } color && Item?.Id == item.Id)
            {
                set(item, ArgbFromColor(color));
                _styleChanged(false);
            }
        }
        finally
        {
            // Releasing the popup hold in finally means it is released even if the picker throws.
            _keepPopupOpen(false);
        }
    }

    private void ShowSavedSwatchContextMenu(
        object sender,
        MouseButtonEventArgs e,
        Func<ImageItemViewModel, uint> getColor)
    {
        if (sender is not FrameworkElement swatch || Item is not { } item) return;
        // Marking the event handled stops the right-click from reaching other handlers further up
        // the tree.
        e.Handled = true;
        ColorPickerService.ShowSavedSwatchContextMenu(swatch, getColor(item));
    }

    private static StackPanel NewRow(string label)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        row.Children.Add(new TextBlock
        {
            Text = label,
            Width = 78,
            Margin = new Thickness(2, 0, 4, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Opacity = .78
        });
        return row;
    }

    private static ToggleButton CreateToggle(
        string label,
        string toolTip,
        string automationId,
        FontWeight weight,
        FontStyle style,
        bool underline = false,
        double width = 30)
    {
        // Focusable is false so clicking the toggle does not take keyboard focus away from the
        // element that had it.
        var toggle = new ToggleButton
        {
            Content = new TextBlock
            {
                Text = label,
                FontWeight = weight,
                FontStyle = style,
                TextDecorations = underline ? TextDecorations.Underline : null
            },
            Width = width,
            Height = 28,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(4, 1, 4, 1),
            ToolTip = toolTip,
            Focusable = false
        };
        AutomationProperties.SetAutomationId(toggle, automationId);
        return toggle;
    }

    private static Button CreateColorButton(
        string label,
        string toolTip,
        string automationId,
        out Border swatch,
        double width = 86)
    {
        // The swatch is returned through the out parameter so the constructor can attach the
        // right-click menu and Refresh can repaint its Background.
        swatch = new Border
        {
            Width = 14,
            Height = 14,
            Margin = new Thickness(0, 0, 5, 0),
            CornerRadius = new CornerRadius(2),
            BorderBrush = BrushFromArgb(0x809AA5B3),
            BorderThickness = new Thickness(1),
            ToolTip = "Right-click to save or remove this colour from Swatches"
        };
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(swatch);
        content.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center });
        var button = new Button
        {
            Content = content,
            Width = width,
            Height = 28,
            Margin = new Thickness(0, 0, 4, 0),
            Padding = new Thickness(6, 1, 6, 1),
            ToolTip = toolTip,
            Focusable = false
        };
        AutomationProperties.SetAutomationId(button, automationId);
        return button;
    }

    private static void ConfigureCombo(ComboBox combo, double width, string toolTip, string automationId)
    {
        combo.Width = width;
        combo.Height = 28;
        combo.Margin = new Thickness(0, 0, 4, 0);
        combo.ToolTip = toolTip;
        AutomationProperties.SetAutomationId(combo, automationId);
    }

    /// <summary>
    /// The enum value is stored in Tag, where the selection handlers and SelectTag read it back.
    /// </summary>
    private static void AddOption<T>(ComboBox combo, string label, T value) where T : struct, Enum =>
        combo.Items.Add(new ComboBoxItem { Content = label, Tag = value });

    private static void SelectTag<T>(ComboBox combo, T value) where T : struct, Enum
    {
        // EqualityComparer<T> compares the enum values directly. If no option matches,
        // FirstOrDefault yields null and the selection is cleared.
        combo.SelectedItem = combo.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(option => option.Tag is T tagged && EqualityComparer<T>.Default.Equals(tagged, value));
    }

    /// <summary>
    /// Bits 24–31 hold alpha, 16–23 red, 8–15 green and 0–7 blue, and each byte cast keeps the low
    /// eight bits. For example, 0xFF112233 gives A=0xFF, R=0x11, G=0x22 and B=0x33.
    /// </summary>
    private static Color ColorFromArgb(uint argb) => Color.FromArgb(
        (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    /// <summary>
    /// The exact inverse of ColorFromArgb: Color.FromArgb(0xFF, 0x11, 0x22, 0x33) packs back to
    /// 0xFF112233.
    /// </summary>
    private static uint ArgbFromColor(Color color) =>
        ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;

    private static Brush BrushFromArgb(uint argb)
    {
        var brush = new SolidColorBrush(ColorFromArgb(argb));
        // Freezing makes the brush immutable, which lets WPF skip change tracking for it and share
        // it across threads.
        brush.Freeze();
        return brush;
    }
}
