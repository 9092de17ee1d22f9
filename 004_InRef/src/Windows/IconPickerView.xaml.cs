/*
 * A picker control that shows icons from EmojiCatalog grouped by category, filters them by the
 * search box and the selected category tab, and raises IconChosen when the user picks one. Changes
 * to the search text or the tab call RefreshVisibleIcons, which gets groups from
 * BuildVisibleGroups, splits each group into rows of TileColumns, and stores three views: one flat
 * icon list, the tile rows, and the displayed rows with headers. The _preparing flag stops the
 * change handlers from refreshing while the code itself sets the search text or the tab. Keyboard
 * moves work on indexes into the flat list, and FocusIconAt maps an index back to its row and its
 * realized button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Services;

namespace InRef.Windows
{
    public partial class IconPickerView : UserControl
    {
        /// <summary>
        /// Height of tile rows, returned by IconRow.RowHeight for non-header rows.
        /// </summary>
        public const int TileSize = 39;
        /// <summary>
        /// Icons per row; also the step for Up and Down moves in the flat icon list.
        /// </summary>
        public const int TileColumns = 8;
        /// <summary>
        /// Tab ids that are not catalog categories: "all" shows every catalog category and "recent"
        /// shows the recently used icons.
        /// </summary>
        public const string AllCategoryId = "all";
        public const string RecentCategoryId = "recent";

        /// <summary>
        /// Defaults to true; the code here only reads and writes it through UseStandaloneChrome.
        /// </summary>
        public static readonly DependencyProperty UseStandaloneChromeProperty = DependencyProperty.Register(
            nameof(UseStandaloneChrome),
            typeof(bool),
            typeof(IconPickerView),
            new PropertyMetadata(true));

        private IReadOnlyList<PickerCategory> _pickerCategories = Array.Empty<PickerCategory>();
        /// <summary>
        /// All visible icons in display order, so an index here matches tile order in the rows.
        /// </summary>
        private IReadOnlyList<EmojiCatalog.IconEntry> _visibleIcons = Array.Empty<EmojiCatalog.IconEntry>();
        /// <summary>
        /// Tile rows only, no headers; FocusIconAt uses them to find the row holding an icon.
        /// </summary>
        private IReadOnlyList<IconRow> _visibleRows = Array.Empty<IconRow>();
        /// <summary>
        /// Header rows and tile rows together, bound to IconList.
        /// </summary>
        private IReadOnlyList<IconRow> _displayRows = Array.Empty<IconRow>();
        private string _selectedCategoryId = AllCategoryId;
        private int _visibleGroupCount;
        /// <summary>
        /// While true, OnSearchTextChanged and OnCategorySelectionChanged update state but skip
        /// RefreshVisibleIcons.
        /// </summary>
        private bool _preparing;

        public IconPickerView()
        {
            InitializeComponent();

            EmojiCatalog.Validate();
            // The tab list puts the two pseudo-categories first, then one tab per catalog
            // category; CatalogId is the id of the catalog icon whose glyph equals the tab glyph,
            // or null if none matches.
            _pickerCategories = new[]
            {
                new PickerCategory(AllCategoryId, "All", "◉"),
                new PickerCategory(RecentCategoryId, "Recent", "◷"),
            }
            .Concat(EmojiCatalog.Categories.Select(category => new PickerCategory(
                category.Id,
                category.Name,
                category.TabGlyph,
                EmojiCatalog.FindByGlyph(category.TabGlyph)?.Id)))
            .ToArray();

            // Setting ItemsSource and SelectedValue can raise OnCategorySelectionChanged; the flag
            // stops a refresh there, so the only refresh is the one below.
            _preparing = true;
            try
            {
                CategoryList.ItemsSource = _pickerCategories;
                CategoryList.SelectedValue = AllCategoryId;
            }
            finally
            {
                _preparing = false;
            }

            RefreshVisibleIcons();
        }

        public event EventHandler<IconChosenEventArgs>? IconChosen;
        public event EventHandler? CloseRequested;

        public bool UseStandaloneChrome
        {
            get => (bool)GetValue(UseStandaloneChromeProperty);
            set => SetValue(UseStandaloneChromeProperty, value);
        }

        public IReadOnlyList<EmojiCatalog.IconEntry> VisibleIcons => _visibleIcons;
        public IReadOnlyList<PickerCategory> PickerCategories => _pickerCategories;
        public int VisibleRowCount => _visibleRows.Count;
        public int VisibleGroupCount => _visibleGroupCount;
        public string SearchText => SearchBox.Text ?? string.Empty;

        public string SelectedCategoryId
        {
            get => _selectedCategoryId;
            set
            {
                // Matches ignoring case and returns the stored id, so "RECENT" becomes "recent";
                // null or unknown ids fall back to "all".
                var normalized = NormalizeCategoryId(value);
                if (string.Equals(_selectedCategoryId, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                _selectedCategoryId = normalized;
                // Saves the old flag rather than clearing it, so calling this setter during a
                // prepare step doesn't end that step early.
                var wasPreparing = _preparing;
                _preparing = true;
                try
                {
                    // This raises OnCategorySelectionChanged, which sees the id already set and
                    // returns.
                    CategoryList.SelectedValue = normalized;
                }
                finally
                {
                    _preparing = wasPreparing;
                }

                // Refreshes only when not inside an outer prepare step; that step refreshes on its
                // own.
                if (!_preparing)
                {
                    RefreshVisibleIcons();
                }
            }
        }

        /// <summary>
        /// Resets the search and message with a single refresh, because the TextChanged handler
        /// skips its own refresh while _preparing is set.
        /// </summary>
        public void PrepareForOpen()
        {
            _preparing = true;
            try
            {
                SearchBox.Text = string.Empty;
                SearchBox.ToolTip = null;
                AutomationProperties.SetHelpText(this, string.Empty);
                RefreshVisibleIcons();
            }
            finally
            {
                _preparing = false;
            }

            // Focus is queued at Input priority so it runs after pending higher-priority
            // dispatcher work, such as layout of a newly shown control.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                SearchBox.Focus();
                Keyboard.Focus(SearchBox);
            }));
        }

        public void SetSearchText(string? query)
        {
            // Triggers OnSearchTextChanged, which refreshes the list unless a prepare step is
            // running; the caret then goes to the end of the text.
            SearchBox.Text = query ?? string.Empty;
            SearchBox.CaretIndex = SearchBox.Text.Length;
        }

        public bool TryChooseIconById(string iconId)
        {
            var icon = EmojiCatalog.FindById(iconId);
            // Only icons shown under the current search and tab can be chosen; any other id
            // returns false.
            if (icon == null || !_visibleIcons.Contains(icon))
            {
                return false;
            }

            ChooseIcon(icon);
            return true;
        }

        public void ShowMessage(string message)
        {
            // A blank message clears both the tooltip and the help text.
            var text = string.IsNullOrWhiteSpace(message) ? null : message.Trim();
            SearchBox.ToolTip = text;
            AutomationProperties.SetHelpText(this, text ?? string.Empty);
        }

        /// <summary>
        /// Example: a group of 19 icons gives one header and tile rows of 8, 8 and 3, so
        /// displayRows gets 4 entries and iconRows gets 3.
        /// </summary>
        private void RefreshVisibleIcons()
        {
            var groups = BuildVisibleGroups();
            var iconRows = new List<IconRow>();
            var displayRows = new List<IconRow>();

            foreach (var group in groups)
            {
                displayRows.Add(IconRow.Header(group.Name, group.Glyph, group.Icons));
                for (var index = 0; index < group.Icons.Count; index += TileColumns)
                {
                    var row = new IconRow(group.Icons.Skip(index).Take(TileColumns).ToArray());
                    iconRows.Add(row);
                    displayRows.Add(row);
                }
            }

            // Flattened in group and row order so index math in keyboard moves follows the grid.
            _visibleIcons = groups.SelectMany(group => group.Icons).ToArray();
            _visibleRows = iconRows;
            _displayRows = displayRows;
            _visibleGroupCount = groups.Count;
            IconList.ItemsSource = _displayRows;
            UpdateGridHelpText();

            // Each refresh scrolls back to the first row.
            if (_displayRows.Count > 0)
            {
                IconList.ScrollIntoView(_displayRows[0]);
            }
        }

        /// <summary>
        /// Recent mode returns one group of matching recent icons, or none. In other modes each
        /// catalog category keeps the icons from GetPickerIcons in their ranked order, and
        /// categories left with no icons are dropped.
        /// </summary>
        private IReadOnlyList<VisibleGroup> BuildVisibleGroups()
        {
            var query = SearchBox.Text;
            if (string.Equals(_selectedCategoryId, RecentCategoryId, StringComparison.Ordinal))
            {
                var recent = EmojiCatalog.Search(query, EmojiCatalog.GetRecentIcons());
                return recent.Count == 0
                    ? Array.Empty<VisibleGroup>()
                    : new[] { new VisibleGroup(RecentCategoryId, "Recent", "◷", recent) };
            }

            var rankedIcons = EmojiCatalog.GetPickerIcons(query);
            // "all" keeps catalog order; any other id gives at most the categories whose ids match
            // it ignoring case, and can give none.
            var selectedCategories = string.Equals(_selectedCategoryId, AllCategoryId, StringComparison.Ordinal)
                ? (IReadOnlyList<EmojiCatalog.EmojiCategory>)EmojiCatalog.Categories
                : EmojiCatalog.Categories
                    .Where(category => string.Equals(category.Id, _selectedCategoryId, StringComparison.OrdinalIgnoreCase))
                    .ToArray();

            // Group headers use the category's HeaderEmoji, not its tab glyph.
            return selectedCategories
                .Select(category => new VisibleGroup(
                    category.Id,
                    category.Name,
                    category.HeaderEmoji,
                    rankedIcons.Where(icon => string.Equals(icon.CategoryId, category.Id, StringComparison.OrdinalIgnoreCase)).ToArray()))
                .Where(group => group.Icons.Count > 0)
                .ToArray();
        }

        private string NormalizeCategoryId(string? categoryId)
        {
            return _pickerCategories.FirstOrDefault(category => string.Equals(category.Id, categoryId, StringComparison.OrdinalIgnoreCase))?.Id
                ?? AllCategoryId;
        }

        private void UpdateGridHelpText()
        {
            // Example text: "42 icons in 3 groups. Use arrow keys to move and Enter to choose."
            AutomationProperties.SetHelpText(
                IconList,
                _visibleIcons.Count == 0
                    ? "No matching icons."
                    : $"{_visibleIcons.Count} icons in {_visibleGroupCount} groups. " +
                      "Use arrow keys to move and Enter to choose.");
        }

        private void ChooseIcon(EmojiCatalog.IconEntry? icon)
        {
            // A null icon raises nothing.
            if (icon != null)
            {
                IconChosen?.Invoke(this, new IconChosenEventArgs(icon));
            }
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            var hasText = !string.IsNullOrWhiteSpace(SearchBox.Text);
            // Hint and clear-button visibility change even during a prepare step; only the refresh
            // is skipped.
            SearchHint.Visibility = hasText ? Visibility.Collapsed : Visibility.Visible;
            ClearSearchButton.Visibility = hasText ? Visibility.Visible : Visibility.Collapsed;

            if (!_preparing)
            {
                RefreshVisibleIcons();
            }
        }

        private void OnClearSearchClick(object sender, RoutedEventArgs e)
        {
            // Clearing raises TextChanged, and that refreshes the list.
            SearchBox.Clear();
            SearchBox.Focus();
            e.Handled = true;
        }

        private void OnCategorySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignores a null or foreign selection, and a tab equal to the current one, so a value
            // the setter already stored doesn't refresh twice.
            if (CategoryList.SelectedItem is not PickerCategory category ||
                string.Equals(_selectedCategoryId, category.Id, StringComparison.Ordinal))
            {
                return;
            }

            _selectedCategoryId = category.Id;
            if (!_preparing)
            {
                RefreshVisibleIcons();
            }
        }

        private void OnIconTileClick(object sender, RoutedEventArgs e)
        {
            // Each tile button's DataContext is its IconEntry; the click is marked handled even
            // when it isn't.
            if (sender is Button { DataContext: EmojiCatalog.IconEntry icon })
            {
                ChooseIcon(icon);
            }

            e.Handled = true;
        }

        private void OnSearchPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Down moves from the search box to the first tile; Enter picks the first visible icon
            // without moving focus.
            if (e.Key == Key.Down && _visibleIcons.Count > 0)
            {
                FocusIconAt(0);
                e.Handled = true;
                return;
            }

            if (e.Key == Key.Enter && _visibleIcons.Count > 0)
            {
                ChooseIcon(_visibleIcons[0]);
                e.Handled = true;
            }
        }

        private void OnPickerPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape first clears a non-empty search and only closes the picker when the search is
            // already empty.
            if (e.Key == Key.Escape)
            {
                if (!string.IsNullOrWhiteSpace(SearchBox.Text))
                {
                    SearchBox.Clear();
                    SearchBox.Focus();
                }
                else
                {
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }

                e.Handled = true;
                return;
            }

            // The remaining keys act only when focus is on an element bound to an IconEntry, that
            // is, a tile.
            if (Keyboard.FocusedElement is not FrameworkElement { DataContext: EmojiCatalog.IconEntry icon })
            {
                return;
            }

            var currentIndex = IndexOfVisibleIcon(icon);
            // Example with 8 columns and focus at index 10: Left gives 9, Right 11, Up 2, Down 18.
            // Other keys keep the current index.
            var targetIndex = e.Key switch
            {
                Key.Left => currentIndex - 1,
                Key.Right => currentIndex + 1,
                Key.Up => currentIndex - TileColumns,
                Key.Down => currentIndex + TileColumns,
                Key.Home => 0,
                Key.End => _visibleIcons.Count - 1,
                _ => currentIndex
            };

            // Moves that go nowhere or fall outside the list are not handled, so default key
            // handling still runs.
            if (targetIndex == currentIndex || targetIndex < 0 || targetIndex >= _visibleIcons.Count)
            {
                return;
            }

            FocusIconAt(targetIndex);
            e.Handled = true;
        }

        /// <summary>
        /// Compares by reference and returns -1 if the icon is absent.
        /// </summary>
        private int IndexOfVisibleIcon(EmojiCatalog.IconEntry icon)
        {
            for (var index = 0; index < _visibleIcons.Count; index++)
            {
                if (ReferenceEquals(_visibleIcons[index], icon))
                {
                    return index;
                }
            }

            return -1;
        }

        private void FocusIconAt(int index)
        {
            if (index < 0 || index >= _visibleIcons.Count)
            {
                return;
            }

            var icon = _visibleIcons[index];
            // Finds the tile row that holds the icon, so that row can be scrolled into view before
            // its button is looked up.
            var row = _visibleRows.FirstOrDefault(candidate => candidate.Icons.Any(candidateIcon => ReferenceEquals(candidateIcon, icon)));
            if (row == null)
            {
                return;
            }

            IconList.ScrollIntoView(row);
            // Forces layout so the scrolled row's containers exist before the button search; if
            // the button is still not realized, one more try is queued at Input priority.
            IconList.UpdateLayout();

            if (TryFocusRealizedIcon(icon))
            {
                return;
            }

            Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                TryFocusRealizedIcon(icon);
            }));
        }

        private bool TryFocusRealizedIcon(EmojiCatalog.IconEntry icon)
        {
            // Searches the visual tree of IconList for a Button whose DataContext is this exact
            // icon instance.
            var button = FindVisualDescendant<Button>(
                IconList,
                candidate => ReferenceEquals(candidate.DataContext, icon));
            if (button == null)
            {
                return false;
            }

            button.Focus();
            Keyboard.Focus(button);
            return true;
        }

        /// <summary>
        /// Depth-first, checking each child before its own descendants; returns the first match or
        /// null.
        /// </summary>
        private static T? FindVisualDescendant<T>(DependencyObject root, Func<T, bool> predicate)
            where T : DependencyObject
        {
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
            {
                var child = VisualTreeHelper.GetChild(root, index);
                if (child is T match && predicate(match))
                {
                    return match;
                }

                var descendant = FindVisualDescendant(child, predicate);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// One category tab; for example, the "recent" tab has AutomationId
        /// "IconPicker.Category.recent".
        /// </summary>
        public sealed class PickerCategory
        {
            public PickerCategory(string id, string name, string tabGlyph, string? catalogId = null)
            {
                Id = id;
                Name = name;
                TabGlyph = tabGlyph;
                CatalogId = catalogId;
            }

            public string Id { get; }
            public string Name { get; }
            public string TabGlyph { get; }
            public string? CatalogId { get; }
            public string AutomationId => "IconPicker.Category." + Id;
        }

        /// <summary>
        /// A displayed row that is either a group header or up to TileColumns tiles. A header still
        /// holds its group's icons, so IconCount gives the group size, but TileIcons is empty and
        /// no tiles are drawn; headers are 26 high.
        /// </summary>
        public sealed class IconRow
        {
            public IconRow(IReadOnlyList<EmojiCatalog.IconEntry> icons)
                : this(isHeader: false, headerName: null, headerGlyph: null, icons)
            {
            }

            private IconRow(
                bool isHeader,
                string? headerName,
                string? headerGlyph,
                IReadOnlyList<EmojiCatalog.IconEntry> icons)
            {
                IsHeader = isHeader;
                HeaderName = headerName;
                HeaderGlyph = headerGlyph;
                Icons = icons;
            }

            public static IconRow Header(string headerName, string headerGlyph, IReadOnlyList<EmojiCatalog.IconEntry> icons)
            {
                return new IconRow(true, headerName, headerGlyph, icons);
            }

            public bool IsHeader { get; }
            public string? HeaderName { get; }
            public string? HeaderGlyph { get; }
            public IReadOnlyList<EmojiCatalog.IconEntry> Icons { get; }
            public IReadOnlyList<EmojiCatalog.IconEntry> TileIcons => IsHeader ? Array.Empty<EmojiCatalog.IconEntry>() : Icons;
            public int IconCount => Icons.Count;
            public int RowHeight => IsHeader ? 26 : TileSize;
        }

        /// <summary>
        /// A per-refresh group built by BuildVisibleGroups and consumed only by
        /// RefreshVisibleIcons.
        /// </summary>
        private sealed class VisibleGroup
        {
            public VisibleGroup(string id, string name, string glyph, IReadOnlyList<EmojiCatalog.IconEntry> icons)
            {
                Id = id;
                Name = name;
                Glyph = glyph;
                Icons = icons;
            }

            public string Id { get; }
            public string Name { get; }
            public string Glyph { get; }
            public IReadOnlyList<EmojiCatalog.IconEntry> Icons { get; }
        }
    }
}
