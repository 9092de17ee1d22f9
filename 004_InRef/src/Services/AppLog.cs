/*
 * Keeps recent diagnostic entries in a static ring buffer bounded both by entry count and by total
 * retained characters, evicting the oldest entries first. All state is guarded by one lock. Every
 * mutation bumps a version number and drops the cached full snapshot. Clear also bumps a
 * generation number, while sequence numbers keep rising, so readers can poll GetSnapshot with the
 * last sequence they saw and receive only newer entries.
 */
using System.Windows.Threading;

namespace InRef.Services;

/// <summary>A bounded diagnostics journal.</summary>
public static class AppLog
{
    public const int MaxSourceCharacters = 128;
    public const int MaxMessageCharacters = 4096;
    public const int MaxDetailsCharacters = 16384;
    public const int MaxRetainedCharacters = 4 * 1024 * 1024;
    private const string TruncationMarker = " … [truncated]";
    private static readonly object Gate = new();
    /// <summary>
    /// Ring storage: the oldest entry sits at _start and the next write goes to (_start + _count)
    /// modulo the length.
    /// </summary>
    private static Entry[] _history = new Entry[5000];
    private static int _start, _count, _retainedCharacters;
    private static long _sequence, _version, _generation, _evictedCount;
    private static Snapshot? _cachedSnapshot;

    /// <summary>
    /// Fields are clamped by the same Limit rules as Write. Entries made through this public
    /// constructor keep Sequence 0 and the creation time.
    /// </summary>
    public sealed class Entry(Level severity, string source, string message, string? details)
    {
        /// <summary>
        /// Overwrites the sequence and the timestamp that Write took before entering the lock.
        /// </summary>
        internal Entry(long sequence, DateTime timestampUtc, Level severity, string source, string message, string? details) : this(severity, source, message, details)
        {
            Sequence = sequence;
            TimestampUtc = timestampUtc;
        }

        private string? _display;

        public long Sequence { get; }
        public DateTime TimestampUtc { get; } = DateTime.UtcNow;
        public Level Severity { get; } = severity;
        public string Source { get; } = Limit(source, MaxSourceCharacters);
        public string Message { get; } = Limit(message, MaxMessageCharacters);
        public string? Details { get; } = details is null ? null : Limit(details, MaxDetailsCharacters);
        internal int CharacterCount => Source.Length + Message.Length + (Details?.Length ?? 0);

