/*
 * Persists each collaboration board as a Brotli-compressed JSON checkpoint plus an append-only
 * operation log of framed JSON records, and provides a per-board lock file that keeps one process
 * per board. LoadAsync reads both files, checks that the log is a strictly increasing,
 * duplicate-free sequence for the board, merges log operations into the checkpoint's idempotency
 * receipts, and returns only operations newer than the snapshot for replay. AppendAsync adds one
 * frame per operation. CheckpointAsync writes a new checkpoint and a trimmed log to temporary
 * files, then moves both into place, snapshot first. Board ids pass BoardIdRules before any board
 * path under dataPath/boards is built.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

internal sealed class FileBoardEventStore : IBoardEventStore
{
    /// <summary>
    /// Written into every new checkpoint; a stored checkpoint that has a snapshot property but a
    /// different version is rejected on load.
    /// </summary>
    private const int CurrentCheckpointFormatVersion = 2;
    /// <summary>
    /// Bounds one serialized operation; the 4-byte length prefix of every frame must lie in 1..this
    /// value, both when writing and when reading.
    /// </summary>
    private const int MaximumStoredOperationBytes = 17_039_360;
    /// <summary>
    /// Caps the decompressed checkpoint JSON on load and the serialized JSON on save, so anything
    /// saved can be read back.
    /// </summary>
    private const int MaximumCheckpointJsonBytes = 268_435_456;
    private const int CopyBufferBytes = 131_072;
    private readonly string _boardsDirectory;
    private readonly int _maximumEntitiesPerBoard;
    private readonly int _maximumDurableOperationReceiptsPerBoard;

    /// <summary>
    /// Both limits must be positive. The data path is made absolute, and the boards root is created
    /// up front.
    /// </summary>
    public FileBoardEventStore(string dataPath, int maximumEntitiesPerBoard = CollaborationServerOptions.DefaultMaximumEntitiesPerBoard, int maximumDurableOperationReceiptsPerBoard = CollaborationServerOptions.DefaultMaximumDurableOperationReceiptsPerBoard)
    {
        if (maximumEntitiesPerBoard <= 0) throw new ArgumentOutOfRangeException(nameof(maximumEntitiesPerBoard));
        if (maximumDurableOperationReceiptsPerBoard <= 0) throw new ArgumentOutOfRangeException(nameof(maximumDurableOperationReceiptsPerBoard));
        _boardsDirectory = Path.Combine(Path.GetFullPath(dataPath), "boards");
        _maximumEntitiesPerBoard = maximumEntitiesPerBoard;
        _maximumDurableOperationReceiptsPerBoard = maximumDurableOperationReceiptsPerBoard;
        Directory.CreateDirectory(_boardsDirectory);
    }

    public async Task<PersistedBoardState> LoadAsync(string boardId, CancellationToken cancellationToken)
    {
        string directory = GetBoardDirectory(boardId);
        Directory.CreateDirectory(directory);
        string snapshotPath = Path.Combine(directory, "snapshot.json.br");
        string operationsPath = Path.Combine(directory, "operations.log");

        PersistedCheckpointDocument? checkpoint = await LoadCheckpointAsync(
            snapshotPath,
            _maximumEntitiesPerBoard,
            _maximumDurableOperationReceiptsPerBoard,
            cancellationToken).ConfigureAwait(false);
        List<AcceptedBoardOperation> operations = await LoadOperationLogAsync(
            operationsPath,
            _maximumDurableOperationReceiptsPerBoard,
            cancellationToken).ConfigureAwait(false);

        // Starting at 0 means the first logged revision must be at least 1. Revisions 1, 2, 5
        // pass; 1, 3, 3 fail on the repeated 3, as does any reused operation id or foreign board
        // id.
        long lastLogRevision = 0;
        HashSet<string> operationIds = new(StringComparer.Ordinal);
        foreach (AcceptedBoardOperation operation in operations)
        {
            if (!string.Equals(operation.BoardId, boardId, StringComparison.Ordinal) ||
                operation.Revision <= lastLogRevision ||
                !operationIds.Add(operation.OperationId))
            {
                throw new InvalidDataException($"The operation log for board '{boardId}' is not a valid monotonic sequence.");
            }
            lastLogRevision = operation.Revision;
        }

        // Snapshot is null only when no checkpoint file exists, since LoadCheckpointAsync rejects
        // a null snapshot otherwise.
        BoardStateSnapshot? snapshot = checkpoint?.Snapshot;
        if (snapshot is not null &&
            (!string.Equals(snapshot.BoardId, boardId, StringComparison.Ordinal) || snapshot.Revision < 0))
        {
            throw new InvalidDataException($"The snapshot for board '{boardId}' has invalid identity or revision metadata.");
        }

        Dictionary<string, DurableOperationReceipt> receipts = new(StringComparer.Ordinal);
        foreach (DurableOperationReceipt receipt in checkpoint?.Receipts ?? Enumerable.Empty<DurableOperationReceipt>())
        {
            // A receipt may not claim a revision later than the snapshot it was saved with.
            ValidateReceipt(receipt, snapshot?.Revision ?? long.MaxValue);
            if (!receipts.TryAdd(receipt.OperationId, receipt))
            {
                throw new InvalidDataException("The durable checkpoint contains a duplicate operation receipt.");
            }
        }

        foreach (AcceptedBoardOperation operation in operations)
        {
            // Log operations that already have a checkpoint receipt must agree on revision, entity
            // version and payload hash. Otherwise they add a new receipt, so the cap below counts
            // checkpoint and log receipts together.
            DurableOperationReceipt operationReceipt = DurableOperationReceipt.FromOperation(operation);
            if (receipts.TryGetValue(operationReceipt.OperationId, out DurableOperationReceipt existing))
            {
                if (existing.Revision != operationReceipt.Revision ||
                    existing.EntityVersion != operationReceipt.EntityVersion ||
                    !string.Equals(existing.PayloadSha256, operationReceipt.PayloadSha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The operation log conflicts with its durable idempotency receipt.");
                }
                continue;
            }

            if (receipts.Count >= _maximumDurableOperationReceiptsPerBoard)
            {
                throw new InvalidDataException("The durable board state exceeds the configured operation-receipt limit.");
            }
            receipts.Add(operationReceipt.OperationId, operationReceipt);
        }

        // Only operations after the snapshot are replayed, but all of them contribute receipts.
        // With snapshot revision 10 and log revisions 9, 10, 11, 12, replay gets 11 and 12, while
        // receipts cover all four.
        long snapshotRevision = snapshot?.Revision ?? 0;
        AcceptedBoardOperation[] replayableOperations = operations
            .Where(operation => operation.Revision > snapshotRevision)
            .ToArray();
        return new PersistedBoardState(snapshot, replayableOperations, receipts.Values.ToArray());
    }

    /// <summary>
    /// Frames are appended without any revision or id check; LoadAsync is where a non-increasing or
    /// duplicate sequence is rejected.
    /// </summary>
    public async Task AppendAsync(string boardId, AcceptedBoardOperation operation, CancellationToken cancellationToken)
    {
        string directory = GetBoardDirectory(boardId);
        Directory.CreateDirectory(directory);
        byte[] payload = CollaborationProtocolJson.Serialize(operation);
        await AppendFrameAsync(Path.Combine(directory, "operations.log"), payload, cancellationToken).ConfigureAwait(false);
    }

    public async Task CheckpointAsync(
        string boardId,
        BoardStateSnapshot snapshot,
        IReadOnlyCollection<DurableOperationReceipt> receipts,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        ArgumentNullException.ThrowIfNull(receipts);
        // Identity and limits are checked before any file is touched, using the same rules
        // LoadAsync applies, so a saved checkpoint is loadable.
        if (!string.Equals(snapshot.BoardId, boardId, StringComparison.Ordinal) || snapshot.Revision < 0)
            throw new InvalidDataException("The checkpoint identity or revision is invalid.");
        if (snapshot.Entities.Count > _maximumEntitiesPerBoard)
            throw new InvalidDataException("The checkpoint exceeds the configured entity limit.");
        if (receipts.Count > _maximumDurableOperationReceiptsPerBoard)
            throw new InvalidDataException("The checkpoint exceeds the configured operation-receipt limit.");

        string directory = GetBoardDirectory(boardId);
        Directory.CreateDirectory(directory);
        string snapshotTarget = Path.Combine(directory, "snapshot.json.br");
        string logTarget = Path.Combine(directory, "operations.log");
        // A fresh suffix per call means FileMode.CreateNew never meets a leftover temporary from
        // an earlier attempt.
        string temporarySuffix = ".tmp-" + Guid.NewGuid().ToString("N");
        string snapshotTemporary = snapshotTarget + temporarySuffix;
        string logTemporary = logTarget + temporarySuffix;
        try
        {
            PersistedCheckpointDocument document = new()
            {
                FormatVersion = CurrentCheckpointFormatVersion,
                Snapshot = snapshot,
                Receipts = receipts.OrderBy(receipt => receipt.Revision).ToList()
            };
            byte[] serializedDocument = CollaborationProtocolJson.Serialize(document);
            if (serializedDocument.Length is 0 or > MaximumCheckpointJsonBytes)
                throw new InvalidDataException("The durable checkpoint exceeds the configured metadata limit.");
            await WriteCompressedAsync(snapshotTemporary, serializedDocument, cancellationToken).ConfigureAwait(false);
            // The current log is reread and only operations after the new snapshot revision are
            // kept. Frames the snapshot already covers are dropped from the rewritten log.
            AcceptedBoardOperation[] replayableOperations = (await LoadOperationLogAsync(
                    logTarget,
                    _maximumDurableOperationReceiptsPerBoard,
                    cancellationToken).ConfigureAwait(false))
                .Where(operation => operation.Revision > snapshot.Revision)
                .ToArray();
            await WriteOperationLogAsync(logTemporary, replayableOperations, cancellationToken).ConfigureAwait(false);
            // The snapshot is replaced before the log. If execution stops between the moves, the
            // new snapshot sits beside the old log. LoadAsync still replays only revisions after
            // the snapshot, and it cross-checks the older frames against the saved receipts.
            File.Move(snapshotTemporary, snapshotTarget, overwrite: true);
            File.Move(logTemporary, logTarget, overwrite: true);
        }
        finally
        {
            // After successful moves these paths no longer exist. On failure they remove partial
            // output, and TryDelete swallows errors so cleanup cannot replace the original
            // exception.
            TryDelete(snapshotTemporary);
            TryDelete(logTemporary);
        }
    }

    private string GetBoardDirectory(string boardId)
    {
        if (!BoardIdRules.IsValid(boardId)) throw new ArgumentException("Unsafe board id.", nameof(boardId));
        return Path.Combine(_boardsDirectory, boardId);
    }

    /// <summary>
    /// Returns null when no checkpoint exists. Otherwise the JSON is parsed once to decide the
    /// format: a document with a snapshot property must be the current version, and anything else
    /// is read as a bare BoardStateSnapshot.
    /// </summary>
    private static async Task<PersistedCheckpointDocument?> LoadCheckpointAsync(
        string path,
        int maximumEntities,
        int maximumDurableOperationReceipts,
        CancellationToken cancellationToken)
    {
        if (!File.Exists(path)) return null;
        byte[] json = await ReadCompressedBoundedAsync(path, MaximumCheckpointJsonBytes, cancellationToken).ConfigureAwait(false);
        using JsonDocument document = JsonDocument.Parse(json);
        if (document.RootElement.TryGetProperty("snapshot", out _))
        {
            PersistedCheckpointDocument checkpoint = JsonSerializer.Deserialize<PersistedCheckpointDocument>(json, CollaborationProtocolJson.Options)
                ?? throw new InvalidDataException("The durable checkpoint was empty.");
            if (checkpoint.FormatVersion != CurrentCheckpointFormatVersion || checkpoint.Snapshot is null)
                throw new InvalidDataException("The durable checkpoint format is not supported.");
            ValidateCheckpointCapacity(checkpoint, maximumEntities, maximumDurableOperationReceipts);
            return checkpoint;
        }

        // Migrate older checkpoint payloads lazily; new checkpoints always include receipt state.
        BoardStateSnapshot legacy = JsonSerializer.Deserialize<BoardStateSnapshot>(json, CollaborationProtocolJson.Options)
            ?? throw new InvalidDataException("The legacy board snapshot was empty.");
        // A migrated checkpoint starts with an empty receipt list. Its receipts are then rebuilt
        // only from the log by LoadAsync.
        PersistedCheckpointDocument migrated = new()
        {
            FormatVersion = CurrentCheckpointFormatVersion,
            Snapshot = legacy
        };
        ValidateCheckpointCapacity(migrated, maximumEntities, maximumDurableOperationReceipts);
        return migrated;
    }

    private static async Task WriteCompressedAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        // CreateNew makes the write fail rather than overwrite an existing file. The Brotli stream
        // is disposed first, writing its final block, and the file after it.
        await using (FileStream file = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536,
                         FileOptions.WriteThrough | FileOptions.Asynchronous))
        await using (BrotliStream compression = new(file, System.IO.Compression.CompressionLevel.Fastest, leaveOpen: true))
        {
            await compression.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
        }

        using FileStream flushStream = new(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        flushStream.Flush(true);
    }

    /// <summary>
    /// Decompression output is bounded rather than the compressed size, so a small file that
    /// expands hugely is rejected. Each 131,072-byte chunk is checked before it is stored, so
    /// memory never exceeds the limit.
    /// </summary>
    private static async Task<byte[]> ReadCompressedBoundedAsync(string path, int maximumBytes, CancellationToken cancellationToken)
    {
        await using FileStream file = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65_536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using BrotliStream compression = new(file, CompressionMode.Decompress);
        using MemoryStream output = new();
        byte[] buffer = new byte[CopyBufferBytes];
        while (true)
        {
            int read = await compression.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            if (output.Length + read > maximumBytes)
                throw new InvalidDataException("The durable checkpoint exceeds the configured metadata limit.");
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        return output.ToArray();
    }

    /// <summary>
    /// Writes one 36-byte header and its payload, then flushes to the device before returning.
    /// FileShare.Read lets readers open the log while it is being appended.
    /// </summary>
    private static async Task AppendFrameAsync(string path, byte[] payload, CancellationToken cancellationToken)
    {
        ValidateOperationFrame(payload);
        byte[] header = CreateFrameHeader(payload);
        await using FileStream stream = new(path, FileMode.Append, FileAccess.Write, FileShare.Read, 65_536,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(true);
    }

    /// <summary>
    /// Uses the same framing as AppendFrameAsync. An empty collection yields an empty file, which
    /// loads as an empty log.
    /// </summary>
    private static async Task WriteOperationLogAsync(
        string path,
        IReadOnlyCollection<AcceptedBoardOperation> operations,
        CancellationToken cancellationToken)
    {
        await using FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65_536,
            FileOptions.WriteThrough | FileOptions.Asynchronous);
        foreach (AcceptedBoardOperation operation in operations)
        {
            byte[] payload = CollaborationProtocolJson.Serialize(operation);
            ValidateOperationFrame(payload);
            byte[] header = CreateFrameHeader(payload);
            await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
            await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        }
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        stream.Flush(true);
    }

    /// <summary>
    /// Header layout: bytes 0-3 hold the payload length in little-endian, and bytes 4-35 hold the
    /// SHA-256 of the payload. A 300-byte payload starts with 2C 01 00 00.
    /// </summary>
    private static byte[] CreateFrameHeader(byte[] payload)
    {
        byte[] header = new byte[36];
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(0, 4), payload.Length);
        SHA256.HashData(payload, header.AsSpan(4, 32));
        return header;
    }

    private static void ValidateOperationFrame(byte[] payload)
    {
        if (payload.Length is 0 or > MaximumStoredOperationBytes)
            throw new InvalidDataException("The serialized operation exceeds the durable log frame limit.");
    }

    /// <summary>
    /// A missing log is created empty, hence OpenOrCreate. Write access is needed because a torn
    /// tail is cut off in place.
    /// </summary>
    private static async Task<List<AcceptedBoardOperation>> LoadOperationLogAsync(string path, int maximumOperations, CancellationToken cancellationToken)
    {
        List<AcceptedBoardOperation> operations = new();
        await using FileStream stream = new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 65_536,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] header = new byte[36];
        long lastGoodOffset = 0;

        while (stream.Position < stream.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            long frameOffset = stream.Position;
            int headerRead = await ReadUpToAsync(stream, header, cancellationToken).ConfigureAwait(false);
            if (headerRead == 0) break;
            // A short header or short payload is treated as an interrupted append, and the file is
            // truncated to the end of the last complete frame. With complete frames totalling 372
            // bytes followed by 20 stray bytes, the header read returns 20 and the file is cut
            // back to 372. A bad length, hash mismatch or unparsable JSON throws instead.
            if (headerRead != header.Length)
            {
                stream.SetLength(lastGoodOffset);
                break;
            }
            int payloadLength = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(0, 4));
            if (payloadLength <= 0 || payloadLength > MaximumStoredOperationBytes)
                throw new InvalidDataException($"Invalid operation-log frame length at byte {frameOffset}.");
            byte[] payload = new byte[payloadLength];
            if (await ReadUpToAsync(stream, payload, cancellationToken).ConfigureAwait(false) != payload.Length)
            {
                stream.SetLength(lastGoodOffset);
                break;
            }
            byte[] expectedHash = SHA256.HashData(payload);
            // FixedTimeEquals compares the stored hash with the recomputed one over the full 32
            // bytes.
            if (!CryptographicOperations.FixedTimeEquals(header.AsSpan(4, 32), expectedHash))
                throw new InvalidDataException($"Operation-log frame checksum failed at byte {frameOffset}.");
            AcceptedBoardOperation operation = CollaborationProtocolJson.Deserialize<AcceptedBoardOperation>(payload)
                ?? throw new InvalidDataException($"Operation-log frame at byte {frameOffset} could not be parsed.");
            operation.Payload = operation.Payload.Clone();
            // Exceeding the receipt limit throws rather than truncating, because the frames are
            // valid data.
            if (operations.Count >= maximumOperations)
                throw new InvalidDataException("The durable operation log exceeds the configured operation-receipt limit.");
            operations.Add(operation);
            // Advanced only after a frame fully validates, so truncation never removes a good
            // frame.
            lastGoodOffset = stream.Position;
        }
        return operations;
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so reads repeat. The result is below
    /// buffer.Length only when the stream ends.
    /// </summary>
    private static async Task<int> ReadUpToAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
        }
        return total;
    }

    /// <summary>
    /// An operation id must be non-blank, revision must be in 1..maximumRevision, entity version
    /// and payload length must be positive, and the hash must pass the SHA-256 format check.
    /// </summary>
    private static void ValidateReceipt(DurableOperationReceipt receipt, long maximumRevision)
    {
        if (string.IsNullOrWhiteSpace(receipt.OperationId) ||
            receipt.Revision <= 0 || receipt.Revision > maximumRevision ||
            receipt.EntityVersion <= 0 || receipt.PayloadLength <= 0 ||
            !CollaborationTransferCodec.IsSha256(receipt.PayloadSha256))
        {
            throw new InvalidDataException("The durable checkpoint contains an invalid operation receipt.");
        }
    }

    /// <summary>
    /// Applied to both current and migrated checkpoints; callers guarantee Snapshot is non-null
    /// here.
    /// </summary>
    private static void ValidateCheckpointCapacity(PersistedCheckpointDocument checkpoint, int maximumEntities, int maximumDurableOperationReceipts)
    {
        if (checkpoint.Snapshot.Entities.Count > maximumEntities)
        {
            throw new InvalidDataException("The durable checkpoint exceeds the configured entity limit.");
        }

        if (checkpoint.Receipts.Count > maximumDurableOperationReceipts)
        {
            throw new InvalidDataException("The durable checkpoint exceeds the configured operation-receipt limit.");
        }
    }

    /// <summary>
    /// Used only for best-effort cleanup; any exception from File.Delete is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    /// <summary>
    /// JSON shape of the current checkpoint format. Receipts defaults to an empty list, which is
    /// what a migrated legacy checkpoint carries.
    /// </summary>
    private sealed class PersistedCheckpointDocument
    {
        public int FormatVersion { get; set; }
        public BoardStateSnapshot? Snapshot { get; set; }
        public List<DurableOperationReceipt> Receipts { get; set; } = new();
    }
}

/// <summary>
/// Holds room.lock in the board's directory open with FileShare.None for the process lifetime, so a
/// second process opening the same board fails until this lease is disposed.
/// </summary>
internal sealed class CollaborationProcessLease : IDisposable
{
    private readonly FileStream _stream;
    private bool _disposed;

    private CollaborationProcessLease(FileStream stream)
    {
        _stream = stream;
    }

    public static CollaborationProcessLease Acquire(string dataPath, string boardId)
    {
        // The same id check and directory layout as FileBoardEventStore, so the lock sits beside
        // that board's snapshot and log.
        if (!BoardIdRules.IsValid(boardId)) throw new ArgumentException("A safe board id is required for the room lease.", nameof(boardId));
        string boardDirectory = Path.Combine(Path.GetFullPath(dataPath), "boards", boardId);
        Directory.CreateDirectory(boardDirectory);
        string path = Path.Combine(boardDirectory, "room.lock");
        FileStream stream;
        try
        {
            stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 4096,
                FileOptions.WriteThrough);
        }
        catch (IOException exception)
        {
            throw new InvalidOperationException($"Board '{boardId}' is already owned by another collaboration room process.", exception);
        }
        try
        {
            // The lock is also an operator-facing instance marker. Write only
            // non-secret process metadata after atomically owning the path.
            byte[] marker = System.Text.Encoding.UTF8.GetBytes(
                $"pid={Environment.ProcessId}{Environment.NewLine}startedUtc={DateTime.UtcNow:O}{Environment.NewLine}");
            // Truncating first removes any longer marker left by an earlier owner.
            stream.SetLength(0);
            stream.Write(marker);
            stream.Flush(true);
            return new CollaborationProcessLease(stream);
        }
        catch
        {
            // If writing the marker fails, the handle is closed so a failed acquire does not keep
            // the board locked.
            stream.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Repeated calls are ignored, so the handle is released once.
        if (_disposed) return;
        _disposed = true;
        // FileStream is opened with FileShare.None, so this handle is the
        // authoritative cross-process lease. Disposing closes the advisory
        // marker and releases the process-level room exclusivity.
        _stream.Dispose();
    }
}
