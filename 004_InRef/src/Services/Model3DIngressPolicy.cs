using System.IO;
using System.Text;

namespace InRef.Services;

/// <summary>
/// Bounds and packaging of model files as they enter the app. An OBJ that names material libraries
/// (and through them texture maps) in its own folder is packed with them into one portable payload;
/// every other model is carried as its own bytes.
/// </summary>
internal static class Model3DIngressPolicy
{
    /// <summary>
    /// An OBJ and the companion files it needs, as paths relative to the OBJ's folder: the material
    /// libraries it names and the maps they name. Files outside that folder are left out.
    /// </summary>
    internal sealed record ObjIngressPlan(string ObjPath, IReadOnlyList<string> CompanionPaths);

    internal const long MaximumPrimaryModelBytes = 128L * 1024 * 1024;
    internal const long MaximumPayloadBytes = 256L * 1024 * 1024;
    private const int MaximumCompanionFiles = 256;
    private const int MaximumPreviewEdge = 8192;
    private const long MaximumPreviewPixels = 40_000_000;
    private static readonly byte[] PayloadMagic = "INREFMDL"u8.ToArray();
    private const byte PayloadVersion = 1;

    internal static bool IsPortableModelPayload(byte[]? bytes) =>
        bytes is { Length: > 9 } && bytes.AsSpan(0, PayloadMagic.Length).SequenceEqual(PayloadMagic);

    /// <summary>
    /// The bytes to store for the model at <paramref name="path"/>: a portable payload for an OBJ
    /// with companions, otherwise the file's own bytes.
    /// </summary>
    internal static byte[] CreatePortableModelPayload(string path, CancellationToken cancellationToken = default)
    {
        var fullPath = Path.GetFullPath(path);
        var length = new FileInfo(fullPath).Length;
        if (length > MaximumPrimaryModelBytes)
            throw new InvalidDataException("The model file exceeds the 128 MiB primary model size limit.");
        var plan = string.Equals(Path.GetExtension(fullPath), ".obj", StringComparison.OrdinalIgnoreCase)
            ? CreateObjIngressPlan(fullPath)
            : null;
        if (plan is null || plan.CompanionPaths.Count == 0)
            return File.ReadAllBytes(fullPath);

        var directory = Path.GetDirectoryName(fullPath)!;
        using var output = new MemoryStream();
        using (var writer = new BinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.Write(PayloadMagic);
            writer.Write(PayloadVersion);
            writer.Write(plan.CompanionPaths.Count + 1);
            var total = 0L;
            foreach (var relative in plan.CompanionPaths.Prepend(Path.GetFileName(fullPath)))
            {
                cancellationToken.ThrowIfCancellationRequested();
                var bytes = File.ReadAllBytes(Path.Combine(directory, relative));
                total += bytes.Length;
                if (total > MaximumPayloadBytes)
                    throw new InvalidDataException("The model and its material files exceed the 256 MiB payload limit.");
                writer.Write(relative.Replace('\\', '/'));
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
        }
        return output.ToArray();
    }

    internal static ObjIngressPlan CreateObjIngressPlan(string objPath)
    {
        var fullPath = Path.GetFullPath(objPath);
        var root = Path.GetDirectoryName(fullPath)!;
        var companions = new List<string>();
        void AddCompanion(string candidate)
        {
            var full = Path.GetFullPath(candidate);
            var relative = Path.GetRelativePath(root, full);
            if (relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative)
                || !File.Exists(full) || companions.Contains(relative, StringComparer.OrdinalIgnoreCase))
                return;
            if (companions.Count >= MaximumCompanionFiles)
                throw new InvalidDataException($"The OBJ names more than {MaximumCompanionFiles} material files.");
            companions.Add(relative);
        }

        foreach (var line in File.ReadLines(fullPath))
        {
            if (!line.TrimStart().StartsWith("mtllib", StringComparison.Ordinal)) continue;
            foreach (var library in ObjModelReader.ReadReferences(line, "mtllib"))
            {
                var libraryPath = Path.Combine(root, library.Replace('\\', Path.DirectorySeparatorChar));
                var before = companions.Count;
                AddCompanion(libraryPath);
                if (companions.Count == before) continue;
                var libraryDirectory = Path.GetDirectoryName(Path.GetFullPath(libraryPath))!;
                foreach (var mtlLine in File.ReadLines(libraryPath))
                {
                    var tokens = mtlLine.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    // Every map statement (map_Kd, map_Bump, bump, disp, decal, norm, refl) ends with its file.
                    if (tokens.Length >= 2 && (tokens[0].StartsWith("map_", StringComparison.OrdinalIgnoreCase)
                        || tokens[0] is "bump" or "disp" or "decal" or "norm" or "refl"))
                        AddCompanion(Path.Combine(libraryDirectory, tokens[^1].Replace('\\', Path.DirectorySeparatorChar)));
                }
            }
        }
        return new ObjIngressPlan(fullPath, companions);
    }

