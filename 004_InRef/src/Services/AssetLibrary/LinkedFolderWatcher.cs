namespace InRef.Services.AssetLibrary;

/// <summary>
/// Watches the folders that linked-folder groups mirror and reports a root once its files settle:
/// changes under one root within half a second are folded into a single callback. The callback
/// runs on a thread-pool thread.
/// </summary>
internal sealed class LinkedFolderWatcher : IDisposable
{
    private static readonly TimeSpan SettleDelay = TimeSpan.FromMilliseconds(500);
    private readonly Action<string> _onRootChanged;
    private readonly object _gate = new();
    private readonly Dictionary<string, (FileSystemWatcher Watcher, Timer Timer)> _roots = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    public LinkedFolderWatcher(Action<string> onRootChanged)
    {
        _onRootChanged = onRootChanged ?? throw new ArgumentNullException(nameof(onRootChanged));
    }

    /// <summary>Watches exactly these roots from now on; roots that no longer exist are skipped.</summary>
    public void Reset(IEnumerable<string?> roots)
    {
        var wanted = new HashSet<string>(
            (roots ?? []).Where(root => !string.IsNullOrWhiteSpace(root) && Directory.Exists(root)).Select(root => Path.GetFullPath(root!)),
            StringComparer.OrdinalIgnoreCase);
        lock (_gate)
        {
            if (_disposed)
                return;
            foreach (var stale in _roots.Keys.Where(root => !wanted.Contains(root)).ToList())
                Stop(stale);
            foreach (var root in wanted.Where(root => !_roots.ContainsKey(root)))
                Start(root);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
                return;
            _disposed = true;
            foreach (var root in _roots.Keys.ToList())
                Stop(root);
        }
    }

    private void Start(string root)
    {
        var timer = new Timer(_ => _onRootChanged(root), null, Timeout.Infinite, Timeout.Infinite);
        var watcher = new FileSystemWatcher(root) { IncludeSubdirectories = true };
        FileSystemEventHandler changed = (_, _) => timer.Change(SettleDelay, Timeout.InfiniteTimeSpan);
        watcher.Created += changed;
        watcher.Changed += changed;
        watcher.Deleted += changed;
        watcher.Renamed += (_, _) => timer.Change(SettleDelay, Timeout.InfiniteTimeSpan);
        watcher.EnableRaisingEvents = true;
        _roots.Add(root, (watcher, timer));
    }

    private void Stop(string root)
    {
        var (watcher, timer) = _roots[root];
        _roots.Remove(root);
        watcher.Dispose();
        timer.Dispose();
    }
}
