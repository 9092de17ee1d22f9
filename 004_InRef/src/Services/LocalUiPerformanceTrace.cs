/*
 * When INREF_TRACE_LOCAL_UI is "1", hooks the current dispatcher and records, from construction
 * until Dispose, operation timings, counts per callback, slow operations and named phases. Dispose
 * unhooks the events, stops ColdStrokeTiming and writes everything as indented JSON.
 */
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Windows.Threading;

namespace InRef.Services;

internal sealed class LocalUiPerformanceTrace : IDisposable
{
    readonly Stopwatch _clock = Stopwatch.StartNew();
    readonly Dictionary<DispatcherOperation, double> _started = [];
    readonly List<object> _slowOperations = [];
    readonly List<object> _phases = [];
    /// <summary>
    /// This reads DispatcherOperation's non-public _method field by reflection to find each
    /// operation's callback. If the field is not found it is null, slow operations are reported as
    /// unknown, and callbacks are not counted.
    /// </summary>
    readonly FieldInfo? _method = typeof(DispatcherOperation).GetField("_method", BindingFlags.Instance | BindingFlags.NonPublic);
    readonly Dictionary<MethodInfo, int> _callbacks = [];
    readonly Dispatcher _dispatcher;
    readonly string _path;
    int _operations;
    LocalUiPerformanceTrace(Dispatcher dispatcher, string path)
    {
        _dispatcher = dispatcher;
        _path = path;
        dispatcher.Hooks.OperationStarted += OnStarted;
        dispatcher.Hooks.OperationCompleted += OnCompleted;
        ColdStrokeTiming.Start();
        Mark("setup");
    }

    /// <summary>
    /// Any other value returns null, so callers must handle a missing trace. The report goes to
    /// reportPath plus ".ui.json".
    /// </summary>
    internal static LocalUiPerformanceTrace? Start(string reportPath) => Environment.GetEnvironmentVariable("INREF_TRACE_LOCAL_UI") == "1" ? new(Dispatcher.CurrentDispatcher, reportPath + ".ui.json") : null;
    internal void Mark(string phase) => _phases.Add(new { phase, milliseconds = _clock.Elapsed.TotalMilliseconds, operations = _operations });
    void OnStarted(object? sender, DispatcherHookEventArgs e) => _started[e.Operation] = _clock.Elapsed.TotalMilliseconds;
    void OnCompleted(object? sender, DispatcherHookEventArgs e)
    {
        // Every completed operation is counted, including ones whose start was never seen.
        _operations++; var callback = (_method?.GetValue(e.Operation) as Delegate)?.Method;
        if (callback is not null) _callbacks[callback] = _callbacks.GetValueOrDefault(callback) + 1;
        // Operations that started before the hook have no start time and are only counted. Remove
        // also keeps _started from growing.
        if (!_started.Remove(e.Operation, out var started)) return;
        var elapsed = _clock.Elapsed.TotalMilliseconds - started;
        // Only operations lasting at least 8.33 ms are kept, up to 256. A 12 ms operation is
        // stored and a 5 ms one is skipped. Once the list is full, later slow operations are
        // dropped rather than replacing earlier ones.
        if (elapsed < 8.33 || _slowOperations.Count >= 256) return;
        _slowOperations.Add(new { started, elapsed, priority = e.Operation.Priority.ToString(), method = callback is null ? "unknown" : $"{callback.DeclaringType?.FullName}.{callback.Name}" });
    }
    public void Dispose()
    {
        Mark("complete");
        _dispatcher.Hooks.OperationStarted -= OnStarted; _dispatcher.Hooks.OperationCompleted -= OnCompleted;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // Keeps the 30 most frequent callbacks, most frequent first.
        var callbacks = _callbacks.OrderByDescending(entry => entry.Value).Take(30).Select(entry => new { method = $"{entry.Key.DeclaringType?.FullName}.{entry.Key.Name}", count = entry.Value });
        var samples = ColdStrokeTiming.Stop();
        File.WriteAllText(_path, JsonSerializer.Serialize(new { phases = _phases, slowOperations = _slowOperations, callbacks, inputSamples = samples }, new JsonSerializerOptions { WriteIndented = true }));
    }
}
