/*
 * Implements the client side of buying and installing assets from the configured Vault store.
 * StartCheckoutAsync opens a hosted checkout. CreateDownloadGrantAsync obtains a short-lived,
 * same-origin download grant carrying a size and a SHA-256 digest. DownloadAndInstallAsync then
 * takes the grant, downloads it, checks both values and installs the asset under a per-kind,
 * per-asset, per-revision directory below the managed library root. Every install path stages its
 * work in a hidden sibling directory, writes a JSON receipt and publishes with one Directory.Move.
 * If another delivery published the same revision first, its copy is validated and reused. Single
 * originals, manifest-described ZIP file sets and bare material ZIPs each have their own
 * extraction rules, and every archive path goes through the same path and reparse-point checks.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

internal sealed partial class InRefWebAssetStoreDelivery
{
    /// <summary>
    /// Cap on the JSON body read from the checkout and download-grant endpoints: 64 × 1,024 =
    /// 65,536 bytes.
    /// </summary>
    private const int MaximumGrantResponseBytes = 64 * 1_024;
    /// <summary>
    /// Largest accepted delivery: 4 × 1,024³ = 4,294,967,296 bytes (4 GiB). It bounds the grant's
    /// byteSize and the streamed download.
    /// </summary>
    private const long MaximumAssetBytes = 4L * 1_024 * 1_024 * 1_024;

    /// <summary>
    /// Base for every API call and the only origin accepted for download URLs, matched by scheme,
    /// host and port in ResolveSameOrigin.
    /// </summary>
    private readonly Uri _storeOrigin;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Directory under which per-kind roots such as Images or Materials are built by
    /// GetManagedKindRoot.
    /// </summary>
    private readonly string _managedLibraryRoot;
    /// <summary>
    /// Called once per outgoing API request, so each request carries the token current at that
    /// moment.
    /// </summary>
    private readonly Func<string> _requireAccessToken;

    /// <summary>
    /// Name of the package manifest inside a file-set ZIP. It is also written beside the installed
    /// files.
    /// </summary>
    private const string AssetManifestFileName = "inref-asset.json";
    /// <summary>
    /// Name of the install receipt written into each published revision directory. Its presence
    /// marks a revision as installed.
    /// </summary>
    private const string AssetReceiptFileName = ".vault-asset.json";
    private const int MaximumAssetManifestBytes = 8 * 1_048_576;
    /// <summary>
    /// Upper bound on the file entries a package manifest may declare. The ZIP itself may hold one
    /// more entry, for the manifest.
    /// </summary>
    private const int MaximumFileSetEntries = 16_384;
    private const long MaximumFileSetExpandedBytes = 8L * 1_024 * 1_024 * 1_024;
    /// <summary>
    /// Receipt written next to an installed material. It records the package digest and the hash of
    /// the material manifest.
    /// </summary>
    private const string MaterialReceiptFileName = ".vault-material.json";
    /// <summary>
    /// Upper bound on entries in a bare material ZIP, counting directory entries.
    /// </summary>
    private const int MaximumMaterialArchiveEntries = 64;
    private const int MaximumMaterialReceiptBytes = 16_384;

    /// <summary>
    /// Only stores its dependencies. The HttpClient is shared and is not disposed by this type.
    /// </summary>
    internal InRefWebAssetStoreDelivery(
        Uri storeOrigin,
        HttpClient httpClient,
        string managedLibraryRoot,
        Func<string> requireAccessToken)
    {
        _storeOrigin = storeOrigin;
        _httpClient = httpClient;
        _managedLibraryRoot = managedLibraryRoot;
        _requireAccessToken = requireAccessToken;
    }

    /// <summary>
    /// Opens a purchase for one target and returns the transaction id plus the hosted checkout
    /// address. The caller shows that address in a browser. The asset is installed later, through a
    /// download grant, once ownership is confirmed.
    /// </summary>
    internal async Task<AssetStoreCheckoutStart> StartCheckoutAsync(
        string targetKind,
        string targetId,
        CancellationToken cancellationToken)
    {
        // Validating before building the request means a malformed target never reaches the
        // network.
        InRefWebAssetStoreProtocol.ValidateTarget(targetKind, targetId);
        // The leading slash in the relative URI replaces any path on _storeOrigin, so the endpoint
        // always sits at the root of the origin host.
        using var request = InRefWebAssetStoreProtocol.CreateAuthenticatedJsonRequest(
            HttpMethod.Post,
            new Uri(_storeOrigin, "/api/v1/checkout"),
            _requireAccessToken(),
            new { targetKind, targetId });

        // ResponseHeadersRead lets ReadBoundedAsync enforce the 64 KiB cap instead of buffering an
        // unbounded body.
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        // The body is read before the status check, so the error text from a failed response can
        // go into CreateApiException.
        var body = await InRefWebAssetStoreProtocol.ReadBoundedAsync(
            response, MaximumGrantResponseBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw InRefWebAssetStoreProtocol.CreateApiException(
                response.StatusCode, body, "Checkout could not be opened.");
        }

        using var document = InRefWebAssetStoreProtocol.ParseJson(body, "checkout response");
        var root = InRefWebAssetStoreProtocol.RequireObject(document.RootElement, "checkout response");
        var transactionId = InRefWebAssetStoreProtocol.ReadString(root, "transactionId", 200);
        // The checkout address may be on any host, unlike download URLs. It must still be absolute
        // HTTPS with no user-info part, otherwise the response is rejected.
        if (!Uri.TryCreate(InRefWebAssetStoreProtocol.ReadString(
                root, "checkoutUrl", 2_048), UriKind.Absolute, out var checkoutUri) ||
            checkoutUri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(checkoutUri.UserInfo))
        {
            throw new InvalidDataException("Vault returned an unsafe checkout address.");
        }

        return new AssetStoreCheckoutStart
        {
            TransactionReference = transactionId,
            HostedCheckoutUri = checkoutUri,
            StateMessage = "Complete the secure checkout in your browser. InRef will add the asset after ownership is confirmed."
        };
    }

    /// <summary>
    /// Requests a one-shot download grant for an owned release and validates every field before
    /// returning it. Only individual originals are supported, so a pack format or a non-original
    /// rendition request fails before any network call. The returned grant feeds
    /// DownloadAndInstallAsync.
    /// </summary>
    internal async Task<AssetStoreDownloadGrant> CreateDownloadGrantAsync(
        string targetKind,
        string targetId,
        bool inRefPackFormat,
        int revision,
        bool original,
        CancellationToken cancellationToken)
    {
        InRefWebAssetStoreProtocol.ValidateTarget(targetKind, targetId);
        // Revisions are limited to 1 to 1,000,000. The same range is checked again on install and
        // when building cache paths.
        if (revision is < 1 or > 1_000_000) throw new ArgumentOutOfRangeException(nameof(revision));
        if (inRefPackFormat)
            throw new NotSupportedException("The website currently delivers individual original assets, not signed .inrefpack files.");
        if (!original)
            throw new NotSupportedException("This account is authorized for a standard Vault rendition, but the current delivery service only publishes original files.");
        // includeLicence and acceptOriginal are always sent as true, since only originals pass the
        // checks above.
        using var request = InRefWebAssetStoreProtocol.CreateAuthenticatedJsonRequest(
            HttpMethod.Post,
            new Uri(_storeOrigin, "/api/v1/me/downloads"),
            _requireAccessToken(),
            new { targetKind, targetId, revision, includeLicence = true, acceptOriginal = true });

        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        var body = await InRefWebAssetStoreProtocol.ReadBoundedAsync(
            response, MaximumGrantResponseBytes, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw InRefWebAssetStoreProtocol.CreateApiException(
                response.StatusCode, body, "A secure asset download could not be created.");
        }

        using var document = InRefWebAssetStoreProtocol.ParseJson(body, "download grant");
        var root = InRefWebAssetStoreProtocol.RequireObject(document.RootElement, "download grant");
        // Relative URLs are resolved against the store origin. Absolute URLs on another scheme,
        // host or port throw.
        var downloadUri = ResolveSameOrigin(InRefWebAssetStoreProtocol.ReadString(
            root, "url", 4_096), "download URL");
        // The expiry must lie in the future and no more than one hour ahead. A value without an
        // offset is read as UTC. For example, if it is now 10:00 UTC, 10:30 passes, while 09:59
        // and 11:01 both fail.
        if (!DateTimeOffset.TryParse(
                InRefWebAssetStoreProtocol.ReadString(root, "expiresAt", 80),
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var expiresAt) || expiresAt <= DateTimeOffset.UtcNow || expiresAt > DateTimeOffset.UtcNow.AddHours(1))
        {
            throw new InvalidDataException("Vault returned an invalid download expiry.");
        }
        // The 64-character limit matches a SHA-256 hex digest. IsSha256 then checks the
        // characters.
        var sha = InRefWebAssetStoreProtocol.ReadString(root, "sha256", 64);
        if (!InRefWebAssetStoreProtocol.IsSha256(sha)) throw new InvalidDataException("Vault returned an invalid download digest.");
        // Sizes above MaximumAssetBytes are refused by the reader. Zero is refused just below, so
        // byteSize ends up in 1 to 4 GiB.
        var byteSize = InRefWebAssetStoreProtocol.ReadNonNegativeLong(root, "byteSize", MaximumAssetBytes);
        if (byteSize <= 0) throw new InvalidDataException("Vault returned an empty asset delivery.");
        // The value is read but not kept. Only the checks ReadString applies matter here.
        InRefWebAssetStoreProtocol.ReadString(root, "mimeType", 200);
        // The file name becomes a path segment under the revision directory, so it goes through
        // the same validation as local names.
        var fileName = ValidateLocalFileName(InRefWebAssetStoreProtocol.ReadString(root, "fileName", 255));
        // Resumable only when the property is the JSON literal true. A string "true" or a missing
        // property means a plain download.
        var resumable = root.TryGetProperty("resumable", out var resumableValue) &&
            resumableValue.ValueKind == JsonValueKind.True;
        var etag = InRefWebAssetStoreProtocol.ReadOptionalString(root, "etag", 80);
        // A resumable grant must carry the quoted lowercase digest as its ETag. For example,
        // digest AB12… requires the ETag "ab12…" including the quotes. That value is later sent as
        // If-Match, so a changed object is detected.
        if (resumable && !string.Equals(etag, $"\"{sha.ToLowerInvariant()}\"", StringComparison.Ordinal))
            throw new InvalidDataException("The resumable download is missing its immutable object ETag.");

        return new AssetStoreDownloadGrant
        {
            DownloadUri = downloadUri,
            ExpiresAt = expiresAt,
            Sha256 = sha.ToLowerInvariant(),
            ByteSize = byteSize,
            FileName = fileName,
            Resumable = resumable,
            ETag = etag
        };
    }

    /// <summary>
    /// Installs a granted download and returns the full path of the installed entry file. ZIP
    /// deliveries go to DownloadAndInstallFileSetAsync. Other files land as a single original in
    /// the revision root, together with a receipt. An existing, matching install is returned
    /// without downloading again. Any differing install is preserved and reported as an error
    /// rather than overwritten.
    /// </summary>
    internal async Task<string> DownloadAndInstallAsync(
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        CancellationToken cancellationToken)
    {
        // The grant is checked again here because it may come from somewhere other than
        // CreateDownloadGrantAsync. It must also still be unexpired at install time.
        if (grant.DownloadUri is null || grant.ExpiresAt <= DateTimeOffset.UtcNow ||
            grant.ByteSize <= 0 || grant.ByteSize > MaximumAssetBytes ||
            !InRefWebAssetStoreProtocol.IsSha256(grant.Sha256))
        {
            throw new InvalidDataException("The Vault download grant is incomplete or expired.");
        }

        var fileName = ValidateLocalFileName(grant.FileName);
        // An empty catalogue digest skips this comparison. Otherwise the digest (any case) and the
        // size must both match the purchased catalogue entry.
        if (asset.Sha256.Length > 0 && (!string.Equals(
                asset.Sha256, grant.Sha256, StringComparison.OrdinalIgnoreCase) ||
            asset.ByteSize != grant.ByteSize))
        {
            throw new InvalidDataException(
                "The download grant does not match the purchased catalogue version. Refresh Vault and try again.");
        }
        // Called only for its exception. The resolved URI is discarded.
        ResolveSameOrigin(grant.DownloadUri.AbsoluteUri, "download URL");
        InRefWebAssetStoreProtocol.ValidateTarget("asset", asset.Id);
        if (asset.Revision is < 1 or > 1_000_000)
            throw new InvalidDataException("The Vault release revision is invalid.");
        // A .zip file name selects file-set installation before the per-kind extension check runs.
        if (Path.GetExtension(fileName).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            return await DownloadAndInstallFileSetAsync(asset, grant, cancellationToken).ConfigureAwait(false);
        // Only extensions listed for the asset's kind are accepted. Unknown kinds accept nothing.
        if (!CanInstallFile(asset.Kind, fileName))
            throw new InvalidDataException($"The delivered {asset.Kind} file type is not supported by InRef.");
        // For example, image asset "abc" revision 3 resolves to
        // <library>/Images/InRefVault/abc/r3.
        var destinationRoot = GetAssetRevisionRoot(asset.Kind, asset.Id, asset.Revision);
        var parent = Path.GetDirectoryName(destinationRoot)!;
        EnsureMaterialDirectory(parent);
        // A revision root that already exists is checked for reparse points before anything inside
        // it is read.
        if (Directory.Exists(destinationRoot)) LocalAssetMaterialFile.EnsureNoReparsePoints(destinationRoot);
        var destination = Path.GetFullPath(Path.Combine(destinationRoot, fileName));
        if (!IsContainedBy(destinationRoot, destination))
            throw new InvalidDataException("The Vault delivery escaped the managed asset library.");
        // A receipt marks a finished install. It is reused only if validating it yields this exact
        // destination path; any other result throws rather than replacing it.
        if (File.Exists(Path.Combine(destinationRoot, AssetReceiptFileName)))
        {
            var installed = await Task.Run(() => TryReadInstalledFileSet(
                destinationRoot, asset, grant, cancellationToken), cancellationToken).ConfigureAwait(false);
            if (installed == destination) return installed;
            throw new InvalidDataException("The installed release does not match the requested original. Its existing copy has been preserved.");
        }
        // A matching file without a receipt is adopted: its size and SHA-256 must equal the grant,
        // and only then is a receipt added.
        if (File.Exists(destination) && await FileMatchesGrantAsync(
                destination, grant, cancellationToken).ConfigureAwait(false))
        {
            await WriteOriginalReceiptAsync(
                asset, grant, destinationRoot, cancellationToken).ConfigureAwait(false);
            return destination;
        }
        // Any other leftover at the revision root is kept intact, and installation stops.
        if (Directory.Exists(destinationRoot) || File.Exists(destinationRoot))
            throw new InvalidDataException("The installed original differs from this immutable release. Its existing copy has been preserved.");
        // The staging directory is a hidden sibling of the revision root, for example .r3.<32
        // hex>.installing. Being on the same volume lets Directory.Move publish it in one step.
        // The GUID keeps concurrent installs apart.
        var staging = Path.Combine(parent, $".r{asset.Revision}.{Guid.NewGuid():N}.installing");
        EnsureMaterialDirectory(staging);
        var temporary = Path.Combine(staging, fileName);
        try
        {
            // The file and its receipt are both finished inside staging before publishing, so a
            // published revision root always contains a receipt.
            await DownloadVerifiedFileAsync(grant, temporary, cancellationToken).ConfigureAwait(false);
            await WriteOriginalReceiptAsync(asset, grant, staging, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Reparse points are checked again just before the move, because the tree could have
            // changed during the download.
            LocalAssetMaterialFile.EnsureNoReparsePoints(parent);
            LocalAssetMaterialFile.EnsureNoReparsePoints(staging);
            // If the move fails because another install already published the root, that copy is
            // accepted only when it validates to the same destination. Otherwise the IOException
            // is rethrown.
            try { Directory.Move(staging, destinationRoot); }
            catch (IOException) when (Directory.Exists(destinationRoot))
            {
                if (await Task.Run(() => TryReadInstalledFileSet(
                        destinationRoot, asset, grant, cancellationToken)
                        , cancellationToken).ConfigureAwait(false) != destination) throw;
            }
            // On success staging no longer exists, so the finally block finds nothing to delete.
            // After a failure it removes the partial download.
            return destination;
        }
        finally { DeleteMaterialStaging(parent, staging); }
    }

    /// <summary>
    /// Returns the installed material for a revision, or null. Null is returned when none is
    /// installed, or when an optional expected digest or size disagrees with the recorded receipt.
    /// An expected digest that is not valid SHA-256 also yields null. A null or empty digest skips
    /// the digest test, and a null size skips the size test.
    /// </summary>
    internal LocalAssetMaterial? TryGetInstalledMaterial(
        string assetId,
        int revision,
        string? expectedSha256 = null,
        long? expectedByteSize = null)
    {
        var material = TryReadInstalledMaterial(assetId, revision, out var receipt);
        if (material is null || receipt is null) return null;
        if (!string.IsNullOrEmpty(expectedSha256) &&
            (!InRefWebAssetStoreProtocol.IsSha256(expectedSha256) ||
             !string.Equals(expectedSha256, receipt.PackageSha256, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }
        if (expectedByteSize is { } byteSize && byteSize != receipt.PackageByteSize) return null;
        return material;
    }

    /// <summary>
    /// Thirty-two static single-slot semaphores, shared by every instance. A resumable download
    /// takes the slot chosen by the last character of its digest, so two downloads of the same
    /// digest never write at the same time.
    /// </summary>
    private static readonly SemaphoreSlim[] DownloadLocks =
        Enumerable.Range(0, 32).Select(_ => new SemaphoreSlim(1, 1)).ToArray();

    /// <summary>
    /// Streams a granted download into the given path while hashing it. The file ends up complete
    /// only if its length and SHA-256 both match the grant. Resumable grants are handed to
    /// DownloadResumableFileAsync.
    /// </summary>
    private async Task DownloadVerifiedFileAsync(
        AssetStoreDownloadGrant grant,
        string temporary,
        CancellationToken cancellationToken)
    {
        if (grant.Resumable)
        {
            await DownloadResumableFileAsync(grant, temporary, cancellationToken).ConfigureAwait(false);
            return;
        }
        // No authorization header is added; the grant URL alone is used for this request.
        using var request = new HttpRequestMessage(HttpMethod.Get, grant.DownloadUri);
        using var response = await _httpClient.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"The secure asset download returned HTTP {(int)response.StatusCode}.",
                null, response.StatusCode);
        // A Content-Length header is optional. When present, it must equal the granted size before
        // any bytes are written.
        if (response.Content.Headers.ContentLength is { } length &&
            length != grant.ByteSize)
        {
            throw new InvalidDataException("The downloaded asset length did not match its grant.");
        }
        // The digest header is optional here, unlike in the resumable path. When present, its
        // first value, trimmed, must match the grant in any case.
        if (response.Headers.TryGetValues("x-inref-sha256", out var digests) &&
            digests.FirstOrDefault() is { } header &&
            !string.Equals(header.Trim(), grant.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The download response digest did not match its grant.");
        }

        var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var input = source;
        // CreateNew makes the call fail if a file already exists at the path, instead of
        // overwriting it.
        await using var output = new FileStream(
            temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            bufferSize: 1_024 * 1_024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[1_024 * 1_024];
        long written = 0;
        // The byte count is checked after every read. An oversized body stops once it passes the
        // granted size, rather than after it has been fully written.
        while (await input.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false) is var read and > 0)
        {
            written += read;
            if (written > grant.ByteSize || written > MaximumAssetBytes)
                throw new InvalidDataException("The downloaded asset exceeded its declared size.");
            hasher.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        await output.FlushAsync(cancellationToken).ConfigureAwait(false);
        // Convert.ToHexString yields uppercase hex, hence the case-insensitive comparison with the
        // grant digest.
        var actualSha = Convert.ToHexString(hasher.GetHashAndReset());
        // A short body fails here: for example, 999 bytes written against a granted 1,000.
        if (written != grant.ByteSize || string.Equals(
                actualSha, grant.Sha256, StringComparison.OrdinalIgnoreCase) is false)
        {
            throw new InvalidDataException("The downloaded asset failed its length or SHA-256 integrity check.");
        }

    }

    /// <summary>
    /// Reports whether an existing file has the granted size and SHA-256. Reparse points count as a
    /// mismatch. IO and access errors also return false instead of throwing, so callers treat an
    /// unreadable file as not matching.
    /// </summary>
    private static async Task<bool> FileMatchesGrantAsync(
        string path, AssetStoreDownloadGrant grant, CancellationToken cancellationToken)
    {
        try
        {
            var info = new FileInfo(path);
            // The cheap length and attribute test runs before the whole file is hashed.
            if (info.Length != grant.ByteSize ||
                (info.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }
            await using var input = new FileStream(
                path, FileMode.Open, FileAccess.Read, FileShare.Read,
                bufferSize: 1_024 * 1_024, FileOptions.SequentialScan | FileOptions.Asynchronous);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[1_024 * 1_024];
            while (await input.ReadAsync(buffer.AsMemory(), cancellationToken)
                       .ConfigureAwait(false) is var read and > 0)
            {
                hasher.AppendData(buffer, 0, read);
            }
            var digest = Convert.ToHexString(hasher.GetHashAndReset());
            return string.Equals(digest, grant.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Turns a relative or absolute URL into an absolute URI on the configured origin. For example,
    /// /files/x resolves under the origin. An absolute URL whose scheme, host or port differs, or
    /// which carries user-info, throws.
    /// </summary>
    private Uri ResolveSameOrigin(string value, string field)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri))
            uri = new Uri(_storeOrigin, value);
        if (!string.Equals(uri.Scheme, _storeOrigin.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, _storeOrigin.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _storeOrigin.Port ||
            !string.IsNullOrEmpty(uri.UserInfo))
        {
            throw new InvalidDataException($"The Vault {field} is not on the configured InRef Vault origin.");
        }
        return uri;
    }

    /// <summary>
    /// Accepts a single file-name segment and returns it trimmed. It rejects empty or blank names,
    /// "." and "..", names over 180 characters, names containing invalid file-name or control
    /// characters, names with a trailing dot or space, and reserved device names.
    /// </summary>
    private static string ValidateLocalFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value) || value is "." or ".." ||
            value.Length > 180 || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
            value.Any(char.IsControl) || value.EndsWith('.') || value.EndsWith(' ') ||
            IsReservedWindowsName(value))
        {
            throw new InvalidDataException("Vault returned an unsafe asset file name.");
        }
        // Only leading whitespace can still be removed here, since trailing spaces were already
        // refused. GetMaterialArchiveTarget compares this result with its input, so a leading
        // space fails there.
        return value.Trim();
    }

    /// <summary>
    /// Decides by extension, case-insensitively, whether a file can serve as the installed entry
    /// for its kind. The .zip entries for models, materials and brushes matter only for file-set
    /// entry points, since DownloadAndInstallAsync routes a top-level .zip away before calling
    /// this.
    /// </summary>
    private static bool CanInstallFile(LocalAssetLibraryContentKind kind, string fileName)
    {
        var extension = Path.GetExtension(fileName);
        return kind switch
        {
            LocalAssetLibraryContentKind.Image => extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".jpg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".gif", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".bmp", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".tif", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".tiff", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".tga", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".targa", StringComparison.OrdinalIgnoreCase) ||
                new[] { ".psd", ".psb", ".exr", ".hdr", ".avif", ".heic", ".svg" }
                    .Contains(extension, StringComparer.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Video => extension.Equals(".mp4", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".m4v", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".webm", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".mov", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".wmv", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".avi", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".mkv", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".mpeg", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".mpg", StringComparison.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Audio => new[] { ".wav", ".mp3", ".wma", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".aif", ".aiff" }
                .Contains(extension, StringComparer.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Model => Model3DPreviewService.IsSupportedPath(fileName) ||
                new[] { ".blend", ".usd", ".usda", ".usdc", ".usdz", ".zip" }
                    .Contains(extension, StringComparer.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Material => new[] { ".inrefmaterial", ".sbsar", ".sbs", ".mtl", ".blend", ".zip" }
                .Contains(extension, StringComparer.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Brush => new[] { ".inrefbrush", ".abr", ".gbr", ".gih", ".brush", ".brushset", ".zip" }
                .Contains(extension, StringComparer.OrdinalIgnoreCase),
            LocalAssetLibraryContentKind.Font => extension.Equals(".otf", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ttf", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".ttc", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".woff", StringComparison.OrdinalIgnoreCase) ||
                extension.Equals(".woff2", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }

    /// <summary>
    /// Maps a content kind to its folder under the managed library root. Kinds not listed fall back
    /// to Other.
    /// </summary>
    private string GetManagedKindRoot(LocalAssetLibraryContentKind kind)
    {
        return Path.Combine(_managedLibraryRoot, kind switch
        {
            LocalAssetLibraryContentKind.Image => "Images",
            LocalAssetLibraryContentKind.Video => "Videos",
            LocalAssetLibraryContentKind.Model => "Models",
            LocalAssetLibraryContentKind.Material => "Materials",
            LocalAssetLibraryContentKind.Font => "Fonts",
            LocalAssetLibraryContentKind.Brush => "Brushes",
            LocalAssetLibraryContentKind.Audio => "Audio",
            _ => "Other"
        });
    }

    /// <summary>
    /// True when the candidate lies at or under root after both are made absolute.
    /// </summary>
    private static bool IsContainedBy(string root, string candidate)
    {
        // For example, root C:\lib\Images\InRefVault with candidate C:\lib\Images\Other gives
        // ..\Other and is rejected. A candidate on another drive gives a rooted relative path and
        // is rejected too.
        var relative = Path.GetRelativePath(Path.GetFullPath(root), Path.GetFullPath(candidate));
        return !Path.IsPathRooted(relative) && relative != ".." &&
            !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Tests the part before the first dot against the Windows device names. For example, com1.txt
    /// gives COM1 and matches, while COM0 and COM10 do not.
    /// </summary>
    private static bool IsReservedWindowsName(string fileName)
    {
        var name = fileName.Split('.')[0];
        return name.Equals("CON", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("AUX", StringComparison.OrdinalIgnoreCase) ||
               name.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
               (name.Length == 4 &&
                (name.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ||
                 name.StartsWith("LPT", StringComparison.OrdinalIgnoreCase)) &&
                name[3] is >= '1' and <= '9');
    }

    /// <summary>
    /// Builds the absolute revision directory &lt;library&gt;/&lt;Kind&gt;/InRefVault/&lt;escaped
    /// id&gt;/r&lt;revision&gt;. The id is percent-escaped into a single segment. Ids that escape
    /// to more than 160 characters, to dots, or to a device name are replaced by a hash-based name.
    /// </summary>
    private string GetAssetRevisionRoot(LocalAssetLibraryContentKind kind, string assetId, int revision)
    {
        InRefWebAssetStoreProtocol.ValidateTarget("asset", assetId);
        // For example, the id "abc def" becomes abc%20def, so slashes and other separators cannot
        // create extra path levels.
        var escaped = Uri.EscapeDataString(assetId);
        if (escaped.Length > 160 || escaped is "." or ".." ||
            escaped.EndsWith('.') || IsReservedWindowsName(escaped))
        {
            // The replacement segment is "asset-" plus 64 lowercase hex characters of the id's
            // UTF-8 SHA-256, so the same id always maps to the same folder.
            escaped = "asset-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(assetId))).ToLowerInvariant();
        }
        // The revision number is formatted with the invariant culture, so folder names do not vary
        // with locale.
        var base_ = Path.GetFullPath(Path.Combine(GetManagedKindRoot(kind), "InRefVault"));
        var path = Path.GetFullPath(Path.Combine(base_, escaped, $"r{revision.ToString(CultureInfo.InvariantCulture)}"));
        if (!IsContainedBy(base_, path)) throw new InvalidDataException("The Vault cache path is invalid.");
        return path;
    }

    /// <summary>
    /// Writes the receipt for a single-file install. It lists that one file with the grant's size
    /// and digest and names it as the entry point. Catalogue metadata is stored alongside.
    /// AssetKindName throws for kinds it does not name.
    /// </summary>
    private static async Task WriteOriginalReceiptAsync(
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        string root,
        CancellationToken cancellationToken)
    {
        var receipt = new AssetInstallReceipt(
            1, asset.Id, asset.Revision, grant.Sha256, grant.ByteSize, grant.FileName,
            new[] { new InstalledAssetFile(grant.FileName, grant.ByteSize, grant.Sha256) })
        {
            Metadata = new AssetMetadataSnapshot(
                AssetKindName(asset.Kind),
                asset.Title,
                asset.Description,
                asset.Creator,
                asset.LicenceLabel,
                asset.Tags.ToArray())
        };
        await File.WriteAllBytesAsync(
            Path.Combine(root, AssetReceiptFileName),
            JsonSerializer.SerializeToUtf8Bytes(receipt), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Installs a ZIP delivery as a verified file set and returns the full path of its entry point.
    /// An existing install is reused when it validates. For materials, an installed material whose
    /// receipt matches the grant is also accepted. Any other occupant of the revision root blocks
    /// the install. Otherwise the ZIP is downloaded and extracted in staging, and only the content
    /// subfolder is published.
    /// </summary>
    private async Task<string> DownloadAndInstallFileSetAsync(
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        CancellationToken cancellationToken)
    {
        var destination = GetAssetRevisionRoot(asset.Kind, asset.Id, asset.Revision);
        var parent = Path.GetDirectoryName(destination)!;
        EnsureMaterialDirectory(parent);
        // The check runs on the thread pool because validating an existing install reads files
        // synchronously.
        var existing = await Task.Run(
            () => TryReadInstalledFileSet(destination, asset, grant, cancellationToken),
            cancellationToken).ConfigureAwait(false);
        if (existing is not null) return existing;
        // Materials get a second chance: an installed material whose receipt records this grant's
        // digest and size is returned instead of failing.
        if (asset.Kind == LocalAssetLibraryContentKind.Material)
        {
            var material = await Task.Run(() => TryGetInstalledMaterial(
                asset.Id, asset.Revision, grant.Sha256, grant.ByteSize),
                cancellationToken).ConfigureAwait(false);
            if (material is not null) return material.SourceManifestPath;
        }
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new InvalidDataException("The installed Vault files do not match this immutable release. Their existing copy has been preserved.");
        var staging = Path.Combine(parent, $".r{asset.Revision}.{Guid.NewGuid():N}.installing");
        EnsureMaterialDirectory(staging);
        try
        {
            // The downloaded archive stays in staging and is never published. Only the content
            // folder beside it is moved.
            var archivePath = Path.Combine(staging, "download.zip");
            await DownloadVerifiedFileAsync(grant, archivePath, cancellationToken).ConfigureAwait(false);
            var content = Path.Combine(staging, "content");
            // Extraction also runs on the thread pool, because ZipArchive I/O here is synchronous.
            var receipt = await Task.Run(
                () => ExtractAssetFileSet(
                    archivePath, content, asset, grant, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            await File.WriteAllBytesAsync(
                Path.Combine(content, AssetReceiptFileName),
                JsonSerializer.SerializeToUtf8Bytes(receipt), cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            LocalAssetMaterialFile.EnsureNoReparsePoints(parent);
            LocalAssetMaterialFile.EnsureNoReparsePoints(content);
            // After a lost race, the existing revision is returned only if it validates; otherwise
            // the install fails with a message. Unlike the single-file path, this path does not
            // rethrow the original IOException.
            try { Directory.Move(content, destination); }
            catch (IOException) when (Directory.Exists(destination))
            {
                return TryReadInstalledFileSet(destination, asset, grant, cancellationToken)
                    ?? throw new InvalidDataException("A different installation already occupies this release.");
            }
            // Converts the receipt's forward-slash entry point into a full path under the
            // published directory.
            return GetMaterialArchiveTarget(destination, receipt.EntryPoint, false);
        }
        finally { DeleteMaterialStaging(parent, staging); }
    }

    /// <summary>
    /// Extracts and verifies a file-set ZIP into content and returns the receipt to publish. A ZIP
    /// without inref-asset.json is accepted only for materials of at most 768 MiB, and is extracted
    /// as a bare material archive. Otherwise the manifest must declare exactly the requested
    /// release. Every file is checked against its declared size and SHA-256, the ownership and
    /// licence links must be consistent, and brush or material entry points get format-specific
    /// checks.
    /// </summary>
    private static AssetInstallReceipt ExtractAssetFileSet(
        string archivePath,
        string content,
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        CancellationToken cancellationToken)
    {
        EnsureMaterialDirectory(content);
        using var archive = ZipFile.OpenRead(archivePath);
        var entryCount = archive.Entries.Count;
        // For example, 16,384 declared files plus the manifest gives 16,385 entries, the most
        // allowed. An empty ZIP fails.
        if (entryCount is < 1 or > MaximumFileSetEntries + 1)
            throw new InvalidDataException("The Vault ZIP entry count exceeds the supported limit.");
        // Keys ignore case, so a.png and A.png in one ZIP count as colliding paths.
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var directory = entry.FullName.EndsWith('/');
            // Every entry name is validated for safe segments and containment, even entries that
            // are never extracted.
            GetMaterialArchiveTarget(content, entry.FullName, directory);
            // The upper 16 bits of ExternalAttributes carry a Unix mode. 0xF000 isolates its
            // file-type bits. 0x4000 marks a directory and 0x8000 a regular file. A type of 0
            // means none was recorded and is allowed. The low bit 0x400 is the Windows
            // reparse-point attribute.
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            const int regularFileMode = 0x8000;
            const int directoryMode = 0x4000;
            const int reparsePointAttribute = 0x400;
            if (((entry.ExternalAttributes & reparsePointAttribute) != 0) ||
                (mode != 0 && mode != (directory ? directoryMode : regularFileMode)) ||
                !entries.TryAdd(entry.FullName, entry))
            {
                throw new InvalidDataException("The Vault ZIP contains links, unsupported entries, or colliding paths.");
            }
        }

        // The lookup ignores case, so INREF-ASSET.JSON also counts as the manifest.
        if (!entries.TryGetValue(AssetManifestFileName, out var manifestEntry))
        {
            // The 768 MiB check on the whole package matches the extraction limit of bare material
            // archives.
            if (asset.Kind != LocalAssetLibraryContentKind.Material || grant.ByteSize > 768L * 1_048_576)
                throw new InvalidDataException("The Vault file set has no supported asset manifest.");
            var extractedEntry = ExtractMaterialArchive(archivePath, content, cancellationToken);
            WriteMaterialReceipt(asset, grant, content, extractedEntry);
            // The file list is built after WriteMaterialReceipt, so the material receipt appears
            // among the listed files.
            var extractedFiles = Directory.EnumerateFiles(
                content, "*", SearchOption.AllDirectories)
                .Select(path => DescribeInstalledFile(content, path)).ToArray();
            return new AssetInstallReceipt(
                1, asset.Id, asset.Revision, grant.Sha256, grant.ByteSize, extractedEntry, extractedFiles);
        }
        // Length is the uncompressed size recorded in the archive, limited to 8 MiB before any
        // allocation.
        var manifestLength = manifestEntry.Length;
        if (manifestLength <= 0 || manifestLength > 8L * 1_048_576)
            throw new InvalidDataException("The Vault package manifest exceeds its size limit.");
        byte[] manifestBytes;
        using (var manifestStream = manifestEntry.Open())
        {
            // The cast is within range, because the length was just limited to 8 MiB.
            manifestBytes = new byte[(int)manifestEntry.Length];
            manifestStream.ReadExactly(manifestBytes);
            // After exactly Length bytes the stream must be at its end. Extra inflated data means
            // the recorded size understated the manifest.
            if (manifestStream.ReadByte() != -1)
                throw new InvalidDataException("The manifest expanded beyond its declared size.");
        }
        using var manifestDocument = InRefWebAssetStoreProtocol.ParseJson(
            manifestBytes, "asset package manifest");
        // JsonDocument accepts repeated property names, so they are rejected explicitly before any
        // value is read.
        RejectDuplicateProperties(manifestDocument.RootElement);
        var root = InRefWebAssetStoreProtocol.RequireObject(
            manifestDocument.RootElement, "asset package manifest");
        // Only schema 1 is read. minimumReaderVersion must be 1, format must be
        // inref-asset-package, and requiredFeatures must be an empty array; anything else is
        // treated as needing a newer reader.
        if (InRefWebAssetStoreProtocol.ReadInt(root, "schemaVersion") != 1 ||
            InRefWebAssetStoreProtocol.ReadPositiveInt(root, "minimumReaderVersion", 1) != 1 ||
            InRefWebAssetStoreProtocol.ReadString(root, "format", 80) != "inref-asset-package" ||
            InRefWebAssetStoreProtocol.RequireArray(root, "requiredFeatures").GetArrayLength() != 0)
        {
            throw new InvalidDataException("This Vault package requires a newer reader.");
        }
        // packageId and the top-level revision are read only so that missing or out-of-range
        // values fail. Their values are not used.
        InRefWebAssetStoreProtocol.ReadString(root, "packageId", 200);
        InRefWebAssetStoreProtocol.ReadPositiveInt(root, "revision", 1_000_000);
        var assets = InRefWebAssetStoreProtocol.RequireArray(root, "assets");
        // An individual purchase must describe exactly one release, which is then matched to the
        // catalogue id, revision and kind name.
        if (assets.GetArrayLength() != 1)
            throw new InvalidDataException("An individual asset delivery must contain exactly its requested release.");
        var release = InRefWebAssetStoreProtocol.RequireObject(assets[0], "asset release");
        if (InRefWebAssetStoreProtocol.ReadString(release, "id", 200) != asset.Id ||
            InRefWebAssetStoreProtocol.ReadPositiveInt(release, "revision", 1_000_000) != asset.Revision ||
            InRefWebAssetStoreProtocol.ReadString(release, "kind", 32) != AssetKindName(asset.Kind))
        {
            throw new InvalidDataException("The file set does not contain the purchased asset release.");
        }
        // entryPoint, files and dependencies hold file ids, not paths. They are resolved through
        // the declared map after all files are extracted.
        var entryPoint = InRefWebAssetStoreProtocol.ReadString(release, "entryPoint", 200);
        var ownedFileIds = InRefWebAssetStoreProtocol.ReadStringArray(release, "files", MaximumFileSetEntries, 200);
        var dependencyIds = InRefWebAssetStoreProtocol.ReadStringArray(
            release, "dependencies", MaximumFileSetEntries, 200);
        // The top-level files array lists every payload. Each entry has an id, a path, an
        // exportPath, a role, a size and a SHA-256.
        var directFiles = InRefWebAssetStoreProtocol.RequireArray(root, "files");
        var fileCount = directFiles.GetArrayLength();
        if (fileCount is < 1 or > MaximumFileSetEntries)
            throw new InvalidDataException("The asset manifest file count exceeds the supported limit.");
        var declared = new Dictionary<string, InstalledAssetFile>(StringComparer.Ordinal);
        var declaredRoles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Seeding the set with the three reserved names stops a payload from being exported over
        // the manifest or either receipt. Add failing also rejects two files with the same export
        // path, whatever their case.
        var allowedManifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            AssetManifestFileName,
            AssetReceiptFileName,
            MaterialReceiptFileName
        };
        // The running total starts at the manifest size and must stay within 8 GiB. checked turns
        // an overflow into an exception instead of a wrap.
        var totalExpanded = manifestLength;
        foreach (var fileElement in directFiles.EnumerateArray())
        {
            var file = InRefWebAssetStoreProtocol.RequireObject(fileElement, "asset file");
            var fileId = InRefWebAssetStoreProtocol.ReadString(file, "id", 200);
            // The path field is only validated. Extraction uses exportPath, which must also name
            // an existing ZIP entry.
            GetMaterialArchiveTarget(
                content, InRefWebAssetStoreProtocol.ReadString(file, "path", 512), false);
            var exportPath = InRefWebAssetStoreProtocol.ReadString(file, "exportPath", 512);
            var targetPath = GetMaterialArchiveTarget(content, exportPath, false);
            var role = InRefWebAssetStoreProtocol.ReadString(file, "role", 32);
            // Only the roles original, dependency, preview and licence are accepted.
            if (role is not ("original" or "dependency" or "preview" or "licence"))
                throw new InvalidDataException("The asset file has an unsupported role.");
            InRefWebAssetStoreProtocol.ReadString(file, "mimeType", 200);
            var byteSize = InRefWebAssetStoreProtocol.ReadNonNegativeLong(
                file, "byteSize", 4L * 1_024 * 1_024 * 1_024);
            var sha = InRefWebAssetStoreProtocol.ReadString(file, "sha256", 64);
            totalExpanded = checked(totalExpanded + byteSize);
            // One combined test per file: valid digest, size total within 8 GiB, a unique export
            // path, a unique id, an archive entry present at the export path, and an entry length
            // equal to the declared byteSize.
            if (!InRefWebAssetStoreProtocol.IsSha256(sha) ||
                totalExpanded > 8L * 1_024 * 1_024 * 1_024 ||
                !allowedManifestPaths.Add(exportPath) ||
                !declared.TryAdd(fileId, new InstalledAssetFile(exportPath, byteSize, sha)) ||
                !entries.TryGetValue(exportPath, out var entry) ||
                entry.Length != byteSize) throw new InvalidDataException("The asset files are incomplete, colliding, or exceed their verified size limits.");
            declaredRoles.Add(fileId, role);
            // Parent folders are created through the reparse-checked helper before the file is
            // opened with CreateNew.
            EnsureMaterialDirectory(Path.GetDirectoryName(targetPath)!);
            using var input = entry.Open();
            using var output = new FileStream(targetPath, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[128 * 1_024];
            long written = 0;
            int read;
            // Bytes are counted as they inflate, so an entry that expands past byteSize stops
            // before more is written. A zero-byte file skips the loop and is checked against the
            // digest of empty input.
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                written += read;
                if (written > byteSize)
                    throw new InvalidDataException("An asset file expanded beyond its declared size.");
                hasher.AppendData(buffer, 0, read);
                output.Write(buffer, 0, read);
            }
            // The count and the SHA-256 must both match the declaration for every role, not only
            // originals.
            if (written != byteSize || !string.Equals(
                    Convert.ToHexString(hasher.GetHashAndReset()), sha, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("An asset original failed SHA-256 verification.");
        }
        // The entry point must be a declared id owned by the release with role original. Owned ids
        // must be unique. Every owned and dependency id must be declared, and every dependency
        // must also be owned. Every original or dependency file must be owned, and the entry file
        // must be installable for the kind. For example, a dependency id that is declared but
        // missing from files fails here.
        if (!declared.TryGetValue(entryPoint, out var entryFile) ||
            !ownedFileIds.Contains(entryPoint, StringComparer.Ordinal) ||
            declaredRoles.GetValueOrDefault(entryPoint) != "original" ||
            ownedFileIds.Distinct(StringComparer.Ordinal).Count() != ownedFileIds.Count ||
            ownedFileIds.Concat(dependencyIds).Any(id => !declared.ContainsKey(id)) ||
            dependencyIds.Any(id => !ownedFileIds.Contains(id, StringComparer.Ordinal)) ||
            declaredRoles.Any(pair => (pair.Value is "original" or "dependency") &&
                !ownedFileIds.Contains(pair.Key, StringComparer.Ordinal)) ||
            !CanInstallFile(asset.Kind, entryFile.Path))
        {
            throw new InvalidDataException("The asset entry point or required companions are invalid.");
        }
        // Paths are compared with exact case here, so an entry whose name differs in case from its
        // declared exportPath counts as undeclared.
        var payloadPaths = declared.Values.Select(file => file.Path).ToHashSet(StringComparer.Ordinal);
        // Every ZIP entry other than the manifest must be a declared payload. Directory entries
        // such as maps/ are never declared, so a ZIP that lists them fails here.
        if (entries.Keys.Any(path => path != AssetManifestFileName && !payloadPaths.Contains(path)))
            throw new InvalidDataException("The Vault ZIP contains undeclared payloads.");
        // Licence ids must be unique. A licence's optional fileId must name a declared file, and
        // the release's optional licenceId must name a listed licence.
        var licences = new HashSet<string>(StringComparer.Ordinal);
        var licencesElement = InRefWebAssetStoreProtocol.RequireArray(root, "licences");
        foreach (var licenceElement in licencesElement.EnumerateArray())
        {
            if (!licences.Add(InRefWebAssetStoreProtocol.ReadString(licenceElement, "id", 200)))
                throw new InvalidDataException("The package contains duplicate licences.");
            var licenceFileId = InRefWebAssetStoreProtocol.ReadOptionalString(
                licenceElement, "fileId", 200);
            if (licenceFileId.Length > 0 && !declared.ContainsKey(licenceFileId))
                throw new InvalidDataException("The package licence file is missing.");
        }
        var licenceId = InRefWebAssetStoreProtocol.ReadOptionalString(release, "licenceId", 200);
        if (licenceId.Length > 0 && !licences.Contains(licenceId))
            throw new InvalidDataException("The asset licence is missing.");
        // The original manifest bytes are kept beside the payload and recorded in the receipt with
        // their own hash.
        File.WriteAllBytes(
            Path.Combine(content, AssetManifestFileName), manifestBytes);
        var installedFiles = declared.Values.ToList();
        installedFiles.Add(DescribeInstalledFile(content, Path.Combine(content, AssetManifestFileName)));
        // Brush presets may reference tip and thumbnail images. Each referenced image must be one
        // of the declared payloads.
        if (asset.Kind == LocalAssetLibraryContentKind.Brush &&
            Path.GetExtension(entryFile.Path).Equals(".inrefbrush", StringComparison.OrdinalIgnoreCase))
        {
            if (!LocalAssetBrushFile.TryRead(
                    Path.Combine(content, entryFile.Path), out var brushInfo, out var brushError))
                throw new InvalidDataException($"The downloaded brush is invalid: {brushError}");
            foreach (var sourcePath in new[] { brushInfo.Preset.TipSourcePath, brushInfo.Preset.ThumbnailSourcePath })
            {
                if (!string.IsNullOrWhiteSpace(sourcePath))
                {
                    // The path is turned into a forward-slash path relative to content, so it
                    // compares with the manifest's exportPath values.
                    var relative = Path.GetRelativePath(content, sourcePath).Replace('\\', '/');
                    if (!payloadPaths.Contains(relative))
                        throw new InvalidDataException("The downloaded brush references an undeclared tip or thumbnail.");
                }
            }
        }
        // A native material manifest must hash every map, and every companion path must resolve to
        // a declared file. After that a material receipt is written and listed with the installed
        // files.
        if (asset.Kind == LocalAssetLibraryContentKind.Material &&
            Path.GetExtension(entryFile.Path).Equals(".inrefmaterial", StringComparison.OrdinalIgnoreCase))
        {
            var material = LocalAssetMaterialFile.Load(Path.Combine(content, entryFile.Path), cancellationToken);
            RequireHashedMaterialMaps(material);
            if (material.CompanionPaths.Any(path => !declared.Values.Any(
                    file => string.Equals(Path.GetFullPath(Path.Combine(content, file.Path)), path, StringComparison.OrdinalIgnoreCase))))
                throw new InvalidDataException("The material references an undeclared companion.");
            WriteMaterialReceipt(asset, grant, content, entryFile.Path);
            installedFiles.Add(DescribeInstalledFile(
                content, Path.Combine(content, MaterialReceiptFileName)));
        }
        return new AssetInstallReceipt(1, asset.Id, asset.Revision, grant.Sha256,
            grant.ByteSize, entryFile.Path, installedFiles.ToArray());
    }

    /// <summary>
    /// Writes the material receipt into content. It records the package digest and size, the
    /// manifest path relative to content, and the manifest's own SHA-256.
    /// </summary>
    private static void WriteMaterialReceipt(
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        string content,
        string path)
    {
        File.WriteAllBytes(Path.Combine(content, MaterialReceiptFileName), JsonSerializer.SerializeToUtf8Bytes(
            new MaterialInstallReceipt(
                1, asset.Id, asset.Revision, grant.Sha256, grant.ByteSize, path,
                HashMaterialManifest(Path.Combine(content, path)))));
    }

    /// <summary>
    /// Describes a file on disk by its forward-slash path relative to root, its length and its
    /// lowercase SHA-256.
    /// </summary>
    private static InstalledAssetFile DescribeInstalledFile(string root, string path)
    {
        using var input = File.OpenRead(path);
        return new InstalledAssetFile(
            Path.GetRelativePath(root, path).Replace('\\', '/'),
            input.Length,
            Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant());
    }

    /// <summary>
    /// Walks the whole JSON tree, objects and arrays, and throws on the first object with a
    /// repeated property name. For example, {"a":1,"a":2} fails at any depth. Names are compared
    /// with exact case.
    /// </summary>
    private static void RejectDuplicateProperties(JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw new InvalidDataException("The package manifest contains duplicate properties.");
                RejectDuplicateProperties(property.Value);
            }
        }
        else if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) RejectDuplicateProperties(child);
        }
    }

    /// <summary>
    /// Gives the lowercase kind name used in manifests and receipts. Kinds outside the seven listed
    /// throw.
    /// </summary>
    private static string AssetKindName(LocalAssetLibraryContentKind kind)
    {
        return kind switch
        {
            LocalAssetLibraryContentKind.Image => "image",
            LocalAssetLibraryContentKind.Model => "model",
            LocalAssetLibraryContentKind.Material => "material",
            LocalAssetLibraryContentKind.Video => "video",
            LocalAssetLibraryContentKind.Brush => "brush",
            LocalAssetLibraryContentKind.Font => "font",
            LocalAssetLibraryContentKind.Audio => "audio",
            _ => throw new InvalidDataException("Unsupported package asset kind.")
        };
    }

    /// <summary>
    /// Installs a bare material ZIP under the material revision root and returns the full manifest
    /// path. An existing install whose receipt matches the grant's digest and size is reused. A ZIP
    /// larger than 768 MiB is refused before any download.
    /// </summary>
    private async Task<string> DownloadAndInstallMaterialAsync(
        InRefWebAssetStoreProvider.CatalogAssetRecord asset,
        AssetStoreDownloadGrant grant,
        CancellationToken cancellationToken)
    {
        if (grant.ByteSize > 768L * 1_048_576)
            throw new InvalidDataException("The Vault material ZIP exceeds the 768 MB bundle limit.");
        // Reading the existing install runs on the thread pool because it touches the file system
        // synchronously.
        var cachedMaterial = await Task.Run(() =>
        {
            var material = TryReadInstalledMaterial(asset.Id, asset.Revision, out var receipt);
            return material is not null && ReceiptMatchesGrant(receipt!, grant) ? material : null;
        }, cancellationToken).ConfigureAwait(false);
        if (cachedMaterial is not null) return cachedMaterial.SourceManifestPath;
        // Any other file or folder at the revision root blocks the install, so a copy that differs
        // is never overwritten.
        var destination = GetMaterialRevisionRoot(asset.Id, asset.Revision);
        var parent = Path.GetDirectoryName(destination)!;
        EnsureMaterialDirectory(parent);
        if (Directory.Exists(destination) || File.Exists(destination))
            throw new InvalidDataException("The cached Vault material does not match this revision. Remove its local copy before downloading it again.");
        // Revision 5 gives a name such as .r5.<32 hex>.installing beside the revision root.
        var staging = Path.Combine(
            parent,
            $".r{asset.Revision.ToString(CultureInfo.InvariantCulture)}.{Guid.NewGuid():N}.installing");
        EnsureMaterialDirectory(staging);
        try
        {
            var archive = Path.Combine(staging, "download.zip");
            await DownloadVerifiedFileAsync(grant, archive, cancellationToken).ConfigureAwait(false);
            var content = Path.Combine(staging, "content");
            var entryPath = await Task.Run(
                () => ExtractMaterialArchive(archive, content, cancellationToken),
                cancellationToken).ConfigureAwait(false);
            // The manifest hash is taken after extraction and kept in the receipt alongside the
            // package digest.
            var receipt = new MaterialInstallReceipt(
                1, asset.Id, asset.Revision, grant.Sha256, grant.ByteSize, entryPath,
                HashMaterialManifest(Path.Combine(content, entryPath)));
            await File.WriteAllBytesAsync(
                Path.Combine(content, MaterialReceiptFileName),
                JsonSerializer.SerializeToUtf8Bytes(receipt),
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();

            // Publish only on the same volume after every companion and the
            // receipt are written. Directory.Move fails if another delivery
            // published the same immutable release first; in that case the
            // existing copy is trusted only after validating it.
            LocalAssetMaterialFile.EnsureNoReparsePoints(parent);
            LocalAssetMaterialFile.EnsureNoReparsePoints(content);
            try { Directory.Move(content, destination); }
            catch (IOException) when (Directory.Exists(destination))
            {
                var existing = TryReadInstalledMaterial(asset.Id, asset.Revision, out var existingReceipt);
                if (existing is null || !ReceiptMatchesGrant(existingReceipt!, grant)) throw;
                return existing.SourceManifestPath;
            }
            return Path.Combine(destination, entryPath);
        }
        finally { DeleteMaterialStaging(parent, staging); }
    }

    /// <summary>
    /// Extracts a material ZIP holding one .inrefmaterial manifest plus PNG or TGA maps into
    /// contentRoot. It returns the manifest path relative to contentRoot with forward slashes, for
    /// example wood/wood.inrefmaterial. The extracted files must be exactly the manifest plus the
    /// companions it references.
    /// </summary>
    private static string ExtractMaterialArchive(
        string archivePath,
        string contentRoot,
        CancellationToken cancellationToken)
    {
        EnsureMaterialDirectory(contentRoot);
        using var archive = ZipFile.OpenRead(archivePath);
        // At most 64 entries, counting directory entries. An empty archive is refused.
        if (archive.Entries.Count is < 1 or > MaximumMaterialArchiveEntries)
            throw new InvalidDataException("The Vault material ZIP contains too many entries.");
        // expected holds every target path, folders included, and catches duplicates ignoring
        // case. extracted holds only written files and is compared with the manifest at the end.
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var extracted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string? manifestPath = null;
        long totalExpanded = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var isDirectory = entry.FullName.EndsWith("/", StringComparison.Ordinal);
            var mode = (entry.ExternalAttributes >> 16) & 0xF000;
            const int directoryMode = 0x4000;
            const int regularFileMode = 0x8000;
            const int reparsePointAttribute = 0x400;
            if ((entry.ExternalAttributes & reparsePointAttribute) != 0 ||
                (mode != 0 && mode != (isDirectory ? directoryMode : regularFileMode)))
            {
                throw new InvalidDataException("The Vault material ZIP contains a link or unsupported entry type.");
            }
            // The target is a full path under contentRoot. A trailing slash on a directory entry
            // is removed before resolving.
            var target = GetMaterialArchiveTarget(contentRoot, entry.FullName, isDirectory);
            if (!expected.Add(target))
                throw new InvalidDataException("The Vault material ZIP contains duplicate paths.");
            if (isDirectory)
            {
                // A directory entry may not carry data. It only creates its folder.
                if (entry.Length != 0) throw new InvalidDataException("A material ZIP directory contains file data.");
                EnsureMaterialDirectory(target);
                continue;
            }
            // Only .inrefmaterial, .png and .tga files are extracted. Anything else, including a
            // .json, stops extraction.
            var extension = Path.GetExtension(target);
            var isManifest = extension.Equals(".inrefmaterial", StringComparison.OrdinalIgnoreCase);
            if (!isManifest && !extension.Equals(".png", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".tga", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The Vault material ZIP may contain only its manifest and PNG or TGA maps.");
            if (isManifest)
            {
                if (manifestPath is not null)
                    throw new InvalidDataException("The Vault material ZIP contains multiple manifests.");
                manifestPath = target;
            }
            // The manifest may be up to 256 KiB and each map up to 256 MiB. Zero-length files are
            // refused.
            var maximum = isManifest ? 256L * 1_024 : 256L * 1_048_576;
            if (entry.Length <= 0 || entry.Length > maximum)
                throw new InvalidDataException("A Vault material ZIP entry exceeds its size limit.");
            // The running total of recorded sizes must stay within 768 MiB. For example, three 256
            // MiB maps reach the limit exactly, and a manifest on top of them exceeds it.
            totalExpanded = checked(totalExpanded + entry.Length);
            if (totalExpanded > 768L * 1_048_576)
                throw new InvalidDataException("The extracted Vault material exceeds the 768 MB bundle limit.");
            EnsureMaterialDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.Open();
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[128 * 1_024];
            long written = 0;
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                written += read;
                // Inflated bytes are checked against both the recorded length and the per-type
                // limit, so a lying header stops the copy early.
                if (written > entry.Length || written > maximum)
                    throw new InvalidDataException("A Vault material ZIP entry expanded beyond its declared size.");
                output.Write(buffer, 0, read);
            }
            // Fewer bytes than recorded means the entry was truncated.
            if (written != entry.Length)
                throw new InvalidDataException("A Vault material ZIP entry is truncated.");
            extracted.Add(target);
        }
        if (manifestPath is null)
            throw new InvalidDataException("The Vault material ZIP has no material manifest.");
        var material = LocalAssetMaterialFile.Load(manifestPath, cancellationToken);
        RequireHashedMaterialMaps(material);
        // Set equality works in both directions: no extracted file is unreferenced, and no
        // referenced companion is missing.
        var validated = extracted.SetEquals(material.CompanionPaths.Append(material.SourceManifestPath));
        if (!validated)
            throw new InvalidDataException("The Vault material ZIP contains files not referenced by its manifest.");
        // Backslashes are replaced so the stored path is the same on every platform.
        return Path.GetRelativePath(contentRoot, manifestPath).Replace('\\', '/');
    }

    /// <summary>
    /// Every companion path of the material must have a matching validated map entry, compared
    /// ignoring case.
    /// </summary>
    private static void RequireHashedMaterialMaps(LocalAssetMaterial material)
    {
        if (!material.CompanionPaths.All(path => material.ValidatedMapAssets.Any(
                map => string.Equals(map.Path, path, StringComparison.OrdinalIgnoreCase))))
            throw new InvalidDataException("Every downloaded material map requires a verified SHA-256 digest.");
    }

    /// <summary>
    /// Builds &lt;library&gt;/Materials/InRefVault/&lt;escaped id&gt;/r&lt;revision&gt;. It uses
    /// the same segment rules as GetAssetRevisionRoot and also checks the revision range.
    /// </summary>
    private string GetMaterialRevisionRoot(string assetId, int revision)
    {
        InRefWebAssetStoreProtocol.ValidateTarget("asset", assetId);
        if (revision is < 1 or > 1_000_000)
            throw new ArgumentOutOfRangeException(nameof(revision));
        var segment = Uri.EscapeDataString(assetId);
        if (segment.Length > 160 || segment is "." or ".." ||
            segment.EndsWith('.') || IsReservedWindowsName(segment))
        {
            segment = "asset-" + Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes(assetId))).ToLowerInvariant();
        }
        var managedRoot = Path.GetFullPath(Path.Combine(
            GetManagedKindRoot(LocalAssetLibraryContentKind.Material), "InRefVault"));
        var materialRoot = Path.GetFullPath(Path.Combine(
            managedRoot, segment,
            $"r{revision.ToString(CultureInfo.InvariantCulture)}"));
        if (!IsContainedBy(managedRoot, materialRoot))
            throw new InvalidDataException("The Vault material cache path is invalid.");
        return materialRoot;
    }

    /// <summary>
    /// Turns a ZIP or manifest path into a full path under root, for files or for directory entries
    /// ending in a slash. Backslashes, a leading slash, rooted paths and names over 512 characters
    /// are refused before any segment is examined.
    /// </summary>
    private static string GetMaterialArchiveTarget(
        string root, string entryName, bool directory)
    {
        if (string.IsNullOrWhiteSpace(entryName) || entryName.Length > 512 ||
            entryName.Contains('\\') || entryName.StartsWith('/') || Path.IsPathRooted(entryName))
        {
            throw new InvalidDataException("The Vault material ZIP has an invalid relative path.");
        }
        // The trailing slash of a directory entry is removed first, so maps/ is checked as the
        // single segment maps.
        foreach (var part in (directory ? entryName[..^1] : entryName).Split('/'))
        {
            // Each segment must be non-empty and pass ValidateLocalFileName unchanged. For
            // example, maps//a.png fails on its empty segment, a/../b fails on "..", and " a.png"
            // fails because trimming would change it.
            if (part.Length == 0 || part is "." or ".." || part.EndsWith('.') || part.EndsWith(' ') ||
                !string.Equals(ValidateLocalFileName(part), part, StringComparison.Ordinal))
            {
                throw new InvalidDataException("The Vault material ZIP contains an unsafe path segment.");
            }
        }
        // The final containment test still guards the path after the separators are translated for
        // the platform.
        var combined = Path.GetFullPath(Path.Combine(root, (directory ? entryName[..^1] : entryName).Replace('/', Path.DirectorySeparatorChar)));
        if (!IsContainedBy(root, combined))
            throw new InvalidDataException("The Vault material ZIP escaped its staging directory.");
        return combined;
    }

    /// <summary>
    /// Returns the uppercase hex SHA-256 of a material manifest no larger than 256 KiB. Empty or
    /// larger files throw.
    /// </summary>
    private static string HashMaterialManifest(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length <= 0 || stream.Length > 256L * 1_024)
            throw new InvalidDataException("The downloaded material manifest exceeds its size limit.");
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A receipt matches when both the package size and the digest, compared ignoring case, equal
    /// the grant.
    /// </summary>
    private static bool ReceiptMatchesGrant(MaterialInstallReceipt receipt, AssetStoreDownloadGrant grant)
    {
        return receipt.PackageByteSize == grant.ByteSize &&
            string.Equals(receipt.PackageSha256, grant.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Creates a directory and every missing parent, checking for reparse points before and after.
    /// For example, if only &lt;library&gt;/Materials exists, that folder is checked first, then
    /// the full path is created and checked. A path with no existing ancestor throws.
    /// </summary>
    private static void EnsureMaterialDirectory(string path)
    {
        var firstMissing = Path.GetFullPath(path);
        // GetDirectoryName returns null once it passes the root, which ends the climb with an
        // exception.
        while (!Directory.Exists(firstMissing))
        {
            firstMissing = Path.GetDirectoryName(firstMissing)
                ?? throw new InvalidDataException("The material staging root is invalid.");
        }
        LocalAssetMaterialFile.EnsureNoReparsePoints(firstMissing);
        Directory.CreateDirectory(path);
        LocalAssetMaterialFile.EnsureNoReparsePoints(path);
    }

    /// <summary>
    /// Deletes a staging directory after an install, whether it succeeded or failed. It only acts
    /// on directories that exist inside parent and that pass the reparse-point check. IO, access
    /// and InvalidDataException errors are swallowed, so cleanup never replaces an exception
    /// already leaving the try block.
    /// </summary>
    private static void DeleteMaterialStaging(string parent, string staging)
    {
        try
        {
            if (!Directory.Exists(staging) || !IsContainedBy(parent, staging)) return;
            LocalAssetMaterialFile.EnsureNoReparsePoints(staging);
            Directory.Delete(staging, recursive: true);
        }
        catch (Exception exception) when (exception is IOException or
            UnauthorizedAccessException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Downloads a resumable grant, continuing from any bytes already at destination. The request
    /// carries a Range header and an If-Match on the grant's ETag. If the server answers a ranged
    /// request with anything but 206, the download starts over from zero. The final length and
    /// SHA-256 cover the whole file.
    /// </summary>
    private async Task DownloadResumableFileAsync(
        AssetStoreDownloadGrant grant,
        string destination,
        CancellationToken cancellationToken)
    {
        var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var parent = Path.GetDirectoryName(destination)!;
        var info = new FileInfo(destination);
        // For example, a granted 1,000 bytes with 400 already on disk gives offset 400. Those 400
        // bytes are hashed first, so the final digest covers the whole file.
        var offset = info.Exists ? Math.Min(info.Length, grant.ByteSize) : 0;
        if (offset > 0)
        {
            await using var partial = new FileStream(
                destination, FileMode.Open, FileAccess.Read, FileShare.Read, 1_048_576,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            var buffer = new byte[1_048_576];
            while (await partial.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false) is var read and > 0)
                hasher.AppendData(buffer, 0, read);
        }
        // The slot is the last digest character's code modulo 32. Lower and upper case share a
        // slot: 'a' is 97 and 'A' is 65, both giving 1. Digits 0 to 9 give 16 to 25.
        var lockIndex = unchecked((int)(uint)grant.Sha256[^1])
            % DownloadLocks.Length;
        await DownloadLocks[lockIndex].WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, grant.DownloadUri);
            // A Range starting at offset with no end asks for the rest of the object, for example
            // bytes=400-.
            if (offset > 0) request.Headers.Range = new(offset, null);
            // If-Match on the immutable ETag makes the server answer 412 when the object changed,
            // which is turned into an error just below.
            request.Headers.IfMatch.Add(new(grant.ETag!));
            using var response = await _httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.PreconditionFailed)
                throw new InvalidDataException("The immutable download object changed while it was resuming.");
            // A full 200 response to a ranged request restarts from zero: the offset is reset and
            // the hasher replaced, and FileMode.Create later truncates the partial file.
            if (offset > 0 && response.StatusCode != HttpStatusCode.PartialContent)
            {
                offset = 0;
                hasher.Dispose();
                hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            }
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException((int)response.StatusCode + " " + response.ReasonPhrase, null, response.StatusCode);
            // The response carries only the remaining bytes, so the length plus the offset must
            // equal the granted size. For example, offset 400 requires a Content-Length of 600 for
            // a 1,000-byte grant.
            if (response.Content.Headers.ContentLength is { } length &&
                length + offset != grant.ByteSize)
                throw new InvalidDataException("The downloaded asset length did not match its grant.");
            var expectedSha = response.Headers.TryGetValues("x-inref-sha256", out var hashes)
                ? hashes.FirstOrDefault()
                : null;
            // The digest header is required here. A missing header gives null, which never equals
            // the grant digest.
            if (!string.Equals(expectedSha, grant.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download response digest did not match its grant.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // Append continues the partial file; Create replaces it when starting from zero.
            await using var output = new FileStream(destination,
                offset == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write, FileShare.None,
                1_048_576, FileOptions.SequentialScan | FileOptions.Asynchronous);
            var bytes = new byte[1_048_576]; long written = 0;
            while (await input.ReadAsync(bytes.AsMemory(), cancellationToken).ConfigureAwait(false) is var read and > 0)
            {
                // The check uses the offset plus the bytes received, so a body longer than
                // promised stops as soon as the total passes the grant.
                written += read; if (offset + written > grant.ByteSize) throw new InvalidDataException("The downloaded asset exceeded its declared size.");
                hasher.AppendData(bytes, 0, read); await output.WriteAsync(bytes.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            // The hash covers the pre-existing bytes and the new ones, so a corrupted partial file
            // also fails this check.
            if (offset + written != grant.ByteSize || !string.Equals(Convert.ToHexString(hasher.GetHashAndReset()), grant.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The downloaded asset failed its length or SHA-256 integrity check.");
        }
        finally { DownloadLocks[lockIndex].Release(); }
    }

    /// <summary>
    /// One installed file: its forward-slash path relative to the revision root, its byte length
    /// and its SHA-256 hex.
    /// </summary>
    private sealed record InstalledAssetFile(
        string Path,
        long ByteSize,
        string Sha256);

    private sealed record AssetMetadataSnapshot(
        string Kind,
        string Title,
        string Description,
        string Creator,
        string LicenceLabel,
        string[] Tags);

    /// <summary>
    /// Serialized as .vault-asset.json in each published revision. It holds the package digest and
    /// size from the grant, the entry point and every installed file. The metadata is set only for
    /// single-file installs.
    /// </summary>
    private sealed record AssetInstallReceipt(
        int SchemaVersion,
        string AssetId,
        int Revision,
        string PackageSha256,
        long PackageByteSize,
        string EntryPoint,
        InstalledAssetFile[] Files)
    {
        public AssetMetadataSnapshot? Metadata { get; init; }
    }

    /// <summary>
    /// Serialized as .vault-material.json. It ties the material manifest, stored relative to the
    /// content root with its SHA-256, to the package digest and size of the delivery.
    /// </summary>
    private sealed record MaterialInstallReceipt(
        int SchemaVersion,
        string AssetId,
        int Revision,
        string PackageSha256,
        long PackageByteSize,
        string ManifestPath,
        string ManifestSha256);
}
