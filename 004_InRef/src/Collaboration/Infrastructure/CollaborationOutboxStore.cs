/*
 * Keeps an on-disk queue of collaboration submit operations for one identity, with one JSON file
 * per entry. The identity is board id, client instance id, authorization scope id and member role,
 * and a SHA-256 hash of it names the queue's directory. Each public call validates its input, then
 * takes an in-process monitor and an exclusive lock file for that directory and deletes leftovers
 * from interrupted writes. It then finds where entries currently live: the generation directory
 * named by the .active-generation marker or, in the older layout, the key directory itself.
 * Enqueue and Remove change single files through renames, while ReplaceAll stages a whole new
 * generation and publishes it by rewriting the marker. Reads check every stored file against the
 * caller's identity and fail the whole load on any mismatch.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Infrastructure;

/// <summary>
/// Durable single-writer outbox for authenticated per-board collaboration
/// operations. Blob bytes are deliberately rejected here so that the outbox
/// stores metadata (for example blob ids) without duplicating large payloads.
/// </summary>
public sealed class CollaborationOutboxStore
{
    /// <summary>
    /// Stored entries must carry exactly this version. ValidateStoredEntry rejects any other value,
    /// so a file in another format fails the load instead of being read.
    /// </summary>
    public const int CurrentFormatVersion = 2;
    /// <summary>
    /// Works out to 16,842,752 bytes (16 MiB plus 64 KiB). It is compared with the serialized
    /// operation alone in ValidateAndCloneOperation.
    /// </summary>
    public const int MaximumOperationBytes = 16 * 1024 * 1024 + 64 * 1024;
    /// <summary>
    /// Adds 16 KiB above the operation limit, giving 16,859,136 bytes, for the stored entry's
    /// identity and ordering fields. It bounds both the bytes written by WriteAtomically and the
    /// file size accepted by LoadStoredEntries.
    /// </summary>
    private const int MaximumStoredEntryBytes =
        MaximumOperationBytes + 16 * 1024;
    /// <summary>
    /// Marker file in the key directory whose text is the name of the generation directory that
    /// holds the live entries. Without it, the entries are read from the key directory itself.
    /// </summary>
    private const string ActiveGenerationFileName = ".active-generation";
    /// <summary>
    /// Published generation directories are this prefix plus 32 hex digits, as checked by
    /// IsGenerationName.
    /// </summary>
    private const string GenerationPrefix = "generation-";
    /// <summary>
    /// A staging directory shares its 32 hex digits with the generation it becomes. Its leading dot
    /// keeps it out of the "generation-*" enumeration until Directory.Move renames it.
    /// </summary>
    private const string StagingGenerationPrefix = ".generation-tmp-";
    /// <summary>
    /// Static, so every instance in the process shares one monitor per key directory path. The
    /// case-insensitive comparer gives paths that differ only in letter case the same monitor.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ProcessLocks =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Resolved to a full path once in the constructor, so a relative root is fixed against the
    /// working directory at that moment.
    /// </summary>
    private readonly string _rootDirectory;

    public CollaborationOutboxStore(string rootDirectory)
    {
        if (string.IsNullOrWhiteSpace(rootDirectory))
        {
            throw new ArgumentException(
                "An outbox root directory is required.",
                nameof(rootDirectory));
        }

        // Only empty or whitespace roots are rejected here. The directory itself is created
        // lazily, under each key directory, by the public methods.
        _rootDirectory = Path.GetFullPath(rootDirectory);
    }

    /// <summary>
    /// Adds one authenticated operation and assigns the next monotonic
    /// entry-local sequence. If the same operation id is replayed with
    /// identical contents, the matching queued entry is returned unchanged.
    /// </summary>
    public CollaborationOutboxEntry Enqueue(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope,
        ClientSubmitOperationMessage operation)
    {
        // Validation runs before any lock or filesystem work, so bad ids or a null scope fail
        // without touching the disk.
        OutboxKey key = ValidateKey(boardId, clientInstanceId, scope);
        // The snapshot is a serialized-and-deserialized copy, so later changes to the caller's
        // object cannot alter what gets written or compared.
        ClientSubmitOperationMessage operationSnapshot =
            ValidateAndCloneOperation(operation, nameof(operation));
        string keyDirectory = GetKeyDirectory(key);
        // The monitor serializes threads in this process. The lock file taken next serializes
        // other processes, because a FileShare.None open fails with an IOException while another
        // handle is open.
        lock (ProcessLocks.GetOrAdd(
            keyDirectory,
            static _ => new object()))
        {
            // The key directory must exist before the lock file inside it can be opened.
            Directory.CreateDirectory(keyDirectory);
            using FileStream _ = AcquireFileLock(keyDirectory);
            // Cleanup runs only while the lock is held, so it cannot delete temp files that
            // another writer is still producing.
            CleanupInterruptedFiles(keyDirectory);
            string entriesDirectory = ResolveActiveEntriesDirectory(keyDirectory);
            List<LoadedOutboxEntry> existing = LoadStoredEntries(
                entriesDirectory,
                key);
            // Ids are compared ordinally, so "Op-1" and "op-1" are different operations.
            LoadedOutboxEntry? duplicate = existing.FirstOrDefault(entry =>
                string.Equals(
                    entry.Document.Operation.OperationId,
                    operationSnapshot.OperationId,
                    StringComparison.Ordinal));
            if (duplicate is not null)
            {
                // A replay counts as identical only if every field matches, including the
                // payload's raw JSON text. The same payload with different whitespace or property
                // order is therefore treated as different contents and throws.
                if (!OperationsMatch(duplicate.Document.Operation, operationSnapshot))
                {
                    throw new InvalidOperationException(
                        $"Operation id '{operationSnapshot.OperationId}' is already queued with different contents.");
                }

                // The stored entry keeps its original sequence and timestamp, so an identical
                // retry creates no new file.
                return ToPublicEntry(duplicate.Document);
            }

            // The new sequence is one past the current highest. With entries 1, 2 and 5 the next
            // is 6, and an empty queue starts at 1.
            long nextSequence = existing.Count == 0
                ? 0
                : existing.Max(entry => entry.Document.Sequence);
            // Checked before the increment below, so that Sequence = nextSequence + 1 cannot
            // overflow.
            if (nextSequence == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "The collaboration outbox sequence is exhausted.");
            }

            var document = new StoredOutboxEntry
            {
                FormatVersion = CurrentFormatVersion,
                BoardId = key.BoardId,
                ClientInstanceId = key.ClientInstanceId,
                AuthorizationScopeId = key.AuthorizationScopeId,
                MemberRole = key.MemberRole,
                Sequence = nextSequence + 1,
                EnqueuedAtUtc = DateTimeOffset.UtcNow,
                Operation = operationSnapshot
            };
            // The file name encodes the sequence and a hash of the operation id, and
            // ValidateStoredEntry later requires the file name to match exactly.
            string entryPath = Path.Combine(
                entriesDirectory,
                GetEntryFileName(document));
            // Entries are written into whichever directory is active, which is either the current
            // generation or, in the legacy layout, the key directory.
            WriteAtomically(entryPath, document);
            return ToPublicEntry(document);
        }
    }

    /// <summary>
    /// Returns queued operations in ascending local sequence order. An empty
    /// collection means there is no fabricated or cached revision content.
    /// </summary>
    public IReadOnlyList<CollaborationOutboxEntry> Load(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope)
    {
        // Load takes the same locks as the writers and also runs cleanup, so it never observes a
        // half-finished rename made by another caller.
        OutboxKey key = ValidateKey(boardId, clientInstanceId, scope);
        string keyDirectory = GetKeyDirectory(key);
        lock (ProcessLocks.GetOrAdd(
            keyDirectory,
            static _ => new object()))
        {
            Directory.CreateDirectory(keyDirectory);
            using FileStream _ = AcquireFileLock(keyDirectory);
            CleanupInterruptedFiles(keyDirectory);
            // The list comes back sorted by Sequence from LoadStoredEntries. Any corrupt or
            // foreign file throws InvalidDataException rather than being skipped.
            return LoadStoredEntries(
                    ResolveActiveEntriesDirectory(keyDirectory),
                    key)
                .Select(entry => ToPublicEntry(entry.Document))
                .ToArray();
        }
    }

    /// <summary>
    /// Atomically replaces the queue for the exact board/client/audience/role
    /// identity. Validation of the candidate set completes before any visible
    /// mutation, which makes corrupt or identity-crossing updates roll back.
    /// </summary>
    public IReadOnlyList<CollaborationOutboxEntry> ReplaceAll(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope,
        IReadOnlyList<ClientSubmitOperationMessage> operations)
    {
        // Validation and cloning of every operation, plus the duplicate check, finish before any
        // lock or directory is touched.
        ArgumentNullException.ThrowIfNull(operations);
        OutboxKey key = ValidateKey(boardId, clientInstanceId, scope);
        ClientSubmitOperationMessage[] replacement = operations
            .Select(operation => ValidateAndCloneOperation(
                operation,
                nameof(operations)))
            .ToArray();
        // An operation id that appears twice makes the distinct count smaller than the array
        // length. For example, ids a, b, a give 2 distinct against 3 items.
        if (replacement
                .Select(operation => operation.OperationId)
                .Distinct(StringComparer.Ordinal)
                .Count() != replacement.Length)
        {
            throw new ArgumentException(
                "Replacement operations must have unique operation ids.",
                nameof(operations));
        }

        string keyDirectory = GetKeyDirectory(key);
        lock (ProcessLocks.GetOrAdd(
            keyDirectory,
            static _ => new object()))
        {
            Directory.CreateDirectory(keyDirectory);
            using FileStream _ = AcquireFileLock(keyDirectory);
            CleanupInterruptedFiles(keyDirectory);
            // One GUID serves both names. "generation-<hex>" is the final directory name, and
            // slicing off the prefix reuses the same hex digits for ".generation-tmp-<hex>".
            string generationName = GenerationPrefix + Guid.NewGuid().ToString("N");
            string staging = StagingGenerationPrefix + generationName[GenerationPrefix.Length..];
            string stagingPath = Path.Combine(keyDirectory, staging);
            string generationPath = Path.Combine(keyDirectory, generationName);
            Directory.CreateDirectory(stagingPath);
            try
            {
                // Every entry in the replacement shares one timestamp, and their order is carried
                // only by Sequence.
                DateTimeOffset enqueuedAtUtc = DateTimeOffset.UtcNow;
                var documents = new List<StoredOutboxEntry>(replacement.Length);
                // Sequences are renumbered from 1 in list order, whatever they were before. An
                // empty list publishes an empty generation, which clears the queue.
                for (int index = 0; index < replacement.Length; index++)
                {
                    var document = new StoredOutboxEntry
                    {
                        FormatVersion = CurrentFormatVersion,
                        BoardId = key.BoardId,
                        ClientInstanceId = key.ClientInstanceId,
                        AuthorizationScopeId = key.AuthorizationScopeId,
                        MemberRole = key.MemberRole,
                        Sequence = index + 1L,
                        EnqueuedAtUtc = enqueuedAtUtc,
                        Operation = replacement[index]
                    };
                    // Each file goes into the staging directory, which no load reads, so a failure
                    // partway through leaves the active queue unchanged.
                    WriteAtomically(
                        Path.Combine(stagingPath, GetEntryFileName(document)),
                        document);
                    documents.Add(document);
                }

                // The directory rename comes before the marker switch, so the marker only ever
                // names a directory that is already complete.
                Directory.Move(stagingPath, generationPath);
                // This switch is the only filesystem operation that makes the
                // new queue visible. Either the previous generation is trusted
                // or the new generation is trusted; no empty/partial directory
                // is ever published.
                SwitchActiveGeneration(keyDirectory, generationName);
                // Older generations, and legacy top-level entry files, are deleted only once the
                // new marker is in place. A failure in between leaves at worst an unreferenced
                // generation that a later ReplaceAll removes.
                CleanupInactiveGenerations(keyDirectory, generationName);
                return documents.Select(ToPublicEntry).ToArray();
            }
            finally
            {
                // After a successful Directory.Move the staging path no longer exists, so this
                // delete only acts when something failed before the move.
                TryDeleteDirectory(stagingPath);
            }
        }
    }

    /// <summary>
    /// Acknowledges a server-authoritative operation and removes exactly one
    /// entry. Interrupted rename residue is invisible to subsequent loads.
    /// </summary>
    public bool Acknowledge(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope,
        string operationId)
        => Remove(boardId, clientInstanceId, scope, operationId);

    /// <summary>
    /// Removes one queued operation for the provided trusted identity only.
    /// Missing operation ids are a successful no-op.
    /// </summary>
    public bool Remove(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope,
        string operationId)
    {
        OutboxKey key = ValidateKey(boardId, clientInstanceId, scope);
        // The operation id is checked with the same character rules used for submitted operations,
        // so a malformed id throws rather than returning false.
        ValidateSafeEntityPart(operationId, nameof(operationId));
        string keyDirectory = GetKeyDirectory(key);
        lock (ProcessLocks.GetOrAdd(
            keyDirectory,
            static _ => new object()))
        {
            Directory.CreateDirectory(keyDirectory);
            using FileStream _ = AcquireFileLock(keyDirectory);
            CleanupInterruptedFiles(keyDirectory);
            LoadedOutboxEntry? target = LoadStoredEntries(
                ResolveActiveEntriesDirectory(keyDirectory),
                key).FirstOrDefault(entry => string.Equals(
                    entry.Document.Operation.OperationId,
                    operationId,
                    StringComparison.Ordinal));
            if (target is null)
            {
                return false;
            }

            // The entry's path comes from LoadedOutboxEntry, so the exact file that was validated
            // is the one removed, inside the active generation or the legacy directory.
            RemoveAtomically(target.Path);
            return true;
        }
    }

    /// <summary>
    /// Moves a board/client outbox created by an older preview layout aside so
    /// it can neither be trusted as a revision nor acknowledged as current.
    /// The preserved copy is intentionally inert metadata for user recovery.
    /// </summary>
    public bool QuarantineLegacyState(string boardId, string clientInstanceId)
    {
        // Legacy keys lack the scope and role parts, and GetLegacyKeyDirectory hashes a different
        // string, so this targets only directories from the older key layout.
        LegacyOutboxKey key = ValidateLegacyKey(boardId, clientInstanceId);
        string legacyDirectory = GetLegacyKeyDirectory(key);
        // A check without the lock lets the common case of no legacy state return without creating
        // a lock entry.
        if (!Directory.Exists(legacyDirectory))
        {
            return false;
        }

        lock (ProcessLocks.GetOrAdd(
            legacyDirectory,
            static _ => new object()))
        {
            // Checked again under the monitor, because another thread may have moved the directory
            // between the first check and taking the lock.
            if (!Directory.Exists(legacyDirectory))
            {
                return false;
            }

            // The lock file is closed before the move, because the directory being moved contains
            // it.
            using (AcquireFileLock(legacyDirectory))
            {
                CleanupInterruptedFiles(legacyDirectory);
            }

            string quarantineRoot = Path.Combine(_rootDirectory, ".legacy-quarantine");
            Directory.CreateDirectory(quarantineRoot);
            // A UTC timestamp, the hashed directory name and a fresh GUID together keep repeated
            // quarantines of the same key from colliding.
            string destinationName =
                $"{DateTime.UtcNow:yyyyMMddTHHmmssfffZ}-{Path.GetFileName(legacyDirectory)}-{Guid.NewGuid():N}";
            string destination = Path.Combine(quarantineRoot, destinationName);
            Directory.Move(legacyDirectory, destination);
            return true;
        }
    }

    /// <summary>
    /// The file is opened exclusively and held by the caller's using statement for the rest of its
    /// locked section. The file's contents are never read or written.
    /// </summary>
    private static FileStream AcquireFileLock(string directory)
        => new(
            Path.Combine(directory, ".outbox.lock"),
            FileMode.OpenOrCreate,
            FileAccess.ReadWrite,
            FileShare.None,
            bufferSize: 1,
            FileOptions.None);

    /// <summary>
    /// Returns the directory whose "*.json" files make up the queue, and throws
    /// InvalidDataException whenever the marker cannot be trusted.
    /// </summary>
    private static string ResolveActiveEntriesDirectory(string directory)
    {
        string marker = Path.Combine(directory, ActiveGenerationFileName);
        if (!File.Exists(marker))
        {
            // Entry files in the legacy layout remain readable, and the next
            // successful ReplaceAll migrates them as an atomically switched
            // generation.
            return directory;
        }

        string activeName;
        try
        {
            var markerInfo = new FileInfo(marker);
            // A valid marker holds 43 ASCII bytes ("generation-" plus 32 hex digits), so zero
            // bytes or more than 128 bytes can only be damage.
            if (markerInfo.Length <= 0 || markerInfo.Length > 128)
            {
                throw new InvalidDataException(
                    "The collaboration outbox generation pointer is invalid.");
            }

            activeName = File.ReadAllText(marker, Encoding.UTF8).Trim();
        }
        catch (InvalidDataException)
        {
            // Rethrown unchanged so the invalid-pointer message is not wrapped by the IO handler
            // below.
            throw;
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            throw new InvalidDataException(
                "The collaboration outbox generation pointer is unreadable.",
                exception);
        }

        // Only a name that passes IsGenerationName can be combined into a path, which rules out
        // separators and ".." segments.
        if (!IsGenerationName(activeName))
        {
            throw new InvalidDataException(
                "The collaboration outbox generation pointer is unsafe.");
        }

        string active = Path.GetFullPath(Path.Combine(directory, activeName));
        string rootWithSeparator = Path.GetFullPath(directory) + Path.DirectorySeparatorChar;
        // A second containment check on the resolved path, followed by a requirement that the
        // named generation actually exists.
        if (!active.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase) ||
            !Directory.Exists(active))
        {
            throw new InvalidDataException(
                "The active collaboration outbox generation is missing.");
        }

        return active;
    }

    private static void SwitchActiveGeneration(string directory, string generationName)
    {
        // Guards the one write that makes a generation visible, so the marker can only ever
        // receive a name that ResolveActiveEntriesDirectory would accept.
        if (!IsGenerationName(generationName))
        {
            throw new ArgumentException(
                "The collaboration outbox generation name is invalid.",
                nameof(generationName));
        }

        string marker = Path.Combine(directory, ActiveGenerationFileName);
        string temporary = marker + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            // CreateNew on a GUID-named temp file, WriteThrough and a disk flush make sure the new
            // pointer is on disk before the rename below publishes it.
            using (FileStream stream = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 256,
                FileOptions.WriteThrough))
            {
                byte[] bytes = Encoding.UTF8.GetBytes(generationName);
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            // Overwriting rename replaces the old marker in one step, so readers see either the
            // old generation name or the new one.
            File.Move(temporary, marker, overwrite: true);
        }
        finally
        {
            // No-op after a successful move. After a failure it removes the temp file, which
            // CleanupInterruptedFiles would otherwise sweep later.
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Accepts exactly "generation-" followed by 32 hex digits, the Guid "N" form. For example,
    /// "generation-" plus "0123456789abcdef0123456789abcdef" passes, while a name with 31 digits or
    /// a '/' fails.
    /// </summary>
    private static bool IsGenerationName(string value)
        => value.StartsWith(GenerationPrefix, StringComparison.Ordinal) &&
           value.Length == GenerationPrefix.Length + 32 &&
           value[GenerationPrefix.Length..].All(Uri.IsHexDigit);

    /// <summary>
    /// Runs only after SwitchActiveGeneration, from ReplaceAll, so the generation being kept is
    /// already the one readers resolve.
    /// </summary>
    private static void CleanupInactiveGenerations(string directory, string activeGenerationName)
    {
        foreach (string path in Directory.EnumerateDirectories(
            directory,
            GenerationPrefix + "*",
            SearchOption.TopDirectoryOnly))
        {
            string name = Path.GetFileName(path);
            // Both the name check and the generation-name test must pass, so unrelated directories
            // that merely start with the prefix are left alone.
            if (!string.Equals(
                    name,
                    activeGenerationName,
                    StringComparison.OrdinalIgnoreCase) &&
                IsGenerationName(name))
            {
                TryDeleteDirectory(path);
            }
        }

        // Only after the switch is a legacy top-level queue stale. Crashes
        // before the switch therefore leave it intact.
        foreach (string legacyEntry in Directory.EnumerateFiles(
            directory,
            "*.json",
            SearchOption.TopDirectoryOnly))
        {
            // The lock file and marker do not end in ".json", so only top-level entry files are
            // removed here.
            TryDelete(legacyEntry);
        }
    }

    /// <summary>
    /// Creates a new entry file only. Because the final rename refuses to overwrite, an existing
    /// file with the same sequence and operation hash makes the write throw instead of being
    /// replaced.
    /// </summary>
    private static void WriteAtomically(
        string target,
        StoredOutboxEntry document)
    {
        string temporary = target + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            byte[] payload = JsonSerializer.SerializeToUtf8Bytes(
                document,
                CollaborationProtocolJson.Options);
            // The size check runs before any file is created, so an oversized entry leaves nothing
            // on disk.
            if (payload.Length == 0 || payload.Length > MaximumStoredEntryBytes)
            {
                throw new InvalidDataException(
                    "The serialized outbox entry exceeds the metadata frame limit.");
            }

            using (FileStream stream = new(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 16 * 1024,
                FileOptions.WriteThrough))
            {
                stream.Write(payload);
                stream.Flush(flushToDisk: true);
            }

            // The temp name ends in a GUID rather than ".json", so a crash before this rename
            // leaves a file that LoadStoredEntries does not enumerate.
            File.Move(temporary, target, overwrite: false);
        }
        finally
        {
            TryDelete(temporary);
        }
    }

    /// <summary>
    /// Used only by Remove, on a path that LoadStoredEntries has just validated.
    /// </summary>
    private static void RemoveAtomically(string path)
    {
        string tombstone = path + ".removed-" + Guid.NewGuid().ToString("N");
        // Publish removal with a rename first, then remove the inactive
        // tombstone. A crash between those steps still cannot become visible
        // as an unchanged duplicate operation.
        File.Move(path, tombstone, overwrite: false);
        // The tombstone name no longer ends in ".json", so if this delete fails the entry stays
        // invisible to loads.
        TryDelete(tombstone);
    }

    /// <summary>
    /// Reads every top-level "*.json" file, validates each against the key, and returns them sorted
    /// by Sequence. A single bad file makes the whole call throw.
    /// </summary>
    private static List<LoadedOutboxEntry> LoadStoredEntries(
        string directory,
        OutboxKey key)
    {
        var entries = new List<LoadedOutboxEntry>();
        var operationIds = new HashSet<string>(StringComparer.Ordinal);
        var sequences = new HashSet<long>();
        foreach (string path in Directory.EnumerateFiles(
            directory,
            "*.json",
            SearchOption.TopDirectoryOnly))
        {
            StoredOutboxEntry document;
            try
            {
                var info = new FileInfo(path);
                // The size is checked before reading, so a huge or empty file is rejected without
                // loading it into memory.
                if (info.Length <= 0 || info.Length > MaximumStoredEntryBytes)
                {
                    throw new InvalidDataException(
                        "The entry length is outside the allowed metadata frame size.");
                }

                byte[] payload = File.ReadAllBytes(path);
                document = JsonSerializer.Deserialize<StoredOutboxEntry>(
                               payload,
                               CollaborationProtocolJson.Options)
                           ?? throw new InvalidDataException("The entry document was empty.");
                // ValidateStoredEntry also replaces document.Operation with a validated clone
                // before the entry is kept.
                ValidateStoredEntry(document, key, path);
            }
            catch (InvalidDataException)
            {
                throw;
            }
            catch (Exception exception) when (
                exception is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
            {
                throw new InvalidDataException(
                    $"The collaboration outbox contains an unreadable entry '{Path.GetFileName(path)}'.",
                    exception);
            }

            // Two files claiming the same sequence, or the same operation id, make the ordering or
            // the duplicate detection in Enqueue ambiguous, so either case fails the load.
            if (!sequences.Add(document.Sequence))
            {
                throw new InvalidDataException(
                    "The collaboration outbox contains a duplicate sequence.");
            }

            if (!operationIds.Add(document.Operation.OperationId))
            {
                throw new InvalidDataException(
                    "The collaboration outbox contains a duplicate operation id.");
            }

            entries.Add(new LoadedOutboxEntry(path, document));
        }

        // Enumeration order is not guaranteed, so the result is sorted numerically by Sequence.
        entries.Sort((left, right) => left.Document.Sequence.CompareTo(right.Document.Sequence));
        return entries;
    }

    /// <summary>
    /// Checks that a file read from disk belongs to this key and is well formed, in the same way
    /// new operations are checked.
    /// </summary>
    private static void ValidateStoredEntry(
        StoredOutboxEntry document,
        OutboxKey key,
        string path)
    {
        if (document.FormatVersion != CurrentFormatVersion)
        {
            throw new InvalidDataException(
                "The collaboration outbox entry uses an unsupported format version.");
        }

        // All four identity fields must match ordinally, so a file copied from another board,
        // client, scope or role is rejected even inside this directory.
        if (!string.Equals(document.BoardId, key.BoardId, StringComparison.Ordinal) ||
            !string.Equals(document.ClientInstanceId, key.ClientInstanceId, StringComparison.Ordinal) ||
            !string.Equals(
                document.AuthorizationScopeId,
                key.AuthorizationScopeId,
                StringComparison.Ordinal) ||
            !string.Equals(document.MemberRole, key.MemberRole, StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The collaboration outbox entry belongs to a different board, client, identity, or role.");
        }

        // Sequences start at 1 in both Enqueue and ReplaceAll, and a default timestamp means the
        // field was absent from the JSON.
        if (document.Sequence <= 0 ||
            document.EnqueuedAtUtc == default)
        {
            throw new InvalidDataException(
                "The collaboration outbox entry has invalid ordering metadata.");
        }

        try
        {
            // Stored operations pass through the same checks as new submissions, and the document
            // keeps the cloned copy.
            document.Operation = ValidateAndCloneOperation(
                document.Operation,
                nameof(document.Operation));
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException(
                "The collaboration outbox entry contains an invalid operation.",
                exception);
        }

        // The file name must equal the name derived from the document's own sequence and operation
        // id. For sequence 7 that is "00000000000000000007-" followed by the hash hex and ".json",
        // so a renamed or edited file is detected.
        string expectedFileName = GetEntryFileName(document);
        if (!string.Equals(
            Path.GetFileName(path),
            expectedFileName,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The collaboration outbox entry filename does not match its identity metadata.");
        }
    }

    /// <summary>
    /// Returns a detached copy only after type, ids, revisions, action, payload shape and
    /// serialized size have all passed. Every failure is reported as ArgumentException under
    /// parameterName.
    /// </summary>
    private static ClientSubmitOperationMessage ValidateAndCloneOperation(
        ClientSubmitOperationMessage operation,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(operation, parameterName);
        if (!string.Equals(
            operation.Type,
            "submitOperation",
            StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Only submit-operation protocol messages can enter the outbox.",
                parameterName);
        }

        // Operation ids only ever reach the filesystem as SHA-256 input in GetEntryFileName, so
        // '.' and ':' allowed here never become path segments.
        ValidateSafeEntityPart(operation.OperationId, nameof(operation.OperationId));
        if (operation.BaseRevision < 0)
        {
            throw new ArgumentException(
                "The base revision cannot be negative.",
                parameterName);
        }

        ValidateSafeEntityPart(operation.EntityKind, nameof(operation.EntityKind));
        ValidateSafeEntityPart(operation.EntityId, nameof(operation.EntityId));
        if (!CollaborationOperationActions.IsSupported(operation.Action))
        {
            throw new ArgumentException(
                "The operation action is not supported.",
                parameterName);
        }

        // ExpectedEntityVersion is nullable, and the "is < 0" pattern accepts null while rejecting
        // negative values.
        if (operation.ExpectedEntityVersion is < 0)
        {
            throw new ArgumentException(
                "The expected entity version cannot be negative.",
                parameterName);
        }

        // Only an object or a JSON null payload is accepted. Arrays, strings, numbers and an
        // undefined element are refused before the recursive scan.
        switch (operation.Payload.ValueKind)
        {
            case JsonValueKind.Object:
            case JsonValueKind.Null:
                ValidateMetadataOnly(operation.Payload, parameterName);
                break;
            default:
                throw new ArgumentException(
                    "An operation payload must be a metadata object or JSON null.",
                    parameterName);
        }

        try
        {
            // The size is measured on the serialized operation as a whole, so large metadata
            // anywhere in it counts against the limit.
            byte[] payload = CollaborationProtocolJson.Serialize(operation);
            if (payload.Length == 0 || payload.Length > MaximumOperationBytes)
            {
                throw new ArgumentException(
                    "The operation exceeds the collaboration metadata message limit.",
                    parameterName);
            }

            // Round-tripping through JSON produces an object that shares no references with the
            // input.
            ClientSubmitOperationMessage clone =
                CollaborationProtocolJson.Deserialize<ClientSubmitOperationMessage>(payload)
                ?? throw new ArgumentException(
                    "The operation could not be cloned.",
                    parameterName);
            // Clone gives the payload JsonElement a lifetime independent of any JsonDocument it
            // was parsed from.
            clone.Payload = clone.Payload.Clone();
            return clone;
        }
        catch (JsonException exception)
        {
            throw new ArgumentException(
                "The operation is not valid collaboration metadata.",
                parameterName,
                exception);
        }
    }

    /// <summary>
    /// Walks the payload recursively and rejects blob-like property names at any depth, "data:"
    /// strings, and undefined elements. Numbers, booleans and nulls pass.
    /// </summary>
    private static void ValidateMetadataOnly(
        JsonElement element,
        string parameterName)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (JsonProperty property in element.EnumerateObject())
                {
                    if (IsRawBlobField(property.Name))
                    {
                        throw new ArgumentException(
                            $"Payload field '{property.Name}' would embed blob bytes; store a blob id or hash instead.",
                            parameterName);
                    }

                    ValidateMetadataOnly(property.Value, parameterName);
                }

                break;
            case JsonValueKind.Array:
                foreach (JsonElement child in element.EnumerateArray())
                {
                    ValidateMetadataOnly(child, parameterName);
                }

                break;
            case JsonValueKind.String:
                // The check is case-insensitive, so "DATA:image/png;..." is rejected as well.
                if (element.GetString()?.StartsWith(
                    "data:",
                    StringComparison.OrdinalIgnoreCase) == true)
                {
                    throw new ArgumentException(
                        "Data URIs are blob content and cannot be persisted in the collaboration outbox.",
                        parameterName);
                }

                break;
            case JsonValueKind.Undefined:
                throw new ArgumentException(
                    "The operation payload is undefined.",
                    parameterName);
        }
    }

    /// <summary>
    /// Property names are reduced to lowercase ASCII letters and digits first. "raw_Bytes" becomes
    /// "rawbytes" and is rejected for ending in "bytes", "imageBase64Png" is rejected for
    /// containing "base64", and "blobId" becomes "blobid" and is allowed.
    /// </summary>
    private static bool IsRawBlobField(string propertyName)
    {
        string normalized = new(propertyName
            .Where(character => char.IsAsciiLetterOrDigit(character))
            .Select(character => char.ToLowerInvariant(character))
            .ToArray());
        return normalized is "blob" or "binary" or "binarydata" or "base64" or "datauri" ||
               normalized.EndsWith("bytes", StringComparison.Ordinal) ||
               normalized.Contains("base64", StringComparison.Ordinal);
    }

    /// <summary>
    /// Field-by-field equality used to tell a harmless replay from a conflicting reuse of an
    /// operation id. The payload is compared by raw text, not by JSON meaning.
    /// </summary>
    private static bool OperationsMatch(
        ClientSubmitOperationMessage left,
        ClientSubmitOperationMessage right)
        => string.Equals(left.Type, right.Type, StringComparison.Ordinal) &&
           string.Equals(left.OperationId, right.OperationId, StringComparison.Ordinal) &&
           left.BaseRevision == right.BaseRevision &&
           string.Equals(left.EntityKind, right.EntityKind, StringComparison.Ordinal) &&
           string.Equals(left.EntityId, right.EntityId, StringComparison.Ordinal) &&
           string.Equals(left.Action, right.Action, StringComparison.Ordinal) &&
           left.ExpectedEntityVersion == right.ExpectedEntityVersion &&
           string.Equals(
               left.Payload.GetRawText(),
               right.Payload.GetRawText(),
               StringComparison.Ordinal);

    /// <summary>
    /// The operation is cloned again on the way out, so callers cannot change the stored document
    /// or another caller's result. The timestamp is normalized to a zero offset.
    /// </summary>
    private static CollaborationOutboxEntry ToPublicEntry(StoredOutboxEntry document)
        => new(
            document.Sequence,
            document.EnqueuedAtUtc.ToUniversalTime(),
            ValidateAndCloneOperation(document.Operation, nameof(document.Operation)));

    /// <summary>
    /// Example of why lengths are included: without them, board "ab" with client "c" and board "a"
    /// with client "bc" would produce the same string, but with lengths they become "2:ab1:c" and
    /// "1:a2:bc". The "v2:" prefix keeps this string distinct from legacy material.
    /// </summary>
    private string GetKeyDirectory(OutboxKey key)
    {
        // A length-prefixed representation is unambiguous for all four exact
        // identity dimensions. Hashing its bytes prevents '_' from becoming a
        // path delimiter and allows no traversal segments.
        string material =
            $"v2:{key.BoardId.Length}:{key.BoardId}" +
            $"{key.ClientInstanceId.Length}:{key.ClientInstanceId}" +
            $"{key.AuthorizationScopeId.Length}:{key.AuthorizationScopeId}" +
            $"{key.MemberRole.Length}:{key.MemberRole}";
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Path.Combine(_rootDirectory, Convert.ToHexString(digest).ToLowerInvariant());
    }

    /// <summary>
    /// Hashes only board and client, without the "v2:" prefix, so it names the directory used by
    /// the older layout. QuarantineLegacyState moves that directory aside.
    /// </summary>
    private string GetLegacyKeyDirectory(LegacyOutboxKey key)
    {
        string material =
            $"{key.BoardId.Length}:{key.BoardId}" +
            $"{key.ClientInstanceId.Length}:{key.ClientInstanceId}";
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(material));
        return Path.Combine(
            _rootDirectory,
            Convert.ToHexString(digest).ToLowerInvariant());
    }

    private static OutboxKey ValidateKey(
        string boardId,
        string clientInstanceId,
        CollaborationPersistenceScope scope)
    {
        // The scope's two identity fields are used as given. Only a null scope is rejected here.
        ArgumentNullException.ThrowIfNull(scope);
        ValidateBoardId(boardId, nameof(boardId));
        ValidateSafeEntityPart(clientInstanceId, nameof(clientInstanceId));
        return new OutboxKey(
            boardId,
            clientInstanceId,
            scope.AuthorizationScopeId,
            scope.MemberRole);
    }

    private static LegacyOutboxKey ValidateLegacyKey(string boardId, string clientInstanceId)
    {
        ValidateBoardId(boardId, nameof(boardId));
        ValidateSafeEntityPart(clientInstanceId, nameof(clientInstanceId));
        return new LegacyOutboxKey(boardId, clientInstanceId);
    }

    /// <summary>
    /// Requires 1 to 128 characters that are ASCII letters, digits, '-' or '_'. For example,
    /// "board_01" passes, while "board.01" or a whitespace-only value throws.
    /// </summary>
    private static void ValidateBoardId(string? value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128)
        {
            throw new ArgumentException(
                "A board id of at most 128 characters is required.",
                parameterName);
        }

        foreach (char character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_')
            {
                throw new ArgumentException(
                    "The board id contains an unsafe character.",
                    parameterName);
            }
        }
    }

    private static void ValidateSafeEntityPart(
        string? value,
        string parameterName)
    {
        // Allows up to 160 characters, and accepts ':' and '.' in addition to the board-id
        // characters. Non-ASCII letters fail because only ASCII letters or digits are accepted.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 160)
        {
            throw new ArgumentException(
                "A safe identifier of at most 160 characters is required.",
                parameterName);
        }

        foreach (char character in value)
        {
            if (!char.IsAsciiLetterOrDigit(character) &&
                character is not '-' and not '_' and not ':' and not '.')
            {
                throw new ArgumentException(
                    "The identifier contains an unsafe character.",
                    parameterName);
            }
        }
    }

    /// <summary>
    /// The D20 format zero-pads the sequence to 20 digits, which is enough for any long, so file
    /// names sort in the same order as sequences. Hashing the operation id keeps its characters out
    /// of the name.
    /// </summary>
    private static string GetEntryFileName(StoredOutboxEntry document)
    {
        byte[] operationHash = SHA256.HashData(
            Encoding.UTF8.GetBytes(document.Operation.OperationId));
        return $"{document.Sequence:D20}-{Convert.ToHexString(operationHash).ToLowerInvariant()}.json";
    }

    /// <summary>
    /// Called under the lock at the start of every public operation, on the key directory (or the
    /// legacy directory). It removes leftover temp files and tombstones at that level and any
    /// unfinished staging directories.
    /// </summary>
    private static void CleanupInterruptedFiles(string directory)
    {
        foreach (string path in Directory.EnumerateFiles(
                     directory,
                     "*.tmp-*",
                     SearchOption.TopDirectoryOnly)
                     .Concat(Directory.EnumerateFiles(
                         directory,
                         "*.removed-*",
                         SearchOption.TopDirectoryOnly)))
        {
            TryDelete(path);
        }

        // A staged list is invisible until its atomic directory rename. Remove
        // one that was interrupted.
        foreach (string path in Directory.EnumerateDirectories(
            directory,
            StagingGenerationPrefix + "*",
            SearchOption.TopDirectoryOnly))
        {
            TryDeleteDirectory(path);
        }
    }

    /// <summary>
    /// Swallows every error, because callers use it only for files that are no longer visible or
    /// needed.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // A leftover temporary or removed-tombstone file is inert because
            // every visible entry has a committed `.json` name.
        }
    }

    /// <summary>
    /// Recursive and error-swallowing, so a directory that cannot be deleted now is retried on a
    /// later call.
    /// </summary>
    private static void TryDeleteDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, recursive: true);
            }
        }
        catch
        {
            // Generation directories are cleaned on a later trusted access.
            // Their visibility is governed by the committed marker switch.
        }
    }

    /// <summary>
    /// Serialized shape of one entry file. The identity fields repeat the key so that
    /// ValidateStoredEntry can detect files that belong to another queue.
    /// </summary>
    private sealed class StoredOutboxEntry
    {
        public int FormatVersion { get; set; }
        public long Sequence { get; set; }
        public DateTimeOffset EnqueuedAtUtc { get; set; }
        public string BoardId { get; set; } = string.Empty;
        public string ClientInstanceId { get; set; } = string.Empty;
        public string AuthorizationScopeId { get; set; } = string.Empty;
        public string MemberRole { get; set; } = string.Empty;
        public ClientSubmitOperationMessage Operation { get; set; } = new();
    }

    /// <summary>
    /// Keeps the file path next to the parsed document, so Remove can delete exactly the file that
    /// was validated.
    /// </summary>
    private sealed record LoadedOutboxEntry(
        string Path,
        StoredOutboxEntry Document);

    /// <summary>
    /// Full identity of one queue. All four parts feed the hashed directory name and are compared
    /// ordinally against every stored entry.
    /// </summary>
    private sealed record OutboxKey(
        string BoardId,
        string ClientInstanceId,
        string AuthorizationScopeId,
        string MemberRole);

    /// <summary>
    /// Board and client pair from the older layout, used only to locate a directory for quarantine.
    /// </summary>
    private sealed record LegacyOutboxKey(
        string BoardId,
        string ClientInstanceId);
}
