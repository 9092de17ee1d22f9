/*
 * A WPF control shows a filtered, live view of the application log and hosts a command line below
 * it. A background-priority timer polls AppLog every 100 ms, but only while the control is loaded,
 * visible and not paused. RefreshNow copies a log snapshot and filters it by severity and search
 * text. It rebuilds the list only when the sequence of shown entries changes, and it keeps the
 * selection and scroll position across a rebuild. Typed commands go to ConsoleCommandService,
 * whose callbacks reach back into this control to clear, filter, pause, follow and close. Their
 * output is written into the log itself, so it appears in the list.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Services;
using Microsoft.Win32;

namespace InRef.Systems.Shell.Presentation;

public partial class ConsoleView : UserControl
{
    private readonly DispatcherTimer _refreshTimer;
    private readonly ConsoleCommandHistory _history = new(100);
    private readonly ConsoleCommandService _commands;
    /// <summary>
    /// The last captured entries; this stays frozen while paused, so filter changes then re-filter
    /// old data.
    /// </summary>
    private IReadOnlyList<AppLog.Entry> _snapshot = Array.Empty<AppLog.Entry>();
    private IReadOnlyList<AppLog.Entry> _displayed = Array.Empty<AppLog.Entry>();
    /// <summary>
    /// -1 never equals a real log version, so the first live refresh always fetches.
    /// </summary>
    private long _version = -1;
    /// <summary>
    /// _updating hides selection events raised by a programmatic rebuild; _filterDirty starts true
    /// to force the first filter pass; _completing stops Tab completion's own text change from
    /// resetting the completion cycle.
    /// </summary>
    private bool _updating, _filterDirty = true, _completing;
    private string[] _completions = Array.Empty<string>();
    /// <summary>
    /// Starting at -1 makes the first forward Tab pick (−1+1) % n = 0.
    /// </summary>
    private int _completionIndex = -1;
    private string _search = string.Empty;
    private AppLog.Level? _level;

    /// <summary>
    /// Both are supplied by the host; while unset, the command service sees an empty list and
    /// false.
    /// </summary>
    public Func<IReadOnlyList<ConsoleAppCommand>>? GetAppCommands { get; set; }
    public Func<string, bool>? ExecuteAppCommand { get; set; }
    public event EventHandler? CloseRequested;

    public ConsoleView()
    {
        InitializeComponent();
        _refreshTimer = new(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(100) };
        _refreshTimer.Tick += (_, _) => RefreshNow();
        // The lambdas read the properties when they are called, so the host may assign them after
        // construction.
        _commands = new(new()
        {
            Clear = Clear,
            GetStats = GetStatistics,
            SetFilter = text => ConsoleSearch.Text = text,
            SetLevel = SetLevel,
            SetPaused = paused => ConsolePause.IsChecked = paused,
            SetFollow = follow => ConsoleFollow.IsChecked = follow,
            Close = () => CloseRequested?.Invoke(this, EventArgs.Empty),
            GetAppCommands = () => GetAppCommands?.Invoke() ?? Array.Empty<ConsoleAppCommand>(),
            ExecuteAppCommand = id => ExecuteAppCommand?.Invoke(id) ?? false
        });
        Loaded += (_, _) => UpdateActivity();
        Unloaded += (_, _) => _refreshTimer.Stop();
        IsVisibleChanged += (_, _) =>
        {
            UpdateActivity();
            // Focus is deferred to Input priority, and visibility is rechecked, because the
            // control may be hidden again before the dispatch runs.
            if (IsVisible)
                Dispatcher.BeginInvoke(() =>
                {
                    if (IsVisible) FocusCommand();
                }, DispatcherPriority.Input);
        };
        PreviewKeyDown += OnConsoleKeyDown;
        ConsoleSuggestions.Text = "help · Tab complete · ↑/↓ history";
    }

    internal IReadOnlyList<AppLog.Entry> DisplayedEntries => _displayed;
    internal bool IsRefreshing => _refreshTimer.IsEnabled;

    public void FocusCommand() => ConsoleCommandInput.Focus();

    internal void RegisterCommand(ConsoleCommandDefinition command) => _commands.Register(command);

    private void UpdateActivity()
    {
        // On showing or resuming, a forced refresh runs first so the list is current before the
        // timer's first tick.
        if (!IsLoaded || !IsVisible) _refreshTimer.Stop();
        else
        {
            RefreshNow(true);
            if (ConsolePause.IsChecked == true) _refreshTimer.Stop(); else _refreshTimer.Start();
        }
    }

    internal void RefreshNow(bool force = false)
    {
        if (!IsLoaded || !IsVisible) return;
        bool pause = ConsolePause.IsChecked == true;
        // Timer ticks do nothing unless the filter changed or, while live, the log version moved.
        if (!force && !_filterDirty && (pause || _version == AppLog.Version)) return;
        if (!pause)
        {
            AppLog.Snapshot snapshot = AppLog.GetSnapshot();
            _snapshot = snapshot.Entries;
            _version = snapshot.Version;
        }
        AppLog.Entry[] next = _snapshot.Where(Matches).ToArray();
        // Entries are compared only by Sequence; an unchanged list skips the rebuild, so selection
        // and scrolling are left alone.
        if (!_displayed.Select(e => e.Sequence).SequenceEqual(next.Select(e => e.Sequence)))
        {
            HashSet<long> selected = ConsoleEntries.SelectedItems.Cast<AppLog.Entry>().Select(e => e.Sequence).ToHashSet();
            ScrollViewer? scroll = FindScrollViewer(ConsoleEntries);
            double offset = scroll?.VerticalOffset ?? 0;
            // The vertical offset is used as an item index. For example, offset 12.4 with 30 shown
            // entries anchors on _displayed[12].Sequence.
            long anchor = _displayed.Count == 0 ? 0 : _displayed[Math.Clamp((int)offset, 0, _displayed.Count - 1)].Sequence;
            _updating = true;
            try
            {
                _displayed = next;
                ConsoleEntries.ItemsSource = next;
                ConsoleEntries.RestoreSelection(next.Where(entry => selected.Contains(entry.Sequence)));
                if (ConsoleFollow.IsChecked == true && next.Length > 0) ConsoleEntries.ScrollIntoView(next[^1]);
                else
                {
                    // This finds the first entry at or after the anchor, so a filtered or evicted
                    // anchor lands on the next later one; with none, the list scrolls to the top.
                    int index = Array.FindIndex(next, entry => entry.Sequence >= anchor);
                    scroll?.ScrollToVerticalOffset(index >= 0 ? index : 0);
                }
            }
            finally { _updating = false; }
            UpdateDetails();
        }
        _filterDirty = false;
        ConsoleStatus.Text = $"{_displayed.Count:N0} / {_snapshot.Count:N0} entries" + (pause ? " · paused" : "")
            + (AppLog.EvictedCount > 0 ? $" · {AppLog.EvictedCount:N0} expired" : "");
    }

    private bool Matches(AppLog.Entry entry)
    {
        // Severity must match exactly; it is not a minimum level.
        if (_level.HasValue && entry.Severity != _level.Value) return false;
        // An empty search matches everything; otherwise message, source or details must contain
        // the text, ignoring case.
        return _search.Length == 0 || entry.Message.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || entry.Source.Contains(_search, StringComparison.OrdinalIgnoreCase)
            || entry.Details?.Contains(_search, StringComparison.OrdinalIgnoreCase) == true;
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        _search = ConsoleSearch.Text.Trim();
        _filterDirty = true;
        // The null check covers TextChanged firing inside InitializeComponent, before the
        // constructor assigns the timer. A running timer picks up the dirty flag within 100 ms, so
        // an immediate refresh is needed only when it is stopped.
        if (_refreshTimer != null && !_refreshTimer.IsEnabled) RefreshNow(true);
    }

    private void OnLevelChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 means all levels; index k maps to enum value k−1, so index 2 gives
        // (AppLog.Level)1.
        _level = ConsoleLevel.SelectedIndex > 0 ? (AppLog.Level)(ConsoleLevel.SelectedIndex - 1) : null;
        _filterDirty = true;
        if (_refreshTimer != null) RefreshNow(true);
    }

    private void SetLevel(string value)
    {
        // Unknown names fall back to index 0, which shows all levels.
        ConsoleLevel.SelectedIndex = value.Equals("all", StringComparison.OrdinalIgnoreCase) ? 0
            : Enum.TryParse(value, true, out AppLog.Level level) ? (int)level + 1 : 0;
    }

    private void OnPauseChanged(object sender, RoutedEventArgs e) { if (_refreshTimer != null) UpdateActivity(); }

    private void OnFollowChanged(object sender, RoutedEventArgs e)
    {
        // ConsoleEntries can be null while InitializeComponent raises this event.
        if (ConsoleEntries?.Items.Count > 0) ConsoleEntries.ScrollIntoView(ConsoleEntries.Items[^1]);
    }

    /// <summary>
    /// A positive delta means scrolling up, which stops auto-follow.
    /// </summary>
    private void OnLogMouseWheel(object sender, MouseWheelEventArgs e) { if (e.Delta > 0) ConsoleFollow.IsChecked = false; }
    private void OnLogMouseDown(object sender, MouseButtonEventArgs e)
    {
        // The walk climbs from the clicked element, so only clicks inside a scrollbar turn follow
        // off, not clicks on entries.
        for (DependencyObject? origin = e.OriginalSource as DependencyObject; origin != null; origin = VisualTreeHelper.GetParent(origin))
            if (origin is System.Windows.Controls.Primitives.ScrollBar) { ConsoleFollow.IsChecked = false; return; }
    }

    private void OnLogKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Up or Key.PageUp or Key.Home) ConsoleFollow.IsChecked = false;
    }

    private void OnEntrySelected(object sender, SelectionChangedEventArgs e) { if (!_updating) UpdateDetails(); }

    private void UpdateDetails()
    {
        var selected = ConsoleEntries.SelectedItem as AppLog.Entry;
        ConsoleDetails.Text = selected == null ? string.Empty : FormatEntry(selected);
        ConsoleDetails.Visibility = selected == null ? Visibility.Collapsed : Visibility.Visible;
        // The details pane takes 32% of the width within 180–340, so an 800-wide control gives
        // 256.
        ConsoleDetails.Width = Math.Clamp(ActualWidth * 0.32, 180, 340);
    }

    internal void ExecuteCommand(string command)
    {
        if (string.IsNullOrWhiteSpace(command)) return;
        // The command is recorded before it runs, so failed commands can also be recalled.
        _history.Add(command);
        AppLog.Info("Command", "> " + command);
        ConsoleCommandResult result = _commands.Execute(command);
        // Each non-empty line becomes its own log entry: Info on success, Warn on failure, with \r
        // trimmed from CRLF output.
        foreach (string line in result.Message.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            if (result.Success) AppLog.Info("Console", line.TrimEnd('\r')); else AppLog.Warn("Console", line.TrimEnd('\r'));
        ConsoleCommandInput.Clear();
        // On success only the first line is shown inline; the tooltip always holds the full
        // message.
        ConsoleSuggestions.Text = result.Success ? result.Message.Split('\n')[0] : result.Message;
        ConsoleSuggestions.ToolTip = result.Message;
        // While paused, the frozen snapshot does not contain the echoed lines.
        RefreshNow(true);
    }

    private void OnRun(object sender, RoutedEventArgs e) { ExecuteCommand(ConsoleCommandInput.Text); FocusCommand(); }
    private void OnCommandKeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter: ExecuteCommand(ConsoleCommandInput.Text); break;
            case Key.Up: ReplaceCommand(_history.Previous(ConsoleCommandInput.Text)); break;
            case Key.Down: ReplaceCommand(_history.Next(ConsoleCommandInput.Text)); break;
            case Key.Tab:
                // Candidates are computed once per cycle and cleared by OnCommandTextChanged when
                // the user edits the text.
                if (_completions.Length == 0) _completions = _commands.Complete(ConsoleCommandInput.Text).ToArray();
                if (_completions.Length > 0)
                {
                    // Shift adds n−1, which steps back modulo n; with n = 3 and index 0, that
                    // gives (0+2) % 3 = 2.
                    _completionIndex = (_completionIndex + (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? _completions.Length - 1 : 1)) % _completions.Length;
                    _completing = true;
                    try { ReplaceCommand(_completions[_completionIndex]); } finally { _completing = false; }
                }
                break;
            case Key.Escape: ConsoleCommandInput.Clear(); break;
            default:
                // Other keys stay unhandled so the TextBox receives them.
                return;
        }
        e.Handled = true;
    }

    private void ReplaceCommand(string text) { ConsoleCommandInput.Text = text; ConsoleCommandInput.CaretIndex = text.Length; }

    private void OnCommandTextChanged(object sender, TextChangedEventArgs e)
    {
        // _commands is null while InitializeComponent raises this event.
        if (_commands != null && !_completing)
        {
            _completions = Array.Empty<string>();
            _completionIndex = -1;
            string[] suggestions = ConsoleCommandInput.Text.Length == 0 ? Array.Empty<string>() : _commands.Complete(ConsoleCommandInput.Text).Take(5).ToArray();
            ConsoleSuggestions.Text = suggestions.Length > 0 ? string.Join("   ·   ", suggestions) : "help · Tab complete · ↑/↓ history";
            ConsoleSuggestions.ToolTip = null;
        }
    }

    private void OnConsoleKeyDown(object sender, KeyEventArgs e)
    {
        // Only Ctrl on its own counts; Ctrl+Shift combinations pass through.
        if (Keyboard.Modifiers != ModifierKeys.Control) return;
        if (e.Key == Key.F) { ConsoleSearch.Focus(); ConsoleSearch.SelectAll(); }
        else if (e.Key == Key.L) Clear();
        // Ctrl+C is only consumed when it would otherwise do nothing — a TextBox keeps its own copy.
        else if (e.Key == Key.C && e.OriginalSource is not TextBox && ConsoleEntries.IsKeyboardFocusWithin) Copy();
        else return;
        e.Handled = true;
    }

    private void Clear()
    {
        AppLog.Clear();
        _snapshot = Array.Empty<AppLog.Entry>();
        // Resetting the version makes the forced refresh fetch again; while paused, the emptied
        // snapshot stays empty.
        _version = -1;
        RefreshNow(true);
    }

    private string GetStatistics() =>
        $"Log: {AppLog.Count:N0} / {AppLog.MaxEntries:N0} entries; {AppLog.EvictedCount:N0} expired. " +
        $"View: {_displayed.Count:N0}; {(ConsolePause.IsChecked == true ? "paused" : "live")}; " +
        $"follow {(ConsoleFollow.IsChecked == true ? "on" : "off")}. Managed memory: {GC.GetTotalMemory(false) / 1048576.0:N1} MiB.";

    private static string FormatEntry(AppLog.Entry entry) => entry.Display + (string.IsNullOrWhiteSpace(entry.Details) ? string.Empty : Environment.NewLine + entry.Details);
    private string FormatEntries(IEnumerable<AppLog.Entry> entries) => string.Join(Environment.NewLine, entries.Select(FormatEntry));

    private void Copy()
    {
        try
        {
            // Selected items are sorted by Sequence so the copy follows log order, not selection
            // order. With nothing selected, every shown entry is copied.
            IEnumerable<AppLog.Entry> entries = ConsoleEntries.SelectedItems.Count > 0 ? ConsoleEntries.SelectedItems.Cast<AppLog.Entry>().OrderBy(entry => entry.Sequence) : _displayed;
            string text = FormatEntries(entries);
            if (text.Length > 0) Clipboard.SetText(text);
            ConsoleSuggestions.Text = text.Length > 0 ? "Copied to clipboard." : "No entries to copy.";
        }
        catch (Exception error) { AppLog.Warn("Console", "Could not copy console entries.", error); }
    }

    private async void OnExport(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Filter = "Log file (*.log)|*.log|Text file (*.txt)|*.txt",
            FileName = $"InRef-console-{DateTime.Now:yyyyMMdd-HHmmss}.log"
        };
        if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
        // The array is copied before the await so refreshes during the write do not change what is
        // exported.
        AppLog.Entry[] entries = _displayed.ToArray();
        try
        {
            // UTF-8 is written without a byte-order mark.
            await File.WriteAllTextAsync(dialog.FileName, FormatEntries(entries), new UTF8Encoding(false));
            ConsoleSuggestions.Text = $"Exported {entries.Length:N0} entries.";
        }
        catch (Exception error) { AppLog.Warn("Console", "Could not export console entries.", error); }
    }

    private void OnCopy(object sender, RoutedEventArgs e) => Copy();
    private void OnClear(object sender, RoutedEventArgs e) => Clear();
    private void OnHelp(object sender, RoutedEventArgs e) { ExecuteCommand("help"); FocusCommand(); }
    private void OnClose(object sender, RoutedEventArgs e) => CloseRequested?.Invoke(this, EventArgs.Empty);
    /// <summary>
    /// Dragging the handle up (negative change) grows the height, which is capped at 65% of the
    /// window height (900 if there is no window). A 1000-high window allows at most 650.
    /// </summary>
    private void OnResize(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e) =>
        Height = Math.Clamp(ActualHeight - e.VerticalChange, MinHeight, Math.Max(MinHeight, (Window.GetWindow(this)?.ActualHeight ?? 900) * 0.65));

    /// <summary>
    /// The search is depth-first and returns the first ScrollViewer found.
    /// </summary>
    private static ScrollViewer? FindScrollViewer(DependencyObject parent)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(parent, i);
            if (child is ScrollViewer viewer) return viewer;
            if (FindScrollViewer(child) is { } found) return found;
        }
        return null;
    }
}

/// <summary>
/// It exposes the base class's selection setter so a rebuilt list can reselect entries by instance.
/// </summary>
public sealed class ConsoleEntryListBox : EditorListBox
{
    internal void RestoreSelection(IEnumerable<AppLog.Entry> entries) => SetSelectedItems(entries.ToArray());
}
