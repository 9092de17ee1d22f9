using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;

namespace InRef.Services
{
    /// <summary>
    /// Persisted tile-pyramid manifest (<c>pyramid.json</c>) for one image. The manifest is
    /// the source of truth for pyramid validity: every field is checked against the same
    /// (source-last-write-ticks, tile size, bootstrap detail, max detail) keys the in-memory
    /// pyramid id encodes, so a stale cache from an older session can never be stitched
    /// against a different source.
    /// </summary>
    public sealed class TilePyramidManifest
    {
        /// <summary>Bumped any time the on-disk pyramid layout or per-level math changes.</summary>
        public int SchemaVersion { get; set; }

        /// <summary>Source file path this pyramid was built from.</summary>
        public string SourcePath { get; set; } = "";

        /// <summary><see cref="System.IO.File.GetLastWriteTimeUtc"/>.Ticks of the source when the pyramid was built.</summary>
        public long SourceLastWriteTicks { get; set; }

        /// <summary>Source byte length when the pyramid was built. Matches <c>TilePyramidStore.ComputePyramidId</c>.</summary>
        public long FileSize { get; set; }

        /// <summary>
        /// Full-resolution source dimensions in pixels. Each level's Width and Height are derived
        /// from these and its Downscale.
        /// </summary>
        public int OriginalWidth { get; set; }
        public int OriginalHeight { get; set; }

        /// <summary>Edge length, in source pixels, of each tile. Native-resolution source rectangle per side; no padding, except the rightmost/bottom-most tiles per level can be smaller.</summary>
        public int TileSize { get; set; } = 256;

        /// <summary>Detail tier made available before the idle backfill completes. A viewport above this threshold may still create one targeted effective tier.</summary>
        public int BootstrapMaxDetail { get; set; }

        /// <summary>Highest decoded detail the generator is allowed to produce. Lossless caps are deliberately below codec hard limits.</summary>
        public int MaximumDetail { get; set; }

        /// <summary>Available decoded tiers and targeted viewport tiers, in no guaranteed order; callers must reason by <see cref="Level.Downscale"/>, never list position.</summary>
        public List<Level> Levels { get; set; } = new();

        /// <summary>
        /// One decoded tier. Width and Height are in level pixels; TilesX and TilesY give the tile
        /// grid that the level's L{Downscale}.idx index covers.
        /// </summary>
        public sealed class Level
        {
            public int Downscale { get; set; }
            public int Width { get; set; }
            public int Height { get; set; }
            public int TilesX { get; set; }
            public int TilesY { get; set; }
        }
    }

    /// <summary>
    /// Immutable per-level tile index loaded from <c>L{downscale}.idx</c>. Coordinates are
    /// dense 0-relative grid positions within the level; missing tiles are simply not marked
    /// present, and coordinates outside the grid are never found.
    /// </summary>
    public sealed class TileLevelIndex
    {
        /// <summary>
        /// The first Int32 of every index file. Any other value makes Load throw before any entry
        /// is read.
        /// </summary>
        private const int Magic = 1230133297;

        private readonly int _tilesX;
        private readonly int _tilesY;
        private readonly Entry[] _entries;
        /// <summary>
        /// Parallel to _entries. A default Entry is a valid value, so presence is tracked here and
        /// not by a sentinel offset.
        /// </summary>
        private readonly bool[] _present;

        public readonly record struct Entry(long Offset, int Length, int PixelW, int PixelH);

        private TileLevelIndex(int tilesX, int tilesY, Entry[] entries, bool[] present)
        {
            _tilesX = tilesX;
            _tilesY = tilesY;
            _entries = entries;
            _present = present;
        }

        public bool TryGet(int tx, int ty, out Entry entry)
        {
            if (tx < 0 || ty < 0 || tx >= _tilesX || ty >= _tilesY)
            {
                entry = default;
                return false;
            }

            // Row-major layout. In a 4-wide grid, tile (1,2) maps to index 2*4+1 = 9.
            int index = ty * _tilesX + tx;
            if (!_present[index])
            {
                entry = default;
                return false;
            }

            entry = _entries[index];
            return true;
        }

