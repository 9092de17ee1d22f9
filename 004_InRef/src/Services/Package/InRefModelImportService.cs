/*
 * Prepares 3D models and their material texture maps for storage in a package, and restores them
 * from one. Model bytes come from a portable payload and are hashed with SHA-256, then turned into
 * PackedAssetRecord entries: one for the model, one for an optional preview, and one for each
 * filled material texture slot. Texture provenance is kept in weak tables per view-model item and
 * per prepared material. A later save reuses a remembered origin instead of reading and hashing
 * the bytes again, but only while its file size and write time, or its package asset id and hash,
 * still match. On load, texture asset ids are resolved against the package catalog and written to
 * a cache folder keyed by the package's full path, write time and size.
 */
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Models.Assets;
using InRef.ViewModels;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace InRef.Services.Package;

/// <summary>
/// All provenance lives in instance fields, so reuse only happens when the Remember* calls,
/// ImportMaterialMaps and BuildAssetRecords all go through the same instance.
/// </summary>
internal sealed class InRefModelImportService
{
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes. It bounds texture file length, payload length and
    /// declared blob length, and it is also passed as the last bound to the geometry check.
    /// </summary>
    internal const long MaximumMaterialTextureBytes = 64L * 1024L * 1024L;
    /// <summary>
    /// Maps an item to its per-slot texture origins, keyed by slot Name. An entry disappears with
    /// its item, and TryCreateRetainedTextureRecord reads it to avoid rereading texture bytes.
    /// </summary>
    private readonly ConditionalWeakTable<ImageItemViewModel, RetainedModelTextureOrigins> _retainedTextureOrigins = [];
    /// <summary>
    /// Keyed by reference to the cloned material that ImportMaterialMaps returns.
    /// RememberPreparedMaterialTextureSources moves these origins onto an item.
    /// </summary>
    private readonly ConditionalWeakTable<ModelMaterialSettings, RetainedModelTextureOrigins> _preparedTextureOrigins = [];
    /// <summary>
    /// Guards only _managedTextureOrigins. The ConditionalWeakTable fields are thread-safe on their
    /// own.
    /// </summary>
    private readonly object _managedTextureOriginsGate = new();
    /// <summary>
    /// Keyed by full managed texture path, ignoring case. ImportMaterialMaps keeps it at no more
    /// than 512 entries by clearing it completely when that count is reached.
    /// </summary>
    private readonly Dictionary<string, RetainedModelTextureOrigin> _managedTextureOrigins = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds a weak reference to the model byte array and its hash. BuildAssetRecords can then skip
    /// rehashing while the same array instance is still alive and held by the item.
    /// </summary>
    private readonly ConditionalWeakTable<ImageItemViewModel, RetainedModelPayload> _retainedModelPayloads = [];
    /// <summary>
    /// Diagnostic counters, changed only through Interlocked so that background reads and UI-thread
    /// reads can both update them.
    /// </summary>
    private long _texturePayloadReads;
    private long _texturePayloadBytes;
    private long _retainedTextureHits;
    private long _heavyUiThreadOperations;

    /// <summary>
    /// Each counter is read atomically, but not all four together, so a snapshot taken during
    /// concurrent work may mix values from slightly different moments.
    /// </summary>
    internal InRefModelImportDiagnostics GetDiagnostics() =>
        new(
            Interlocked.Read(ref _texturePayloadReads),
            Interlocked.Read(ref _texturePayloadBytes),
            Interlocked.Read(ref _retainedTextureHits),
            Interlocked.Read(ref _heavyUiThreadOperations));

    /// <summary>
    /// For each slot, this takes the first validated map asset whose manifest slot matches. It
    /// accepts the asset only when the hash has the 64-character hex form that ComputeHash produces
    /// and the material's current path equals the validated path after normalization. Accepted
    /// slots get a content-derived asset id on item.ModelMaterial. The item's previous origins are
    /// replaced entirely, and if nothing matched the item has no entry at all.
    /// </summary>
    internal void RememberValidatedMaterialTextureSources(
        ImageItemViewModel item,
        LocalAssetMaterial material)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(material);

