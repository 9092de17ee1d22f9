/*
 * Computes a group's world-space clip region as the group's own shape, built by
 * GroupBoundaryGeometry.BuildWorld, minus the union of the shapes of the child groups passed in,
 * and keeps each result in a static cache. The cache key joins the group id, its shape kind, a
 * polygon hash, its bounds rounded to thousandths, and an order-sensitive 64-bit hash over every
 * group-kind child's id, rounded rectangle, shape and polygon. When the cache holds 256 entries it
 * is emptied before the next insert.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using InRef.ViewModels;

namespace InRef.Geom;

/// <summary>
/// Builds a group's world-space clip region by subtracting descendant group
/// shapes from the parent group's own shape (not its world bounds).
///
/// Child shapes are collected in a GeometryGroup with FillRule.EvenOdd and
/// excluded from the parent shape.
/// </summary>
public static class GroupSegmentationClipGeometry
{
    /// <summary>
    /// Value-equality key for one clip computation: two calls whose group, shape, polygon, rounded
    /// bounds and child list all match map to the same cached geometry.
    /// </summary>
    private readonly struct CacheKey : IEquatable<CacheKey>
    {
        public readonly Guid GroupId;
        public readonly int GroupShape;
        public readonly int GroupPolyHash;
        /// <summary>
        /// Bounds times 1000, rounded, so rectangles whose components differ by less than about
        /// 0.0005 share a key; e.g. X 12.3456 is stored as 12346.
        /// </summary>
        public readonly long BX, BY, BW, BH;
        /// <summary>
        /// Folds all child groups into one 64-bit value, so the key size does not grow with the
        /// number of children.
        /// </summary>
        public readonly ulong ChildHash;

        private CacheKey(Guid groupId, int groupShape, int groupPolyHash,
            long bx, long by, long bw, long bh, ulong childHash)
        {
            GroupId = groupId;
            GroupShape = groupShape;
            GroupPolyHash = groupPolyHash;
            BX = bx;
            BY = by;
            BW = bw;
            BH = bh;
            ChildHash = childHash;
        }

        public static CacheKey Create(ImageItemViewModel group, in Rect bounds,
            IReadOnlyList<(ImageItemViewModel group, Rect worldOBB)>? childGroups)
        {
            var (bx, by, bw, bh) = Quant(bounds);
            int gShape = (int)group.GroupShape;
            // Polygon points count only for Polygon shapes; Circle and Square keep 0 here, so
            // leftover polygon data on them does not split the cache.
            int polyHash = gShape == (int)ImageItemViewModel.GroupShapeKind.Polygon
                ? HashPoly(group.GroupPolygonPoints)
                : 0;
            ulong childHash = HashChildren(childGroups);
            return new CacheKey(group.Id, gShape, polyHash, bx, by, bw, bh, childHash);
        }

        /// <summary>
        /// Compares every field, including GroupId, so identical shapes on two different groups are
        /// cached separately.
        /// </summary>
        public bool Equals(CacheKey other) =>
            GroupId.Equals(other.GroupId)
            && GroupShape == other.GroupShape
            && GroupPolyHash == other.GroupPolyHash
            && BX == other.BX && BY == other.BY && BW == other.BW && BH == other.BH
            && ChildHash == other.ChildHash;

        public override bool Equals(object? obj) => obj is CacheKey other && Equals(other);

        public override int GetHashCode()
        {
            var hc = new HashCode();
            hc.Add(GroupId);
            hc.Add(GroupShape);
            hc.Add(GroupPolyHash);
            hc.Add(BX);
            hc.Add(BY);
            hc.Add(BW);
            hc.Add(BH);
            hc.Add(ChildHash);
            return hc.ToHashCode();
        }
    }

    const int CacheCap = 256;
    static readonly Dictionary<CacheKey, Geometry> _cache = new();

    /// <summary>
    /// Builds world clip region for a group object.
    /// If childGroups are provided, their shapes are excluded via CombinedGeometry.
    /// Cached by geometry signature when <paramref name="useCache"/> is true.
    /// </summary>
    /// <param name="useCache">False: always recompute and skip the cache.</param>
    public static Geometry? BuildWorldClipRegion(
        ImageItemViewModel group, 
        Rect groupBounds, 
        IReadOnlyList<(ImageItemViewModel group, Rect worldOBB)>? childGroups, bool freeze = true,
        bool useCache = true)
    {
        if (group.Kind != ImageItemViewModel.BoardObjectKind.Group) return null;

        // With caching off the key stays default and is never read.
        var key = useCache ? CacheKey.Create(group, groupBounds, childGroups) : default;
        // A hit hands back the stored instance itself, so every caller with the same key shares
        // one Geometry object.
        if (useCache && _cache.TryGetValue(key, out var cachedGeom))
            return cachedGeom;

        // Build parent shape
        Geometry? parentShape = GroupBoundaryGeometry.BuildWorld(group, groupBounds, freeze: false);
        // A Polygon with null or fewer than three points makes BuildWorld return null, and the
        // whole clip is then null, not an empty region.
        if (parentShape is null) return null;

        Geometry result = parentShape;

        // Subtract descendant group shapes
        if (childGroups != null && childGroups.Count > 0)
        {
            // Nonzero fill makes the group the union of the children, so an area covered by two
            // overlapping children is still subtracted; under EvenOdd it would count as outside
            // and stay in the clip.
            var subtractGroup = new GeometryGroup { FillRule = FillRule.Nonzero };
            foreach (var (childGroup, childRect) in childGroups)
            {
                // Non-group entries are skipped here, just as HashChildren skips them, so they
                // affect neither the geometry nor the key.
                if (childGroup.Kind == ImageItemViewModel.BoardObjectKind.Group)
                {
                    Geometry? childShape = GroupBoundaryGeometry.BuildWorld(childGroup, childRect, freeze: false);
                    if (childShape is not null)
                        subtractGroup.Children.Add(childShape);
                }
            }

            // If no child gave a shape, the result stays the bare parent shape and no
            // CombinedGeometry is built.
            if (subtractGroup.Children.Count > 0)
            {
                // Exclude keeps the parent area covered by no child; e.g. parent (0,0,100,100)
                // minus child (25,25,50,50) leaves a square frame.
                result = new CombinedGeometry(GeometryCombineMode.Exclude, parentShape, subtractGroup);
            }
        }

        if (freeze && result.CanFreeze)
            result.Freeze();

        // The whole dictionary is dropped instead of one entry, so a new key arriving at 256
        // entries starts a fresh, empty cache.
        if (useCache && _cache.Count >= CacheCap)
            _cache.Clear();

        if (useCache)
            _cache[key] = result;

        return result;
    }

    static (long, long, long, long) Quant(in Rect r)
    {
        // Math.Round with no mode rounds midpoints to even, so 0.0025 * 1000 = 2.5 becomes 2.
        long qx = (long)Math.Round(r.X * 1000);
        long qy = (long)Math.Round(r.Y * 1000);
        long qw = (long)Math.Round(r.Width * 1000);
        long qh = (long)Math.Round(r.Height * 1000);
        return (qx, qy, qw, qh);
    }

    static int HashPoly(IReadOnlyList<Point>? pts)
    {
        // Fewer than three points hash to 0, the same value as a non-polygon.
        if (pts == null || pts.Count < 3) return 0;
        var hc = new HashCode();
        hc.Add(pts.Count);
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            // Scaled by a million and cast to int; normalized coordinates in 0..1 fit easily, e.g.
            // 0.1 becomes 100000.
            hc.Add((int)Math.Round(p.X * 1_000_000));
            hc.Add((int)Math.Round(p.Y * 1_000_000));
        }
        return hc.ToHashCode();
    }

    static ulong HashChildren(IReadOnlyList<(ImageItemViewModel group, Rect worldOBB)>? childGroups)
    {
        // Null and empty lists both give 0, so they produce the same key.
        if (childGroups == null || childGroups.Count == 0) return 0UL;

        // FNV-1a style mixing over a deterministic byte stream. Order-sensitive.
        ulong h = 1469598103934665603UL;
        // Order-sensitive: the same children in another order give a different hash and a cache
        // miss, though the geometry comes out the same.
        foreach (var (g, r) in childGroups)
        {
            if (g.Kind != ImageItemViewModel.BoardObjectKind.Group) continue;

            MixGuid(ref h, g.Id, 1099511628211UL);
            var (qx, qy, qw, qh) = Quant(r);
            MixLong(ref h, qx, 1099511628211UL);
            MixLong(ref h, qy, 1099511628211UL);
            MixLong(ref h, qw, 1099511628211UL);
            MixLong(ref h, qh, 1099511628211UL);
            MixU32(ref h, (byte)g.GroupShape, 1099511628211UL);
            if (g.GroupShape == ImageItemViewModel.GroupShapeKind.Polygon)
                MixU32(ref h, (uint)HashPoly(g.GroupPolygonPoints), 1099511628211UL);
        }
        return h;
    }

    static void MixGuid(ref ulong h, Guid g, ulong prime)
    {
        // TryWriteBytes fills the 16-byte span with the Guid's bytes; each byte is XORed into h,
        // then h is multiplied by the prime.
        Span<byte> tmp = stackalloc byte[16];
        g.TryWriteBytes(tmp);
        for (int i = 0; i < 16; i++) { h ^= tmp[i]; h *= prime; }
    }

    static void MixLong(ref ulong h, long v, ulong prime)
    {
        // Cast to ulong keeps the two's-complement bits, so negative quantized coordinates hash
        // too; the eight bytes go in lowest first.
        ulong u = (ulong)v;
        for (int i = 0; i < 8; i++) { h ^= (byte)(u & 0xFF); h *= prime; u >>= 8; }
    }

    static void MixU32(ref ulong h, uint v, ulong prime)
    {
        // Four bytes, least significant first, with the same XOR-then-multiply step as MixLong.
        h ^= (byte)(v & 0xFF); h *= prime;
        h ^= (byte)((v >> 8) & 0xFF); h *= prime;
        h ^= (byte)((v >> 16) & 0xFF); h *= prime;
        h ^= (byte)((v >> 24) & 0xFF); h *= prime;
    }
}
