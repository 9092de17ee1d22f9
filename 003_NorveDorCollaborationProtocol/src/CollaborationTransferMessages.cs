/*
 * Messages for the chunked transfer flow. A start message carries the descriptor that Decode
 * checks, and chunk messages carry base64 pieces by index. An end message closes the transfer, and
 * all of them are tied together by TransferId, or by OperationId for operations.
 */
namespace InRef.Collaboration.Protocol;

public sealed class ClientSubmitOperationCommitMessage
{
    public string Type { get; set; } = CollaborationProtocol.SubmitOperationCommit;
    public string OperationId { get; set; } = string.Empty;
}

public sealed class ServerOperationEndMessage
{
    public string Type { get; set; } = CollaborationProtocol.OperationEnd;
    public string OperationId { get; set; } = string.Empty;
}

public sealed class ServerSnapshotStartMessage
{
    public string Type { get; set; } = CollaborationProtocol.SnapshotStart;
    public string TransferId { get; set; } = string.Empty;
    public string BoardId { get; set; } = string.Empty;
    public string Encoding { get; set; } = CollaborationTransferEncodings.Brotli;
    public long Revision { get; set; }
    /// <summary>
    /// PayloadLength, EncodedLength and PayloadSha256 feed Decode. ChunkCount tells the receiver
    /// how many chunk messages to collect.
    /// </summary>
    public int PayloadLength { get; set; }
    public int EncodedLength { get; set; }
    public int ChunkCount { get; set; }
    public string PayloadSha256 { get; set; } = string.Empty;
}

public sealed class ServerSnapshotChunkMessage
{
    public string Type { get; set; } = CollaborationProtocol.SnapshotChunk;
    public string TransferId { get; set; } = string.Empty;
    public int Index { get; set; }
    /// <summary>
    /// Base64 text as produced by EncodeChunk. DecodeChunk rejects it when it is empty.
    /// </summary>
    public string Data { get; set; } = string.Empty;
}

public sealed class ServerSnapshotEndMessage
{
    public string Type { get; set; } = CollaborationProtocol.SnapshotEnd;
    public string TransferId { get; set; } = string.Empty;
}
