/*
 * Holds a layered BGRA32 image and all the code that edits or renders it: building it from layers
 * or a bitmap, PNG encoding and decoding, document-wide adjustments, brush painting, smudge and
 * clone dabs, and stroke capture with undo/redo patches. Edits write straight into a layer's pixel
 * array, then mark a dirty rectangle of the composite. The composite WriteableBitmap is created on
 * first read of CompositeBitmap, and each later read recomposes only the dirty rectangle. Compose
 * blends visible layers bottom to top in premultiplied form, then runs the filter preset and
 * hue/saturation/lightness. Each change is reported through Changed, whose flags say whether the
 * composite changed, whether the edit commits the document and whether it ends a stroke. A
 * captured stroke runs BeginStrokeCapture, then PaintSegmentCaptured or TransferBrushDab with that
 * capture, then CompleteStrokeCapture or CancelStrokeCapture.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Foundation;
using InRef.Services;

namespace InRef.ViewModels;

/// <summary>
/// An editable layered BGRA32 image: the layers are composited bottom to top, then the
/// document-wide filter preset and hue/saturation/lightness adjustments apply to the result.
/// </summary>
public sealed partial class RasterDocumentViewModel : ObservableObject
{
    /// <summary>
    /// The layer that every brush, smudge and restore call works on; the constructor sets it to the
    /// top layer.
    /// </summary>
    private RasterLayerViewModel? _activeLayer;
    private RasterImageFilterPreset _filterPreset;
    private double _hueDegrees;
    private double _saturation;
    private double _lightness;
    /// <summary>
    /// Stays null until CompositeBitmap is first read; until then invalidations only grow
    /// _dirtyRegion.
    /// </summary>
    private WriteableBitmap? _compositeBitmap;
    /// <summary>
    /// Union of the rectangles whose composite pixels are stale; empty means the bitmap matches the
    /// layers.
    /// </summary>
    private Int32Rect _dirtyRegion = Int32Rect.Empty;

    public RasterDocumentViewModel(
        int pixelWidth,
        int pixelHeight,
        IEnumerable<RasterLayerViewModel> layers,
        string? sourceDisplayName = null,
        string? originalImagePath = null,
        string? importWarning = null)
    {
        // A zero or negative size on either axis throws, always naming pixelWidth.
        if (pixelWidth <= 0 || pixelHeight <= 0)
            throw new ArgumentOutOfRangeException(nameof(pixelWidth));
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        SourceName = sourceDisplayName ?? string.Empty;
        SourcePath = originalImagePath ?? string.Empty;
        ImportWarning = importWarning ?? string.Empty;
        Layers = new ObservableCollection<RasterLayerViewModel>();
        // A null layer sequence is treated as empty, which then gets the default transparent
        // layer.
        foreach (var layer in layers ?? Array.Empty<RasterLayerViewModel>())
        {
            // Compose, WriteRegion and PaintDab index every layer with the document's PixelWidth,
            // so a layer of another size would be read at wrong offsets.
            if (layer.PixelWidth != pixelWidth || layer.PixelHeight != pixelHeight)
                throw new ArgumentException("Every layer must match the document size.", nameof(layers));
            // Attach also subscribes OnLayerChanged, so each layer's own changes reach this
            // document's Changed event.
            Attach(layer);
        }

        // A document always has one layer to paint on; an empty stack gets a transparent one.
        if (Layers.Count == 0)
            Attach(CreateTransparentLayer("Layer 1"));
        // The top of the stack (the last entry) starts as the active layer.
        _activeLayer = Layers[^1];
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }

    /// <summary>The first layer is the bottom of the stack.</summary>
    public ObservableCollection<RasterLayerViewModel> Layers { get; }

    public string SourceName { get; }
    /// <summary>
    /// Settable, unlike SourceName and ImportWarning, which are fixed at construction.
    /// </summary>
    public string SourcePath { get; set; }
    public string OriginalSourceAssetId { get; set; } = string.Empty;
    public string ImportWarning { get; }

    /// <summary>
    /// Raised for painting, restores, patches, adjustments, new layers and forwarded layer changes;
    /// the event arguments carry the three flags passed to RaiseChanged.
    /// </summary>
    public event EventHandler<RasterDocumentChangedEventArgs>? Changed;

    public RasterLayerViewModel? ActiveLayer
    {
        get => _activeLayer;
        set
        {
            // Only a layer of this document can become active.
            if (value is not null && !Layers.Contains(value)) return;
            // Null is accepted, after which painting, TransferBrushDab and the active-layer
            // capture and restore calls do nothing.
            SetField(ref _activeLayer, value);
        }
    }

    public RasterImageFilterPreset FilterPreset
    {
        get => _filterPreset;
        // All four adjustment setters go through SetImageAdjustments, so clamping, notification
        // and invalidation stay in one place, and a setter change always adds history.
        set => SetImageAdjustments(value, _hueDegrees, _saturation, _lightness);
    }

    public double HueDegrees
    {
        get => _hueDegrees;
        set => SetImageAdjustments(_filterPreset, value, _saturation, _lightness);
    }

    public double Saturation
    {
        get => _saturation;
        set => SetImageAdjustments(_filterPreset, _hueDegrees, value, _lightness);
    }

    public double Lightness
    {
        get => _lightness;
        set => SetImageAdjustments(_filterPreset, _hueDegrees, _saturation, value);
    }

    /// <summary>
    /// The live composite. It is updated in place (never frozen), so holders see later edits.
    /// </summary>
    public BitmapSource CompositeBitmap
    {
        get
        {
            // The first read makes a full-size 96 DPI Bgra32 bitmap and marks all of it dirty, so
            // the flush below fills it completely.
            if (_compositeBitmap is null)
            {
                _compositeBitmap = new WriteableBitmap(PixelWidth, PixelHeight, 96, 96, PixelFormats.Bgra32, null);
                _dirtyRegion = new Int32Rect(0, 0, PixelWidth, PixelHeight);
            }

            // Writes only the rectangle that went stale since the last read, then returns the same
            // bitmap instance each time.
            FlushComposite();
            return _compositeBitmap;
        }
    }

    public static RasterDocumentViewModel FromBitmap(
        BitmapSource source,
        string layerName,
        string? sourceName = null,
        string? sourcePath = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Any other pixel format is converted so the pixels can be copied as four bytes per pixel.
        BitmapSource bgra = source.Format == PixelFormats.Bgra32
            ? source
            : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        // checked makes an oversized image throw OverflowException instead of allocating a buffer
        // of the wrong size.
        int stride = checked(bgra.PixelWidth * 4);
        var pixels = new byte[checked(stride * bgra.PixelHeight)];
        bgra.CopyPixels(pixels, stride, 0);
        // The imported image becomes a single layer with a fresh id.
        var layer = new RasterLayerViewModel(Guid.NewGuid(), layerName, bgra.PixelWidth, bgra.PixelHeight, pixels);
        return new RasterDocumentViewModel(bgra.PixelWidth, bgra.PixelHeight, [layer], sourceName, sourcePath);
    }

    public static byte[] EncodeLayerPng(RasterLayerViewModel layer)
    {
        ArgumentNullException.ThrowIfNull(layer);
        return EncodePng(layer.Pixels, layer.PixelWidth, layer.PixelHeight);
    }

    public static RasterLayerViewModel DecodeLayerPng(Guid id, string name, int pixelWidth, int pixelHeight, byte[] pngBytes)
    {
        // The bytes are wrapped read-only; the stream is disposed when the method returns.
        using var stream = new MemoryStream(pngBytes, writable: false);
        // OnLoad decodes the whole image before the stream is disposed; PreservePixelFormat keeps
        // the stored format so the conversion below runs only when it differs.
        BitmapSource frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        // The size is checked before conversion, so a PNG of another size is rejected with
        // InvalidDataException.
        if (frame.PixelWidth != pixelWidth || frame.PixelHeight != pixelHeight)
            throw new InvalidDataException("The layer image does not match the document size.");
        if (frame.Format != PixelFormats.Bgra32)
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int stride = checked(pixelWidth * 4);
        var pixels = new byte[checked(stride * pixelHeight)];
        frame.CopyPixels(pixels, stride, 0);
        return new RasterLayerViewModel(id, name, pixelWidth, pixelHeight, pixels);
    }

    /// <summary>
    /// PNG of the adjusted composite; a positive decodeWidth below the document width scales it
    /// down to that width, keeping the aspect ratio.
    /// </summary>
    public byte[] EncodeCompositePng(int decodeWidth = 0)
    {
        int stride = checked(PixelWidth * 4);
        var pixels = new byte[checked(stride * PixelHeight)];
        // Composes the full image, adjustments included, into a fresh buffer; the cached composite
        // bitmap and _dirtyRegion are left alone.
        Compose(new Int32Rect(0, 0, PixelWidth, PixelHeight), pixels, stride);
        // Zero, negative or not-smaller widths give the full-size PNG, so the output is never
        // scaled up.
        if (decodeWidth <= 0 || decodeWidth >= PixelWidth)
            return EncodePng(pixels, PixelWidth, PixelHeight);

        // Height follows the aspect ratio: a 1000×600 document at decodeWidth 250 gives round(600
        // × 0.25) = 150. Max keeps at least one row, e.g. 4000×3 at 100 gives round(0.075) = 0,
        // raised to 1.
        int height = Math.Max(1, (int)Math.Round(PixelHeight * (decodeWidth / (double)PixelWidth)));
        var full = BitmapSource.Create(PixelWidth, PixelHeight, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        // Each axis gets its own factor from the rounded height, so the result is exactly
        // decodeWidth by height pixels.
        var scaled = new TransformedBitmap(full, new ScaleTransform(
            decodeWidth / (double)PixelWidth, height / (double)PixelHeight));
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(scaled));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    public RasterLayerViewModel AddLayer()
    {
        // The name comes from the current count (three layers give "Layer 4") and is not checked
        // against existing names.
        var layer = CreateTransparentLayer("Layer " + (Layers.Count + 1));
        // The new layer goes directly above the active one and becomes active.
        int index = _activeLayer is null ? Layers.Count : Layers.IndexOf(_activeLayer) + 1;
        // With no active layer the index equals Layers.Count, which appends the layer on top.
        Attach(layer, index);
        // Set through the property so PropertyChanged is raised for the new active layer.
        ActiveLayer = layer;
        RaiseChanged(affectsComposite: true, commitsDocument: true);
        return layer;
    }

    public void SetImageAdjustments(
        RasterImageFilterPreset filterPreset,
        double hueDegrees,
        double saturation,
        double lightness,
        bool addHistory = true)
    {
        // An undefined enum value falls back to Original instead of reaching Adjust.
        var preset = Enum.IsDefined(filterPreset) ? filterPreset : RasterImageFilterPreset.Original;
        // Non-finite inputs become 0 before clamping; hue is kept to -180..180 degrees, saturation
        // and lightness to -100..100.
        double hue = Normalize(hueDegrees, -180, 180);
        double sat = Normalize(saturation, -100, 100);
        double light = Normalize(lightness, -100, 100);
        // Compared after normalizing, so setting saturation to 150 while it is already 100 changes
        // nothing and raises no event.
        if (preset == _filterPreset && hue == _hueDegrees && sat == _saturation && light == _lightness)
            return;

        _filterPreset = preset;
        _hueDegrees = hue;
        _saturation = sat;
        _lightness = light;
        // All four properties are raised whenever any one of them changed.
        Raise(nameof(FilterPreset));
        Raise(nameof(HueDegrees));
        Raise(nameof(Saturation));
        Raise(nameof(Lightness));
        // Adjustments act on every pixel, so the whole document is marked dirty.
        InvalidateComposite(new Int32Rect(0, 0, PixelWidth, PixelHeight));
        // Restoring saved values (addHistory false) is not an edit of the document.
        RaiseChanged(affectsComposite: true, commitsDocument: addHistory);
    }

    public void ResetImageAdjustments()
        => SetImageAdjustments(RasterImageFilterPreset.Original, 0, 0, 0);

    /// <summary>
    /// An unknown layer id gives an empty array.
    /// </summary>
    public byte[] CaptureLayerPixels(Guid layerId)
        => FindLayer(layerId)?.CopyPixels() ?? Array.Empty<byte>();

    public byte[] CaptureActiveLayerPixels()
        => _activeLayer?.CopyPixels() ?? Array.Empty<byte>();

    public void RestoreActiveLayerPixels(byte[] pixels, bool commitsDocument)
    {
        // Without an active layer nothing is restored and no event is raised.
        if (_activeLayer is null) return;
        _activeLayer.RestorePixels(pixels);
        // The whole document is invalidated because any part of the layer may differ.
        InvalidateComposite(new Int32Rect(0, 0, PixelWidth, PixelHeight));
        RaiseChanged(affectsComposite: true, commitsDocument: commitsDocument);
    }

    /// <summary>
    /// Unlike RestoreActiveLayerPixels, this always commits the document and flags the change as a
    /// stroke commit.
    /// </summary>
    internal void RestoreLayerPixels(RasterLayerViewModel layer, byte[] pixels)
    {
        layer.RestorePixels(pixels);
        InvalidateComposite(new Int32Rect(0, 0, PixelWidth, PixelHeight));
        RaiseChanged(affectsComposite: true, commitsDocument: true, isStrokeCommit: true);
    }

    /// <summary>
    /// Starts recording the tiles a stroke touches on the given layer; null when the layer is not
    /// in this document, is locked or hidden.
    /// </summary>
    internal RasterStrokeCapture? BeginStrokeCapture(Guid layerId)
    {
        var layer = FindLayer(layerId);
        // Painting is refused on locked or hidden layers, so no capture is started for them
        // either.
        if (layer is null || layer.IsLocked || !layer.IsVisible) return null;
        return new RasterStrokeCapture(this, layer);
    }

    /// <summary>
    /// Closes the capture and returns the changed tiles as an undo/redo patch; null when nothing
    /// changed or the capture was already closed.
    /// </summary>
    internal RasterStrokePatch? CompleteStrokeCapture(RasterStrokeCapture? capture)
    {
        // A capture from another document, or one already closed, gives null; TryClose makes sure
        // only one of complete or cancel acts on a capture.
        if (capture is null || !ReferenceEquals(capture.Owner, this) || !capture.TryClose()) return null;
        // Tiles whose bytes are equal before and after are dropped, so a stroke that changed
        // nothing (such as erasing already transparent pixels) yields no patch.
        var tiles = capture.Tiles
            .Where(tile => !tile.Before.AsSpan().SequenceEqual(tile.After))
            .Select(tile => new RasterStrokeTilePatch(tile.Region, tile.Before, tile.After))
            .ToList();
        if (tiles.Count == 0) return null;
        // The commit event is raised only when there is a patch to return.
        RaiseChanged(affectsComposite: true, commitsDocument: true, isStrokeCommit: true);
        return new RasterStrokePatch(this, capture.Layer, tiles);
    }

    /// <summary>Puts every captured tile back to its state before the stroke.</summary>
    internal void CancelStrokeCapture(RasterStrokeCapture? capture)
    {
        // The same owner and closing checks as CompleteStrokeCapture, so a closed capture cannot
        // be cancelled after being completed.
        if (capture is null || !ReferenceEquals(capture.Owner, this) || !capture.TryClose()) return;
        foreach (var tile in capture.Tiles)
        {
            // Each tile's before bytes go back into the layer and its rectangle is marked dirty.
            WriteRegion(capture.Layer, tile.Region, tile.Before);
            InvalidateComposite(tile.Region);
        }

        // The layer is told once, after all tiles are written.
        capture.Layer.InvalidatePixels();
        // commitsDocument is false because the layer ends as it was before the stroke.
        RaiseChanged(affectsComposite: true, commitsDocument: false);
    }

    /// <summary>Writes the patch's before (undo) or after (redo) tiles into its layer.</summary>
    internal bool ApplyStrokePatch(RasterStrokePatch patch, RasterStrokePatchSide side, bool requestRender = true)
    {
        // A patch from another document, or for a layer no longer in Layers, is not applied and
        // gives false.
        if (patch is null || !ReferenceEquals(patch.Owner, this) || !Layers.Contains(patch.Layer)) return false;
        foreach (var tile in patch.Tiles)
        {
            // The side picks undo (Before) or redo (After) bytes for every tile.
            WriteRegion(patch.Layer, tile.Region, side == RasterStrokePatchSide.Before ? tile.Before : tile.After);
            InvalidateComposite(tile.Region);
        }

        patch.Layer.InvalidatePixels();
        // With requestRender false the change still commits, and the tiles are still marked dirty,
        // so the next read of CompositeBitmap shows them.
        RaiseChanged(affectsComposite: requestRender, commitsDocument: true, isStrokeCommit: true);
        return true;
    }

    /// <summary>
    /// Paints dabs along a segment onto the active layer without a stroke capture. customTip holds
    /// gradient stops (ARGB) that replace the colour, scale the opacity applied to those stops, and
    /// referenceWidth the unpressured diameter that sets the dab spacing. directUpdate refreshes
    /// the composite at once and raises no change event (private documents such as the live
    /// board-brush bitmap).
    /// </summary>
    public bool PaintSegment(
        Point from,
        Point to,
        double diameter,
        uint argb,
        bool eraser,
        double hardness,
        double flow,
        RasterBrushTipMask? tipMask,
        double spacing,
        double angleDegrees = 0,
        IReadOnlyList<uint>? customTip = null,
        double scale = 1,
        bool includeStart = true,
        RasterBrushDynamics? dynamics = null,
        double referenceWidth = 0,
        bool directUpdate = false)
        => PaintCore(from, to, diameter, argb, eraser, hardness, flow, tipMask, spacing, angleDegrees,
            customTip, scale, includeStart, null, dynamics, referenceWidth, directUpdate);

    /// <summary>
    /// Paints dabs along a segment. With a capture, the layer must still be the capture's active
    /// layer, and the brush opacity caps the stroke against the pixels from before it.
    /// </summary>
    internal bool PaintSegmentCaptured(
        Point from,
        Point to,
        double diameter,
        uint argb,
        bool erase,
        double hardness,
        double flow,
        RasterBrushTipMask? tipMask,
        double spacing,
        double angleDegrees,
        IReadOnlyList<uint>? gradientArgb,
        double gradientOpacity,
        bool includeStart,
        RasterStrokeCapture? capture,
        RasterBrushDynamics? dynamics,
        double baseDiameterPx = 0)
        => PaintCore(from, to, diameter, argb, erase, hardness, flow, tipMask, spacing, angleDegrees,
            gradientArgb, gradientOpacity, includeStart, capture, dynamics, baseDiameterPx, false);

    /// <summary>
    /// Smudge (isClone false: drags the current pixels from source to destination) or clone
    /// (copies the pixels from before the stroke at the same offset) for one round dab.
    /// </summary>
    internal bool TransferBrushDab(
        Point destination,
        Point source,
        double diameter,
        double strength,
        double hardness,
        bool isClone,
        RasterStrokeCapture? capture)
    {
        // Unlike PaintCore, a dab here needs a capture, and it must match this document and the
        // current active layer.
        var layer = _activeLayer;
        if (capture is null || layer is null || !capture.Matches(this, layer) || layer.IsLocked || !layer.IsVisible)
            return false;
        // A non-finite diameter counts as 1, and the radius is at least half a pixel.
        double radius = Math.Max(0.5, (double.IsFinite(diameter) ? diameter : 1) / 2);
        // Strength is clamped to 0..1; zero or less leaves the layer untouched below.
        double k0 = Normalize(strength, 0, 1);
        double hard = Normalize(hardness, 0, 1);
        // The offset is rounded to whole pixels: source (10.4, 5.6) and destination (4, 2) give an
        // offset of (6, 4).
        int offsetX = (int)Math.Round(source.X - destination.X);
        int offsetY = (int)Math.Round(source.Y - destination.Y);
        // The dab box is clipped to the document; it is empty when the dab lies wholly outside.
        var region = DabRegion(destination, radius);
        if (region.IsEmpty || k0 <= 0) return false;

        // The tiles are recorded before any write so the undo patch keeps the earlier pixels.
        capture.CaptureBefore(region);
        byte[] pixels = layer.Pixels;
        int width = PixelWidth;
        // Smudge reads the current pixels under the source; they are copied first so this dab's
        // own writes never feed back into it.
        byte[]? smudgeSource = null;
        if (!isClone)
        {
            // One buffer the size of the dab box; entries whose source lies outside the image stay
            // zero and are skipped again in the loop below.
            smudgeSource = new byte[region.Width * region.Height * 4];
            for (int y = 0; y < region.Height; y++)
                for (int x = 0; x < region.Width; x++)
                {
                    int sx = region.X + x + offsetX, sy = region.Y + y + offsetY;
                    // Casting to uint turns a negative coordinate into a large value, so one
                    // comparison checks both bounds.
                    if ((uint)sx >= (uint)width || (uint)sy >= (uint)PixelHeight) continue;
                    Buffer.BlockCopy(pixels, (sy * width + sx) * 4, smudgeSource, (y * region.Width + x) * 4, 4);
                }
        }

        bool changed = false;
        for (int y = region.Y; y < region.Y + region.Height; y++)
        {
            for (int x = region.X; x < region.X + region.Width; x++)
            {
                int sx = x + offsetX, sy = y + offsetY;
                // Destination pixels whose source falls outside the image are left as they are.
                if ((uint)sx >= (uint)width || (uint)sy >= (uint)PixelHeight) continue;
                // Coverage is sampled at the pixel centre, using the round-brush falloff and
                // hardness.
                double coverage = RoundCoverage(x + 0.5 - destination.X, y + 0.5 - destination.Y, radius, hard);
                if (coverage <= 0) continue;
                // Clone takes the pixel from before the stroke via the capture, so it never copies
                // paint this stroke has laid; smudge takes the current pixel saved above.
                uint src = isClone
                    ? capture.ReadOriginalPixel(sx, sy)
                    : BitConverter.ToUInt32(smudgeSource!, ((y - region.Y) * region.Width + x - region.X) * 4);
                int offset = (y * width + x) * 4;
                // The step toward the source is strength × coverage: strength 0.5 at coverage 0.4
                // moves the pixel 20% of the way.
                changed |= LerpPremultiplied(pixels, offset, src, k0 * coverage);
            }
        }

        // The after state is recorded for the same box so the capture can later build the patch.
        capture.CaptureAfter(region);
        // Published as a live preview; the commit comes when the capture is completed.
        if (changed) PublishPaint(layer, region, directUpdate: false);
        return changed;
    }

    private bool PaintCore(
        Point from,
        Point to,
        double diameter,
        uint argb,
        bool erase,
        double hardness,
        double flow,
        RasterBrushTipMask? tipMask,
        double spacing,
        double angleDegrees,
        IReadOnlyList<uint>? gradientArgb,
        double gradientOpacity,
        bool includeStart,
        RasterStrokeCapture? capture,
        RasterBrushDynamics? dynamics,
        double baseDiameterPx,
        bool directUpdate)
    {
        // Paints on whichever layer is active at the time of the call.
        var layer = _activeLayer;
        if (layer is null || layer.IsLocked || !layer.IsVisible) return false;
        // With a capture, it must belong to this document and be tied to the active layer,
        // otherwise nothing is painted.
        if (capture is not null && !capture.Matches(this, layer)) return false;
        if (!double.IsFinite(diameter) || diameter <= 0) return false;

        // A null dynamics argument gets a default instance for this segment.
        var dyn = dynamics ?? new RasterBrushDynamics();
        // Spacing uses the reference diameter when one is given, so a pressure-varied diameter
        // does not change the dab spacing.
        double baseDiameter = double.IsFinite(baseDiameterPx) && baseDiameterPx > 0 ? baseDiameterPx : diameter;
        // Spacing is clamped to 0.04..2 of the diameter with a 0.25-pixel floor: diameter 20 at
        // spacing 0.25 gives a step of 5.
        double step = Math.Max(0.25, baseDiameter * Normalize(spacing, 0.04, 2));
        // A null result means no gradient, and the plain argb colour is used.
        var gradient = ColorGradientPaint.Normalize(gradientArgb);
        double gradientAlpha = Normalize(gradientOpacity, 0, 1);
        double flowValue = Normalize(flow, 0, 1);
        double hard = Normalize(hardness, 0, 1);

        Vector segment = to - from;
        double length = segment.Length;
        // A zero-length segment gets a zero direction, so any dabs it places all land on from.
        Vector direction = length > 1e-9 ? segment / length : new Vector();
        // The dynamics object supplies where the first dab falls along the segment, from the step
        // and includeStart.
        double distance = dyn.FirstDabDistance(step, includeStart);
        bool placed = false;
        bool changed = false;
        Int32Rect touched = Int32Rect.Empty;
        // Dabs go every step while still on the segment: length 12, step 5 and first distance 0
        // give dabs at 0, 5 and 10, leaving distance at 15.
        while (distance <= length)
        {
            Point center = from + direction * distance;
            double radius = diameter / 2;
            double angle = angleDegrees;
            // Dynamics may move the centre and change the radius and angle of each dab.
            dyn.Apply(ref center, ref radius, ref angle, direction);
            uint color = argb;
            if (gradient is not null)
            {
                // Gradient stops run across the image width; their alpha is scaled by the brush
                // opacity.
                uint sampled = ColorGradientPaint.SampleArgb(gradient, center.X / PixelWidth);
                // Scales the sampled stop's alpha by the brush opacity: stop alpha 200 at opacity
                // 0.5 gives 100; the colour bytes are kept.
                byte alpha = (byte)Math.Round(((sampled >> 24) & 0xFF) * gradientAlpha);
                color = ((uint)alpha << 24) | (sampled & 0x00FFFFFFu);
            }

            var region = PaintDab(layer, capture, center, radius, angle, hard, flowValue, color, erase, tipMask, ref changed);
            // All dab boxes are merged so one dirty rectangle covers the whole segment.
            touched = Union(touched, region);
            placed = true;
            distance += step;
        }

        // The overshoot past the segment end (15 − 12 = 3 in the example above) goes back to the
        // dynamics with whether any dab was placed.
        dyn.AdvanceSpacing(distance - length, placed);
        // Nothing is invalidated or raised when no byte changed.
        if (changed) PublishPaint(layer, touched, directUpdate);
        return changed;
    }

    private Int32Rect PaintDab(
        RasterLayerViewModel layer,
        RasterStrokeCapture? capture,
        Point center,
        double radius,
        double angleDegrees,
        double hardness,
        double flow,
        uint argb,
        bool erase,
        RasterBrushTipMask? tipMask,
        ref bool changed)
    {
        // Without a tip mask the dab is a circle of the given radius.
        double tipWidth = radius * 2, tipHeight = radius * 2;
        if (tipMask is not null)
        {
            // The tip keeps its aspect ratio inside the brush diameter.
            if (tipMask.AspectRatio >= 1) tipHeight = tipWidth / tipMask.AspectRatio;
            else tipWidth = tipHeight * tipMask.AspectRatio;
        }

        // A rotated tip can reach its half diagonal, so the dab box covers that.
        double extent = tipMask is null ? radius : Math.Sqrt(tipWidth * tipWidth + tipHeight * tipHeight) / 2;
        // Covers the dab's full reach, clipped to the document; an empty region means the dab is
        // wholly outside.
        var region = DabRegion(center, extent);
        if (region.IsEmpty) return region;

        // Records the region before the first write so the capture keeps the pre-stroke pixels.
        capture?.CaptureBefore(region);
        // The angle is negated to rotate pixel offsets into the tip's own frame.
        double radians = -angleDegrees * Math.PI / 180;
        double cos = Math.Cos(radians), sin = Math.Sin(radians);
        // Paint alpha as 0..1, and its colour channels premultiplied by it for the blend below.
        double paintAlpha = ((argb >> 24) & 0xFF) / 255.0;
        double pr = ((argb >> 16) & 0xFF) * paintAlpha, pg = ((argb >> 8) & 0xFF) * paintAlpha, pb = (argb & 0xFF) * paintAlpha;
        byte[] pixels = layer.Pixels;
        for (int y = region.Y; y < region.Y + region.Height; y++)
        {
            for (int x = region.X; x < region.X + region.Width; x++)
            {
                // Offsets from the dab centre to the pixel centre.
                double dx = x + 0.5 - center.X, dy = y + 0.5 - center.Y;
                double coverage;
                if (tipMask is null)
                {
                    coverage = RoundCoverage(dx, dy, radius, hardness);
                }
                else
                {
                    // Rotates the offset into the tip frame.
                    double lx = dx * cos - dy * sin, ly = dx * sin + dy * cos;
                    // Dividing by the tip size and adding 0.5 maps the tip's box onto 0..1 sample
                    // coordinates.
                    coverage = tipMask.Sample(lx / tipWidth + 0.5, ly / tipHeight + 0.5);
                }

                if (coverage <= 0) continue;
                // The target is the paint laid once over the pixel from before the stroke, so
                // overlapping dabs of one stroke never exceed the brush opacity.
                uint original = capture?.ReadOriginalPixel(x, y) ?? BitConverter.ToUInt32(pixels, (y * PixelWidth + x) * 4);
                // The original pixel's alpha and premultiplied channels.
                double oa = (original >> 24) / 255.0;
                double ob = (original & 0xFF) * oa, og = ((original >> 8) & 0xFF) * oa, or = ((original >> 16) & 0xFF) * oa;
                double ta, tr, tg, tb;
                if (erase)
                {
                    // Erasing removes the paint alpha's share: original alpha 1 with paint alpha
                    // 0.6 leaves a target alpha of 0.4.
                    ta = oa * (1 - paintAlpha);
                    tr = or * (1 - paintAlpha); tg = og * (1 - paintAlpha); tb = ob * (1 - paintAlpha);
                }
                else
                {
                    // Source-over: paint alpha 0.5 over opaque gives 1; over transparent it gives
                    // 0.5.
                    ta = paintAlpha + oa * (1 - paintAlpha);
                    tr = pr + or * (1 - paintAlpha); tg = pg + og * (1 - paintAlpha); tb = pb + ob * (1 - paintAlpha);
                }

                // The target goes back to straight ARGB, the layer's storage form.
                uint target = Unpremultiply(ta, tr, tg, tb);
                int offset = (y * PixelWidth + x) * 4;
                // The eraser only ever lowers alpha.
                if (erase && (target >> 24) >= pixels[offset + 3]) continue;
                // Flow times coverage (capped at 1) sets how far each dab moves the pixel;
                // repeated dabs close in on the target but do not pass it.
                changed |= LerpPremultiplied(pixels, offset, target, flow * Math.Min(1, coverage));
            }
        }

        // The after state is recorded for the same box the before state used.
        capture?.CaptureAfter(region);
        return region;
    }

    /// <summary>
    /// Moves the BGRA pixel at offset toward target by amount, interpolating in premultiplied
    /// space so transparent pixels bleed no colour; true when a byte changed.
    /// </summary>
    private static bool LerpPremultiplied(byte[] pixels, int offset, uint target, double amount)
    {
        // The amount is clamped to 0..1; zero leaves the pixel alone and reports no change.
        double k = Math.Clamp(amount, 0, 1);
        if (k <= 0) return false;
        uint current = BitConverter.ToUInt32(pixels, offset);
        uint next;
        if (k >= 1)
        {
            // A full step stores the target, and a fully transparent target is stored as four zero
            // bytes.
            next = (target >> 24) == 0 ? 0 : target;
        }
        else
        {
            // Interpolating premultiplied values keeps colour from bleeding: alpha 0 toward opaque
            // red at k 0.5 gives alpha 0.5 with premultiplied red 127.5, which unpremultiplies
            // back to 255, pure red rather than a darker shade.
            double ca = (current >> 24) / 255.0, ta = (target >> 24) / 255.0;
            double a = ca + (ta - ca) * k;
            // Premultiplies the current and target channel at this bit shift and interpolates
            // them.
            double Channel(int shift)
            {
                double c = ((current >> shift) & 0xFF) * ca, t = ((target >> shift) & 0xFF) * ta;
                return c + (t - c) * k;
            }

            next = Unpremultiply(a, Channel(16), Channel(8), Channel(0));
        }

        // Unchanged pixels are not written and report false, which keeps the changed flags
        // accurate.
        if (next == current) return false;
        // Written low byte first, so blue, green, red and alpha land in BGRA order.
        pixels[offset] = (byte)next;
        pixels[offset + 1] = (byte)(next >> 8);
        pixels[offset + 2] = (byte)(next >> 16);
        pixels[offset + 3] = (byte)(next >> 24);
        return true;
    }

    /// <summary>Premultiplied alpha (0..1) and channels (0..255) to a straight ARGB value.</summary>
    private static uint Unpremultiply(double alpha, double r, double g, double b)
    {
        // Alpha is rounded to a byte; if it rounds to 0 the whole pixel becomes 0.
        byte a = (byte)Math.Clamp(Math.Round(alpha * 255), 0, 255);
        if (a == 0) return 0;
        // Each channel is divided by alpha to undo premultiplication, then rounded and clamped to
        // a byte.
        static byte C(double value, double alpha) => (byte)Math.Clamp(Math.Round(value / alpha), 0, 255);
        return ((uint)a << 24) | ((uint)C(r, alpha) << 16) | ((uint)C(g, alpha) << 8) | C(b, alpha);
    }

    /// <summary>Round-brush coverage: full inside the hardness radius, fading to 0 at the rim.</summary>
    private static double RoundCoverage(double dx, double dy, double radius, double hardness)
    {
        // Distance from the centre as a fraction of the radius; at or beyond 1 there is no
        // coverage.
        double d = Math.Sqrt(dx * dx + dy * dy) / radius;
        if (d >= 1) return 0;
        // Radius 10 and hardness 0.6: a pixel 5 away has full coverage; at 8, d = 0.8 and t = 0.2
        // / 0.4 = 0.5, so coverage is 0.5 × 0.5 × (3 − 1) = 0.5.
        if (d <= hardness) return 1;
        // A smoothstep falloff; Max avoids dividing by zero when hardness is 1.
        double t = (1 - d) / Math.Max(1e-6, 1 - hardness);
        return t * t * (3 - 2 * t);
    }

    private Int32Rect DabRegion(Point center, double extent)
    {
        // Floor and ceiling take in partly covered pixels: centre X 3.2 with extent 2 gives left 1
        // and right 6, a width of 5, then clamped to the document.
        int left = Math.Max(0, (int)Math.Floor(center.X - extent));
        int top = Math.Max(0, (int)Math.Floor(center.Y - extent));
        int right = Math.Min(PixelWidth, (int)Math.Ceiling(center.X + extent));
        int bottom = Math.Min(PixelHeight, (int)Math.Ceiling(center.Y + extent));
        // A box that collapses after clamping becomes Int32Rect.Empty, which callers check before
        // writing.
        return right <= left || bottom <= top ? Int32Rect.Empty : new Int32Rect(left, top, right - left, bottom - top);
    }

    private static Int32Rect Union(Int32Rect a, Int32Rect b)
    {
        // An empty rectangle acts as the identity, so unions can start from Int32Rect.Empty.
        if (a.IsEmpty) return b;
        if (b.IsEmpty) return a;
        int left = Math.Min(a.X, b.X), top = Math.Min(a.Y, b.Y);
        int right = Math.Max(a.X + a.Width, b.X + b.Width), bottom = Math.Max(a.Y + a.Height, b.Y + b.Height);
        return new Int32Rect(left, top, right - left, bottom - top);
    }

    private void PublishPaint(RasterLayerViewModel layer, Int32Rect region, bool directUpdate)
    {
        // The layer is told before the composite is marked dirty.
        layer.InvalidatePixels();
        InvalidateComposite(region);
        if (directUpdate)
        {
            // directUpdate redraws now only if the bitmap exists; otherwise the region stays dirty
            // for the first read.
            if (_compositeBitmap is not null) FlushComposite();
            return;
        }

        // A live paint preview: the composite changes, the document is committed later.
        RaiseChanged(affectsComposite: true, commitsDocument: false);
    }

    private void WriteRegion(RasterLayerViewModel layer, Int32Rect region, byte[] source)
    {
        // The source holds the region's rows packed with no padding, four bytes per pixel.
        int rowBytes = region.Width * 4;
        for (int row = 0; row < region.Height; row++)
            Buffer.BlockCopy(source, row * rowBytes, layer.Pixels, ((region.Y + row) * PixelWidth + region.X) * 4, rowBytes);
    }

    /// <summary>
    /// Dirty rectangles only grow until FlushComposite clears them.
    /// </summary>
    private void InvalidateComposite(Int32Rect region) => _dirtyRegion = Union(_dirtyRegion, region);

    private void FlushComposite()
    {
        // Nothing to do before the bitmap exists or when nothing is stale.
        if (_compositeBitmap is null || _dirtyRegion.IsEmpty) return;
        var region = _dirtyRegion;
        // Cleared before composing so the next invalidation starts a new rectangle.
        _dirtyRegion = Int32Rect.Empty;
        int stride = region.Width * 4;
        var buffer = new byte[checked(stride * region.Height)];
        Compose(region, buffer, stride);
        // Only the stale rectangle of the live bitmap is overwritten.
        _compositeBitmap.WritePixels(region, buffer, stride, 0);
    }

    /// <summary>Composites the visible layers and applies the adjustments inside region.</summary>
    private void Compose(Int32Rect region, byte[] destination, int stride)
    {
        // Hidden layers and layers at zero opacity are skipped entirely.
        var visible = Layers.Where(layer => layer.IsVisible && layer.Opacity > 0).ToArray();
        // Any non-default adjustment turns off the copy shortcut and runs Adjust on each pixel.
        bool adjusted = _filterPreset != RasterImageFilterPreset.Original || _hueDegrees != 0 || _saturation != 0 || _lightness != 0;
        for (int y = 0; y < region.Height; y++)
        {
            int destinationRow = y * stride;
            // One offset serves every layer because all layers share the document size.
            int sourceRow = ((region.Y + y) * PixelWidth + region.X) * 4;
            // A single opaque normal layer without adjustments is the composite itself.
            if (visible.Length == 1 && visible[0].Opacity >= 1 && visible[0].BlendMode == RasterBlendMode.Normal && !adjusted)
            {
                Buffer.BlockCopy(visible[0].Pixels, sourceRow, destination, destinationRow, region.Width * 4);
                continue;
            }

            for (int x = 0; x < region.Width; x++)
            {
                int offset = sourceRow + x * 4;
                // Premultiplied running result for this pixel, starting from transparent.
                double a = 0, r = 0, g = 0, b = 0; // premultiplied, 0..1
                foreach (var layer in visible)
                {
                    byte[] p = layer.Pixels;
                    // Layer opacity scales the pixel's alpha; fully transparent contributions are
                    // skipped.
                    double sa = p[offset + 3] / 255.0 * layer.Opacity;
                    if (sa <= 0) continue;
                    double sr = p[offset + 2] / 255.0, sg = p[offset + 1] / 255.0, sb = p[offset] / 255.0;
                    // Blend modes act only where there is a backdrop; the first visible layer, or
                    // paint over transparency, composites as Normal.
                    if (layer.BlendMode != RasterBlendMode.Normal && a > 0)
                    {
                        // Separable blend modes: the source colour mixes with the backdrop where
                        // the backdrop is opaque.
                        double br = r / a, bg = g / a, bb = b / a;
                        // The blended colour is weighted by backdrop alpha: over a backdrop of
                        // alpha 0.25, the result is 75% plain source colour.
                        sr = (1 - a) * sr + a * Blend(layer.BlendMode, br, sr);
                        sg = (1 - a) * sg + a * Blend(layer.BlendMode, bg, sg);
                        sb = (1 - a) * sb + a * Blend(layer.BlendMode, bb, sb);
                    }

                    // Source-over in premultiplied form.
                    r = sr * sa + r * (1 - sa);
                    g = sg * sa + g * (1 - sa);
                    b = sb * sa + b * (1 - sa);
                    a = sa + a * (1 - sa);
                }

                int d = destinationRow + x * 4;
                // Where nothing is visible the output is four zero bytes.
                if (a <= 0)
                {
                    destination[d] = destination[d + 1] = destination[d + 2] = destination[d + 3] = 0;
                    continue;
                }

                // Unpremultiplied before the adjustments, which work on straight colour.
                r /= a; g /= a; b /= a;
                if (adjusted) Adjust(ref r, ref g, ref b);
                destination[d] = ToByte(b);
                destination[d + 1] = ToByte(g);
                destination[d + 2] = ToByte(r);
                destination[d + 3] = ToByte(a);
            }
        }
    }

    /// <summary>
    /// Separable per-channel formulas on 0..1 values; Normal and any other mode return the source
    /// unchanged.
    /// </summary>
    private static double Blend(RasterBlendMode mode, double backdrop, double source) => mode switch
    {
        RasterBlendMode.Multiply => backdrop * source,
        RasterBlendMode.Screen => backdrop + source - backdrop * source,
        RasterBlendMode.Overlay => backdrop <= 0.5 ? 2 * backdrop * source : 1 - 2 * (1 - backdrop) * (1 - source),
        RasterBlendMode.Darken => Math.Min(backdrop, source),
        RasterBlendMode.Lighten => Math.Max(backdrop, source),
        _ => source
    };

    /// <summary>The filter preset first, then hue rotation, saturation and lightness.</summary>
    private void Adjust(ref double r, ref double g, ref double b)
    {
        switch (_filterPreset)
        {
            case RasterImageFilterPreset.Vivid:
                // Vivid raises saturation by 1.35, then contrast by 1.1 around mid-grey.
                Saturate(ref r, ref g, ref b, 1.35);
                r = Contrast(r, 1.1); g = Contrast(g, 1.1); b = Contrast(b, 1.1);
                break;
            case RasterImageFilterPreset.Fade:
                Saturate(ref r, ref g, ref b, 0.75);
                // Fade lowers saturation and compresses each channel into 0.12..0.92.
                r = r * 0.8 + 0.12; g = g * 0.8 + 0.12; b = b * 0.8 + 0.12;
                break;
            case RasterImageFilterPreset.Monochrome:
                // Monochrome replaces every channel with the weighted luma.
                r = g = b = Luma(r, g, b);
                break;
            // The sepia matrix can exceed 1; the clamp below trims it.
            case RasterImageFilterPreset.Sepia:
                (r, g, b) = (
                    0.393 * r + 0.769 * g + 0.189 * b,
                    0.349 * r + 0.686 * g + 0.168 * b,
                    0.272 * r + 0.534 * g + 0.131 * b);
                break;
            case RasterImageFilterPreset.Warm:
                r = r * 1.06 + 0.02; b *= 0.9;
                break;
            case RasterImageFilterPreset.Cool:
                r *= 0.9; b = b * 1.06 + 0.02;
                break;
            case RasterImageFilterPreset.Invert:
                r = 1 - r; g = 1 - g; b = 1 - b;
                break;
        }

        // Clamped so the HSL conversion gets values in 0..1.
        r = Math.Clamp(r, 0, 1); g = Math.Clamp(g, 0, 1); b = Math.Clamp(b, 0, 1);
        // The HSL round trip is skipped when all three sliders are zero.
        if (_hueDegrees == 0 && _saturation == 0 && _lightness == 0) return;

        RgbToHsl(r, g, b, out double h, out double s, out double l);
        // Hue shifts by a fraction of a turn; adding 1 before % 1 keeps it in 0..1: hue 0.1 with
        // −90 degrees gives 0.85.
        h = (h + _hueDegrees / 360 + 1) % 1;
        // Saturation scales: +50 multiplies by 1.5, −100 gives grey.
        s = Math.Clamp(s * (1 + _saturation / 100), 0, 1);
        double k = _lightness / 100;
        // Positive lightness moves toward white, negative toward black: l 0.4 gives 0.7 at +50 and
        // 0.2 at −50.
        l = k >= 0 ? l + (1 - l) * k : l * (1 + k);
        HslToRgb(h, s, l, out r, out g, out b);
    }

    private static void Saturate(ref double r, ref double g, ref double b, double amount)
    {
        double luma = Luma(r, g, b);
        r = luma + (r - luma) * amount;
        g = luma + (g - luma) * amount;
        b = luma + (b - luma) * amount;
    }

    private static double Contrast(double value, double amount) => (value - 0.5) * amount + 0.5;

    private static double Luma(double r, double g, double b) => 0.299 * r + 0.587 * g + 0.114 * b;

    private static void RgbToHsl(double r, double g, double b, out double h, out double s, out double l)
    {
        // Lightness is the mean of the largest and smallest channel.
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        l = (max + min) / 2;
        double delta = max - min;
        // A grey has no hue or saturation.
        if (delta <= 1e-9) { h = 0; s = 0; return; }
        s = l > 0.5 ? delta / (2 - max - min) : delta / (max + min);
        // Hue by which channel is largest; adding 6 wraps a negative red sector into range.
        if (max == r) h = (g - b) / delta + (g < b ? 6 : 0);
        else if (max == g) h = (b - r) / delta + 2;
        else h = (r - g) / delta + 4;
        // Sectors 0..6 become a fraction of a turn.
        h /= 6;
    }

    private static void HslToRgb(double h, double s, double l, out double r, out double g, out double b)
    {
        // Zero saturation is a grey at the given lightness.
        if (s <= 0) { r = g = b = l; return; }
        double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
        double p = 2 * l - q;
        r = Hue(p, q, h + 1.0 / 3);
        g = Hue(p, q, h);
        b = Hue(p, q, h - 1.0 / 3);

        static double Hue(double p, double q, double t)
        {
            // Wraps t into 0..1 after the ±1/3 offsets.
            if (t < 0) t += 1;
            if (t > 1) t -= 1;
            if (t < 1.0 / 6) return p + (q - p) * 6 * t;
            if (t < 0.5) return q;
            if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
            return p;
        }
    }

    /// <summary>
    /// Rounds a 0..1 channel to a byte, clamping values outside the range.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp(Math.Round(value * 255), 0, 255);

    /// <summary>
    /// NaN and infinities become 0 before clamping, so bad input lands at 0 or the nearest bound.
    /// </summary>
    private static double Normalize(double value, double minimum, double maximum)
        => Math.Clamp(double.IsFinite(value) ? value : 0, minimum, maximum);

    private static byte[] EncodePng(byte[] pixels, int width, int height)
    {
        // The pixel array must hold width × height × 4 bytes of rows with no padding.
        var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, width * 4);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    private RasterLayerViewModel CreateTransparentLayer(string name)
        => new(Guid.NewGuid(), name, PixelWidth, PixelHeight, new byte[checked(PixelWidth * PixelHeight * 4)]);

    /// <summary>
    /// Returns null when no layer has that id.
    /// </summary>
    private RasterLayerViewModel? FindLayer(Guid layerId) => Layers.FirstOrDefault(layer => layer.Id == layerId);

    private void Attach(RasterLayerViewModel layer, int index = -1)
    {
        // A negative or out-of-range index appends the layer on top.
        if (index < 0 || index > Layers.Count) Layers.Add(layer);
        else Layers.Insert(index, layer);
        // The document listens to every attached layer.
        layer.Changed += OnLayerChanged;
    }

    private void OnLayerChanged(object? sender, RasterLayerChangedEventArgs e)
    {
        // Any layer change that affects the composite marks the whole document dirty, not just a
        // region.
        if (e.AffectsComposite) InvalidateComposite(new Int32Rect(0, 0, PixelWidth, PixelHeight));
        // Forwarded layer changes always commit the document.
        RaiseChanged(e.AffectsComposite, commitsDocument: true);
    }

    /// <summary>
    /// Does nothing when no handler is attached.
    /// </summary>
    private void RaiseChanged(bool affectsComposite, bool commitsDocument, bool isStrokeCommit = false)
        => Changed?.Invoke(this, new RasterDocumentChangedEventArgs(affectsComposite, commitsDocument, isStrokeCommit));
}
