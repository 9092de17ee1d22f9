/*
 * Defines the JSON message shapes for the session handshake, presence, operations and snapshots,
 * plus the string sets that a receiver checks incoming values against. Each message class presets
 * Type to its matching protocol name, so a new instance serializes as the right kind without extra
 * setup. CollaborationProtocolJson supplies the one set of serializer options that all of these
 * are read and written with. The IsSupported helpers reject unknown kinds, actions, roles and
 * encodings by exact ordinal comparison.
 */
using System.Text.Json;

namespace InRef.Collaboration.Protocol;

public static class CollaborationEntityKinds
{
    public const string Item = "item";
    public const string Link = "link";
    public const string FeedbackNote = "feedbackNote";
    public const string Board = "board";
    /// <summary>
    /// This is an entity id, not a kind, and IsSupported does not accept it.
    /// </summary>
    public const string BoardSettingsId = "settings";

    public static bool IsSupported(string value)
    {
        return value == Item
            || value == Link
            || value == FeedbackNote
            || value == Board;
    }
}

public static class CollaborationOperationActions
{
    public const string Upsert = "upsert";
    public const string Patch = "patch";
    public const string Delete = "delete";

    public static bool IsSupported(string value)
    {
        return value == Upsert
            || value == Patch
            || value == Delete;
    }
}

public static class CollaborationMemberRoles
{
    public const string Owner = "owner";
    public const string Editor = "editor";
    public const string Viewer = "viewer";

    public static bool IsSupported(string value)
    {
        return value == Owner
            || value == Editor
            || value == Viewer;
    }

    /// <summary>
    /// Only owners and editors pass. Viewers and any unknown role string return false.
    /// </summary>
    public static bool CanMutate(string value)
    {
        return value == Owner || value == Editor;
    }
}