        /// <summary>Loads an <c>L{n}.idx</c> file produced by <c>TilePyramidBuilder</c>: 28-byte header (magic, four header fields, tile grid width and height) followed by 28-byte entries (tx,ty,jpegOffset,jpegLength,pixelW,pixelH). Entries outside the grid are skipped.</summary>
        public static TileLevelIndex Load(string idxPath)
        {
            // Write and Delete are shared so a builder can still be writing or replacing the file
            // while it is read. The entry loop reads to whatever length the file has at that
            // moment.
            using var fs = new FileStream(idxPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            using var br = new BinaryReader(fs, System.Text.Encoding.UTF8, leaveOpen: true);
            int magic = br.ReadInt32();
            if (magic != Magic) throw new InvalidDataException("Bad tile index magic");
            // The four header fields between the magic and the grid size are skipped unread.
            br.ReadInt32();
            br.ReadInt32();
            br.ReadInt32();
            br.ReadInt32();
            int tilesX = br.ReadInt32();
            int tilesY = br.ReadInt32();
            // The arrays are sized from header values. A zero-width or zero-height grid yields
            // empty arrays, so every TryGet then returns false.
            var entries = new Entry[tilesX * tilesY];
            var present = new bool[tilesX * tilesY];
            // Entries are consumed in 28-byte records until end of stream. A truncated final
            // record makes the BinaryReader throw EndOfStreamException.
            while (fs.Position < fs.Length)
            {
                int tx = br.ReadInt32();
                int ty = br.ReadInt32();
                long off = br.ReadInt64();
                int len = br.ReadInt32();
                int pw = br.ReadInt32();
                int ph = br.ReadInt32();
                // Out-of-grid entries are skipped rather than rejected. For a duplicate
                // coordinate, the later entry wins.
                if (tx >= 0 && ty >= 0 && tx < tilesX && ty < tilesY)
                {
                    int index = ty * tilesX + tx;
                    entries[index] = new Entry(off, len, pw, ph);
                    present[index] = true;
                }
            }
            return new TileLevelIndex(tilesX, tilesY, entries, present);
        }
    }

    /// <summary>
    /// Bounded LRU cache keyed by a small struct <see cref="Key"/> (kind + string + 3 ints).
    /// All three cache kinds — full previews, on-demand progressive LODs, and pyramid tiles —
    /// share one settings budget, so clearing it (the same trigger that flushes the old separate
    /// LOD caches) reclaims every decoded bitmap viewport navigation produced.
    /// </summary>
    public sealed class UnifiedBitmapCache
    {
        /// <summary>
        /// Any smaller requested budget is raised to 64 MiB, so BudgetBytes can be larger than the
        /// value passed in.
        /// </summary>
        private const long MinimumTotalBudgetBytes = 64L * 1024 * 1024;
        private const long MinimumCanonicalPreviewBudgetBytes = 8L * 1024 * 1024;
        private const long MaximumCanonicalPreviewBudgetBytes = 64L * 1024 * 1024;
        /// <summary>
        /// Previews this narrow or narrower go to their own LRU. Large tiles and LODs therefore
        /// cannot evict the small thumbnails.
        /// </summary>
        private const int CanonicalPreviewMaxWidth = 64;

        public enum Kind : byte { Preview = 1, Lod = 2, Tile = 3 }

        public readonly record struct Key(Kind K, string A, int B, int C = 0, int D = 0);

        private readonly LruCache<Key, BitmapSource> _cache;
        private readonly LruCache<Key, BitmapSource> _canonicalPreviews;
        private long _budgetBytes;

        public UnifiedBitmapCache(long budgetBytes)
        {
            var (live, canonical, total) = SplitBudget(budgetBytes);
            // The live cache receives the total minus the canonical share. For a 1 GiB budget that
            // is 1024 − 64 = 960 MiB.
            _cache = new LruCache<Key, BitmapSource>(live, EstimateBitmapBytes, 1);
            _canonicalPreviews = new LruCache<Key, BitmapSource>(canonical, EstimateBitmapBytes, 1);
            _budgetBytes = total;
        }

