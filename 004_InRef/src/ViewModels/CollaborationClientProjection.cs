using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using static InRef.Models.BoardDocument;

namespace InRef.ViewModels;

internal sealed record CollaborationClientCheckpointState(
    string HostedOrigin,
    string BoardId,
    string AuthorizationScopeId,
    string MemberRole,
    long LastAppliedRevision,
    string SnapshotHash,
    DateTime UpdatedUtc,
    IReadOnlyList<CollaborationTrackedEntityState> Entities)
{
    public bool Matches(CollaborationInviteLink invitation) =>
        string.Equals(BoardId, invitation.BoardId, StringComparison.Ordinal)
        && string.Equals(HostedOrigin, CollaborationClientCheckpoint.NormalizeHostedOrigin(invitation.Endpoint), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Both scope and role are compared ordinally, so a checkpoint saved under one role is not
    /// treated as matching another role in the same scope.
    /// </summary>
    public bool Matches(CollaborationPersistenceScope scope) =>
        string.Equals(AuthorizationScopeId, scope.AuthorizationScopeId, StringComparison.Ordinal)
        && string.Equals(MemberRole, scope.MemberRole, StringComparison.Ordinal);

    public string PersistenceKey => AuthorizationScopeId + ":" + MemberRole;

    /// <summary>
    /// Each State is cloned so the DTO holds JsonElements that do not depend on the lifetime of the
    /// document behind the record's elements.
    /// </summary>
    public CollaborationCheckpointDto ToDocument() => new()
    {
        FormatVersion = 2,
        HostedOrigin = HostedOrigin,
        BoardId = BoardId,
        AuthorizationScopeId = AuthorizationScopeId,
        MemberRole = MemberRole,
        LastAppliedRevision = LastAppliedRevision,
        SnapshotHash = SnapshotHash,
        UpdatedUtc = UpdatedUtc,
        Entities = Entities.Select(entity => new CollaborationEntityCheckpointDto
        {
            EntityKind = entity.EntityKind,
            EntityId = entity.EntityId,
            Version = entity.Version,
            IsDeleted = entity.IsDeleted,
            State = entity.State.Clone()
        }).ToList()
    };
}

internal static class CollaborationClientCheckpoint
{
    /// <summary>
    /// The revision must be zero or more, and the board id and entities are validated the same way
    /// TryLoad does. The hash is taken from the trimmed and validated entities, and the timestamp
    /// is the current UTC time.
    /// </summary>
    public static CollaborationClientCheckpointState Create(
        Uri endpoint,
        string boardId,
        CollaborationPersistenceScope persistenceScope,
        long revision,
        IEnumerable<CollaborationTrackedEntityState> entities)
    {
        if (revision < 0)
            throw new ArgumentOutOfRangeException(nameof(revision));
        var normalizedBoardId = RequireBoardId(boardId);
        ArgumentNullException.ThrowIfNull(persistenceScope);
        // The sequence is materialized once so the stored entities and the hashed entities are the
        // same objects.
        var trackedEntities = ValidateEntities(entities).ToArray();
        return new CollaborationClientCheckpointState(
            NormalizeHostedOrigin(endpoint),
            normalizedBoardId,
            persistenceScope.AuthorizationScopeId,
            persistenceScope.MemberRole,
            revision,
            ComputeSnapshotHash(trackedEntities),
            DateTime.UtcNow,
            trackedEntities);
    }

    /// <summary>
    /// Returns false with an empty error when the document is null. Returns false with the
    /// exception message for argument, data or JSON errors. Any other exception is not caught and
    /// reaches the caller.
    /// </summary>
    public static bool TryLoad(
        CollaborationCheckpointDto? document,
        out CollaborationClientCheckpointState? checkpoint,
        out string error)
    {
        checkpoint = null;
        error = string.Empty;
        if (document is null)
            return false;
        try
        {
            // Version 1 documents get their own message because they lack scope and role fields.
            if (document.FormatVersion == 1)
                throw new InvalidDataException("The saved collaboration checkpoint predates identity and role scoping. It remains quarantined in the board and will not be projected or replayed.");
            if (document.FormatVersion != 2)
                throw new InvalidDataException("The collaboration checkpoint format is not supported.");
            if (document.LastAppliedRevision < 0)
                throw new InvalidDataException("The collaboration checkpoint revision is invalid.");
            if (!Uri.TryCreate(document.HostedOrigin, UriKind.Absolute, out var endpoint))
                throw new InvalidDataException("The collaboration checkpoint origin is invalid.");
            var normalizedOrigin = NormalizeHostedOrigin(endpoint);
            var boardId = RequireBoardId(document.BoardId);
            var scope = new CollaborationPersistenceScope(document.AuthorizationScopeId, document.MemberRole);
            var entities = ValidateEntities((document.Entities ?? new List<CollaborationEntityCheckpointDto>())
                .Select(entity => new CollaborationTrackedEntityState(
                    entity.EntityKind,
                    entity.EntityId,
                    entity.Version,
                    entity.State.Clone(),
                    entity.IsDeleted)))
                .ToArray();
            // The hash is recomputed from the normalized entities. The stored value must be 64 hex
            // digits and equal that hash ignoring case, and the lowercase computed value is what
            // gets kept.
            var computedHash = ComputeSnapshotHash(entities);
            if (!IsSha256(document.SnapshotHash)
                || !string.Equals(computedHash, document.SnapshotHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("The collaboration checkpoint snapshot hash does not match its baseline.");
            }
            checkpoint = new CollaborationClientCheckpointState(
                normalizedOrigin,
                boardId,
                scope.AuthorizationScopeId,
                scope.MemberRole,
                document.LastAppliedRevision,
                computedHash,
                document.UpdatedUtc.Kind == DateTimeKind.Utc ? document.UpdatedUtc : document.UpdatedUtc.ToUniversalTime(),
                entities);
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or JsonException)
        {
            error = exception.Message;
            return false;
        }
    }

    public static string NormalizeHostedOrigin(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        if (!endpoint.IsAbsoluteUri
            || endpoint.Scheme is not ("http" or "https" or "ws" or "wss"))
        {
            throw new ArgumentException("A collaboration HTTP or WebSocket endpoint is required.", nameof(endpoint));
        }
        if (!string.IsNullOrEmpty(endpoint.UserInfo))
            throw new ArgumentException("A collaboration endpoint cannot contain embedded credentials.", nameof(endpoint));
        var builder = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme switch
            {
                "ws" => Uri.UriSchemeHttp,
                "wss" => Uri.UriSchemeHttps,
                _ => endpoint.Scheme.ToLowerInvariant()
            },
            Host = endpoint.IdnHost.ToLowerInvariant(),
            Path = "/",
            Query = string.Empty,
            Fragment = string.Empty
        };
        return builder.Uri.GetLeftPart(UriPartial.Authority).TrimEnd('/');
    }

    /// <summary>
    /// Entities are sorted ordinally by kind and then id, so input order does not change the hash.
    /// Each entity is framed as NUL-terminated kind and id, an 8-byte little-endian version, one
    /// deleted byte, the state JSON, and a 0x1E separator.
    /// </summary>
    public static string ComputeSnapshotHash(IEnumerable<CollaborationTrackedEntityState> entities)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> version = stackalloc byte[sizeof(long)];
        foreach (var entity in ValidateEntities(entities)
                     .OrderBy(entity => entity.EntityKind, StringComparer.Ordinal)
                     .ThenBy(entity => entity.EntityId, StringComparer.Ordinal))
        {
            AppendText(hash, entity.EntityKind);
            AppendText(hash, entity.EntityId);
            System.Buffers.Binary.BinaryPrimitives.WriteInt64LittleEndian(version, entity.Version);
            hash.AppendData(version);
            hash.AppendData(new[] { (byte)(entity.IsDeleted ? 1 : 0) });
            // The bytes depend on CollaborationProtocolJson.Options. Changing how those options
            // serialize would change every hash and make saved checkpoints fail to load.
            hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(entity.State, CollaborationProtocolJson.Options));
            hash.AppendData([0x1E]);
        }
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    /// <summary>
    /// A null sequence yields an empty list. Kind and id are trimmed before checks, so " a" and "a"
    /// count as the same identity and are rejected as a repeat.
    /// </summary>
    private static IReadOnlyList<CollaborationTrackedEntityState> ValidateEntities(
        IEnumerable<CollaborationTrackedEntityState>? entities)
    {
        var result = new List<CollaborationTrackedEntityState>();
        var identities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var entity in entities ?? Array.Empty<CollaborationTrackedEntityState>())
        {
            // The version must not be negative, and the state must be a JSON object. Arrays,
            // primitives and undefined elements are rejected.
            if (entity.Version < 0 || entity.State.ValueKind != JsonValueKind.Object)
                throw new InvalidDataException("A collaboration checkpoint entity is invalid.");
            var kind = (entity.EntityKind ?? string.Empty).Trim();
            var id = (entity.EntityId ?? string.Empty).Trim();
            if (!IsKnownKind(kind) || id.Length == 0 || id.Length > 160)
                throw new InvalidDataException("A collaboration checkpoint entity identity is invalid.");
            // The NUL separator keeps distinct kind and id pairs from forming the same key string.
            if (!identities.Add(kind + "\0" + id))
                throw new InvalidDataException($"The collaboration checkpoint repeats entity '{kind}/{id}'.");
            // Stores the trimmed identity and a cloned state, so later hashing and saving use
            // normalized values.
            result.Add(new CollaborationTrackedEntityState(kind, id, entity.Version, entity.State.Clone(), entity.IsDeleted));
        }
        return result;
    }

    /// <summary>
    /// Kind matching is case-sensitive, so "Item" is rejected.
    /// </summary>
    private static bool IsKnownKind(string kind) =>
        kind is "item" or "link"
            or "feedbackNote" or "board";

    /// <summary>
    /// After trimming, the id must be 1 to 128 ASCII letters, digits, hyphens or underscores. For
    /// example, " board_1 " becomes "board_1", while "board 1" throws.
    /// </summary>
    private static string RequireBoardId(string? value)
    {
        var normalized = (value ?? string.Empty).Trim();
        if (normalized.Length == 0 || normalized.Length > 128
            || normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_'))
        {
            throw new InvalidDataException("The collaboration checkpoint board id is invalid.");
        }
        return normalized;
    }

    private static void AppendText(IncrementalHash hash, string value)
    {
        hash.AppendData(Encoding.UTF8.GetBytes(value));
        // The zero terminator keeps "ab" followed by "c" from hashing the same as "a" followed by
        // "bc".
        hash.AppendData(new byte[] { 0 });
    }

    /// <summary>
    /// Accepts exactly 64 hex digits in either case, the length of a hex-encoded SHA-256 digest.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 }
        && value.All(Uri.IsHexDigit);
}

/// <summary>
/// Data record naming a conflicting entity by kind and id, with a reason text and the names of the
/// affected fields.
/// </summary>
internal sealed record CollaborationOfflineConflict(
    string EntityKind,
    string EntityId,
    string Reason,
    IReadOnlyList<string> Fields);