public sealed class ClientHelloMessage
{
    public string Type { get; set; } = CollaborationProtocol.Hello;
    public int ProtocolVersion { get; set; } = CollaborationProtocol.Version;
    public string BoardId { get; set; } = string.Empty;
    public string InviteToken { get; set; } = string.Empty;
    public string ProClaim { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string ClientInstanceId { get; set; } = string.Empty;
    public long LastRevision { get; set; }
    /// <summary>
    /// Defaults to both known encodings with Brotli first. The welcome message carries back a
    /// single value in SelectedTransferEncoding.
    /// </summary>
    public List<string> SupportedTransferEncodings { get; set; } = [
        CollaborationTransferEncodings.Brotli,
        CollaborationTransferEncodings.Identity];
}

public sealed class ServerWelcomeMessage
{
    public string Type { get; set; } = CollaborationProtocol.Welcome;
    public int ProtocolVersion { get; set; } = CollaborationProtocol.Version;
    public string BoardId { get; set; } = string.Empty;
    public long CurrentRevision { get; set; }
    /// <summary>
    /// When left unset, a welcome grants the editor role and Brotli encoding, so a server that
    /// means otherwise must assign these.
    /// </summary>
    public string Role { get; set; } = CollaborationMemberRoles.Editor;
    public string SelectedTransferEncoding { get; set; } = CollaborationTransferEncodings.Brotli;
    public ParticipantDescriptor Self { get; set; } = new();
    public List<ParticipantDescriptor> Participants { get; set; } = [];
}

public sealed class ParticipantChangedMessage
{
    /// <summary>
    /// Defaults to the joined type. Setting Type to ParticipantLeft reuses the same shape for
    /// departures.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.ParticipantJoined;
    public ParticipantDescriptor Participant { get; set; } = new();
}

public sealed class ClientPresenceMessage
{
    public string Type { get; set; } = CollaborationProtocol.Presence;
    public long Sequence { get; set; }
    /// <summary>
    /// A new presence message claims a cursor and a zoom of 1, so a zero zoom appears only if it is
    /// set explicitly.
    /// </summary>
    public bool HasCursor { get; set; } = true;
    public double CursorWorldX { get; set; }
    public double CursorWorldY { get; set; }
    public double CameraCenterX { get; set; }
    public double CameraCenterY { get; set; }
    public double Zoom { get; set; } = 1;
}

public sealed class ServerPresenceMessage
{
    public string Type { get; set; } = CollaborationProtocol.Presence;
    public string ParticipantId { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public bool HasCursor { get; set; } = true;
    public double CursorWorldX { get; set; }
    public double CursorWorldY { get; set; }
    public double CameraCenterX { get; set; }
    public double CameraCenterY { get; set; }
    public double Zoom { get; set; } = 1;
}

public sealed class ServerOperationMessage
{
    public string Type { get; set; } = CollaborationProtocol.Operation;
    public AcceptedBoardOperation Operation { get; set; } = new();
}

public sealed class ServerOperationAckMessage
{
    public string Type { get; set; } = CollaborationProtocol.OperationAck;
    public string OperationId { get; set; } = string.Empty;
    public long Revision { get; set; }
    public long EntityVersion { get; set; }
    public bool Duplicate { get; set; }
}

public sealed class ServerOperationsMessage
{
    public string Type { get; set; } = CollaborationProtocol.Operations;
    public long FromRevision { get; set; }
    public long ToRevision { get; set; }
    /// <summary>
    /// Defaults to true, unlike ServerSnapshotMessage.IsFinal, which starts out false.
    /// </summary>
    public bool IsFinal { get; set; } = true;
    public List<AcceptedBoardOperation> Items { get; set; } = [];
}

public sealed class ServerSnapshotMessage
{
    public string Type { get; set; } = CollaborationProtocol.Snapshot;
    public bool IsFinal { get; set; }
    public BoardStateSnapshot Snapshot { get; set; } = new();
}

public sealed class BoardStateSnapshot
{
    public string BoardId { get; set; } = string.Empty;
    public long Revision { get; set; }
    public DateTimeOffset CreatedAt { get; set; }
    public List<BoardEntitySnapshot> Entities { get; set; } = [];
}

public sealed class BoardEntitySnapshot
{
    public string EntityKind { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public long Version { get; set; }
    /// <summary>
    /// Keys compare by ordinal, so field names that differ only in case are kept as separate
    /// entries.
    /// </summary>
    public Dictionary<string, long> FieldVersions { get; set; } = new(StringComparer.Ordinal);
    public bool IsDeleted { get; set; }
    /// <summary>
    /// Raw JSON that this layer never interprets. A default instance has ValueKind Undefined until
    /// a value is assigned.
    /// </summary>
    public JsonElement State { get; set; }
}

public static class CollaborationProtocolJson
{
    /// <summary>
    /// Built once and shared by every call. System.Text.Json makes options read-only after first
    /// use, so they must not be changed later.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = CreateOptions();

    public static byte[] Serialize<T>(T value)
    {
        return JsonSerializer.SerializeToUtf8Bytes(value, Options);
    }

    /// <summary>
    /// Returns null when the JSON is the literal null. Malformed input, or nesting deeper than 64
    /// levels, throws JsonException.
    /// </summary>
    public static T? Deserialize<T>(ReadOnlySpan<byte> utf8)
    {
        return JsonSerializer.Deserialize<T>(utf8, Options);
    }

    private static JsonSerializerOptions CreateOptions()
    {
        // Writes camelCase names, so Type goes out as type. Reads property names in any case, and
        // leaves null properties out when writing.
        return new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 64
        };
    }
}

public static class CollaborationTransferEncodings
{
    public const string Brotli = "br";
    public const string Identity = "identity";

    /// <summary>
    /// Matches by ordinal only, so "BR" or "Identity" in another case is rejected.
    /// </summary>
    public static bool IsSupported(string value)
    {
        return value == Brotli
            || value == Identity;
    }
}