        public void SetBudgetBytes(long budgetBytes)
        {
            var (live, canonical, total) = SplitBudget(budgetBytes);
            _cache.SetBudget(live);
            _canonicalPreviews.SetBudget(canonical);
            _budgetBytes = total;
        }

        public long BudgetBytes => _budgetBytes;

        public long CurrentBytes => _cache.CurrentBytes + _canonicalPreviews.CurrentBytes;

        public bool TryGet(Key key, out BitmapSource? bmp) => SelectCache(key).TryGet(key, out bmp);

        /// <summary>
        /// Returns the nearest positive-power-of-two preview tier at or below the request. The
        /// widths are widened to double so two-billion-pixel dimensions cannot wrap the shift.
        /// The caller uses this before retaining a file-backed surface, which promotes an already
        /// installed lower decode without decoding again.
        /// </summary>
        public bool TryGetBestPreview(string source, int desiredWidth, int maxPreviewWidth, out BitmapSource? bmp)
        {
            desiredWidth = Math.Max(1, desiredWidth);
            maxPreviewWidth = Math.Max(desiredWidth, maxPreviewWidth);

            if (TryGet(new Key(Kind.Preview, source, desiredWidth, 0, 0), out bmp))
                return true;

            int firstLargerTier = 0;
            // Probes every power of two above the request up to maxPreviewWidth, smallest first.
            // The first hit is therefore the least oversized preview.
            for (int w = 1; w <= maxPreviewWidth; w <<= 1)
            {
                if (w > desiredWidth)
                {
                    firstLargerTier = w;
                    if (TryGet(new Key(Kind.Preview, source, w, 0, 0), out bmp))
                        return true;
                }

                // Stops before w << 1 would overflow past 2^30.
                if (w > (1 << 29))
                    break;
            }

            // An exact fit has already been checked. Check the policy-clamped source tier even
            // when it is not a power of two; this preserves the old cache-only fallback when a
            // source is wider than the decoded-preview safety cap.
            if (maxPreviewWidth > desiredWidth &&
                maxPreviewWidth != firstLargerTier &&
                TryGet(new Key(Kind.Preview, source, maxPreviewWidth, 0, 0), out bmp))
            {
                return true;
            }

            // Starts at the largest power of two strictly below the request, because the exact
            // width was already tried. For desiredWidth 512 it starts at 256.
            for (int w = HighestPowerOfTwoAtMost(desiredWidth - 1); w >= 1; w >>= 1)
            {
                if (TryGet(new Key(Kind.Preview, source, w, 0, 0), out bmp))
                    return true;
            }

            bmp = null;
            return false;
        }

        /// <summary>
        /// Finds a cached preview that is at least as sharp as the request without decoding or
        /// allocating. Viewport replacements use this to preserve a zoom-in instead of replacing
        /// a 512px visual with a cached/source 256px image during a pan-only request.
        /// </summary>
        public bool TryGetPreviewAtLeast(string source, int desiredWidth, int maxPreviewWidth, out BitmapSource? bmp)
        {
            desiredWidth = Math.Max(1, desiredWidth);
            maxPreviewWidth = Math.Max(desiredWidth, maxPreviewWidth);

            if (TryGet(new Key(Kind.Preview, source, desiredWidth, 0, 0), out bmp))
                return true;

            int firstLargerTier = 0;
            for (int w = 1; w <= maxPreviewWidth; w <<= 1)
            {
                if (w > desiredWidth)
                {
                    firstLargerTier = w;
                    if (TryGet(new Key(Kind.Preview, source, w, 0, 0), out bmp))
                        return true;
                }

                if (w > (1 << 29))
                    break;
            }

            // The same non-power-of-two maximum fallback as TryGetBestPreview. Tiers below the
            // request are deliberately not searched here.
            if (maxPreviewWidth > desiredWidth &&
                maxPreviewWidth != firstLargerTier &&
                TryGet(new Key(Kind.Preview, source, maxPreviewWidth, 0, 0), out bmp))
            {
                return true;
            }

            bmp = null;
            return false;
        }

