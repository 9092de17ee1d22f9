/*
 * Holds the nested cache records and helper types that BoardCanvas uses to keep rendered results
 * between frames. Most entries store a result next to the inputs or revision it was built from, so
 * a mismatch marks the result stale. AuthoredContentEntry drops its cached drawing when an
 * observed property changes. Model outlines are kept as tasks, keyed by radius and color. Cell
 * overview entries keep a bitmap together with flags and counters for its composition state.
 */
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Caches one item's authored drawing together with the context it was drawn in;
    /// OnContentChanged has the PropertyChanged handler signature.
    /// </summary>
    private sealed class AuthoredContentEntry
    {
        public DrawingGroup? Drawing;
        public AuthoredContentContext Context;
        public long Revision;

        public void OnContentChanged(object? sender, PropertyChangedEventArgs args)
        {
            // Selection handles are composited above the cached drawing,
            // so selection changes do not invalidate it; other content or
            // style edits bump the revision and rebuild normally.
            if (args.PropertyName == nameof(ImageItemViewModel.IsSelected))
            {
                return;
            }

            // Any property name other than IsSelected, including a null or empty one, bumps the
            // revision and clears the drawing, so the next use must rebuild it.
            Revision++;
            Drawing = null;
        }
    }

    /// <summary>
    /// Record equality compares every member, so a change in bounds, pixel scale, pattern scale,
    /// editing state, brush or culture makes two contexts unequal.
    /// </summary>
    private readonly record struct AuthoredContentContext(
        Rect Bounds,
        double PixelsPerDip,
        double PatternScale,
        bool EditingText,
        Brush HyperlinkBrush,
        CultureInfo Culture);

    private sealed class StrokeGeometryCacheEntry
    {
        /// <summary>
        /// Starting at -1 keeps a new entry from matching a revision of 0, and Paths starts empty
        /// rather than null.
        /// </summary>
        public long Revision = -1;
        public IReadOnlyList<CachedStrokePath> Paths = [];
    }

    private readonly struct CachedStrokePath(
        StreamGeometry? geometry,
        Point start,
        Point end,
        Rect localBounds)
    {
        public StreamGeometry? Geometry { get; } = geometry;
        public Point Start { get; } = start;
        public Point End { get; } = end;
        public Rect LocalBounds { get; } = localBounds;
        /// <summary>
        /// A null geometry marks a path with no outline to draw; only its endpoints and bounds
        /// describe it.
        /// </summary>
        public bool IsPoint => Geometry is null;
    }

    /// <summary>
    /// Value equality makes the same radius and color find the same Outlines dictionary slot, for
    /// example radius 4 in opaque black.
    /// </summary>
    private readonly record struct ModelOutlineCacheKey(
        int Radius,
        Color Color);

    /// <summary>
    /// Storing the task rather than its bitmap lets every request for one key share a single
    /// pending render; the result may be null.
    /// </summary>
    private sealed record CachedModelOutline(
        Task<BitmapSource?> Work,
        long LastRequested);

    private sealed class ModelOutlineCacheEntry
    {
        internal Dictionary<ModelOutlineCacheKey, CachedModelOutline> Outlines { get; } = [];
        internal long RequestSequence;
    }

    private sealed partial record ModelOutlineRequest(
        BitmapSource? Preview,
        Task<BitmapSource?> Work);

    private readonly record struct LiveVideoForegroundClipCacheEntry(
        Rect ScreenBounds,
        double Rotation,
        bool RoundedCorners,
        Geometry Clip);

    private sealed class CellOverviewEntry
    {
        public BitmapSource? Bitmap
        {
            get;
            set;
        }

        /// <summary>
        /// OrdinalIgnoreCase makes sources that differ only in letter case count as one pending
        /// entry.
        /// </summary>
        public HashSet<string> PendingSources { get; } =
            new(StringComparer.OrdinalIgnoreCase);

        public bool Dirty { get; set; } = true;
        public bool Initialized { get; set; }
        public bool NeedsAdmissionRetry { get; set; }
        public bool CompositionPending { get; set; }
        public long ContentVersion { get; set; }
        /// <summary>
        /// The value -1 differs from any real count, zero included, so a new cell never appears to
        /// match an earlier composition.
        /// </summary>
        public int LastComposedReadyMediaCount { get; set; } = -1;
        public bool LastCompositionWasFinal { get; set; }
        public long LastAccessEpoch { get; set; }
        /// <summary>
        /// Environment.TickCount64 of the last frame that used this cell's bitmap.
        /// </summary>
        public long LastUsedTick { get; set; }
        public BitmapSource? FallbackBitmap { get; set; }
    }

    private readonly record struct CellOverviewDrawCommand(
        BitmapSource Bitmap,
        Brush Fallback,
        Rect Destination,
        Rect Crop);

    /// <summary>
    /// AtStart tells which end of the item's stroke the world point lies at; PathIndex defaults to
    /// the first path.
    /// </summary>
    private readonly struct PenStrokeJoinCandidate(
        ImageItemViewModel item,
        bool atStart,
        Point worldPoint,
        int pathIndex = 0)
    {
        public ImageItemViewModel Item { get; } = item;
        public bool AtStart { get; } = atStart;
        public Point WorldPoint { get; } = worldPoint;
        public int PathIndex { get; } = pathIndex;
    }

    /// <summary>
    /// DrawingVisuals are render roots, not input targets. This visual never
    /// reports a hit, so its pixels are not pickable without changing the
    /// opacity or bounds used to draw them.
    /// </summary>
    private sealed class NonHitTestDrawingVisual : System.Windows.Media.DrawingVisual
    {
        /// <summary>
        /// Returning null from both overloads means point and geometry hit tests never report this
        /// visual, while its drawing still renders.
        /// </summary>
        protected override System.Windows.Media.HitTestResult? HitTestCore(
            System.Windows.Media.PointHitTestParameters hitTestParameters) => null;

        protected override System.Windows.Media.GeometryHitTestResult? HitTestCore(
            System.Windows.Media.GeometryHitTestParameters hitTestParameters) => null;
    }
}
