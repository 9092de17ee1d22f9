/*
 * Runs an authorization self-test of the collaboration server and prints one marker-prefixed JSON
 * line reporting success and the names of the checks that passed. RunAsync creates a throwaway
 * root directory and runs four groups in order: hosted invite roles, the remote account authority,
 * hosted grant administration, and managed signed tickets. Each group starts real hosts on an
 * ephemeral loopback port and drives them over WebSocket and HTTP through the shared Assert
 * helpers. Any failed assertion throws, which ends the run with the checks gathered so far and
 * exit code 1.
 */
using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Protocol;
using Microsoft.Extensions.DependencyInjection;

namespace NorveDor.Collaboration.Server;

internal static partial class CollaborationAuthorizationRegression
{
    /// <summary>
    /// Board id shared by every host, grant path, hello message and ticket, so each side of a check
    /// talks about the same board.
    /// </summary>
    private const string BoardId = "authorization-board";
    /// <summary>
    /// The owner, editor and viewer tokens are registered through CreateHostedOptions and must
    /// later be absent, as plain text, from the grant files on disk.
    /// </summary>
    private const string OwnerToken = "authorization-owner-token-0001";
    private const string EditorToken = "authorization-editor-token-001";
    private const string ViewerToken = "authorization-viewer-token-001";
    private const string ProClaim = "authorization-pro-claim-secret-01";
    /// <summary>
    /// Passed as AdminToken to the managed runtime only to show that the hosted admin route stays
    /// unreachable there, even with a matching bearer token.
    /// </summary>
    private const string HostedAdminBoundaryToken = "managed-runtime-must-ignore-hosted-admin-0001";

    /// <summary>
    /// Returns 0 when every group passes and 1 on the first exception; the JSON goes to stdout on
    /// success and to stderr on failure.
    /// </summary>
    public static async Task<int> RunAsync()
    {
        // A fresh GUID-named directory keeps concurrent runs from sharing grants, blobs or signing
        // keys.
        var root = Path.Combine(
            Path.GetTempPath(),
            "norvedor-collaboration-authorization-" + Guid.NewGuid().ToString("N"));
        // Each group appends its check names only after all of its assertions pass, so on failure
        // the list shows how far the run got.
        var checks = new List<string>();

        try
        {
            Directory.CreateDirectory(root);
            // The hosted test must go first: it uses root itself as DataPath and then counts the
            // grant files under root/invites/BoardId, while later groups stay in their own
            // subdirectories.
            await RunHostedAuthorizationAsync(root, checks);
            await RunAccountAuthorityValidationAsync(root, checks);
            await HostedGrantAdministrationRegression.RunAsync(
                Path.Combine(root, "hosted-administration"),
                checks);
            await RunManagedFailClosedAndTicketShapeAsync(root, checks);
            Console.WriteLine(
                "NORVEDOR_COLLAB_AUTHORIZATION_SELF_TEST " +
                JsonSerializer.Serialize(new { success = true, checks }));
            return 0;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine(
                "NORVEDOR_COLLAB_AUTHORIZATION_SELF_TEST " +
                JsonSerializer.Serialize(
                    new
                    {
                        success = false,
                        checks,
                        exception = exception.ToString(),
                    }));
            return 1;
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot replace the exit code or the report
            // already written.
            try
            {
                Directory.Delete(root, true);
            }
            catch
            {
                // The temporary directory is disposable test state.
            }
        }
    }