        Dictionary<string, RetainedModelTextureOrigin> origins = new(StringComparer.Ordinal);
        foreach (MaterialTextureSlot slot in MaterialTextureSlots)
        {
            LocalAssetMaterialMapAsset? validated = material.ValidatedMapAssets.FirstOrDefault(
                candidate => string.Equals(candidate.Slot, slot.ManifestSlot, StringComparison.Ordinal));
            if (validated is null
                || validated.ContentHash.Length != 64
                || !string.Equals(
                    NormalizePath(slot.GetPath(item.ModelMaterial)),
                    NormalizePath(validated.Path),
                    StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string assetId = BuildTextureAssetId(validated.ContentHash);
            // Writes the asset id into the live material of the item, so the id is set even though
            // the origin is only stored further down.
            slot.SetAssetId(item.ModelMaterial, assetId);
            // The expected path and the source hint are both the validated file path. The size is
            // positive and the blob offset and length are zero, so a later reuse check compares
            // the file's size and write time rather than resolving a package asset.
            origins[slot.Name] = new RetainedModelTextureOrigin(
                validated.Path,
                validated.Path,
                assetId,
                validated.ContentHash,
                Path.GetFileName(validated.Path),
                validated.Extension,
                validated.Width,
                validated.Height,
                validated.FileSize,
                validated.LastWriteUtcTicks,
                0,
                0);
        }

        // ConditionalWeakTable.Add throws when the key already exists, so the old entry is removed
        // first. Removing it also clears stale origins when no slot matched this time.
        _retainedTextureOrigins.Remove(item);
        if (origins.Count > 0)
        {
            _retainedTextureOrigins.Add(item, new RetainedModelTextureOrigins(origins));
        }
    }

    /// <summary>
    /// Records bounded package provenance after a model and its maps were persisted
    /// through the immutable blob pipeline. Later saves can reuse these records
    /// without rereading and rehashing retained texture bytes.
    /// </summary>
    internal void RememberPackageMaterialTextureSources(
        ImageItemViewModel item,
        string? packagePath,
        IReadOnlyDictionary<string, PackedAssetRecord>? packedAssetsById)
    {
        // A blank package path or a missing catalog returns early and leaves the item's existing
        // origins untouched.
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(packagePath) || packedAssetsById is null)
        {
            return;
        }

        Dictionary<string, RetainedModelTextureOrigin> origins = new(StringComparer.Ordinal);
        foreach (MaterialTextureSlot slot in MaterialTextureSlots)
        {
            string? assetId = slot.GetAssetId(item.ModelMaterial);
            string expectedPath = slot.GetPath(item.ModelMaterial);
            // A slot is skipped when its asset id is blank, is absent from the catalog, is not a
            // ModelTexture, or has no recorded hash. That slot then gets no origin, so the next
            // save reads its bytes again.
            if (string.IsNullOrWhiteSpace(assetId)
                || !packedAssetsById.TryGetValue(assetId, out PackedAssetRecord? asset)
                || asset is null
                || asset.Kind != PackedAssetKind.ModelTexture
                || string.IsNullOrWhiteSpace(asset.ContentHash))
            {
                continue;
            }

            // The source hint is a package media source built from the package path and the asset.
            // File size and write time are zero, which makes TryCreateRetainedTextureRecord
            // validate through TryResolveAsset by id and hash. The blob offset and length are
            // carried so the rebuilt record can point at the blob already stored.
            origins[slot.Name] = new RetainedModelTextureOrigin(
                expectedPath,
                InRefPackageMediaSource.Create(packagePath, asset),
                asset.PackedAssetId,
                asset.ContentHash,
                asset.OriginalName,
                ModelTextureFileSupport.NormalizeExtension(
                    asset.Extension,
                    asset.OriginalName),
                asset.Width,
                asset.Height,
                0,
                0,
                asset.BlobOffset,
                asset.BlobLength);
        }

        _retainedTextureOrigins.Remove(item);
        if (origins.Count > 0)
        {
            _retainedTextureOrigins.Add(item, new RetainedModelTextureOrigins(origins));
        }
    }

