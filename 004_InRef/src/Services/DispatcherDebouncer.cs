/*
 * Postpones an action until a quiet period passes on a WPF dispatcher thread. Each Debounce call
 * replaces the single pending action and restarts the timer, so only the last action runs, once,
 * when the timer ticks. Flush runs the pending action at once, Cancel drops it, and the tick
 * handler simply calls Flush.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace InRef.Services;

public sealed class DispatcherDebouncer : IDisposable
{
    private readonly DispatcherTimer _timer;
    private Action? _pendingAction;

    public DispatcherDebouncer(
        TimeSpan delay,
        DispatcherPriority priority = DispatcherPriority.Background,
        Dispatcher? dispatcher = null)
    {
        // With no dispatcher given, it uses the application's dispatcher, then the calling
        // thread's, and ticks run on that thread.
        dispatcher ??= Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;
        _timer = new DispatcherTimer(priority, dispatcher)
        {
            Interval = delay <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : delay
        };
        _timer.Tick += OnTick;
    }

    public TimeSpan Delay
    {
        get => _timer.Interval;
        set => _timer.Interval = value <= TimeSpan.Zero ? TimeSpan.FromMilliseconds(1) : value;
    }

    public bool IsPending => _pendingAction is not null;

    public void Debounce(Action action)
    {
        if (action is null)
        {
            return;
        }

        _pendingAction = action;
        // Stop then Start restarts the countdown: with a 100 ms delay, calls at 0 ms and 80 ms
        // fire once, near 180 ms.
        _timer.Stop();
        _timer.Start();
    }

    public void Cancel()
    {
        _timer.Stop();
        _pendingAction = null;
    }

    public void Flush()
    {
        if (_pendingAction is null)
        {
            return;
        }

        _timer.Stop();
        // The slot is cleared before the call, so an action that calls Debounce again schedules a
        // new run instead of being erased.
        var action = _pendingAction;
        _pendingAction = null;
        action?.Invoke();
    }

    private void OnTick(object? sender, EventArgs e)
    {
        Flush();
    }

    public void Dispose()
    {
        _timer.Stop();
        _timer.Tick -= OnTick;
        _pendingAction = null;
    }
}