    /// <summary>
    /// Starts a hosted server with owner, editor and viewer invitations, checks role enforcement
    /// for socket mutations and blob uploads, then checks that the grants were stored hashed and
    /// reload after a restart.
    /// </summary>
    private static async Task RunHostedAuthorizationAsync(string root, List<string> checks)
    {
        var options = CreateHostedOptions(root);
        var app = CollaborationServerHost.Build(options);
        // Declared outside the try block so it can be assigned again when the second host binds a
        // new port.
        Uri endpoint;

        try
        {
            await app.StartAsync();
            endpoint = new Uri(CollaborationServerHost.GetBoundUrl(app));

            await AssertMutationAsync(endpoint, OwnerToken, "owner", accepted: true);
            await AssertMutationAsync(endpoint, EditorToken, "editor", accepted: true);
            // The viewer asks for the owner role in its hello; the mutation must still be refused,
            // so the role comes from the token and not from the client request.
            await AssertMutationAsync(
                endpoint,
                ViewerToken,
                "viewer",
                accepted: false,
                craftedRole: "owner");
            // An unregistered token has to be refused at the hello, before it can join the room.
            await AssertUnknownDeniedAsync(endpoint);
            checks.Add("hosted-owner-editor-viewer-unknown-operation-enforcement");

            await AssertBlobWriteAsync(endpoint, OwnerToken, "owner", HttpStatusCode.Created);
            await AssertBlobWriteAsync(endpoint, EditorToken, "editor", HttpStatusCode.Created);
            await AssertBlobWriteAsync(
                endpoint,
                ViewerToken,
                "viewer",
                HttpStatusCode.Forbidden);
            // An unknown token gives 401 Unauthorized, while a known viewer gives 403 Forbidden,
            // so blob PUT tells an unknown identity apart from a known one lacking write rights.
            await AssertBlobWriteAsync(
                endpoint,
                "unknown-token-authorization",
                "unknown",
                HttpStatusCode.Unauthorized);
            checks.Add("hosted-blob-put-enforcement");

            await app.StopAsync();
        }
        finally
        {
            if (app is not null)
            {
                await app.DisposeAsync();
            }
        }

        // The host was built with DataPath = root, so its grants are expected under
        // root/invites/BoardId.
        var grantDirectory = Path.Combine(root, "invites", BoardId);
        var grantFiles = Directory.EnumerateFiles(
                grantDirectory,
                "*.grant.json",
                SearchOption.TopDirectoryOnly)
            .ToArray();
        // Exactly three files are expected, one per role; a duplicate or a missing grant fails
        // here.
        Assert(
            grantFiles.Length == 3,
            "Hosted invitation roles were not persisted as three server-side grants.");
        // The file contents are joined only so that a single Contains check per token covers every
        // file.
        var persisted = string.Join('\n', grantFiles.Select(File.ReadAllText));
        Assert(
            !persisted.Contains(OwnerToken, StringComparison.Ordinal) &&
            !persisted.Contains(EditorToken, StringComparison.Ordinal) &&
            !persisted.Contains(ViewerToken, StringComparison.Ordinal),
            "A hosted invitation secret was stored in plaintext.");

        // A new registry over the same root has no in-memory state, so these lookups can succeed
        // only from the files on disk.
        var persistentRegistry = new BoardInviteTokenRegistry(root);
        Assert(
            persistentRegistry.TryAuthorize(
                    BoardId,
                    OwnerToken,
                    out var ownerRole) &&
                ownerRole == CollaborationMemberRole.Owner &&
                persistentRegistry.TryAuthorize(
                    BoardId,
                    EditorToken,
                    out var editorRole) &&
                editorRole == CollaborationMemberRole.Editor &&
                persistentRegistry.TryAuthorize(
                    BoardId,
                    ViewerToken,
                    out var viewerRole) &&
                viewerRole == CollaborationMemberRole.Viewer,
            "Hosted role grants did not reload from durable server-side state.");

        // With registerAdditionalTokens false only the editor invite comes from options, so the
        // viewer's denial below (writeForbidden, not unauthorized) shows that its grant was
        // reloaded from disk.
        app = CollaborationServerHost.Build(CreateHostedOptions(root, registerAdditionalTokens: false));
        try
        {
            await app.StartAsync();
            endpoint = new Uri(CollaborationServerHost.GetBoundUrl(app));
            // AssertMutationAsync first waits for the operations message, so a viewer token the
            // restarted host no longer knew would fail here with a close or a missing message
            // rather than with writeForbidden.
            await AssertMutationAsync(
                endpoint,
                ViewerToken,
                "viewer-restart",
                accepted: false,
                craftedRole: "owner");
            await AssertMutationAsync(
                endpoint,
                EditorToken,
                "editor-restart",
                accepted: true);
            await app.StopAsync();
        }
        finally
        {
            if (app is not null)
            {
                await app.DisposeAsync();
            }
        }

        checks.Add("hosted-role-grants-hashed-and-survive-restart");
    }

