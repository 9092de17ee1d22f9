/*
 * Keeps invitation grants for each board in memory, indexed both by grant id and by the SHA-256
 * hash of the token, and mirrors each grant as a JSON file in a per-board folder under "invites".
 * The constructor loads every board folder and lets startup fail on malformed, oversized or
 * duplicate records. Bootstrapping, issuing, role changes and revocation write the file first and
 * only then update the indexes, all under one lock. Authorization looks up the token hash and
 * returns a cancellation token that fires when the grant is changed or revoked, or when the
 * registry is disposed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

internal sealed partial class BoardInviteTokenRegistry : IDisposable
{
    /// <summary>
    /// Two views over the same records; every add and replace updates both dictionaries so they
    /// never disagree about which grants exist.
    /// </summary>
    private sealed class BoardGrantIndex
    {
        public Dictionary<string, GrantRecord> ById { get; } =
            new(StringComparer.Ordinal);

        public Dictionary<string, GrantRecord> ByTokenHash { get; } =
            new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Immutable in-memory form of a grant; changes build a new instance with `with` and swap it
    /// into both indexes. Path is the grant's JSON file.
    /// </summary>
    private sealed record GrantRecord(
        string GrantId,
        string TokenHash,
        CollaborationMemberRole Role,
        string Label,
        string Origin,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        DateTimeOffset? RevokedAt,
        string Path,
        // Per-grant cancellation lets an already-authorised session stop as soon as
        // a role change or revocation is accepted.
        CancellationTokenSource Invalidated);

    /// <summary>
    /// On-disk shape of a grant, without the file path and the cancellation source; Persist always
    /// writes FormatVersion 2.
    /// </summary>
    private sealed record PersistedGrant(
        int FormatVersion,
        string GrantId,
        string TokenHash,
        CollaborationMemberRole Role,
        string Label,
        string Origin,
        DateTimeOffset CreatedAt,
        DateTimeOffset UpdatedAt,
        DateTimeOffset? RevokedAt);

    /// <summary>
    /// A grant file is named grant id plus this suffix, so CreateRecord recovers the id by
    /// stripping it and loading finds files by it.
    /// </summary>
    private const string GrantSuffix = ".grant.json";

    /// <summary>
    /// Caps a grant file at 16 KiB when reading; Persist also uses it as the write buffer size.
    /// </summary>
    private const int MaximumGrantFileBytes = 16 * 1024;

    /// <summary>
    /// Counted over ById, so revoked grants still take up room; checked before each new grant and
    /// while loading.
    /// </summary>
    private const int MaximumGrantsPerBoard = 10_000;

    private readonly string _directory;

    /// <summary>
    /// Board id to its grant index, with ordinal keys; entries are created lazily and removed only
    /// by Dispose.
    /// </summary>
    private readonly Dictionary<string, BoardGrantIndex> _boards =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Guards _boards, every index and _disposed; file writes happen while it is held, so
    /// persistence and index updates for all boards are serialized.
    /// </summary>
    private readonly object _gate = new();

    private bool _disposed;

    public BoardInviteTokenRegistry(string dataPath)
    {
        // GetFullPath resolves a relative dataPath against the current directory.
        _directory = Path.Combine(Path.GetFullPath(dataPath), "invites");
        Directory.CreateDirectory(_directory);
        // Runs before the instance is shared, which is why loading calls the *Locked helpers
        // without taking _gate.
        LoadPersistedGrants();
    }

    /// <summary>
    /// Idempotent for a configured token: the same token and role return the existing grant, even a
    /// revoked one, while a different role throws.
    /// </summary>
    public HostedGrantSummary EnsureBootstrapGrant(
        string boardId,
        string token,
        CollaborationMemberRole role,
        string label)
    {
        ValidateBoardAndRole(boardId, role);
        ValidateToken(token);
        // Only the hash is ever stored; it is computed before taking the lock.
        string tokenHash = HashToken(token);
        string normalizedLabel = NormalizeLabel(label);

        lock (_gate)
        {
            ThrowIfDisposed();
            BoardGrantIndex board = GetOrCreateBoardLocked(boardId);
            if (board.ByTokenHash.TryGetValue(tokenHash, out GrantRecord? existing))
            {
                if (existing.Role != role)
                {
                    throw new InvalidOperationException(
                        "A configured hosted invitation token cannot grant multiple roles.");
                }

                return ToSummary(existing);
            }

            // Capacity is checked only when a new record will really be added.
            EnsureCapacity(board);
            DateTimeOffset now = DateTimeOffset.UtcNow;
            GrantRecord record = CreateRecord(
                tokenHash,
                role,
                normalizedLabel,
                "bootstrap",
                now,
                now,
                revokedAt: null,
                BuildNewGrantPath(boardId));
            // Writing before indexing means a failed write leaves memory unchanged; the exception
            // reaches the caller.
            Persist(record);
            AddLocked(board, record);
            return ToSummary(record);
        }
    }

    /// <summary>
    /// Builds a label from the role, e.g. Editor gives "Configured editor".
    /// </summary>
    public void Register(string boardId, string token, CollaborationMemberRole role) =>
        EnsureBootstrapGrant(boardId, token, role, $"Configured {role.ToString().ToLowerInvariant()}");

    /// <summary>
    /// Generates a fresh random token; the plaintext is returned only here, and afterwards only its
    /// hash exists.
    /// </summary>
    public HostedGrantIssue Issue(
        string boardId,
        CollaborationMemberRole role,
        string label)
    {
        ValidateBoardAndRole(boardId, role);
        string normalizedLabel = NormalizeLabel(label);
        lock (_gate)
        {
            ThrowIfDisposed();
            BoardGrantIndex board = GetOrCreateBoardLocked(boardId);
            EnsureCapacity(board);
            string token;
            string tokenHash;
            // Retries while the hash already exists on this board; other boards are not checked.
            do
            {
                // 32 random bytes give 44 base64 characters with one '=' pad, so the URL-safe
                // token is 43 characters.
                token = Base64Url(RandomNumberGenerator.GetBytes(32));
                tokenHash = HashToken(token);
            } while (board.ByTokenHash.ContainsKey(tokenHash));

            DateTimeOffset now = DateTimeOffset.UtcNow;
            GrantRecord record = CreateRecord(
                tokenHash, role, normalizedLabel, "admin", now, now, null, BuildNewGrantPath(boardId));
            Persist(record);
            AddLocked(board, record);
            return new HostedGrantIssue(ToSummary(record), token);
        }
    }

    /// <summary>
    /// An invalid board id yields an empty list instead of throwing. Revoked grants are included,
    /// ordered by creation time and then id so the order is stable.
    /// </summary>
    public IReadOnlyList<HostedGrantSummary> List(string boardId)
    {
        if (!BoardIdRules.IsValid(boardId))
        {
            return [];
        }

        lock (_gate)
        {
            ThrowIfDisposed();
            if (!_boards.TryGetValue(boardId, out BoardGrantIndex? board))
            {
                return [];
            }

            return board.ById.Values
                .OrderBy(grant => grant.CreatedAt)
                .ThenBy(grant => grant.GrantId, StringComparer.Ordinal)
                .Select(ToSummary)
                .ToArray();
        }
    }

    /// <summary>
    /// Returns false only when the board or grant is unknown; a revoked grant or an unchanged role
    /// returns true with changed false, so revoked grants keep their role.
    /// </summary>
    public bool TrySetRole(
        string boardId,
        string grantId,
        CollaborationMemberRole role,
        out HostedGrantSummary? summary,
        out bool changed)
    {
        ValidateBoardAndRole(boardId, role);
        ValidateGrantId(grantId);
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!TryGetGrantLocked(boardId, grantId, out BoardGrantIndex? board, out GrantRecord? current))
            {
                summary = null;
                changed = false;
                return false;
            }

            if (current.RevokedAt is not null || current.Role == role)
            {
                summary = ToSummary(current);
                changed = false;
                return true;
            }

            // The replacement gets its own source: sessions authorized under the old role lose
            // their token below, while new authorizations get a live one.
            var invalidated = new CancellationTokenSource();
            GrantRecord replacement = current with
            {
                Role = role,
                UpdatedAt = DateTimeOffset.UtcNow,
                Invalidated = invalidated
            };
            // If the write fails, the new source is disposed and nothing in memory changes; the
            // old grant and its token stay valid.
            try
            {
                Persist(replacement);
            }
            catch
            {
                invalidated.Dispose();
                throw;
            }

            // Swapping the indexes before cancelling means a callback that queries the registry on
            // this thread, which re-enters the lock, already sees the new role.
            ReplaceLocked(board!, current, replacement);
            InvalidateAndDispose(current.Invalidated);
            summary = ToSummary(replacement);
            changed = true;
            return true;
        }
    }

    /// <summary>
    /// Revocation keeps the grant stored with RevokedAt set; it is never deleted.
    /// </summary>
    public bool TryRevoke(
        string boardId,
        string grantId,
        out HostedGrantSummary? summary,
        out bool changed)
    {
        if (!BoardIdRules.IsValid(boardId))
        {
            throw new ArgumentException("The board id is unsafe.", nameof(boardId));
        }

        ValidateGrantId(grantId);
        lock (_gate)
        {
            ThrowIfDisposed();
            if (!TryGetGrantLocked(boardId, grantId, out BoardGrantIndex? board, out GrantRecord? current))
            {
                summary = null;
                changed = false;
                return false;
            }

            if (current.RevokedAt is not null)
            {
                summary = ToSummary(current);
                changed = false;
                return true;
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            var invalidated = new CancellationTokenSource();
            // The replacement source starts cancelled, so the revoked record can never hand out a
            // live token.
            invalidated.Cancel();
            GrantRecord replacement = current with
            {
                UpdatedAt = now,
                RevokedAt = now,
                Invalidated = invalidated
            };
            try
            {
                Persist(replacement);
            }
            catch
            {
                invalidated.Dispose();
                throw;
            }

            ReplaceLocked(board!, current, replacement);
            InvalidateAndDispose(current.Invalidated);
            summary = ToSummary(replacement);
            changed = true;
            return true;
        }
    }

    /// <summary>
    /// The board id only serves as a dictionary key, so an unknown id fails the lookup. The
    /// returned token belongs to the grant's current source and is cancelled by a later role
    /// change, revocation or Dispose.
    /// </summary>
    public bool TryAuthorizeGrant(
        string boardId, string? token, out HostedGrantAuthorization? authorization)
    {
        // A null token is hashed as the empty string, which no stored grant matches unless such a
        // hash was persisted.
        string tokenHash = HashToken(token ?? string.Empty);
        lock (_gate)
        {
            ThrowIfDisposed();
            if (_boards.TryGetValue(boardId, out BoardGrantIndex? board) &&
                board.ByTokenHash.TryGetValue(tokenHash, out GrantRecord? grant) &&
                grant.RevokedAt is null &&
                !grant.Invalidated.IsCancellationRequested)
            {
                authorization = new HostedGrantAuthorization(
                    grant.GrantId, grant.Role, grant.Invalidated.Token);
                return true;
            }
        }

        authorization = null;
        return false;
    }

    /// <summary>
    /// Role-only wrapper that drops the grant id and the cancellation token.
    /// </summary>
    public bool TryAuthorize(
        string boardId, string? token, out CollaborationMemberRole role)
    {
        if (TryAuthorizeGrant(boardId, token, out HostedGrantAuthorization? authorization))
        {
            role = authorization!.Role;
            return true;
        }

        role = default;
        return false;
    }

    /// <summary>
    /// Returns false after disposal instead of throwing, and false once the role differs from the
    /// one the caller was authorized with.
    /// </summary>
    public bool IsActive(
        string boardId,
        string grantId,
        CollaborationMemberRole expectedRole)
    {
        lock (_gate)
        {
            return !_disposed &&
                   TryGetGrantLocked(boardId, grantId, out _, out GrantRecord? grant) &&
                   grant.RevokedAt is null &&
                   !grant.Invalidated.IsCancellationRequested &&
                   grant.Role == expectedRole;
        }
    }

    /// <summary>
    /// Runs the action inside the lock, so no role change or revocation can slip between the check
    /// and the action; every other registry call waits until it returns.
    /// </summary>
    public bool TryExecuteIfActive(
        string boardId,
        string grantId,
        CollaborationMemberRole expectedRole,
        Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            if (_disposed ||
                !TryGetGrantLocked(boardId, grantId, out _, out GrantRecord? grant) ||
                grant.RevokedAt is not null ||
                grant.Invalidated.IsCancellationRequested ||
                grant.Role != expectedRole)
            {
                return false;
            }

            // Because Monitor is reentrant, the action may call back into this registry on the
            // same thread; its exceptions propagate and the lock is still released.
            action();
            return true;
        }
    }

    /// <summary>
    /// Idempotent. Cancels every grant's source so open sessions stop, then clears the boards;
    /// afterwards most public methods throw ObjectDisposedException, while IsActive and
    /// TryExecuteIfActive return false.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            foreach (GrantRecord grant in _boards.Values.SelectMany(board => board.ById.Values))
            {
                InvalidateAndDispose(grant.Invalidated);
            }

            _boards.Clear();
        }
    }

    /// <summary>
    /// Each subfolder name is a board id, and folders whose names fail BoardIdRules are skipped.
    /// Records are staged per board and indexed only once the whole board validates; any failure
    /// throws out of the constructor.
    /// </summary>
    private void LoadPersistedGrants()
    {
        foreach (string boardDirectory in Directory
            .EnumerateDirectories(_directory, "*", SearchOption.TopDirectoryOnly))
        {
            string boardId = Path.GetFileName(boardDirectory);
            if (!BoardIdRules.IsValid(boardId))
            {
                continue;
            }

            var staged = new List<GrantRecord>();
            foreach (string file in Directory.EnumerateFiles(
                boardDirectory, $"*{GrantSuffix}", SearchOption.TopDirectoryOnly))
            {
                // Checked before loading, so the 10,001st grant file is what fails.
                if (staged.Count >= MaximumGrantsPerBoard)
                {
                    throw new InvalidDataException(
                        $"Hosted grant state for board '{boardId}' exceeds the {MaximumGrantsPerBoard}-record limit.");
                }

                GrantRecord? grant = TryLoad(file);
                if (grant is null)
                {
                    throw new InvalidDataException(
                        $"Hosted grant state '{Path.GetFileName(file)}' is malformed; startup is denied.");
                }

                staged.Add(grant);
            }

            // Duplicate ids or hashes would make AddLocked throw halfway, so both are found first
            // and the staged sources are disposed before failing.
            HashSet<string> duplicateIds = staged
                .GroupBy(item => item.GrantId, StringComparer.Ordinal)
                .Where(group => group.Count() != 1)
                .Select(group => group.Key)
                .ToHashSet(StringComparer.Ordinal);
            HashSet<string> duplicateHashes = staged
                .GroupBy(item => item.TokenHash, StringComparer.Ordinal)
                .Where(group => group.Count() != 1)
                .Select(group => group.Key)
                .ToHashSet(StringComparer.Ordinal);
            if (duplicateIds.Count != 0 || duplicateHashes.Count != 0)
            {
                foreach (GrantRecord grant in staged)
                {
                    InvalidateAndDispose(grant.Invalidated);
                }

                throw new InvalidDataException(
                    $"Hosted grant state for board '{boardId}' contains duplicate identities; startup is denied.");
            }

            BoardGrantIndex board = GetOrCreateBoardLocked(boardId);
            foreach (GrantRecord grant in staged)
            {
                AddLocked(board, grant);
            }
        }
    }

    /// <summary>
    /// Rejects empty files and files over 16 KiB up front, then checks again while reading, so a
    /// file that grows after the length check still cannot exceed the cap.
    /// </summary>
    private static byte[] ReadBoundedGrantFile(string path)
    {
        using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096,
            FileOptions.SequentialScan);
        if (stream.Length <= 0 || stream.Length > MaximumGrantFileBytes)
        {
            throw new InvalidDataException(
                "The hosted grant record exceeds its safe size limit.");
        }

        // Capacity is preset to the reported length; the loop still reads until end of stream.
        using var buffer = new MemoryStream((int)stream.Length);
        byte[] chunk = new byte[4096];
        while (true)
        {
            int read = stream.Read(chunk);
            if (read == 0)
            {
                return buffer.ToArray();
            }

            if (buffer.Length + read > MaximumGrantFileBytes)
            {
                throw new InvalidDataException(
                    "The hosted grant record exceeds its safe size limit.");
            }

            buffer.Write(chunk, 0, read);
        }
    }

    /// <summary>
    /// Imports an older record that carries only TokenHash and Role. The hash must be 64 lowercase
    /// hex characters and match the file name exactly, or null is returned.
    /// </summary>
    private static GrantRecord? LoadLegacy(string path, JsonElement root)
    {
        string tokenHash = RequiredString(root, "TokenHash", 64);
        if (!IsHash(tokenHash) ||
            !string.Equals(Path.GetFileName(path), tokenHash + GrantSuffix, StringComparison.Ordinal))
        {
            return null;
        }

        CollaborationMemberRole role = RequiredRole(root);
        // The file system's creation time stands in for the missing timestamps and is clamped to
        // no earlier than the Unix epoch.
        DateTimeOffset created = new(File.GetCreationTimeUtc(path), TimeSpan.Zero);
        if (created < DateTimeOffset.UnixEpoch)
        {
            created = DateTimeOffset.UnixEpoch;
        }

        return new(
            "legacy-" + tokenHash[..24],
            tokenHash,
            role,
            $"Imported configured {role.ToString().ToLowerInvariant()}",
            "legacy",
            created,
            created,
            null,
            path,
            new CancellationTokenSource());
    }

    /// <summary>
    /// The id comes from the path, e.g. "&lt;hex&gt;.grant.json" gives "&lt;hex&gt;". Each record
    /// gets its own uncancelled source.
    /// </summary>
    private GrantRecord CreateRecord(
        string tokenHash,
        CollaborationMemberRole role,
        string label,
        string origin,
        DateTimeOffset createdAt,
        DateTimeOffset updatedAt,
        DateTimeOffset? revokedAt,
        string path)
    {
        string name = Path.GetFileName(path);
        string grantId = name[..^GrantSuffix.Length];
        return new GrantRecord(
            grantId,
            tokenHash,
            role,
            label,
            origin,
            createdAt,
            updatedAt,
            revokedAt,
            path,
            new CancellationTokenSource());
    }

    /// <summary>
    /// Creates the board folder if needed and draws GUIDs until no file with that name exists. The
    /// "N" format gives 32 hex characters, which pass IsGrantId.
    /// </summary>
    private string BuildNewGrantPath(string boardId)
    {
        string boardDirectory = Path.Combine(_directory, boardId);
        Directory.CreateDirectory(boardDirectory);
        string grantId;
        string path;
        do
        {
            grantId = Guid.NewGuid().ToString("N");
            path = Path.Combine(boardDirectory, grantId + GrantSuffix);
        } while (File.Exists(path));
        return path;
    }

    /// <summary>
    /// Writes to a uniquely named sibling file with write-through and an explicit flush, then moves
    /// it over the target, so the target holds either the old content or the complete new content.
    /// </summary>
    private static void Persist(GrantRecord grant)
    {
        var persisted = new PersistedGrant(
            2,
            grant.GrantId,
            grant.TokenHash,
            grant.Role,
            grant.Label,
            grant.Origin,
            grant.CreatedAt,
            grant.UpdatedAt,
            grant.RevokedAt);
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(persisted);
        string temporary = grant.Path + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(
                       temporary,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       MaximumGrantFileBytes,
                       FileOptions.WriteThrough))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }

            File.Move(temporary, grant.Path, overwrite: true);
        }
        finally
        {
            try
            {
                // After a successful move the temporary file is gone; deleting a missing file does
                // not throw, and any other error is ignored.
                File.Delete(temporary);
            }
            catch
            {
                // Already moved or best-effort cleanup.
            }
        }
    }

    /// <summary>
    /// Callers must hold _gate; only the constructor calls it without the lock.
    /// </summary>
    private BoardGrantIndex GetOrCreateBoardLocked(string boardId)
    {
        if (_boards.TryGetValue(boardId, out BoardGrantIndex? existing))
        {
            return existing;
        }

        BoardGrantIndex created = new();
        _boards.Add(boardId, created);
        return created;
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate key, so callers rule out duplicate ids and hashes
    /// first.
    /// </summary>
    private static void AddLocked(BoardGrantIndex board, GrantRecord grant)
    {
        board.ById.Add(grant.GrantId, grant);
        board.ByTokenHash.Add(grant.TokenHash, grant);
    }

    /// <summary>
    /// Uses the current keys; the `with` copies in TrySetRole and TryRevoke keep the id and hash,
    /// so the keys stay the same.
    /// </summary>
    private static void ReplaceLocked(
        BoardGrantIndex board, GrantRecord current, GrantRecord replacement)
    {
        board.ById[current.GrantId] = replacement;
        board.ByTokenHash[current.TokenHash] = replacement;
    }

    private bool TryGetGrantLocked(
        string boardId,
        string grantId,
        out BoardGrantIndex? board,
        out GrantRecord? grant)
    {
        // On a miss both out values are cleared, so callers must check the result before using
        // them.
        if (_boards.TryGetValue(boardId, out board) &&
            board.ById.TryGetValue(grantId, out grant))
        {
            return true;
        }

        board = null;
        grant = null;
        return false;
    }

    /// <summary>
    /// The summary leaves out the token hash, the file path and the cancellation source.
    /// </summary>
    private static HostedGrantSummary ToSummary(GrantRecord grant) =>
        new(
            grant.GrantId,
            grant.Role,
            grant.Label,
            grant.Origin,
            grant.CreatedAt,
            grant.UpdatedAt,
            grant.RevokedAt);

    /// <summary>
    /// Produces 64 lowercase hex characters, the exact form IsHash and LoadLegacy require.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).ToLowerInvariant();

    private static string Base64Url(byte[] value) =>
        Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Null becomes empty and whitespace is trimmed before the length check, e.g. "  Team  " gives
    /// "Team"; an empty label is allowed.
    /// </summary>
    private static string NormalizeLabel(string value)
    {
        string label = (value ?? string.Empty).Trim();
        if (label.Length > 80 || label.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A grant label may contain at most 80 non-control characters.",
                nameof(value));
        }

        return label;
    }

    private static void ValidateBoardAndRole(string boardId, CollaborationMemberRole role)
    {
        if (!BoardIdRules.IsValid(boardId))
        {
            throw new ArgumentException("The board id is unsafe.", nameof(boardId));
        }

        if (!IsRole(role))
        {
            throw new ArgumentOutOfRangeException(nameof(role));
        }
    }

    /// <summary>
    /// Applies only to tokens supplied by the caller; the length counts UTF-16 characters.
    /// </summary>
    private static void ValidateToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length is < 16 or > 512 ||
            token.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Invite tokens must contain 16 to 512 non-control characters.",
                nameof(token));
        }
    }

    private static void ValidateGrantId(string value)
    {
        if (!IsGrantId(value))
        {
            throw new ArgumentException("The hosted grant id is invalid.", nameof(value));
        }
    }

    private static void EnsureCapacity(BoardGrantIndex board)
    {
        if (board.ById.Count >= MaximumGrantsPerBoard)
        {
            throw new InvalidOperationException(
                $"The hosted board has reached its {MaximumGrantsPerBoard}-grant safety limit.");
        }
    }

    /// <summary>
    /// Cancel runs registered callbacks synchronously and wraps their exceptions in an
    /// AggregateException; catching it ensures the source is still disposed.
    /// </summary>
    private static void InvalidateAndDispose(CancellationTokenSource source)
    {
        try
        {
            source.Cancel();
        }
        catch (AggregateException)
        {
            // Ignore callback exceptions during replacement or shutdown.
        }

        source.Dispose();
    }

    /// <summary>
    /// Accepts GUID ids (32 characters) and legacy ids (31); uppercase ASCII letters are accepted
    /// too.
    /// </summary>
    private static bool IsGrantId(string? value) =>
        value is { Length: >= 16 and <= 64 } &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    /// <summary>
    /// Lowercase hex only, matching HashToken's output.
    /// </summary>
    private static bool IsHash(string? value) =>
        value is { Length: 64 } &&
        value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Accepts exactly these three roles; any other value fails validation.
    /// </summary>
    private static bool IsRole(CollaborationMemberRole role) =>
        role is CollaborationMemberRole.Viewer
            or CollaborationMemberRole.Editor
            or CollaborationMemberRole.Owner;

    /// <summary>
    /// Requires a JSON string; it rejects blank text unless allowEmpty is set, as well as text
    /// longer than maximum or containing control characters.
    /// </summary>
    private static string RequiredString(
        JsonElement root, string name, int maximum, bool allowEmpty = false)
    {
        if (!root.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException($"Grant field '{name}' is missing.");
        }

        string text = value.GetString() ?? string.Empty;
        if ((!allowEmpty && string.IsNullOrWhiteSpace(text)) ||
            text.Length > maximum || text.Any(char.IsControl))
        {
            throw new InvalidDataException($"Grant field '{name}' is invalid.");
        }

        return text;
    }

    /// <summary>
    /// Expects a numeric role that is both a defined enum value and one of the three accepted
    /// roles.
    /// </summary>
    private static CollaborationMemberRole RequiredRole(JsonElement root)
    {
        if (!root.TryGetProperty("Role", out JsonElement value) ||
            !value.TryGetInt32(out int raw) ||
            !Enum.IsDefined((CollaborationMemberRole)raw) ||
            !IsRole((CollaborationMemberRole)raw))
        {
            throw new InvalidDataException("The hosted grant role is invalid.");
        }

        return (CollaborationMemberRole)raw;
    }

    /// <summary>
    /// The value must be a JSON string that System.Text.Json can parse as a DateTimeOffset.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind != JsonValueKind.String ||
            !value.TryGetDateTimeOffset(out DateTimeOffset timestamp))
        {
            throw new InvalidDataException($"Grant field '{name}' is invalid.");
        }

        return timestamp;
    }

    /// <summary>
    /// Missing or null returns null, as for RevokedAt on an active grant; any other non-string
    /// value throws.
    /// </summary>
    private static DateTimeOffset? OptionalTimestamp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out JsonElement value) ||
            value.ValueKind == JsonValueKind.Null)
        {
            return null;
        }

        if (value.ValueKind != JsonValueKind.String ||
            !value.TryGetDateTimeOffset(out DateTimeOffset timestamp))
        {
            throw new InvalidDataException($"Grant field '{name}' is invalid.");
        }

        return timestamp;
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);
}
