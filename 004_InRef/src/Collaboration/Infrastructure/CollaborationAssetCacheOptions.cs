/*
 * Holds the cache policy and the lease returned by pinned materialization. Defaults are a 20 GiB
 * quota, a 2 GiB free-space floor, a 30-day entry age and a one-day temporary-file age, and
 * internal hooks replace the free-space query and the clock. The lease's Dispose runs its release
 * action at most once.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Microsoft.Data.Sqlite;

namespace InRef.Collaboration.Infrastructure;

public sealed class CollaborationAssetCacheOptions
{
    public const long DefaultMaximumCacheBytes = 20L * 1024 * 1024 * 1024;
    public const long DefaultMinimumFreeSpaceBytes = 2L * 1024 * 1024 * 1024;

    public static CollaborationAssetCacheOptions Default { get; } = new();

    public long MaximumCacheBytes { get; init; } = DefaultMaximumCacheBytes;
    public long MinimumFreeSpaceBytes { get; init; } = DefaultMinimumFreeSpaceBytes;
    /// <summary>
    /// Null turns off the age pass, leaving eviction to quota and free space.
    /// </summary>
    public TimeSpan? MaximumEntryAge { get; init; } = TimeSpan.FromDays(30);
    public TimeSpan StaleTemporaryFileAge { get; init; } = TimeSpan.FromDays(1);

    internal Func<string, long>? AvailableFreeSpaceProvider { get; init; }
    internal Func<DateTimeOffset>? UtcNowProvider { get; init; }

    /// <summary>
    /// A zero quota, a negative floor or a non-positive age throws before the cache is touched.
    /// </summary>
    internal void Validate()
    {
        if (MaximumCacheBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaximumCacheBytes));
        if (MinimumFreeSpaceBytes < 0)
            throw new ArgumentOutOfRangeException(nameof(MinimumFreeSpaceBytes));
        if (MaximumEntryAge is { } maximumEntryAge && maximumEntryAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(MaximumEntryAge));
        if (StaleTemporaryFileAge <= TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(StaleTemporaryFileAge));
    }
}

public sealed class CollaborationAssetMaterialization : IDisposable
{
    private Action? _releasePin;

    internal CollaborationAssetMaterialization(
        JsonElement state,
        string localPath,
        Action releasePin)
    {
        State = state;
        LocalPath = localPath;
        _releasePin = releasePin;
    }

    public JsonElement State { get; }
    public string LocalPath { get; }

    /// <summary>
    /// The exchange hands the action to a single caller, so repeated or concurrent Dispose calls
    /// release a pin once. Unpinned leases hold no action and do nothing.
    /// </summary>
    public void Dispose() => Interlocked.Exchange(ref _releasePin, null)?.Invoke();
}
