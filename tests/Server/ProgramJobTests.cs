/*
 * Calls Program.Main in-process with command-line arguments and reads its output through
 * ConsoleCapture. The scenarios are init and invite, wildcard listen addresses, the app joining a
 * server built from init's configuration, serve mode printing a ready line and stopping when idle,
 * the admin subcommands against a live host, and the built-in self tests. Output is found by its
 * NORVEDOR_COLLAB_ line prefixes, or, for admin commands, as the last line that starts with a
 * brace.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Tests.Collaboration;
using NorveDor.Collaboration.Server;
using Xunit;

namespace InRef.Tests.Server;

/// <summary>The jobs Program.Main runs; one collection because they capture Console.Out.</summary>
[Collection("Console")]
public sealed class ProgramJobTests
{
    [Fact]
    public async Task InitWritesConfigurationAndInviteReprintsTheInvitation()
    {
        var config = Path.Combine(ServerTestHost.NewRoot(), "srv.json");
        using var console = new ConsoleCapture();
        // Listen address and public endpoint are the same loopback origin, so the invite's
        // endpoint is that origin with a trailing slash, percent-encoded.
        Assert.Equal(0, await Program.Main(["init", "--config", config, "--listen", "http://127.0.0.1:32190", "--public-endpoint", "http://127.0.0.1:32190"]));
        var invite = await console.LineAsync("NORVEDOR_COLLAB_INVITE ");
        var document = JsonDocument.Parse(File.ReadAllText(config)).RootElement;
        // The expected link is rebuilt from the board id and token stored in the config, so the
        // printed invite must agree with the file.
        Assert.Equal(
            "inref://join?endpoint=http%3A%2F%2F127.0.0.1%3A32190%2F&board=" + document.GetProperty("boardId").GetString() +
            "&token=" + document.GetProperty("inviteToken").GetString(),
            invite);

        Assert.Equal(0, await Program.Main(["invite", "--config", config]));
        // invite prints the same line again, so the captured output now holds it twice.
        Assert.Equal(2, console.Text.Split('\n').Count(line => line.Trim() == "NORVEDOR_COLLAB_INVITE " + invite));
    }

    [Fact]
    public async Task InitInvitesTheSameLanAddressForTheIpv6AsForTheIpv4Wildcard()
    {
        using var console = new ConsoleCapture();
        var codes = new List<int>();
        foreach (var listen in new[] { "http://0.0.0.0:32190", "http://[::]:32190" })
            codes.Add(await Program.Main(["init", "--config", Path.Combine(ServerTestHost.NewRoot(), "srv.json"), "--listen", listen]));
        var endpoints = console.Text.Split('\n').Where(line => line.StartsWith("NORVEDOR_COLLAB_INVITE "))
            .Select(line => CollaborationInviteLink.Parse(line["NORVEDOR_COLLAB_INVITE ".Length..].Trim()).Endpoint).Distinct().ToArray();
        // With a LAN address both invite it; on a machine without one both refuse.
        Assert.Equal(codes[0], codes[1]);
        // At most one distinct endpoint appears across both runs: either both invited the same
        // address or neither printed an invite.
        Assert.True(endpoints.Length <= 1, string.Join(", ", endpoints));
    }

    [Fact]
    public async Task AppJoinsByTheInviteOfAServerSetUpByInitWithItsDevelopmentClaim()
    {
        var config = Path.Combine(ServerTestHost.NewRoot(), "srv.json");
        // Binding port 0 obtains a free port from the OS, which is released again so the server
        // can listen on it.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var origin = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        using var console = new ConsoleCapture();
        Assert.Equal(0, await Program.Main(["init", "--config", config, "--listen", origin, "--public-endpoint", origin]));
        var invitation = CollaborationInviteLink.Parse(await console.LineAsync("NORVEDOR_COLLAB_INVITE "));
        // Not awaited, because serve mode runs until it goes idle. The test waits for the ready
        // line, connects, and only then awaits the exit code.
        var run = Program.Main(["--config", config, "--idle-seconds", "3"]);
        await console.LineAsync("NORVEDOR_COLLAB_READY ");

        await using (var client = new CollaborationClientTransport(new() { ServiceBaseUri = invitation.Endpoint }))
        {
            var answer = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            client.WelcomeReceived += welcome => answer.TrySetResult("welcome as " + welcome.Role);
            // A server error also completes the task, so a refusal shows up as its error code in
            // the failed assertion instead of as a timeout.
            client.ServerErrorReceived += error => answer.TrySetResult(error.Code);
            await client.ConnectAsync(new ClientHelloMessage
            {
                BoardId = invitation.BoardId, InviteToken = invitation.Token, ProClaim = CollaborationSessionTests.Claim,
                DisplayName = "new user", ClientInstanceId = "client-init"
            });
            Assert.Equal("welcome as editor", await answer.Task.WaitAsync(TimeSpan.FromSeconds(30)));
        }
        // With the client gone, the server exits with 0 after three idle seconds.
        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task ServePrintsTheReadyLineServesAndStopsWhenIdle()
    {
        var data = ServerTestHost.NewRoot();
        using var console = new ConsoleCapture();
        // Listening on port 0 lets the server choose a port, and the ready line reports the URL it
        // actually uses.
        var run = Program.Main(["--board", "ready-board", "--invite", ServerTestHost.Editor, "--pro-claim", ServerTestHost.Claim,
            "--data", data, "--listen", "http://127.0.0.1:0", "--idle-seconds", "3"]);
        var ready = JsonDocument.Parse(await console.LineAsync("NORVEDOR_COLLAB_READY ")).RootElement;
        Assert.Equal("ready-board", ready.GetProperty("boardId").GetString());
        // The invite token given on the command line must not appear anywhere in the output.
        Assert.DoesNotContain(ServerTestHost.Editor, console.Text);
        using var http = new HttpClient();
        Assert.Equal("{\"status\":\"ok\"}", await http.GetStringAsync(ready.GetProperty("url").GetString() + "/health"));
        // While serving, the board folder holds a room.lock file.
        Assert.True(File.Exists(Path.Combine(data, "boards", "ready-board", "room.lock")));

        Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task AdminCliListsIssuesAndRevokedGrantClosesItsLiveConnection()
    {
        await using var host = await ServerTestHost.StartAsync(adminToken: ServerTestHost.AdminToken);
        using var console = new ConsoleCapture();
        // The admin commands read the admin token from this environment variable. The finally
        // block clears it so it does not leak into other tests.
        Environment.SetEnvironmentVariable(HostedCollaborationConfiguration.AdminTokenEnvironmentName, ServerTestHost.AdminToken);
        try
        {
            string[] target = ["--endpoint", host.Url.ToString(), "--board", ServerTestHost.Board];
            Assert.Equal(0, await Program.Main(["admin", "list", .. target]));
            // The fresh host lists three grants before anything is issued.
            Assert.Equal(3, JsonDocument.Parse(LastLine(console)).RootElement.GetProperty("grants").GetArrayLength());

            Assert.Equal(0, await Program.Main(["admin", "issue", .. target, "--role", "editor", "--label", "Test editor"]));
            var issued = JsonDocument.Parse(LastLine(console)).RootElement;
            var grantId = issued.GetProperty("grant").GetProperty("grantId").GetString()!;
            // The newly issued token works at once for a live WebSocket join.
            using var live = await host.JoinAsync(issued.GetProperty("token").GetString()!, "admin-cli-client");
            Assert.Equal("editor", live.Welcome.Role);

            Assert.Equal(0, await Program.Main(["admin", "revoke", .. target, "--grant", grantId]));
            Assert.True(JsonDocument.Parse(LastLine(console)).RootElement.GetProperty("changed").GetBoolean());
            while (await live.ReceiveAsync() is { } message) message.Dispose();
            // ReceiveAsync returns null once the server has closed the socket, after the loop has
            // drained and disposed every message. Revoking the grant closes its live connection
            // with PolicyViolation.
            Assert.Equal(System.Net.WebSockets.WebSocketCloseStatus.PolicyViolation, live.CloseStatus);
            // The revoked token can no longer join.
            var refused = await Assert.ThrowsAsync<UnauthorizedAccessException>(
                () => host.JoinAsync(issued.GetProperty("token").GetString()!, "admin-cli-client"));
            Assert.Equal("unauthorized", refused.Message);

            // A wrong admin token makes the list command exit with 1.
            Environment.SetEnvironmentVariable(HostedCollaborationConfiguration.AdminTokenEnvironmentName, "wrong-admin-token-wrong-admin-token-0001");
            Assert.Equal(1, await Program.Main(["admin", "list", .. target]));
        }
        finally
        {
            Environment.SetEnvironmentVariable(HostedCollaborationConfiguration.AdminTokenEnvironmentName, null);
        }
    }

    /// <summary>
    /// Each self-test mode prints a JSON line after its marker, and that line's success flag must
    /// be true.
    /// </summary>
    [Theory]
    [InlineData("--self-test", "NORVEDOR_COLLAB_SELF_TEST ")]
    [InlineData("--authorization-self-test", "NORVEDOR_COLLAB_AUTHORIZATION_SELF_TEST ")]
    public async Task SelfTestsPass(string mode, string marker)
    {
        using var console = new ConsoleCapture();
        Assert.Equal(0, await Program.Main([mode]));
        Assert.True(JsonDocument.Parse(await console.LineAsync(marker)).RootElement.GetProperty("success").GetBoolean());
    }

    /// <summary>
    /// The admin commands print JSON, and the last line starting with a brace is the result of the
    /// latest command.
    /// </summary>
    private static string LastLine(ConsoleCapture console) =>
        console.Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Last(line => line.StartsWith('{'));
}
