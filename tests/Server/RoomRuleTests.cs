/*
 * Drives a real loopback server through ServerTestHost and checks how a room answers submitted
 * operations. A viewer is refused writes. An expected entity version that no longer matches is
 * rejected with the current revision and version. A resent operation id is acknowledged as a
 * duplicate only when its content is unchanged. Chunked submits follow a start, chunks, commit
 * order, and the digest is checked at commit. Each test starts its own host on a fresh data
 * directory, so the first accepted operation gets revision 1.
 */
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Xunit;

namespace InRef.Tests.Server;

/// <summary>The rules the room applies to submitted operations.</summary>
public sealed class RoomRuleTests
{
    /// <summary>
    /// Every test uses this entity id; since each test has its own host, versions never carry over
    /// between tests.
    /// </summary>
    private const string ItemId = "fedcba9876543210fedcba9876543210";

    [Fact]
    public async Task ViewerCannotSubmitOrStartATransfer()
    {
        // Disposing the host at the end of the test stops the app and deletes its temporary root.
        await using var host = await ServerTestHost.StartAsync();
        // The Viewer invite token is what gives this client the viewer role checked next.
        using var viewer = await host.JoinAsync(ServerTestHost.Viewer, "viewer-client");
        Assert.Equal("viewer", viewer.Welcome.Role);
        // Expected version 0 would be valid for a new item, so the only reason for the reject is
        // the role.
        await viewer.SendAsync(ServerTestHost.Upsert("viewer-op", ItemId, 0));
        Assert.Equal("writeForbidden", (await viewer.ReceiveTypeAsync(CollaborationProtocol.OperationReject)).GetProperty("code").GetString());
        // The transfer start is refused the same way, before any chunk is sent, so a viewer cannot
        // write through either the single or the chunked path.
        await viewer.SendAsync(new ClientSubmitOperationStartMessage { OperationId = "viewer-transfer", EntityKind = "item", EntityId = ItemId, Action = "upsert", ExpectedEntityVersion = 0 });
        Assert.Equal("writeForbidden", (await viewer.ReceiveTypeAsync(CollaborationProtocol.OperationReject)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task StaleVersionsAndReusedOperationIdsAreRejectedAndRetriesAcknowledged()
    {
        await using var host = await ServerTestHost.StartAsync();
        using var editor = await host.JoinAsync(ServerTestHost.Editor, "editor-client");
        // Accepting this upsert at version 0 moves the item to entity version 1 and the room to
        // revision 1, as the stale reject below reports.
        await editor.SendAsync(ServerTestHost.Upsert("first", ItemId, 0));
        await editor.ReceiveTypeAsync(CollaborationProtocol.OperationAck);

        // Version 0 is now outdated, so the reject names the operation and reports current
        // revision 1 and current entity version 1.
        await editor.SendAsync(ServerTestHost.Upsert("stale", ItemId, 0));
        var stale = await editor.ReceiveTypeAsync(CollaborationProtocol.OperationReject);
        Assert.Equal(("stale", 1L, 1L), (stale.GetProperty("operationId").GetString(),
            stale.GetProperty("currentRevision").GetInt64(), stale.GetProperty("currentEntityVersion").GetInt64()));

        // Resending "first" with identical content is acknowledged with duplicate true and is not
        // treated as stale, even though version 0 is outdated.
        await editor.SendAsync(ServerTestHost.Upsert("first", ItemId, 0));
        Assert.True((await editor.ReceiveTypeAsync(CollaborationProtocol.OperationAck)).GetProperty("duplicate").GetBoolean());
        // The same id with payload x = 2.0 instead of Upsert's default x = 1.0 counts as a
        // different operation and is rejected as operationIdConflict.
        await editor.SendAsync(ServerTestHost.Upsert("first", ItemId, 0, new { x = 2.0 }));
        Assert.Equal("operationIdConflict", (await editor.ReceiveTypeAsync(CollaborationProtocol.OperationReject)).GetProperty("code").GetString());
    }

    [Fact]
    public async Task ChunkedSubmitIsAssembledAppliedAndBroadcast()
    {
        await using var host = await ServerTestHost.StartAsync();
        using var editor = await host.JoinAsync(ServerTestHost.Editor, "editor-client");
        using var owner = await host.JoinAsync(ServerTestHost.Owner, "owner-client");
        // The JSON is {"text":"…"} around 3000 letters, 3011 bytes in all, which is too large for
        // one 1024-byte chunk.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { text = new string('a', 3000) }));
        var encoded = CollaborationTransferCodec.Encode(payload, CollaborationProtocol.MaximumOperationPayloadBytes, CollaborationTransferEncodings.Identity);
        // Chunk(1024) yields pieces of at most 1024 bytes with a shorter last piece, and
        // ChunkCount in the start message is set to this count.
        var chunks = encoded.Bytes.Chunk(1024).ToArray();
        // A commit with no prior start has nothing to assemble. The same id is still usable for
        // the full transfer below.
        await editor.SendAsync(new ClientSubmitOperationCommitMessage { OperationId = "chunked" });
        Assert.Equal("operationAssemblyMissing", (await editor.ReceiveTypeAsync(CollaborationProtocol.OperationReject)).GetProperty("code").GetString());

        // The start declares encoding, both lengths, the payload digest and the chunk count up
        // front. The commit is checked against these.
        await editor.SendAsync(new ClientSubmitOperationStartMessage
        {
            OperationId = "chunked", EntityKind = "item", EntityId = ItemId, Action = "upsert", ExpectedEntityVersion = 0,
            Encoding = CollaborationTransferEncodings.Identity, PayloadLength = encoded.PayloadLength,
            EncodedLength = encoded.Bytes.Length, PayloadSha256 = encoded.PayloadSha256, ChunkCount = chunks.Length,
        });
        for (var index = 0; index < chunks.Length; index++)
        {
            // Chunks go base64-encoded and carry their index, so the server can place each one.
            await editor.SendAsync(new ClientSubmitOperationChunkMessage { OperationId = "chunked", Index = index, Data = Convert.ToBase64String(chunks[index]) });
        }
        // Only the commit applies the operation. It is the first accepted one on this host, hence
        // revision 1.
        await editor.SendAsync(new ClientSubmitOperationCommitMessage { OperationId = "chunked" });
        Assert.Equal(1, (await editor.ReceiveTypeAsync(CollaborationProtocol.OperationAck)).GetProperty("revision").GetInt64());
        // The owner gets the applied operation with the payload reassembled, and the full
        // 3000-letter text arrives intact.
        var operation = (await owner.ReceiveTypeAsync(CollaborationProtocol.Operation)).GetProperty("operation");
        Assert.Equal(3000, operation.GetProperty("payload").GetProperty("text").GetString()!.Length);
    }

    [Fact]
    public async Task ChunkedSubmitWithWrongDigestIsRejectedAtCommit()
    {
        await using var host = await ServerTestHost.StartAsync();
        using var editor = await host.JoinAsync(ServerTestHost.Editor, "editor-client");
        // Both {"x":1} and {"x":2} are 7 bytes, so the declared lengths hold and only the digest
        // is wrong.
        var payload = "{\"x\":1}"u8.ToArray();
        await editor.SendAsync(new ClientSubmitOperationStartMessage
        {
            OperationId = "tampered", EntityKind = "item", EntityId = ItemId, Action = "upsert", ExpectedEntityVersion = 0,
            Encoding = CollaborationTransferEncodings.Identity, PayloadLength = payload.Length, EncodedLength = payload.Length,
            PayloadSha256 = ServerTestHost.Sha256("{\"x\":2}"u8.ToArray()), ChunkCount = 1,
        });
        // Index is left at its default for the single chunk.
        await editor.SendAsync(new ClientSubmitOperationChunkMessage { OperationId = "tampered", Data = Convert.ToBase64String(payload) });
        await editor.SendAsync(new ClientSubmitOperationCommitMessage { OperationId = "tampered" });
        // The mismatch is reported at commit as operationTransferInvalid, tagged with the
        // operation id.
        var reject = await editor.ReceiveTypeAsync(CollaborationProtocol.OperationReject);
        Assert.Equal(("tampered", "operationTransferInvalid"), (reject.GetProperty("operationId").GetString(), reject.GetProperty("code").GetString()));
    }
}