    /// <summary>
    /// Prepares the item synchronously and returns without changes when the source path is blank or
    /// the file does not exist. Existing asset ids are kept, so repeated calls do not change them,
    /// while the name, extension, MIME type, bytes and hash are overwritten. Preview bytes are
    /// replaced only when the preview file exists.
    /// </summary>
    public void InitializePackedModel(
        ImageItemViewModel item,
        string sourcePath,
        string? previewPath)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            // The "N" format gives 32 hex digits without hyphens.
            item.PackedAssetId = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = Guid.NewGuid().ToString("N");
        }

        item.PackedOriginalName = Path.GetFileName(sourcePath);
        item.PackedExtension = Path.GetExtension(sourcePath);
        item.PackedMimeType = GuessMimeType(sourcePath);

        // The stored and hashed bytes are the payload built by Model3DIngressPolicy, not a raw
        // read of the source file.
        byte[] modelBytes = Model3DIngressPolicy.CreatePortableModelPayload(
            sourcePath);
        item.SetPackedOriginalBytes(modelBytes);
        item.PackedContentHash = ComputeHash(modelBytes);
        // Remembering the exact array together with its hash lets BuildAssetRecords skip rehashing
        // the same bytes.
        RememberModelPayload(item, modelBytes, item.PackedContentHash);
        item.PackedSourcePathHint = sourcePath;

        if (!string.IsNullOrWhiteSpace(previewPath) && File.Exists(previewPath))
        {
            item.SetPackedPreviewBytes(File.ReadAllBytes(previewPath));
        }
    }

    /// <summary>
    /// Unlike the synchronous version, a missing source file throws FileNotFoundException instead
    /// of returning quietly. File reading and hashing run on the thread pool. The continuation
    /// resumes on the caller's context, so the item's properties are written there.
    /// </summary>
    public async Task InitializePackedModelAsync(
        ImageItemViewModel item,
        string sourcePath,
        string? previewPath,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            return;
        }

        (byte[] modelBytes, string contentHash, byte[]? previewBytes) = await Task.Run(
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (!File.Exists(sourcePath))
                {
                    throw new FileNotFoundException(
                        "The 3D model disappeared while it was being prepared.",
                        sourcePath);
                }

                byte[] model = Model3DIngressPolicy.CreatePortableModelPayload(
                    sourcePath, cancellationToken);
                string hash = ComputeHash(model);
                // The preview becomes null when its path is blank or the file is missing. The
                // check further down then leaves any preview bytes the item already has in place.
                byte[]? preview = !string.IsNullOrWhiteSpace(previewPath) &&
                                   File.Exists(previewPath)
                    ? File.ReadAllBytes(previewPath)
                    : null;
                cancellationToken.ThrowIfCancellationRequested();
                return (model, hash, preview);
            },
            cancellationToken).ConfigureAwait(true);

        // Checked again after the await and before any item property is written, so a call
        // canceled late still leaves the item unchanged.
        cancellationToken.ThrowIfCancellationRequested();

        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            item.PackedAssetId = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = Guid.NewGuid().ToString("N");
        }

        item.PackedOriginalName = Path.GetFileName(sourcePath);
        item.PackedExtension = Path.GetExtension(sourcePath);
        item.PackedMimeType = GuessMimeType(sourcePath);
        item.SetPackedOriginalBytes(modelBytes);
        item.PackedContentHash = contentHash;
        RememberModelPayload(item, modelBytes, contentHash);
        item.PackedSourcePathHint = sourcePath;

        if (previewBytes is { Length: > 0 })
        {
            item.SetPackedPreviewBytes(previewBytes);
        }
    }

    /// <summary>
    /// Returns an empty list for a null item or a non-model item. Otherwise the order is fixed: the
    /// model record first, then the preview if any bytes are found, then the texture records.
    /// Building the list also writes bytes, hash and ids back onto the item and its material.
    /// </summary>
    public List<PackedAssetRecord> BuildAssetRecords(ImageItemViewModel item)
    {
        var records = new List<PackedAssetRecord>();
        if (item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
        {
            return records;
        }

        // A materialized copy of a packaged model takes precedence over item.Path as the file to
        // read.
        string? sourcePath = !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
            ? item.PackedModelMaterializedPath
            : item.Path;

        byte[]? modelBytes = item.GetPackedOriginalBytes();
        // Retained bytes win first. Without them, the file at sourcePath is used when it exists;
        // otherwise the preferred model source is read as package media.
        if ((modelBytes is null || modelBytes.Length == 0) &&
            !string.IsNullOrWhiteSpace(sourcePath) &&
            File.Exists(sourcePath))
        {
            modelBytes = Model3DIngressPolicy.CreatePortableModelPayload(sourcePath);
        }
        else if ((modelBytes is null || modelBytes.Length == 0) &&
                 InRefPackageMediaSource.TryReadBytes(
                     item.GetPreferredModelSource(),
                     out byte[] packageModelBytes,
                     out _))
        {
            modelBytes = packageModelBytes;
        }

        // Without model bytes there is no model record, and therefore no preview or texture
        // records either.
        if (modelBytes is null || modelBytes.Length == 0)
        {
            return records;
        }

        item.SetPackedOriginalBytes(modelBytes);
        // Rehashing is skipped only when the weak reference still points to this exact array and
        // the remembered hash equals the item's current hash. If the array was replaced or
        // collected, or the hash property was changed, the bytes are hashed again and remembered
        // afresh.
        if (!_retainedModelPayloads.TryGetValue(
                item,
                out RetainedModelPayload? retainedPayload) ||
            !retainedPayload.Bytes.TryGetTarget(out byte[]? retainedBytes) ||
            !ReferenceEquals(retainedBytes, modelBytes) ||
            !string.Equals(
                retainedPayload.ContentHash,
                item.PackedContentHash,
                StringComparison.Ordinal))
        {
            item.PackedContentHash = ComputeHash(modelBytes);
            RememberModelPayload(item, modelBytes, item.PackedContentHash);
        }

        if (string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            item.PackedAssetId = Guid.NewGuid().ToString("N");
        }

        if (string.IsNullOrWhiteSpace(item.PackedPreviewAssetId))
        {
            item.PackedPreviewAssetId = Guid.NewGuid().ToString("N");
        }

        // The name falls back from PackedOriginalName to the file name of sourcePath, and then to
        // the asset id plus extension. For example, id "abc" with extension ".obj" and no path
        // gives "abc.obj".
        string originalName = string.IsNullOrWhiteSpace(item.PackedOriginalName)
            ? (string.IsNullOrWhiteSpace(sourcePath) ? item.PackedAssetId + item.PackedExtension : Path.GetFileName(sourcePath))
            : item.PackedOriginalName;

        // A blank MIME type or extension is derived from originalName. Width and height come from
        // the item's pixel size.
        var modelRecord = new PackedAssetRecord
        {
            PackedAssetId = item.PackedAssetId,
            ContentHash = item.PackedContentHash,
            Kind = PackedAssetKind.Model,
            OriginalName = originalName,
            MimeType = string.IsNullOrWhiteSpace(item.PackedMimeType) ? GuessMimeType(originalName) : item.PackedMimeType,
            Extension = string.IsNullOrWhiteSpace(item.PackedExtension) ? Path.GetExtension(originalName) : item.PackedExtension,
            Width = item.PixelWidth,
            Height = item.PixelHeight,
            PreviewAssetId = item.PackedPreviewAssetId,
            SourcePathHint = item.PackedSourcePathHint,
            TransientEncodedBytes = modelBytes
        };
        records.Add(modelRecord);

        // Preview bytes are looked up in the same order as the model bytes: first those retained
        // on the item, then a file on disk, then package media.
        byte[]? previewBytes = item.GetPackedPreviewBytes();
        string? previewSource = item.GetPreferredModelPreviewSource();
        if ((previewBytes is null || previewBytes.Length == 0) &&
            !string.IsNullOrWhiteSpace(previewSource))
        {
            if (File.Exists(previewSource))
            {
                previewBytes = File.ReadAllBytes(previewSource);
            }
            else if (InRefPackageMediaSource.TryReadBytes(
                         previewSource,
                         out byte[] packagePreviewBytes,
                         out _))
            {
                previewBytes = packagePreviewBytes;
            }
        }

        if (previewBytes is { Length: > 0 })
        {
            item.SetPackedPreviewBytes(previewBytes);
            // The preview hash is computed on every build. The name is derived from the model
            // name, so "chair.obj" becomes "chair.model-preview.png". The MIME type and extension
            // are fixed to PNG.
            records.Add(new PackedAssetRecord
            {
                PackedAssetId = item.PackedPreviewAssetId,
                ContentHash = ComputeHash(previewBytes),
                Kind = PackedAssetKind.Preview,
                OriginalName = Path.GetFileNameWithoutExtension(originalName) + ".model-preview.png",
                MimeType = "image/png",
                Extension = ".png",
                Width = item.PixelWidth,
                Height = item.PixelHeight,
                TransientEncodedBytes = previewBytes
            });
        }

        // May set asset ids on item.ModelMaterial as a side effect, and may read and hash texture
        // files when no retained origin matches.
        AppendMaterialTextureRecords(records, item, item.ModelMaterial);
        return records;
    }

    /// <summary>
    /// Works on a clone, so the caller's material is never changed, and returns that clone. Blank
    /// slots are reset to an empty path and id. Every other slot either reuses a still-valid
    /// managed origin or is read, validated and copied into the managed store. A failure in any
    /// slot propagates and discards the clone.
    /// </summary>
    public ModelMaterialSettings ImportMaterialMaps(
        ModelMaterialSettings? material)
    {
        ArgumentNullException.ThrowIfNull(material);

        ModelMaterialSettings importedMaterial = material.Clone();

        Dictionary<string, RetainedModelTextureOrigin> origins =
            new(StringComparer.Ordinal);
        foreach (MaterialTextureSlot slot in MaterialTextureSlots)
        {
            string path = slot.GetPath(importedMaterial);
            if (string.IsNullOrWhiteSpace(path))
            {
                slot.SetPath(importedMaterial, string.Empty);
                slot.SetAssetId(importedMaterial, string.Empty);
                continue;
            }

            // Reuse requires the path to be a managed file already known under the same asset id
            // whose size and write time have not changed since it was recorded.
            if (TryGetValidatedManagedTextureOrigin(
                    path,
                    slot.GetAssetId(importedMaterial),
                    out RetainedModelTextureOrigin retainedOrigin))
            {
                origins[slot.Name] = retainedOrigin;
                continue;
            }

            TexturePayload payload = ReadTexturePayload(path, slot.Name);
            string managedPath = MaterializeManagedTexture(payload);
            // The managed file's length and write time are captured so that later reuse checks can
            // detect when it has been replaced.
            FileInfo managedFile = new(managedPath);
            managedFile.Refresh();
            string assetId = BuildTextureAssetId(payload.ContentHash);
            slot.SetPath(importedMaterial, managedPath);
            slot.SetAssetId(importedMaterial, assetId);
            origins[slot.Name] = new RetainedModelTextureOrigin(
                managedPath,
                managedPath,
                assetId,
                payload.ContentHash,
                payload.OriginalName,
                payload.Extension,
                payload.Width,
                payload.Height,
                managedFile.Length,
                managedFile.LastWriteTimeUtc.Ticks,
                0,
                0);
            // When 512 entries are reached the whole map is cleared rather than trimmed. Those
            // textures are then read and hashed once more the next time they are imported.
            lock (_managedTextureOriginsGate)
            {
                if (_managedTextureOrigins.Count >= 512)
                {
                    _managedTextureOrigins.Clear();
                }

                _managedTextureOrigins[managedPath] = origins[slot.Name];
            }
        }

        if (origins.Count > 0)
        {
            // The clone is a fresh object, so Add cannot collide with an existing key.
            _preparedTextureOrigins.Add(
                importedMaterial,
                new RetainedModelTextureOrigins(origins));
        }

        return importedMaterial;
    }

    /// <summary>
    /// Must receive the exact instance returned by ImportMaterialMaps, because the table compares
    /// keys by reference. Previous origins on the item are removed even when nothing was prepared
    /// for this material.
    /// </summary>
    internal void RememberPreparedMaterialTextureSources(
        ImageItemViewModel item,
        ModelMaterialSettings preparedMaterial)
    {
        _retainedTextureOrigins.Remove(item);
        if (_preparedTextureOrigins.TryGetValue(
                preparedMaterial,
                out RetainedModelTextureOrigins? origins))
        {
            _retainedTextureOrigins.Add(item, origins);
        }
    }

    /// <summary>
    /// The dictionary lookup happens under the lock. The file check happens outside it, against the
    /// path stored in the origin, which for managed entries is the managed path.
    /// </summary>
    private bool TryGetValidatedManagedTextureOrigin(
        string path,
        string assetId,
        out RetainedModelTextureOrigin origin)
    {
        lock (_managedTextureOriginsGate)
        {
            if (!_managedTextureOrigins.TryGetValue(NormalizePath(path), out origin) ||
                !string.Equals(
                    origin.AssetId,
                    assetId,
                    StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        FileInfo file = new(origin.SourcePathHint);
        file.Refresh();
        return file.Exists &&
               file.Length == origin.SourceFileSize &&
               file.LastWriteTimeUtc.Ticks == origin.SourceLastWriteTicks;
    }

    /// <summary>
    /// For each slot with an asset id, looks the id up in the catalog and restores a cache path. A
    /// missing entry, a non-texture entry or any failure while materializing clears both the path
    /// and the id. A failure is logged, so one bad map does not stop the other slots.
    /// </summary>
    public void RestoreMaterialTexturePaths(
        ModelMaterialSettings material,
        string? packagePath,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        ArgumentNullException.ThrowIfNull(material);

        foreach (MaterialTextureSlot slot in MaterialTextureSlots)
        {
            string? assetId = slot.GetAssetId(material);
            if (string.IsNullOrWhiteSpace(assetId))
            {
                continue;
            }

            if (!packedAssetsById.TryGetValue(assetId, out PackedAssetRecord? textureAsset) ||
                textureAsset is null ||
                textureAsset.Kind != PackedAssetKind.ModelTexture)
            {
                // The sidecar is authoritative: never reconnect a material to a
                // different package asset because a legacy absolute path still
                // happens to be present.
                slot.SetPath(material, string.Empty);
                slot.SetAssetId(material, string.Empty);
                continue;
            }

            try
            {
                slot.SetPath(
                    material,
                    MaterializeTextureAssetToCache(packagePath!, textureAsset));
            }
            catch (Exception ex)
            {
                AppLog.Warn(
                    "ModelMaterial",
                    $"Could not restore the {slot.Name} texture map '{assetId}'.",
                    ex);
                slot.SetPath(material, string.Empty);
                slot.SetAssetId(material, string.Empty);
            }
        }
    }

    /// <summary>
    /// Checks the kind and the declared blob length before reading. Bytes already attached to the
    /// record are preferred over reading the blob from the package. After the actual length is
    /// checked, the hash is verified only when the catalog holds one; the comparison ignores case
    /// because ComputeHash returns uppercase hex.
    /// </summary>
    public string MaterializeTextureAssetToCache(
        string packagePath,
        PackedAssetRecord asset)
    {
        ArgumentNullException.ThrowIfNull(asset);
        if (asset.Kind != PackedAssetKind.ModelTexture)
        {
            throw new InvalidDataException("The packed asset is not a model texture.");
        }
        if (asset.BlobLength > MaximumMaterialTextureBytes)
        {
            throw new InvalidDataException("The packed model texture exceeds the 64 MiB limit.");
        }

        byte[]? retainedBytes = asset.TransientEncodedBytes;
        byte[] bytes = retainedBytes is { Length: > 0 }
            ? retainedBytes
            : InRefBlobStore.ReadBlob(packagePath, asset);
        if (bytes.Length == 0 ||
            bytes.Length > MaximumMaterialTextureBytes)
        {
            throw new InvalidDataException("The packed model texture is empty or exceeds the 64 MiB limit.");
        }
        string contentHash = ComputeHash(bytes);
        if (!string.IsNullOrWhiteSpace(asset.ContentHash) &&
            !string.Equals(contentHash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The packed model texture hash does not match its catalog entry.");
        }

        FileStamp packageStamp = FileStamp.FromPath(packagePath);
        // The cache folder name is the lowercase SHA-256 hex of "fullPath|ticks|size". Rewriting
        // the package changes its time or size and so sends its textures to a new folder.
        string identity = Path.GetFullPath(packagePath) + "|" +
                          packageStamp.LastWriteTicks.ToString() + "|" +
                          packageStamp.FileSize.ToString();
        string cacheNamespace = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)))
            .ToLowerInvariant();
        string destinationRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "PackedMediaCache",
            cacheNamespace,
            "ModelTextures");
        string extension = ModelTextureFileSupport.NormalizeExtension(
            asset.Extension,
            asset.OriginalName);
        string destinationPath = InRefPackedAssetCachePath.Build(
            destinationRoot,
            asset,
            extension);
        // An existing file of the same length is kept as it is; the file is written only when it
        // is missing or its length differs.
        if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length != bytes.Length)
        {
            File.WriteAllBytes(destinationPath, bytes);
        }

        // The dimension and decode check runs on the file just written and can throw after that
        // file is already in the cache.
        ValidateTextureGeometry(destinationPath, asset.OriginalName);
        return destinationPath;
    }

    /// <summary>
    /// For each slot with a path, this adds either a retained record, which carries no bytes and
    /// points at an existing file or blob, or a freshly read record that carries the bytes. Records
    /// are de-duplicated by asset id without regard to case. The fresh path also writes the
    /// content-derived id into the material.
    /// </summary>
    private void AppendMaterialTextureRecords(
        ICollection<PackedAssetRecord> records,
        ImageItemViewModel item,
        ModelMaterialSettings material)
    {
        if (material is null)
        {
            return;
        }

        foreach (MaterialTextureSlot slot in MaterialTextureSlots)
        {
            string path = slot.GetPath(material);
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            if (TryCreateRetainedTextureRecord(item, material, slot, out PackedAssetRecord? retained))
            {
                // Two slots pointing at identical texture bytes share one hash-derived id, so only
                // the first slot processed adds a record.
                if (!records.Any(record => string.Equals(record.PackedAssetId, retained!.PackedAssetId, StringComparison.OrdinalIgnoreCase)))
                {
                    records.Add(retained!);
                }
                continue;
            }

            TexturePayload payload = ReadTexturePayload(path, slot.Name);
            string assetId = BuildTextureAssetId(payload.ContentHash);
            slot.SetAssetId(material, assetId);

            if (!records.Any(record => string.Equals(record.PackedAssetId, assetId, StringComparison.OrdinalIgnoreCase)))
            {
                records.Add(new PackedAssetRecord
                {
                    PackedAssetId = assetId,
                    ContentHash = payload.ContentHash,
                    Kind = PackedAssetKind.ModelTexture,
                    OriginalName = payload.OriginalName,
                    MimeType = ModelTextureFileSupport.GetMimeType(payload.Extension),
                    Extension = payload.Extension,
                    Width = payload.Width,
                    Height = payload.Height,
                    SourcePathHint = null,
                    TransientEncodedBytes = payload.Bytes
                });
            }
        }
    }

    /// <summary>
    /// Succeeds only when the item has an origin for this slot whose asset id and normalized
    /// expected path match the material's current values. A file-based origin, with a positive
    /// size, must still have the same length and write time. A package-based origin must still
    /// resolve to an asset with the same id and hash.
    /// </summary>
    private bool TryCreateRetainedTextureRecord(
        ImageItemViewModel item,
        ModelMaterialSettings material,
        MaterialTextureSlot slot,
        out PackedAssetRecord? record)
    {
        record = null;
        if (!_retainedTextureOrigins.TryGetValue(item, out RetainedModelTextureOrigins? origins) ||
            !origins.BySlot.TryGetValue(slot.Name, out RetainedModelTextureOrigin? origin) ||
            !string.Equals(slot.GetAssetId(material), origin.AssetId, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                NormalizePath(slot.GetPath(material)),
                NormalizePath(origin.ExpectedMaterialPath),
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        long? fileSize = null;
        long? lastWriteTicks = null;
        if (origin.SourceFileSize > 0)
        {
            try
            {
                FileInfo sourceFile = new(origin.SourcePathHint);
                sourceFile.Refresh();
                if (!sourceFile.Exists ||
                    sourceFile.Length != origin.SourceFileSize ||
                    sourceFile.LastWriteTimeUtc.Ticks != origin.SourceLastWriteTicks)
                {
                    return false;
                }

                fileSize = origin.SourceFileSize;
                lastWriteTicks = origin.SourceLastWriteTicks;
            }
            catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException or
                      ArgumentException or NotSupportedException)
            {
                return false;
            }
        }
        else if (!InRefPackageMediaSource.TryResolveAsset(
                    origin.SourcePathHint,
                    out _,
                    out PackedAssetRecord? packageAsset) ||
                 packageAsset is null ||
                 !string.Equals(
                    packageAsset.PackedAssetId,
                    origin.AssetId,
                    StringComparison.OrdinalIgnoreCase) ||
                 !string.Equals(
                    packageAsset.ContentHash,
                    origin.ContentHash,
                    StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Counted only after every check has passed.
        Interlocked.Increment(ref _retainedTextureHits);
        // The record carries no bytes. The size and time hints are set only on the file branch;
        // the blob offset and length are zero for file origins and the stored blob location for
        // package origins.
        record = new PackedAssetRecord
        {
            PackedAssetId = origin.AssetId,
            ContentHash = origin.ContentHash,
            Kind = PackedAssetKind.ModelTexture,
            OriginalName = origin.OriginalName,
            MimeType = ModelTextureFileSupport.GetMimeType(origin.Extension),
            Extension = origin.Extension,
            Width = origin.Width,
            Height = origin.Height,
            BlobOffset = origin.BlobOffset,
            BlobLength = origin.BlobLength,
            SourcePathHint = origin.SourcePathHint,
            SourceLastWriteTicksHint = lastWriteTicks,
            SourceFileSizeHint = fileSize,
            TransientEncodedBytes = null
        };
        return true;
    }

    /// <summary>
    /// Package media is tried first, and its asset must be a ModelTexture. Otherwise the path is
    /// read from disk after an existence and length check. The geometry check and the pixel-size
    /// read both go through path rather than the bytes already in memory.
    /// </summary>
    private TexturePayload ReadTexturePayload(string path, string slotName)
    {
        byte[] bytes;
        string originalName;
        string extension;
        if (InRefPackageMediaSource.TryReadBytes(
                path,
                out byte[] packageBytes,
                out PackedAssetRecord? packageAsset) &&
            packageAsset is not null)
        {
            if (packageAsset.Kind != PackedAssetKind.ModelTexture)
            {
                throw new InvalidDataException(
                    "The " + slotName + " map references a non-texture package asset.");
            }

            bytes = packageBytes;
            originalName = packageAsset.OriginalName;
            extension = ModelTextureFileSupport.NormalizeExtension(
                packageAsset.Extension,
                packageAsset.OriginalName);
        }
        else
        {
            string fullPath = Path.GetFullPath(path);
            var file = new FileInfo(fullPath);
            if (!file.Exists)
            {
                throw new FileNotFoundException("The " + slotName + " texture map is missing.", fullPath);
            }

            // The length is checked before reading, so an oversized file is never loaded into
            // memory. The byte count is checked again below because package bytes skip this
            // branch.
            long length = file.Length;
            if (length <= 0 || length > MaximumMaterialTextureBytes)
            {
                throw new InvalidDataException("The " + slotName + " texture map is empty or exceeds the 64 MiB limit.");
            }

            bytes = File.ReadAllBytes(fullPath);
            originalName = file.Name;
            extension = ModelTextureFileSupport.NormalizeExtension(file.Extension, file.Name);
        }

        long payloadLength = bytes.Length;
        if (payloadLength <= 0 || payloadLength > MaximumMaterialTextureBytes)
        {
            throw new InvalidDataException("The " + slotName + " texture map is empty or exceeds the 64 MiB limit.");
        }

        ValidateTextureGeometry(path, originalName);

        // The success flag is discarded, so width and height are whatever TryReadPixelSize
        // outputs. The geometry check just above has already required a successful read of the
        // same path.
        _ = WicDecode.TryReadPixelSize(path, out int width, out int height, out _);
        Interlocked.Increment(ref _texturePayloadReads);
        Interlocked.Add(ref _texturePayloadBytes, bytes.Length);
        // Counts calls made on the WPF dispatcher thread. With no current Application nothing is
        // counted.
        if (System.Windows.Application.Current?.Dispatcher.CheckAccess() == true)
        {
            Interlocked.Increment(ref _heavyUiThreadOperations);
        }

        return new TexturePayload(
            bytes,
            ComputeHash(bytes),
            originalName,
            extension,
            width,
            height);
    }

    /// <summary>
    /// First reads the pixel size and checks it against a 65535 bound and the byte limit. It then
    /// decodes a small probe at an orientation-safe width derived with 64, blocking the calling
    /// thread until the asynchronous decode finishes. A failure placeholder from the decoder is
    /// turned into InvalidDataException.
    /// </summary>
    private static void ValidateTextureGeometry(
        string path,
        string displayName)
    {
        if (!WicDecode.TryReadPixelSize(path, out int width, out int height, out _) ||
            !BoundedImageIngressPolicy.IsGeometryWithinBounds(width, height, 65535, MaximumMaterialTextureBytes))
        {
            throw new InvalidDataException(
                "Texture '" + displayName + "' has invalid or unsafe image dimensions.");
        }

        int safeDecodeWidth = BoundedImageIngressPolicy.GetOrientationSafeDecodeWidth(
            width,
            height,
            64);

        var probe = WicDecode.DecodeToWidthAsync(
                path,
                safeDecodeWidth,
                CancellationToken.None)
            .GetAwaiter()
            .GetResult();
        if (WicDecode.IsFailurePlaceholder(probe))
        {
            throw new InvalidDataException(
                "Texture '" + displayName + "' could not be decoded.");
        }
    }

    /// <summary>
    /// Stores textures by content: the file name is the lowercase hash plus the extension, under
    /// LocalApplicationData\InRef\ModelMaterials\Textures. Identical bytes from different sources
    /// therefore end up in one file.
    /// </summary>
    private string MaterializeManagedTexture(TexturePayload payload)
    {
        string root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "ModelMaterials",
            "Textures");
        Directory.CreateDirectory(root);
        string fileName = payload.ContentHash.ToLowerInvariant() + payload.Extension;
        string destination = Path.GetFullPath(Path.Combine(root, fileName));
        string separator = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        // Rejects any destination that resolves outside the root, for example an extension
        // carrying directory parts. The trailing separator stops a sibling folder whose name
        // starts with "Textures" from passing the check.
        if (!destination.StartsWith(separator, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The managed material texture path escaped its content root.");
        }

        // A known managed origin with unchanged size and write time returns the path without
        // opening the file.
        if (TryGetValidatedManagedTextureOrigin(
                destination,
                BuildTextureAssetId(payload.ContentHash),
                out _))
        {
            return destination;
        }

        if (File.Exists(destination))
        {
            var existing = new FileInfo(destination);
            // An existing file of equal length is hashed from disk and kept when the hash matches.
            // A file of a different length, or with a different hash, is replaced.
            if (existing.Length == payload.Bytes.Length)
            {
                using var stream = new FileStream(destination, FileMode.Open, FileAccess.Read, FileShare.Read);
                string existingHash = Convert.ToHexString(SHA256.HashData(stream));
                if (string.Equals(existingHash, payload.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    return destination;
                }
            }
        }

        // The file is written to a uniquely named temporary file and then moved over the
        // destination, so readers never see a partly written texture. The finally block deletes
        // the temporary file only when the move did not happen.
        string temporary = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, payload.Bytes);
            File.Move(temporary, destination, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }

        return destination;
    }

    /// <summary>
    /// The same bytes always produce the same id, which de-duplication and the managed-origin
    /// lookup depend on.
    /// </summary>
    private static string BuildTextureAssetId(string contentHash)
    {
        return "model-texture-" + contentHash.ToLowerInvariant();
    }

    /// <summary>
    /// ManifestSlot matches the Slot of a validated map asset. Name keys the origin dictionaries
    /// and appears in error messages.
    /// </summary>
    private sealed record MaterialTextureSlot(
        string ManifestSlot,
        string Name,
        Func<ModelMaterialSettings, string> GetPath,
        Action<ModelMaterialSettings, string> SetPath,
        Func<ModelMaterialSettings, string?> GetAssetId,
        Action<ModelMaterialSettings, string> SetAssetId);

    private sealed record RetainedModelTextureOrigins(
        IReadOnlyDictionary<string, RetainedModelTextureOrigin> BySlot);

    /// <summary>
    /// A positive SourceFileSize selects validation by file size and write time. Zero selects
    /// validation through the package asset's id and hash.
    /// </summary>
    private sealed record RetainedModelTextureOrigin(
        string ExpectedMaterialPath,
        string SourcePathHint,
        string AssetId,
        string ContentHash,
        string OriginalName,
        string Extension,
        int Width,
        int Height,
        long SourceFileSize,
        long SourceLastWriteTicks,
        long BlobOffset,
        long BlobLength);

    /// <summary>
    /// A weak reference, so remembering the hash never keeps the model bytes alive on its own.
    /// </summary>
    private sealed record RetainedModelPayload(
        WeakReference<byte[]> Bytes,
        string ContentHash);

    /// <summary>
    /// The eight slots are processed in this order, which also decides which slot's record is kept
    /// when two slots share the same texture.
    /// </summary>
    private static readonly MaterialTextureSlot[] MaterialTextureSlots =
    [
        new MaterialTextureSlot("baseColor", "BaseColor", material => material.BaseColorPath, (material, value) => material.BaseColorPath = value, material => material.BaseColorAssetId, (material, value) => material.BaseColorAssetId = value),
        new MaterialTextureSlot("normal", "Normal", material => material.NormalPath, (material, value) => material.NormalPath = value, material => material.NormalAssetId, (material, value) => material.NormalAssetId = value),
        new MaterialTextureSlot("height", "Height", material => material.HeightPath, (material, value) => material.HeightPath = value, material => material.HeightAssetId, (material, value) => material.HeightAssetId = value),
        new MaterialTextureSlot("roughness", "Roughness", material => material.RoughnessPath, (material, value) => material.RoughnessPath = value, material => material.RoughnessAssetId, (material, value) => material.RoughnessAssetId = value),
        new MaterialTextureSlot("metallic", "Metallic", material => material.MetallicPath, (material, value) => material.MetallicPath = value, material => material.MetallicAssetId, (material, value) => material.MetallicAssetId = value),
        new MaterialTextureSlot("emissive", "Emissive", material => material.EmissivePath, (material, value) => material.EmissivePath = value, material => material.EmissiveAssetId, (material, value) => material.EmissiveAssetId = value),
        new MaterialTextureSlot("opacity", "Opacity", material => material.OpacityPath, (material, value) => material.OpacityPath = value, material => material.OpacityAssetId, (material, value) => material.OpacityAssetId = value),
        new MaterialTextureSlot("ao", "AmbientOcclusion", material => material.AmbientOcclusionPath, (material, value) => material.AmbientOcclusionPath = value, material => material.AmbientOcclusionAssetId, (material, value) => material.AmbientOcclusionAssetId = value)
    ];

    private sealed record TexturePayload(
        byte[] Bytes,
        string ContentHash,
        string OriginalName,
        string Extension,
        int Width,
        int Height);

    /// <summary>
    /// Uses the same cache-folder formula as the texture cache but writes to its root with a ".bin"
    /// name. The declared blob length must be between 1 byte and 256 MiB. Portable payloads are
    /// handed to Model3DIngressPolicy to materialize. Other blobs are limited to 128 MiB and
    /// written only when the file is missing or its length differs.
    /// </summary>
    public string MaterializeAssetToCache(
        string packagePath,
        PackedAssetRecord asset)
    {
        FileStamp packageStamp = FileStamp.FromPath(packagePath);
        string identity = new StringBuilder()
            .Append(Path.GetFullPath(packagePath)).Append('|')
            .Append(packageStamp.LastWriteTicks).Append('|')
            .Append(packageStamp.FileSize).ToString();
        string cacheNamespace = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes(identity))).ToLowerInvariant();
        string destinationRoot = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "InRef",
            "PackedMediaCache",
            cacheNamespace);
        string destinationPath = InRefPackedAssetCachePath.Build(
            destinationRoot,
            asset,
            ".bin");
        if (asset.BlobLength <= 0 || asset.BlobLength > 256L * 1024L * 1024L)
        {
            throw new InvalidDataException("The packed model exceeds the bounded materialization limit.");
        }
        byte[] bytes = InRefBlobStore.ReadBlob(packagePath, asset);
        if (Model3DIngressPolicy.IsPortableModelPayload(bytes))
        {
            return Model3DIngressPolicy.MaterializePortableModelPayload(
                bytes,
                destinationPath);
        }
        if (bytes.Length > 128L * 1024L * 1024L)
        {
            throw new InvalidDataException("The packed model exceeds the primary model size limit.");
        }
        if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length != bytes.Length)
        {
            File.WriteAllBytes(destinationPath, bytes);
        }

        return destinationPath;
    }

    /// <summary>
    /// Chooses by extension, ignoring case, so "Chair.FBX" maps to the FBX type. Any other
    /// extension gives application/octet-stream.
    /// </summary>
    private static string GuessMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".obj" => "model/obj",
            ".stl" => "model/stl",
            ".3ds" => "model/x-3ds",
            ".fbx" => "application/vnd.autodesk.fbx",
            ".lwo" => "model/x-lightwave",
            ".off" => "model/x-off",
            _ => "application/octet-stream"
        };
    }

    private void RememberModelPayload(
        ImageItemViewModel item,
        byte[] bytes,
        string contentHash)
    {
        // Remove before Add because ConditionalWeakTable.Add throws on an existing key.
        _retainedModelPayloads.Remove(item);
        _retainedModelPayloads.Add(
            item,
            new RetainedModelPayload(
                new WeakReference<byte[]>(bytes),
                contentHash));
    }

    /// <summary>
    /// Returns 64 uppercase hex characters. Most comparisons elsewhere ignore case, while the
    /// remembered-payload check compares exactly, which works because both of its values come from
    /// this method.
    /// </summary>
    private static string ComputeHash(byte[] bytes)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(bytes));
    }

    /// <summary>
    /// Blank input gives an empty string, and package media sources are returned unchanged. Other
    /// paths become full paths so that relative and absolute forms compare equal. If GetFullPath
    /// throws, the trimmed input is used instead.
    /// </summary>
    private static string NormalizePath(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return string.Empty;
        }

        if (InRefPackageMediaSource.IsPackageMediaSource(path))
        {
            return path;
        }

        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path.Trim();
        }
    }
}
