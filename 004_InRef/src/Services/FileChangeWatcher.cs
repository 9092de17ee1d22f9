/*
 * Watches tracked files for edits and reports each changed path to a callback once activity on it
 * has been quiet for 400 ms. Track records the path and shares one non-recursive FileSystemWatcher
 * per containing directory. Every create, change, delete or rename event in that directory is
 * filtered against the tracked set, and a matching event starts or restarts a one-shot timer for
 * that path. When the timer elapses, Fire invokes the callback on a timer thread. Dispose stops
 * the timers and watchers and forgets all tracked paths.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace InRef.Services;

public sealed class FileChangeWatcher : IDisposable
{
    private readonly ConcurrentDictionary<string, FileSystemWatcher> _dirWatchers =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set of tracked paths. The byte value is unused, and keys compare case-insensitively like the
    /// other maps.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _files =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, Timer> _timers =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly Action<string> _onChanged;

    public FileChangeWatcher(Action<string> onChanged)
    {
        _onChanged = onChanged;
    }

    public void Track(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;

        // The path is recorded before the directory check, so a path whose directory is missing
        // stays tracked but gets no watcher until a later Track creates one for that directory.
        _files[path] = 1;

        var dir = Path.GetDirectoryName(path);
        if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            return;

        // GetOrAdd keeps one watcher per directory, so tracking a second file in the same folder
        // only adds its path.
        _dirWatchers.GetOrAdd(dir, d =>
        {
            var w = new FileSystemWatcher(d)
            {
                IncludeSubdirectories = false,
                EnableRaisingEvents = true,
                NotifyFilter =
                    NotifyFilters.FileName |
                    NotifyFilters.Size |
                    NotifyFilters.LastWrite
            };
            w.Changed += OnFsEvent;
            w.Created += OnFsEvent;
            w.Renamed += OnRenamed;
            w.Deleted += OnFsEvent;
            return w;
        });
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // The notice is keyed by the new name, so a temporary file renamed onto a tracked path
        // fires. Renaming a tracked file away fires nothing; the new name is tracked as well and
        // the old path stays tracked, so a save that renames a temporary file back onto it fires.
        OnFsEvent(sender, e);
        if (!string.IsNullOrWhiteSpace(e.OldFullPath) && _files.ContainsKey(e.OldFullPath) &&
            !string.IsNullOrWhiteSpace(e.FullPath))
            _files[e.FullPath] = 1;
    }

    private void OnFsEvent(object sender, FileSystemEventArgs e)
    {
        var full = e.FullPath;
        if (!_files.ContainsKey(full))
            return;

        // The first event creates a timer due in 400 ms, and each further event within that window
        // calls Change to push the deadline back, so a burst of writes yields one callback. The
        // timer stays in the map and is re-armed by later events for the same path.
        _timers.AddOrUpdate(full,
            _ => new Timer(_ => Fire(full), null, 400, Timeout.Infinite),
            (_, existing) =>
            {
                existing.Change(400, Timeout.Infinite);
                return existing;
            });
    }

    private void Fire(string path)
    {
        try
        {
            // Exceptions from the callback are swallowed, so none escapes on the timer thread.
            _onChanged(path);
        }
        catch
        {
        }
    }

    public void Dispose()
    {
        foreach (var kv in _timers)
        {
            try { kv.Value.Dispose(); } catch { }
        }
        _timers.Clear();

        foreach (var kv in _dirWatchers)
        {
            try
            {
                kv.Value.EnableRaisingEvents = false;
                kv.Value.Dispose();
            }
            catch
            {
            }
        }
        _dirWatchers.Clear();
        _files.Clear();
    }
}
