/*
 * Declares the two storage contracts the collaboration server works through. One loads a board's
 * persisted state, appends accepted operations one at a time, and checkpoints a snapshot together
 * with its durable receipts. The other stores blobs looked up by a SHA-256 string.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

internal interface IBoardEventStore
{
    Task<PersistedBoardState> LoadAsync(string boardId, CancellationToken cancellationToken);
    Task AppendAsync(string boardId, AcceptedBoardOperation operation, CancellationToken cancellationToken);
    Task CheckpointAsync(
        string boardId,
        BoardStateSnapshot snapshot,
        IReadOnlyCollection<DurableOperationReceipt> receipts,
        CancellationToken cancellationToken
    );
}

internal interface IBlobStore
{
    bool Exists(string sha256);
    long? GetLength(string sha256);
    string? GetPath(string sha256);
    /// <summary>
    /// The write is capped by maximumBytes and takes a callback that is given an Action and returns
    /// a bool.
    /// </summary>
    Task<BlobWriteResult> PutAsync(
        string sha256,
        Stream source,
        long maximumBytes,
        Func<Action, bool> authorizeCommit,
        CancellationToken cancellationToken
    );
}
