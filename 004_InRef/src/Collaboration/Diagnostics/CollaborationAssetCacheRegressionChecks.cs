/*
 * Runs a fixed sequence of regression checks against the collaboration blob cache when the process
 * is started with the smoke-test switch, then writes a JSON report and sets an exit code. Each
 * check builds an asset state from deterministic bytes and materializes it through the cache's
 * diagnostic entry points into its own temporary root. The writer callback it supplies counts its
 * calls or blocks on TaskCompletionSource signals to stage concurrency. Failures surface as
 * InvalidOperationException from Require or RequireThrowsAsync, and TryRunFromArgs turns them into
 * a failure report and exit code 1.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Collaboration.Diagnostics;

/// <summary>
/// Release-usable regression checks for the collaboration blob cache.
/// </summary>
internal static class CollaborationAssetCacheRegressionChecks
{
    public const string CommandLineSwitch = "--collaboration-cache-smoke";

    /// <summary>
    /// Returns false when the switch is absent, so the caller can continue normal startup.
    /// Otherwise it runs every check and returns true, with exitCode 0 on success or 1 on any
    /// exception.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        exitCode = 0;
        // A null args array is treated as empty, so FindIndex never receives null.
        string[] rawArgs = args ?? Array.Empty<string>();
        int index = Array.FindIndex(
            rawArgs,
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return false;

        // The argument after the switch names the output directory unless it looks like another
        // option. For example, ["--collaboration-cache-smoke", "out"] resolves "out" to a full
        // path, while a following "--x" or no further argument falls back to the generated
        // diagnostics folder.
        string outputDirectory = index + 1 < rawArgs.Length &&
                                 !rawArgs[index + 1].StartsWith("--", StringComparison.Ordinal)
            ? Path.GetFullPath(rawArgs[index + 1])
            : GeneratedArtifactPaths.Diagnostics("collaboration-cache-smoke");
        string reportPath = Path.Combine(outputDirectory, "collaboration-cache-smoke-report.json");
        try
        {
            Directory.CreateDirectory(outputDirectory);
            // Overwrites current-stage.txt with each stage name before that stage runs, so if a
            // check hangs or the process dies, the file names the stage that was running.
            Run(stage => File.WriteAllText(Path.Combine(outputDirectory, "current-stage.txt"), stage));
            // The success report is written only after Run returns, so its list of checks is never
            // recorded for a partial run.
            File.WriteAllText(
                reportPath,
                JsonSerializer.Serialize(
                    new
                    {
                        Success = true,
                        Checks = new[]
                        {
                            "aggregate quota evicts many unique hashes",
                            "concurrent same-hash callers share one materialization",
                            "active hashes are not evicted",
                            "board-held cache pins survive eviction pressure and release on detach",
                            "free-space reserve is enforced before download",
                            "filesystem roots are rejected as cache boundaries",
                            "per-hash coordination entries retire after use"
                        }
                    },
                    new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine($"COLLABORATION CACHE SMOKE PASSED: {outputDirectory}");
        }
        catch (Exception exception)
        {
            // Writing the failure report is guarded on its own, because creating the output
            // directory may be the step that failed.
            try
            {
                Directory.CreateDirectory(outputDirectory);
                File.WriteAllText(
                    reportPath,
                    JsonSerializer.Serialize(
                        new { Success = false, Error = exception.ToString() },
                        new JsonSerializerOptions { WriteIndented = true }));
            }
            catch
            {
                // The process exit code remains the definitive failure signal.
            }

            Console.Error.WriteLine($"COLLABORATION CACHE SMOKE FAILED: {exception}");
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Executes the checks in a fixed order and blocks on each async check. The progress callback
    /// receives a stage name before each check and "complete" after the last.
    /// </summary>
    public static void Run(Action<string>? progress = null)
    {
        progress?.Invoke("many-unique-hashes");
        RunManyUniqueHashesUnderQuotaAsync().GetAwaiter().GetResult();
        progress?.Invoke("concurrent-same-hash");
        RunConcurrentSameHashAsync().GetAwaiter().GetResult();
        progress?.Invoke("active-materialization-protection");
        RunActiveMaterializationProtectionAsync().GetAwaiter().GetResult();
        progress?.Invoke("board-held-pin-lifecycle");
        RunBoardHeldPinLifecycleAsync().GetAwaiter().GetResult();
        progress?.Invoke("free-space-guard");
        RunFreeSpaceGuardAsync().GetAwaiter().GetResult();
        progress?.Invoke("filesystem-root-guard");
        RunFilesystemRootGuardAsync().GetAwaiter().GetResult();
        progress?.Invoke("complete");
    }

    /// <summary>
    /// Materializes twelve distinct 4096-byte blobs into a cache limited to 3 × 4096 = 12288 bytes.
    /// After every step it requires the newest file to exist, the non-temp files to total at most
    /// 12288 bytes, and no more than three files to remain.
    /// </summary>
    private static async Task RunManyUniqueHashesUnderQuotaAsync()
    {
        string root = CreateTemporaryDirectory("quota");
        // The gate count is process-wide, so comparing it after the loop assumes no other
        // materialization is in flight.
        int initialGateCount = CollaborationAssetCache.MaterializationGateCountForDiagnostics;
        CollaborationAssetCacheOptions options = TestOptions(maximumBytes: 3 * 4096);
        int materializationCount = 0;
        try
        {
            for (int index = 0; index < 12; index++)
            {
                // Seeds 1 through 12 give each blob different content, and the final count check
                // requires one writer call per blob.
                byte[] bytes = CreateBytes(4096, index + 1);
                JsonElement assetState = CreateAssetState(bytes, $"asset-quota-{index}");
                JsonElement materialized = await CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                    assetState,
                    root,
                    options,
                    async (_, temporaryPath, cancellationToken) =>
                    {
                        Interlocked.Increment(ref materializationCount);
                        await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
                    }).ConfigureAwait(false);
                string materializedPath = materialized.GetProperty("path").GetString()
                                          ?? throw new InvalidOperationException("A quota materialization returned no path.");
                Require(File.Exists(materializedPath),
                    "Quota eviction removed the asset that was just materialized.");
                string[] cacheFiles = EnumerateMaterializedFiles(root).ToArray();
                Require(cacheFiles.Sum(path => new FileInfo(path).Length) <= options.MaximumCacheBytes,
                    "Many unique hashes allowed the collaboration cache to exceed its aggregate budget.");
                Require(cacheFiles.Length <= 3,
                    "Many unique hashes retained more fixed-size entries than the configured quota permits.");
            }

            Require(materializationCount == 12, "The unique-hash cache regression did not materialize every distinct blob.");
            Require(CollaborationAssetCache.MaterializationGateCountForDiagnostics == initialGateCount,
                "Unique-hash materializations leaked per-hash semaphore entries.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Starts one caller whose writer blocks until released, then launches fifteen more callers for
    /// the same state while that download is held. All sixteen must resolve to one existing path,
    /// with a single writer call and no leftover .tmp file.
    /// </summary>
    private static async Task RunConcurrentSameHashAsync()
    {
        string root = CreateTemporaryDirectory("same-hash");
        int initialGateCount = CollaborationAssetCache.MaterializationGateCountForDiagnostics;
        byte[] bytes = CreateBytes(65553, 41);
        JsonElement state = CreateAssetState(bytes, "asset-concurrent");
        CollaborationAssetCacheOptions options = TestOptions(maximumBytes: bytes.Length * 2L);
        // RunContinuationsAsynchronously keeps TrySetResult from running the awaiting writer or
        // test code inline on the signalling thread.
        var downloadStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var releaseDownload = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        int materializationCount = 0;
        try
        {
            Task<JsonElement> CreateCaller()
            {
                return CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                    state,
                    root,
                    options,
                    async (_, temporaryPath, cancellationToken) =>
                    {
                        // Any writer call after the first throws, so a duplicate download faults
                        // its caller and, through it, the WhenAll await.
                        int startedCount = Interlocked.Increment(ref materializationCount);
                        if (startedCount != 1)
                            throw new InvalidOperationException("The same hash started more than one download.");

                        downloadStarted.TrySetResult(true);
                        await releaseDownload.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                        await File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken).ConfigureAwait(false);
                    });
            }

            Task<JsonElement> first = CreateCaller();
            // Waits up to five seconds for the first writer to start. If it never does, WaitAsync
            // throws TimeoutException, which fails the check instead of hanging it.
            await downloadStarted.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            // These callers are created only after the first download has started, so they meet an
            // in-flight materialization of the same hash.
            Task<JsonElement>[] waiters = Enumerable.Range(0, 15).Select(_ => CreateCaller()).ToArray();
            releaseDownload.TrySetResult(true);
            JsonElement[] results = await Task.WhenAll(waiters.Prepend(first)).ConfigureAwait(false);
            // Null or blank paths are dropped and the rest are deduplicated with the platform's
            // path comparer, so exactly one distinct non-blank path must remain.
            string[] paths = results
                .Select(result => result.GetProperty("path").GetString())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Distinct(PathComparer)
                .ToArray();
            Require(paths.Length == 1 && File.Exists(paths[0]!),
                "Concurrent same-hash callers did not converge on one verified cache file.");
            Require(materializationCount == 1,
                "Concurrent same-hash callers downloaded identical content more than once.");
            Require(CollaborationAssetCache.MaterializationGateCountForDiagnostics == initialGateCount,
                "The concurrent same-hash materialization leaked its semaphore entry.");
            Require(!Directory.EnumerateFiles(root, "*.tmp", SearchOption.AllDirectories).Any(),
                "Concurrent same-hash materialization left an atomic-download temp file behind.");
        }
        finally
        {
            // Releases the writer even when an assertion fails, so no materialization stays
            // blocked while the root is deleted.
            releaseDownload.TrySetResult(true);
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Plants a file at the first asset's expected cache path and holds the first asset's download
    /// open. A second asset's admission under a 2 × 4096-byte quota must then fail with IOException
    /// without calling its writer, instead of evicting that path.
    /// </summary>
    private static async Task RunActiveMaterializationProtectionAsync()
    {
        string root = CreateTemporaryDirectory("active");
        byte[] firstBytes = CreateBytes(4096, 71);
        byte[] secondBytes = CreateBytes(4096, 97);
        JsonElement firstState = CreateAssetState(firstBytes, "asset-active-first");
        JsonElement secondState = CreateAssetState(secondBytes, "asset-active-second");
        string firstHash = Sha256(firstBytes);
        // Relies on the cache layout blobs/<first two hex characters of the hash>/<hash>.bin.
        string modulePath = Path.Combine(root, "blobs", firstHash[..2]);
        string firstPath = Path.Combine(modulePath, $"{firstHash}.bin");
        var releaseFirst = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var firstStarted = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        CollaborationAssetCacheOptions options = TestOptions(maximumBytes: 2 * 4096);
        try
        {
            Directory.CreateDirectory(modulePath);
            // The planted content (seed 3) differs from firstBytes, and it occupies 4096 bytes of
            // quota at the active hash's path.
            File.WriteAllBytes(firstPath, CreateBytes(4096, 3));
            Task<JsonElement> first = CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                firstState,
                root,
                options,
                async (_, temporaryPath, cancellationToken) =>
                {
                    firstStarted.TrySetResult(true);
                    await releaseFirst.Task.WaitAsync(cancellationToken).ConfigureAwait(false);
                    await File.WriteAllBytesAsync(temporaryPath, firstBytes, cancellationToken).ConfigureAwait(false);
                });
            await firstStarted.Task.WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);

            bool secondWriterCalled = false;
            await RequireThrowsAsync<IOException>(
                () => CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                    secondState,
                    root,
                    options,
                    (_, _, _) =>
                    {
                        secondWriterCalled = true;
                        return Task.CompletedTask;
                    }),
                "Cache admission evicted an entry whose hash was being materialized.").ConfigureAwait(false);
            Require(!secondWriterCalled,
                "A cache download started before quota admission protected active materializations.");
            Require(File.Exists(firstPath), "LRU eviction removed a cache path owned by an active materialization.");

            // After release, the first materialization must still complete and return a path that
            // exists.
            releaseFirst.TrySetResult(true);
            JsonElement firstResult = await first.ConfigureAwait(false);
            Require(File.Exists(firstResult.GetProperty("path").GetString()),
                "The protected active materialization did not publish after its waiter was released.");
        }
        finally
        {
            releaseFirst.TrySetResult(true);
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Pins one blob for a board item and pushes two more 4096-byte blobs through an 8192-byte
    /// quota. The pinned file must survive with its bytes intact and the total within quota. The
    /// check then tests the clear rules, disposes the pin, and requires the next admission to evict
    /// the released file.
    /// </summary>
    private static async Task RunBoardHeldPinLifecycleAsync()
    {
        string root = CreateTemporaryDirectory("board-pin");
        CollaborationAssetCacheOptions options = TestOptions(maximumBytes: 2 * 4096);
        int initialPinCount = CollaborationAssetCache.MaterializationPinCountForDiagnostics;
        byte[] firstBytes = CreateBytes(4096, 151);
        JsonElement firstState = CreateAssetState(firstBytes, "asset-board-held-a");
        CollaborationAssetMaterialization? firstMaterialization = null;
        try
        {
            firstMaterialization = await CollaborationAssetCache.MaterializePinnedForDiagnosticsAsync(
                firstState,
                root,
                options,
                (_, temporaryPath, cancellationToken) =>
                    File.WriteAllBytesAsync(temporaryPath, firstBytes, cancellationToken)).ConfigureAwait(false);
            string firstPath = firstMaterialization.LocalPath;
            // A board item with an empty path is given the pinned cache file as its collaboration
            // source.
            var item = new ImageItemViewModel(string.Empty, new FileStamp(0, 0), 64, 64);
            item.SetCollaborationMaterializedSource(firstPath, firstBytes.Length);

            for (int index = 0; index < 2; index++)
            {
                byte[] bytes = CreateBytes(4096, 173 + index);
                await CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                    CreateAssetState(bytes, $"asset-pressure-{index}"),
                    root,
                    options,
                    (_, temporaryPath, cancellationToken) =>
                        File.WriteAllBytesAsync(temporaryPath, bytes, cancellationToken)).ConfigureAwait(false);
            }

            Require(File.Exists(firstPath) &&
                    string.Equals(item.GetPreferredImageSource(), firstPath, PathComparison),
                "Eviction pressure removed the cache file retained by a live board item.");
            Require(File.ReadAllBytes(firstPath).SequenceEqual(firstBytes),
                "The pinned board source no longer contained its verified bytes.");
            Require(EnumerateMaterializedFiles(root).Sum(path => new FileInfo(path).Length) <= options.MaximumCacheBytes,
                "A durable board pin caused the aggregate cache quota to be exceeded.");
            // TryClear with a path that differs from the item's current source must return false
            // and leave the source in place; only the matching path clears it.
            Require(!CollaborationMaterializedSourceLifecycle.TryClear(item, firstPath + ".obsolete") &&
                    string.Equals(item.CollaborationMaterializedPath, firstPath, PathComparison),
                "An obsolete lifecycle callback cleared a newer collaboration source.");
            Require(CollaborationMaterializedSourceLifecycle.TryClear(item, firstPath) &&
                    string.IsNullOrEmpty(item.CollaborationMaterializedPath),
                "Session/item detach did not clear its runtime collaboration path.");

            // Nulling the variable after Dispose keeps the finally block from disposing the lease
            // a second time.
            firstMaterialization.Dispose();
            firstMaterialization = null;
            Require(CollaborationAssetCache.MaterializationPinCountForDiagnostics == initialPinCount,
                "Detaching the board item did not release its durable cache pin.");
            // Backdating the write and access times by seven days makes the released file the
            // oldest entry by timestamp when the next admission needs room.
            DateTime staleTimestamp = DateTime.UtcNow - TimeSpan.FromDays(7);
            File.SetLastWriteTimeUtc(firstPath, staleTimestamp);
            File.SetLastAccessTimeUtc(firstPath, staleTimestamp);
            byte[] replacementBytes = CreateBytes(4096, 211);
            await CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                CreateAssetState(replacementBytes, "asset-after-detach"),
                root,
                options,
                (_, temporaryPath, cancellationToken) =>
                    File.WriteAllBytesAsync(temporaryPath, replacementBytes, cancellationToken)).ConfigureAwait(false);
            Require(!File.Exists(firstPath),
                "A detached board source remained permanently pinned after its lease was released.");
        }
        finally
        {
            firstMaterialization?.Dispose();
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// The provider reports 8192 + 4096 − 1 = 12287 free bytes, one short of the 8192-byte blob
    /// plus the 4096-byte reserve. Admission must therefore throw IOException before the writer is
    /// ever called.
    /// </summary>
    private static async Task RunFreeSpaceGuardAsync()
    {
        string root = CreateTemporaryDirectory("free-space");
        byte[] bytes = CreateBytes(8192, 113);
        bool writerCalled = false;
        CollaborationAssetCacheOptions options = new()
        {
            MaximumCacheBytes = bytes.Length * 2L,
            MinimumFreeSpaceBytes = 4096,
            MaximumEntryAge = null,
            AvailableFreeSpaceProvider = _ => bytes.Length + 4096L - 1L
        };
        try
        {
            await RequireThrowsAsync<IOException>(
                () => CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                    CreateAssetState(bytes, "asset-free-space"),
                    root,
                    options,
                    (_, _, _) =>
                    {
                        writerCalled = true;
                        return Task.CompletedTask;
                    }),
                "The cache admitted a download that would consume its free-space reserve.").ConfigureAwait(false);
            Require(!writerCalled, "The free-space guard ran after the blob download had already started.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Passes the root of the temp folder's volume as the cache root (for example C:\ on Windows or
    /// / on Unix) and expects InvalidDataException. If the writer were reached, its
    /// InvalidOperationException would propagate past RequireThrowsAsync and still fail the run.
    /// </summary>
    private static async Task RunFilesystemRootGuardAsync()
    {
        byte[] bytes = CreateBytes(32, 131);
        string filesystemRoot = Path.GetPathRoot(Path.GetTempPath())
                                ?? throw new InvalidOperationException("The test filesystem root could not be resolved.");
        await RequireThrowsAsync<InvalidDataException>(
            () => CollaborationAssetCache.MaterializeForDiagnosticsAsync(
                CreateAssetState(bytes, "asset-root-guard"),
                filesystemRoot,
                TestOptions(1024),
                (_, _, _) => throw new InvalidOperationException("A filesystem-root cache attempted a write.")),
            "The collaboration cache accepted a filesystem root as its deletion boundary.").ConfigureAwait(false);
    }

    /// <summary>
    /// Sets no free-space reserve, no age limit and unlimited reported free space, so only the byte
    /// quota constrains admission.
    /// </summary>
    private static CollaborationAssetCacheOptions TestOptions(long maximumBytes)
    {
        return new CollaborationAssetCacheOptions
        {
            MaximumCacheBytes = maximumBytes,
            MinimumFreeSpaceBytes = 0,
            MaximumEntryAge = null,
            AvailableFreeSpaceProvider = _ => long.MaxValue
        };
    }

    /// <summary>
    /// Serializes an asset state whose Sha256 and Length come from the bytes themselves, using the
    /// protocol's JSON options for property naming.
    /// </summary>
    private static JsonElement CreateAssetState(byte[] bytes, string assetId)
    {
        string hash = Sha256(bytes);
        return JsonSerializer.SerializeToElement(
            new
            {
                ObjectId = assetId,
                BoardObjectId = string.Empty,
                CollaborationAsset = new
                {
                    AssetId = assetId,
                    Sha256 = hash,
                    OriginalName = assetId + ".bin",
                    MimeType = "application/octet-stream",
                    Extension = ".bin",
                    Length = (long)bytes.Length
                }
            },
            CollaborationProtocolJson.Options);
    }

    /// <summary>
    /// Each byte is (index × 31 + seed × 17) mod 251, which always lies in 0–250, so the byte cast
    /// never truncates. For seed 1, byte 0 is 17 and byte 1 is 48.
    /// </summary>
    private static byte[] CreateBytes(int length, int seed)
    {
        var bytes = new byte[length];
        for (int index = 0; index < bytes.Length; index++)
            bytes[index] = unchecked((byte)((index * 31 + seed * 17) % 251));
        return bytes;
    }

    /// <summary>
    /// Returns the SHA-256 digest as 64 lowercase hex characters.
    /// </summary>
    private static string Sha256(byte[] bytes)
    {
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    /// <summary>
    /// Lists cache files under blobs and skips in-progress .tmp files. An absent blobs folder
    /// yields an empty sequence rather than an exception.
    /// </summary>
    private static IEnumerable<string> EnumerateMaterializedFiles(string root)
    {
        string blobs = Path.Combine(root, "blobs");
        if (!Directory.Exists(blobs))
            return Array.Empty<string>();
        return Directory.EnumerateFiles(blobs, "*", SearchOption.AllDirectories)
            .Where(path => !path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
    }

    private static string CreateTemporaryDirectory(string purpose)
    {
        string directory = Path.Combine(
            Path.GetTempPath(),
            $"InRef-Collaboration-AssetCache-{purpose}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(directory);
        return directory;
    }

    /// <summary>
    /// Deletes recursively only when the resolved path lies under the temp folder and its own name
    /// carries the prefix CreateTemporaryDirectory uses; any other path is left alone.
    /// </summary>
    private static void DeleteTemporaryDirectory(string root)
    {
        try
        {
            string fullRoot = Path.GetFullPath(root);
            // Trimming separators and appending exactly one makes the prefix test match whole path
            // segments, so a sibling such as TempX does not count as inside Temp.
            string tempRoot = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                              Path.DirectorySeparatorChar;
            if (fullRoot.StartsWith(tempRoot, PathComparison) &&
                Path.GetFileName(fullRoot).StartsWith("InRef-Collaboration-AssetCache-", StringComparison.Ordinal))
            {
                Directory.Delete(fullRoot, recursive: true);
            }
        }
        catch
        {
            // A failed test cleanup must not replace the primary assertion result.
        }
    }

    /// <summary>
    /// Passes only if the action throws TException or a subclass of it. Exceptions of other types
    /// propagate unchanged, and normal completion becomes an InvalidOperationException carrying the
    /// message.
    /// </summary>
    private static async Task RequireThrowsAsync<TException>(
        Func<Task> action,
        string message)
        where TException : Exception
    {
        try
        {
            await action().ConfigureAwait(false);
        }
        catch (TException)
        {
            return;
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Throws InvalidOperationException, which TryRunFromArgs catches and reports as a failed run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Windows paths compare case-insensitively and all others ordinally.
    /// </summary>
    private static StringComparer PathComparer
        => OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static StringComparison PathComparison
        => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
}
