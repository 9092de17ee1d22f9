/*
 * Holds the shared protocol constants: the version a hello message carries by default, the byte
 * and chunk limits for frames and transfers, and the string that each message's Type property
 * takes on the wire.
 */
namespace InRef.Collaboration.Protocol;

public static class CollaborationProtocol
{
    public const int Version = 2;
    public const int DefaultMaximumWebSocketMessageBytes = 262_144;
    public const int MaximumOperationPayloadBytes = 16_777_216;
    public const int MaximumSnapshotPayloadBytes = 67_108_864;
    /// <summary>
    /// GetChunkCount rejects any transfer that would need more chunks than this.
    /// </summary>
    public const int MaximumTransferChunkCount = 4096;
    public const double MaximumWorldCoordinateMagnitude = 1_000_000_000.0;

    /// <summary>
    /// Message type names. The serializer writes them as the value of each message's type field, so
    /// both ends must use these exact strings.
    /// </summary>
    public const string Hello = "hello";
    public const string Welcome = "welcome";
    public const string Snapshot = "snapshot";
    public const string Operations = "operations";
    public const string SubmitOperation = "submitOperation";
    public const string SubmitOperationStart = "submitOperationStart";
    public const string SubmitOperationChunk = "submitOperationChunk";
    public const string SubmitOperationCommit = "submitOperationCommit";
    public const string Operation = "operation";
    public const string OperationStart = "operationStart";
    public const string OperationChunk = "operationChunk";
    public const string OperationEnd = "operationEnd";
    public const string SnapshotStart = "snapshotStart";
    public const string SnapshotChunk = "snapshotChunk";
    public const string SnapshotEnd = "snapshotEnd";
    public const string OperationAck = "operationAck";
    public const string OperationReject = "operationReject";
    public const string Presence = "presence";
    public const string ParticipantJoined = "participantJoined";
    public const string ParticipantLeft = "participantLeft";
    public const string Error = "error";
}
