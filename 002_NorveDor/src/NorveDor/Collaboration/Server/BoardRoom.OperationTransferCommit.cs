/*
 * Finishes a chunked operation transfer for one client. The commit must match the client's open
 * assembly; the assembled bytes must then parse as a JSON object payload. That payload is replayed
 * as an ordinary submit built from the start frame's fields. Every exit either sets
 * command.Completion to true or false, or passes it on to HandleSubmitAsync.
 */
namespace NorveDor.Collaboration.Server;

using System.Text.Json;
using InRef.Collaboration.Protocol;

internal sealed partial class BoardRoom
{
    /// <summary>
    /// Ends a chunked submit: the assembled payload is decoded and checked against its
    /// descriptor, must be a JSON object, and then goes through the ordinary submit path.
    /// </summary>
    private async Task HandleOperationTransferCommitAsync(OperationTransferCommitCommand command)
    {
        var operationId = command.Message.OperationId;
        // An operation marked as ignored for this client is dropped and its mark cleared, and the
        // commit still reports success.
        if (IsIgnoredOperation(command.Client, operationId))
        {
            RemoveIgnoredOperation(command.Client, operationId);
            command.Completion.SetResult(true);
            return;
        }
        // A commit whose operation id differs from the open assembly's start frame is rejected,
        // and that assembly is left in place.
        if (!IsConnected(command.Client) || !_operationAssemblies.TryGetValue(command.Client, out var assembly) ||
            !string.Equals(assembly.Start.OperationId, operationId, StringComparison.Ordinal))
        {
            await RejectTransferAsync(
                command.Client,
                operationId,
                "operationAssemblyMissing",
                "The large operation has no active assembly. Restart the transfer from its start frame.").ConfigureAwait(false);
            command.Completion.SetResult(false);
            return;
        }

        // The assembly is removed before parsing, so a bad payload also ends the transfer. The
        // using block disposes it on both paths.
        _operationAssemblies.Remove(command.Client);
        JsonElement payload;
        try
        {
            using (assembly)
            {
                using var document = JsonDocument.Parse(assembly.Complete(), new JsonDocumentOptions { MaxDepth = 64 });
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    throw new InvalidDataException("The large operation payload must be a JSON object.");
                }
                // Clone copies the root out of the document, which is disposed when the using
                // block ends.
                payload = document.RootElement.Clone();
            }
        }
        catch (Exception exception) when (exception is InvalidDataException or JsonException)
        {
            await RejectTransferAsync(command.Client, operationId, "operationTransferInvalid", exception.Message).ConfigureAwait(false);
            command.Completion.SetResult(false);
            return;
        }

        var start = assembly.Start;
        await HandleSubmitAsync(new SubmitCommand(
            command.Client,
            new ClientSubmitOperationMessage
            {
                OperationId = start.OperationId,
                BaseRevision = start.BaseRevision,
                EntityKind = start.EntityKind,
                EntityId = start.EntityId,
                Action = start.Action,
                ExpectedEntityVersion = start.ExpectedEntityVersion,
                Payload = payload,
            },
            command.Completion)).ConfigureAwait(false);
    }
}
