/*
 * Keeps at most one process-wide timing session in a single field. Start swaps in a fresh session.
 * Measure captures whichever session is current and returns a Scope, whose Dispose enqueues the
 * stage, its start offset and its duration. Stop detaches the session atomically and returns a
 * snapshot of its samples.
 */
using System.Collections.Concurrent;
using System.Diagnostics;

namespace InRef.Services;

/// <summary>
/// Optional, zero-cost-by-default instrumentation for one cold pointer action.
/// A test intentionally starts and stops one session; normal rendering never
/// allocates a sample unless that diagnostic session is active.
/// </summary>
internal static class ColdStrokeTiming
{
    private static Session? _session;

    internal static void Start() => Volatile.Write(ref _session, new());

    /// <summary>
    /// Exchange hands the samples to exactly one caller: a second Stop returns an empty list.
    /// Scopes still holding a detached session enqueue into it, but those samples are never
    /// returned.
    /// </summary>
    internal static IReadOnlyList<Sample> Stop() =>
        Interlocked.Exchange(ref _session, null)?.Samples.ToArray() ?? Array.Empty<Sample>();

    /// <summary>
    /// The session is captured when the scope is created, so a scope opened before Start records
    /// nothing even if Start runs before it is disposed.
    /// </summary>
    internal static Scope Measure(string stage, double minimumMilliseconds = 0)
    {
        Session? session = Volatile.Read(ref _session);
        return new(session, stage, minimumMilliseconds);
    }

    internal sealed record Sample(string Stage, double StartMs, double ElapsedMs);

    internal sealed class Session
    {
        internal readonly long Started = Stopwatch.GetTimestamp();
        /// <summary>
        /// A concurrent queue lets scopes on different threads enqueue into the same session.
        /// </summary>
        internal readonly ConcurrentQueue<Sample> Samples = new();
    }

    internal readonly struct Scope : IDisposable
    {
        private readonly Session? _session;
        private readonly string _stage;
        private readonly long _started;
        private readonly double _minimumMilliseconds;
        internal Scope(Session? session, string stage, double minimumMilliseconds)
        {
            _session = session;
            _stage = stage;
            // The timestamp is read only when a session exists.
            _started = session == null ? 0 : Stopwatch.GetTimestamp();
            _minimumMilliseconds = minimumMilliseconds;
        }
        public void Dispose()
        {
            Session? session = _session;
            if (session == null) return;
            double elapsed = Stopwatch.GetElapsedTime(_started).TotalMilliseconds;
            // Durations below the threshold are dropped; for example, a minimum of 2 drops a 1.5
            // ms stage. The default of 0 keeps every stage.
            if (elapsed < _minimumMilliseconds) return;
            // StartMs is the scope's start measured from the session's start, not from when
            // Dispose runs.
            double atMs = Stopwatch.GetElapsedTime(session.Started, _started).TotalMilliseconds;
            session.Samples.Enqueue(new Sample(_stage, atMs, elapsed));
        }
    }
}