    /// <summary>
    /// Writes a payload out as files. A plain model is written to <paramref name="targetPath"/>; a
    /// portable payload is written afresh, with its companions, into the folder "&lt;target name&gt;.model"
    /// beside the target. Returns the path of the model file.
    /// </summary>
    internal static string MaterializePortableModelPayload(byte[] payload, string targetPath)
    {
        ArgumentNullException.ThrowIfNull(payload);
        var target = Path.GetFullPath(targetPath);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (!IsPortableModelPayload(payload))
        {
            if (payload.Length > MaximumPrimaryModelBytes)
                throw new InvalidDataException("The model exceeds the 128 MiB primary model size limit.");
            if (!File.Exists(target) || new FileInfo(target).Length != payload.Length
                || !File.ReadAllBytes(target).AsSpan().SequenceEqual(payload))
                File.WriteAllBytes(target, payload);
            return target;
        }

        var bundle = Path.Combine(Path.GetDirectoryName(target)!, Path.GetFileNameWithoutExtension(target) + ".model");
        // Files left from an earlier run are not trusted: the bundle is always written afresh.
        if (Directory.Exists(bundle)) Directory.Delete(bundle, recursive: true);
        return WriteBundle(payload, bundle, null, CancellationToken.None);
    }

    /// <summary>Writes a portable payload into "payload.model" under the staging root; returns the model file's path.</summary>
    internal static string MaterializePortableModelForManagedImport(
        byte[] payload, string stagingRoot, Action<long, long>? progress, CancellationToken cancellationToken)
    {
        if (!IsPortableModelPayload(payload))
            throw new InvalidDataException("The managed model import needs a portable model payload.");
        var bundle = Path.Combine(Path.GetFullPath(stagingRoot), "payload.model");
        return WriteBundle(payload, bundle, progress, cancellationToken);
    }

    private static string WriteBundle(byte[] payload, string bundle, Action<long, long>? progress, CancellationToken cancellationToken)
    {
        var root = Path.GetFullPath(bundle);
        Directory.CreateDirectory(root);
        using var reader = new BinaryReader(new MemoryStream(payload, writable: false), Encoding.UTF8);
        try
        {
            reader.ReadBytes(PayloadMagic.Length);
            if (reader.ReadByte() != PayloadVersion)
                throw new InvalidDataException("The portable model payload has an unknown version.");
            var count = reader.ReadInt32();
            if (count < 1 || count > MaximumCompanionFiles + 1)
                throw new InvalidDataException("The portable model payload lists an invalid number of files.");
            string? primary = null;
            var written = 0L;
            for (var entry = 0; entry < count; entry++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var relative = reader.ReadString();
                var length = reader.ReadInt32();
                if (length < 0 || length > payload.Length)
                    throw new InvalidDataException("The portable model payload is truncated.");
                var path = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
                if (Path.IsPathRooted(relative) || !path.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("A file of the portable model payload escapes its folder.");
                var bytes = reader.ReadBytes(length);
                if (bytes.Length != length)
                    throw new InvalidDataException("The portable model payload is truncated.");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, bytes);
                primary ??= path;
                written += length;
                progress?.Invoke(written, payload.Length);
            }
            return primary!;
        }
        catch (EndOfStreamException exception)
        {
            throw new InvalidDataException("The portable model payload is truncated.", exception);
        }
    }

    /// <summary>Creates the folder; throws IOException with <paramref name="message"/> when it or a parent is a reparse point.</summary>
    internal static void EnsureManagedModelImportDirectory(string path, string message)
    {
        var directory = new DirectoryInfo(Path.GetFullPath(path));
        directory.Create();
        for (var current = directory; current is not null; current = current.Parent)
        {
            if (current.Exists && current.Attributes.HasFlag(FileAttributes.ReparsePoint))
                throw new IOException(message);
        }
    }

    internal static void ValidatePreviewDimensions(int width, int height)
    {
        if (width <= 0 || height <= 0 || width > MaximumPreviewEdge || height > MaximumPreviewEdge
            || (long)width * height > MaximumPreviewPixels)
        {
            throw new InvalidDataException(
                $"A model preview of {width}x{height} is outside 1..{MaximumPreviewEdge} pixels per side.");
        }
    }

    /// <summary>Deletes a staging folder and everything in it; false when it could not be removed.</summary>
    internal static bool TryDeleteStagingDirectory(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        try
        {
            if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
