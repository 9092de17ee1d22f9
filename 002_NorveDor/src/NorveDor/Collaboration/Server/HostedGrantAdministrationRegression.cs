/*
 * Starts a real collaboration host on a loopback port with a known admin token and invite, then
 * walks one grant through its life over HTTP and WebSocket: refused authentication, listing,
 * issuing a viewer, promoting it to editor and revoking it. Each step asserts on status codes,
 * JSON bodies or the close status of sessions joined under the grant. This shows that a role
 * change or revocation ends live connections, not only future joins. A failed assertion throws
 * InvalidOperationException, and the check name is added to the caller's list only after every
 * step has passed.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text.Json;

namespace NorveDor.Collaboration.Server;

/// <summary>
/// Part of --authorization-self-test: drives /v1/admin list, issue, set-role and revoke against a
/// loopback host and checks that role changes and revocation cut live sessions.
/// </summary>
internal static class HostedGrantAdministrationRegression
{
    private const string BoardId = "hosted-administration-board";
    private const string InviteToken = "hosted-admin-editor-token-01";
    private const string ProClaim = "hosted-admin-pro-claim-secret-1";
    private const string AdminToken = "hosted-admin-regression-bearer-token-000001";

    public static async Task RunAsync(string root, List<string> checks)
    {
        // Port 0 lets the OS choose a free port, and GetBoundUrl reads back the one actually
        // bound. The await using disposes the host even when an assertion throws partway through.
        await using var app = CollaborationServerHost.Build(new CollaborationServerOptions
        {
            DataPath = root,
            ListenUrl = "http://127.0.0.1:0",
            BoardId = BoardId,
            InviteToken = InviteToken,
            ProClaim = ProClaim,
            AdminToken = AdminToken,
        });
        await app.StartAsync();
        var endpoint = new Uri(CollaborationServerHost.GetBoundUrl(app));
        using var http = new HttpClient { BaseAddress = endpoint };
        var grantsPath = $"/v1/admin/boards/{BoardId}/grants";

        // There are three refusals: no Authorization header and a wrong bearer of plausible length
        // (both 401), and the right bearer for a board the host does not serve (404).
        using (var anonymous = await http.GetAsync(grantsPath))
        using (var wrong = await SendAsync(http, HttpMethod.Get, grantsPath, null, "not-the-admin-token-but-long-enough-0001"))
        using (var otherBoard = await SendAsync(http, HttpMethod.Get, "/v1/admin/boards/other-board/grants", null))
        {
            Assert(anonymous.StatusCode == HttpStatusCode.Unauthorized &&
                wrong.StatusCode == HttpStatusCode.Unauthorized &&
                otherBoard.StatusCode == HttpStatusCode.NotFound,
                "Hosted administration accepted a missing or wrong bearer token, or another board.");
        }

        // Before anything is issued, the configured invite must be the board's single grant, with
        // the editor role.
        using (var list = await SendAsync(http, HttpMethod.Get, grantsPath, null))
        {
            var grants = (await list.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("grants");
            Assert(list.StatusCode == HttpStatusCode.OK && grants.GetArrayLength() == 1 &&
                grants[0].GetProperty("role").GetString() == "editor",
                "The configured editor invitation was not listed as the only grant.");
        }

        string grantId;
        string token;
        // The plain token appears only in this 201 response, and the grant id addresses the later
        // PATCH and DELETE calls.
        using (var issued = await SendAsync(http, HttpMethod.Post, grantsPath, new { role = "viewer", label = "Regression viewer" }))
        {
            var body = await issued.Content.ReadFromJsonAsync<JsonElement>();
            Assert(issued.StatusCode == HttpStatusCode.Created, "Issuing a hosted grant did not answer 201.");
            grantId = body.GetProperty("grant").GetProperty("grantId").GetString()!;
            token = body.GetProperty("token").GetString()!;
        }

        var viewer = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, token, ProClaim, "hosted-viewer");
        Assert(viewer.Welcome.Role == "viewer", "The issued grant did not join as viewer.");
        // Promoting the viewer to editor must report changed=true, and the session joined as
        // viewer must then be closed.
        using (var changed = await SendAsync(http, HttpMethod.Patch, grantsPath + "/" + grantId, new { role = "editor" }))
        {
            Assert(changed.StatusCode == HttpStatusCode.OK &&
                (await changed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("changed").GetBoolean(),
                "Changing the grant role did not report a change.");
        }
        await AssertClosedAsync(viewer, "A role change did not close the session joined under the old role.");

        // The same token joins again after the role change, now as editor, so a role change leaves
        // the grant's token usable.
        var editor = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, token, ProClaim, "hosted-editor");
        Assert(editor.Welcome.Role == "editor", "The grant did not rejoin with its new role.");
        // Revoking twice checks idempotence: the first DELETE must report changed=true and the
        // second changed=false; only the first response's status code is checked.
        using (var revoked = await SendAsync(http, HttpMethod.Delete, grantsPath + "/" + grantId, null))
        using (var again = await SendAsync(http, HttpMethod.Delete, grantsPath + "/" + grantId, null))
        {
            Assert(revoked.StatusCode == HttpStatusCode.OK &&
                (await revoked.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("changed").GetBoolean() &&
                !(await again.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("changed").GetBoolean(),
                "Revoking the grant did not report one change.");
        }
        await AssertClosedAsync(editor, "Revocation did not close the live session.");
        // A join that succeeds throws InvalidOperationException, which the catch below does not
        // handle, so the run fails; only a refusal whose message is "unauthorized" passes.
        try
        {
            using var refused = await CollaborationSelfTestClient.JoinAsync(endpoint, BoardId, token, ProClaim, "hosted-revoked");
            throw new InvalidOperationException("A revoked grant could still join.");
        }
        catch (UnauthorizedAccessException exception)
        {
            Assert(exception.Message == "unauthorized", "A revoked grant was refused for the wrong reason.");
        }

        await app.StopAsync();
        checks.Add("hosted-admin-list-issue-set-role-revoke-invalidates-live-sessions");
    }

    /// <summary>
    /// Reads and disposes every message still queued until ReceiveAsync returns null, then requires
    /// that the server closed with PolicyViolation; the client is disposed either way.
    /// </summary>
    private static async Task AssertClosedAsync(CollaborationSelfTestClient client, string message)
    {
        using (client)
        {
            while (await client.ReceiveAsync() is { } other)
            {
                other.Dispose();
            }
            Assert(client.CloseStatus == WebSocketCloseStatus.PolicyViolation, message);
        }
    }

    /// <summary>
    /// Every admin call carries a bearer header that defaults to the configured admin token, and a
    /// body, when given, is sent as JSON.
    /// </summary>
    private static Task<HttpResponseMessage> SendAsync(
        HttpClient http, HttpMethod method, string path, object? body, string bearer = AdminToken)
    {
        var request = new HttpRequestMessage(method, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body);
        }
        return http.SendAsync(request);
    }

    private static void Assert(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }
}
