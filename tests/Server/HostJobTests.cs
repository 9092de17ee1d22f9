/*
 * Drives the in-process collaboration server over real HTTP and WebSocket connections on a
 * loopback port, starting a fresh host in each test. It covers the join handshake, live relaying
 * of operations and presence, recovery after a board fails to load, the hash-addressed blob
 * endpoints and their status codes per role, the asset store from catalog to download, and the
 * desktop release manifest. SendBlobAsync builds the blob requests with the invite, claim and
 * client-id headers.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using NorveDor.Collaboration.Server;
using Xunit;

namespace InRef.Tests.Server;

/// <summary>The served jobs, through CollaborationServerHost on 127.0.0.1:0.</summary>
public sealed class HostJobTests
{
    [Fact]
    public async Task JoinedClientsGetWelcomeAckAndBroadcast()
    {
        await using var host = await ServerTestHost.StartAsync();
        // The owner joins first, so the editor's welcome already lists two participants and the
        // owner then receives the editor's join notice.
        using var owner = await host.JoinAsync(ServerTestHost.Owner, "owner-client");
        using var editor = await host.JoinAsync(ServerTestHost.Editor, "editor-client");
        Assert.Equal(("owner", "editor"), (owner.Welcome.Role, editor.Welcome.Role));
        Assert.Equal(2, editor.Welcome.Participants.Count);
        var joined = await owner.ReceiveTypeAsync(CollaborationProtocol.ParticipantJoined);
        Assert.Equal(editor.Welcome.Self.ParticipantId, joined.GetProperty("participant").GetProperty("participantId").GetString());

        // A new entity sent with expected version 0. Being the first operation, it is acknowledged
        // with revision 1 and entity version 1.
        await owner.SendAsync(ServerTestHost.Upsert("op-1", "0123456789abcdef0123456789abcdef", 0, new { x = 4.0 }));
        var ack = await owner.ReceiveTypeAsync(CollaborationProtocol.OperationAck);
        Assert.Equal((1L, 1L), (ack.GetProperty("revision").GetInt64(), ack.GetProperty("entityVersion").GetInt64()));
        // The sender gets the ack, while the other participant receives the operation with the
        // owner named as actor.
        var operation = (await editor.ReceiveTypeAsync(CollaborationProtocol.Operation)).GetProperty("operation");
        Assert.Equal(("op-1", 4.0), (operation.GetProperty("operationId").GetString(), operation.GetProperty("payload").GetProperty("x").GetDouble()));
        Assert.Equal(owner.Welcome.Self.ParticipantId, operation.GetProperty("actorParticipantId").GetString());

        // Presence travels the other way: the editor's cursor position reaches the owner.
        await editor.SendAsync(new ClientPresenceMessage { Sequence = 1, CursorWorldX = 5, Zoom = 2 });
        var presence = await owner.ReceiveTypeAsync(CollaborationProtocol.Presence);
        Assert.Equal((editor.Welcome.Self.ParticipantId, 5.0), (presence.GetProperty("participantId").GetString(), presence.GetProperty("cursorWorldX").GetDouble()));
    }

    [Fact]
    public async Task JoinWorksAgainAfterTheRoomFailedToLoad()
    {
        await using var host = await ServerTestHost.StartAsync();
        // A directory in place of the operations log makes loading the board fail, so the join
        // throws. Once it is removed, the next join must succeed, so the failed load is not
        // remembered.
        var log = Directory.CreateDirectory(Path.Combine(host.Root, "data", "boards", ServerTestHost.Board, "operations.log"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => host.JoinAsync(ServerTestHost.Editor, "editor-client"));
        log.Delete();
        using var editor = await host.JoinAsync(ServerTestHost.Editor, "editor-client");
        Assert.Equal("editor", editor.Welcome.Role);
    }

    [Fact]
    public async Task BlobsAreStoredByHashAndReadBack()
    {
        await using var host = await ServerTestHost.StartAsync();
        var content = "blob content"u8.ToArray();
        var sha = ServerTestHost.Sha256(content);
        // Blobs are addressed by SHA-256: NotFound before the upload, Created for the first PUT
        // and OK when the same content is put again.
        Assert.Equal(HttpStatusCode.NotFound, (await SendBlobAsync(host, HttpMethod.Head, sha)).StatusCode);
        Assert.Equal(HttpStatusCode.Created, (await SendBlobAsync(host, HttpMethod.Put, sha, content)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await SendBlobAsync(host, HttpMethod.Put, sha, content)).StatusCode);
        // HEAD reports the stored size in Content-Length.
        Assert.Equal(content.Length, (await SendBlobAsync(host, HttpMethod.Head, sha)).Content.Headers.ContentLength);
        Assert.Equal(content, await (await SendBlobAsync(host, HttpMethod.Get, sha)).Content.ReadAsByteArrayAsync());
        // Content sent under a hash it does not match gives BadRequest. A viewer may not upload
        // (Forbidden), and an unknown token gives Unauthorized.
        Assert.Equal(HttpStatusCode.BadRequest, (await SendBlobAsync(host, HttpMethod.Put, ServerTestHost.Sha256([1]), content)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await SendBlobAsync(host, HttpMethod.Put, sha, content, ServerTestHost.Viewer)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await SendBlobAsync(host, HttpMethod.Get, sha, null, "unknown-invite-token-0001")).StatusCode);
    }

    [Fact]
    public async Task AssetStoreServesCatalogPreviewAndPackage()
    {
        // Each URL used comes from the previous response: catalog entry, preview, download grant,
        // and finally the package, whose hash must match the grant.
        var assets = ServerTestHost.CreateAssetRoot();
        await using var host = await ServerTestHost.StartAsync(assets: NetworkTestAssetStore.Load(assets));
        var service = await host.Http.GetFromJsonAsync<JsonElement>("/");
        Assert.True(service.GetProperty("assetStore").GetProperty("enabled").GetBoolean());
        var asset = (await host.Http.GetFromJsonAsync<JsonElement>("/v1/assets/catalog")).GetProperty("assets")[0];
        Assert.Equal("soft", asset.GetProperty("id").GetString());
        Assert.Equal("image/png", (await host.Http.GetAsync(asset.GetProperty("previewUrl").GetString())).Content.Headers.ContentType?.MediaType);
        var grant = await (await host.Http.PostAsync(asset.GetProperty("downloadGrantUrl").GetString(), null)).Content.ReadFromJsonAsync<JsonElement>();
        var package = await host.Http.GetByteArrayAsync(grant.GetProperty("downloadUrl").GetString());
        Assert.Equal(grant.GetProperty("sha256").GetString(), ServerTestHost.Sha256(package));
    }

    [Fact]
    public async Task ReleaseFeedDescribesThePackageInTheLauncherNames()
    {
        var directory = ServerTestHost.NewRoot();
        var bytes = "desktop package"u8.ToArray();
        File.WriteAllBytes(Path.Combine(directory, "InRef-2.0.1.zip"), bytes);
        // Release 2.0.1 with minimum online version 2.0.0, the package named inside the given
        // directory.
        var release = DesktopReleaseOptions.Validate("2.0.1", "2.0.0", "InRef-2.0.1.zip", null, null, directory);
        await using var host = await ServerTestHost.StartAsync(release: release);
        var manifest = await host.Http.GetFromJsonAsync<JsonElement>("/v1/desktop/releases/latest?channel=stable&platform=win-x64");
        Assert.Equal("2.0.1", manifest.GetProperty("latestVersion").GetString());
        Assert.Equal("2.0.0", manifest.GetProperty("minimumOnlineVersion").GetString());
        Assert.Equal(ServerTestHost.Sha256(bytes), manifest.GetProperty("packageSha256").GetString());
        Assert.Equal(bytes.Length, manifest.GetProperty("packageSizeBytes").GetInt64());
        Assert.Equal(bytes, await host.Http.GetByteArrayAsync(manifest.GetProperty("packageUrl").GetString()));
        // The beta channel has no release and answers NotFound.
        Assert.Equal(HttpStatusCode.NotFound, (await host.Http.GetAsync("/v1/desktop/releases/latest?channel=beta&platform=win-x64")).StatusCode);
    }

    /// <summary>
    /// Defaults to the editor invite. Every request carries the invite token, the claim and a fixed
    /// client id.
    /// </summary>
    private static async Task<HttpResponseMessage> SendBlobAsync(
        ServerTestHost host, HttpMethod method, string sha, byte[]? content = null, string invite = ServerTestHost.Editor)
    {
        var request = new HttpRequestMessage(method, $"/v1/boards/{ServerTestHost.Board}/blobs/{sha}");
        request.Headers.Add("X-InRef-Invite-Token", invite);
        request.Headers.Add("X-InRef-Pro-Claim", ServerTestHost.Claim);
        request.Headers.Add("X-InRef-Client-Id", "blob-client");
        // Only PUT sends a body; HEAD and GET go without content.
        if (content is not null) request.Content = new ByteArrayContent(content);
        return await host.Http.SendAsync(request);
    }
}
