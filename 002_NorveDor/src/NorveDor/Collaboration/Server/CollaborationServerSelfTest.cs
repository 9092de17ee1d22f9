/*
 * Runs the server end to end against itself, twice, on one temporary directory. The first host
 * checks health, owner and editor joins, an acknowledged and broadcast operation, a stale-write
 * rejection, and blob upload and download, then stops. A second host on the same data must report
 * the saved revision. Checks are appended as they pass, so a failure report shows how far the run
 * got. The directory is deleted whatever the outcome.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// --self-test: runs a loopback host on a temporary data directory through one round trip of each
/// job (health, join, operation ack and broadcast, conflict reject, blobs, restart recovery) and
/// prints NORVEDOR_COLLAB_SELF_TEST with the checks passed.
/// </summary>
internal static class CollaborationServerSelfTest
{
    /// <summary>
    /// These constants both configure the host in StartAsync and serve as the clients' credentials,
    /// so the two uses must stay in step.
    /// </summary>
    private const string BoardId = "self-test-board";
    private const string OwnerToken = "self-test-owner-token-0001";
    private const string EditorToken = "self-test-editor-token-001";
    private const string ProClaim = "self-test-pro-claim-secret-01";

    public static async Task<int> RunAsync()
    {
        var root = Path.Combine(Path.GetTempPath(), "norvedor-collaboration-self-test-" + Guid.NewGuid().ToString("N"));
        var checks = new List<string>();
        try
        {
            // A fresh item id each run keeps the operation's entity unique.
            var itemId = Guid.NewGuid().ToString("N");
            // await using disposes each host before the next one starts on the same root.
            await using (var app = await StartAsync(root))
            {
                var endpoint = new Uri(CollaborationServerHost.GetBoundUrl(app));
                using var http = new HttpClient { BaseAddress = endpoint };
                Assert(await http.GetStringAsync("/health") == "{\"status\":\"ok\"}", "The health endpoint did not answer ok.");
                checks.Add("health");

                using var owner = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, OwnerToken, ProClaim, "self-test-owner");
                using var editor = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, EditorToken, ProClaim, "self-test-editor");
                Assert(owner.Welcome.Role == "owner" && editor.Welcome.Role == "editor", "The welcome roles did not match the invitations.");
                // The owner joined first, so it should see the editor's join before the operation
                // exchange begins.
                await owner.ReceiveTypeAsync(CollaborationProtocol.ParticipantJoined);
                checks.Add("join-welcome-participants");

                // The first accepted operation must be acknowledged as revision 1, which is
                // checked below.
                await owner.SendAsync(Submit("self-test-op-1", itemId, 0));
                var ack = await owner.ReceiveTypeAsync(CollaborationProtocol.OperationAck);
                var broadcast = await editor.ReceiveTypeAsync(CollaborationProtocol.Operation);
                Assert(ack.GetProperty("revision").GetInt64() == 1 &&
                    broadcast.GetProperty("operation").GetProperty("entityId").GetString() == itemId,
                    "The accepted operation was not acknowledged and broadcast.");
                checks.Add("operation-ack-broadcast");

                // The editor repeats an upsert expecting version 0 after the item already exists.
                // It must be rejected, reporting current revision 1.
                await editor.SendAsync(Submit("self-test-op-stale", itemId, 0));
                var reject = await editor.ReceiveTypeAsync(CollaborationProtocol.OperationReject);
                Assert(reject.GetProperty("currentRevision").GetInt64() == 1, "A stale upsert was not rejected.");
                checks.Add("operation-conflict-reject");

                var blob = Encoding.UTF8.GetBytes("self-test blob");
                var sha = Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
                // The same content is uploaded twice: 201 for the new blob, then 200 because it is
                // already stored.
                Assert(await PutBlobAsync(http, sha, blob) == HttpStatusCode.Created &&
                    await PutBlobAsync(http, sha, blob) == HttpStatusCode.OK, "The blob upload did not answer 201 then 200.");
                // The read sends the same invite headers as the upload.
                using var get = new HttpRequestMessage(HttpMethod.Get, $"/v1/boards/{BoardId}/blobs/{sha}");
                AddBlobHeaders(get);
                using var got = await http.SendAsync(get);
                Assert((await got.Content.ReadAsByteArrayAsync()).AsSpan().SequenceEqual(blob), "The blob did not read back.");
                checks.Add("blob-put-get");
                await owner.CloseAsync();
                await editor.CloseAsync();
                await app.StopAsync();
            }

            await using (var app = await StartAsync(root))
            {
                var endpoint = new Uri(CollaborationServerHost.GetBoundUrl(app));
                // Rejoining a restarted host must show revision 1, proving the operation was
                // persisted under root.
                using var rejoined = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, EditorToken, ProClaim, "self-test-rejoin");
                Assert(rejoined.Welcome.CurrentRevision == 1, "The board revision did not survive a restart.");
                checks.Add("restart-recovers-revision");
                await rejoined.CloseAsync();
                await app.StopAsync();
            }

            Console.WriteLine("NORVEDOR_COLLAB_SELF_TEST " + JsonSerializer.Serialize(new { success = true, checks }));
            return 0;
        }
        catch (Exception exception)
        {
            // Failure goes to standard error with the same prefix, the checks passed so far and
            // the exception text, and the exit code is 1.
            Console.Error.WriteLine("NORVEDOR_COLLAB_SELF_TEST " + JsonSerializer.Serialize(new { success = false, checks, exception = exception.ToString() }));
            return 1;
        }
        finally
        {
            // Cleanup errors are ignored so they cannot replace the run's result.
            try { Directory.Delete(root, true); } catch { }
        }
    }

    private static async Task<WebApplication> StartAsync(string root)
    {
        // Port 0 on the loopback address lets the system pick a free port, which is read back
        // through GetBoundUrl. EditorToken is the host's invite token and OwnerToken its owner
        // token.
        var app = CollaborationServerHost.Build(new CollaborationServerOptions
        {
            DataPath = root,
            ListenUrl = "http://127.0.0.1:0",
            BoardId = BoardId,
            InviteToken = EditorToken,
            OwnerToken = OwnerToken,
            ProClaim = ProClaim,
        });
        await app.StartAsync();
        return app;
    }

    /// <summary>
    /// BaseRevision is always 0 and the payload is a fixed position. Only the operation id, item
    /// and expected version vary.
    /// </summary>
    private static ClientSubmitOperationMessage Submit(string operationId, string itemId, long expectedVersion) => new()
    {
        OperationId = operationId,
        BaseRevision = 0,
        EntityKind = CollaborationEntityKinds.Item,
        EntityId = itemId,
        Action = CollaborationOperationActions.Upsert,
        ExpectedEntityVersion = expectedVersion,
        Payload = JsonSerializer.SerializeToElement(new { x = 1.0, y = 2.0 }),
    };

    private static async Task<HttpStatusCode> PutBlobAsync(HttpClient http, string sha, byte[] content)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, $"/v1/boards/{BoardId}/blobs/{sha}")
        {
            Content = new ByteArrayContent(content),
        };
        AddBlobHeaders(request);
        using var response = await http.SendAsync(request);
        return response.StatusCode;
    }

    private static void AddBlobHeaders(HttpRequestMessage request)
    {
        // Blob calls use the editor invite and the shared Pro claim, under their own client id.
        request.Headers.Add("X-InRef-Invite-Token", EditorToken);
        request.Headers.Add("X-InRef-Pro-Claim", ProClaim);
        request.Headers.Add("X-InRef-Client-Id", "self-test-blob");
    }

    private static void Assert(bool condition, string message)
    {
        // A failed check throws, so the catch in RunAsync reports it and the remaining checks
        // never run.
        if (!condition) throw new InvalidOperationException(message);
    }
}
