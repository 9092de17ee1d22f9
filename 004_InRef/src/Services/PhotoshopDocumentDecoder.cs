/*
 * Parses a Photoshop PSD version 1 stream into full-canvas 8-bit BGRA layer buffers and wraps them
 * in document and layer view models. The public Decode and DecodeAsync entry points open or accept
 * a seekable stream and hand it to Parse. Parse walks the sections in file order: header, the
 * skipped colour-mode data and image resources, then every layer record followed by each record's
 * channel image data. If that yields no editable layer, it falls back to the merged composite.
 * Lengths read from the file become absolute end offsets that BigEndianReader checks against the
 * enclosing section, and channel rows reach the canvas through raw, PackBits or zlib plane readers
 * and a row callback. Size limits are checked before large buffers are allocated, and repeated
 * warnings collapse into one returned string.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using InRef.ViewModels;

namespace InRef.Services;

/// <summary>
/// Imports the common PSD V1 subset without delegating the native Photoshop format to third-party code.
/// PSB/V2, CMYK and indexed-colour documents are rejected before any unbounded expansion takes place.
/// </summary>
public static class PhotoshopDocumentDecoder
{
    /// <summary>
    /// Per-side cap shared by the header and every layer record. Because 30,000 fits in an int, the
    /// checked casts after the header check cannot overflow.
    /// </summary>
    private const int PsdMaximumDimension = 30_000;
    /// <summary>
    /// Area cap applied after the per-side check. A 6,000 × 6,000 canvas (exactly 36,000,000
    /// pixels) passes, while 6,001 × 6,000 is rejected even though both sides are under 30,000.
    /// </summary>
    private const long MaximumCanvasPixels = 36_000_000;
    /// <summary>
    /// Compared against the magnitude of the signed layer count, before any record is read.
    /// </summary>
    private const int MaximumLayerCount = 2048;
    /// <summary>
    /// Upper bound on the channel records one layer may declare, checked before they are read.
    /// </summary>
    private const int MaximumLayerChannels = 64;
    /// <summary>
    /// Limit in UTF-16 code units for a 'luni' name, which is 65,536 bytes at most.
    /// </summary>
    private const int MaximumLayerNameCharacters = 32_768;
    /// <summary>
    /// Budget used by EnsureExpandedMemoryBudget: 768 MiB, or 805,306,368 bytes of estimated RGBA
    /// storage.
    /// </summary>
    private const long MaximumExpandedRasterBytes = 768L * 1024 * 1024;

    /// <summary>
    /// Synchronous path. Parsing and view-model construction both run on the calling thread, and
    /// the parse cannot be cancelled.
    /// </summary>
    public static RasterDocumentViewModel Decode(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A PSD path is required.", nameof(path));

        // The full path is resolved once so that the display name and the stored source path
        // describe the same file.
        string fullPath = Path.GetFullPath(path);
        using FileStream stream = OpenRead(fullPath);
        DecodedDocument document = Parse(stream, Path.GetFileName(fullPath), fullPath, CancellationToken.None);
        return CreateViewModel(document);
    }

    public static RasterDocumentViewModel Decode(
        Stream stream,
        string? sourceName = null,
        string? sourcePath = null,
        CancellationToken cancellationToken = default)
    {
        // The caller keeps ownership of the stream; it is only read here, never disposed. A null
        // sourcePath is stored as an empty string.
        DecodedDocument document = Parse(stream, ResolveSourceName(sourceName, sourcePath), sourcePath ?? string.Empty, cancellationToken);
        return CreateViewModel(document);
    }

    /// <summary>
    /// Parsing runs on a thread-pool task so the caller's thread only waits for the view-model
    /// step.
    /// </summary>
    public static async Task<RasterDocumentViewModel> DecodeAsync(string path, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A PSD path is required.", nameof(path));

        string fullPath = Path.GetFullPath(path);
        DecodedDocument decoded = await Task.Run(() =>
        {
            // Checked again inside the task, so a token cancelled after scheduling but before the
            // task starts does no file I/O.
            cancellationToken.ThrowIfCancellationRequested();
            using FileStream stream = OpenRead(fullPath);
            return Parse(stream, Path.GetFileName(fullPath), fullPath, cancellationToken);
        }, cancellationToken).ConfigureAwait(false);

        // After ConfigureAwait(false) this may be any thread. When a WPF application dispatcher
        // exists and this is not its thread, the view models are built on it. Without an
        // application, or when already on that thread, they are built inline.
        Dispatcher? dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
            return CreateViewModel(decoded);

        // Queued at DataBind priority. If the token is cancelled before the work item runs, the
        // awaited task is cancelled.
        return await dispatcher.InvokeAsync(() => CreateViewModel(decoded), DispatcherPriority.DataBind, cancellationToken)
            .Task.ConfigureAwait(false);
    }

    /// <summary>
    /// Sharing read, write and delete lets other processes keep the file open while it is read. The
    /// 128 KiB buffer and the sequential-scan hint suit the mostly forward walk through the file.
    /// </summary>
    private static FileStream OpenRead(string path) =>
        new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 128 * 1024, FileOptions.SequentialScan);

    /// <summary>
    /// Priority: a trimmed explicit name, then the file-name part of the path, then a fixed
    /// default.
    /// </summary>
    private static string ResolveSourceName(string? sourceName, string? sourcePath)
    {
        if (!string.IsNullOrWhiteSpace(sourceName))
            return sourceName.Trim();
        if (!string.IsNullOrWhiteSpace(sourcePath))
            return Path.GetFileName(sourcePath);
        return "Photoshop document.psd";
    }

    /// <summary>
    /// Every layer receives a fresh Guid and the full canvas size, because each decoded pixel
    /// buffer spans the whole canvas, not just the layer's own bounds.
    /// </summary>
    private static RasterDocumentViewModel CreateViewModel(DecodedDocument decoded)
    {
        RasterLayerViewModel[] layers = decoded.Layers
            .Select(layer => new RasterLayerViewModel(
                Guid.NewGuid(),
                layer.Name,
                decoded.Width,
                decoded.Height,
                layer.Pixels)
                {
                    IsVisible = layer.IsVisible,
                    Opacity = layer.Opacity,
                    BlendMode = layer.BlendMode,
                })
            .ToArray();

        return new RasterDocumentViewModel(
            decoded.Width,
            decoded.Height,
            layers,
            decoded.SourceName,
            decoded.SourcePath,
            decoded.Warning);
    }

    private static DecodedDocument Parse(
        Stream stream,
        string sourceName,
        string sourcePath,
        CancellationToken cancellationToken)
    {
        if (stream is null)
            throw new ArgumentNullException(nameof(stream));
        // Seeking is required because sections are skipped by assigning Position, and
        // BigEndianReader captures Length once at construction.
        if (!stream.CanRead || !stream.CanSeek)
            throw new NotSupportedException("PSD decoding requires a readable, seekable stream.");

        // Truncation and overflow from the checked arithmetic are turned into
        // InvalidDataException. NotSupportedException and InvalidDataException thrown by the steps
        // pass through unchanged.
        try
        {
            var reader = new BigEndianReader(stream);
            PsdHeader header = ReadHeader(reader);
            var warnings = new WarningBag();

            // The warning is added once at the start; every 16-bit sample is later reduced by
            // ReadSample.
            if (header.Depth == 16)
                warnings.Add("16-bit Photoshop channels were downsampled to 8-bit for InRef editing.");

            // These two sections sit between the header and the layer section, each behind a
            // 4-byte length, so they must be skipped in this order before the layer section can be
            // found.
            SkipLengthPrefixedSection(reader, "colour-mode data");
            SkipLengthPrefixedSection(reader, "image resources");

            List<DecodedLayer> layers = ReadLayerAndMaskSection(reader, header, warnings, cancellationToken);
            // ReadLayerAndMaskSection always leaves the reader at the end of its section, which is
            // where the merged composite data begins.
            if (layers.Count == 0)
            {
                layers.Add(ReadMergedComposite(reader, header, cancellationToken));
                warnings.Add("No editable pixel layers were present; InRef imported the merged Photoshop composite as one layer.");
            }

            // All layer buffers share the header's canvas size. The warning string is empty when
            // nothing was reported.
            return new DecodedDocument(header.Width, header.Height, sourceName, sourcePath, layers, warnings.Build());
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("The PSD is truncated or contains an invalid section length.", exception);
        }
        catch (OverflowException exception)
        {
            throw new InvalidDataException("The PSD contains dimensions or lengths that are too large to decode safely.", exception);
        }
    }

    /// <summary>
    /// Reads the 26-byte header in order: signature, version, six reserved bytes, channel count,
    /// height, width, depth and colour mode. Height comes before width in the file.
    /// </summary>
    private static PsdHeader ReadHeader(BigEndianReader reader)
    {
        string signature = reader.ReadFourCc();
        if (signature != "8BPS")
            throw new InvalidDataException("This file is not a Photoshop PSD document (missing 8BPS signature).");

        ushort version = reader.ReadUInt16();
        if (version == 2)
            throw new NotSupportedException("Photoshop Large Document (PSB/version 2) is not supported. Save as PSD v1 or flatten/export the image first.");
        if (version != 1)
            throw new InvalidDataException($"Unsupported Photoshop document version {version}; expected PSD version 1.");

        // Any non-zero reserved byte rejects the file as malformed.
        byte[] reserved = reader.ReadBytes(6);
        if (reserved.Any(value => value != 0))
            throw new InvalidDataException("The PSD header contains invalid reserved bytes.");

        ushort channels = reader.ReadUInt16();
        uint rawHeight = reader.ReadUInt32();
        uint rawWidth = reader.ReadUInt32();
        ushort depth = reader.ReadUInt16();
        ushort colourMode = reader.ReadUInt16();

        // The composite channel count must be between 1 and 56.
        if (channels < 1 || channels > 56)
            throw new InvalidDataException($"The PSD declares an invalid channel count ({channels}).");
        if (rawWidth == 0 || rawHeight == 0 || rawWidth > PsdMaximumDimension || rawHeight > PsdMaximumDimension)
            throw new NotSupportedException($"PSD dimensions must be between 1 and {PsdMaximumDimension:N0} pixels per side.");

        // Width and height are at most 30,000 by this point, so these casts and the long product
        // cannot overflow.
        int width = checked((int)rawWidth);
        int height = checked((int)rawHeight);
        long pixels = checked((long)width * height);
        if (pixels > MaximumCanvasPixels)
            throw new NotSupportedException($"This PSD has {pixels:N0} pixels; the safe import limit is {MaximumCanvasPixels:N0} pixels.");
        // Only 8-bit and 16-bit depths get through; GetRowBytes and ReadSample depend on this.
        if (depth != 8 && depth != 16)
            throw new NotSupportedException($"PSD depth {depth}-bit is not supported. Convert the document to 8-bit or 16-bit channels first.");
        // Only Grayscale (1) and RGB (3) get through, which are the only modes the channel-target
        // mappings handle.
        if (colourMode != 1 && colourMode != 3)
            throw new NotSupportedException($"PSD colour mode {DescribeColourMode(colourMode)} is not supported. Convert it to RGB or Grayscale first.");

        if (colourMode == 3 && channels < 3)
            throw new InvalidDataException("An RGB PSD must contain at least three composite channels.");

        return new PsdHeader(channels, width, height, depth, colourMode);
    }

    /// <summary>
    /// Used only to name the rejected mode in the error message; unknown modes show their number.
    /// </summary>
    private static string DescribeColourMode(ushort mode) => mode switch
    {
        0 => "Bitmap",
        1 => "Grayscale",
        2 => "Indexed",
        3 => "RGB",
        4 => "CMYK",
        7 => "Multichannel",
        8 => "Duotone",
        9 => "Lab",
        _ => mode.ToString(),
    };

    /// <summary>
    /// Reads a 4-byte big-endian length and skips that many bytes. Skip throws EndOfStreamException
    /// if the length runs past the stream's end.
    /// </summary>
    private static void SkipLengthPrefixedSection(BigEndianReader reader, string description)
    {
        uint length = reader.ReadUInt32();
        reader.Skip(length, description);
    }

    /// <summary>
    /// Works in two passes that follow the file layout: all layer records come first, then each
    /// record's channel image data in the same order. The method returns with the reader at the end
    /// of the whole section.
    /// </summary>
    private static List<DecodedLayer> ReadLayerAndMaskSection(
        BigEndianReader reader,
        PsdHeader header,
        WarningBag warnings,
        CancellationToken cancellationToken)
    {
        uint sectionLength = reader.ReadUInt32();
        // A zero-length section means there are no layers; the reader is already at the merged
        // image data.
        if (sectionLength == 0)
            return [];

        // The section end must lie within the stream, and the layer-info end must lie within this
        // section.
        long sectionEnd = reader.GetSectionEnd(sectionLength, reader.Length, "layer and mask information");
        RequireWithin(reader, sectionEnd, 4, "layer information length");

        uint layerInfoLength = reader.ReadUInt32();
        if (layerInfoLength == 0)
        {
            // Skips global mask data so that the composite fallback starts at the right offset.
            reader.MoveTo(sectionEnd, "layer and mask information");
            return [];
        }

        long layerInfoEnd = reader.GetSectionEnd(layerInfoLength, sectionEnd, "layer information");
        RequireWithin(reader, layerInfoEnd, 2, "layer count");

        short signedLayerCount = reader.ReadInt16();
        // Math.Abs(-32768) would overflow, so that value is rejected. Any other negative count
        // uses its magnitude, e.g. -3 gives 3 layers.
        if (signedLayerCount == short.MinValue)
            throw new InvalidDataException("The PSD layer count is invalid.");

        int layerCount = Math.Abs(signedLayerCount);
        if (layerCount > MaximumLayerCount)
            throw new NotSupportedException($"This PSD has {layerCount:N0} layers; the safe import limit is {MaximumLayerCount:N0}.");

        var records = new List<LayerRecord>(layerCount);
        for (int index = 0; index < layerCount; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            records.Add(ReadLayerRecord(reader, layerInfoEnd, header, warnings, index));
        }

        // Only records with divider type 0 get pixel buffers. Group boundary records still own
        // channel data, which must be stepped over.
        int editableLayerCount = records.Count(record => record.SectionDividerType == 0);
        // The budget is checked once, before any per-layer canvas buffer is allocated.
        EnsureExpandedMemoryBudget(header, editableLayerCount);

        var decodedLayers = new List<DecodedLayer>(editableLayerCount);
        foreach (LayerRecord record in records)
        {
            cancellationToken.ThrowIfCancellationRequested();

            DecodedLayer? decoded = null;
            if (record.SectionDividerType == 0)
            {
                // The zero-filled canvas buffer leaves everything outside the layer bounds
                // transparent. Opacity is scaled from 0–255 to 0–1, e.g. 128 becomes about 0.502.
                decoded = new DecodedLayer(
                    record.Name,
                    new byte[checked(header.Width * header.Height * 4)],
                    record.IsVisible,
                    record.Opacity / 255.0,
                    record.BlendMode);
                decodedLayers.Add(decoded);
            }

            bool hasRasterData = false;
            bool hasAlphaChannel = false;
            foreach (ChannelRecord channel in record.Channels)
            {
                // Each channel's block end is fixed from its record length before decoding, and
                // the reader is forced there afterwards. This way a decoder that consumed fewer
                // bytes cannot shift the next channel.
                long channelEnd = reader.GetSectionEnd(channel.DataLength, layerInfoEnd, $"channel {channel.Id} for layer '{record.Name}'");
                ChannelTarget target = GetLayerChannelTarget(header.ColourMode, channel.Id);

                // Group records, mask or extra channels, and zero-width or zero-height layers
                // decode nothing. Their blocks are skipped by the MoveTo below.
                if (decoded is not null && target != ChannelTarget.Ignore && record.Width > 0 && record.Height > 0)
                {
                    DecodeLayerChannel(reader, channelEnd, header, record, decoded.Pixels, target, cancellationToken);
                    // Only colour or grey channels count as raster data; a layer with only an
                    // alpha channel is still treated as non-pixel.
                    hasRasterData |= target is ChannelTarget.Blue or ChannelTarget.Green or ChannelTarget.Red or ChannelTarget.Gray;
                    hasAlphaChannel |= target == ChannelTarget.Alpha;
                }

                reader.MoveTo(channelEnd, $"channel {channel.Id} for layer '{record.Name}'");
            }

            if (decoded is not null)
            {
                // A PSD colour layer without a transparency channel is fully opaque within
                // its bounds. Non-raster/adjustment layers have no canvas bounds, so they
                // remain fully transparent placeholders rather than covering compositing.
                if (hasRasterData && !hasAlphaChannel)
                    MakeLayerBoundsOpaque(decoded.Pixels, header, record);

                if (!hasRasterData)
                    warnings.Add("Photoshop adjustment or non-pixel layers were retained as empty editable layers.");
            }
        }

        // Steps past the end of the layer info and then past the remaining global mask data, in
        // that order, because MoveTo only moves forward.
        reader.MoveTo(layerInfoEnd, "layer information");
        reader.MoveTo(sectionEnd, "layer and mask information");

        // PSD stores the bottom-most layer first, and InRef composites index zero first, so the
        // records keep their file order.
        return decodedLayers;
    }

    private static LayerRecord ReadLayerRecord(
        BigEndianReader reader,
        long layerInfoEnd,
        PsdHeader header,
        WarningBag warnings,
        int index)
    {
        // 18 bytes: four Int32 bounds and a UInt16 channel count.
        RequireWithin(reader, layerInfoEnd, 18, "layer record");

        int top = reader.ReadInt32();
        int left = reader.ReadInt32();
        int bottom = reader.ReadInt32();
        int right = reader.ReadInt32();
        // Computed in long so that extreme coordinates cannot overflow, e.g. left = -1 and right =
        // int.MaxValue.
        long width = (long)right - left;
        long height = (long)bottom - top;
        // Negative or off-canvas origins are allowed. Only the size is limited, and WriteLayerRow
        // and MakeLayerBoundsOpaque clip to the canvas later.
        if (width < 0 || height < 0 || width > PsdMaximumDimension || height > PsdMaximumDimension)
            throw new NotSupportedException($"Layer {index + 1} has unsupported bounds ({left}, {top})-({right}, {bottom}).");

        ushort channelCount = reader.ReadUInt16();
        if (channelCount > MaximumLayerChannels)
            throw new NotSupportedException($"Layer {index + 1} has {channelCount} channels; the safe import limit is {MaximumLayerChannels}.");

        var channels = new List<ChannelRecord>(channelCount);
        for (int channel = 0; channel < channelCount; channel++)
        {
            // Each channel record is 6 bytes: an Int16 channel id and a UInt32 data length.
            RequireWithin(reader, layerInfoEnd, 6, "layer channel record");
            channels.Add(new ChannelRecord(reader.ReadInt16(), reader.ReadUInt32()));
        }

        // 16 bytes: the '8BIM' signature, blend key, opacity, clipping, flags, filler and the
        // 4-byte extra-data length.
        RequireWithin(reader, layerInfoEnd, 16, "layer blend information");
        if (reader.ReadFourCc() != "8BIM")
            throw new InvalidDataException($"Layer {index + 1} has an invalid blend-mode signature.");

        string blendKey = reader.ReadFourCc();
        byte opacity = reader.ReadByte();
        byte clipping = reader.ReadByte();
        byte flags = reader.ReadByte();
        reader.ReadByte(); // Filler byte.

        uint extraLength = reader.ReadUInt32();
        long extraEnd = reader.GetSectionEnd(extraLength, layerInfoEnd, $"extra data for layer {index + 1}");
        // The 1-based placeholder name is replaced when the extra data holds a non-blank name.
        // Flag bit 0x02 set means the layer is hidden.
        var record = new LayerRecord(
            top,
            left,
            checked((int)width),
            checked((int)height),
            channels,
            $"Layer {index + 1}",
            isVisible: (flags & 0x02) == 0,
            opacity,
            MapBlendMode(blendKey, warnings));

        ReadLayerExtraData(reader, extraEnd, record);
        // Skips any extra data left after the parsed fields and additional-information blocks.
        reader.MoveTo(extraEnd, $"extra data for layer '{record.Name}'");

        if (clipping != 0)
            warnings.Add("Clipping-layer relationships are not supported and were imported as independent layers.");
        if ((flags & 0x01) != 0)
            warnings.Add("Photoshop transparency-lock flags are not represented by InRef's whole-layer lock.");
        // Ids -2 and -3 are mask channels. GetLayerChannelTarget maps them to Ignore, so their
        // data is skipped.
        if (channels.Any(channel => channel.Id is -3 or -2))
            warnings.Add("Photoshop layer masks are not applied; editable layer pixels use the PSD transparency channel only.");
        if (record.SectionDividerType != 0)
            warnings.Add("Photoshop layer groups were flattened into the ordered InRef layer stack.");

        return record;
    }

    /// <summary>
    /// Parses, in file order, the mask-data length and data, the blending-ranges length and data, a
    /// padded Pascal-style name, and then tagged additional-information blocks. Every read stays
    /// within extraEnd.
    /// </summary>
    private static void ReadLayerExtraData(BigEndianReader reader, long extraEnd, LayerRecord record)
    {
        RequireWithin(reader, extraEnd, 4, "layer mask data length");
        uint maskLength = reader.ReadUInt32();
        SkipWithin(reader, extraEnd, maskLength, "layer mask data");

        RequireWithin(reader, extraEnd, 4, "layer blending-ranges length");
        uint rangesLength = reader.ReadUInt32();
        SkipWithin(reader, extraEnd, rangesLength, "layer blending ranges");

        RequireWithin(reader, extraEnd, 1, "layer name");
        byte legacyNameLength = reader.ReadByte();
        RequireWithin(reader, extraEnd, legacyNameLength, "layer name");
        byte[] legacyName = reader.ReadBytes(legacyNameLength);
        // Decoded as Latin-1 with trailing NULs removed. A blank result keeps the placeholder
        // name.
        string decodedLegacyName = Encoding.Latin1.GetString(legacyName).TrimEnd('\0');
        if (!string.IsNullOrWhiteSpace(decodedLegacyName))
            record.Name = decodedLegacyName;

        // The length byte and the name together are padded to a multiple of four. A 5-byte name
        // gives 6, so 2 padding bytes follow; a 3-byte name gives 4, so none follow.
        int nameTotal = 1 + legacyNameLength;
        int namePadding = (4 - (nameTotal % 4)) % 4;
        SkipWithin(reader, extraEnd, namePadding, "layer name padding");

        // Each block needs a 12-byte header: signature, key and length. A shorter tail is left for
        // the caller's MoveTo to skip.
        while (extraEnd - reader.Position >= 12)
        {
            string signature = reader.ReadFourCc();
            if (signature == "8B64")
                throw new NotSupportedException("This PSD uses PSB-style 64-bit additional layer data and cannot be imported safely.");
            if (signature != "8BIM")
                throw new InvalidDataException($"Layer '{record.Name}' contains an invalid additional-information signature.");

            string key = reader.ReadFourCc();
            uint length = reader.ReadUInt32();
            long dataEnd = reader.GetSectionEnd(length, extraEnd, $"'{key}' data for layer '{record.Name}'");

            // 'luni' follows the legacy name, so a non-blank Unicode name replaces it.
            if (key == "luni")
            {
                ReadUnicodeLayerName(reader, dataEnd, record);
            }
            else if (key is "lsct" or "lsdk")
            {
                ReadSectionDivider(reader, dataEnd, record);
            }

            // Keys other than the two handled ones are skipped whole. Handled keys may also leave
            // unread bytes before dataEnd.
            reader.MoveTo(dataEnd, $"'{key}' data for layer '{record.Name}'");
            // An odd block length is followed by one pad byte, e.g. a length of 7 means 1 extra
            // byte is skipped.
            if ((length & 1) != 0)
                SkipWithin(reader, extraEnd, 1, $"'{key}' padding");
        }
    }

    private static void ReadUnicodeLayerName(BigEndianReader reader, long dataEnd, LayerRecord record)
    {
        RequireWithin(reader, dataEnd, 4, "Unicode layer-name length");
        // The length counts UTF-16 code units, not bytes.
        uint characters = reader.ReadUInt32();
        if (characters > MaximumLayerNameCharacters)
            throw new NotSupportedException($"Layer '{record.Name}' has an excessively long Unicode name.");

        // The cast is safe because characters is at most 32,768, giving at most 65,536 bytes.
        int byteCount = checked((int)characters * 2);
        RequireWithin(reader, dataEnd, byteCount, "Unicode layer name");
        // The name is big-endian UTF-16 with trailing NULs removed; a blank result leaves the name
        // unchanged.
        string name = Encoding.BigEndianUnicode.GetString(reader.ReadBytes(byteCount)).TrimEnd('\0');
        if (!string.IsNullOrWhiteSpace(name))
            record.Name = name;
    }

    private static void ReadSectionDivider(BigEndianReader reader, long dataEnd, LayerRecord record)
    {
        RequireWithin(reader, dataEnd, 4, "layer section-divider type");
        uint dividerType = reader.ReadUInt32();
        // Values 1–3 mark group boundary records, which get no editable layer. Zero and any value
        // above 3 are treated as an ordinary layer.
        record.SectionDividerType = dividerType <= 3 ? (int)dividerType : 0;
    }

    private static RasterBlendMode MapBlendMode(string key, WarningBag warnings)
    {
        RasterBlendMode mapped = key switch
        {
            "norm" => RasterBlendMode.Normal,
            "mul " => RasterBlendMode.Multiply,
            "scrn" => RasterBlendMode.Screen,
            "over" => RasterBlendMode.Overlay,
            "dark" => RasterBlendMode.Darken,
            "lite" => RasterBlendMode.Lighten,
            _ => RasterBlendMode.Normal,
        };

        // 'pass' is accepted silently and mapped to Normal by the default arm. Every other key not
        // listed also becomes Normal, but with a warning that names the key.
        bool knownMode = key is "norm" or "mul " or "scrn" or "over" or "dark" or "lite" or "pass";
        if (!knownMode)
            warnings.Add($"Unsupported Photoshop blend mode '{key}' was changed to Normal.");

        return mapped;
    }

    /// <summary>
    /// Id -1 is transparency in both modes. Grayscale uses only channel 0, RGB uses channels 0–2 as
    /// red, green and blue, and every other id, including mask ids, is ignored.
    /// </summary>
    private static ChannelTarget GetLayerChannelTarget(ushort colourMode, short channelId)
    {
        if (channelId == -1)
            return ChannelTarget.Alpha;

        if (colourMode == 1) // Grayscale
            return channelId == 0 ? ChannelTarget.Gray : ChannelTarget.Ignore;

        return channelId switch
        {
            0 => ChannelTarget.Red,
            1 => ChannelTarget.Green,
            2 => ChannelTarget.Blue,
            _ => ChannelTarget.Ignore,
        };
    }

    /// <summary>
    /// Each layer channel starts with its own 2-byte compression code. Decoded rows go through a
    /// callback bound to this layer and target, so the plane readers never deal with canvas
    /// placement.
    /// </summary>
    private static void DecodeLayerChannel(
        BigEndianReader reader,
        long blockEnd,
        PsdHeader header,
        LayerRecord record,
        byte[] pixels,
        ChannelTarget target,
        CancellationToken cancellationToken)
    {
        RequireWithin(reader, blockEnd, 2, $"compression marker for layer '{record.Name}'");
        ushort compression = reader.ReadUInt16();
        Action<byte[], int> writeRow = (row, y) => WriteLayerRow(pixels, header, record, target, row, y);

        switch (compression)
        {
            case 0: // Raw
                ReadRawPlane(reader, blockEnd, record.Width, record.Height, header.Depth, writeRow, cancellationToken);
                break;
            case 1: // RLE / PackBits
            {
                // The RLE row-length table for a layer channel has one entry per layer row and
                // comes before the rows.
                ushort[] rowLengths = ReadRleRowLengths(reader, blockEnd, record.Height);
                ReadRlePlane(reader, blockEnd, record.Width, record.Height, header.Depth, rowLengths, 0, writeRow, cancellationToken);
                break;
            }
            case 2: // ZIP without prediction
                ReadZipChannel(reader, blockEnd, record.Width, record.Height, header.Depth, writeRow, cancellationToken, record.Name);
                break;
            case 3:
                throw new NotSupportedException($"Layer '{record.Name}' uses ZIP prediction compression, which is not supported. Resave with RLE, Raw, or ZIP without prediction.");
            default:
                throw new NotSupportedException($"Layer '{record.Name}' uses unsupported PSD compression code {compression}.");
        }
    }

    /// <summary>
    /// Decodes the flattened image that follows the layer section into one opaque-by-default
    /// background layer. All of its channels share a single compression code.
    /// </summary>
    private static DecodedLayer ReadMergedComposite(
        BigEndianReader reader,
        PsdHeader header,
        CancellationToken cancellationToken)
    {
        EnsureExpandedMemoryBudget(header, 1);
        // At least the 2-byte compression code must remain; otherwise the file has neither layers
        // nor a composite.
        if (reader.Remaining < 2)
            throw new InvalidDataException("The PSD contains neither editable layers nor merged composite image data.");

        var pixels = new byte[checked(header.Width * header.Height * 4)];
        // Alpha is preset to 255, so a composite without an alpha channel, such as 3-channel RGB,
        // is fully opaque.
        for (int alpha = 3; alpha < pixels.Length; alpha += 4)
            pixels[alpha] = 255;

        ushort compression = reader.ReadUInt16();
        ChannelTarget[] targets = Enumerable.Range(0, header.Channels)
            .Select(channel => GetCompositeChannelTarget(header.ColourMode, channel))
            .ToArray();

        switch (compression)
        {
            // Raw composite planes follow each other directly, one full canvas each. Ignored
            // planes are skipped by passing a null writer so that the next plane lines up.
            case 0:
                for (int channel = 0; channel < header.Channels; channel++)
                {
                    ChannelTarget target = targets[channel];
                    Action<byte[], int>? writeRow = target == ChannelTarget.Ignore
                        ? null
                        : (row, y) => WriteCompositeRow(pixels, header, target, row, y);
                    ReadRawPlane(reader, reader.Length, header.Width, header.Height, header.Depth, writeRow, cancellationToken);
                }
                break;
            case 1:
            {
                // For RLE, the lengths for every row of every channel come first in one table.
                // With 4 channels and 1,000 rows that is 4,000 entries (8,000 bytes), and plane c
                // reads its entries starting at index c × Height.
                int rowCount = checked(header.Channels * header.Height);
                ushort[] rowLengths = ReadRleRowLengths(reader, reader.Length, rowCount);
                for (int channel = 0; channel < header.Channels; channel++)
                {
                    ChannelTarget target = targets[channel];
                    Action<byte[], int>? writeRow = target == ChannelTarget.Ignore
                        ? null
                        : (row, y) => WriteCompositeRow(pixels, header, target, row, y);
                    ReadRlePlane(reader, reader.Length, header.Width, header.Height, header.Depth, rowLengths, channel * header.Height, writeRow, cancellationToken);
                }
                break;
            }
            case 2:
                ReadMergedZip(reader, header, targets, pixels, cancellationToken);
                break;
            case 3:
                throw new NotSupportedException("The merged PSD image uses ZIP prediction compression, which is not supported. Resave with RLE, Raw, or ZIP without prediction.");
            default:
                throw new NotSupportedException($"The merged PSD image uses unsupported compression code {compression}.");
        }

        return new DecodedLayer("Background", pixels, IsVisible: true, Opacity: 1.0, BlendMode: RasterBlendMode.Normal);
    }

    /// <summary>
    /// Grayscale treats composite channel 1 as alpha; RGB treats channel 3 as alpha. Any further
    /// channel is ignored.
    /// </summary>
    private static ChannelTarget GetCompositeChannelTarget(ushort colourMode, int channel)
    {
        if (colourMode == 1)
            return channel switch { 0 => ChannelTarget.Gray, 1 => ChannelTarget.Alpha, _ => ChannelTarget.Ignore };

        return channel switch
        {
            0 => ChannelTarget.Red,
            1 => ChannelTarget.Green,
            2 => ChannelTarget.Blue,
            3 => ChannelTarget.Alpha,
            _ => ChannelTarget.Ignore,
        };
    }

    /// <summary>
    /// One zlib stream holds every composite plane in channel order; each plane is width × height
    /// samples without prediction.
    /// </summary>
    private static void ReadMergedZip(
        BigEndianReader reader,
        PsdHeader header,
        ChannelTarget[] targets,
        byte[] pixels,
        CancellationToken cancellationToken)
    {
        // The compressed input is limited to the rest of the file.
        using var compressed = new BoundedReadStream(reader.BaseStream, reader.Remaining);
        try
        {
            // Disposing the zlib stream also disposes the wrapper. The wrapper does not forward
            // disposal, so the PSD stream stays open.
            using var zip = new ZLibStream(compressed, CompressionMode.Decompress, leaveOpen: false);
            for (int channel = 0; channel < header.Channels; channel++)
            {
                ChannelTarget target = targets[channel];
                Action<byte[], int>? writeRow = target == ChannelTarget.Ignore
                    ? null
                    : (row, y) => WriteCompositeRow(pixels, header, target, row, y);
                ReadZipPlane(zip, header.Width, header.Height, header.Depth, writeRow, cancellationToken);
            }

            // After the last plane has been filled, any further decompressed byte means the stream
            // holds more data than the header declares.
            if (zip.ReadByte() != -1)
                throw new InvalidDataException("The merged PSD ZIP stream expands beyond the declared image dimensions.");
        }
        catch (InvalidDataException exception) when (!exception.Message.StartsWith("The merged PSD", StringComparison.Ordinal))
        {
            // Messages that start with "The merged PSD" pass through unwrapped, and other
            // InvalidDataExceptions, such as corrupt deflate data, are wrapped.
            // EndOfStreamException from a short stream is not caught here; Parse reports it as
            // truncation.
            throw new InvalidDataException("The merged PSD ZIP stream is corrupt or truncated.", exception);
        }
    }

    private static void ReadZipChannel(
        BigEndianReader reader,
        long blockEnd,
        int width,
        int height,
        ushort depth,
        Action<byte[], int> writeRow,
        CancellationToken cancellationToken,
        string layerName)
    {
        // Input is limited to this channel's block, so the decompressor's buffered reads cannot
        // consume the next channel's bytes.
        using var compressed = new BoundedReadStream(reader.BaseStream, blockEnd - reader.Position);
        try
        {
            using var zip = new ZLibStream(compressed, CompressionMode.Decompress, leaveOpen: false);
            ReadZipPlane(zip, width, height, depth, writeRow, cancellationToken);

            // Extra output after the declared rows rejects the channel; the layer-prefixed message
            // passes the filter below unchanged.
            if (zip.ReadByte() != -1)
                throw new InvalidDataException($"Layer '{layerName}' ZIP data expands beyond its declared bounds.");
        }
        catch (InvalidDataException exception) when (!exception.Message.StartsWith("Layer '", StringComparison.Ordinal))
        {
            throw new InvalidDataException($"Layer '{layerName}' contains corrupt or truncated ZIP channel data.", exception);
        }
    }

    private static void ReadRawPlane(
        BigEndianReader reader,
        long blockEnd,
        int width,
        int height,
        ushort depth,
        Action<byte[], int>? writeRow,
        CancellationToken cancellationToken)
    {
        // Row size depends on depth, e.g. a 100-pixel row is 100 bytes at 8-bit and 200 bytes at
        // 16-bit.
        int rowBytes = GetRowBytes(width, depth);
        long requiredBytes = checked((long)rowBytes * height);
        // The whole plane is checked against the block end before any row is read.
        RequireWithin(reader, blockEnd, requiredBytes, "raw PSD channel pixels");

        // A null writer means the plane belongs to an ignored channel; its bytes are skipped
        // without decoding.
        if (writeRow is null)
        {
            reader.Skip(requiredBytes, "raw PSD channel pixels");
            return;
        }

        // One row buffer is reused for every row, so writers must copy samples out before
        // returning, as both row writers do.
        byte[] row = new byte[rowBytes];
        for (int y = 0; y < height; y++)
        {
            CheckCancellation(cancellationToken, y);
            reader.ReadExactly(row);
            writeRow(row, y);
        }
    }

    private static ushort[] ReadRleRowLengths(BigEndianReader reader, long blockEnd, int rowCount)
    {
        // Upper bound on the table size, 1,920,000 entries. Larger counts are rejected before
        // allocation.
        const int MaximumCompositeRows = 64 * 30_000;
        if (rowCount < 0 || rowCount > MaximumCompositeRows)
            throw new InvalidDataException("The PSD RLE row-count table is invalid.");

        // Each entry is a big-endian UInt16 byte count for one encoded row.
        RequireWithin(reader, blockEnd, checked(rowCount * 2L), "PSD RLE row-length table");
        var lengths = new ushort[rowCount];
        for (int index = 0; index < lengths.Length; index++)
            lengths[index] = reader.ReadUInt16();
        return lengths;
    }

    private static void ReadRlePlane(
        BigEndianReader reader,
        long blockEnd,
        int width,
        int height,
        ushort depth,
        ushort[] rowLengths,
        int rowOffset,
        Action<byte[], int>? writeRow,
        CancellationToken cancellationToken)
    {
        int rowBytes = GetRowBytes(width, depth);
        byte[]? decodedRow = writeRow is null ? null : new byte[rowBytes];

        for (int y = 0; y < height; y++)
        {
            CheckCancellation(cancellationToken, y);
            // rowOffset selects this plane's slice of a shared composite table; layer channels
            // pass 0.
            int encodedLength = rowLengths[checked(rowOffset + y)];
            // Each encoded row is checked against the block end before it is read or skipped.
            RequireWithin(reader, blockEnd, encodedLength, "PSD PackBits row");

            if (writeRow is null)
            {
                reader.Skip(encodedLength, "PSD PackBits row");
                continue;
            }

            byte[] encoded = reader.ReadBytes(encodedLength);
            DecodePackBits(encoded, decodedRow!);
            writeRow(decodedRow!, y);
        }
    }

    private static void ReadZipPlane(
        Stream zip,
        int width,
        int height,
        ushort depth,
        Action<byte[], int>? writeRow,
        CancellationToken cancellationToken)
    {
        byte[] row = new byte[GetRowBytes(width, depth)];
        for (int y = 0; y < height; y++)
        {
            CheckCancellation(cancellationToken, y);
            ReadExactly(zip, row);
            writeRow?.Invoke(row, y);
        }
    }

    /// <summary>
    /// Expands one PackBits row into a buffer of exactly the row size. A control byte n from 0 to
    /// 127 copies n + 1 literal bytes, n from -127 to -1 repeats the next byte 1 - n times, and
    /// -128 is a no-op.
    /// </summary>
    private static void DecodePackBits(ReadOnlySpan<byte> encoded, Span<byte> decoded)
    {
        int input = 0;
        int output = 0;

        while (input < encoded.Length && output < decoded.Length)
        {
            sbyte control = unchecked((sbyte)encoded[input++]);

            if (control >= 0)
            {
                // For example, control 3 copies the next 4 input bytes unchanged.
                int literalCount = control + 1;
                if (input + literalCount > encoded.Length || output + literalCount > decoded.Length)
                    throw new InvalidDataException("A PSD PackBits literal packet exceeds its row bounds.");

                encoded.Slice(input, literalCount).CopyTo(decoded.Slice(output, literalCount));
                input += literalCount;
                output += literalCount;
            }
            else if (control != unchecked((sbyte)0x80))
            {
                // For example, control -3 (0xFD) writes the following byte 4 times. Control -128
                // falls through and consumes nothing more.
                int repeatCount = 1 - control;
                if (input >= encoded.Length || output + repeatCount > decoded.Length)
                    throw new InvalidDataException("A PSD PackBits repeat packet exceeds its row bounds.");

                byte value = encoded[input++];
                decoded.Slice(output, repeatCount).Fill(value);
                output += repeatCount;
            }
        }

        // A row that decodes to fewer bytes than its width requires is rejected rather than
        // zero-padded.
        if (output != decoded.Length)
            throw new InvalidDataException("A PSD PackBits row expands to fewer bytes than declared.");
        // Input left over after a full row is accepted only as -128 no-op bytes.
        while (input < encoded.Length)
        {
            if (encoded[input++] != 0x80)
                throw new InvalidDataException("A PSD PackBits row contains data after its declared pixel width.");
        }
    }

    private static void WriteLayerRow(
        byte[] pixels,
        PsdHeader header,
        LayerRecord record,
        ChannelTarget target,
        byte[] row,
        int layerY)
    {
        // Layer rows are offset by the layer's top edge; rows that land off the canvas are
        // dropped.
        int canvasY = record.Top + layerY;
        // The unsigned comparison rejects both negative rows and rows at or beyond Height in one
        // test.
        if ((uint)canvasY >= (uint)header.Height)
            return;

        // Clips horizontally. With Left = -10, Width = 100 and a canvas 50 wide, layer columns
        // 10–59 land on canvas columns 0–49.
        int sourceStart = Math.Max(0, -record.Left);
        int sourceEnd = Math.Min(record.Width, header.Width - record.Left);
        for (int layerX = sourceStart; layerX < sourceEnd; layerX++)
        {
            byte sample = ReadSample(row, layerX, header.Depth);
            // Offset of the BGRA pixel in the full-canvas buffer, with 4 bytes per pixel.
            int destination = checked(((canvasY * header.Width) + record.Left + layerX) * 4);
            WriteSample(pixels, destination, target, sample);
        }
    }

    /// <summary>
    /// Composite rows always span the full canvas width, so no clipping is needed.
    /// </summary>
    private static void WriteCompositeRow(byte[] pixels, PsdHeader header, ChannelTarget target, byte[] row, int y)
    {
        int destination = checked((y * header.Width) * 4);
        for (int x = 0; x < header.Width; x++)
            WriteSample(pixels, destination + (x * 4), target, ReadSample(row, x, header.Depth));
    }

    /// <summary>
    /// Pixels are stored as BGRA. Grey fills blue, green and red with one value, and Ignore writes
    /// nothing.
    /// </summary>
    private static void WriteSample(byte[] pixels, int offset, ChannelTarget target, byte sample)
    {
        switch (target)
        {
            case ChannelTarget.Blue:
                pixels[offset] = sample;
                break;
            case ChannelTarget.Green:
                pixels[offset + 1] = sample;
                break;
            case ChannelTarget.Red:
                pixels[offset + 2] = sample;
                break;
            case ChannelTarget.Alpha:
                pixels[offset + 3] = sample;
                break;
            case ChannelTarget.Gray:
                pixels[offset] = sample;
                pixels[offset + 1] = sample;
                pixels[offset + 2] = sample;
                break;
        }
    }

    /// <summary>
    /// 8-bit samples are returned as is. 16-bit samples are big-endian and scaled to 0–255 with
    /// rounding.
    /// </summary>
    private static byte ReadSample(byte[] row, int x, ushort depth)
    {
        if (depth == 8)
            return row[x];

        int offset = checked(x * 2);
        ushort value = BinaryPrimitives.ReadUInt16BigEndian(row.AsSpan(offset, 2));
        // Rounds to the nearest value: 0 gives 0, 32,768 gives 128 (8,388,607 / 65,535) and 65,535
        // gives 255.
        return (byte)(((value * 255u) + 32767u) / 65535u);
    }

    /// <summary>
    /// Sets alpha to 255 over the part of the layer rectangle that lies on the canvas. A layer at
    /// Left = -5, Width = 20 on a 10-wide canvas covers columns 0–9.
    /// </summary>
    private static void MakeLayerBoundsOpaque(byte[] pixels, PsdHeader header, LayerRecord record)
    {
        int startY = Math.Max(0, record.Top);
        int endY = Math.Min(header.Height, record.Top + record.Height);
        int startX = Math.Max(0, record.Left);
        int endX = Math.Min(header.Width, record.Left + record.Width);

        for (int y = startY; y < endY; y++)
        {
            for (int x = startX; x < endX; x++)
                pixels[((y * header.Width) + x) * 4 + 3] = 255;
        }
    }

    /// <summary>
    /// Only 8-bit and 16-bit depths reach this point, giving 1 or 2 bytes per sample; overflow
    /// throws.
    /// </summary>
    private static int GetRowBytes(int width, ushort depth)
    {
        checked
        {
            return width * (depth / 8);
        }
    }

    /// <summary>
    /// Estimate: width × height × 4 × (layers + 2). A 6,000 × 6,000 canvas with 3 layers needs
    /// 720,000,000 bytes and passes. With 4 layers it needs 864,000,000 bytes and is rejected.
    /// </summary>
    private static void EnsureExpandedMemoryBudget(PsdHeader header, int layerCount)
    {
        if (layerCount <= 0)
            return;

        checked
        {
            // Each editable layer stores RGBA. Reserve a background surface in the same estimate.
            long expectedBytes = (long)header.Width * header.Height * 4 * (layerCount + 2L);
            if (expectedBytes > MaximumExpandedRasterBytes)
            {
                throw new NotSupportedException(
                    $"Expanding this {header.Width:N0} x {header.Height:N0} PSD with {layerCount:N0} layers would require about " +
                    $"{expectedBytes / 1048576.0:N0} MiB. The safe import limit is {MaximumExpandedRasterBytes / 1048576:N0} MiB; " +
                    "flatten layers or reduce the canvas first.");
            }
        }
    }

    private static void RequireWithin(BigEndianReader reader, long end, long count, string description)
    {
        // Compares the remaining room instead of adding count to Position, so huge counts cannot
        // overflow. A negative count or a position already past the end also fails.
        if (count < 0 || reader.Position > end || end - reader.Position < count)
            throw new InvalidDataException($"The PSD has a truncated or invalid {description} section.");
    }

    /// <summary>
    /// Skips count bytes only after checking that they fit before the given end, not just before
    /// the end of the stream.
    /// </summary>
    private static void SkipWithin(BigEndianReader reader, long end, long count, string description)
    {
        RequireWithin(reader, end, count, description);
        reader.Skip(count, description);
    }

    /// <summary>
    /// Polls the token only on rows 0, 64, 128 and so on, to keep the cost low on large planes.
    /// </summary>
    private static void CheckCancellation(CancellationToken cancellationToken, int row)
    {
        if ((row & 63) == 0)
            cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so this loops. A zero read means the data ran
    /// out, raised as EndOfStreamException.
    /// </summary>
    private static void ReadExactly(Stream stream, byte[] buffer)
    {
        int totalRead = 0;
        while (totalRead < buffer.Length)
        {
            int read = stream.Read(buffer, totalRead, buffer.Length - totalRead);
            if (read <= 0)
                throw new EndOfStreamException("Unexpected end of PSD channel data.");
            totalRead += read;
        }
    }

    /// <summary>
    /// Validated header values. Width and height are already capped, so products of them fit the
    /// checked arithmetic used later.
    /// </summary>
    private readonly record struct PsdHeader(
        ushort Channels,
        int Width,
        int Height,
        ushort Depth,
        ushort ColourMode);

    /// <summary>
    /// Channel id as stored (negative ids for transparency and masks) and the byte length of its
    /// data block.
    /// </summary>
    private readonly record struct ChannelRecord(short Id, uint DataLength);

    /// <summary>
    /// Parsed layer record. Name and SectionDividerType are settable because the extra data that
    /// sets them is read after construction.
    /// </summary>
    private sealed class LayerRecord
    {
        public LayerRecord(
            int top,
            int left,
            int width,
            int height,
            List<ChannelRecord> channels,
            string name,
            bool isVisible,
            byte opacity,
            RasterBlendMode blendMode)
        {
            Top = top;
            Left = left;
            Width = width;
            Height = height;
            Channels = channels;
            Name = name;
            IsVisible = isVisible;
            Opacity = opacity;
            BlendMode = blendMode;
        }

        public int Top { get; }

        public int Left { get; }

        public int Width { get; }

        public int Height { get; }

        public List<ChannelRecord> Channels { get; }

        public string Name { get; set; }

        public bool IsVisible { get; }

        public byte Opacity { get; }

        public RasterBlendMode BlendMode { get; }

        /// <summary>
        /// Zero for an ordinary layer; 1–3 for group boundary records, which produce no decoded
        /// layer.
        /// </summary>
        public int SectionDividerType { get; set; }
    }

    /// <summary>
    /// Pixels is a canvas-sized BGRA buffer; Opacity is in 0–1.
    /// </summary>
    private sealed record DecodedLayer(string Name, byte[] Pixels, bool IsVisible, double Opacity, RasterBlendMode BlendMode);

    private sealed record DecodedDocument(
        int Width,
        int Height,
        string SourceName,
        string SourcePath,
        List<DecodedLayer> Layers,
        string Warning);

    /// <summary>
    /// Collects warnings in first-seen order and drops exact repeats, so a message added once per
    /// layer appears once.
    /// </summary>
    private sealed class WarningBag
    {
        private readonly List<string> _messages = [];
        private readonly HashSet<string> _seen = new(StringComparer.Ordinal);

        public void Add(string message)
        {
            if (_seen.Add(message))
                _messages.Add(message);
        }

        /// <summary>
        /// Joins the messages with single spaces; returns an empty string when there are none.
        /// </summary>
        public string Build()
        {
            return string.Join(" ", _messages);
        }
    }

    /// <summary>
    /// Big-endian reads over a seekable stream, bounded by the stream length captured at
    /// construction.
    /// </summary>
    private sealed class BigEndianReader
    {
        public BigEndianReader(Stream stream)
        {
            BaseStream = stream;
            // Captured once, so every bounds check uses this length even if the file changes while
            // it is being read.
            Length = stream.Length;
        }

        public Stream BaseStream { get; }

        public long Position => BaseStream.Position;

        public long Length { get; }

        public long Remaining => Length - Position;

        /// <summary>
        /// Ensure checks the captured length before reading, so a short stream fails with
        /// EndOfStreamException.
        /// </summary>
        public byte ReadByte()
        {
            Ensure(1);
            int value = BaseStream.ReadByte();
            if (value < 0)
                throw new EndOfStreamException();
            return (byte)value;
        }

        /// <summary>
        /// Reinterprets the unsigned bits, so 0xFFFF becomes -1.
        /// </summary>
        public short ReadInt16() => unchecked((short)ReadUInt16());

        public ushort ReadUInt16()
        {
            Span<byte> bytes = stackalloc byte[2];
            ReadExactly(bytes);
            return BinaryPrimitives.ReadUInt16BigEndian(bytes);
        }

        /// <summary>
        /// Reinterprets the unsigned bits, allowing negative layer coordinates.
        /// </summary>
        public int ReadInt32() => unchecked((int)ReadUInt32());

        public uint ReadUInt32()
        {
            Span<byte> bytes = stackalloc byte[4];
            ReadExactly(bytes);
            return BinaryPrimitives.ReadUInt32BigEndian(bytes);
        }

        /// <summary>
        /// Four bytes decoded as ASCII, for signatures and blend or block keys.
        /// </summary>
        public string ReadFourCc() => Encoding.ASCII.GetString(ReadBytes(4));

        public byte[] ReadBytes(int count)
        {
            Ensure(count);
            var bytes = new byte[count];
            ReadExactly(bytes);
            return bytes;
        }

        /// <summary>
        /// Loops until the span is full because a single Read may return fewer bytes.
        /// </summary>
        public void ReadExactly(Span<byte> buffer)
        {
            Ensure(buffer.Length);
            int totalRead = 0;
            while (totalRead < buffer.Length)
            {
                int read = BaseStream.Read(buffer[totalRead..]);
                if (read <= 0)
                    throw new EndOfStreamException();
                totalRead += read;
            }
        }

        public void ReadExactly(byte[] buffer) => ReadExactly(buffer.AsSpan());

        /// <summary>
        /// Moves by setting Position, which needs a seekable stream. The checked sum keeps a huge
        /// count from wrapping.
        /// </summary>
        public void Skip(long count, string description)
        {
            Ensure(count);
            BaseStream.Position = checked(BaseStream.Position + count);
        }

        /// <summary>
        /// Turns a length read from the file into an absolute end offset that must not pass
        /// parentEnd, e.g. position 100 with length 40 gives 140.
        /// </summary>
        public long GetSectionEnd(long length, long parentEnd, string description)
        {
            if (length < 0 || Position > parentEnd || parentEnd - Position < length)
                throw new InvalidDataException($"The PSD has an invalid {description} length.");

            return checked(Position + length);
        }

        /// <summary>
        /// Moves only forward and never past the stream length, so a section end behind the current
        /// position is rejected as malformed.
        /// </summary>
        public void MoveTo(long end, string description)
        {
            if (end < Position || end > Length)
                throw new InvalidDataException($"The PSD has an invalid {description} boundary.");

            BaseStream.Position = end;
        }

        /// <summary>
        /// Same remaining-room test as RequireWithin, but against the captured length; it throws
        /// EndOfStreamException, which Parse reports as truncation.
        /// </summary>
        private void Ensure(long count)
        {
            if (count < 0 || Position > Length || Length - Position < count)
                throw new EndOfStreamException();
        }
    }

    /// <summary>
    /// Read-only, forward-only view that returns at most the given number of bytes from the current
    /// position of the base stream.
    /// </summary>
    private sealed class BoundedReadStream : Stream
    {
        private readonly Stream _baseStream;
        private long _remaining;

        public BoundedReadStream(Stream baseStream, long length)
        {
            if (length < 0)
                throw new ArgumentOutOfRangeException(nameof(length));
            _baseStream = baseStream;
            _remaining = length;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_remaining <= 0)
                return 0;

            // The cast is safe because the result is no larger than count. The budget shrinks only
            // by the bytes actually read.
            count = (int)Math.Min(count, _remaining);
            int read = _baseStream.Read(buffer, offset, count);
            _remaining -= read;
            return read;
        }

        public override int Read(Span<byte> buffer)
        {
            if (_remaining <= 0)
                return 0;

            int count = (int)Math.Min(buffer.Length, _remaining);
            int read = _baseStream.Read(buffer[..count]);
            _remaining -= read;
            return read;
        }

        /// <summary>
        /// Decrements only when a byte was read; returns -1 once the budget is used up.
        /// </summary>
        public override int ReadByte()
        {
            if (_remaining <= 0)
                return -1;

            int value = _baseStream.ReadByte();
            if (value >= 0)
                _remaining--;
            return value;
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }

    /// <summary>
    /// Destination for a channel's samples. The default, Ignore, writes nothing.
    /// </summary>
    private enum ChannelTarget : byte
    {
        Ignore,
        Blue,
        Green,
        Red,
        Alpha,
        Gray,
    }
}