    /// <summary>
    /// Drives HttpAccountEntitlementValidator through a request-capturing handler and a fixed
    /// clock, checking the request it sends and each way the response must be refused: missing
    /// feature, bad subject, expiry, inactive, HTTP failure and transport failure.
    /// </summary>
    private static async Task RunAccountAuthorityValidationAsync(
        string root,
        List<string> checks)
    {
        // The clock is frozen, so expiry cases are fixed offsets from this instant: five minutes
        // later is accepted, one second earlier is expired.
        var now = new DateTimeOffset(2035, 4, 5, 12, 0, 0, TimeSpan.Zero);
        var handler = new FakeAccountAuthorityHandler();
        using var validator = new HttpAccountEntitlementValidator(
            new Uri("https://accounts.example.test/"),
            handler,
            new FixedTimeProvider(now));
        var request = new ProClaimValidationRequest(
            BoardId,
            "account-access-token-never-log-0001",
            "account-client",
            "Account User");

        // The accepted response includes the collaboration.multiplayer capability, an active flag,
        // a GUID-shaped subject and a future expiry; each later case changes one of these.
        handler.ResponseFactory = () => JsonResponse(new
        {
            active = true,
            userId = "11111111-2222-3333-4444-555555555555",
            entitlementId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
            plan = "Pro",
            unlimitedCollaboration = false,
            capabilities = new[] { "core", "collaboration.multiplayer" },
            expiresAtUtc = now.AddMinutes(5),
        });
        // LastRequestBody is read inside the handler before the response is returned, so it holds
        // this call's body when the assertion runs.
        var accepted = await validator.ValidateAsync(request, CancellationToken.None);
        using (var requestBody = JsonDocument.Parse(handler.LastRequestBody))
        {
            // The request must be a POST with a JSON body whose accessToken field equals the
            // claim, sent to the introspect path under the configured origin.
            Assert(
                accepted.Succeeded &&
                accepted.UserId == "11111111-2222-3333-4444-555555555555" &&
                handler.LastMethod == HttpMethod.Post &&
                handler.LastRequestUri?.AbsoluteUri ==
                    "https://accounts.example.test/v1/auth/introspect" &&
                handler.LastContentType == "application/json" &&
                requestBody.RootElement.GetProperty("accessToken").GetString() ==
                    request.ProClaim,
                "Remote account authority did not receive the exact bounded introspection contract.");
        }

        handler.ResponseFactory = () => JsonResponse(new
        {
            active = true,
            userId = "11111111-2222-3333-4444-555555555555",
            entitlementId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
            plan = "Basic",
            unlimitedCollaboration = false,
            capabilities = new[] { "core" },
            expiresAtUtc = now.AddMinutes(5),
        });
        // The plan and capabilities here lack collaboration.multiplayer, and the result must be
        // pro_required, whatever the plan name is.
        var missingFeature = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !missingFeature.Succeeded &&
            missingFeature.ErrorCode == "pro_required",
            "An account without collaboration.multiplayer was accepted.");

