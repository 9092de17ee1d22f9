/*
 * Turns a pack manifest JSON string and a local payload directory into an AssetPackAppendRequest,
 * or into a rejection carrying one issue code, a JSON path and a message. ResolveJson parses the
 * text into a JsonDocument, checks it for duplicate keys, deserializes the typed model under
 * strict options and passes both the model and the raw root to Resolve. Resolve checks top-level
 * fields, assets and placements in a fixed order and returns at the first failure. Only after
 * every structural check passes does it touch the filesystem, resolving the payload root and
 * hashing each asset file. TryRevalidatePayload is a later, separate step that rehashes one
 * resolved payload against the length and digest Resolve recorded.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Strictly validates InRef Pack Layout version 1 without side effects. Payload
/// names are resolved under an exact local directory; declared filesystem
/// entries, host authority, device paths, traversal, duplicate keys, unsupported
/// kinds, excessive declared cardinality, size limits, and digest mismatches
/// reject the manifest before any acquisition step.
/// </summary>
public static class AssetPackManifestResolver
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Caps both the asset list and the placement list.
    /// </summary>
    public const int MaximumAssets = 10_000;
    public const int MaximumOrder = int.MaxValue;
    public const double MaximumWorldCoordinate = 1_000_000;
    public const double MaximumDimension = 100_000;
    /// <summary>
    /// 2^53 - 1, the largest integer a JSON number can carry exactly in a double; declared
    /// byteLength values above it are rejected.
    /// </summary>
    private const long MaximumSafeInteger = 9_007_199_254_740_991;
    /// <summary>
    /// 4 GiB, that is 4,294,967,296 bytes, checked against both the declared byteLength and the
    /// real file length.
    /// </summary>
    public const long MaximumPayloadBytes = 4L * 1024 * 1024 * 1024;
    /// <summary>
    /// 16,777,216 characters (2^24), checked before any parsing so oversized text is never handed
    /// to the JSON reader.
    /// </summary>
    private const int MaximumManifestCharacters = 16_777_216;

    /// <summary>
    /// Strict binding: property names must match the camelCase form exactly, and
    /// UnmappedMemberHandling.Disallow makes any unknown property throw a JsonException, which
    /// ResolveJson reports as malformed_manifest.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        AllowTrailingCommas = false,
        MaxDepth = 32,
        PropertyNameCaseInsensitive = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Disallow,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// The caller gets a rejection object rather than an exception for bad input. Only the listed
    /// exception types are caught, so an OperationCanceledException raised by the token inside
    /// Resolve still propagates.
    /// </summary>
    public static AssetPackManifestResolution ResolveJson(
        string manifestJson,
        string payloadDirectory,
        string providerId = "",
        CancellationToken cancellationToken = default)
    {
        // Whitespace-only text is rejected here with the same code as oversize text.
        if (string.IsNullOrWhiteSpace(manifestJson) || manifestJson.Length > MaximumManifestCharacters)
        {
            return Reject("malformed_manifest", "$", "The pack manifest is empty or exceeds the supported size.");
        }

        try
        {
            // The parsed tree is kept alongside the typed model because later checks need to know
            // which properties were present and what JSON kind they had, which the typed model
            // alone does not show.
            using var document = JsonDocument.Parse(manifestJson, new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 32
            });
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                return Reject("malformed_manifest", "$", "The pack manifest root must be an object.");
            }

            // Runs before deserialization, so a repeated key anywhere in the tree is reported with
            // its path instead of being bound as a single value.
            if (FindDuplicateProperty(document.RootElement, "$", out var duplicatePath))
            {
                return Reject("duplicate_json_property", duplicatePath, "The pack manifest contains a duplicate JSON field.");
            }

            // Deserializes from the already validated root's raw text, so depth, comment and
            // trailing-comma rules have been enforced once by the parser and again by these
            // options.
            var manifest = JsonSerializer.Deserialize<AssetPackLayoutManifest>(document.RootElement.GetRawText(), SerializerOptions);
            if (manifest is null)
            {
                return Reject("malformed_manifest", "$", "The pack manifest could not be decoded.");
            }

            return Resolve(manifest, document.RootElement, payloadDirectory, providerId, cancellationToken);
        }
        catch (JsonException exception)
        {
            // Covers syntax errors, nesting deeper than 32, unknown properties and values of the
            // wrong type, all reported at path "$".
            return Reject("malformed_manifest", "$", $"The pack manifest is not valid version 1 JSON: {exception.Message}");
        }
        catch (ArgumentException exception)
        {
            return Reject("malformed_manifest", "$", $"The pack manifest could not be read: {exception.Message}");
        }
    }

    /// <summary>
    /// Revalidates the original authenticated local file immediately before
    /// append. Same-length local content substitution therefore fails closed.
    /// </summary>
    public static bool TryRevalidatePayload(
        ResolvedAssetPackPayload? payload,
        int payloadIndex,
        out string fullPath,
        out bool missingPayload,
        out string message)
    {
        // Outputs start in the failure state so each early return only has to adjust the message;
        // missingPayload stays true until the file is found on disk.
        fullPath = string.Empty;
        missingPayload = true;
        message = $"Pack payload {payloadIndex + 1} has no resolved local file.";
        if (payload is null || string.IsNullOrWhiteSpace(payload.SourcePath))
        {
            return false;
        }

        try
        {
            fullPath = Path.GetFullPath(payload.SourcePath);
            // A device or UNC path, as judged by BoardExternalReferencePolicy, is refused rather
            // than read.
            if (BoardExternalReferencePolicy.IsDeviceOrUncPath(fullPath))
            {
                message = $"Pack payload {payloadIndex + 1} must be materialized to a local file before append.";
                return false;
            }

            if (!File.Exists(fullPath))
            {
                message = $"The resolved pack file no longer exists: {Path.GetFileName(fullPath)}";
                return false;
            }

            // From here on a failure means the file exists but no longer matches, so callers can
            // tell a changed file from a missing one.
            missingPayload = false;
            var info = new FileInfo(fullPath);
            // Cheap metadata checks run before hashing: a reparse point, a recorded length outside
            // 0 to 4 GiB, a file length that differs from the recorded one, or a recorded digest
            // that is not 64 hex characters each fail without reading content.
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0
                || payload.ByteLength < 0
                || payload.ByteLength > MaximumPayloadBytes
                || info.Length != payload.ByteLength
                || !IsSha256(payload.Sha256))
            {
                message = $"Pack payload {payloadIndex + 1} no longer matches its verified length or digest contract.";
                return false;
            }

            using var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan);
            // ToHexString yields uppercase hex while Resolve stores lowercase, which is why the
            // comparison below ignores case.
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            if (!string.Equals(actual, payload.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                message = $"Pack payload {payloadIndex + 1} changed after acquisition. Nothing was appended.";
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            message = $"Pack payload {payloadIndex + 1} could not be revalidated: {exception.Message}";
            return false;
        }
    }

    private static AssetPackManifestResolution Resolve(
        AssetPackLayoutManifest manifest,
        JsonElement root,
        string payloadDirectory,
        string providerId,
        CancellationToken cancellationToken)
    {
        // Each check returns the first failure it finds, so a manifest reports exactly one issue,
        // and the order of these checks decides which code a multiply-broken manifest gets.
        if (manifest.SchemaVersion != SchemaVersion)
        {
            return Reject("unsupported_schema_version", "$.schemaVersion", "Only pack layout schema version 1 is supported.");
        }
        if (!IsNonBlankBounded(manifest.PackId, 200))
        {
            return Reject("invalid_pack_id", "$.packId", "Pack ID must be a non-blank string of at most 200 characters.");
        }
        if (manifest.Revision < 1)
        {
            return Reject("invalid_revision", "$.revision", "Pack revision must be at least 1.");
        }
        if (!IsNonBlankBounded(manifest.Title, 200))
        {
            return Reject("invalid_title", "$.title", "Pack title must be a non-blank string of at most 200 characters.");
        }
        // Read from the raw root so an explicit JSON null or a non-string value is rejected; an
        // absent description passes and later becomes an empty string.
        if (root.TryGetProperty("description", out var descriptionElement)
            && (descriptionElement.ValueKind != JsonValueKind.String
                || (manifest.Description?.Length ?? 0) > 4000))
        {
            return Reject("invalid_description", "$.description", "Pack description must be a string of at most 4000 characters.");
        }
        // Catches "frame": null or any non-object value, which the typed model could not tell
        // apart from an absent frame.
        if (root.TryGetProperty("frame", out var frameElement)
            && frameElement.ValueKind != JsonValueKind.Object)
        {
            return Reject("invalid_frame", "$.frame", "Pack frame must be an object when supplied.");
        }
        // All three keys must be written out; otherwise a missing padding or gap would silently
        // take whatever default the model gives it and could pass the range check below.
        if (manifest.Frame is not null
            && !HasProperties(frameElement, "padding", "columns", "gap"))
        {
            return Reject("invalid_frame", "$.frame", "Pack frame must contain padding, columns, and gap.");
        }
        // Padding and gap must be finite and within 0 to 100,000 inclusive; columns must be 1 to
        // 12.
        if (manifest.Frame is not null
            && (!IsFiniteBetween(manifest.Frame.Padding, 0, MaximumDimension)
                || manifest.Frame.Columns is < 1 or > 12
                || !IsFiniteBetween(manifest.Frame.Gap, 0, MaximumDimension)))
        {
            return Reject("invalid_frame", "$.frame", "Pack frame padding, columns, or gap is outside version 1 bounds.");
        }
        // At least one asset is required, while placements may be empty, though the
        // board-placement check further down rejects an empty list whenever any board asset
        // exists.
        if (manifest.Assets is null
            || manifest.Assets.Count is < 1 or > MaximumAssets)
        {
            return Reject("invalid_assets", "$.assets", $"Pack assets must contain between 1 and {MaximumAssets} entries.");
        }
        if (manifest.Placements is null || manifest.Placements.Count > MaximumAssets)
        {
            return Reject("invalid_placements", "$.placements", $"Pack placements cannot exceed {MaximumAssets} entries.");
        }

        // The raw array is indexed in step with manifest.Assets, so assetProperties[index] is the
        // JSON object for the same entry; the property must exist here because Assets deserialized
        // to a non-null list.
        var assetProperties = root.GetProperty("assets").EnumerateArray().ToArray();
        var validatedAssets = new List<ValidatedAsset>(manifest.Assets.Count);
        var assetsById = new Dictionary<string, ValidatedAsset>(StringComparer.Ordinal);
        for (var index = 0; index < manifest.Assets.Count; index++)
        {
            var asset = manifest.Assets[index];
            var path = $"$.assets[{index}]";
            // A JSON null inside the array deserializes to a null entry.
            if (asset is null)
            {
                return Reject("invalid_asset", path, "Asset entries must be objects.");
            }
            if (!IsNonBlankBounded(asset.AssetId, 200))
            {
                return Reject("invalid_asset_id", $"{path}.assetId", "Asset ID must be a non-blank string of at most 200 characters.");
            }
            // IDs compare ordinally, so "Hero" and "hero" count as different assets.
            if (assetsById.ContainsKey(asset.AssetId))
            {
                return Reject("duplicate_asset_id", $"{path}.assetId", $"Asset {asset.AssetId} is declared more than once.");
            }
            if (!TryParseKind(asset.Kind, out var boardKind, out var nonBoardKind))
            {
                return Reject("invalid_asset_kind", $"{path}.kind", "The asset kind is not supported by pack layout version 1.");
            }
            if (asset.Revision < 1)
            {
                return Reject("invalid_revision", $"{path}.revision", "Asset revision must be at least 1.");
            }
            if (!IsSha256(asset.Sha256))
            {
                return Reject("invalid_sha256", $"{path}.sha256", "Asset SHA-256 must contain exactly 64 hexadecimal characters.");
            }
            if (!IsLocalFileName(asset.FileName))
            {
                return Reject("invalid_file_name", $"{path}.fileName", "Asset fileName must be one local file name without a directory or traversal segment.");
            }
            // byteLength is optional; when written it must be a JSON number (null fails) within 0
            // to 2^53 - 1, checked on the raw element because an absent value and a null both
            // leave the typed field empty.
            if (assetProperties[index].TryGetProperty("byteLength", out var byteLengthElement)
                && (byteLengthElement.ValueKind != JsonValueKind.Number
                    || asset.ByteLength is not >= 0 or > MaximumSafeInteger))
            {
                return Reject("invalid_byte_length", $"{path}.byteLength", "Asset byteLength must be a non-negative safe integer.");
            }
            // Kept separate from the range check so an oversize but well-formed value gets its own
            // payload_too_large code; an absent byteLength passes both checks.
            if (asset.ByteLength > MaximumPayloadBytes)
            {
                return Reject("payload_too_large", $"{path}.byteLength", "Asset byteLength exceeds the 4 GiB pack payload limit.");
            }

            // Stores the parsed kind so later stages do not reparse it; exactly one of the two
            // kinds is non-null.
            var validated = new ValidatedAsset(asset, boardKind, nonBoardKind);
            validatedAssets.Add(validated);
            assetsById.Add(asset.AssetId, validated);
        }

        // Indexed in step with manifest.Placements, like assetProperties above.
        var placementProperties = root.GetProperty("placements").EnumerateArray().ToArray();
        var placementsByAsset = new Dictionary<string, AssetPackLayoutPlacementManifest>(StringComparer.Ordinal);
        var orders = new HashSet<int>();
        for (var index = 0; index < manifest.Placements.Count; index++)
        {
            var placement = manifest.Placements[index];
            var path = $"$.placements[{index}]";
            // All six keys must be written out, so a missing coordinate cannot pass as a default;
            // caption is the only optional field.
            if (placement is null
                || !HasProperties(placementProperties[index], "assetId", "order", "x", "y", "width", "height")
                || !IsNonBlankBounded(placement.AssetId, 200))
            {
                return Reject("invalid_placement", path, "Placement entries must contain a bounded asset ID.");
            }
            // Width and height must be strictly positive, since double.Epsilon is the smallest
            // positive double: a width of 0 fails, while 0.5 passes; x and y may range from
            // -1,000,000 to 1,000,000.
            if (placement.Order < 0
                || !IsFiniteBetween(placement.X, -MaximumWorldCoordinate, MaximumWorldCoordinate)
                || !IsFiniteBetween(placement.Y, -MaximumWorldCoordinate, MaximumWorldCoordinate)
                || !IsFiniteBetween(placement.Width, double.Epsilon, MaximumDimension)
                || !IsFiniteBetween(placement.Height, double.Epsilon, MaximumDimension))
            {
                return Reject("invalid_placement", path, "Placement order, coordinates, width, or height is outside version 1 bounds.");
            }
            if (placementProperties[index].TryGetProperty("caption", out var captionElement)
                && (captionElement.ValueKind != JsonValueKind.String || (placement.Caption?.Length ?? 0) > 500))
            {
                return Reject("invalid_caption", $"{path}.caption", "Placement caption must be a string of at most 500 characters.");
            }
            // Duplicate asset and duplicate order are checked before the asset lookup, so a
            // placement that is both duplicated and unknown reports the duplicate.
            if (!placementsByAsset.TryAdd(placement.AssetId, placement))
            {
                return Reject("duplicate_placement_asset", $"{path}.assetId", $"Asset {placement.AssetId} has more than one placement.");
            }
            if (!orders.Add(placement.Order))
            {
                return Reject("duplicate_placement_order", $"{path}.order", $"Placement order {placement.Order} is duplicated.");
            }
            if (!assetsById.TryGetValue(placement.AssetId, out var validatedAsset))
            {
                return Reject("unknown_asset_reference", $"{path}.assetId", $"Placement references missing asset {placement.AssetId}.");
            }
            // Brush and font assets have no board kind, so a placement naming one is rejected.
            if (validatedAsset.BoardKind is null)
            {
                return Reject("non_board_placement", $"{path}.assetId", $"{validatedAsset.Source.Kind} assets cannot become board cards.");
            }
        }
        // Together with the checks above this makes board assets and placements one-to-one: every
        // board asset has exactly one placement and every placement names a distinct board asset.
        foreach (var asset in validatedAssets)
        {
            if (asset.BoardKind is not null && !placementsByAsset.ContainsKey(asset.Source.AssetId))
            {
                return Reject("missing_board_placement", "$.placements", $"Board asset {asset.Source.AssetId} has no placement.");
            }
        }

        // The filesystem is touched only after every structural check has passed, so an invalid
        // manifest is rejected without reading any file.
        if (!TryResolvePayloadRoot(payloadDirectory, out var payloadRoot, out var rootMessage))
        {
            return Reject("invalid_payload_root", "$", rootMessage);
        }

        var resolved = new Dictionary<string, ResolvedFile>(StringComparer.Ordinal);
        foreach (var asset in validatedAssets)
        {
            // Checked before each hash because hashing large files is the slow part; the resulting
            // exception is not caught by ResolveJson.
            cancellationToken.ThrowIfCancellationRequested();
            var file = ResolveAndVerifyFile(payloadRoot, asset.Source);
            if (file.Issue is not null)
            {
                // File problems carry the generic "$.assets" path rather than an indexed one, and
                // the first failing asset stops resolution.
                return new AssetPackManifestResolution { Issues = [file.Issue] };
            }
            resolved.Add(asset.Source.AssetId, file.File!);
        }

        // Board payloads are sorted by placement order; orders are already unique, so the AssetId
        // tie-break only keeps the sort fully defined.
        var payloads = validatedAssets
            .Where(asset => asset.BoardKind is not null)
            .Select(asset =>
            {
                var source = asset.Source;
                var placement = placementsByAsset[source.AssetId];
                var file = resolved[source.AssetId];
                return new ResolvedAssetPackPayload
                {
                    AssetId = source.AssetId,
                    DisplayName = string.IsNullOrWhiteSpace(placement.Caption)
                        ? Path.GetFileNameWithoutExtension(source.FileName)
                        : placement.Caption.Trim(),
                    SourcePath = file.FullPath,
                    Kind = asset.BoardKind!.Value,
                    Revision = source.Revision,
                    Sha256 = source.Sha256.ToLowerInvariant(),
                    ByteLength = file.ByteLength,
                    Order = placement.Order,
                    Caption = placement.Caption ?? string.Empty,
                    AuthoredPlacement = new AssetPackAuthoredPlacement
                    {
                        X = placement.X,
                        Y = placement.Y,
                        Width = placement.Width,
                        Height = placement.Height
                    }
                };
            })
            .OrderBy(payload => payload.Order).ThenBy(payload => payload.AssetId, StringComparer.Ordinal)
            .ToArray();

        // Non-board payloads are grouped by kind in enum order, then by ordinal AssetId.
        var nonBoardPayloads = validatedAssets
            .Where(asset => asset.NonBoardKind is not null)
            .Select(asset =>
            {
                var source = asset.Source;
                var file = resolved[source.AssetId];
                return new ResolvedAssetPackNonBoardPayload
                {
                    AssetId = source.AssetId,
                    SourcePath = file.FullPath,
                    Kind = asset.NonBoardKind!.Value,
                    Revision = source.Revision,
                    Sha256 = source.Sha256.ToLowerInvariant(),
                    ByteLength = file.ByteLength
                };
            })
            .OrderBy(payload => payload.Kind).ThenBy(payload => payload.AssetId, StringComparer.Ordinal)
            .ToArray();

        return AssetPackManifestResolution.Resolved(new AssetPackAppendRequest
        {
            SchemaVersion = SchemaVersion,
            PackId = manifest.PackId,
            Revision = manifest.Revision,
            ProviderId = providerId ?? string.Empty,
            Title = manifest.Title,
            Description = manifest.Description ?? string.Empty,
            AuthoredFrame = manifest.Frame is null ? null : new AssetPackAuthoredFrame
            {
                Padding = manifest.Frame.Padding,
                Columns = manifest.Frame.Columns,
                Gap = manifest.Frame.Gap
            },
            Payloads = payloads,
            NonBoardPayloads = nonBoardPayloads
        });
    }

    /// <summary>
    /// Produces either the resolved path and measured length or one issue; nothing is written and
    /// the file is only opened for reading.
    /// </summary>
    private static FileResolution ResolveAndVerifyFile(string payloadRoot, AssetPackLayoutAssetManifest asset)
    {
        string fullPath;
        try
        {
            // IsLocalFileName already rejected directories and traversal; normalizing here also
            // lets the containment test below compare real full paths.
            fullPath = Path.GetFullPath(Path.Combine(payloadRoot, asset.FileName));
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            return FileResolution.Rejected("invalid_file_name", $"Asset fileName could not be resolved: {exception.Message}");
        }

        // The trailing separator stops a sibling sharing a prefix, such as root "C:\packs\a" and
        // file "C:\packs\ab\x.png", from passing the prefix test.
        var rootWithSeparator = payloadRoot.EndsWith(Path.DirectorySeparatorChar) ? payloadRoot : $"{payloadRoot}{Path.DirectorySeparatorChar}";
        // Escaping the root and being absent are both reported as missing_file.
        if (!fullPath.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) || !File.Exists(fullPath))
        {
            return FileResolution.Rejected("missing_file", $"Resolved asset file {asset.FileName} is missing from the payload directory.");
        }
        var info = new FileInfo(fullPath);
        if ((info.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            return FileResolution.Rejected("invalid_file_name", $"Resolved asset file {asset.FileName} cannot be a reparse point.");
        }
        // The size limit and the declared length are checked before hashing so an unsuitable file
        // is never read in full.
        if (info.Length > MaximumPayloadBytes)
        {
            return FileResolution.Rejected("payload_too_large", $"Resolved asset file {asset.FileName} exceeds the 4 GiB pack payload limit.");
        }

        // Compared only when byteLength was declared.
        if (asset.ByteLength is long expectedByteLength && info.Length != expectedByteLength)
        {
            return FileResolution.Rejected("byte_length_mismatch", $"Resolved asset file {asset.FileName} does not match byteLength.");
        }
        try
        {
            using (var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            using (var digest = SHA256.Create())
            {
                // Lowercased here and also compared case-insensitively, so a manifest digest
                // written in uppercase still matches.
                var actualDigest = Convert.ToHexString(digest.ComputeHash(stream)).ToLowerInvariant();
                if (!string.Equals(actualDigest, asset.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return FileResolution.Rejected("sha256_mismatch", $"Resolved asset file {asset.FileName} does not match its SHA-256 digest.");
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return FileResolution.Rejected("missing_file", $"Resolved asset file {asset.FileName} could not be read: {exception.Message}");
        }

        return FileResolution.Resolved(fullPath, info.Length);
    }

    /// <summary>
    /// Normalizes the directory to a full path and accepts it only if it is not a device or UNC
    /// path, exists, and is not a reparse point; fullPath stays empty when the input is blank.
    /// </summary>
    private static bool TryResolvePayloadRoot(string value, out string fullPath, out string message)
    {
        fullPath = string.Empty;
        message = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            message = "A local payload directory is required.";
            return false;
        }
        try
        {
            fullPath = Path.GetFullPath(value);
            if (BoardExternalReferencePolicy.IsDeviceOrUncPath(fullPath))
            {
                message = "The payload directory must be materialized on a local filesystem before validation.";
                return false;
            }
            if (!Directory.Exists(fullPath))
            {
                message = "The local payload directory does not exist.";
                return false;
            }
            var information = new DirectoryInfo(fullPath);
            if ((information.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                message = "The local payload directory cannot be a reparse point.";
                return false;
            }
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or IOException or NotSupportedException)
        {
            message = $"The local payload directory is invalid: {exception.Message}";
            return false;
        }
    }

    /// <summary>
    /// Depth-first walk that stops at the first repeated key and reports its path; for
    /// {"assets":[{"kind":"a","kind":"b"}]} it returns "$.assets[0].kind". Recursion depth is
    /// bounded by the parser's MaxDepth of 32.
    /// </summary>
    private static bool FindDuplicateProperty(JsonElement element, string path, out string duplicatePath)
    {
        duplicatePath = string.Empty;
        if (element.ValueKind == JsonValueKind.Object)
        {
            // Names compare ordinally, so "title" and "Title" are not duplicates here; the strict
            // serializer rejects the unmapped spelling later.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                var propertyPath = $"{path}.{property.Name}";
                if (!names.Add(property.Name))
                {
                    duplicatePath = propertyPath;
                    return true;
                }
                if (FindDuplicateProperty(property.Value, propertyPath, out duplicatePath))
                {
                    return true;
                }
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            var index = 0;
            foreach (var item in element.EnumerateArray())
            {
                if (FindDuplicateProperty(item, $"{path}[{index}]", out duplicatePath))
                {
                    return true;
                }
                index++;
            }
        }
        return false;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "Image" is unsupported. The two sets are disjoint, so
    /// at most one output is non-null and the method succeeds exactly when one is.
    /// </summary>
    private static bool TryParseKind(
        string value,
        out AssetPackPayloadKind? boardKind,
        out AssetPackNonBoardPayloadKind? nonBoardKind)
    {
        boardKind = value switch
        {
            "image" => AssetPackPayloadKind.Image,
            "video" => AssetPackPayloadKind.Video,
            "model" => AssetPackPayloadKind.Model,
            _ => null
        };
        nonBoardKind = value switch
        {
            "brush" => AssetPackNonBoardPayloadKind.Brush,
            "font" => AssetPackNonBoardPayloadKind.Font,
            _ => null
        };
        return boardKind is not null || nonBoardKind is not null;
    }

    /// <summary>
    /// Accepts one plain file name of at most 255 characters. A value like "sub/a.png" fails
    /// because Path.GetFileName strips it to "a.png", which no longer equals the input; rooted
    /// paths, "." and ".." fail explicitly.
    /// </summary>
    private static bool IsLocalFileName(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 255
        && value != "."
        && value != ".."
        && !Path.IsPathRooted(value)
        && string.Equals(value, Path.GetFileName(value), StringComparison.Ordinal)
        && value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;

    /// <summary>
    /// A default JsonElement from a failed TryGetProperty has kind Undefined, so absent objects
    /// fail here instead of throwing.
    /// </summary>
    private static bool HasProperties(JsonElement value, params string[] names) =>
        value.ValueKind == JsonValueKind.Object && names.All(name => value.TryGetProperty(name, out _));

    /// <summary>
    /// Exactly 64 hex digits in either case; null fails.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value?.Length == 64 && value.All(Uri.IsHexDigit);

    private static bool IsNonBlankBounded(string? value, int maximum) =>
        !string.IsNullOrWhiteSpace(value) && value.Length <= maximum;

    /// <summary>
    /// Bounds are inclusive, and NaN or infinity always fail.
    /// </summary>
    private static bool IsFiniteBetween(double value, double minimum, double maximum) =>
        double.IsFinite(value) && value >= minimum && value <= maximum;

    private static AssetPackManifestResolution Reject(string code, string path, string message) =>
        AssetPackManifestResolution.Rejected(code, path, message);

    /// <summary>
    /// Pairs a manifest entry with its parsed kind, with exactly one of the two kinds set.
    /// </summary>
    private sealed record ValidatedAsset(
        AssetPackLayoutAssetManifest Source,
        AssetPackPayloadKind? BoardKind,
        AssetPackNonBoardPayloadKind? NonBoardKind);

    private sealed record ResolvedFile(string FullPath, long ByteLength);

    /// <summary>
    /// Holds either File or Issue, never both, depending on which factory built it; rejections all
    /// use the "$.assets" path.
    /// </summary>
    private sealed class FileResolution
    {
        public ResolvedFile? File { get; init; }
        public AssetPackManifestIssue? Issue { get; init; }
        public static FileResolution Resolved(string path, long byteLength) =>
            new() { File = new ResolvedFile(path, byteLength) };
        public static FileResolution Rejected(string code, string message) =>
            new() { Issue = new AssetPackManifestIssue { Code = code, Path = "$.assets", Message = message } };
    }
}
