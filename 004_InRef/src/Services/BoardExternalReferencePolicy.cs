/*
 * Decides which file references in a board document point outside the board's own folder, and
 * remembers per user which boards have been trusted despite such references. Assess resolves every
 * path field of each item against the board directory and hashes the sorted set of external paths
 * into a fingerprint. IsTrusted and RememberTrusted compare and store that fingerprint in a JSON
 * file under local application data, keyed by a hash of the board path, with each load-modify-save
 * done under one lock. The quarantine methods blank denied references on items and return what
 * they removed, so RestoreQuarantinedReferences can later put them back into fields that are still
 * empty. NormalizeImportedReferences instead rewrites allowed references to absolute paths and
 * empties denied ones.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Models;

namespace InRef.Services;

internal static class BoardExternalReferencePolicy
{
    /// <summary>
    /// RememberTrusted keeps at most this many records, dropping the ones with the oldest
    /// TrustedUtc.
    /// </summary>
    private const int MaximumTrustRecords = 512;
    /// <summary>
    /// Serializes load, modify and save of the trust store within this process, so two threads
    /// cannot interleave and lose a record.
    /// </summary>
    private static readonly object Sync = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// Builds the assessment from the normalized board path, the sorted external references and
    /// their fingerprint; it reads the document and never changes it.
    /// </summary>
    public static BoardExternalReferenceAssessment Assess(string boardPath, BoardDocument document)
    {
        var normalizedBoardPath = NormalizeBoardPath(boardPath);
        // GetDirectoryName returns null for a root path, in which case relative references resolve
        // against the current directory.
        var directory = Path.GetDirectoryName(normalizedBoardPath) ?? Environment.CurrentDirectory;
        var references = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        void add(string? value)
        {
            // Only values that resolve to a file path outside the board directory are collected;
            // blank, embedded, web-URI and internal references are dropped.
            if (!TryResolveFileReference(value, directory, out var path, out var external) || !external)
                return;
            references.Add(path);
        }

        foreach (var item in document.Items ?? [])
        {
            if (item is null)
                continue;
            add(item.Path);
            add(item.LinkedFolderPath);
            add(item.ModelPreviewPath);
            add(item.TextFontSourcePath);
            add(item.VideoPosterPath);
            // VideoUrl is only a file path when the source kind is LocalFile; for other kinds it
            // is not counted.
            if (item.VideoSourceKind == (byte)VideoSourceKind.LocalFile)
                add(item.VideoUrl);
            AddModelMaterialReferences(item.ModelMaterial, add);
        }

        // The set is case-insensitive, so "C:\A\x.png" and "c:\a\X.PNG" collapse into one entry;
        // sorting makes the result independent of item order.
        var sorted = references.OrderBy(static value => value, StringComparer.OrdinalIgnoreCase).ToArray();
        // Upper-casing before hashing keeps the fingerprint stable across letter case, while
        // adding, removing or changing any external path changes it.
        var fingerprintInput = string.Join("\n", sorted.Select(static value => value.ToUpperInvariant()));
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprintInput)));
        return new BoardExternalReferenceAssessment(normalizedBoardPath, fingerprint, sorted);
    }

    /// <summary>
    /// Keys by object identity through ReferenceEqualityComparer, so each item instance gets its
    /// own entry whatever its Equals says. No explicit roots are passed, so when
    /// allowExternalReferences is false every external reference is denied.
    /// </summary>
    public static Dictionary<BoardDocument.BoardItemDto, QuarantinedBoardItemReferences> QuarantineImportedReferences(
        BoardDocument document,
        string sourceDirectory,
        bool allowExternalReferences)
    {
        var quarantined = new Dictionary<BoardDocument.BoardItemDto, QuarantinedBoardItemReferences>(ReferenceEqualityComparer.Instance);

        // Blank values are never denied, so empty fields are left alone and never recorded.
        bool isDenied(string? value)
            => !string.IsNullOrWhiteSpace(value)
                && !IsReferenceAllowed(value, sourceDirectory, allowExternalReferences, [], out _);

        foreach (var item in document.Items ?? [])
        {
            if (item is null)
                continue;

            var path = isDenied(item.Path);
            var linked = isDenied(item.LinkedFolderPath);
            var preview = isDenied(item.ModelPreviewPath);
            var font = isDenied(item.TextFontSourcePath);
            var poster = isDenied(item.VideoPosterPath);
            var videoFile = item.VideoSourceKind == (byte)VideoSourceKind.LocalFile && isDenied(item.VideoUrl);
            var material = QuarantineModelMaterialReferences(item.ModelMaterial, isDenied);

            // Items with nothing denied get no dictionary entry at all.
            if (!path && !linked && !preview && !font && !poster && !videoFile && material is null)
                continue;

            // The record keeps the original values of denied fields and null for fields that stay;
            // it must be built before the fields below are cleared, or it would capture empty
            // strings.
            quarantined[item] = new QuarantinedBoardItemReferences(
                path ? item.Path : null,
                linked ? item.LinkedFolderPath : null,
                preview ? item.ModelPreviewPath : null,
                font ? item.TextFontSourcePath : null,
                poster ? item.VideoPosterPath : null,
                videoFile ? item.VideoUrl : null,
                material);

            if (path)
                item.Path = string.Empty;
            if (linked)
                item.LinkedFolderPath = string.Empty;
            if (preview)
                item.ModelPreviewPath = string.Empty;
            if (font)
                item.TextFontSourcePath = string.Empty;
            if (poster)
                item.VideoPosterPath = string.Empty;
            if (videoFile)
                item.VideoUrl = string.Empty;
        }

        return quarantined;
    }

    /// <summary>
    /// Rewrites each reference of one item in place: blank, embedded and non-file URI values stay
    /// as they are, allowed file references become absolute paths, and denied ones become empty
    /// strings. For example "img\a.png" with source directory "D:\Src" becomes "D:\Src\img\a.png".
    /// </summary>
    public static void NormalizeImportedReferences(
        BoardDocument.BoardItemDto item,
        string sourceDirectory,
        bool allowExternalReferences)
    {
        string? normalize(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return value;
            if (BoardMediaReference.IsEmbedded(value))
                return value;
            // A file URI is not returned here; it falls through to resolution, which turns it into
            // its local path.
            if (Uri.TryCreate(value, UriKind.Absolute, out var uri) && !uri.IsFile)
                return value;
            return IsReferenceAllowed(value, sourceDirectory, allowExternalReferences, [], out var resolved)
                ? resolved
                : string.Empty;
        }

        // Path is coalesced to an empty string, while the other item fields can stay null when
        // they were null.
        item.Path = normalize(item.Path) ?? string.Empty;
        item.LinkedFolderPath = normalize(item.LinkedFolderPath);
        item.ModelPreviewPath = normalize(item.ModelPreviewPath);
        item.TextFontSourcePath = normalize(item.TextFontSourcePath);
        item.VideoPosterPath = normalize(item.VideoPosterPath);
        if (item.VideoSourceKind == (byte)VideoSourceKind.LocalFile)
            item.VideoUrl = normalize(item.VideoUrl);
        // Material paths that come back null are stored as empty strings.
        NormalizeModelMaterialReferences(item.ModelMaterial, normalize);
    }

    /// <summary>
    /// Works like QuarantineImportedReferences but keys by item Id, and explicit roots let external
    /// references inside those folders through. If two items share an Id, the later item's entry
    /// replaces the earlier one.
    /// </summary>
    public static Dictionary<Guid, QuarantinedBoardItemReferences> QuarantineDocumentReferences(
        BoardDocument document,
        string boardDirectory,
        bool allowExternalReferences,
        IEnumerable<string>? explicitRoots)
    {
        var quarantined = new Dictionary<Guid, QuarantinedBoardItemReferences>();

        bool isDenied(string? value)
            => !string.IsNullOrWhiteSpace(value)
                && !BoardExternalReferencePolicy.IsReferenceAllowed(value, boardDirectory, allowExternalReferences, explicitRoots, out _);

        foreach (var item in document.Items ?? [])
        {
            if (item is null)
                continue;

            var path = isDenied(item.Path);
            var linked = isDenied(item.LinkedFolderPath);
            var preview = isDenied(item.ModelPreviewPath);
            var font = isDenied(item.TextFontSourcePath);
            var poster = isDenied(item.VideoPosterPath);
            var videoFile = item.VideoSourceKind == (byte)VideoSourceKind.LocalFile && isDenied(item.VideoUrl);
            var material = QuarantineModelMaterialReferences(item.ModelMaterial, isDenied);

            if (!path && !linked && !preview && !font && !poster && !videoFile && material is null)
                continue;

            quarantined[item.Id] = new QuarantinedBoardItemReferences(
                path ? item.Path : null,
                linked ? item.LinkedFolderPath : null,
                preview ? item.ModelPreviewPath : null,
                font ? item.TextFontSourcePath : null,
                poster ? item.VideoPosterPath : null,
                videoFile ? item.VideoUrl : null,
                material);

            // Denied links are recorded above and cleared here until the board is trusted.
            if (path)
                item.Path = string.Empty;
            if (linked)
                item.LinkedFolderPath = string.Empty;
            if (preview)
                item.ModelPreviewPath = string.Empty;
            if (font)
                item.TextFontSourcePath = string.Empty;
            if (poster)
                item.VideoPosterPath = string.Empty;
            if (videoFile)
                item.VideoUrl = string.Empty;
        }

        return quarantined;
    }

    /// <summary>
    /// Puts quarantined values back only into fields that are currently blank, so anything set
    /// since quarantine wins. Items whose Id has no entry are skipped.
    /// </summary>
    public static void RestoreQuarantinedReferences(
        BoardDocument document,
        IReadOnlyDictionary<Guid, QuarantinedBoardItemReferences> byItemId)
    {
        foreach (var item in document.Items ?? [])
        {
            if (item is null || !byItemId.TryGetValue(item.Id, out var saved))
                continue;

            // When the item carries a packed asset id, Path, ModelPreviewPath and VideoUrl are not
            // restored, so the packed values stay in place.
            var isEmbedded = !string.IsNullOrWhiteSpace(item.PackedMedia?.PackedAssetId);

            if (!isEmbedded && string.IsNullOrWhiteSpace(item.Path) && !string.IsNullOrWhiteSpace(saved.Path))
                item.Path = saved.Path;
            if (string.IsNullOrWhiteSpace(item.LinkedFolderPath) && !string.IsNullOrWhiteSpace(saved.LinkedFolderPath))
                item.LinkedFolderPath = saved.LinkedFolderPath;
            if (!isEmbedded && string.IsNullOrWhiteSpace(item.ModelPreviewPath) && !string.IsNullOrWhiteSpace(saved.ModelPreviewPath))
                item.ModelPreviewPath = saved.ModelPreviewPath;
            if (string.IsNullOrWhiteSpace(item.TextFontSourcePath) && !string.IsNullOrWhiteSpace(saved.TextFontSourcePath))
                item.TextFontSourcePath = saved.TextFontSourcePath;
            if (string.IsNullOrWhiteSpace(item.VideoPosterPath) && !string.IsNullOrWhiteSpace(saved.VideoPosterPath))
                item.VideoPosterPath = saved.VideoPosterPath;
            if (!isEmbedded && string.IsNullOrWhiteSpace(item.VideoUrl) && !string.IsNullOrWhiteSpace(saved.VideoUrl))
                item.VideoUrl = saved.VideoUrl;
            RestoreModelMaterialReferences(item, saved.ModelMaterial);
        }
    }

    /// <summary>
    /// Passes the eight material texture paths to the callback; a null material contributes
    /// nothing.
    /// </summary>
    private static void AddModelMaterialReferences(ModelMaterialSettings? material, System.Action<string?> addReference)
    {
        if (material is null)
            return;

        addReference(material.BaseColorPath);
        addReference(material.NormalPath);
        addReference(material.HeightPath);
        addReference(material.RoughnessPath);
        addReference(material.MetallicPath);
        addReference(material.EmissivePath);
        addReference(material.OpacityPath);
        addReference(material.AmbientOcclusionPath);
    }

    /// <summary>
    /// Each texture path is replaced by the callback's result, with null turned into an empty
    /// string.
    /// </summary>
    private static void NormalizeModelMaterialReferences(ModelMaterialSettings? material, System.Func<string?, string?> resolve)
    {
        if (material is null)
            return;

        material.BaseColorPath = resolve(material.BaseColorPath) ?? string.Empty;
        material.NormalPath = resolve(material.NormalPath) ?? string.Empty;
        material.HeightPath = resolve(material.HeightPath) ?? string.Empty;
        material.RoughnessPath = resolve(material.RoughnessPath) ?? string.Empty;
        material.MetallicPath = resolve(material.MetallicPath) ?? string.Empty;
        material.EmissivePath = resolve(material.EmissivePath) ?? string.Empty;
        material.OpacityPath = resolve(material.OpacityPath) ?? string.Empty;
        material.AmbientOcclusionPath = resolve(material.AmbientOcclusionPath) ?? string.Empty;
    }

    /// <summary>
    /// Returns null when the material is null or nothing in it is denied, which is the value
    /// callers test to decide whether an item needs a record.
    /// </summary>
    private static QuarantinedModelMaterialReferences? QuarantineModelMaterialReferences(
        ModelMaterialSettings? material,
        System.Func<string?, bool> isDenied)
    {
        if (material is null)
            return null;

        var baseColor = isDenied(material.BaseColorPath);
        var normal = isDenied(material.NormalPath);
        var height = isDenied(material.HeightPath);
        var roughness = isDenied(material.RoughnessPath);
        var metallic = isDenied(material.MetallicPath);
        var emissive = isDenied(material.EmissivePath);
        var opacity = isDenied(material.OpacityPath);
        var occlusion = isDenied(material.AmbientOcclusionPath);
        if (!baseColor && !normal && !height && !roughness && !metallic && !emissive && !opacity && !occlusion)
            return null;

        var saved = new QuarantinedModelMaterialReferences(
            baseColor ? material.BaseColorPath : null,
            normal ? material.NormalPath : null,
            height ? material.HeightPath : null,
            roughness ? material.RoughnessPath : null,
            metallic ? material.MetallicPath : null,
            emissive ? material.EmissivePath : null,
            opacity ? material.OpacityPath : null,
            occlusion ? material.AmbientOcclusionPath : null);

        if (baseColor)
            material.BaseColorPath = string.Empty;
        if (normal)
            material.NormalPath = string.Empty;
        if (height)
            material.HeightPath = string.Empty;
        if (roughness)
            material.RoughnessPath = string.Empty;
        if (metallic)
            material.MetallicPath = string.Empty;
        if (emissive)
            material.EmissivePath = string.Empty;
        if (opacity)
            material.OpacityPath = string.Empty;
        if (occlusion)
            material.AmbientOcclusionPath = string.Empty;
        return saved;
    }

    /// <summary>
    /// Like the item-level restore, only blank texture fields are filled from the saved values.
    /// </summary>
    private static void RestoreModelMaterialReferences(BoardDocument.BoardItemDto item, QuarantinedModelMaterialReferences? saved)
    {
        if (saved is null)
            return;

        // Creates a material when the item no longer has one, so the saved paths have somewhere to
        // go.
        var material = item.ModelMaterial ??= new ModelMaterialSettings();
        if (string.IsNullOrWhiteSpace(material.BaseColorPath) && !string.IsNullOrWhiteSpace(saved.BaseColorPath))
            material.BaseColorPath = saved.BaseColorPath;
        if (string.IsNullOrWhiteSpace(material.NormalPath) && !string.IsNullOrWhiteSpace(saved.NormalPath))
            material.NormalPath = saved.NormalPath;
        if (string.IsNullOrWhiteSpace(material.HeightPath) && !string.IsNullOrWhiteSpace(saved.HeightPath))
            material.HeightPath = saved.HeightPath;
        if (string.IsNullOrWhiteSpace(material.RoughnessPath) && !string.IsNullOrWhiteSpace(saved.RoughnessPath))
            material.RoughnessPath = saved.RoughnessPath;
        if (string.IsNullOrWhiteSpace(material.MetallicPath) && !string.IsNullOrWhiteSpace(saved.MetallicPath))
            material.MetallicPath = saved.MetallicPath;
        if (string.IsNullOrWhiteSpace(material.EmissivePath) && !string.IsNullOrWhiteSpace(saved.EmissivePath))
            material.EmissivePath = saved.EmissivePath;
        if (string.IsNullOrWhiteSpace(material.OpacityPath) && !string.IsNullOrWhiteSpace(saved.OpacityPath))
            material.OpacityPath = saved.OpacityPath;
        if (string.IsNullOrWhiteSpace(material.AmbientOcclusionPath) && !string.IsNullOrWhiteSpace(saved.AmbientOcclusionPath))
            material.AmbientOcclusionPath = saved.AmbientOcclusionPath;
    }

    /// <summary>
    /// A board without external references counts as trusted without reading the store. Otherwise
    /// it needs a record under its hashed path whose fingerprint equals the current one, so any
    /// change to the set of external paths withdraws trust.
    /// </summary>
    public static bool IsTrusted(BoardExternalReferenceAssessment assessment)
    {
        if (!assessment.HasExternalReferences)
            return true;

        lock (Sync)
        {
            // The store is read from disk on every call; a missing or unreadable file yields an
            // empty store, and then nothing with external references is trusted.
            var store = LoadStore();
            var key = BuildBoardKey(assessment.BoardPath);
            return store.Records.TryGetValue(key, out var record)
                && FingerprintMatches(record.ExternalReferenceFingerprint, assessment.Fingerprint);
        }
    }

    /// <summary>
    /// Exact ordinal comparison of hex strings; a blank stored fingerprint never matches.
    /// </summary>
    internal static bool FingerprintMatches(string? trustedFingerprint, string currentFingerprint)
        => !string.IsNullOrWhiteSpace(trustedFingerprint)
            && string.Equals(trustedFingerprint, currentFingerprint, StringComparison.Ordinal);

    /// <summary>
    /// Values that are not file references (blank, embedded, non-file URI) are allowed with the
    /// original value as resolvedPath. Internal paths are allowed, and external ones are allowed
    /// when the flag is set or the path lies inside any explicit root. With root "E:\Assets\",
    /// "E:\Assets\tex\a.png" passes but "E:\AssetsOld\a.png" does not.
    /// </summary>
    internal static bool IsReferenceAllowed(
        string? value,
        string boardDirectory,
        bool allowPersistedExternalReferences,
        IEnumerable<string>? explicitRoots,
        out string resolvedPath)
    {
        if (!TryResolveFileReference(value, boardDirectory, out resolvedPath, out var isExternal))
        {
            // TryResolveFileReference left resolvedPath empty, so the original value is handed
            // back instead.
            resolvedPath = value ?? string.Empty;
            return true;
        }

        if (!isExternal || allowPersistedExternalReferences)
            return true;

        // Out parameters cannot be captured by a lambda, so the value is copied into a local
        // first.
        var candidatePath = resolvedPath;
        return (explicitRoots ?? [])
            .Any(root => IsPathInsideDirectory(candidatePath, Path.TrimEndingDirectorySeparator(Path.GetFullPath(root))));
    }

    /// <summary>
    /// Does nothing for boards without external references; otherwise stores or replaces the record
    /// with the current fingerprint and time, prunes, and writes the store back.
    /// </summary>
    public static void RememberTrusted(BoardExternalReferenceAssessment assessment)
    {
        if (!assessment.HasExternalReferences)
            return;

        lock (Sync)
        {
            var store = LoadStore();
            store.Records[BuildBoardKey(assessment.BoardPath)] = new TrustRecord
            {
                ExternalReferenceFingerprint = assessment.Fingerprint,
                TrustedUtc = DateTime.UtcNow,
            };

            // Keeps the newest MaximumTrustRecords by TrustedUtc; ToArray collects the keys first
            // because removing from the dictionary while enumerating it would throw.
            foreach (var stale in store.Records
                .OrderByDescending(static pair => pair.Value.TrustedUtc)
                .Skip(MaximumTrustRecords)
                .Select(static pair => pair.Key)
                .ToArray())
            {
                store.Records.Remove(stale);
            }

            SaveStore(store);
        }
    }

    /// <summary>
    /// Returns false when the value is not a host file reference: blank, embedded, or an absolute
    /// URI with a non-file scheme. Otherwise returns true with an absolute path, marked external
    /// when it is a device or UNC path or falls outside the board directory. With board directory
    /// "C:\Boards", "..\x.png" resolves to "C:\x.png" and is external.
    /// </summary>
    public static bool TryResolveFileReference(string? value, string boardDirectory, out string resolvedPath, out bool isExternal)
    {
        resolvedPath = string.Empty;
        isExternal = false;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // A packaged board's media lives in the .inrefpkg package – it is an
        // opaque asset id, not a host file path. Classifying it here would feed
        // it into Path.IsPathRooted as a relative "path", Path.GetFullPath would
        // prepend the board's directory, and the package asset id would be baked
        // into a clean absolute host path. At open that path is foreign even on
        // the SAME machine, so BoardExternalReferencePolicy prompts "external
        // references" merely because the board carries its own media inside.
        // Keep the reference exactly as stored, un-resolved and un-classified.
        if (BoardMediaReference.IsEmbedded(value))
            return false;

        var trimmed = value.Trim();
        if (Uri.TryCreate(trimmed, UriKind.Absolute, out var uri))
        {
            if (!uri.IsFile)
                return false;
            trimmed = uri.LocalPath;
        }

        try
        {
            // A blank board directory falls back to the current directory; the trailing separator
            // is trimmed so the containment check can add exactly one.
            var directory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrWhiteSpace(boardDirectory)
                ? Environment.CurrentDirectory
                : boardDirectory));
            // Relative values are joined to the board directory, and GetFullPath collapses ".."
            // segments, so a reference cannot hide an escape from the folder.
            resolvedPath = Path.GetFullPath(Path.IsPathRooted(trimmed) ? trimmed : Path.Combine(directory, trimmed));
            isExternal = IsDeviceOrUncPath(resolvedPath) || !IsPathInsideDirectory(resolvedPath, directory);
            return true;
        }
        catch
        {
            // A value that cannot be turned into a full path still counts as a file reference, but
            // as external with an empty path, so it is denied unless external references are
            // allowed.
            resolvedPath = string.Empty;
            isExternal = true;
            return true;
        }
    }

    /// <summary>
    /// Matches "\\" (UNC shares and the "\\?\" and "\\.\" device forms), the "\??\" prefix, and a
    /// case-insensitive "GLOBALROOT\" prefix; the ternary is the same as an OR of the three tests.
    /// </summary>
    public static bool IsDeviceOrUncPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        var trimmed = path.Trim();
        return trimmed.StartsWith(@"\\", StringComparison.Ordinal)
            ? true
            : trimmed.StartsWith(@"\??\", StringComparison.Ordinal)
                || trimmed.StartsWith(@"GLOBALROOT\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Case-insensitive; the directory itself counts as inside. Appending a separator means
    /// "C:\Boards" contains "C:\Boards\a.png" but not "C:\BoardsOld\a.png".
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string directory)
    {
        if (string.Equals(path, directory, StringComparison.OrdinalIgnoreCase))
            return true;

        var prefix = directory.EndsWith(Path.DirectorySeparatorChar)
            ? directory
            : directory + Path.DirectorySeparatorChar;
        return path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A blank board path resolves to the current directory, so the key and the reference directory
    /// stay defined.
    /// </summary>
    private static string NormalizeBoardPath(string path)
        => Path.GetFullPath(string.IsNullOrWhiteSpace(path) ? Environment.CurrentDirectory : path);

    /// <summary>
    /// Upper-casing makes case variants of one path map to the same key, and hashing keeps the
    /// plain path out of the store file.
    /// </summary>
    private static string BuildBoardKey(string boardPath)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(boardPath.ToUpperInvariant())));

    /// <summary>
    /// Recomputed on each access; the folder is created only when saving.
    /// </summary>
    private static string StorePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "InRef",
        "Security",
        "trusted-external-references.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON that deserializes to null, gives an empty
    /// store; the next save then replaces the file.
    /// </summary>
    private static TrustStore LoadStore()
    {
        try
        {
            return File.Exists(StorePath)
                ? JsonSerializer.Deserialize<TrustStore>(File.ReadAllText(StorePath), JsonOptions) ?? new()
                : new();
        }
        catch
        {
            return new();
        }
    }

    /// <summary>
    /// Writes the whole store to a ".tmp" file and moves it over the real file, so the store is
    /// replaced in one move rather than rewritten in place. I/O errors are not caught here and
    /// reach the caller of RememberTrusted.
    /// </summary>
    private static void SaveStore(TrustStore store)
    {
        var path = StorePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporaryPath = path + ".tmp";
        File.WriteAllText(temporaryPath, JsonSerializer.Serialize(store, JsonOptions), Encoding.UTF8);
        File.Move(temporaryPath, path, overwrite: true);
    }

    private sealed class TrustStore
    {
        public Dictionary<string, TrustRecord> Records { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class TrustRecord
    {
        /// <summary>
        /// The order RememberTrusted prunes by: the records with the oldest times go first.
        /// </summary>
        public DateTime TrustedUtc { get; set; }
        /// <summary>
        /// The Assess fingerprint at the time of trust, compared exactly by FingerprintMatches.
        /// </summary>
        public string ExternalReferenceFingerprint { get; set; } = string.Empty;
    }
}