        // Only userId differs from the accepted case, so this refusal comes from the subject check
        // alone.
        handler.ResponseFactory = () => JsonResponse(new
        {
            active = true,
            userId = "invalid subject",
            entitlementId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
            plan = "Pro",
            unlimitedCollaboration = false,
            capabilities = new[] { "collaboration.multiplayer" },
            expiresAtUtc = now.AddMinutes(5),
        });
        var invalidSubject = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !invalidSubject.Succeeded &&
            invalidSubject.ErrorCode == "pro_required",
            "An active response without a safe stable subject was accepted.");

        handler.ResponseFactory = () => JsonResponse(new
        {
            active = true,
            userId = "11111111-2222-3333-4444-555555555555",
            entitlementId = "aaaaaaaa-bbbb-cccc-dddd-eeeeeeeeeeee",
            plan = "Pro",
            unlimitedCollaboration = false,
            capabilities = new[] { "collaboration.multiplayer" },
            expiresAtUtc = now.AddSeconds(-1),
        });
        var expired = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !expired.Succeeded && expired.ErrorCode == "pro_required",
            "An expired account access token was accepted.");

        // An inactive response with null subject and expiry must give the same pro_required code
        // as the other refusals and must not throw.
        handler.ResponseFactory = () => JsonResponse(new
        {
            active = false,
            userId = (string?)null,
            entitlementId = (string?)null,
            plan = (string?)null,
            unlimitedCollaboration = false,
            capabilities = Array.Empty<string>(),
            expiresAtUtc = (DateTimeOffset?)null,
        });
        var inactive = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !inactive.Succeeded && inactive.ErrorCode == "pro_required",
            "An inactive account access token was accepted.");

        // A non-success HTTP status gives account_authority_unavailable, a different code from the
        // pro_required refusals.
        handler.ResponseFactory = () =>
            new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
            {
                Content = new StringContent("unavailable", Encoding.UTF8, "text/plain"),
            };
        var unavailable = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !unavailable.Succeeded &&
            unavailable.ErrorCode == "account_authority_unavailable" &&
            !unavailable.ErrorMessage.Contains(request.ProClaim, StringComparison.Ordinal),
            "An unavailable authority did not fail closed without exposing the credential.");

        // The thrown message embeds the claim, so the check shows that the validator's error
        // message does not pass the transport exception text through.
        handler.ResponseFactory = () =>
            throw new HttpRequestException(
                "simulated authority failure " + request.ProClaim);
        var failure = await validator.ValidateAsync(request, CancellationToken.None);
        Assert(
            !failure.Succeeded &&
            failure.ErrorCode == "account_authority_unavailable" &&
            !failure.ErrorMessage.Contains(request.ProClaim, StringComparison.Ordinal),
            "An authority transport failure exposed or accepted the credential.");

        // This host is only built and never started, since the check needs just its service
        // container.
        var hosted = CollaborationServerHost.Build(new CollaborationServerOptions
        {
            DataPath = Path.Combine(root, "remote-authority-selection"),
            ListenUrl = "http://127.0.0.1:0",
            BoardId = BoardId,
            InviteToken = EditorToken,
            AccountAuthorityOrigin = new Uri("https://accounts.example.test/"),
        });
        try
        {
            // Setting AccountAuthorityOrigin must register the HTTP validator as
            // IProClaimValidator in place of the default.
            Assert(
                hosted.Services.GetRequiredService<IProClaimValidator>() is
                    HttpAccountEntitlementValidator,
                "The configured account authority did not replace the development claim validator.");
        }
        finally
        {
            await hosted.DisposeAsync();
        }
        checks.Add("remote-account-authority-active-expiry-subject-feature-fail-closed");
    }

    /// <summary>
    /// Checks managed-runtime startup refusal, signed-ticket role and fence validation, the Origin
    /// policy, capability expiry, and then a running managed host for socket mutations, blob
    /// uploads and the absent admin route.
    /// </summary>
    private static async Task RunManagedFailClosedAndTicketShapeAsync(
        string root,
        List<string> checks)
    {
        // Parse must refuse this argument set with ArgumentException; it lacks allowed origins and
        // the other settings that runtimeOptions supplies further down.
        Expect<ArgumentException>(() => CollaborationServerOptions.Parse(new[]
        {
            "--managed-runtime",
            "--board", BoardId,
            "--data", root,
            "--managed-runtime-instance", "instance-a",
            "--managed-writer-lease-epoch", "1",
            "--managed-signing-data", root,
        }));
        checks.Add("managed-unconfigured-production-startup-fails-closed");

        var signingRoot = Path.Combine(root, "managed-signing");
        Directory.CreateDirectory(signingRoot);
        // A 32-byte key (the values 1 through 32) used both to write the signing-key file and to
        // sign tickets in IssueManagedTicket, so the validator and the issuer share the same
        // secret.
        var key = Enumerable.Range(1, 32).Select(value => (byte)value).ToArray();
        File.WriteAllText(
            Path.Combine(signingRoot, "managed-signing-key-v1.json"),
            JsonSerializer.Serialize(new { keyId = "local-v1", base64 = Convert.ToBase64String(key) }));
        // allowLoopbackWithoutOrigin is false, so even loopback connections must send an allowed
        // Origin.
        var validator = new ManagedRuntimeTicketValidator(
            signingRoot,
            new[] { "https://app.norvedor.test" },
            allowLoopbackWithoutOrigin: false,
            issuer: "norvedor-managed",
            audience: "norvedor-room");
        var now = new DateTimeOffset(2035, 4, 5, 12, 0, 0, TimeSpan.Zero);
        foreach (var role in new[]
            {
                CollaborationMemberRole.Owner,
                CollaborationMemberRole.Editor,
                CollaborationMemberRole.Viewer,
            })
        {
            // Each ticket carries runtimeInstanceId "instance-a" and writerLeaseEpoch 42, which
            // match the arguments below; the returned role must be the one signed into the ticket.
            var signed = IssueManagedTicket(key, role, now);
            Assert(
                validator.AuthorizeConnection(signed, BoardId, "instance-a", 42, now).Role == role,
                $"The managed {role} role was not derived from its signed ticket.");
        }

        var viewerTicket = IssueManagedTicket(key, CollaborationMemberRole.Viewer, now);
        // Swaps the last signature character for a different one (a ticket ending in 'a' ends in
        // 'b', any other ending becomes 'a'), so the HMAC no longer matches.
        var crafted = viewerTicket[..^1] + (viewerTicket[^1] == 'a' ? 'b' : 'a');
        Expect<ManagedRuntimeTicketException>(() =>
            validator.AuthorizeConnection(crafted, BoardId, "instance-a", 42, now));
        // A correctly signed ticket presented to a different runtime instance must also be
        // refused.
        Expect<ManagedRuntimeTicketException>(() =>
            validator.AuthorizeConnection(viewerTicket, BoardId, "wrong-instance", 42, now));
        // The exact allowed Origin passes from a remote address; a missing Origin from a remote
        // address fails; a foreign Origin fails even from loopback.
        Assert(
            validator.IsWebSocketOriginAllowed(
                    "https://app.norvedor.test",
                    IPAddress.Parse("203.0.113.20")) &&
                !validator.IsWebSocketOriginAllowed(null, IPAddress.Parse("203.0.113.20")) &&
                !validator.IsWebSocketOriginAllowed("https://evil.test", IPAddress.Loopback),
            "Managed runtime exact-Origin policy failed.");
        // A writer capability whose expiry is one second before now must not allow mutation.
        Assert(
            !new CollaborationConnectionAuthorization(
                "expired-editor",
                CollaborationMemberRole.Editor,
                now.AddSeconds(-1)).CanMutateBoard(now),
            "An expired managed writer capability remained mutable.");
        checks.Add("managed-signed-role-runtime-fence-and-origin-enforcement");

        // The instance id, lease epoch and signing path match the tickets issued below; 256 * 1024
        // is a 262,144-byte message limit and 1024 * 1024 a 1,048,576-byte blob limit.
        var runtimeOptions = new CollaborationServerOptions
        {
            DataPath = Path.Combine(root, "managed-runtime"),
            ListenUrl = "http://127.0.0.1:0",
            BoardId = BoardId,
            ManagedRuntime = true,
            ManagedRuntimeInstanceId = "instance-a",
            ManagedWriterLeaseEpoch = 42,
            ManagedSigningDataPath = signingRoot,
            ManagedAllowedOrigins = new[] { "https://app.norvedor.test" },
            AdminToken = HostedAdminBoundaryToken,
            MaximumWebSocketMessageBytes = 256 * 1024,
            MaximumBlobBytes = 1024 * 1024,
            MaximumParticipantsPerBoard = 8,
        };
        var runtime = CollaborationServerHost.Build(runtimeOptions);
        try
        {
            await runtime.StartAsync();
            var endpoint = new Uri(CollaborationServerHost.GetBoundUrl(runtime));

            using (var adminClient = new HttpClient { BaseAddress = endpoint })
            using (var adminRequest = new HttpRequestMessage(
                       HttpMethod.Get,
                       $"/v1/admin/boards/{BoardId}/grants"))
            {
                adminRequest.Headers.Authorization =
                    new AuthenticationHeaderValue("Bearer", HostedAdminBoundaryToken);
                using var adminResponse = await adminClient.SendAsync(adminRequest);
                // The managed host must answer 404 even with the configured admin token, showing
                // the route is not mapped at all rather than only rejecting the bearer.
                Assert(
                    adminResponse.StatusCode == HttpStatusCode.NotFound,
                    "Managed runtime exposed the hosted grant administration boundary.");
            }
            checks.Add("managed-runtime-hosted-admin-boundary-absent");

            // These tickets use the current clock because the running host is given no fixed time,
            // so their two-minute lifetime covers the requests that follow.
            var signedOwner = IssueManagedTicket(key, CollaborationMemberRole.Owner, DateTimeOffset.UtcNow, "managed-owner");
            var signedEditor = IssueManagedTicket(key, CollaborationMemberRole.Editor, DateTimeOffset.UtcNow, "managed-editor");
            var directViewer = IssueManagedTicket(key, CollaborationMemberRole.Viewer, DateTimeOffset.UtcNow, "managed-viewer");
            // Managed connections send an empty pro claim and the allowed Origin; the
            // clientInstanceId must equal the one signed into the ticket.
            await AssertMutationAsync(
                endpoint, signedOwner, "managed-owner", accepted: true,
                proClaim: string.Empty, origin: "https://app.norvedor.test", clientInstanceId: "managed-owner");
            await AssertMutationAsync(
                endpoint, signedEditor, "managed-editor", accepted: true,
                proClaim: string.Empty, origin: "https://app.norvedor.test", clientInstanceId: "managed-editor");
            await AssertMutationAsync(
                endpoint, directViewer, "managed-viewer", accepted: false, craftedRole: "owner",
                proClaim: string.Empty, origin: "https://app.norvedor.test", clientInstanceId: "managed-viewer");
            await AssertManagedUnknownDeniedAsync(endpoint);
            await AssertBlobWriteAsync(
                endpoint, signedEditor, "managed-editor", HttpStatusCode.Created,
                proClaim: string.Empty, clientInstanceId: "managed-editor");
            await AssertBlobWriteAsync(
                endpoint, directViewer, "managed-viewer", HttpStatusCode.Forbidden,
                proClaim: string.Empty, clientInstanceId: "managed-viewer");
            await runtime.StopAsync();
        }
        finally
        {
            if (runtime is not null)
            {
                await runtime.DisposeAsync();
            }
        }

        checks.Add("managed-direct-crafted-operation-and-blob-write-enforcement");
    }

    /// <summary>
    /// With registerAdditionalTokens false the owner and viewer tokens become empty strings, so
    /// only the editor invitation comes from options.
    /// </summary>
    private static CollaborationServerOptions CreateHostedOptions(
        string root,
        bool registerAdditionalTokens = true)
    {
        return new CollaborationServerOptions
        {
            DataPath = root,
            ListenUrl = "http://127.0.0.1:0",
            BoardId = BoardId,
            InviteToken = EditorToken,
            OwnerToken = registerAdditionalTokens ? OwnerToken : string.Empty,
            ViewerInviteToken = registerAdditionalTokens ? ViewerToken : string.Empty,
            ProClaim = ProClaim,
            MaximumWebSocketMessageBytes = 256 * 1024,
            MaximumBlobBytes = 1024 * 1024,
            MaximumParticipantsPerBoard = 8,
        };
    }

    /// <summary>
    /// Joins the board over WebSocket, waits for the operations message, submits one item upsert,
    /// and requires operationAck when accepted, or else operationReject with code writeForbidden.
    /// </summary>
    private static async Task AssertMutationAsync(
        Uri endpoint,
        string token,
        string suffix,
        bool accepted,
        string? craftedRole = null,
        string proClaim = ProClaim,
        string? origin = null,
        string? clientInstanceId = null)
    {
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        // An Origin header is sent only when one is given, as the managed runtime checks it and
        // the hosted tests do not set one.
        if (!string.IsNullOrWhiteSpace(origin))
        {
            socket.Options.SetRequestHeader("Origin", origin);
        }
        // Maps http to ws and https to wss, keeping the host and port the server bound to.
        var builder = new UriBuilder(endpoint)
        {
            Scheme = endpoint.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = $"/v1/boards/{BoardId}/connect",
        };
        await socket.ConnectAsync(builder.Uri, CancellationToken.None);

        // Serialized with the protocol's options; requestedRole is included so denied cases can
        // ask for a role the token does not grant.
        var hello = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "hello",
            protocolVersion = 2,
            boardId = BoardId,
            inviteToken = token,
            proClaim,
            clientLabel = suffix,
            clientInstanceId = clientInstanceId ?? "client-" + suffix,
            lastAppliedRevision = 0,
            supportedCapabilities = new[] { "identity" },
            requestedRole = craftedRole,
        }, CollaborationProtocolJson.Options);
        await socket.SendAsync(hello, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        // The server may send several messages after the hello, so the submit waits until
        // operations arrives, at most eight messages later.
        await ReceiveUntilTypeAsync(socket, "operations");

        var operationId = "operation-" + suffix;
        // The item id is the first 16 bytes of SHA-256 over "item-" plus the suffix, as 32
        // lowercase hex characters, so each caller gets a distinct, repeatable entity id.
        var itemId = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("item-" + suffix)).AsSpan()[..16]).ToLowerInvariant();
        // BaseRevision and ExpectedEntityVersion are 0, which matches a new item on a fresh board;
        // each suffix targets its own item.
        var submit = CollaborationProtocolJson.Serialize(new ClientSubmitOperationMessage
        {
            OperationId = operationId,
            BaseRevision = 0,
            EntityKind = "item",
            EntityId = itemId,
            Action = "upsert",
            ExpectedEntityVersion = 0,
            Payload = JsonSerializer.SerializeToElement(new { value = 1 }),
        });
        await socket.SendAsync(submit, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);

        using var response = await ReceiveJsonAsync(socket);
        var responseType = response.RootElement.GetProperty("type").GetString();
        // In the denied case only writeForbidden counts, so a refusal for any other reason still
        // fails the check.
        var success = accepted
            ? responseType == "operationAck"
            : responseType == "operationReject" &&
                response.RootElement.GetProperty("code").GetString() == "writeForbidden";
        Assert(
            success,
            $"The {suffix} crafted mutation received an unexpected response: " +
            response.RootElement.GetRawText());

        await socket.CloseAsync(
            System.Net.WebSockets.WebSocketCloseStatus.NormalClosure,
            "done",
            CancellationToken.None);
    }

    /// <summary>
    /// Sends a hello with an unregistered token and requires the first reply to be an error with
    /// code unauthorized; it never waits for operations.
    /// </summary>
    private static async Task AssertUnknownDeniedAsync(Uri endpoint)
    {
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        var builder = new UriBuilder(endpoint)
        {
            Scheme = Uri.UriSchemeWs,
            Path = $"/v1/boards/{BoardId}/connect",
        };
        await socket.ConnectAsync(builder.Uri, CancellationToken.None);
        var hello = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "hello",
            protocolVersion = 2,
            boardId = BoardId,
            inviteToken = "unknown-token-authorization",
            proClaim = ProClaim,
            clientLabel = "unknown",
            clientInstanceId = "client-unknown",
            lastAppliedRevision = 0,
            requestedRole = "owner",
        }, CollaborationProtocolJson.Options);
        await socket.SendAsync(hello, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        using var response = await ReceiveJsonAsync(socket);
        Assert(
            response.RootElement.GetProperty("type").GetString() == "error" &&
            response.RootElement.GetProperty("code").GetString() == "unauthorized",
            "An unknown invitation was not rejected before joining the room.");
    }

    /// <summary>
    /// Same check as AssertUnknownDeniedAsync, but with the allowed Origin and an empty pro claim,
    /// so the refusal can only come from the unsigned ticket.
    /// </summary>
    private static async Task AssertManagedUnknownDeniedAsync(Uri endpoint)
    {
        using var socket = new System.Net.WebSockets.ClientWebSocket();
        // Without the allowed Origin the connection could fail on the Origin policy, and the
        // ticket check would never run.
        socket.Options.SetRequestHeader("Origin", "https://app.norvedor.test");
        var builder = new UriBuilder(endpoint)
        {
            Scheme = Uri.UriSchemeWs,
            Path = $"/v1/boards/{BoardId}/connect",
        };
        await socket.ConnectAsync(builder.Uri, CancellationToken.None);
        var hello = JsonSerializer.SerializeToUtf8Bytes(new
        {
            type = "hello",
            protocolVersion = 2,
            boardId = BoardId,
            inviteToken = "not-a-signed-managed-ticket",
            proClaim = string.Empty,
            clientLabel = "managed unknown",
            clientInstanceId = "managed-unknown",
            lastAppliedRevision = 0,
            requestedRole = "owner",
        }, CollaborationProtocolJson.Options);
        await socket.SendAsync(hello, System.Net.WebSockets.WebSocketMessageType.Text, true, CancellationToken.None);
        using var response = await ReceiveJsonAsync(socket);
        Assert(
            response.RootElement.GetProperty("type").GetString() == "error" &&
            response.RootElement.GetProperty("code").GetString() == "unauthorized",
            "A crafted unsigned managed connection was not rejected.");
    }

    /// <summary>
    /// Uploads a small blob with the invite, claim and client-id headers and compares only the HTTP
    /// status with the expected one.
    /// </summary>
    private static async Task AssertBlobWriteAsync(
        Uri endpoint,
        string token,
        string suffix,
        HttpStatusCode expected,
        string proClaim = ProClaim,
        string? clientInstanceId = null)
    {
        var payload = Encoding.UTF8.GetBytes("blob-" + suffix);
        // The blob id is the lowercase hex SHA-256 of the payload, 64 characters, so it always
        // matches the bytes sent.
        var blobId = Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
        using var client = new HttpClient { BaseAddress = endpoint };
        using var request = new HttpRequestMessage(
            HttpMethod.Put,
            $"/v1/boards/{BoardId}/blobs/{blobId}");
        request.Headers.Add("X-InRef-Invite-Token", token);
        request.Headers.Add("X-InRef-Pro-Claim", proClaim);
        // Managed callers pass the clientInstanceId signed into their ticket; hosted callers get
        // "blob-" plus the suffix.
        request.Headers.Add("X-InRef-Client-Id", clientInstanceId ?? "blob-" + suffix);
        request.Content = new ByteArrayContent(payload);
        request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        using var response = await client.SendAsync(request);
        Assert(
            response.StatusCode == expected,
            $"The {suffix} blob PUT returned {(int)response.StatusCode}, expected {(int)expected}.");
    }

    /// <summary>
    /// Reads at most eight messages; each read has its own ten-second limit, and the method throws
    /// when none of them has the expected type.
    /// </summary>
    private static async Task ReceiveUntilTypeAsync(
        System.Net.WebSockets.ClientWebSocket socket,
        string expectedType)
    {
        for (var index = 0; index < 8; index++)
        {
            using var document = await ReceiveJsonAsync(socket);
            // Messages without a type property are skipped instead of failing the lookup.
            if (document.RootElement.TryGetProperty("type", out var type) &&
                type.GetString() == expectedType)
            {
                return;
            }
        }

        throw new InvalidDataException($"The server did not send '{expectedType}'.");
    }

    /// <summary>
    /// Reassembles one WebSocket message, which may arrive in several frames, and parses it as
    /// JSON; the caller must dispose the document.
    /// </summary>
    private static async Task<JsonDocument> ReceiveJsonAsync(
        System.Net.WebSockets.ClientWebSocket socket)
    {
        // One ten-second timeout covers every frame of the message, not each read.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        using var stream = new MemoryStream();
        // A 16 KiB buffer; longer messages take more loop passes, each appending result.Count
        // bytes to the stream.
        var buffer = new byte[16 * 1024];
        System.Net.WebSockets.WebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer, timeout.Token);
            // A Close frame means the server ended the session, for example after refusing
            // authorization, so it is reported as an error instead of parsed.
            if (result.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
            {
                throw new System.Net.WebSockets.WebSocketException(
                    "The server closed before the expected authorization response.");
            }

            await stream.WriteAsync(buffer.AsMemory(0, result.Count), timeout.Token);
        }
        while (!result.EndOfMessage);

        return JsonDocument.Parse(stream.ToArray());
    }

    /// <summary>
    /// Builds header.claims.signature, each part base64url-encoded, with HMAC-SHA256 over the ASCII
    /// text of "header.claims".
    /// </summary>
    private static string IssueManagedTicket(
        byte[] key,
        CollaborationMemberRole role,
        DateTimeOffset now,
        string clientInstanceId = "managed-client")
    {
        var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            alg = "HS256",
            kid = "local-v1",
            typ = "ICT",
        }));
        // Issuer, audience, board, runtime instance and lease epoch match the validator and
        // runtime settings; role and sub come from the lowercased enum name, such as "editor".
        var claims = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new
        {
            jti = "ticket-authorization",
            sub = "subject-" + role.ToString().ToLowerInvariant(),
            boardId = BoardId,
            role = role.ToString().ToLowerInvariant(),
            writer = true,
            clientInstanceId,
            runtimeInstanceId = "instance-a",
            writerLeaseEpoch = 42,
            issuer = "norvedor-managed",
            audience = "norvedor-room",
            issuedAt = now,
            expiresAt = now.AddMinutes(2),
        }));
        using var hmac = new HMACSHA256(key);
        var signature = Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + claims)));
        return header + "." + claims + "." + signature;
    }

    /// <summary>
    /// Turns standard Base64 into the URL-safe form without padding: bytes FB FF encode as "+/8=",
    /// which becomes "-_8".
    /// </summary>
    private static string Base64Url(byte[] value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// Builds a 200 OK response with a JSON body; the anonymous object's property names are
    /// serialized unchanged.
    /// </summary>
    private static HttpResponseMessage JsonResponse(object value)
    {
        return new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent(
                JsonSerializer.Serialize(value),
                Encoding.UTF8,
                "application/json"),
        };
    }

    /// <summary>
    /// Throws InvalidOperationException, which RunAsync catches and reports together with the
    /// checks done so far.
    /// </summary>
    private static void Assert(bool condition, string message)
    {
        if (!condition)
        {
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// HttpMessageHandler that records the last request and returns whatever ResponseFactory
    /// produces, so each account-authority case can be set before its call.
    /// </summary>
    private sealed class FakeAccountAuthorityHandler : HttpMessageHandler
    {
        /// <summary>
        /// The default factory throws, so a call made before a response is configured fails with a
        /// clear message.
        /// </summary>
        public Func<HttpResponseMessage> ResponseFactory { get; set; } =
            () => throw new InvalidOperationException(
                "No fake account-authority response was configured.");

        public HttpMethod? LastMethod { get; private set; }

        public Uri? LastRequestUri { get; private set; }

        public string? LastContentType { get; private set; }

        public string LastRequestBody { get; private set; } = string.Empty;

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            LastMethod = request.Method;
            LastRequestUri = request.RequestUri;
            // Holds only the media type, without charset, so the test can compare it with
            // application/json.
            LastContentType = request.Content?.Headers.ContentType?.MediaType;
            LastRequestBody = request.Content is null
                ? string.Empty
                : await request.Content.ReadAsStringAsync(cancellationToken);
            // The factory runs synchronously inside SendAsync, so an exception it throws reaches
            // the validator as a failed send.
            return ResponseFactory();
        }
    }

    /// <summary>
    /// Always returns the captured instant from GetUtcNow, so expiry results in the validator do
    /// not depend on the real clock.
    /// </summary>
    private sealed class FixedTimeProvider(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow()
        {
            return now;
        }
    }
}
