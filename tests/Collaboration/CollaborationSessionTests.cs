/*
 * Runs collaboration clients against real servers: a separately started host process, and the
 * in-process ServerTestHost. Clients join by sending a hello with the board id, invite token and
 * development claim, and each waits for the welcome event before it uses the connection. Transport
 * events become awaitable tasks through TaskCompletionSource created with
 * RunContinuationsAsynchronously, so test continuations never run inline inside the event handler.
 * Invite-link parsing is also checked directly, against malformed forms and for an exact round
 * trip.
 */
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Tests.Server;
using Xunit;

namespace InRef.Tests.Collaboration;

public sealed class CollaborationSessionTests
{
    /// <summary>The claim the app sends (MainViewModel.LocalDevelopmentProClaim, which no linked file holds).</summary>
    internal const string Claim = "inref-local-pro-development-claim-v1";

    [Fact]
    public async Task TwoClientsJoinByInviteLinkShareAnOperationAndABlob()
    {
        // A single 60-second token bounds every await in the test, host startup included, so a
        // stalled server fails the test instead of hanging the run.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var root = Directory.CreateTempSubdirectory("inref-collab-").FullName;
        const string boardId = "board_session";
        // 32 random bytes written as lowercase hex give a 64-character invite token.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        await using var host = await CollaborationHostProcess.StartAsync(boardId, token, Claim, root, timeout.Token);
        var link = CollaborationInviteLink.Format(new UriBuilder(host.BoundEndpoint) { Host = "127.0.0.1" }.Uri, boardId, token);

        var invitation = CollaborationInviteLink.Parse(link);
        await using var first = new CollaborationClientTransport(new() { ServiceBaseUri = invitation.Endpoint });
        await using var second = new CollaborationClientTransport(new() { ServiceBaseUri = invitation.Endpoint });
        // The listener is attached before either client joins, so the relayed operation cannot
        // arrive before anyone is listening.
        var received = new TaskCompletionSource<AcceptedBoardOperation>(TaskCreationOptions.RunContinuationsAsynchronously);
        second.OperationReceived += operation => received.TrySetResult(operation);
        await JoinAsync(first, invitation, "first", timeout.Token);
        await JoinAsync(second, invitation, "second", timeout.Token);

        var entityId = Guid.NewGuid().ToString("N");
        using var payload = JsonDocument.Parse("""{"x":12,"y":34}""");
        // A new random entity id is created with an expected version of 0. Clone detaches the
        // payload element from its JsonDocument, so the message does not depend on that document's
        // lifetime.
        await first.SendOperationAsync(new ClientSubmitOperationMessage
        {
            OperationId = "op-1", EntityKind = CollaborationEntityKinds.Item, EntityId = entityId,
            Action = "upsert", ExpectedEntityVersion = 0, Payload = payload.RootElement.Clone()
        }, timeout.Token);
        // The second client receiving the operation shows that the server relayed it from the
        // first client.
        var accepted = await received.Task.WaitAsync(timeout.Token);
        Assert.Equal(entityId, accepted.EntityId);
        Assert.Equal(34, accepted.Payload.GetProperty("y").GetInt32());

        // 100,000 random bytes are keyed by their SHA-256 in lowercase hex. The HEAD request first
        // shows the blob was absent before the upload.
        var bytes = RandomNumberGenerator.GetBytes(100_000);
        var sha = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        Assert.False((await first.HeadBlobAsync(sha, timeout.Token)).Exists);
        await first.PutBlobAsync(sha, new MemoryStream(bytes), cancellationToken: timeout.Token);
        using var copy = new MemoryStream();
        // Reading the blob back through the other client shows it is available on the board, not
        // only to the client that uploaded it.
        await second.CopyBlobToAsync(sha, copy, timeout.Token);
        Assert.Equal(bytes, copy.ToArray());
    }

