using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;

namespace InRef.Controls;

/// <summary>
/// Bookkeeping of the cell overview cache: dropping it, queueing cells for a rebuild, waking the
/// cells that waited on a preview, the delayed admission retry, and the overview decision kept
/// through one navigation gesture.
/// </summary>
public sealed partial class BoardCanvas
{
    /// <summary>
    /// Forgets every composed cell. Compositions still running find their entry gone and publish
    /// nothing.
    /// </summary>
    private void ResetCellOverviews()
    {
        foreach (var entry in _cellOverviewCache.Values)
            entry.ContentVersion++;
        _cellOverviewCache.Clear();
        _cellOverviewSourceWaiters.Clear();
        _cellOverviewRefreshQueue.Clear();
        _cellOverviewRefreshQueued.Clear();
        _cellOverviewProbeCursor = 0;
        _cellOverviewAdmissionRetryTimer?.Stop();
    }

    /// <summary>
    /// Queues the cell for the bounded refresh pass of the next overview frame; a cell is queued at
    /// most once until it is refreshed.
    /// </summary>
    private void QueueCellOverviewRefresh((int X, int Y) key)
    {
        if (!_cellOverviewCache.ContainsKey(key))
            return;
        if (_cellOverviewRefreshQueued.Add(key))
            _cellOverviewRefreshQueue.Enqueue(key);
    }

    /// <summary>
    /// A preview the cells waited on has arrived: each waiting cell stops waiting on it and is
    /// queued to be composed again with it.
    /// </summary>
    private void NotifyCellOverviewBitmapAvailable(string source)
    {
        if (string.IsNullOrWhiteSpace(source) || !_cellOverviewSourceWaiters.Remove(source, out var waiters))
            return;

        foreach (var key in waiters)
        {
            if (!_cellOverviewCache.TryGetValue(key, out var entry))
                continue;
            entry.PendingSources.Remove(source);
            entry.ContentVersion++;
            entry.Dirty = true;
            QueueCellOverviewRefresh(key);
        }
    }

    /// <summary>
    /// Cells whose media could not be admitted are tried again once, after
    /// CellOverviewAdmissionRetryDelayMilliseconds; requests during the wait do not restart it.
    /// </summary>
    private void ScheduleCellOverviewAdmissionRetry()
    {
        var timer = _cellOverviewAdmissionRetryTimer;
        if (timer is null)
        {
            timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(CellOverviewAdmissionRetryDelayMilliseconds)
            };
            timer.Tick += OnCellOverviewAdmissionRetryTick;
            _cellOverviewAdmissionRetryTimer = timer;
        }

        if (!timer.IsEnabled)
            timer.Start();
    }

    private void OnCellOverviewAdmissionRetryTick(object? sender, EventArgs e)
    {
        _cellOverviewAdmissionRetryTimer?.Stop();
        if (QueueDeferredCellOverviews())
            OnStreamerInvalidated();
    }

    /// <summary>
    /// Queues the cells that are dirty or were deferred, clearing their deferral. Returns whether
    /// any cell was queued.
    /// </summary>
    private bool QueueDeferredCellOverviews()
    {
        bool queued = false;
        foreach (var (key, entry) in _cellOverviewCache)
        {
            if (!entry.NeedsAdmissionRetry && !entry.Dirty)
                continue;
            entry.NeedsAdmissionRetry = false;
            entry.Dirty = true;
            if (_cellOverviewRefreshQueued.Add(key))
            {
                _cellOverviewRefreshQueue.Enqueue(key);
                queued = true;
            }
        }

        return queued;
    }

    /// <summary>The thin outline of a cell placeholder, one world unit wide.</summary>
    private static Pen CreateCellOverviewPen()
    {
        var brush = new SolidColorBrush(Color.FromArgb(40, 150, 160, 175));
        brush.Freeze();
        var pen = new Pen(brush, 1.0);
        pen.Freeze();
        return pen;
    }

    /// <summary>
    /// A navigation gesture starts in the mode the last frame was drawn in, so the overview does
    /// not switch on or off at the first frame of a pan or zoom.
    /// </summary>
    private void BeginNavigationCellOverviewMode() =>
        _navigationCellOverviewMode = _lastRenderedCellOverviewMode;

    /// <summary>
    /// Navigation has settled: the next gesture decides its mode afresh, and the cells deferred
    /// while navigating are queued to be built.
    /// </summary>
    private void ResetNavigationCellOverviewMode()
    {
        _navigationCellOverviewMode = null;
        QueueDeferredCellOverviews();
    }
}
