/*
 * Runs self-checks for the collaboration infrastructure: the durable outbox, invitation links,
 * same-PC dedicated-server discovery and asset descriptors, plus checks defined elsewhere for
 * persistence scope and the asset cache. Each check builds its own fixtures and asserts with
 * Require, which throws InvalidOperationException with the given message, so the first failed
 * condition ends the whole run. Checks that expect rejection use RequireThrows instead. Checks
 * that touch disk create a fresh temporary directory and remove it in a finally block through a
 * guarded delete, so later checks never see earlier files.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;

namespace InRef.Collaboration.Diagnostics;

public static partial class CollaborationInfrastructureRegressionChecks
{
    /// <summary>
    /// Runs the checks in a fixed sequence and stops at the first one that throws. The asset cache
    /// checks are passed null.
    /// </summary>
    public static void Run()
    {
        RunOutboxRoundTrip();
        RunOutboxValidation();
        CollaborationPersistenceScopeRegressionChecks.Run();
        RunInviteRoundTrip();
        RunInviteValidation();
        RunLocalDedicatedServerDescriptorValidation();
        RunAssetDescriptorPreparation();
        RunAssetDescriptorValidation();
        CollaborationAssetCacheRegressionChecks.Run(null);
    }

    /// <summary>
    /// Proves the outbox is durable and keyed. Two operations are enqueued, then separate store
    /// instances on the same root reload them. The check covers sequence numbering, idempotent
    /// retry, isolation by board and client instance, acknowledgement and removal, and that no
    /// write artifacts remain on disk.
    /// </summary>
    private static void RunOutboxRoundTrip()
    {
        var root = CreateTemporaryDirectory();
        try
        {
            var store = new CollaborationOutboxStore(root);
            // The same scope is used for every call, so only the board key and the client-instance
            // key vary between loads.
            var scope = CollaborationAuthorizationIdentity.ForDiagnostics("account-a").ForRole("editor");
            ClientSubmitOperationMessage firstOperation;
            // The payload document is disposed at the end of this block, before the entry is
            // reloaded. The stored payload must therefore not depend on the JsonDocument that
            // produced it.
            using (var firstPayload = JsonDocument.Parse("""
            {
              "x": 128.5,
              "y": -32,
              "blobId": "sha256:reference-only",
              "caption": "payload remains alive after JsonDocument disposal"
            }
            """))
            {
                firstOperation = NewOperation("operation-001", 7, "image:001", "patch", firstPayload.RootElement);
                var firstEntry = store.Enqueue("board_alpha-42", "client.desktop:001", scope, firstOperation);
                // An empty outbox numbers its first entry as one.
                Require(firstEntry.Sequence == 1, "The first outbox operation did not receive sequence one.");
            }

            using (var secondPayload = JsonDocument.Parse("""{"name":"Second edit","locked":false}"""))
            {
                var secondOperation = NewOperation("operation-002", 7, "image:002", "upsert", secondPayload.RootElement);
                store.Enqueue("board_alpha-42", "client.desktop:001", scope, secondOperation);
            }

            // A new store instance over the same root can only restore entries that were written
            // to disk, not ones held in memory by the first instance.
            var reopened = new CollaborationOutboxStore(root);
            var pending = reopened.Load("board_alpha-42", "client.desktop:001", scope);
            Require(pending.Count == 2, "Reopening the outbox did not restore both pending operations.");
            Require(pending[0].Sequence == 1 && pending[1].Sequence == 2,
                "Outbox operations were not restored in enqueue order.");

            var firstPayloadJson = pending[0].Operation.Payload;
            Require(firstPayloadJson.GetProperty("x").GetDouble() == 128.5,
                "The first JsonElement payload did not survive its source document being disposed.");
            Require(firstPayloadJson.GetProperty("blobId").GetString() == "sha256:reference-only",
                "Blob reference metadata was not preserved.");
            var secondPayloadJson = pending[1].Operation.Payload;
            Require(secondPayloadJson.GetProperty("name").GetString() == "Second edit",
                "The second JsonElement payload was not preserved.");

            // Enqueuing an operation id that is already pending must return the existing entry,
            // with sequence one, and must not add a third entry.
            var retried = reopened.Enqueue("board_alpha-42", "client.desktop:001", scope, pending[0].Operation);
            Require(retried.Sequence == 1 && reopened.Load("board_alpha-42", "client.desktop:001", scope).Count == 2,
                "Retrying the same operation id was not idempotent.");
            // Changing only the board key, or only the client-instance key, must yield an empty
            // outbox.
            Require(reopened.Load("board_beta", "client.desktop:001", scope).Count == 0,
                "An outbox entry leaked across board keys.");
            Require(reopened.Load("board_alpha-42", "client.desktop:002", scope).Count == 0,
                "An outbox entry leaked across client-instance keys.");

            Require(reopened.Acknowledge("board_alpha-42", "client.desktop:001", scope, "operation-001"),
                "Acknowledging the first operation reported no removal.");
            // The reload goes through yet another store instance, so it shows that the
            // acknowledgement reached disk.
            pending = new CollaborationOutboxStore(root).Load("board_alpha-42", "client.desktop:001", scope);
            Require(pending.Count == 1 && pending[0].Operation.OperationId == "operation-002",
                "Acknowledgement did not durably remove only the selected operation.");
            // A repeated acknowledgement reports false rather than throwing.
            Require(!reopened.Acknowledge("board_alpha-42", "client.desktop:001", scope, "operation-001"),
                "Acknowledging an already-removed operation should be idempotently false.");

            Require(reopened.Remove("board_alpha-42", "client.desktop:001", scope, "operation-002"),
                "Explicit removal did not remove the remaining operation.");
            Require(new CollaborationOutboxStore(root).Load(
                    "board_alpha-42", "client.desktop:001", scope).Count == 0,
                "The emptied outbox restored an acknowledged operation after reopening.");

            // Any file whose path contains one of these markers counts as a leftover from an
            // unfinished write. After only successful commits there must be none.
            var writeArtifacts = Directory.EnumerateFiles(
                    root, "*", SearchOption.AllDirectories)
                .Where(path => path.Contains(".tmp-", StringComparison.Ordinal)
                    || path.Contains(".removed-", StringComparison.Ordinal))
                .ToArray();
            Require(writeArtifacts.Length == 0,
                "Successful outbox commits left temporary or tombstone files behind.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Checks that the outbox rejects content-bearing payloads and id reuse before writing
    /// anything, and that a corrupt stored entry makes Load fail instead of being dropped.
    /// </summary>
    private static void RunOutboxValidation()
    {
        var root = CreateTemporaryDirectory();
        try
        {
            var store = new CollaborationOutboxStore(root);
            var scope = CollaborationAuthorizationIdentity
                .ForDiagnostics("validation-account")
                .ForRole("editor");
            // A payload carrying a blob byte field must be refused with ArgumentException.
            using (var blobPayload = JsonDocument.Parse("""{"blobBytes":"raw-image-byte-marker"}"""))
            {
                RequireThrows<ArgumentException>(() =>
                    store.Enqueue("board_validation", "client.validation", scope,
                        NewOperation("operation-blob", 0, "image:blob", "upsert", blobPayload.RootElement)),
                    "The metadata outbox accepted an embedded blob byte field.");
            }
            // A data URI embedded in a payload must also be refused with ArgumentException.
            using (var dataUriPayload = JsonDocument.Parse("""{"preview":"data:image/png;base64,AAAA"}"""))
            {
                RequireThrows<ArgumentException>(() =>
                    store.Enqueue("board_validation", "client.validation", scope,
                        NewOperation("operation-data-uri", 0, "image:data", "patch", dataUriPayload.RootElement)),
                    "The metadata outbox accepted an embedded data URI.");
            }

            // The first enqueue succeeds. Reusing its id for an edit that targets a different
            // entity must throw InvalidOperationException, which contrasts with the identical
            // retry accepted in the round-trip check.
            using (var payload = JsonDocument.Parse("""{"x":1}"""))
            {
                var operation = NewOperation("operation-stable-id", 0, "image:stable", "patch", payload.RootElement);
                store.Enqueue("board_validation", "client.validation", scope, operation);
                var changed = NewOperation("operation-stable-id", 0, "image:different", "patch", payload.RootElement);
                RequireThrows<InvalidOperationException>(() =>
                        store.Enqueue("board_validation", "client.validation", scope, changed),
                    "The outbox allowed one operation id to identify different edits.");
            }

            // The marker text from the rejected blob payload must not appear in any stored JSON
            // file, so the rejection happens before any write.
            Require(!Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories)
                    .Select(File.ReadAllText)
                    .Any(text => text.Contains("raw-image-byte-marker", StringComparison.Ordinal)),
                "Rejected blob content was written to the outbox.");

            // Single expects exactly one JSON file here, the entry for the stable-id operation.
            // Overwriting it with malformed text then lets the check confirm that Load raises
            // InvalidDataException.
            File.WriteAllText(Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories).Single(), "{not-valid-json");
            RequireThrows<InvalidDataException>(() => store.Load("board_validation", "client.validation", scope),
                "A corrupt durable outbox entry was silently accepted or discarded.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Formats an invitation and parses it back. The token contains reserved URL characters and the
    /// endpoint has its own query string, so every field must be percent-encoded to survive the
    /// trip. Formatting the parsed result must reproduce the original string exactly.
    /// </summary>
    private static void RunInviteRoundTrip()
    {
        var endpoint = new Uri("https://collab.example.test:8443/boards/socket?region=eu&mode=hosted");
        var token = "secret token + / = & ? with punctuation";
        var invitation = CollaborationInviteLink.Format(endpoint, "Board_Alpha-42", token);

        Require(invitation.StartsWith("inref://join?endpoint=", StringComparison.Ordinal),
            "The invitation did not use the canonical inref://join form.");
        Require(CollaborationInviteLink.TryParse(invitation, out var parsed, out var error),
            "The formatted invitation did not parse: " + error);
        Require(parsed is not null
                && parsed.Endpoint.AbsoluteUri == endpoint.AbsoluteUri
                && parsed.BoardId == "Board_Alpha-42"
                && parsed.Token == token,
            "Invitation fields did not survive percent-encoded round-trip parsing.");
        Require(parsed.Format() == invitation,
            "Parsing did not preserve canonical invitation formatting.");

        // A plain ws endpoint with an explicit port must round-trip through the throwing Parse
        // variant, not only through TryParse.
        var lanEndpoint = new Uri("ws://192.168.1.50:32190/session");
        var lanInvitation = CollaborationInviteLink.Format(lanEndpoint, "lan_board", "0123456789abcdef");
        var parsedLanInvitation = CollaborationInviteLink.Parse(lanInvitation);
        Require(parsedLanInvitation.Endpoint.Scheme == Uri.UriSchemeWs
                && parsedLanInvitation.Endpoint.Port == 32190,
            "A valid LAN/self-hosted WebSocket endpoint did not round-trip.");
    }

    /// <summary>
    /// Each entry breaks one rule while the rest stays well formed. The cases cover an empty
    /// string, a foreign scheme, a wrong host, a missing endpoint, a non-web endpoint scheme,
    /// credentials or a fragment in the endpoint, a board id with a slash, a short token, a
    /// duplicated token, an unknown parameter and a bad percent escape.
    /// </summary>
    private static void RunInviteValidation()
    {
        var invalidInvitations = new[]
        {
            string.Empty,
            "https://collab.example.test/join",
            "inref://other?endpoint=https%3A%2F%2Fexample.test&board=board&token=0123456789abcdef",
            "inref://join?board=board&token=0123456789abcdef",
            "inref://join?endpoint=ftp%3A%2F%2Fexample.test&board=board&token=0123456789abcdef",
            "inref://join?endpoint=https%3A%2F%2Fuser%3Asecret%40example.test&board=board&token=0123456789abcdef",
            "inref://join?endpoint=https%3A%2F%2Fexample.test%2F%23fragment&board=board&token=0123456789abcdef",
            "inref://join?endpoint=https%3A%2F%2Fexample.test&board=unsafe%2Fboard&token=0123456789abcdef",
            "inref://join?endpoint=https%3A%2F%2Fexample.test&board=board&token=short",
            "inref://join?endpoint=https%3A%2F%2Fexample.test&board=board&token=0123456789abcdef&token=duplicate-token-value",
            "inref://join?endpoint=https%3A%2F%2Fexample.test&board=board&token=0123456789abcdef&future=1",
            "inref://join?endpoint=https%ZZexample.test&board=board&token=0123456789abcdef"
        };

        foreach (var invitation in invalidInvitations)
        {
            // Rejection alone is not enough: TryParse must also report a non-blank error for every
            // case.
            Require(!CollaborationInviteLink.TryParse(invitation, out _, out var error)
                    && !string.IsNullOrWhiteSpace(error),
                "An invalid invitation parsed successfully or produced no validation error.");
        }

        // Format validates its inputs too, throwing ArgumentException for a file endpoint or a
        // board id containing a slash.
        RequireThrows<ArgumentException>(() =>
                CollaborationInviteLink.Format(new Uri("file:///C:/collaboration"), "board", "0123456789abcdef"),
            "The invitation formatter accepted a non-network endpoint.");
        RequireThrows<ArgumentException>(() =>
                CollaborationInviteLink.Format(new Uri("https://example.test"), "unsafe/board", "0123456789abcdef"),
            "The invitation formatter accepted an unsafe board id.");
    }

    /// <summary>
    /// Verifies that the client recognizes only a complete descriptor whose
    /// room endpoint matches its invitation, with loopback account and health
    /// origins, while rejecting mismatched records.
    /// </summary>
    private static void RunLocalDedicatedServerDescriptorValidation()
    {
        // The temporary directory only holds a descriptor file for the availability probes.
        // Parsing works directly on the JSON string.
        var root = CreateTemporaryDirectory();
        try
        {
            var descriptorPath = Path.Combine(root, "local-dedicated-server.json");
            // The room endpoint is a LAN http address and the invitation is built for that same
            // endpoint. The descriptor is valid only while the two agree.
            var roomEndpoint = new Uri("http://192.168.1.107:32190");
            var invitation = CollaborationInviteLink.Format(
                roomEndpoint,
                "dedicated_board",
                "0123456789abcdef0123456789abcdef");
            var descriptorJson = CreateLocalServerDescriptorJson(
                roomEndpoint,
                invitation,
                accountOrigin: "http://127.0.0.1:5421",
                healthOrigin: "http://127.0.0.1:32190");

            Require(LocalDedicatedServerDiscovery.TryParse(descriptorJson, out var descriptor)
                    && descriptor is not null,
                "A valid same-PC dedicated-server descriptor did not parse.");
            Require(descriptor.DisplayName == "Dedicated server on this PC"
                    && descriptor.RoomEndpoint.Port == 32190
                    && descriptor.HealthOrigin.IsLoopback
                    && descriptor.AccountOrigin.Port == 5421,
                "The dedicated-server descriptor did not preserve its public fields.");
            // The descriptor's string form must reveal neither the token nor the invitation link.
            Require(!descriptor.ToString().Contains(
                        "0123456789abcdef0123456789abcdef",
                        StringComparison.Ordinal)
                    && !descriptor.ToString().Contains("inref://join", StringComparison.Ordinal),
                "The dedicated-server descriptor string representation disclosed its invitation.");
            // Only the suffix of the real descriptor path is checked, ignoring case. Every probe
            // below reads the temporary copy instead.
            Require(LocalDedicatedServerDiscovery.DescriptorPath.EndsWith(
                        Path.Combine("InRef", "local-dedicated-server.json"),
                        StringComparison.OrdinalIgnoreCase),
                "The client is not reading the canonical same-user dedicated-server descriptor path.");

            // FindAvailableAsync is blocked on synchronously here. A stub handler reporting OK
            // must yield a descriptor, and one reporting ServiceUnavailable must yield null.
            File.WriteAllText(descriptorPath, descriptorJson);
            using (var healthyHttpClient = new HttpClient(new DedicatedServerHealthHandler(HttpStatusCode.OK)))
            {
                Require(LocalDedicatedServerDiscovery.FindAvailableAsync(
                            descriptorPath, healthyHttpClient).GetAwaiter().GetResult() is not null,
                    "A healthy loopback dedicated server was not made available to the client.");
            }
            using (var unhealthyHttpClient = new HttpClient(
                       new DedicatedServerHealthHandler(HttpStatusCode.ServiceUnavailable)))
            {
                Require(LocalDedicatedServerDiscovery.FindAvailableAsync(
                            descriptorPath, unhealthyHttpClient).GetAwaiter().GetResult() is null,
                    "An unhealthy dedicated server remained actionable.");
            }

            // Each negative case changes a single field of the otherwise valid descriptor: the
            // room endpoint, the health origin, the account origin, or the invitation's endpoint.
            Require(!LocalDedicatedServerDiscovery.TryParse(CreateLocalServerDescriptorJson(
                        new Uri("http://192.168.1.50:32190"), invitation),
                    out _),
                "A room endpoint that did not match the signed-in invitation was accepted.");
            Require(!LocalDedicatedServerDiscovery.TryParse(CreateLocalServerDescriptorJson(
                        roomEndpoint, invitation,
                        healthOrigin: "http://192.168.1.107:32190"),
                    out _),
                "A remote health origin was accepted for same-PC server visibility.");
            Require(!LocalDedicatedServerDiscovery.TryParse(CreateLocalServerDescriptorJson(
                        roomEndpoint, invitation, accountOrigin: "https://accounts.example.test"),
                    out _),
                "A remote account origin was accepted from the same-PC descriptor.");
            // Here the invitation targets a loopback port one above the descriptor's room port, so
            // the two endpoints disagree.
            Require(!LocalDedicatedServerDiscovery.TryParse(CreateLocalServerDescriptorJson(
                        roomEndpoint,
                        CollaborationInviteLink.Format(
                            new Uri("http://127.0.0.1:32191"), "dedicated_board",
                            "0123456789abcdef0123456789abcdef")),
                    out _),
                "A descriptor whose invitation targeted a different room endpoint was accepted.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Builds descriptor JSON from an anonymous object using default serializer options, so the
    /// property names are written exactly as declared here. The default origins are loopback
    /// addresses that make a valid descriptor, and publishedAt is the current UTC time in
    /// round-trip "O" format.
    /// </summary>
    private static string CreateLocalServerDescriptorJson(
        Uri roomEndpoint,
        string invitation,
        string accountOrigin = "http://127.0.0.1:5421",
        string healthOrigin = "http://127.0.0.1:32190") =>
        JsonSerializer.Serialize(new
        {
            schema = 1,
            displayName = "Dedicated server on this PC",
            accountOrigin,
            healthOrigin,
            roomEndpoint = roomEndpoint.AbsoluteUri,
            invitation,
            publishedAt = DateTimeOffset.UtcNow.ToString("O")
        });

    /// <summary>
    /// Checks that preparing a draft descriptor from a local file fills in the hash and length by
    /// reading the file, without copying the file path or its bytes into the entity JSON.
    /// </summary>
    private static void RunAssetDescriptorPreparation()
    {
        var root = CreateTemporaryDirectory();
        try
        {
            var path = Path.Combine(root, "local-source.bin");
            // The size is six 64 KiB blocks plus 17 bytes, which is 393,233 bytes and not a whole
            // multiple of 64 KiB.
            var content = new byte[(64 * 1024 * 6) + 17];
            for (var index = 0; index < content.Length; index++)
                content[index] = (byte)((index * 31 + 7) % 251);
            File.WriteAllBytes(path, content);

            // The draft starts with an empty path, an empty sha256 and a length of zero.
            // Preparation must supply the last two from the file at path.
            var draft = JsonSerializer.SerializeToElement(new
            {
                entityId = "item-asset",
                path = string.Empty,
                collaborationAsset = new
                {
                    assetId = "asset-local-1",
                    sha256 = string.Empty,
                    originalName = "local-source.bin",
                    mimeType = "application/octet-stream",
                    extension = ".bin",
                    length = 0
                }
            }, CollaborationProtocolJson.Options);
            var prepared = CollaborationAssetCache.PrepareLocalDescriptorAsync(
                    draft, path)
                .GetAwaiter().GetResult();
            Require(CollaborationAssetCache.TryReadDescriptor(
                        prepared, out var descriptor),
                "A local file did not produce a collaboration asset descriptor.");
            if (descriptor is null)
                throw new InvalidOperationException("A successful descriptor parse returned no descriptor.");
            // The expected value is the lowercase hex of the SHA-256 of the bytes written. Because
            // the comparison is exact, an uppercase digest would fail it.
            var digest = Convert.ToHexString(
                    SHA256.HashData(content))
                .ToLowerInvariant();
            Require(descriptor.Sha256 == digest
                    && descriptor.Length == content.Length,
                "The streamed local descriptor has the wrong hash or length.");
            Require(prepared.GetProperty("path").GetString() == string.Empty,
                "Preparing an asset descriptor leaked its local source path into entity state.");
            // The file is about 384 KiB, so any embedded content would push the raw JSON far past
            // the 2048-character limit.
            Require(prepared.GetRawText().Length < 2048,
                "Preparing an asset descriptor embedded file bytes in the operation payload.");
        }
        finally
        {
            DeleteTemporaryDirectory(root);
        }
    }

    /// <summary>
    /// Each fixture is a well-formed descriptor with one invalid field. TryReadDescriptor must
    /// throw InvalidDataException for it rather than return false.
    /// </summary>
    private static void RunAssetDescriptorValidation()
    {
        // An original name containing a parent-directory segment must be rejected.
        var traversal = JsonSerializer.SerializeToElement(new
        {
            collaborationAsset = new
            {
                assetId = "asset-1",
                sha256 = new string('a', 64),
                originalName = "../escape.bin",
                mimeType = "application/octet-stream",
                extension = ".bin",
                length = 12
            }
        }, CollaborationProtocolJson.Options);
        RequireThrows<InvalidDataException>(
            () => CollaborationAssetCache.TryReadDescriptor(
                traversal, out _),
            "A traversal-bearing collaboration asset name was accepted.");

        // The valid fixtures use 64 hex characters for sha256. This one uses arbitrary text
        // instead.
        var malformedHash = JsonSerializer.SerializeToElement(new
        {
            collaborationAsset = new
            {
                assetId = "asset-1",
                sha256 = "not-a-sha256",
                originalName = "safe.bin",
                mimeType = "application/octet-stream",
                extension = ".bin",
                length = 12
            }
        }, CollaborationProtocolJson.Options);
        RequireThrows<InvalidDataException>(
            () => CollaborationAssetCache.TryReadDescriptor(
                malformedHash, out _),
            "A malformed collaboration asset hash was accepted.");
        // This has the same shape as the draft that preparation accepts as input. Until it has
        // been prepared, with a hash and a length, it must not be readable as a descriptor.
        var unresolvedDraft = JsonSerializer.SerializeToElement(new
        {
            collaborationAsset = new
            {
                assetId = "asset-local-draft",
                sha256 = string.Empty,
                originalName = "missing.bin",
                mimeType = "application/octet-stream",
                extension = ".bin",
                length = 0
            }
        }, CollaborationProtocolJson.Options);
        RequireThrows<InvalidDataException>(
            () => CollaborationAssetCache.TryReadDescriptor(
                unresolvedDraft, out _),
            "An unresolved draft descriptor could enter the durable collaboration outbox.");

        // A length of minus one must be rejected.
        var invalidLength = JsonSerializer.SerializeToElement(new
        {
            collaborationAsset = new
            {
                assetId = "asset-1",
                sha256 = new string('b', 64),
                originalName = "safe.bin",
                mimeType = "application/octet-stream",
                extension = ".bin",
                length = -1
            }
        }, CollaborationProtocolJson.Options);
        RequireThrows<InvalidDataException>(
            () => CollaborationAssetCache.TryReadDescriptor(
                invalidLength, out _),
            "A negative collaboration asset length was accepted.");
    }

    /// <summary>
    /// Builds a submit message with EntityKind and ExpectedEntityVersion fixed to "boardItem" and
    /// 3. Only the fields that the checks compare or vary are taken as parameters.
    /// </summary>
    private static ClientSubmitOperationMessage NewOperation(
        string operationId,
        long baseRevision,
        string entityId,
        string action,
        JsonElement payload)
    {
        return new ClientSubmitOperationMessage
        {
            OperationId = operationId,
            BaseRevision = baseRevision,
            EntityKind = "boardItem",
            EntityId = entityId,
            Action = action,
            ExpectedEntityVersion = 3,
            Payload = payload
        };
    }

    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each call gets a unique name. The name
    /// carries the prefix that DeleteTemporaryDirectory insists on.
    /// </summary>
    private static string CreateTemporaryDirectory()
    {
        var root = Path.Combine(
            Path.GetTempPath(),
            "InRef-Collaboration-Outbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Deletes only when the resolved path lies under the system temporary directory and its final
    /// segment starts with the self-test prefix. The separator appended to the temporary root stops
    /// a sibling folder with a longer name from matching. Any failure is ignored.
    /// </summary>
    private static void DeleteTemporaryDirectory(string root)
    {
        try
        {
            var fullRoot = Path.GetFullPath(root);
            var tempRoot = Path.GetFullPath(Path.GetTempPath())
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            if (fullRoot.StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase)
                && Path.GetFileName(fullRoot).StartsWith(
                    "InRef-Collaboration-Outbox-",
                    StringComparison.Ordinal))
            {
                Directory.Delete(fullRoot, recursive: true);
            }
        }
        catch
        {
            // A temporary self-test directory never affects user data.
        }
    }

    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Stub transport for discovery checks: it fails the run unless the probe is a GET to the
    /// loopback health origin plus "/health", then answers with the configured status and the body
    /// a control plane sends. The check never opens a real socket.
    /// </summary>
    private sealed class DedicatedServerHealthHandler(HttpStatusCode statusCode) : HttpMessageHandler
    {
        /// <summary>
        /// Require runs inside the handler, so a probe with the wrong method or URL throws instead
        /// of getting a response. The body is the same for every status, so the status code alone
        /// decides whether the server counts as healthy.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            Require(request.Method == HttpMethod.Get
                    && request.RequestUri?.AbsoluteUri == "http://127.0.0.1:32190/health",
                "Dedicated-server visibility probed an unexpected endpoint.");
            return Task.FromResult(new HttpResponseMessage(statusCode)
            {
                Content = new StringContent("{\"status\":\"ok\",\"service\":\"inref-control-plane\"}")
            });
        }
    }
}
