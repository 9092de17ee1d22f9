/*
 * Keeps bitmaps registered for brush strokes until a matching board item claims them, matching on
 * bitmap pixel size and world bounds. Register stores an entry and returns a token. TryClaim finds
 * the first entry matching a "Brush Stroke" image item, removes it and returns its bitmap. Cancel
 * drops an entry by token. Every Register and TryClaim first prunes entries older than 30 seconds,
 * and all reads and writes of the list happen under Gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Library-owned bitmap handoffs remain strongly referenced until their authoritative
/// Brush Stroke insert consumes them. A short expiry covers cancellation or thumbnail
/// failure; neither path may keep a full source bitmap indefinitely.
/// </summary>
internal static class BoardBrushVisualHandoffRegistry
{
    /// <summary>
    /// Token is what Cancel matches on, CreatedUtc drives expiry, and Bitmap pixel size plus
    /// WorldBounds form the key TryClaim compares against an item.
    /// </summary>
    private sealed record Entry(long Token, DateTime CreatedUtc,
        BitmapSource Bitmap, Rect WorldBounds);

    private static readonly TimeSpan MaximumAge = TimeSpan.FromSeconds(30);
    private static readonly object Gate = new();
    private static readonly List<Entry> Entries = new();
    /// <summary>
    /// Entries are appended in registration order, so trimming from index 0 discards the oldest
    /// first.
    /// </summary>
    private const int MaximumEntries = 32;
    /// <summary>
    /// Pre-incremented before use, so the first token issued is 1 and 0 is never handed out.
    /// </summary>
    private static long _nextToken;

    internal static long Register(BitmapSource bitmap, Rect worldBounds)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        lock (Gate)
        {
            PruneExpired();
            long token = ++_nextToken;
            Entries.Add(new Entry(token, DateTime.UtcNow, bitmap, worldBounds));
            // For example, the 33rd live registration removes index 0, the oldest entry, leaving
            // 32.
            while (Entries.Count > MaximumEntries)
                Entries.RemoveAt(0);
            return token;
        }
    }

    internal static void Cancel(long token)
    {
        // Zero is never issued by Register, so it stands for "nothing registered" and skips the
        // lock.
        if (token == 0)
            return;
        lock (Gate)
            Entries.RemoveAll(entry => entry.Token == token);
    }

    internal static BitmapSource? TryClaim(ImageItemViewModel item)
    {
        // Items that do not look like a brush stroke insert return null without taking the lock or
        // touching the list.
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image
            || !string.Equals(item.Name, "Brush Stroke", StringComparison.Ordinal)
            || Path.GetFileName(item.Path)?.StartsWith(
                "Brush Stroke_", StringComparison.OrdinalIgnoreCase) != true)
        {
            return null;
        }

        lock (Gate)
        {
            PruneExpired();
            Rect bounds = item.WorldBounds;
            // FindIndex returns the first match, so entries with identical size and bounds are
            // claimed in registration order.
            int index = Entries.FindIndex(entry =>
                entry.Bitmap.PixelWidth == item.PixelWidth
                && entry.Bitmap.PixelHeight == item.PixelHeight
                && NearlyEqual(entry.WorldBounds.X, bounds.X)
                && NearlyEqual(entry.WorldBounds.Y, bounds.Y)
                && NearlyEqual(entry.WorldBounds.Width, bounds.Width)
                && NearlyEqual(entry.WorldBounds.Height, bounds.Height));
            if (index < 0)
                return null;
            BitmapSource bitmap = Entries[index].Bitmap;
            // Removing the entry hands each bitmap out once; a second claim for the same item
            // returns null.
            Entries.RemoveAt(index);
            return bitmap;
        }
    }

    /// <summary>
    /// Absolute tolerance, so 10.0005 matches 10.0 but 10.002 does not.
    /// </summary>
    private static bool NearlyEqual(double left, double right)
        => Math.Abs(left - right) <= 0.001;

    private static void PruneExpired()
    {
        DateTime cutoff = DateTime.UtcNow - MaximumAge;
        Entries.RemoveAll(entry => entry.CreatedUtc < cutoff);
    }
}
