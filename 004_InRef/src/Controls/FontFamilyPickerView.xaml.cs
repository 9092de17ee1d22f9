/*
 * A WPF user control for choosing a font family for a bound board item, through a toggle button
 * that opens a popup holding a search box and a filtered list of family names. While the control
 * is loaded, BindItem keeps a PropertyChanged subscription on the current Item, and changes to the
 * item's font fields call SyncVisibleFontValue to refresh the label, the preview and, while the
 * popup is open, the result list. Choosing a result with Enter or a mouse click writes the name to
 * the item, clears its font source path and asset id, and closes the popup. Automation ids for the
 * parts are built from a prefix property.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public partial class FontFamilyPickerView : UserControl
{
    /// <summary>
    /// Every change of Item goes through OnItemChanged to BindItem, which moves the PropertyChanged
    /// subscription to the new value.
    /// </summary>
    public static readonly DependencyProperty ItemProperty =
        DependencyProperty.Register(
            nameof(Item),
            typeof(ImageItemViewModel),
            typeof(FontFamilyPickerView),
            new PropertyMetadata(null, OnItemChanged));

    /// <summary>
    /// Defaults to "Text", and ApplyAutomationIds also falls back to "Text" when the value is
    /// blank.
    /// </summary>
    public static readonly DependencyProperty AutomationIdPrefixProperty =
        DependencyProperty.Register(
            nameof(AutomationIdPrefix),
            typeof(string),
            typeof(FontFamilyPickerView),
            new PropertyMetadata("Text", OnAutomationIdPrefixChanged));

    /// <summary>
    /// Held apart from Item so the handler can still be removed from the old item after Item has
    /// already changed.
    /// </summary>
    private ImageItemViewModel? _subscribedItem;
    /// <summary>
    /// Filled on first use and reused for the life of this control.
    /// </summary>
    private string[]? _installedFontOptions;
    /// <summary>
    /// The installed names, plus the current family when it is not installed.
    /// </summary>
    private string[] _fontOptions = [];

    public FontFamilyPickerView()
    {
        InitializeComponent();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps an item from holding this
        // control's handler after the control is removed.
        Loaded += (_, _) => BindItem();
        Unloaded += (_, _) => BindItem(clear: true);
        // The preview font is only updated while the control is visible, so becoming visible
        // triggers a resync.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) SyncVisibleFontValue();
            else FontPickerPopup.Close();
        };
        // Runs after InitializeComponent so the named parts exist.
        ApplyAutomationIds();
    }

    public ImageItemViewModel? Item
    {
        get => (ImageItemViewModel?)GetValue(ItemProperty);
        set => SetValue(ItemProperty, value);
    }

    public string AutomationIdPrefix
    {
        get => (string)GetValue(AutomationIdPrefixProperty);
        set => SetValue(AutomationIdPrefixProperty, value);
    }

    internal string VisibleFontSelectorText => SelectedFontName.Text;

    internal int VisibleFontResultCount => FontResultsList.Items.Count;

    private static void OnItemChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((FontFamilyPickerView)sender).BindItem();

    private static void OnAutomationIdPrefixChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e) =>
        ((FontFamilyPickerView)sender).ApplyAutomationIds();

    private void BindItem(bool clear = false)
    {
        if (_subscribedItem is not null)
            _subscribedItem.PropertyChanged -= OnItemPropertyChanged;

        // Before load, or when clearing, nothing is subscribed, and the Loaded handler binds
        // later.
        _subscribedItem = clear || !IsLoaded ? null : Item;
        if (_subscribedItem is not null)
            _subscribedItem.PropertyChanged += OnItemPropertyChanged;

        if (clear)
        {
            FontPickerPopup.Close();
            return;
        }

        SyncVisibleFontValue();
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means all properties changed, so it also triggers a sync.
        if (string.IsNullOrEmpty(e.PropertyName) ||
            e.PropertyName is nameof(ImageItemViewModel.TextFontFamilyName)
            or nameof(ImageItemViewModel.TextFontSourcePath)
            or nameof(ImageItemViewModel.TextFontAssetId))
        {
            SyncVisibleFontValue();
        }
    }

    private void SyncVisibleFontValue()
    {
        if (Item is not { } item)
            return;

        SelectedFontName.Text = item.TextFontFamilyName;
        if (IsVisible)
            SelectedFontPreview.FontFamily = item.TextFontFamily;

        // The result list is rebuilt only while the picker toggle is checked.
        if (FontPickerButton.IsChecked == true)
        {
            PrepareFontOptions(item);
            RefreshFontResults(selectCurrent: true);
        }
    }

    private void PrepareFontOptions(ImageItemViewModel item)
    {
        _installedFontOptions ??= FontFamilyCatalog.InstalledFamilyNames.ToArray();
        _fontOptions = _installedFontOptions;
        // If the item uses a family that is not installed, for example "MyFont", that name is
        // appended and the list is re-sorted ignoring case in the current culture, so it can still
        // be shown and selected.
        if (!_fontOptions.Any(candidate =>
                string.Equals(candidate, item.TextFontFamilyName, StringComparison.OrdinalIgnoreCase)))
        {
            _fontOptions = _fontOptions
                .Append(item.TextFontFamilyName)
                .OrderBy(candidate => candidate, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
        }
    }

    private void OnFontPickerClick(object sender, RoutedEventArgs e)
    {
        // A click that unchecks the toggle does nothing more.
        if (FontPickerButton.IsChecked != true) return;
        if (Item is { } current)
            PrepareFontOptions(current);
        // Clearing the text may raise OnFontSearchTextChanged, which refreshes without a
        // selection. The next call then selects the current family.
        FontSearchBox.Text = string.Empty;
        RefreshFontResults(selectCurrent: true);
        // Focus is queued at Input priority, so it is set after the current click has been
        // processed.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () =>
        {
            FontSearchBox.Focus();
            Keyboard.Focus(FontSearchBox);
            FontSearchBox.SelectAll();
        });
    }

    private void OnFontSearchTextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshFontResults(selectCurrent: false);
    }

    private void OnFontSearchPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && FontResultsList.Items.Count > 0)
        {
            // With no selection (index -1), the Down key selects the first result.
            FontResultsList.SelectedIndex = Math.Max(0, FontResultsList.SelectedIndex);
            FontResultsList.Focus();
            // The container may not be generated yet, and then only the list gets focus.
            if (FontResultsList.ItemContainerGenerator.ContainerFromIndex(FontResultsList.SelectedIndex) is ListBoxItem container)
                container.Focus();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter && FontResultsList.SelectedItem is string selected)
        {
            SelectFontAndClose(selected);
            e.Handled = true;
        }
    }

    private void OnFontResultsPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || FontResultsList.SelectedItem is not string selected)
            return;
        SelectFontAndClose(selected);
        e.Handled = true;
    }

    private void OnFontResultPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // ContainerFromElement walks up from the clicked element to its ListBoxItem. A click that
        // is not inside an item gives no container and is ignored.
        if (sender is not ListBox list ||
            ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is not ListBoxItem container ||
            container.DataContext is not string selected)
        {
            return;
        }

        SelectFontAndClose(selected);
        e.Handled = true;
    }

    private void RefreshFontResults(bool selectCurrent)
    {
        // Does nothing if a named part is not yet assigned or the popup toggle is unchecked.
        if (FontResultsList is null || FontSearchBox is null || FontPickerButton.IsChecked != true)
            return;

        var query = FontSearchBox.Text?.Trim() ?? string.Empty;
        // An empty query reuses the options array as is. A query such as "ari" matches "Arial"
        // anywhere in the name, ignoring case.
        var results = query.Length == 0
            ? _fontOptions
            : _fontOptions
                .Where(family => family.Contains(query, StringComparison.CurrentCultureIgnoreCase))
                .ToArray();
        FontResultsList.ItemsSource = results;
        if (!selectCurrent || Item is not { } current) return;

        // The selection becomes null when the current family is filtered out by the query.
        FontResultsList.SelectedItem = results.FirstOrDefault(family =>
            string.Equals(family, current.TextFontFamilyName, StringComparison.OrdinalIgnoreCase));
        if (FontResultsList.SelectedItem is not null)
            FontResultsList.ScrollIntoView(FontResultsList.SelectedItem);
    }

    private void SelectFontAndClose(string familyName)
    {
        // Only Text, Shape and Table items accept a font. For any other kind the choice is ignored
        // and the popup stays open.
        if (Item is not { } item ||
            item.Kind is not (ImageItemViewModel.BoardObjectKind.Text
                or ImageItemViewModel.BoardObjectKind.Shape
                or ImageItemViewModel.BoardObjectKind.Table))
        {
            return;
        }

        item.TextFontFamilyName = familyName;
        // Clearing the source path and asset id leaves the family name as the only font setting.
        item.TextFontSourcePath = null;
        item.TextFontAssetId = null;
        FontSearchBox.Text = string.Empty;
        FontPickerPopup.Close();
        FontPickerButton.IsChecked = false;
        // Needed when no subscription is active. The toggle is now unchecked, so the result list
        // is not rebuilt.
        SyncVisibleFontValue();
    }

    private void ApplyAutomationIds()
    {
        if (FontPickerButton is null) return;
        // For example, a prefix of " Image " gives "Image.FontPicker".
        var prefix = string.IsNullOrWhiteSpace(AutomationIdPrefix) ? "Text" : AutomationIdPrefix.Trim();
        System.Windows.Automation.AutomationProperties.SetAutomationId(FontPickerButton, prefix + ".FontPicker");
        System.Windows.Automation.AutomationProperties.SetAutomationId(FontPickerPopup, prefix + ".FontMenu");
        System.Windows.Automation.AutomationProperties.SetAutomationId(FontSearchBox, prefix + ".FontSearch");
        System.Windows.Automation.AutomationProperties.SetAutomationId(FontResultsList, prefix + ".FontResults");
    }
}
