/*
 * Defines the JSON data classes for the operation part of the collaboration protocol. A client
 * submits an operation either whole in ClientSubmitOperationMessage or as a start message followed
 * by chunk messages. The server relays accepted operations as a start message plus chunks, or
 * answers with a reject or a general error. Every Type property defaults to its
 * CollaborationProtocol constant, so a newly built message already carries its tag, and string
 * properties default to empty rather than null.
 */
using System.Text.Json;

namespace InRef.Collaboration.Protocol;

public sealed class ParticipantDescriptor
{
    public string ParticipantId { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// "#RRGGBB".
    /// </summary>
    public string Color { get; set; } = string.Empty;
}

/// <summary>
/// One operation as the server accepted it, with the revision and entity version it produced.
/// </summary>
public sealed class AcceptedBoardOperation
{
    public string OperationId { get; set; } = string.Empty;
    public string BoardId { get; set; } = string.Empty;
    public string ActorParticipantId { get; set; } = string.Empty;
    public string ActorUserId { get; set; } = string.Empty;
    public long BaseRevision { get; set; }
    public long Revision { get; set; }
    public string EntityKind { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, unlike EntityVersion, so an accepted operation may lack an expected version but
    /// always records the version it produced.
    /// </summary>
    public long? ExpectedEntityVersion { get; set; }
    public long EntityVersion { get; set; }
    /// <summary>
    /// A default JsonElement has ValueKind Undefined until a payload is assigned.
    /// </summary>
    public JsonElement Payload { get; set; }
    public DateTimeOffset AcceptedAt { get; set; }
}

public sealed class ClientSubmitOperationMessage
{
    /// <summary>
    /// The payload travels inline as a JsonElement here, unlike the start/chunk pair, which sends
    /// it in pieces.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.SubmitOperation;
    public string OperationId { get; set; } = string.Empty;
    public long BaseRevision { get; set; }
    public string EntityKind { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public long? ExpectedEntityVersion { get; set; }
    public JsonElement Payload { get; set; }
}

/// <summary>
/// Announces a submitted operation whose payload follows in chunks; the descriptor fields are the
/// ones CollaborationTransferCodec.Decode checks.
/// </summary>
public sealed class ClientSubmitOperationStartMessage
{
    public string Type { get; set; } = CollaborationProtocol.SubmitOperationStart;
    public string OperationId { get; set; } = string.Empty;
    public long BaseRevision { get; set; }
    public string EntityKind { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public long? ExpectedEntityVersion { get; set; }
    /// <summary>
    /// The encoding, the two lengths, the hash and ChunkCount describe the payload that the
    /// following chunk messages carry.
    /// </summary>
    public string Encoding { get; set; } = CollaborationTransferEncodings.Brotli;
    public int PayloadLength { get; set; }
    public int EncodedLength { get; set; }
    public string PayloadSha256 { get; set; } = string.Empty;
    public int ChunkCount { get; set; }
}

public sealed class ClientSubmitOperationChunkMessage
{
    public string Type { get; set; } = CollaborationProtocol.SubmitOperationChunk;
    public string OperationId { get; set; } = string.Empty;
    /// <summary>
    /// Index places this chunk among the ChunkCount announced by the start message with the same
    /// OperationId; Data is a string, so the encoded bytes travel in text form.
    /// </summary>
    public int Index { get; set; }
    public string Data { get; set; } = string.Empty;
}

/// <summary>
/// Header of an accepted operation whose payload follows in operationChunk messages.
/// </summary>
public sealed class ServerOperationStartMessage
{
    /// <summary>
    /// Carries every AcceptedBoardOperation field except Payload, which is replaced by the transfer
    /// descriptor and sent in ServerOperationChunkMessage frames.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.OperationStart;
    public string OperationId { get; set; } = string.Empty;
    public string BoardId { get; set; } = string.Empty;
    public string ActorParticipantId { get; set; } = string.Empty;
    public string ActorUserId { get; set; } = string.Empty;
    public long BaseRevision { get; set; }
    public long Revision { get; set; }
    public string EntityKind { get; set; } = string.Empty;
    public string EntityId { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public long? ExpectedEntityVersion { get; set; }
    public long EntityVersion { get; set; }
    public DateTimeOffset AcceptedAt { get; set; }
    public string Encoding { get; set; } = CollaborationTransferEncodings.Brotli;
    public int PayloadLength { get; set; }
    public int EncodedLength { get; set; }
    public string PayloadSha256 { get; set; } = string.Empty;
    public int ChunkCount { get; set; }
}

public sealed class ServerOperationChunkMessage
{
    /// <summary>
    /// Has the same shape as the client chunk message but carries the server's OperationChunk type
    /// tag.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.OperationChunk;
    public string OperationId { get; set; } = string.Empty;
    public int Index { get; set; }
    public string Data { get; set; } = string.Empty;
}

public sealed class ServerOperationRejectMessage
{
    /// <summary>
    /// Names the refused operation and gives a Code and Message together with the server's
    /// CurrentRevision and, when present, CurrentEntityVersion.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.OperationReject;
    public string OperationId { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public long CurrentRevision { get; set; }
    public long? CurrentEntityVersion { get; set; }
}

public sealed class ServerErrorMessage
{
    /// <summary>
    /// Unlike the reject message it has no OperationId, so it is not tied to one submission.
    /// </summary>
    public string Type { get; set; } = CollaborationProtocol.Error;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
}
