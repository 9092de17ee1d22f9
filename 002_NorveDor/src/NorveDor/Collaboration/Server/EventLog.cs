/*
 * Turns an accepted board operation into a receipt that keeps its revision and entity fields plus
 * the byte length and lowercase hex SHA-256 of its payload, not the payload itself. The two
 * Matches overloads then check whether a client submission describes the same change. A full
 * submission is re-encoded and hashed, while a start message is compared against the length and
 * hash it carries. Both sides share one payload encoding, so a receipt and a submission of the
 * same operation produce equal bytes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Groups a board snapshot with its accepted operations and their receipts as one stored unit.
/// </summary>
internal sealed record PersistedBoardState(
    BoardStateSnapshot Snapshot,
    IReadOnlyList<AcceptedBoardOperation> Operations,
    IReadOnlyList<DurableOperationReceipt> Receipts);

internal sealed class DurableOperationReceipt
{
    public string OperationId { get; set; } = string.Empty;

    public long BaseRevision { get; set; }

    public long Revision { get; set; }

    public string EntityKind { get; set; } = string.Empty;

    public string EntityId { get; set; } = string.Empty;

    public string Action { get; set; } = string.Empty;

    public long? ExpectedEntityVersion { get; set; }

    public long EntityVersion { get; set; }

    public int PayloadLength { get; set; }

    public string PayloadSha256 { get; set; } = string.Empty;

    public static DurableOperationReceipt FromOperation(AcceptedBoardOperation operation)
    {
        var payload = OperationPayloadBytes(operation.Action, operation.Payload);
        return new()
        {
            OperationId = operation.OperationId,
            BaseRevision = operation.BaseRevision,
            Revision = operation.Revision,
            EntityKind = operation.EntityKind,
            EntityId = operation.EntityId,
            Action = operation.Action,
            ExpectedEntityVersion = operation.ExpectedEntityVersion,
            EntityVersion = operation.EntityVersion,
            PayloadLength = payload.Length,
            PayloadSha256 = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant()
        };
    }

    /// <summary>
    /// Revision, EntityVersion and OperationId are not compared, since a submission carries only
    /// the pre-acceptance fields.
    /// </summary>
    public bool Matches(ClientSubmitOperationMessage submitted)
    {
        // The cheap length comparison runs first, so the payload is hashed only when the lengths
        // agree.
        if (BaseRevision != submitted.BaseRevision
            || !string.Equals(EntityKind, submitted.EntityKind, StringComparison.Ordinal)
            || !string.Equals(EntityId, submitted.EntityId, StringComparison.Ordinal)
            || !string.Equals(Action, submitted.Action, StringComparison.Ordinal)
            || ExpectedEntityVersion != submitted.ExpectedEntityVersion
            || PayloadLength != OperationPayloadBytes(submitted.Action, submitted.Payload).Length)
        {
            return false;
        }

        return string.Equals(
            PayloadSha256,
            Convert.ToHexString(SHA256.HashData(OperationPayloadBytes(submitted.Action, submitted.Payload))).ToLowerInvariant(),
            StringComparison.Ordinal);
    }

    /// <summary>
    /// The supplied hash is compared ordinally, so it matches only if it is lowercase hex like the
    /// stored one.
    /// </summary>
    public bool Matches(ClientSubmitOperationStartMessage submitted) =>
        BaseRevision == submitted.BaseRevision
        && string.Equals(EntityKind, submitted.EntityKind, StringComparison.Ordinal)
        && string.Equals(EntityId, submitted.EntityId, StringComparison.Ordinal)
        && string.Equals(Action, submitted.Action, StringComparison.Ordinal)
        && ExpectedEntityVersion == submitted.ExpectedEntityVersion
        && PayloadLength == submitted.PayloadLength
        && string.Equals(PayloadSha256, submitted.PayloadSha256, StringComparison.Ordinal);

    private static byte[] OperationPayloadBytes(string action, JsonElement payload)
    {
        // Deletes always encode as "{}", so any payload sent with a delete yields the same length
        // and hash.
        if (string.Equals(action, "delete", StringComparison.Ordinal))
        {
            return "{}"u8.ToArray();
        }

        // Uses the original JSON text, so whitespace or key-order differences change the hash.
        return Encoding.UTF8.GetBytes(payload.GetRawText());
    }

}
