/*
 * Tracks ongoing status activities and exposes the single one the status bar should show. Begin
 * adds an entry and returns a handle. The handle's Report, SetIndeterminate and UpdateText change
 * fields of that entry, and Dispose removes it. After each change the tracker picks the current
 * activity under its lock: the highest priority first, then the most recently begun.
 * ActivityChanged is raised only when that snapshot actually differs, and it is raised outside the
 * lock.
 */
namespace InRef.Systems.Shell.Application;

public sealed record EditorStatusActivitySnapshot(
    long Id,
    string Message,
    string Detail,
    EditorStatusActivityPriority Priority,
    bool IsIndeterminate,
    double Progress);

public sealed class EditorStatusActivityTracker
{
    private readonly object _gate = new();
    private readonly Dictionary<long, Entry> _entries = [];
    private long _nextId;
    /// <summary>
    /// A cached immutable snapshot, so Current never exposes a mutable Entry.
    /// </summary>
    private EditorStatusActivitySnapshot? _current;

    public event EventHandler? ActivityChanged;

    public EditorStatusActivitySnapshot? Current
    {
        get { lock (_gate) return _current; }
    }

    public EditorStatusActivityHandle Begin(
        string message,
        EditorStatusActivityPriority priority = EditorStatusActivityPriority.Normal,
        bool isIndeterminate = true,
        double progress = 0,
        string? detail = null)
    {
        // The entry is built before taking the lock, which is why the id comes from an atomic
        // increment rather than a locked counter.
        var entry = new Entry
        {
            Id = Interlocked.Increment(ref _nextId),
            Priority = priority,
            Message = NormalizeMessage(message),
            Detail = (detail ?? string.Empty).Trim(),
            IsIndeterminate = isIndeterminate,
            Progress = ClampProgress(progress)
        };

        var changed = false;
        lock (_gate)
        {
            _entries[entry.Id] = entry;
            changed = RefreshCurrentLocked();
        }
        if (changed)
        {
            RaiseActivityChanged();
        }

        return new EditorStatusActivityHandle(this, entry.Id);
    }

    internal void Report(long id, double progress, string? message, string? detail)
    {
        Update(id, isIndeterminate: false, progress, message, detail);
    }

    internal void SetIndeterminate(long id, string? message, string? detail)
    {
        Update(id, isIndeterminate: true, progress: null, message, detail);
    }

    internal void UpdateText(long id, string? message, string? detail)
    {
        Update(id, isIndeterminate: null, progress: null, message, detail);
    }

    internal void Complete(long id)
    {
        var changed = false;
        lock (_gate)
        {
            if (_entries.Remove(id))
            {
                changed = RefreshCurrentLocked();
            }
        }
        if (changed)
        {
            RaiseActivityChanged();
        }
    }

    /// <summary>
    /// A null argument leaves that field untouched. Report sets only progress and clears the
    /// indeterminate flag. SetIndeterminate keeps the last progress value, and UpdateText keeps
    /// both.
    /// </summary>
    private void Update(long id, bool? isIndeterminate, double? progress, string? message, string? detail)
    {
        var changed = false;
        lock (_gate)
        {
            if (!_entries.TryGetValue(id, out var entry))
            {
                // Updates for a completed or unknown id are ignored silently and raise no event.
                return;
            }
            if (message is not null)
            {
                entry.Message = NormalizeMessage(message);
            }
            if (detail is not null)
            {
                entry.Detail = detail.Trim();
            }
            if (isIndeterminate is not null)
            {
                entry.IsIndeterminate = isIndeterminate.Value;
            }
            if (progress is not null)
            {
                entry.Progress = ClampProgress(progress.Value);
            }
            // Changing an entry that is not the highest-ranked one leaves the snapshot equal, so
            // no event is raised.
            changed = RefreshCurrentLocked();
        }
        if (changed)
        {
            RaiseActivityChanged();
        }
    }

    private void RaiseActivityChanged()
    {
        var handlers = ActivityChanged;
        if (handlers is null)
        {
            return;
        }
        foreach (var handler in handlers.GetInvocationList().Cast<EventHandler>())
        {
            try
            {
                handler(this, EventArgs.Empty);
            }
            catch
            {
                // Status activity must not take down host progress reporting.
            }
        }
    }

    private bool RefreshCurrentLocked()
    {
        // Enum values are compared by their underlying number. Two entries of equal priority with
        // ids 3 and 7 give entry 7.
        var next = _entries.Values
            .OrderByDescending(entry => entry.Priority)
            .ThenByDescending(entry => entry.Id)
            .Select(entry => entry.Snapshot())
            .FirstOrDefault();
        // Record equality compares every field, so any change to message, detail, flag or progress
        // of the shown entry counts. Both null counts as equal.
        if (Equals(_current, next))
        {
            return false;
        }
        _current = next;
        return true;
    }

    private static string NormalizeMessage(string? message)
    {
        // Blank or null messages show as "Working"; other messages are trimmed.
        return string.IsNullOrWhiteSpace(message) ? "Working" : message.Trim();
    }

    private static double ClampProgress(double value)
    {
        // NaN and infinities become 0, and other values are clamped to the range 0 to 1: 1.5
        // becomes 1, and -0.2 becomes 0.
        return double.IsFinite(value) ? Math.Clamp(value, 0, 1) : 0;
    }

    /// <summary>
    /// Mutable, but it is only read or written while the tracker's gate is held.
    /// </summary>
    private sealed class Entry
    {
        public required long Id { get; init; }
        public required EditorStatusActivityPriority Priority { get; init; }
        public string Message { get; set; } = string.Empty;
        public string Detail { get; set; } = string.Empty;
        public bool IsIndeterminate { get; set; }
        public double Progress { get; set; }

        public EditorStatusActivitySnapshot Snapshot()
        {
            return new EditorStatusActivitySnapshot(Id, Message, Detail, Priority, IsIndeterminate, Progress);
        }
    }
}

public sealed class EditorStatusActivityHandle : IDisposable
{
    private EditorStatusActivityTracker? _owner;
    private readonly long _id;

    internal EditorStatusActivityHandle(EditorStatusActivityTracker owner, long id)
    {
        _owner = owner;
        _id = id;
    }

    public void Report(double progress, string? message = null, string? detail = null)
    {
        // After Dispose the owner is null, so reports through a finished handle do nothing.
        Volatile.Read(ref _owner)?.Report(_id, progress, message, detail);
    }

    public void SetIndeterminate(string? message = null, string? detail = null)
    {
        Volatile.Read(ref _owner)?.SetIndeterminate(_id, message, detail);
    }

    public void UpdateText(string? message = null, string? detail = null)
    {
        Volatile.Read(ref _owner)?.UpdateText(_id, message, detail);
    }

    public void Dispose()
    {
        // Exchange ensures Complete runs at most once, even if Dispose is called repeatedly or
        // concurrently.
        Interlocked.Exchange(ref _owner, null)?.Complete(_id);
    }
}
