/*
 * Stores blobs on disk under their lowercase SHA-256 hex address, in subfolders named by the first
 * two hex characters. An upload streams into a uniquely named temporary file beside the target,
 * enforcing a size limit and hashing as it goes. Only when the hash matches does the caller's
 * authorization callback get to run the rename into place. An existing blob skips the upload, a
 * lost rename race is reported as not created, and deletion of the temporary file is attempted on
 * every exit path, with failures ignored.
 */
namespace NorveDor.Collaboration.Server;

/// <summary>
/// Created is false when the blob already existed or a concurrent upload committed it first; Length
/// is then the size on disk, otherwise the streamed byte count.
/// </summary>
internal sealed record BlobWriteResult(bool Created, long Length);

internal sealed class FileBlobStore : IBlobStore
{
    private readonly string _blobDirectory;

    public FileBlobStore(string dataPath)
    {
        // The blob root is resolved to an absolute path once and created at construction, so later
        // calls only create the two-character subfolders.
        _blobDirectory = Path.Combine(Path.GetFullPath(dataPath), "blobs");
        Directory.CreateDirectory(_blobDirectory);
    }

    /// <summary>
    /// An invalid address throws ArgumentException from BuildPath instead of returning false or
    /// null.
    /// </summary>
    public bool Exists(string sha256) => File.Exists(BuildPath(sha256));

    public long? GetLength(string sha256)
    {
        var path = BuildPath(sha256);
        return File.Exists(path) ? new FileInfo(path).Length : null;
    }

    public string? GetPath(string sha256)
    {
        var path = BuildPath(sha256);
        return File.Exists(path) ? path : null;
    }

    public async Task<BlobWriteResult> PutAsync(
        string sha256,
        Stream source,
        long maximumBytes,
        Func<Action, bool> authorizeCommit,
        CancellationToken cancellationToken)
    {
        var normalizedHash = NormalizeHash(sha256);
        var target = BuildPath(normalizedHash);
        if (File.Exists(target))
        {
            return new BlobWriteResult(false, new FileInfo(target).Length);
        }

        var parent = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(parent);
        // The random suffix keeps concurrent uploads of the same hash apart, and
        // FileMode.CreateNew refuses to reuse an existing file.
        var temporary = target + ".upload-" + Guid.NewGuid().ToString("N");
        long length = 0;
        try
        {
            await using (var destination = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 1024 * 1024,
                FileOptions.WriteThrough | FileOptions.SequentialScan | FileOptions.Asynchronous))
            using (var hash = System.Security.Cryptography.IncrementalHash.CreateHash(
                System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                var buffer = new byte[1024 * 1024];
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0)
                    {
                        break;
                    }

                    // The limit is checked before the chunk is hashed or written: with a 10-byte
                    // limit, reads of 8 then 4 bytes throw at length 12 after only 8 bytes were
                    // written.
                    length = checked(length + read);
                    if (length > maximumBytes)
                    {
                        throw new InvalidDataException(
                            $"Blob exceeds the configured {maximumBytes}-byte limit.");
                    }

                    hash.AppendData(buffer, 0, read);
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken)
                        .ConfigureAwait(false);
                }

                await destination.FlushAsync(cancellationToken).ConfigureAwait(false);
                // Forces the bytes to disk before the hash check and rename.
                destination.Flush(flushToDisk: true);
                var actualHash = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                if (!string.Equals(actualHash, normalizedHash, StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The uploaded bytes do not match the SHA-256 address.");
                }
            }

            try
            {
                // The callback decides whether the move runs; a false result means the commit was
                // refused, and overwrite false makes a target already in place raise IOException.
                var committed = authorizeCommit(() => File.Move(temporary, target, overwrite: false));
                if (!committed)
                {
                    throw new UnauthorizedAccessException(
                        "The blob write authorization is no longer active.");
                }

                return new BlobWriteResult(true, length);
            }
            catch (IOException) when (File.Exists(target))
            {
                // A concurrent uploader won the atomic rename. Content addressing
                // makes the existing final blob equivalent to this temporary one.
                return new BlobWriteResult(false, new FileInfo(target).Length);
            }
        }
        finally
        {
            try
            {
                File.Delete(temporary);
            }
            catch
            {
            }
        }
    }

    private string BuildPath(string sha256)
    {
        var value = NormalizeHash(sha256);
        // For example, an address starting "AB12" maps to blobs/ab/ab12….
        return Path.Combine(_blobDirectory, value[..2], value);
    }

    /// <summary>
    /// Either letter case passes; 64 hex digits encode the 32-byte SHA-256 digest.
    /// </summary>
    public static bool IsValidHash(string? value) =>
        value is { Length: 64 } && value.All(Uri.IsHexDigit);

    private static string NormalizeHash(string sha256)
    {
        if (!IsValidHash(sha256))
        {
            throw new ArgumentException(
                "A 64-character SHA-256 hex address is required.",
                nameof(sha256));
        }

        // Lowercase matches the lowered Convert.ToHexString output used in the hash comparison.
        return sha256.ToLowerInvariant();
    }
}