        /// <summary>
        /// Finds the sharpest cached LOD that remains below the current effective tier. This lets
        /// navigation replace a coarse visual with an interrupted progressive step, then with the
        /// exact completed tier, without ever choosing a source tier above the limit.
        /// </summary>
        public bool TryGetBestLod(string source, int desiredWidth, int minimumUsefulWidth,
            int maximumWidth, out BitmapSource? bmp)
        {
            desiredWidth = Math.Max(1, desiredWidth);
            minimumUsefulWidth = Math.Max(0, minimumUsefulWidth);
            maximumWidth = Math.Max(desiredWidth, maximumWidth);

            // The exact tier counts only if it is above the usefulness floor. With a minimum of 0,
            // any exact match qualifies.
            if (desiredWidth > minimumUsefulWidth &&
                TryGet(new Key(Kind.Lod, source, desiredWidth, 0, 0), out bmp))
            {
                return true;
            }

            // Progressive tiers are either positive powers of two or the policy-selected maximum.
            // Walk both directions from the current tier and let log2 distance decide the nearer
            // cached result. Ties prefer the larger tier (a slight upscale has finer visible edges
            // than a slight downscale). Worst case is about 32 + log2(maximumWidth) probes, but
            // once one side matches, only the remaining other side is probed. Preserve the cached
            // full-width tier beyond the doubling path; the source-download bootstrap can display
            // it before source stitching exists, and the progressive decoder adopts it directly.
            int smaller = HighestPowerOfTwoAtMost(desiredWidth - 1);
            int larger = GetFirstLargerTier(desiredWidth, maximumWidth);

            // The loop ends when the smaller side has fallen to the floor and GetNextLargerTier
            // has returned 0 past the maximum.
            while (smaller > minimumUsefulWidth || larger > desiredWidth)
            {
                // When both sides remain, the probe goes to whichever is nearer in log2 distance.
                // For desired 300, smaller 256 and larger 512, 512*256 > 300*300, so 256 is probed
                // first.
                if (smaller <= minimumUsefulWidth ||
                    (larger > desiredWidth && IsLargerTierNearerOrTied(smaller, larger, desiredWidth)))
                {
                    if (TryGet(new Key(Kind.Lod, source, larger, 0, 0), out bmp))
                        return true;

                    larger = GetNextLargerTier(larger, maximumWidth);
                }
                else
                {
                    if (TryGet(new Key(Kind.Lod, source, smaller, 0, 0), out bmp))
                        return true;

                    smaller >>= 1;
                }
            }

            bmp = null;
            return false;
        }

        public void Add(Key key, BitmapSource bmp) => SelectCache(key).Add(key, bmp);

        public void Clear()
        {
            _cache.Clear();
            _canonicalPreviews.Clear();
        }

        /// <summary>
        /// Drops every cached file-backed view for a source that has been rewritten or deleted.
        /// Tile entries use a separate pyramid identity and continue to be invalidated by
        /// <see cref="InvalidatePyramid"/>; this conservative kind-B key cannot clear either one.
        /// </summary>
        public int InvalidateSourcePath(string path) => InvalidateSource(path);

        public int InvalidateSource(string source)
        {
            // Source matching ignores case in both caches, so differently cased spellings of one
            // path are all invalidated. Tile keys are left untouched.
            int removed = _cache.RemoveWhere(k =>
                (k.K == Kind.Preview || k.K == Kind.Lod) &&
                string.Equals(k.A, source, StringComparison.OrdinalIgnoreCase));
            removed += _canonicalPreviews.RemoveWhere(k =>
                k.K == Kind.Preview &&
                string.Equals(k.A, source, StringComparison.OrdinalIgnoreCase));
            return removed;
        }

        /// <summary>
        /// Drops the decoded tile entries for one rewritten pyramid. Without this, a rebuild
        /// that landed on the same cache key (source rewritten but content key colliding, e.g.
        /// in-place edits) would serve the pre-rewrite tiles forever.
        /// </summary>
        public int InvalidatePyramid(string pyramidId)
        {
            // Pyramid ids are compared ordinally, unlike the case-insensitive source paths above.
            return _cache.RemoveWhere(k => k.K == Kind.Tile && k.A == pyramidId);
        }

