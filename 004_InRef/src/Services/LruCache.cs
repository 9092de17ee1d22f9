/*
 * A thread-safe cache bounded by an estimated byte total rather than an entry count. A linked list
 * orders entries from most recently used at the head to least at the tail, and a dictionary maps
 * each key to its list node, so lookups and moves take constant time. Reads move the hit to the
 * head, while Add and SetBudget evict from the tail until the total fits the budget. All state
 * changes happen under one lock.
 */
using System;
using System.Collections.Generic;

namespace InRef.Services;

public sealed class LruCache<TKey, TValue> where TKey : notnull
{
    private readonly object _lock = new();
    private readonly Func<TValue, long> _sizeEstimator;
    private readonly LinkedList<Entry> _lru = new();
    private readonly Dictionary<TKey, LinkedListNode<Entry>> _map = new();
    private readonly long _minimumBudgetBytes;

    public long BudgetBytes { get; private set; }
    public long CurrentBytes { get; private set; }

    public LruCache(
        long budgetBytes,
        Func<TValue, long> sizeEstimator,
        long minimumBudgetBytes = 64L * 1024 * 1024)
    {
        _sizeEstimator = sizeEstimator ?? throw new ArgumentNullException(nameof(sizeEstimator));
        // The budget can never fall below this floor, which defaults to 64 MiB and is itself at
        // least 1.
        _minimumBudgetBytes = Math.Max(1L, minimumBudgetBytes);
        BudgetBytes = Math.Max(_minimumBudgetBytes, budgetBytes);
    }

    public void SetBudget(long budgetBytes)
    {
        lock (_lock)
        {
            BudgetBytes = Math.Max(_minimumBudgetBytes, budgetBytes);
            EvictIfNeeded_NoLock();
        }
    }

    public bool TryGet(TKey key, out TValue value)
    {
        lock (_lock)
        {
            if (_map.TryGetValue(key, out var node))
            {
                _lru.Remove(node);
                _lru.AddFirst(node);
                value = node.Value.Value;
                return true;
            }
        }

        value = default!;
        return false;
    }

    /// <summary>
    /// Tries the keys in order and returns the first one that is cached. Only that entry is
    /// promoted.
    /// </summary>
    public bool TryGetFirst(IEnumerable<TKey> keys, out TValue value)
    {
        lock (_lock)
        {
            foreach (var key in keys)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    _lru.Remove(node);
                    _lru.AddFirst(node);
                    value = node.Value.Value;
                    return true;
                }
            }
        }

        value = default!;
        return false;
    }

    public void Add(TKey key, TValue value)
    {
        // The size is estimated outside the lock and clamped to at least 1, so every entry counts
        // toward the budget.
        var sz = Math.Max(1L, _sizeEstimator(value));
        lock (_lock)
        {
            // Replacing a key first subtracts the old entry's bytes, so CurrentBytes stays the sum
            // of the live entries.
            if (_map.TryGetValue(key, out var existing))
            {
                CurrentBytes -= existing.Value.Bytes;
                _lru.Remove(existing);
                _map.Remove(key);
            }

            var entry = new Entry(key, value, sz);
            var node = new LinkedListNode<Entry>(entry);
            _lru.AddFirst(node);
            _map[key] = node;

            CurrentBytes += sz;
            // An entry larger than the whole budget is itself evicted. With a budget of 100 and an
            // empty cache, adding size 150 leaves 150 > 100, and the new node is also the tail, so
            // the cache ends empty.
            EvictIfNeeded_NoLock();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _lru.Clear();
            _map.Clear();
            CurrentBytes = 0;
        }
    }

    public int RemoveWhere(Func<TKey, bool> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);

        lock (_lock)
        {
            List<TKey>? keys = null;
            // Matching keys are collected first because the dictionary cannot be modified while it
            // is being enumerated. The predicate runs under the lock.
            foreach (var key in _map.Keys)
            {
                if (predicate(key))
                    (keys ??= []).Add(key);
            }

            if (keys is null)
                return 0;

            foreach (var key in keys)
            {
                if (!_map.TryGetValue(key, out var node))
                    continue;

                CurrentBytes -= node.Value.Bytes;
                _lru.Remove(node);
                _map.Remove(key);
            }

            return keys.Count;
        }
    }

    private void EvictIfNeeded_NoLock()
    {
        while (CurrentBytes > BudgetBytes && _lru.Last != null)
        {
            var node = _lru.Last!;
            _lru.RemoveLast();
            _map.Remove(node.Value.Key);
            CurrentBytes -= node.Value.Bytes;
        }
    }

    private sealed record Entry(TKey Key, TValue Value, long Bytes);
}