        /// <summary>
        /// Built on first read and then reused. CompareExchange lets racing readers all get the one
        /// stored string. Time is shown in local time.
        /// </summary>
        public string Display =>
            Volatile.Read(ref _display) ??
            Interlocked.CompareExchange(ref _display, $"[{TimestampUtc.ToLocalTime():HH:mm:ss.fff}] [{Severity switch
            {
                Level.Trace => "TRC",
                Level.Info => "INF",
                Level.Warn => "WRN",
                Level.Error => "ERR",
                _ => "UNK"
            }}] {Source}: {Message}", null) ?? _display!;
    }

    public enum Level { Trace, Info, Warn, Error }

    public sealed class Snapshot
    {
        internal Snapshot(Entry[] entries, long version, long generation, long lastSequence, long oldestSequence, long evictedCount, int capacity, int count, int retainedCharacterCount)
        {
            Entries = Array.AsReadOnly(entries);
            Version = version; Generation = generation; LastSequence = lastSequence; OldestSequence = oldestSequence;
            EvictedCount = evictedCount; Capacity = capacity; Count = count; RetainedCharacterCount = retainedCharacterCount;
        }
        public IReadOnlyList<Entry> Entries { get; }
        public long Version { get; }
        public long Generation { get; }
        public long LastSequence { get; }
        public long OldestSequence { get; }
        public long EvictedCount { get; }
        public long DroppedCount => EvictedCount;
        public int Capacity { get; }
        public int Count { get; }
        public int RetainedCharacterCount { get; }
        public int CharacterCapacity => MaxRetainedCharacters;
    }

    public static IReadOnlyList<Entry> Entries => GetSnapshot().Entries;
    public static int Count { get { lock (Gate) return _count; } }
    public static long Version { get { lock (Gate) return _version; } }
    public static long EvictedCount { get { lock (Gate) return _evictedCount; } }
    /// <summary>Backwards-compatible name for entries overwritten in the bounded ring.</summary>
    public static long DroppedCount => EvictedCount;

    public static int MaxEntries
    {
        get { lock (Gate) return _history.Length; }
        set
        {
            // Rejected values throw before the lock is taken, so the buffer is left unchanged.
            if (value is < 1 or > 100_000) throw new ArgumentOutOfRangeException(nameof(value), "Log capacity must be between 1 and 100,000 entries.");
            lock (Gate)
            {
                if (value == _history.Length) return;
                while (_count > value) EvictOldest();
                var next = new Entry[value];
                for (var i = 0; i < _count; i++) next[i] = _history[(_start + i) % _history.Length]!;
                _history = next; _start = 0; Changed();
            }
        }
    }

    public static void Initialize(Dispatcher dispatcher)
    {
        // The dispatcher is only checked for null, then an Info entry is written.
        _ = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        Info("App", "Logging initialized.");
    }

    public static void Clear()
    {
        lock (Gate)
        {
            // _sequence is not reset, so entries written after a clear keep numbering on from the
            // previous ones.
            Array.Clear(_history); _start = _count = _retainedCharacters = 0; _evictedCount = 0L; _generation++; Changed();
        }
    }

    public static Snapshot GetSnapshot(long afterSequence = 0)
    {
        lock (Gate)
        {
            // Only full reads are cached, and a cached snapshot stays valid until the next Changed
            // call.
            if (afterSequence <= 0 && _cachedSnapshot is not null) return _cachedSnapshot;
            var oldest = _count == 0 ? _sequence + 1 : _history[_start]!.Sequence;
            // Sequences in the buffer are consecutive, so index i holds oldest + i. Example:
            // entries 10 to 14 with afterSequence 12 skip 3 and return 13 and 14. afterSequence 14
            // or more returns nothing, and below 10 returns all.
            var skip = afterSequence < oldest ? 0 : afterSequence >= _sequence ? _count : (int)Math.Min(_count, afterSequence - oldest + 1);
            var entries = new Entry[_count - skip];
            for (var i = skip; i < _count; i++) entries[i - skip] = _history[(_start + i) % _history.Length]!;
            var snapshot = new Snapshot(entries, _version, _generation, _sequence, oldest, _evictedCount, _history.Length, _count, _retainedCharacters);
            if (afterSequence <= 0) _cachedSnapshot = snapshot;
            return snapshot;
        }
    }

    public static string GetSnapshotText(int maxLines = 2000)
    {
        var snapshot = GetSnapshot().Entries;
        // At least the newest entry is kept. Details go on extra lines, so the text can hold more
        // than maxLines lines.
        var first = Math.Max(0, snapshot.Count - Math.Max(1, maxLines));
        var builder = new System.Text.StringBuilder((snapshot.Count - first) * 96);
        for (var i = first; i < snapshot.Count; i++)
        {
            builder.AppendLine(snapshot[i].Display);
            if (!string.IsNullOrEmpty(snapshot[i].Details)) builder.AppendLine(snapshot[i].Details);
        }
        return builder.ToString();
    }

    public static void Trace(string source, string message) => Write(Level.Trace, source, message);
    public static void Info(string source, string message) => Write(Level.Info, source, message);
    public static void Warn(string source, string message, Exception? ex = null) => Write(Level.Warn, source, message, ex?.ToString());
    public static void Error(string source, string message, Exception? ex = null) => Write(Level.Error, source, message, ex?.ToString());

    public static void Write(Level severity, string source, string message, string? details = null)
    {
        source = Limit(source, MaxSourceCharacters); message = Limit(message, MaxMessageCharacters); details = details is null ? null : Limit(details, MaxDetailsCharacters);
        var timestamp = DateTime.UtcNow;
        var characters = source.Length + message.Length + (details?.Length ?? 0);
        lock (Gate)
        {
            while (_count > 0 && (_count == _history.Length || _retainedCharacters + characters > MaxRetainedCharacters)) EvictOldest();
            // Pre-increment makes the first sequence 1. That keeps afterSequence 0 meaning
            // everything.
            _history[(_start + _count) % _history.Length] = new(_sequence += 1, timestamp, severity, source, message, details);
            _count++; _retainedCharacters += characters; Changed();
        }
    }

    private static void EvictOldest()
    {
        // Caller holds the lock and guarantees _count > 0. Clearing the slot lets the evicted
        // entry be collected.
        _retainedCharacters -= _history[_start]!.CharacterCount;
        _history[_start] = null!;
        _start = (_start + 1) % _history.Length; _count--; _evictedCount++;
    }

    private static void Changed()
    {
        _version++;
        _cachedSnapshot = null;
    }

    private static string Limit(string text, int capacity)
    {
        // Null and empty both become an empty string.
        if (string.IsNullOrEmpty(text)) return string.Empty;
        if (text.Length <= capacity) return text;
        var length = capacity - TruncationMarker.Length;
        // Truncated output is exactly capacity characters, marker included. At 128 that keeps 114
        // characters, or 113 if the cut would split a surrogate pair.
        if (char.IsHighSurrogate(text[length - 1])) length--;
        return string.Concat(text.AsSpan(0, length), TruncationMarker.AsSpan());
    }
}
