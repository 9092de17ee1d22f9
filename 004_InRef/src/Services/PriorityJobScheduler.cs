/*
 * Runs async jobs on a fixed pool of 1 to 16 worker tasks, taking the lowest Priority value first
 * from a shared queue. The semaphore is released once per queued job, and each release wakes one
 * worker to dequeue one job. Jobs carrying a nonzero viewport generation are dropped instead of
 * run once SetViewportGeneration moves to a different nonzero value. Enqueue rejects them at once
 * and workers reject them at dequeue, calling OnDiscarded either way. Counters track the whole
 * queue, the jobs still eligible to run and how many viewport jobs were discarded.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace InRef.Services;

public sealed class PriorityJobScheduler : IDisposable
{
    public sealed record Job(
        int Priority,
        Func<CancellationToken, Task> Work,
        string? Tag = null,
        long ViewportGeneration = 0,
        Action? OnDiscarded = null);

    private readonly object _lock = new();
    /// <summary>
    /// PriorityQueue dequeues the smallest priority first, so lower numbers run sooner. Equal
    /// priorities have no guaranteed order.
    /// </summary>
    private readonly PriorityQueue<Job, int> _queue = new();
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Task> _workers = new();
    private long _viewportGeneration;
    private long _discardedViewportJobCount;
    /// <summary>
    /// These two counts back AdmissibleQueueCount: unscoped jobs (generation 0) plus jobs of the
    /// current generation.
    /// </summary>
    private int _queuedUnscopedJobCount;
    private int _queuedActiveViewportJobCount;

    public int QueueCount
    {
        get { lock (_lock) return _queue.Count; }
    }

    public int AdmissibleQueueCount
    {
        get
        {
            lock (_lock)
                return _queuedUnscopedJobCount + _queuedActiveViewportJobCount;
        }
    }

    public long DiscardedViewportJobCount =>
        Interlocked.Read(ref _discardedViewportJobCount);

    public PriorityJobScheduler(int workerCount)
    {
        workerCount = Math.Clamp(workerCount, 1, 16);
        for (var i = 0; i < workerCount; i++)
            _workers.Add(Task.Run(() => WorkerLoop(_cts.Token)));
    }

    public void Enqueue(Job job)
    {
        var discard = false;
        lock (_lock)
        {
            var current = _viewportGeneration;
            // A generation of 0 on either side disables the check. Unscoped jobs, and any job
            // queued while no generation is set, are accepted.
            if (job.ViewportGeneration > 0 && current > 0 && job.ViewportGeneration != current)
                discard = true;
            else
            {
                _queue.Enqueue(job, job.Priority);
                if (job.ViewportGeneration == 0)
                    _queuedUnscopedJobCount++;
                else
                    _queuedActiveViewportJobCount++;
            }
        }

        // The discard callback and the semaphore release both run outside the lock.
        if (discard)
            DiscardViewportJob(job);
        else
            _signal.Release();
    }

    public void SetViewportGeneration(long generation)
    {
        generation = Math.Max(0, generation);
        lock (_lock)
        {
            if (_viewportGeneration == generation)
                return;

            _viewportGeneration = generation;
            // The generation change makes every older viewport job inadmissible.
            // Reset only the admissible count; the workers still explicitly
            // discard their old queued jobs and call their release callbacks.
            _queuedActiveViewportJobCount = 0;
        }
    }

    public int DiscardWhere(Func<Job, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        List<Job>? discarded = null;
        lock (_lock)
        {
            if (_queue.Count == 0)
                return 0;

            // PriorityQueue has no remove operation. The queue is drained into matched and kept
            // sets, and the kept jobs are re-queued with their original priorities. Both counts
            // are then rebuilt from what remains.
            var keep = new PriorityQueue<Job, int>();
            while (_queue.TryDequeue(out var job, out var priority))
            {
                if (predicate(job))
                {
                    (discarded ??= []).Add(job);
                }
                else
                {
                    keep.Enqueue(job, priority);
                }
            }

            while (keep.TryDequeue(out var job, out var priority))
                _queue.Enqueue(job, priority);

            _queuedUnscopedJobCount = 0;
            _queuedActiveViewportJobCount = 0;
            foreach (var (job, _) in _queue.UnorderedItems)
            {
                if (job.ViewportGeneration == 0)
                    _queuedUnscopedJobCount++;
                else if (job.ViewportGeneration == _viewportGeneration)
                    _queuedActiveViewportJobCount++;
            }
        }

        if (discarded is null)
            return 0;

        foreach (var job in discarded)
        {
            if (job.ViewportGeneration > 0)
                DiscardViewportJob(job);
            else
            {
                try { job.OnDiscarded?.Invoke(); } catch { }
            }
        }

        return discarded.Count;
    }

    private async Task WorkerLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                await _signal.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            Job job;
            lock (_lock)
            {
                // A release can outlive its job, for example after DiscardWhere removed the job
                // without taking a semaphore count. The worker then simply waits again.
                if (_queue.Count == 0)
                    continue;
                job = _queue.Dequeue();
                if (job.ViewportGeneration == 0)
                {
                    _queuedUnscopedJobCount = Math.Max(0, _queuedUnscopedJobCount - 1);
                }
                else if (job.ViewportGeneration == _viewportGeneration)
                {
                    _queuedActiveViewportJobCount =
                        Math.Max(0, _queuedActiveViewportJobCount - 1);
                }
            }

            // The generation is re-checked after dequeue because it may have changed while the job
            // waited. For example, a generation-3 job dequeued after SetViewportGeneration(4) is
            // discarded, not run.
            var current = Interlocked.Read(ref _viewportGeneration);
            if (job.ViewportGeneration > 0 && current > 0 && job.ViewportGeneration != current)
            {
                DiscardViewportJob(job);
                continue;
            }

            try
            {
                // Cancellation ends a job quietly. Any other exception is logged with the job's
                // tag, and the worker moves on.
                await job.Work(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                AppLog.Error("Scheduler", "Job failed: " + (job.Tag ?? "untagged"), ex);
            }
        }
    }

    private void DiscardViewportJob(Job job)
    {
        Interlocked.Increment(ref _discardedViewportJobCount);
        try { job.OnDiscarded?.Invoke(); } catch { }
    }

    public void Dispose()
    {
        // Cancelling first makes waiting workers return, and the queue is then emptied with each
        // job's discard callback. The extra releases wake any worker still waiting. Workers get up
        // to two seconds before the token source and semaphore are disposed.
        _cts.Cancel();
        DiscardWhere(static _ => true);
        try { _signal.Release(_workers.Count); } catch { }
        try { Task.WaitAll(_workers.ToArray(), TimeSpan.FromSeconds(2)); } catch { }
        _cts.Dispose();
        _signal.Dispose();
    }
}
