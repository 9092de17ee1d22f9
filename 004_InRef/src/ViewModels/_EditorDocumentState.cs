/*
 * Keeps the recent-files list in user preferences and an observable menu collection in step. Paths
 * are stored absolute, deduplicated ignoring case, and capped at 20, newest first. Add and Remove
 * rewrite the preferences and rebuild the collection without probing the disk.
 * RecentFileValidationCoordinator checks file existence on the thread pool and posts the pruned
 * list back to the dispatcher. A pruned result is published only if its generation is still
 * current and the preference list still equals the snapshot it was computed from.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace InRef.ViewModels;

internal static class RecentFileStore
{
    /// <summary>
    /// Upper bound on stored entries, enforced by both Add and NormalizeCandidates.
    /// </summary>
    private const int MaxRecentFiles = 20;

    /// <summary>
    /// Rewrites the preference list in normalized form, saving only when it differs, then rebuilds
    /// target and calls onChanged. With pruneMissing it also probes each kept path with File.Exists
    /// on the calling thread. Any exception ends the call silently, and onChanged then does not
    /// run.
    /// </summary>
    public static void Refresh(
        ObservableCollection<RecentFileEntry> target,
        bool pruneMissing,
        Action onChanged)
    {
        try
        {
            var source = InRef.Services.UserPreferencesService.Current.RecentFiles ?? new List<string>();
            var filtered = NormalizeCandidates(source, pruneMissing, File.Exists);
            // Equal counts mean no entry was dropped, so the lists line up by index. The pairwise
            // compare then catches rewrites such as a relative or padded path becoming absolute.
            // Example: "a.inref" and "A.INREF" in one folder collapse to one entry, the counts
            // differ, and the list is saved.
            var changed = source.Count != filtered.Count;
            if (!changed)
            {
                for (var i = 0; i < filtered.Count; i++)
                {
                    if (!string.Equals(NormalizePath(source[i]) ?? string.Empty, filtered[i], StringComparison.OrdinalIgnoreCase))
                    {
                        changed = true;
                        break;
                    }
                }
            }

            if (changed)
            {
                InRef.Services.UserPreferencesService.Current.RecentFiles = filtered;
                InRef.Services.UserPreferencesService.Save();
            }

            target.Clear();
            foreach (var path in filtered)
            {
                target.Add(new RecentFileEntry(path));
            }

            onChanged();
        }
        catch
        {
        }
    }

    public static string[] SnapshotPreferencePaths()
    {
        // Copies the list into an array, so background validation works on a fixed snapshot rather
        // than the live list.
        return (InRef.Services.UserPreferencesService.Current.RecentFiles ?? new List<string>()).ToArray();
    }

    /// <summary>
    /// Returns false and changes nothing when the current preferences no longer match the snapshot
    /// the result came from. Returns true without writing when the capped result already equals the
    /// current list. Otherwise it saves the result and rebuilds target.
    /// </summary>
    public static bool TryPublishValidated(
        ObservableCollection<RecentFileEntry> target,
        IReadOnlyList<string> sourceSnapshot,
        IReadOnlyList<string> validated,
        Action onChanged)
    {
        // Both sides are normalized without probing, so differences of case, duplicates or
        // relative form do not count as an intervening edit.
        var current = NormalizeCandidates(
            InRef.Services.UserPreferencesService.Current.RecentFiles ?? new List<string>(),
            false,
            _ => true);
        var source = NormalizeCandidates(sourceSnapshot, false, _ => true);
        if (!current.SequenceEqual(source, StringComparer.OrdinalIgnoreCase))
        {
            // A Add/Remove ran while validation was suspended. Its completion
            // owns the new authoritative state; discarding this older result
            // makes last-user-action-wins hold deterministically.
            return false;
        }

        var validatedTop = validated.Take(MaxRecentFiles).ToList();
        if (current.SequenceEqual(validatedTop, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        InRef.Services.UserPreferencesService.Current.RecentFiles = validatedTop;
        InRef.Services.UserPreferencesService.Save();
        target.Clear();
        foreach (var path in validatedTop)
        {
            target.Add(new RecentFileEntry(path));
        }

        onChanged();
        return true;
    }

    /// <summary>
    /// Moves path to the front by removing every entry equal to it after normalization, ignoring
    /// case, then inserting it and cutting the list to 20. Example: [B, A, C] plus a, in a
    /// different case, becomes [a, B, C]. Blank or unnormalizable paths are ignored, and failures
    /// are swallowed.
    /// </summary>
    public static void Add(
        ObservableCollection<RecentFileEntry> target,
        string path,
        Action onChanged)
    {
        var fullPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        try
        {
            // A missing list is replaced by a new one, which is then stored back.
            var recentFiles = InRef.Services.UserPreferencesService.Current.RecentFiles
                ?? new List<string>();
            recentFiles.RemoveAll(candidate =>
                string.Equals(NormalizePath(candidate) ?? candidate, fullPath, StringComparison.OrdinalIgnoreCase));
            recentFiles.Insert(0, fullPath);
            if (recentFiles.Count > MaxRecentFiles)
            {
                recentFiles.RemoveRange(MaxRecentFiles, recentFiles.Count - MaxRecentFiles);
            }

            InRef.Services.UserPreferencesService.Current.RecentFiles = recentFiles;
            InRef.Services.UserPreferencesService.Save();
            // Pruning can touch removable/network storage. Command execution
            // must stop at canonical preference publication; the coordinator
            // then validates without blocking the next command transaction.
            Refresh(target, false, onChanged);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops every entry equal to path after normalization, ignoring case, then rebuilds target
    /// from the preferences.
    /// </summary>
    public static void Remove(
        ObservableCollection<RecentFileEntry> target,
        string path,
        Action onChanged)
    {
        var fullPath = NormalizePath(path);
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        try
        {
            var recentFiles = InRef.Services.UserPreferencesService.Current.RecentFiles
                ?? new List<string>();
            recentFiles.RemoveAll(candidate =>
                string.Equals(NormalizePath(candidate) ?? candidate, fullPath, StringComparison.OrdinalIgnoreCase));
            InRef.Services.UserPreferencesService.Current.RecentFiles = recentFiles;
            InRef.Services.UserPreferencesService.Save();
            // Removal never requires another filesystem probe.
            Refresh(target, false, onChanged);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the trimmed path made absolute, or null when it is blank or Path.GetFullPath throws
    /// on it. Callers skip null.
    /// </summary>
    internal static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Keeps source order and stops at 20 survivors. Invalid paths and case-insensitive duplicates
    /// are skipped before pathExists runs, so each distinct path is probed at most once. Example:
    /// with 25 entries whose first 20 exist, the result is those 20 and the last five are never
    /// probed.
    /// </summary>
    internal static List<string> NormalizeCandidates(
        IReadOnlyList<string> source,
        bool pruneMissing,
        Func<string, bool> pathExists)
    {
        var validated = new List<string>(Math.Min(MaxRecentFiles, source.Count));
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var candidate in source)
        {
            var normalized = NormalizePath(candidate);
            if (string.IsNullOrWhiteSpace(normalized) || !seen.Add(normalized))
            {
                continue;
            }

            // Verification happens only for the bounded candidate prefix.
            // Stale entries outside that prefix must not delay the surviving
            // most-recent entries; they are removed once they are inspected.
            if (pruneMissing && !pathExists(normalized))
            {
                continue;
            }

            validated.Add(normalized);
            if (validated.Count >= MaxRecentFiles)
            {
                break;
            }
        }

        return validated;
    }
}

/// <summary>
/// Runs one background existence check at a time. Its result is applied on the dispatcher only if
/// no newer request or disposal came in meanwhile.
/// </summary>
internal sealed class RecentFileValidationCoordinator : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly ObservableCollection<RecentFileEntry> _target;
    private readonly Action _onChanged;
    /// <summary>
    /// Bumped by each queued validation and by Dispose. A result publishes only if the value it
    /// captured still matches.
    /// </summary>
    private int _generation;
    /// <summary>
    /// True while a validation is in flight, from its start until its posted callback runs.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Records a validation asked for during a run, which then starts once that run publishes.
    /// </summary>
    private bool _requested;
    /// <summary>
    /// Kept as an int so it can be set with Interlocked and read with Volatile from the thread
    /// pool.
    /// </summary>
    private int _disposed;

    public RecentFileValidationCoordinator(
        Dispatcher dispatcher,
        ObservableCollection<RecentFileEntry> target,
        Action onChanged)
    {
        _dispatcher = dispatcher;
        _target = target;
        _onChanged = onChanged;
    }

    /// <summary>
    /// Calls from other threads re-post themselves to the dispatcher at idle priority, unless
    /// shutdown has begun. On the dispatcher, the list is rebuilt from preferences at once without
    /// probing, and pruneMissing then queues the disk check.
    /// </summary>
    public void Refresh(bool pruneMissing)
    {
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        if (!_dispatcher.CheckAccess())
        {
            if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try
                {
                    _ = _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() => Refresh(pruneMissing)));
                }
                catch (InvalidOperationException)
                {
                    // Shutdown can win after the checks above. No command
                    // transaction depends on this background validation.
                }
            }
            return;
        }

        RecentFileStore.Refresh(_target, false, _onChanged);
        if (pruneMissing)
        {
            QueueValidation();
        }
    }

    private void QueueValidation()
    {
        if (!_dispatcher.CheckAccess())
        {
            if (!_dispatcher.HasShutdownStarted && !_dispatcher.HasShutdownFinished)
            {
                try
                {
                    _ = _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(QueueValidation));
                }
                catch (InvalidOperationException)
                {
                    // Shutdown can win after the checks above. No command
                    // transaction depends on this background validation.
                }
            }
            return;
        }

        // The increment makes any result already in flight stale. While a run is active, the
        // request is only recorded. Example: a run captures generation 1, and a second request
        // raises it to 2. The first result is discarded on arrival, and a new run starts with
        // generation 2.
        Interlocked.Increment(ref _generation);
        if (_running)
        {
            _requested = true;
            return;
        }

        StartValidation();
    }

    private void StartValidation()
    {
        _running = true;
        _requested = false;
        // Generation and snapshot are captured on the dispatcher before the task starts, tying the
        // result to the state it checked.
        var generation = Volatile.Read(ref _generation);
        var sourceSnapshot = RecentFileStore.SnapshotPreferencePaths();
        // The continuation runs for every task outcome, including faults, and only forwards to
        // PublishValidation.
        _ = Task.Run(() => RecentFileStore.NormalizeCandidates(sourceSnapshot, true, File.Exists))
            .ContinueWith(
                task => PublishValidation(task, generation, sourceSnapshot),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
    }

    private void PublishValidation(Task<List<string>> task, int generation, string[] sourceSnapshot)
    {
        if (Volatile.Read(ref _disposed) != 0 ||
            _dispatcher.HasShutdownStarted ||
            _dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            _ = _dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
            {
                // Cleared before anything can throw, so a later request can start a new run.
                _running = false;
                try
                {
                    // Only a successful, current result reaches TryPublishValidated, which also
                    // rejects it if the preferences changed since the snapshot.
                    if (Volatile.Read(ref _disposed) == 0 &&
                        task.Status == TaskStatus.RanToCompletion &&
                        generation == _generation)
                    {
                        RecentFileStore.TryPublishValidated(_target, sourceSnapshot, task.Result, _onChanged);
                    }
                }
                catch
                {
                    // Validation never mutates command state.
                }

                // A request made during the run starts a new one with a fresh snapshot and
                // generation.
                if (_requested && Volatile.Read(ref _disposed) == 0)
                {
                    StartValidation();
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // If posting fails at shutdown, the in-flight flag is cleared here instead.
            _running = false;
        }
    }

    /// <summary>
    /// Does not stop a running task. The generation bump makes any result posted later fail its
    /// check, and clearing the request prevents a rerun.
    /// </summary>
    public void Dispose()
    {
        Interlocked.Exchange(ref _disposed, 1);
        Interlocked.Increment(ref _generation);
        _requested = false;
    }
}