    [Fact]
    public async Task DisconnectEndsWithTheServersNormalCloseReply()
    {
        await using var host = await ServerTestHost.StartAsync();
        await using var client = new CollaborationClientTransport(new() { ServiceBaseUri = host.Url });
        var welcome = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // ConnectionClosed reports the close status, which must be NormalClosure after
        // DisconnectAsync.
        var closed = new TaskCompletionSource<CollaborationConnectionClosed>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.WelcomeReceived += _ => welcome.TrySetResult();
        client.ConnectionClosed += close => closed.TrySetResult(close);
        await client.ConnectAsync(new ClientHelloMessage
        {
            BoardId = ServerTestHost.Board, InviteToken = ServerTestHost.Editor, ProClaim = ServerTestHost.Claim,
            DisplayName = "editor", ClientInstanceId = "client-editor"
        });
        // Disconnecting only after the welcome ensures the session was fully established before
        // the close is tested.
        await welcome.Task.WaitAsync(TimeSpan.FromSeconds(30));
        await client.DisconnectAsync();
        Assert.Equal(WebSocketCloseStatus.NormalClosure, (await closed.Task.WaitAsync(TimeSpan.FromSeconds(30))).Status);
    }

    [Fact]
    public async Task HostStartFailsWithTheServersReasonWhenItRefusesToStart()
    {
        var root = Directory.CreateTempSubdirectory("inref-collab-").FullName;
        // The server process refuses the invite token "short". StartAsync must report this as an
        // InvalidOperationException whose message mentions the invite token, and the 30-second
        // wait stops a start that never returns from stalling the test.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            CollaborationHostProcess.StartAsync("board_refused", "short", Claim, root).WaitAsync(TimeSpan.FromSeconds(30)));
        Assert.Contains("invite token", error.Message);
    }

    [Fact]
    public void InviteLinkRejectsMalformedForms()
    {
        const string tail = "&board=board&token=0123456789abcdef";
        // Each string breaks one rule: empty input, a host other than join, an ftp endpoint,
        // credentials in the endpoint, a fragment, a board id with a slash, a short token, a
        // repeated token parameter, an unknown parameter, and an invalid percent escape.
        foreach (var invalid in new[]
                 {
                     "",
                     "inref://other?endpoint=https%3A%2F%2Fexample.test" + tail,
                     "inref://join?endpoint=ftp%3A%2F%2Fexample.test" + tail,
                     "inref://join?endpoint=https%3A%2F%2Fuser%3Asecret%40example.test" + tail,
                     "inref://join?endpoint=https%3A%2F%2Fexample.test%2F%23fragment" + tail,
                     "inref://join?endpoint=https%3A%2F%2Fexample.test&board=unsafe%2Fboard&token=0123456789abcdef",
                     "inref://join?endpoint=https%3A%2F%2Fexample.test&board=board&token=short",
                     "inref://join?endpoint=https%3A%2F%2Fexample.test" + tail + "&token=0123456789abcdef",
                     "inref://join?endpoint=https%3A%2F%2Fexample.test" + tail + "&future=1",
                     "inref://join?endpoint=https%ZZexample.test" + tail
                 })
        {
            // For every form, TryParse must return false and also supply a non-blank error
            // message.
            Assert.False(CollaborationInviteLink.TryParse(invalid, out _, out var error), invalid);
            Assert.False(string.IsNullOrWhiteSpace(error));
        }

        // Spaces, plus, slash, equals, ampersand and question mark would break the query string
        // unless escaped. An exact token round trip shows that Format escapes them and Parse
        // undoes it.
        var token = "secret token + / = & ? with punctuation";
        var link = CollaborationInviteLink.Format(new Uri("ws://192.168.1.50:32190/session"), "Board_Alpha-42", token);
        Assert.Equal(token, CollaborationInviteLink.Parse(link).Token);
        // Formatting the parsed link again must reproduce the original string exactly.
        Assert.Equal(link, CollaborationInviteLink.Parse(link).Format());
    }

    /// <summary>
    /// Returns only after the welcome arrives. The handler is attached before ConnectAsync so that
    /// a welcome sent immediately after connecting is not missed.
    /// </summary>
    private static async Task JoinAsync(CollaborationClientTransport client, CollaborationInviteLink invitation, string name, CancellationToken cancellationToken)
    {
        var welcome = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        client.WelcomeReceived += _ => welcome.TrySetResult();
        await client.ConnectAsync(new ClientHelloMessage
        {
            BoardId = invitation.BoardId, InviteToken = invitation.Token, ProClaim = Claim,
            DisplayName = name, ClientInstanceId = "client-" + name
        }, cancellationToken);
        await welcome.Task.WaitAsync(cancellationToken);
    }
}
