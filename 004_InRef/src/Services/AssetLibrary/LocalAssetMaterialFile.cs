/*
 * Loads a JSON material manifest that names five required image maps and an optional metallic map.
 * It checks each companion PNG or TGA for containment, size, matching square dimensions and an
 * optional SHA-256, then builds a LocalAssetMaterial with renderer settings. Load canonicalizes
 * the path and goes through a cache keyed case-insensitively by manifest path; each entry holds a
 * private copy plus a fingerprint of path, length and write time for the manifest and its maps.
 * Hits are re-fingerprinted before reuse. Misses take a striped lock, fingerprint the declared
 * files, run the full uncached load, and store the result only when both fingerprints agree; every
 * return path hands out a clone.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Models;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Imports one portable physical-material bundle.
/// </summary>
public static partial class LocalAssetMaterialFile
{
    /// <summary>
    /// Load compares this case-insensitively, so a path ending in ".INREFMATERIAL" is accepted as
    /// well.
    /// </summary>
    public const string Extension = ".inrefmaterial";
    /// <summary>
    /// Manifests must carry exactly this schemaVersion; a missing property reads as 0 and is
    /// rejected.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// 256 KB; a 0-byte or larger manifest makes the uncached load throw and the declared-bundle
    /// capture return null.
    /// </summary>
    public const int MaximumManifestBytes = 256 * 1024;
    /// <summary>
    /// Per-map ceiling, checked against each open file's length before its header is read.
    /// </summary>
    public const long MaximumMapBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Running total of the manifest plus every map; for example, a 2 KB manifest plus three 256 MB
    /// maps reaches 768 MB + 2 KB, so the third map throws.
    /// </summary>
    public const long MaximumBundleBytes = 768L * 1024 * 1024;
    /// <summary>
    /// Largest accepted square edge for TGA maps and the range ceiling for sourceResolution.
    /// </summary>
    public const int MaximumResolution = 8192;

    /// <summary>
    /// When a store pushes the entry count above this, exactly one older entry for another path is
    /// evicted.
    /// </summary>
    private const int MaximumCachedMaterialSnapshots = 128;
    /// <summary>
    /// Number of lock stripes that serialize cache misses; unrelated manifests usually land on
    /// different stripes and load in parallel.
    /// </summary>
    private const int CacheGateCount = 32;
    /// <summary>
    /// Only changed through Interlocked.Increment; each stored snapshot takes the next value, so
    /// lower numbers mean older insertions for eviction.
    /// </summary>
    private static long _cacheSequence;

    /// <summary>
    /// Keyed by the canonical full manifest path, case-insensitively. Values own a private material
    /// copy that is never handed to callers directly.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CachedMaterialSnapshot> MaterialSnapshotCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built once; a given path always hashes to the same gate, so two loads of one manifest never
    /// run the uncached path at the same time.
    /// </summary>
    private static readonly object[] MaterialCacheGates = CreateCacheGates();

    /// <summary>
    /// Lock-free fast path, then a per-stripe lock with a second cache check, then up to two
    /// fingerprint-bracketed loads. The result is cached only when the files stat'd before loading
    /// match the files the validated material actually references.
    /// </summary>
    private static LocalAssetMaterial LoadWithVerifiedSnapshotCache(string manifestPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (TryGetCachedMaterial(manifestPath, cancellationToken, out LocalAssetMaterial? cachedMaterial))
        {
            return cachedMaterial!;
        }

        // Masking with int.MaxValue clears the sign bit before the modulo; a hash of -5 becomes
        // 2147483643, and 2147483643 % 32 = 27.
        object cacheGate = MaterialCacheGates[
            (StringComparer.OrdinalIgnoreCase.GetHashCode(manifestPath) & int.MaxValue) % MaterialCacheGates.Length];
        bool gateTaken = false;
        try
        {
            // Polling in 25 ms slices instead of a blocking Enter lets a waiting caller observe
            // cancellation while another thread holds the gate.
            while (!(gateTaken = Monitor.TryEnter(cacheGate, TimeSpan.FromMilliseconds(25))))
            {
                cancellationToken.ThrowIfCancellationRequested();
            }

            // Another thread may have stored this manifest while this one waited for the gate.
            if (TryGetCachedMaterial(manifestPath, cancellationToken, out cachedMaterial))
            {
                return cachedMaterial!;
            }

            // A single retry absorbs one change in flight, such as a file still being copied; a
            // second mismatch ends in the exception below.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                // Order matters: fingerprint what the manifest declares, run the full validation,
                // then fingerprint what validation resolved. An edit in between changes a length
                // or write time, so the two sets differ.
                MaterialBundleFingerprint? before = TryCaptureDeclaredBundle(manifestPath, cancellationToken);
                LocalAssetMaterial material = LoadUncached(manifestPath, cancellationToken);
                MaterialBundleFingerprint? loaded = TryCaptureValidatedBundle(material, cancellationToken);
                // A null loaded fingerprint means a file vanished or became unreadable after
                // validation; that case falls through to the retry like a mismatch.
                if (before is not null && loaded is not null && before.Matches(loaded))
                {
                    StoreCachedMaterial(manifestPath, material, loaded);
                    return CloneMaterial(material);
                }

                if (before is null)
                {
                    // Preserve the comprehensive rejection when any companion path itself is invalid.
                    return CloneMaterial(material);
                }
            }

            // Reached only when both attempts produced a declared fingerprint that did not match
            // the validated one.
            throw new InvalidDataException("The material bundle changed while it was being inspected. Wait for the files to finish copying, then retry.");
        }
        finally
        {
            // TryEnter may never have succeeded if cancellation was thrown while polling, so the
            // gate is released only when it was actually taken.
            if (gateTaken)
            {
                Monitor.Exit(cacheGate);
            }
        }
    }

    /// <summary>
    /// Revalidates a hit by re-stat'ing the manifest and companion paths recorded in the cached
    /// material; no file is reopened or rehashed.
    /// </summary>
    private static bool TryGetCachedMaterial(
        string manifestPath,
        CancellationToken cancellationToken,
        out LocalAssetMaterial? material)
    {
        material = null;
        if (!MaterialSnapshotCache.TryGetValue(manifestPath, out CachedMaterialSnapshot? cached))
        {
            return false;
        }

        // Stats the paths of the cached material, not a fresh manifest read; a manifest rewrite
        // still shows up because the manifest's own length or write time changes.
        MaterialBundleFingerprint? current = TryCaptureValidatedBundle(cached.Material, cancellationToken);
        if (current is null || !cached.Fingerprint.Matches(current))
        {
            // A stale or unreadable entry is dropped so the caller falls back to a full load under
            // the gate.
            TryRemoveCachedSnapshot(manifestPath, cached);
            return false;
        }

        // The cached copy stays private; mutating the returned material cannot alter later hits.
        material = CloneMaterial(cached.Material);
        return true;
    }

    /// <summary>
    /// Inserts or replaces the entry for this path, then trims at most one other entry when the
    /// cache exceeds its limit.
    /// </summary>
    private static void StoreCachedMaterial(
        string manifestPath,
        LocalAssetMaterial material,
        MaterialBundleFingerprint fingerprint)
    {
        var snapshot = new CachedMaterialSnapshot(
            CloneMaterial(material),
            fingerprint,
            Interlocked.Increment(ref _cacheSequence));

        // The copy passed here is owned by the cache; callers receive independent clones.
        MaterialSnapshotCache[manifestPath] = snapshot;
        // With 128 entries a new key makes 129, so one eviction follows; replacing an existing key
        // leaves the count unchanged.
        if (MaterialSnapshotCache.Count <= MaximumCachedMaterialSnapshots)
        {
            return;
        }

        // The entry just written is excluded so a fresh insert can never evict itself; the rest
        // are ordered by insertion sequence.
        KeyValuePair<string, CachedMaterialSnapshot> oldest = MaterialSnapshotCache
            .Where(pair => !string.Equals(pair.Key, manifestPath, StringComparison.OrdinalIgnoreCase))
            .OrderBy(pair => pair.Value.Sequence)
            .FirstOrDefault();
        // FirstOrDefault on an empty sequence yields a default pair with a null key, which this
        // check skips.
        if (!string.IsNullOrEmpty(oldest.Key))
        {
            TryRemoveCachedSnapshot(oldest.Key, oldest.Value);
        }
    }

    /// <summary>
    /// Removes an entry only if it is still the same instance the caller inspected, so a newer
    /// snapshot stored by another thread is left in place.
    /// </summary>
    private static void TryRemoveCachedSnapshot(string manifestPath, CachedMaterialSnapshot expected)
    {
        if (MaterialSnapshotCache.TryGetValue(manifestPath, out CachedMaterialSnapshot? current) &&
            ReferenceEquals(current, expected))
        {
            MaterialSnapshotCache.TryRemove(manifestPath, out _);
        }
    }

    /// <summary>
    /// Reads just enough of the manifest to list its declared map files and stats them. Any
    /// structural or I/O problem yields null rather than an error, leaving the precise message to
    /// the uncached load.
    /// </summary>
    private static MaterialBundleFingerprint? TryCaptureDeclaredBundle(string manifestPath, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Capture the manifest before reading it, then re-check after parsing so a concurrent
            // manifest replacement is rejected instead of populating the cache under its old key.
            MaterialFileFingerprint manifestBefore = CaptureFileFingerprint(manifestPath);
            // Same size window as the uncached load; out-of-range manifests simply skip caching
            // here.
            if (manifestBefore.Length <= 0 || manifestBefore.Length > MaximumManifestBytes)
            {
                return null;
            }

            byte[] manifestBytes;
            using (var manifestStream = new FileStream(
                manifestPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read))
            {
                // A length change between the stat and the open means the manifest is being
                // rewritten.
                if (manifestStream.Length != manifestBefore.Length)
                {
                    return null;
                }

                manifestBytes = new byte[manifestStream.Length];
                manifestStream.ReadExactly(manifestBytes);
            }

            cancellationToken.ThrowIfCancellationRequested();
            using JsonDocument document = JsonDocument.Parse(
                manifestBytes,
                new JsonDocumentOptions { MaxDepth = 12 });
            JsonElement root = document.RootElement;
            // RequireObject also rejects duplicate property names, surfacing here as
            // InvalidDataException and so as null.
            RequireObject(root, "Material manifest");
            if (!root.TryGetProperty("maps", out JsonElement declaredMaps))
            {
                return null;
            }

            RequireObject(declaredMaps, "Material maps");
            // The manifest's own fingerprint comes first, so the manifest is part of the
            // comparison as well as the maps.
            var declaredFingerprints = new List<MaterialFileFingerprint> { manifestBefore };
            foreach (string required in new[] { "baseColor", "roughness", "ao", "normal", "height" })
            {
                if (!declaredMaps.TryGetProperty(required, out JsonElement requiredMap))
                {
                    return null;
                }
                RequireObject(requiredMap, $"Material map '{required}'");
                // Uses the same ResolveCompanionPath as the uncached load, so both fingerprints
                // name identical full paths for a given entry.
                declaredFingerprints.Add(CaptureFileFingerprint(ResolveCompanionPath(
                    manifestPath,
                    ReadString(requiredMap, "path", string.Empty))));
            }

            // Metallic is fingerprinted only when declared, matching the uncached load, which adds
            // it to the companion paths only in that case.
            if (declaredMaps.TryGetProperty("metallic", out JsonElement optionalMap))
            {
                RequireObject(optionalMap, "Material map 'metallic'");
                declaredFingerprints.Add(CaptureFileFingerprint(ResolveCompanionPath(
                    manifestPath,
                    ReadString(optionalMap, "path", string.Empty))));
            }

            // A second stat of the manifest catches a replacement that kept its length but changed
            // between the read and the map checks.
            MaterialFileFingerprint manifestAfter = CaptureFileFingerprint(manifestPath);
            return manifestBefore.Matches(manifestAfter)
                ? MaterialBundleFingerprint.Create(declaredFingerprints)
                : null;
        }
        catch (OperationCanceledException)
        {
            // Cancellation must propagate; turning it into null would make the caller run a full
            // load it was asked to stop.
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or
                 UnauthorizedAccessException or
                 InvalidDataException or
                 JsonException or
                 NotSupportedException)
        {
            // Preserve the comprehensive structural/image validation. Uncached loading reports the
            // precise problem and nothing is stored in the cache.
            return null;
        }
    }

    /// <summary>
    /// Stats the manifest plus every companion path the validated material holds. Any missing or
    /// blocked file, including a new reparse point, gives null.
    /// </summary>
    private static MaterialBundleFingerprint? TryCaptureValidatedBundle(
        LocalAssetMaterial material,
        CancellationToken cancellationToken)
    {
        try
        {
            // Capacity covers the companion paths plus the manifest itself.
            var fingerprints = new List<MaterialFileFingerprint>(material.CompanionPaths.Count + 1)
            {
                CaptureFileFingerprint(material.SourceManifestPath),
            };
            foreach (string path in material.CompanionPaths)
            {
                cancellationToken.ThrowIfCancellationRequested();
                fingerprints.Add(CaptureFileFingerprint(path));
            }

            return MaterialBundleFingerprint.Create(fingerprints);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex) when (
            ex is IOException or
                 UnauthorizedAccessException or
                 InvalidDataException or
                 NotSupportedException)
        {
            // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
            // deleted file lands here.
            return null;
        }
    }

    /// <summary>
    /// A file's identity for change detection is its full path, byte length and last write time in
    /// UTC ticks.
    /// </summary>
    private static MaterialFileFingerprint CaptureFileFingerprint(string path)
    {
        // Canonicalizing makes relative and absolute spellings of one file produce equal
        // fingerprints.
        string fullPath = Path.GetFullPath(path);
        EnsureNoReparsePoints(fullPath);
        var info = new FileInfo(fullPath);
        // Refresh forces a fresh stat so the length and write time reflect the disk at this
        // moment.
        info.Refresh();
        if (!info.Exists)
        {
            throw new FileNotFoundException("A material bundle file is missing.", fullPath);
        }

        return new MaterialFileFingerprint(
            fullPath,
            info.Length,
            info.LastWriteTimeUtc.Ticks);
    }

    /// <summary>
    /// Copies scalars, clones Settings and copies both arrays, so the cache and each caller hold
    /// separate collections.
    /// </summary>
    private static LocalAssetMaterial CloneMaterial(LocalAssetMaterial source)
    {
        return new LocalAssetMaterial
        {
            Title = source.Title,
            PackName = source.PackName,
            Resolution = source.Resolution,
            SourceResolution = source.SourceResolution,
            IsSeamless = source.IsSeamless,
            Status = source.Status,
            NormalConvention = source.NormalConvention,
            Settings = source.Settings.Clone(),
            SourceManifestPath = source.SourceManifestPath,
            CompanionPaths = source.CompanionPaths.ToArray(),
            ValidatedMapAssets = source.ValidatedMapAssets.ToArray(),
            TotalSizeBytes = source.TotalSizeBytes,
        };
    }

    /// <summary>
    /// One plain object per stripe, used only as a Monitor lock target.
    /// </summary>
    private static object[] CreateCacheGates()
    {
        var gates = new object[CacheGateCount];
        for (int index = 0; index < gates.Length; index++)
        {
            gates[index] = new object();
        }

        return gates;
    }

    /// <summary>
    /// Returns one verified snapshot per canonical manifest path, so repeated requests do not
    /// reopen and rehash every physical-material map.
    /// </summary>
    public static LocalAssetMaterial Load(string path, CancellationToken cancellationToken = default)
    {
        // Rejects empty input and any other extension before the path reaches the cache or the
        // file system.
        if (string.IsNullOrWhiteSpace(path) ||
            !string.Equals(Path.GetExtension(path), Extension, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Choose an .inrefmaterial manifest.");
        }

        // Cache hits are revalidated against every declared companion file.
        // This preserves the repeated-page advantage without serving stale bytes after an edit.
        return LoadWithVerifiedSnapshotCache(Path.GetFullPath(path), cancellationToken);
    }

    /// <summary>
    /// Full validation with no cache involvement. Every failure throws, mostly as
    /// InvalidDataException, and the returned material records the manifest path, each distinct map
    /// path and the total byte count.
    /// </summary>
    private static LocalAssetMaterial LoadUncached(string manifestPath, CancellationToken cancellationToken)
    {
        // The manifest and each of its parent folders must not be reparse points before the file
        // is opened.
        EnsureNoReparsePoints(manifestPath);
        using var stream = new FileStream(manifestPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > MaximumManifestBytes)
        {
            throw new InvalidDataException($"Material manifests must be between 1 byte and {MaximumManifestBytes / 1024} KB.");
        }

        // Cancellation is checked again for each map after the manifest bytes have been read into memory.
        cancellationToken.ThrowIfCancellationRequested();
        // The cast cannot overflow because the length was just bounded to 256 KB.
        byte[] manifestBytes = new byte[(int)stream.Length];
        stream.ReadExactly(manifestBytes);
        using JsonDocument document = JsonDocument.Parse(manifestBytes, new JsonDocumentOptions { MaxDepth = 12 });
        JsonElement root = document.RootElement;
        RequireObject(root, "Material manifest");
        // The version check comes first, so a manifest for another schema never reaches map
        // validation.
        if (ReadInt(root, "schemaVersion", 0) != CurrentSchemaVersion)
        {
            throw new InvalidDataException($"Unsupported material schema version; expected version {CurrentSchemaVersion}.");
        }

        if (!root.TryGetProperty("maps", out JsonElement maps))
        {
            throw new InvalidDataException("A material requires a maps object.");
        }
        RequireObject(maps, "Material maps");
        // A missing normalConvention defaults to "opengl"; the value is lowercased, so "OpenGL" is
        // accepted too.
        string normalConvention = ReadString(root, "normalConvention", "opengl").ToLowerInvariant();
        if (normalConvention != "opengl")
        {
            throw new InvalidDataException("Material normal maps must use the OpenGL (+Y) convention.");
        }

        // The title falls back through "title", then "name", then the manifest file name; a
        // whitespace-only result also falls back to the file name.
        string title = ReadString(root, "title", ReadString(root, "name", Path.GetFileNameWithoutExtension(manifestPath)));
        if (string.IsNullOrWhiteSpace(title))
        {
            title = Path.GetFileNameWithoutExtension(manifestPath);
        }

        var mapPaths = new Dictionary<string, string>(StringComparer.Ordinal);
        var validatedMapAssets = new List<LocalAssetMaterialMapAsset>();
        // The running total starts with the manifest, so the bundle limit counts it alongside the
        // maps.
        long totalBytes = manifestBytes.Length;
        int resolution = 0;
        // Validates one map and appends it to the shared state (mapPaths, validatedMapAssets,
        // totalBytes, resolution). The required maps run first and metallic last, so resolution is
        // set by baseColor and enforced on every later map.
        void LoadMap(string name, JsonElement map)
        {
            cancellationToken.ThrowIfCancellationRequested();
            RequireObject(map, $"Material map '{name}'");
            string mapPath = ResolveCompanionPath(manifestPath, ReadString(map, "path", string.Empty));
            using var mapStream = new FileStream(mapPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            bool tga = string.Equals(Path.GetExtension(mapPath), ".tga", StringComparison.OrdinalIgnoreCase);
            // 18 bytes is a full TGA header; 33 bytes is the PNG signature plus a complete IHDR
            // chunk (8 + 25).
            if (mapStream.Length < (tga ? 18 : 33) || mapStream.Length > MaximumMapBytes)
            {
                throw new InvalidDataException($"Material map '{name}' is empty or exceeds 256 MB.");
            }
            // checked turns an arithmetic overflow into an OverflowException instead of a wrapped
            // total.
            totalBytes = checked(totalBytes + mapStream.Length);
            if (totalBytes > MaximumBundleBytes)
            {
                throw new InvalidDataException("Material companion files exceed the 768 MB bundle limit.");
            }
            int mapResolution = tga
                ? ReadTgaResolution(mapStream, cancellationToken)
                : ReadPngResolution(mapStream, cancellationToken);
            // Zero means no map has been read yet; after that every map must report the same edge
            // length.
            if (resolution != 0 && resolution != mapResolution)
            {
                throw new InvalidDataException("All material maps must have the same square dimensions.");
            }
            resolution = mapResolution;
            string expectedSha = ReadString(map, "sha256", string.Empty);
            // The hash is optional; a map without one is still loaded but gets no entry in
            // ValidatedMapAssets.
            if (expectedSha.Length > 0)
            {
                // Exactly 64 hex characters, in either case, since the comparison below ignores
                // case.
                if (expectedSha.Length != 64 || expectedSha.Any(c => !Uri.IsHexDigit(c)))
                {
                    throw new InvalidDataException($"Material map '{name}' has an invalid SHA-256 value.");
                }
                // The header reader left the stream past the pixel data, so hashing restarts from
                // byte 0.
                mapStream.Position = 0;
                using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] hashBuffer = new byte[128 * 1024];
                int hashRead;
                while ((hashRead = mapStream.Read(hashBuffer, 0, hashBuffer.Length)) > 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    digest.AppendData(hashBuffer, 0, hashRead);
                }
                // Convert.ToHexString emits uppercase, which is why the comparison ignores case.
                string actualSha = Convert.ToHexString(digest.GetHashAndReset());
                if (!string.Equals(actualSha, expectedSha, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException($"Material map '{name}' failed its SHA-256 integrity check.");
                }

                var info = new FileInfo(mapPath);
                info.Refresh();
                // The recorded asset carries the computed hash, the open file's length, the write
                // time and the shared edge for both width and height.
                validatedMapAssets.Add(new LocalAssetMaterialMapAsset(
                    name,
                    mapPath,
                    actualSha,
                    mapStream.Length,
                    info.LastWriteTimeUtc.Ticks,
                    mapResolution,
                    mapResolution,
                    tga ? ".tga" : ".png"));
            }
            // Paths are keyed by map name; GetRequiredMap and the settings block below look them
            // up by these names.
            mapPaths.Add(name, mapPath);
        }
        LoadMap("baseColor", GetRequiredMap("baseColor"));
        LoadMap("roughness", GetRequiredMap("roughness"));
        LoadMap("ao", GetRequiredMap("ao"));
        LoadMap("normal", GetRequiredMap("normal"));
        LoadMap("height", GetRequiredMap("height"));
        if (maps.TryGetProperty("metallic", out JsonElement metallic))
        {
            LoadMap("metallic", metallic);
        }

        // The fallback is the measured size, so an absent "resolution" passes and a present one
        // must equal it.
        if (ReadInt(root, "resolution", resolution) != resolution)
        {
            throw new InvalidDataException("The material resolution does not match its image files.");
        }

        // Defaults to the measured size and must lie in 1-8192; it may differ from the map
        // resolution.
        int sourceResolution = ReadInt(root, "sourceResolution", resolution);
        if (sourceResolution <= 0 || sourceResolution > MaximumResolution)
        {
            throw new InvalidDataException("Material sourceResolution is outside the supported range.");
        }

        // Defaults apply when the "pom" object is absent and are not range-checked in that case;
        // they already lie inside the allowed ranges.
        bool pomEnabled = true;
        double pomDepth = 0.04;
        int pomSteps = 32;
        if (root.TryGetProperty("pom", out JsonElement pom))
        {
            RequireObject(pom, "Material POM settings");
            pomEnabled = ReadBool(pom, "enabled", true);
            pomDepth = ReadDouble(pom, "depthScale", 0.04);
            pomSteps = ReadInt(pom, "steps", 32);
            // The range check is inclusive: depth 0.2 and steps 8 or 64 pass, while NaN and
            // infinity fail the finite test.
            if (!double.IsFinite(pomDepth) || pomDepth < 0.0 || pomDepth > 0.2 || pomSteps < 8 || pomSteps > 64)
            {
                throw new InvalidDataException("Material POM depth must be 0-0.2 and steps must be 8-64.");
            }
        }

        // CompanionPaths removes case-insensitive duplicates, so two maps pointing at one file
        // produce a single path and a single fingerprint.
        return new LocalAssetMaterial
        {
            Title = title,
            PackName = ReadString(root, "packName", string.Empty),
            Resolution = resolution,
            SourceResolution = sourceResolution,
            IsSeamless = ReadBool(root, "seamless", false),
            Status = ReadString(root, "status", "draft"),
            NormalConvention = normalConvention,
            SourceManifestPath = manifestPath,
            CompanionPaths = mapPaths.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            ValidatedMapAssets = validatedMapAssets.ToArray(),
            TotalSizeBytes = totalBytes,
            Settings = ReadSurfaceResponse(root, new ModelMaterialSettings
            {
                Name = title,
                BaseColorPath = mapPaths["baseColor"],
                RoughnessPath = mapPaths["roughness"],
                AmbientOcclusionPath = mapPaths["ao"],
                NormalPath = mapPaths["normal"],
                HeightPath = mapPaths["height"],
                MetallicPath = mapPaths.GetValueOrDefault("metallic", string.Empty),
                ParallaxOcclusionEnabled = pomEnabled,
                ParallaxDepth = pomDepth,
                ParallaxSteps = pomSteps,
                ForceOpaque = true,
            }),
        };

        // A local function declared after the return statement; it captures maps from the
        // enclosing method.
        JsonElement GetRequiredMap(string name)
        {
            if (!maps.TryGetProperty(name, out JsonElement map))
            {
                throw new InvalidDataException($"Material map '{name}' is missing.");
            }
            return map;
        }
    }

    /// <summary>
    /// Turns a manifest-relative map path into a full path that lies under the manifest's folder,
    /// has a .png or .tga extension and passes the reparse-point check.
    /// </summary>
    internal static string ResolveCompanionPath(string manifestPath, string relativePath)
    {
        // Any colon is refused, which also excludes drive-relative forms such as "C:maps/a.png" as
        // well as rooted paths.
        if (string.IsNullOrWhiteSpace(relativePath) ||
            relativePath.Length > 512 ||
            Path.IsPathRooted(relativePath) ||
            relativePath.Contains(':'))
        {
            throw new InvalidDataException("Material maps require contained relative PNG or TGA paths.");
        }

        // Both separators are treated alike. Empty segments (from "a//b" or a leading slash), "."
        // and "..", and names ending in a space or dot are refused; Windows strips trailing dots
        // and spaces, so "a." and "a" could name one file.
        if (relativePath
            .Replace('\\', '/')
            .Split('/')
            .Any(part => part.Length == 0 || part is "." or ".." || part.EndsWith(' ') || part.EndsWith('.')))
        {
            throw new InvalidDataException("Material map paths cannot contain traversal or empty path segments.");
        }

        // The manifest path is already canonical; GetFullPath here normalizes the folder form
        // before the prefix test.
        string root = Path.GetFullPath(Path.GetDirectoryName(manifestPath)
                                        ?? throw new InvalidDataException("The material folder could not be resolved."));
        string candidate = Path.GetFullPath(Path.Combine(root, relativePath));
        // Appending a separator makes the prefix test exact, so a sibling folder such as "mat2"
        // does not count as inside "mat".
        if (!candidate.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar,
                                   StringComparison.OrdinalIgnoreCase) ||
            (!string.Equals(Path.GetExtension(candidate), ".png", StringComparison.OrdinalIgnoreCase) &&
             !string.Equals(Path.GetExtension(candidate), ".tga", StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Material maps must be PNG or TGA files inside the material bundle.");
        }
        EnsureNoReparsePoints(candidate);
        return candidate;
    }

    // Check each existing path element, including the root. This makes the complete manifest and
    // companion bundle refuse any reparse point introduced anywhere in the material path.
    internal static void EnsureNoReparsePoints(string path)
    {
        // Walks upward one directory at a time; GetDirectoryName returns null at the root, which
        // ends the loop. GetAttributes throws an IOException for a missing element.
        string? probePath = Path.GetFullPath(path);
        while (!string.IsNullOrEmpty(probePath))
        {
            if ((File.GetAttributes(probePath) & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException("Material files and folders cannot be symbolic links or reparse points.");
            }
            probePath = Path.GetDirectoryName(probePath);
        }
    }

    /// <summary>
    /// Requires an object and rejects duplicate names, compared ordinally, so "path" and "Path" are
    /// distinct properties.
    /// </summary>
    private static void RequireObject(JsonElement value, string label)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException($"{label} must be an object.");
        }

        // System.Text.Json records every physical property. Reject ambiguity before any lookup can
        // silently choose only one of the duplicated values.
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (JsonProperty property in value.EnumerateObject())
        {
            if (!names.Add(property.Name))
            {
                throw new InvalidDataException($"{label} contains duplicate property names.");
            }
        }
    }

    /// <summary>
    /// Absent means fallback. A present value must be a non-null string of at most 2048 characters,
    /// measured before trimming, and it is returned trimmed, so whitespace-only becomes empty.
    /// </summary>
    private static string ReadString(JsonElement root, string name, string fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            return fallback;
        }
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { Length: <= 2048 } text)
        {
            throw new InvalidDataException($"Material property '{name}' must be a string of at most 2048 characters.");
        }
        return text.Trim();
    }

    /// <summary>
    /// Absent means fallback. Non-integers such as 1.5, or numbers beyond the int range, are
    /// rejected instead of rounded or truncated.
    /// </summary>
    private static int ReadInt(JsonElement root, string name, int fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            return fallback;
        }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out int result))
        {
            throw new InvalidDataException($"Material property '{name}' must be an integer.");
        }
        return result;
    }

    /// <summary>
    /// Absent means fallback; a present value must be a JSON number that parses as a double.
    /// </summary>
    private static double ReadDouble(JsonElement root, string name, double fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            return fallback;
        }
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out double result))
        {
            throw new InvalidDataException($"Material property '{name}' must be numeric.");
        }
        return result;
    }

    /// <summary>
    /// Only JSON true or false is accepted; strings such as "true" are rejected.
    /// </summary>
    private static bool ReadBool(JsonElement root, string name, bool fallback)
    {
        if (!root.TryGetProperty(name, out JsonElement value))
        {
            return fallback;
        }
        if (value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException($"Material property '{name}' must be a boolean.");
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// Without a "surfaceResponse" object the settings come back unchanged. Otherwise all five
    /// values are overwritten, using their defaults when missing, and validated together.
    /// </summary>
    private static ModelMaterialSettings ReadSurfaceResponse(JsonElement root, ModelMaterialSettings settings)
    {
        if (!root.TryGetProperty("surfaceResponse", out JsonElement response))
        {
            return settings;
        }

        RequireObject(response, "Material surfaceResponse");
        settings.AlbedoSaturation = ReadDouble(response, "albedoSaturation", 1.0);
        settings.RoughnessInputMin = ReadDouble(response, "roughnessInputMin", 0);
        settings.RoughnessInputMax = ReadDouble(response, "roughnessInputMax", 1);
        settings.RoughnessOutputMin = ReadDouble(response, "roughnessOutputMin", 0);
        settings.RoughnessOutputMax = ReadDouble(response, "roughnessOutputMax", 1);

        // Values are never clamped into a valid response; malformed authored data is rejected.
        if (!settings.HasValidSurfaceResponse())
        {
            throw new InvalidDataException("Material surfaceResponse requires finite saturation 0-2, roughness values 0-1, an input range of at least 0.001, and an output maximum greater than or equal to its minimum.");
        }

        return settings;
    }

    /// <summary>
    /// Reads the 18-byte header from the stream's current position, which must be the file start.
    /// Pixel data is walked only far enough to prove it is complete, and the edge length is
    /// returned.
    /// </summary>
    internal static int ReadTgaResolution(Stream stream, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!stream.CanSeek || stream.Length < 18)
        {
            throw new InvalidDataException("A material TGA has a truncated header or cannot be inspected.");
        }

        Span<byte> header = stackalloc byte[18];
        // Layout: byte 0 is the ID length, 1 the colour-map type, 2 the image type, 12-15 width
        // and height, 16 bits per pixel and 17 the descriptor.
        stream.ReadExactly(header);

        // TGA uses little-endian 16-bit dimensions. The pixel data is skipped rather than loaded,
        // so validation never retains whole-image spans or bitmaps in managed memory.
        uint width = BinaryPrimitives.ReadUInt16LittleEndian(header[12..14]);
        uint height = BinaryPrimitives.ReadUInt16LittleEndian(header[14..16]);
        // Types 2 and 3 are uncompressed colour and grayscale; 10 and 11 are their RLE-compressed
        // forms.
        bool plainColor = header[2] is 2 or 10;
        bool plainGray = header[2] is 3 or 11;
        byte bitsPerPixel = header[16];
        byte descriptor = header[17];

        // Reject colour-mapped, interleaved or otherwise unsupported pixel layouts.
        if ((header[1] != 0) ||
            (plainColor && bitsPerPixel is not (24 or 32)) ||
            (plainGray && bitsPerPixel is not (8 or 16)) ||
            (!plainColor && !plainGray) ||
            (descriptor & 0xC0) != 0)
        {
            throw new InvalidDataException("Material TGAs require non-interleaved RGB24/RGBA32 or grayscale8/16, without a colour map.");
        }
        if (width == 0 || width > MaximumResolution || width != height)
        {
            throw new InvalidDataException("Material TGAs must be supported square images of 1-8192 pixels.");
        }

        // With no colour map allowed, pixels begin right after the header and the optional image
        // ID.
        long imageStart = 18L + header[0];
        long payloadEnd = TgaPayloadEnd(stream, imageStart);
        if (imageStart > payloadEnd)
        {
            throw new InvalidDataException("A material TGA has a truncated image identifier.");
        }
        stream.Position = imageStart;
        int bytesPerPixel = bitsPerPixel / 8;
        // Counts pixels in long arithmetic; an 8192 x 8192 RGBA32 image needs 268,435,456 bytes,
        // which fits here without overflow.
        long remaining = (long)width * height;
        if (header[2] is 2 or 3)
        {
            // For example, 1024 x 1024 RGB24 needs 3,145,728 pixel bytes between imageStart and
            // payloadEnd.
            if (remaining * bytesPerPixel > payloadEnd - stream.Position)
            {
                throw new InvalidDataException("A material TGA has truncated image pixels.");
            }
            stream.Seek(remaining * bytesPerPixel, SeekOrigin.Current);
        }
        else
        {
            // Each RLE packet covers (low 7 bits + 1) pixels. A run packet (high bit set) stores
            // one pixel, a raw packet stores all of them: 0x85 is a run of 6 with 3 payload bytes
            // at 24 bits, 0x05 is 6 raw pixels with 18 bytes.
            while (remaining > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (stream.Position >= payloadEnd)
                {
                    throw new InvalidDataException("A material TGA has truncated RLE packets.");
                }
                int packet = stream.ReadByte();
                if (packet < 0)
                {
                    throw new InvalidDataException("A material TGA has truncated RLE data.");
                }
                int count = (packet & 0x7F) + 1;
                // A packet may not cover more pixels than remain, so the decoded count ends
                // exactly at width * height.
                if (count > remaining)
                {
                    throw new InvalidDataException("A material TGA RLE packet exceeds its declared dimensions.");
                }
                long payload = (packet & 0x80) != 0 ? bytesPerPixel : (long)count * bytesPerPixel;
                if (payload > payloadEnd - stream.Position)
                {
                    throw new InvalidDataException("A material TGA has a truncated RLE pixel payload.");
                }
                stream.Seek(payload, SeekOrigin.Current);
                remaining -= count;
            }
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The cast is in range because width was bounded to 8192, and width equals height.
        return (int)width;
    }

    /// <summary>
    /// Returns the offset where pixel data must end: the file length when there is no TGA 2.0
    /// footer, otherwise the footer start lowered to the smallest nonzero metadata offset.
    /// </summary>
    private static long TgaPayloadEnd(Stream stream, long imageStart)
    {
        long payloadEnd = stream.Length;
        // Every optional extension must start inside the already-proved header or image. The TGA 2.0
        // footer supplies offsets, but ordinary trailing bytes are not metadata; never seek to the
        // end of an unclassified unrelated payload.
        if (stream.Length < 26)
        {
            return payloadEnd;
        }

        // The footer's last 18 bytes are the signature; bytes 0-3 and 4-7 hold the extension-area
        // and developer-directory offsets the loop reads.
        stream.Position = stream.Length - 26;
        Span<byte> footer = stackalloc byte[26];
        stream.ReadExactly(footer);
        if (!footer[8..].SequenceEqual("TRUEVISION-XFILE.\0"u8))
        {
            return payloadEnd;
        }
        payloadEnd = stream.Length - 26;
        for (int i = 0; i < 8; i += 4)
        {
            uint offset = BinaryPrimitives.ReadUInt32LittleEndian(footer[i..(i + 4)]);
            if (offset != 0)
            {
                // A nonzero offset must lie after the header and image ID and before the footer;
                // for example, an extension area at 900,000 caps the pixel data at 900,000.
                if (offset < imageStart || offset >= stream.Length - 26)
                {
                    throw new InvalidDataException("A material TGA footer contains an out-of-bounds metadata offset.");
                }
                payloadEnd = Math.Min(payloadEnd, offset);
            }
        }
        return payloadEnd;
    }

    /// <summary>
    /// Sequence orders eviction; Material is the cache-owned copy that only CloneMaterial reads.
    /// </summary>
    private sealed record CachedMaterialSnapshot(
        LocalAssetMaterial Material,
        MaterialBundleFingerprint Fingerprint,
        long Sequence);

    private sealed record MaterialBundleFingerprint(IReadOnlyList<MaterialFileFingerprint> Files)
    {
        /// <summary>
        /// Duplicate paths are removed case-insensitively, keeping the first, and the rest sorted
        /// so that declaration order does not affect Matches.
        /// </summary>
        internal static MaterialBundleFingerprint Create(IEnumerable<MaterialFileFingerprint> files)
        {
            return new MaterialBundleFingerprint(files
                .DistinctBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .OrderBy(file => file.Path, StringComparer.OrdinalIgnoreCase)
                .ToArray());
        }

        /// <summary>
        /// Both lists are already sorted, so a positional comparison is enough; any count
        /// difference means a file was added or dropped.
        /// </summary>
        internal bool Matches(MaterialBundleFingerprint other)
        {
            return Files.Count == other.Files.Count &&
                   Files.Zip(other.Files).All(pair => pair.First.Matches(pair.Second));
        }
    }

    private readonly record struct MaterialFileFingerprint(string Path, long Length, long LastWriteUtcTicks)
    {
        /// <summary>
        /// Paths compare case-insensitively like the cache keys; length and write ticks must match
        /// exactly.
        /// </summary>
        internal bool Matches(MaterialFileFingerprint other)
        {
            return string.Equals(Path, other.Path, StringComparison.OrdinalIgnoreCase) &&
                   Length == other.Length &&
                   LastWriteUtcTicks == other.LastWriteUtcTicks;
        }
    }
}