        private LruCache<Key, BitmapSource> SelectCache(Key key)
        {
            return key.K == Kind.Preview && key.B <= CanonicalPreviewMaxWidth
                ? _canonicalPreviews
                : _cache;
        }

        /// <summary>
        /// Assumes 4 bytes per pixel whatever the actual pixel format. A 1024×512 bitmap is counted
        /// as 2 MiB.
        /// </summary>
        private static long EstimateBitmapBytes(BitmapSource bitmap)
            => (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;

        private static (long Live, long Canonical, long Total) SplitBudget(long requestedBudgetBytes)
        {
            long total = Math.Max(MinimumTotalBudgetBytes, requestedBudgetBytes);
            // One sixteenth of the total, clamped to between 8 and 64 MiB. A 64 MiB total gives 4,
            // which is raised to 8. A 2 GiB total gives 128, which is capped at 64.
            long canonical = Math.Clamp(
                total / 16,
                MinimumCanonicalPreviewBudgetBytes,
                MaximumCanonicalPreviewBudgetBytes);
            // Keeps the live budget at 1 or more, in case the canonical share would exhaust the
            // total.
            return (Math.Max(1, total - canonical), canonical, total);
        }

        private static int HighestPowerOfTwoAtMost(int value)
        {
            if (value < 1)
                return 0;

            int result = 1;
            // Compares against value / 2 so that doubling can never overflow. For 300 the result
            // is 256.
            while (result <= value / 2)
                result <<= 1;
            return result;
        }

        private static int NextPowerOfTwoAtLeast(int value)
        {
            if (value <= 1)
                return 1;

            int result = 1;
            // Capped at 2^30. For inputs above that, the result is smaller than the input, which
            // GetFirstLargerTier detects and maps to maximumWidth.
            while (result < value && result <= (1 << 29))
                result <<= 1;
            return result;
        }

        /// <summary>
        /// Finds the doubling path's next tier above <paramref name="desiredWidth"/>, clamped to
        /// the sharpest candidate allowed by policy. Returns zero for max-detail requests because
        /// no cache key is even potentially sharper.
        /// </summary>
        private static int GetFirstLargerTier(int desiredWidth, int maximumWidth)
        {
            // Guards desiredWidth + 1 against overflow.
            if (maximumWidth <= desiredWidth || desiredWidth == int.MaxValue)
                return 0;

            int powerOfTwo = NextPowerOfTwoAtLeast(desiredWidth + 1);
            if (powerOfTwo <= desiredWidth || powerOfTwo > maximumWidth)
                return maximumWidth;
            return powerOfTwo;
        }

        /// <summary>
        /// Returns the next doubling-path tier above the current one. When the current tier is
        /// not a power of two, its next power-of-two tier may already be <c>maximumWidth</c>.
        /// </summary>
        private static int GetNextLargerTier(int currentWidth, int maximumWidth)
        {
            if (currentWidth <= 0 || currentWidth >= maximumWidth)
                return 0;

            // Doubling is attempted only while it cannot overflow. Past that point, or when the
            // double exceeds the cap, the maximum itself is the last tier.
            if (currentWidth <= (1 << 29))
            {
                int next = currentWidth << 1;
                if (next > currentWidth && next <= maximumWidth)
                    return next;
            }

            return maximumWidth;
        }

        /// <summary>
        /// Computes <c>|log2(large ÷ desired)| ≤ |log2(desired ÷ small)|</c> without floating
        /// point. Both distances are powers of two; equality intentionally favours upscaling.
        /// </summary>
        private static bool IsLargerTierNearerOrTied(int smallerWidth, int largerWidth, int desiredWidth)
        {
            // Cross-multiplies in long. larger/desired ≤ desired/small becomes larger·small ≤
            // desired², and the product of two int widths fits in a long.
            return (long)largerWidth * smallerWidth <= (long)desiredWidth * desiredWidth;
        }
    }
}
