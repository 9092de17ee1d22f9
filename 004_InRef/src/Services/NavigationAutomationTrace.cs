/*
 * Records what the visual tree and the existing UI Automation peers look like during the first
 * render passes after a user's first mouse wheel turn or button press, so the two can be compared
 * over time. The first input arms a time-limited capture window. Dispatcher hooks and
 * LayoutUpdated then take snapshots before a MediaContext render operation, after its first layout
 * pass and after it completes. Each snapshot walks both trees and stores only the differences from
 * the previous snapshot. Disposing detaches all handlers and writes the collected snapshots as an
 * indented JSON file.
 */
using System.Reflection;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Services;

// Passive navigation automation evidence. Enable with INREF_TRACE_NAVIGATION_AUTOMATION=1.
// It writes a JSON report beside the navigation report.
internal sealed class NavigationAutomationTrace : IDisposable
{
    /// <summary>
    /// Private delegate field of a dispatcher operation, used to find which type queued it. If the
    /// field is absent this is null, and render-operation snapshots never start.
    /// </summary>
    private static readonly FieldInfo? OperationMethod = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly string[] CacheFields = ["_name", "_itemStatus", "_isOffscreen", "_isEnabled", "_boundingRectangle", "_children", "_childrenValid", "_ancestorsInvalid", "_invalidated"];
    /// <summary>
    /// Maps each cached peer field name to its FieldInfo, or to null when AutomationPeer has no
    /// such private field.
    /// </summary>
    private static readonly Dictionary<string, FieldInfo?> PeerFields = CacheFields.ToDictionary(name => name, name => typeof(AutomationPeer).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic));
    /// <summary>
    /// Capture limits: at most 96 snapshots, 16,000 visited nodes per tree walk, and 650 ms after
    /// the first input.
    /// </summary>
    private const int MaximumSnapshots = 96;
    private const int MaximumNodes = 16_000;
    private const double CaptureMilliseconds = 650;
    private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

    private readonly Window _host;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    /// <summary>
    /// Reference equality keeps IDs distinct even for objects that override Equals. IDs stay stable
    /// across snapshots, so Diff can match entries.
    /// </summary>
    private readonly Dictionary<DependencyObject, int> _elementIds = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<AutomationPeer, int> _peerIds = new(ReferenceEqualityComparer.Instance);
    private readonly List<Snapshot> _snapshots = [];
    private readonly string _path;
    private readonly bool _wheelOnly;
    /// <summary>
    /// State from the last successful snapshot. It starts empty, so the first snapshot reports
    /// every entry as added.
    /// </summary>
    private Dictionary<int, ElementState> _previousElements = [];
    private Dictionary<int, PeerState> _previousPeers = [];
    /// <summary>
    /// The render operation currently being traced; only its completion ends the trace cycle.
    /// </summary>
    private DispatcherOperation? _renderOperation;
    private double? _firstInputAt;
    private bool _capturing;
    private bool _layoutCaptured;
    private string? _error;

    private NavigationAutomationTrace(Window host, string path, bool wheelOnly)
    {
        _host = host;
        _path = path;
        _wheelOnly = wheelOnly;
        // handledEventsToo makes the first wheel turn count even when a control has already
        // handled it.
        host.AddHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnFirstWheel), handledEventsToo: true);
        if (!wheelOnly) host.AddHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnFirstPress), handledEventsToo: true);
        host.LayoutUpdated += OnLayoutUpdated;
        host.Dispatcher.Hooks.OperationStarted += OnOperationStarted;
        host.Dispatcher.Hooks.OperationCompleted += OnOperationCompleted;
    }

    internal static NavigationAutomationTrace? Start(Window host, string reportPath, bool wheelOnly)
    {
        // Tracing is off unless the variable is exactly "1"; callers get null and must tolerate
        // it.
        if (Environment.GetEnvironmentVariable("INREF_TRACE_NAVIGATION_AUTOMATION") != "1") return null;
        return new NavigationAutomationTrace(host, reportPath + ".automation.json", wheelOnly);
    }

    /// <summary>
    /// Captures are allowed only after arming, outside another capture, before any error, under the
    /// snapshot cap and within 650 ms of the first input.
    /// </summary>
    private bool CanCapture => _firstInputAt is { } at && !_capturing && _error is null && _snapshots.Count < MaximumSnapshots && _clock.Elapsed.TotalMilliseconds - at <= CaptureMilliseconds;
    private void OnFirstWheel(object sender, MouseWheelEventArgs args) => Arm("first-wheel");
    private void OnFirstPress(object sender, MouseButtonEventArgs args) => Arm("first-press");

    private void Arm(string phase)
    {
        // Only the first qualifying input arms the trace; later inputs do nothing.
        if (_firstInputAt is not null) return;
        _firstInputAt = _clock.Elapsed.TotalMilliseconds;
        Capture(phase);
    }

    private void OnOperationStarted(object? _, DispatcherHookEventArgs args)
    {
        // Keeps only Render-priority operations whose delegate is declared on a type named
        // MediaContext. Any other operation, or a missing _method field, is ignored.
        if (!CanCapture || args.Operation.Priority != DispatcherPriority.Render || OperationMethod?.GetValue(args.Operation) is not Delegate method || method.Method.DeclaringType?.Name != "MediaContext") return;
        _renderOperation = args.Operation;
        _layoutCaptured = false;
        Capture("before-render-operation");
    }

    private void OnLayoutUpdated(object? sender, EventArgs args)
    {
        // Takes one layout snapshot per traced render operation; _layoutCaptured is reset when the
        // next one starts.
        if (_renderOperation is null || _layoutCaptured || !CanCapture) return;
        _layoutCaptured = true;
        Capture("layout-updated-before-automation");
    }

    private void OnOperationCompleted(object? _, DispatcherHookEventArgs args)
    {
        if (!ReferenceEquals(_renderOperation, args.Operation)) return;
        // _renderOperation is cleared even when the window has closed, so later layout passes are
        // not tied to a finished operation.
        if (CanCapture) Capture("after-render-operation");
        _renderOperation = null;
    }

    private void Capture(string phase)
    {
        // Stops nested captures triggered from hooks while a walk is running, and stops all
        // captures after the first failure.
        if (_capturing || _error is not null) return;
        _capturing = true;
        var at = _clock.Elapsed.TotalMilliseconds;
        var started = Stopwatch.GetTimestamp();
        try
        {
            var elements = new Dictionary<int, ElementState>();
            var peers = new Dictionary<int, PeerState>();
            var roots = new List<RootState>();
            var visualPending = new Stack<(DependencyObject Element, int ParentId)>();
            var peerPending = new Queue<AutomationPeer>();
            var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            var visitedPeers = new HashSet<AutomationPeer>(ReferenceEqualityComparer.Instance);
            foreach (var source in PresentationSource.CurrentSources.OfType<PresentationSource>())
            {
                // Skips presentation sources owned by other dispatchers; a source that is not an
                // HwndSource is recorded with handle 0.
                if (!ReferenceEquals(source.Dispatcher, _host.Dispatcher) || source.RootVisual is not { } root) continue;
                roots.Add(new(source.GetType().Name, (source as System.Windows.Interop.HwndSource)?.Handle.ToInt64() ?? 0, ElementId(root)));
                visualPending.Push((root, 0));
            }
            // The host is pushed last, so it is walked first. The visited set drops it when it is
            // also a source's root visual.
            visualPending.Push((_host, 0));
            while (visualPending.Count > 0 && visited.Count < MaximumNodes)
            {
                var (element, parentId) = visualPending.Pop();
                if (!visited.Add(element)) continue;
                var id = ElementId(element);
                if (element is FrameworkElement frameworkElement)
                {
                    var offset = VisualTreeHelper.GetOffset(frameworkElement);
                    // Offset is relative to the parent visual. Sizes are rounded to 3 decimals, so
                    // differences below 0.001 never show up as changes.
                    elements[id] = new(id, parentId, frameworkElement.GetType().Name, frameworkElement.Name, frameworkElement.Visibility.ToString(), frameworkElement.IsVisible, frameworkElement.IsEnabled, Math.Round(offset.X, 3), Math.Round(offset.Y, 3), Math.Round(frameworkElement.ActualWidth, 3), Math.Round(frameworkElement.ActualHeight, 3), Limit(frameworkElement is TextBlock text ? text.Text : frameworkElement is ContentControl { Content: string content } ? content : null), frameworkElement.DataContext?.GetType().Name);
                }
                // Only peers that already exist are queued; FromElement does not create one.
                if (element is UIElement ui && UIElementAutomationPeer.FromElement(ui) is { } peer) peerPending.Enqueue(peer);
                // Children are pushed in reverse, so they pop in index order and the walk is
                // depth-first from the first child.
                for (var index = VisualTreeHelper.GetChildrenCount(element) - 1; index >= 0; index--) visualPending.Push((VisualTreeHelper.GetChild(element, index), id));
            }

            while (peerPending.Count > 0 && visitedPeers.Count < MaximumNodes)
            {
                var peer = peerPending.Dequeue();
                if (!visitedPeers.Add(peer)) continue;
                // Reads the private cached child list instead of calling GetChildren, so no
                // children are built. A null list means no cache.
                var peerChildren = Read(peer, "_children") as List<AutomationPeer>;
                if (peerChildren is not null) foreach (var child in peerChildren) peerPending.Enqueue(child);
                // Owner 0 means the peer has no UIElement owner.
                var owner = peer is UIElementAutomationPeer uiPeer ? ElementId(uiPeer.Owner) : 0;
                var id = PeerId(peer);
                // Child IDs are assigned here, even for children not yet visited. Missing fields,
                // or values of another type, become null.
                peers[id] = new(id, peer.GetType().Name, owner, Limit(Read(peer, "_name") as string), Limit(Read(peer, "_itemStatus") as string), Read(peer, "_isOffscreen") as bool?, Read(peer, "_isEnabled") as bool?, Read(peer, "_boundingRectangle")?.ToString(), peerChildren is not null ? string.Join(",", peerChildren.Select(PeerId)) : null, Read(peer, "_childrenValid") as bool?, Read(peer, "_ancestorsInvalid") as bool?, Read(peer, "_invalidated") as bool?);
            }

            var elementChanges = Diff(_previousElements, elements);
            var peerChanges = Diff(_previousPeers, peers);
            // Truncated is true when either walk stopped at the node cap with items still pending.
            // Arm always sets _firstInputAt before any capture can run.
            _snapshots.Add(new(phase, at, at - _firstInputAt!.Value, Stopwatch.GetElapsedTime(started).TotalMilliseconds, elements.Count, peers.Count, visualPending.Count > 0 || peerPending.Count > 0, roots, elementChanges, peerChanges));
            _previousElements = elements;
            _previousPeers = peers;
        }
        catch (Exception exception)
        {
            // Keeps the error text for the report; every later capture is then skipped.
            _error = exception.ToString();
        }
        finally
        {
            _capturing = false;
        }
    }

    private int ElementId(DependencyObject element)
    {
        // IDs are sequential from 1, leaving 0 free for "no parent" or "no owner". Example: the
        // first three new elements get 1, 2 and 3.
        if (!_elementIds.TryGetValue(element, out var id)) _elementIds.Add(element, id = _elementIds.Count + 1);
        return id;
    }

    private int PeerId(AutomationPeer peer)
    {
        if (!_peerIds.TryGetValue(peer, out var id)) _peerIds.Add(peer, id = _peerIds.Count + 1);
        return id;
    }

    private static object? Read(AutomationPeer peer, string field) => PeerFields[field] is { } value ? value.GetValue(peer) : null;
    /// <summary>
    /// Example: a 200-character string keeps its first 160 characters; null stays null.
    /// </summary>
    private static string? Limit(string? value) => value?.Length > 160 ? value[..160] : value;

    /// <summary>
    /// Record equality compares field values. Example: before {1:A, 2:B}, after {1:A2, 3:C} gives
    /// (1, A, A2), (3, null, C) and (2, B, null); entries that did not change are left out.
    /// </summary>
    private static List<Change<T>> Diff<T>(Dictionary<int, T> before, Dictionary<int, T> after) where T : class
    {
        var changes = new List<Change<T>>();
        foreach (var (id, value) in after)
            if (!before.TryGetValue(id, out var old) || !Equals(old, value)) changes.Add(new(id, old, value));
        foreach (var (id, value) in before)
            if (!after.ContainsKey(id)) changes.Add(new(id, value, null));
        return changes;
    }

    public void Dispose()
    {
        // A new delegate with the same target and method equals the one that was added, so this
        // removes it.
        _host.RemoveHandler(Mouse.PreviewMouseWheelEvent, new MouseWheelEventHandler(OnFirstWheel));
        if (!_wheelOnly) _host.RemoveHandler(Mouse.PreviewMouseDownEvent, new MouseButtonEventHandler(OnFirstPress));
        _host.LayoutUpdated -= OnLayoutUpdated;
        _host.Dispatcher.Hooks.OperationStarted -= OnOperationStarted;
        _host.Dispatcher.Hooks.OperationCompleted -= OnOperationCompleted;
        // Creates the report directory if needed, then overwrites any existing report file.
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, JsonSerializer.Serialize(new
        {
            Note = "Passive visual and existing automation peer cache differences, not intercepted UIA events. No peers or UIA subscriptions are created. Snapshot cost perturbs timing; use untraced runs for acceptance.",
            FirstInputAtMilliseconds = _firstInputAt,
            TriggerMode = _wheelOnly ? "first-wheel" : "first-wheel-or-press",
            ObservedPeerCacheFields = PeerFields.Where(field => field.Value is null).Select(field => field.Key).ToArray(),
            Error = _error,
            Snapshots = _snapshots
        }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Describes a presentation source root and the element ID of its root visual.
    /// </summary>
    private sealed record RootState(string Type, long Handle, int ElementId);
    private sealed record ElementState(int Id, int ParentId, string Type, string? Name, string Visibility, bool IsVisible, bool IsEnabled, double X, double Y, double Width, double Height, string? Text, string? DataContextType);
    private sealed record PeerState(int Id, string Type, int OwnerId, string? Name, string? ItemStatus, bool? IsOffscreen, bool? IsEnabled, string? BoundingRectangle, string? Children, bool? ChildrenValid, bool? AncestorsInvalid, bool? Invalidated);
    /// <summary>
    /// A null Before means the entry appeared; a null After means it disappeared.
    /// </summary>
    private sealed record Change<T>(int Id, T? Before, T? After) where T : class;
    /// <summary>
    /// Times are in milliseconds; ElementCount and PeerCount cover the whole walk, not just the
    /// changes.
    /// </summary>
    private sealed record Snapshot(string Phase, double AtMs, double SinceFirstInputMs, double SnapshotCostMs, int ElementCount, int PeerCount, bool Truncated, IReadOnlyList<RootState> Roots, IReadOnlyList<Change<ElementState>> ElementChanges, IReadOnlyList<Change<PeerState>> PeerChanges);
}
