using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Controls;

/// <summary>
/// Caches, for each image item, its retained drawing. The cache is bounded by an
/// entry count and an estimated byte size, and evicts the least recently used
/// drawing first.
/// </summary>
internal sealed class ImageItemDrawingCache
{
    internal const int DefaultMaximumEntries = 2048;
    internal const long DefaultMaximumBytes = 128L * 1024L * 1024L;

    private readonly int _maximumEntries;
    private readonly long _maximumBytes;
    private long _retainedBytes;
    /// <summary>
    /// Keyed weakly so a removed item and its entry can be collected; its recency node then lingers
    /// until evicted.
    /// </summary>
    private readonly ConditionalWeakTable<ImageItemViewModel, Entry> _entries = new();
    private readonly LinkedList<Recency> _recency = new();

    internal ImageItemDrawingCache(
        int maximumEntries = DefaultMaximumEntries,
        long maximumBytes = DefaultMaximumBytes)
    {
        // Caps below one are raised to one so the eviction loop always has a reachable bound.
        _maximumEntries = Math.Max(1, maximumEntries);
        _maximumBytes = Math.Max(1, maximumBytes);
    }

    internal long RetainedBytes => _retainedBytes;
    internal int RetainedEntries => _recency.Count;

    internal Entry GetOrCreate(ImageItemViewModel item) =>
        _entries.GetValue(item, static (value) =>
        {
            Entry entry = new();
            // Registered with an empty property name, so it hears every property change of the
            // item.
            PropertyChangedEventManager.AddHandler(value, entry.OnItemChanged, string.Empty);
            return entry;
        });

    internal bool TryGet(Entry entry, Context context, out DrawingGroup? drawing)
    {
        drawing = entry.Drawing;
        if (drawing is null || entry.Context != context)
        {
            return false;
        }

        // Moving to the end marks the drawing as most recently used; an entry dropped by a
        // property change keeps its node, so it still counts toward the caps.
        if (entry.RecencyNode is LinkedListNode<Recency> node && !ReferenceEquals(node, _recency.Last))
        {
            _recency.Remove(node);
            _recency.AddLast(node);
        }

        return true;
    }

    internal void Store(Entry entry, Context context, DrawingGroup drawing)
    {
        // Detaches any earlier node first so one entry never holds two nodes or is counted twice
        // in the retained bytes.
        Remove(entry);
        long sourcePixels = context.Bitmap is null
            ? 0
            : (long)context.Bitmap.PixelWidth * context.Bitmap.PixelHeight;
        // Costed at no fewer than 4 bytes per pixel, rounding bits up to whole bytes; a 1000 by
        // 500 Bgra32 bitmap costs 2,000,000 plus 4096 bytes.
        int sourceBytesPerPixel = context.Bitmap is null
            ? 4
            : Math.Max(4, (context.Bitmap.Format.BitsPerPixel + 7) / 8);

        // Compares by division rather than multiplying, so a huge bitmap cannot overflow; any
        // source larger than the cap less the 4096-byte overhead is costed as long.MaxValue and
        // then refused below.
        long sourceBytes = Math.Max(0, _maximumBytes - 4096) / sourceBytesPerPixel < sourcePixels
            ? long.MaxValue
            : sourcePixels * sourceBytesPerPixel;
        long bytes = sourceBytes == long.MaxValue
            ? long.MaxValue
            : sourceBytes + 4096;
        // A drawing that alone exceeds the byte cap is not stored, and the entry stays empty after
        // Remove, so the caller must draw without caching it.
        if (bytes > _maximumBytes)
        {
            return;
        }

        entry.Context = context;
        entry.Drawing = drawing;
        entry.RecencyNode = _recency.AddLast(new Recency(entry, bytes));
        _retainedBytes += bytes;

        // Evicts from the front, the least recently used, until both caps hold; the node just
        // added is last, and only when it is the sole node can it be evicted itself.
        while (_recency.Count > _maximumEntries || _retainedBytes > _maximumBytes)
        {
            LinkedListNode<Recency> victim = _recency.First!;
            _recency.RemoveFirst();
            _retainedBytes -= victim.Value.Bytes;

            // The owner may already have been collected with its item, in which case only the byte
            // count needs undoing.
            if (victim.Value.Owner.TryGetTarget(out Entry? owner))
            {
                owner.RecencyNode = null;
                owner.Context = default;
                owner.Drawing = null;
            }
        }
    }

    private void Remove(Entry entry)
    {
        if (entry.RecencyNode is LinkedListNode<Recency> node)
        {
            _recency.Remove(node);
            _retainedBytes -= node.Value.Bytes;
            entry.RecencyNode = null;
        }

        entry.Context = default;
        entry.Drawing = null;
    }

    /// <summary>
    /// Everything, other than which item it is, that the rendered drawing depends
    /// on. Two draws with equal contexts yield an identical drawing.
    /// </summary>
    internal readonly record struct Context(
        Rect Bounds,
        BitmapSource? Bitmap,
        double PixelsPerDip,
        bool ClipRounded,
        bool RoundedCorners,
        bool ImageFramesEnabled,
        bool CustomFrame,
        bool ReferenceOverlay,
        bool ShowExtensions,
        System.Windows.Media.Brush TitleBackground,
        System.Windows.Media.Brush TitleForeground,
        System.Globalization.CultureInfo Culture);

    /// <summary>
    /// Holds one item's retained drawing. It is weakly registered as the
    /// <c>PropertyChanged</c> listener of its item and kept in a
    /// <see cref="ConditionalWeakTable{TKey,TValue}"/>, so it lives exactly as long
    /// as the item it belongs to, and is released with it.
    /// </summary>
    internal sealed class Entry
    {
        internal Context Context;
        internal DrawingGroup? Drawing;
        internal long Revision;
        internal LinkedListNode<Recency>? RecencyNode;

        internal void OnItemChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Selection does not invalidate the drawing; any other property change
            // drops it rather than waiting for the context comparison to notice.
            if (args.PropertyName == nameof(ImageItemViewModel.IsSelected))
            {
                return;
            }

            Revision++;
            Context = default;
            Drawing = null;
        }
    }

    internal sealed class Recency
    {
        internal readonly WeakReference<Entry> Owner;
        internal long Bytes;

        public Recency(Entry entry, long bytes)
        {
            Owner = new WeakReference<Entry>(entry);
            Bytes = bytes;
        }
    }
}
