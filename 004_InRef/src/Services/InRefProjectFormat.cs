/*
 * Loads and saves board documents in three shapes: a packed package handled by InRefPackageReader,
 * loose JSON for paths without the .inref or .inref.autosave suffix, and a legacy ZIP archive
 * holding board.json and an optional meta.json. Load tests for packed form first and only then the
 * path suffix, so a packed file is read as a package whatever its name. Each read path bounds
 * sizes before parsing and runs ValidateDocument on the result. Save writes loose JSON through a
 * temporary file, or hands package paths to InRefPackageWriter and then calls InvalidatePackage
 * for that path.
 */
namespace InRef.Services;

using System;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using InRef.Models;
using InRef.Services.Package;

static class InRefProjectFormat
{
    public const string Extension = ".inref";
    public const string BoardEntry = "board.json";
    public const string MetaEntry = "meta.json";
    public const int PackageVersion = 1;
    /// <summary>
    /// Case-insensitive property matching lets JSON with differently cased names bind. MaxDepth 128
    /// makes deeper nesting throw during parsing.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        MaxDepth = 128
    };

    /// <summary>
    /// Only PackageVersion is read from meta.json, and the deserializer ignores any other
    /// properties by default. A file that omits the property keeps the default of 1.
    /// </summary>
    sealed class LegacyPackageMetadata
    {
        public int PackageVersion { get; set; } = 1;
    }

    /// <summary>
    /// Matches on the suffix of the trimmed file name, ignoring case, and returns false for null or
    /// blank input. Example: "Board.INREF" and "x.inref.autosave" match, but "x.inref.bak" does
    /// not.
    /// </summary>
    public static bool IsPackagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var fileName = Path.GetFileName(path.Trim());
        return fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ||
               fileName.EndsWith(".inref.autosave", StringComparison.OrdinalIgnoreCase);
    }

    public static BoardDocument Load(string path)
    {
        if (InRefPackageReader.IsPackedPackage(path))
            return InRefPackageReader.ReadDocument(path);

        if (!IsPackagePath(path))
        {
            // 268,435,456 bytes is 256 MiB. OpenBoundedRead also runs ValidateLooseBoardLength
            // when passed exactly this value.
            using var stream = OpenBoundedRead(path, 268_435_456L, "board document");
            var looseDoc = JsonSerializer.Deserialize<BoardDocument>(stream, JsonOptions);
            if (looseDoc is null)
                throw new InvalidDataException("Failed to parse board document.");
            InRefPackageReadLimits.ValidateDocument(looseDoc);
            return looseDoc;
        }

        // Keep the source handle open until deserialization finishes. Otherwise an autosave, manual
        // save, or compaction replacing the archive can invalidate the selected ZIP entry mid-read.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using var zip = new ZipArchive(fs, ZipArchiveMode.Read, leaveOpen: false);
        // The entry count is checked before any entry is searched or opened, so an oversized
        // central directory fails at once and the count appears in the message.
        if (zip.Entries.Count > 25000)
        {
            throw new InvalidDataException($"The legacy package contains {zip.Entries.Count:N0} entries; " +
                $"the safe limit is {25000:N0}.");
        }

        // Legacy archives are the only flate path in Load. Keep the central directory and
        // selected members bounded before ZipArchive reads or inflates either entry.
        var boardEntries = zip.Entries.Where(e => string.Equals(e.FullName, BoardEntry, StringComparison.OrdinalIgnoreCase)).ToArray();
        // Names are compared ignoring case, so "Board.json" and "board.json" in one archive count
        // as two entries and the load is rejected.
        if (boardEntries.Length != 1)
        {
            throw new InvalidDataException("The legacy package must contain exactly one board.json entry.");
        }
        var boardEntry = boardEntries[0];
        InRefPackageReadLimits.ValidateLegacyEntry(boardEntry.Length, boardEntry.CompressedLength,
            268_435_456L, BoardEntry);

        var metaEntries = zip.Entries.Where(candidate => string.Equals(candidate.FullName, MetaEntry, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (metaEntries.Length > 1)
        {
            throw new InvalidDataException("The legacy package contains duplicate meta.json entries.");
        }
        // meta.json is optional. When present, it is capped at 1 MiB and its version is validated
        // before board.json is opened, so an unsupported version stops the load before the board
        // is inflated.
        if (metaEntries.Length == 1)
        {
            var metaEntry = metaEntries[0];
            InRefPackageReadLimits.ValidateLegacyEntry(metaEntry.Length, metaEntry.CompressedLength,
                1_048_576L, MetaEntry);
            using var metaStream = metaEntry.Open();
            var meta = JsonSerializer.Deserialize<LegacyPackageMetadata>(metaStream, JsonOptions)
                ?? throw new InvalidDataException("Failed to parse legacy package metadata.");
            InRefPackageReadLimits.ValidateLegacyPackageVersion(meta.PackageVersion);
        }

        using var entryStream = boardEntry.Open();

        var doc = JsonSerializer.Deserialize<BoardDocument>(entryStream, JsonOptions);
        if (doc is null)
            throw new InvalidDataException("Failed to parse board document.");
        InRefPackageReadLimits.ValidateDocument(doc);
        return doc;
    }

    public static void Save(string path, BoardDocument doc)
        => Save(path, doc, new InRefPackageWriteOptions());

    public static void Save(string path, BoardDocument doc, InRefPackageWriteOptions options)
    {
        if (!IsPackagePath(path))
        {
            // Loose JSON uses fresh indented options rather than JsonOptions. Load still reads it
            // back, because its own options match property names ignoring case.
            var json = JsonSerializer.Serialize(doc, new JsonSerializerOptions { WriteIndented = true });
            AtomicWriteText(path, json);
            return;
        }

        // A null options argument falls back to default write options.
        options ??= new InRefPackageWriteOptions();
        InRefPackageWriter.Write(path, doc, options);
        // Runs only after Write returns normally. If Write throws, no invalidation happens.
        InRefPackageMediaSource.InvalidatePackage(path);
    }

    public static void CompactPackage(string path)
        => InRefPackageCompactor.CompactInPlace(path);

    static void AtomicWriteText(string path, string text)
    {
        // The text is written to a ".tmp" file beside the target, flushed to disk and then moved over the target.
        var temp = path + ".tmp";
        using (var tempStream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
        using (var writer = new StreamWriter(tempStream))
        {
            writer.Write(text);
            writer.Flush();
            // Flush(true) pushes the bytes past the OS cache before the move, so the target is
            // only replaced by a file whose contents have reached the disk.
            tempStream.Flush(true);
        }
        // Overwrite is true, so an existing target is replaced. A .tmp left by an earlier failed
        // write is truncated by FileMode.Create above.
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Opens with read, write and delete sharing so other writers are not blocked. For the 256 MiB
    /// loose-board cap it also runs ValidateLooseBoardLength, and any exception from that disposes
    /// the stream before rethrowing. A length over maximumLength disposes the stream and throws
    /// InvalidDataException; otherwise the caller owns the returned stream.
    /// </summary>
    static FileStream OpenBoundedRead(string path, long maximumLength, string description)
    {
        var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete);
        try
        {
            if (maximumLength == 268_435_456L)
                InRefPackageReadLimits.ValidateLooseBoardLength(fileStream.Length);
        }
        catch
        {
            fileStream.Dispose();
            throw;
        }

        if (fileStream.Length <= maximumLength)
            return fileStream;

        fileStream.Dispose();
        // The message reads the size again through FileInfo, so it reports the file's length at
        // that moment.
        throw new InvalidDataException($"The {description} is {new FileInfo(path).Length:N0} bytes; " +
            $"the safe limit is {maximumLength:N0} bytes.");
    }
}
