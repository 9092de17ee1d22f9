/*
 * Runs four self-contained checks that throw as soon as a collaboration persistence scoping
 * contract fails. Two checks build authorization identities and scopes and compare their ScopeId
 * values, and one of them also enqueues and loads operations through an outbox store in a fresh
 * temporary directory. Another lays out an unscoped legacy directory by hand and asks the store to
 * quarantine it. The last round-trips checkpoints through a board document and package validation.
 * Temporary directories are created per check and removed in finally blocks, so a failed check
 * still cleans up.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Collaboration.Diagnostics;

/// <summary>
/// Proves that durable collaboration recovery state cannot cross an authorization boundary on a
/// shared Windows account and that legacy unscoped state is preserved for explicit quarantine.
/// </summary>
internal static partial class CollaborationPersistenceScopeRegressionChecks
{
    /// <summary>Executes the persistence scope checks and throws on the first violated contract.</summary>
    public static void Run()
    {
        // Each check builds its own state, so the order only decides which failure surfaces first;
        // the first exception thrown ends the run.
        VerifyAuthorizationAndRoleIsolation();
        VerifyManagedAccountRefreshBinding();
        VerifyLegacyQuarantine();
        VerifyScopedCheckpointContract();
    }

    private static void VerifyManagedAccountRefreshBinding()
    {
        var serverBaseUrl = new Uri("https://collaboration.example.test");
        // The same server, subject and account given twice stand in for a credential refresh and
        // must produce the same ScopeId, while a different subject and account must not.
        var accountOne = CollaborationAuthorizationIdentity.ForManagedAccount(serverBaseUrl, "subject-a", "account-a");
        var accountOneCredentialRefresh = CollaborationAuthorizationIdentity.ForManagedAccount(serverBaseUrl, "subject-a", "account-a");
        var accountTwo = CollaborationAuthorizationIdentity.ForManagedAccount(serverBaseUrl, "subject-b", "account-b");
        Require(
            accountOne.ScopeId == accountOneCredentialRefresh.ScopeId && accountOne.ScopeId != accountTwo.ScopeId,
            "Managed account identities were unstable or failed to isolate different accounts.");

        // A matching refresh has to pass without throwing; the next two calls supply a different
        // account and then no identity at all.
        CollaborationTabSession.ValidateRefreshedAuthorizationIdentity(accountOne, accountOneCredentialRefresh);
        RequireThrows<InvalidOperationException>(
            () => CollaborationTabSession.ValidateRefreshedAuthorizationIdentity(accountOne, accountTwo),
            "A managed credential refresh crossed from one account's durable state into another account.");
        RequireThrows<InvalidOperationException>(
            () => CollaborationTabSession.ValidateRefreshedAuthorizationIdentity(accountOne, null),
            "A managed credential refresh without an account binding was accepted.");
    }

    private static void VerifyAuthorizationAndRoleIsolation()
    {
        var directory = CreateTemporaryDirectory();
        try
        {
            // The invite secret is a recognizable literal so later checks can search for it in the
            // ScopeId and in files on disk.
            var inviteLink = new CollaborationInviteLink(
                new Uri("https://collaboration.example.test/room"),
                "scope-board",
                "direct-invite-secret-that-must-never-be-persisted-0001");
            var inviteIdentity = CollaborationAuthorizationIdentity.ForDirectInvite(inviteLink);
            var sameInviteIdentity = CollaborationAuthorizationIdentity.ForDirectInvite(inviteLink);
            var differentIdentity = CollaborationAuthorizationIdentity.ForDiagnostics(["different-account"]);
            var editorScope = inviteIdentity.ForRole("editor");
            var viewerScope = inviteIdentity.ForRole("viewer");
            var sameAccountDifferentRole = differentIdentity.ForRole("editor");
            Require(
                inviteIdentity.ScopeId == sameInviteIdentity.ScopeId
                    && !inviteIdentity.ScopeId.Contains(
                        "direct-invite-secret-that-must-never-be-persisted-0001",
                        StringComparison.Ordinal),
                "A direct authorization fingerprint was unstable or retained its raw invite secret.");

            // Queues are keyed by board, client and scope together; only the scope changes among
            // the three loads below.
            var store = new CollaborationOutboxStore(directory);
            store.Enqueue("scope-board", "scope-client", editorScope, NewOperation("editor-a-operation"));
            Require(
                store.Load("scope-board", "scope-client", editorScope).Count == 1,
                "The owning editor could not restore its scoped queued intent.");
            Require(
                store.Load("scope-board", "scope-client", viewerScope).Count == 0,
                "A viewer projected an editor-scoped queued operation.");
            Require(
                store.Load("scope-board", "scope-client", sameAccountDifferentRole).Count == 0,
                "Another authorization identity projected an editor's queued operation.");

            // Writing a viewer entry for the same board and client must leave the editor queue
            // holding exactly its original operation.
            store.Enqueue("scope-board", "scope-client", viewerScope, NewOperation("viewer-a-stale-operation"));
            Require(
                store.Load("scope-board", "scope-client", editorScope).Single().Operation.OperationId ==
                    "editor-a-operation",
                "Opening the viewer queue consumed or replaced future editor recovery state.");
            // Reads every JSON file under the temporary root, including subdirectories, so a
            // secret written into any queue file would be found.
            var outboxText = string.Join(
                "\n",
                Directory.EnumerateFiles(directory, "*.json", SearchOption.AllDirectories)
                    .Select(File.ReadAllText));
            Require(
                !outboxText.Contains(
                    "direct-invite-secret-that-must-never-be-persisted-0001",
                    StringComparison.Ordinal),
                "A raw direct invite secret entered durable outbox storage.");
        }
        finally
        {
            DeleteTemporaryDirectory(directory);
        }
    }

    private static void VerifyLegacyQuarantine()
    {
        var directory = CreateTemporaryDirectory();
        try
        {
            // Recreates the hashed path an unscoped store used for a board and installation; the
            // file content is not JSON, because only its location is checked.
            var legacyDirectory = GetLegacyDirectory(directory, "legacy-board", "legacy-client");
            Directory.CreateDirectory(legacyDirectory);
            File.WriteAllText(Path.Combine(legacyDirectory, "legacy-entry.json"), "legacy queued intent");
            var store = new CollaborationOutboxStore(directory);
            Require(
                store.QuarantineLegacyState("legacy-board", "legacy-client"),
                "Unscoped board-and-installation state was not explicitly quarantined.");
            // Passes only if the original directory is gone and the entry file exists somewhere
            // under .legacy-quarantine, which means the state was moved rather than deleted.
            Require(
                !Directory.Exists(legacyDirectory) && Directory.EnumerateFiles(
                        Path.Combine(directory, ".legacy-quarantine"),
                        "legacy-entry.json",
                        SearchOption.AllDirectories)
                    .Any(),
                "Legacy queued state was deleted or remained in its replayable location.");
            // Once the source has moved, a second call finds nothing to quarantine and must return
            // false.
            Require(
                !store.QuarantineLegacyState("legacy-board", "legacy-client"),
                "Legacy quarantine was not idempotent after the source had moved.");
        }
        finally
        {
            DeleteTemporaryDirectory(directory);
        }
    }

    private static void VerifyScopedCheckpointContract()
    {
        var identity = CollaborationAuthorizationIdentity.ForDiagnostics(["checkpoint-account"]);
        var editorScope = identity.ForRole("editor");
        var viewerScope = identity.ForRole("viewer");
        // Both checkpoints belong to one account, so only the role distinguishes their scopes.
        var checkpoint = CollaborationClientCheckpoint
            .Create(
                new Uri("https://collaboration.example.test"),
                "checkpoint-board",
                editorScope,
                17,
                [])
            .ToDocument();
        // TryLoad must accept the serialized editor checkpoint, and the loaded value must match
        // the editor scope but not the viewer scope; scopeError is appended to explain a load
        // failure.
        Require(
            CollaborationClientCheckpoint.TryLoad(checkpoint, out var scoped, out var scopeError) &&
            scoped.Matches(editorScope) && !scoped.Matches(viewerScope),
            "An authorization-scoped checkpoint did not round-trip or crossed roles: " + scopeError);
        var board = new BoardDocument
        {
            CollaborationCheckpoints =
            [
                checkpoint,
                CollaborationClientCheckpoint
                    .Create(
                        new Uri("https://collaboration.example.test"),
                        "checkpoint-board",
                        viewerScope,
                        18,
                        [])
                    .ToDocument()
            ]
        };
        // Both checkpoints must remain in the board with two distinct MemberRole values, rather
        // than one role overwriting the other.
        Require(
            board.CollaborationCheckpoints.Count == 2 &&
            board.CollaborationCheckpoints.Select(value => value.MemberRole).Distinct().Count() == 2,
            "A viewer checkpoint replaced the editor's future recovery checkpoint.");

        // Sixty-five copies of one checkpoint must be rejected by package validation with
        // InvalidDataException.
        board.CollaborationCheckpoints = Enumerable.Repeat(checkpoint, 65).ToList();
        RequireThrows<InvalidDataException>(
            () => InRefPackageReadLimits.ValidateDocument(board),
            "An untrusted board exceeded the scoped-checkpoint collection limit.");

        // A DTO with only FormatVersion 1 and no scope stands for legacy data; loading must fail
        // with an error that mentions quarantine, matched case-insensitively.
        var unscopedLegacyCheckpoint = new BoardDocument.CollaborationCheckpointDto { FormatVersion = 1 };
        Require(
            !CollaborationClientCheckpoint.TryLoad(
                unscopedLegacyCheckpoint,
                out _,
                out var quarantineError) &&
            quarantineError.Contains("quarantined", StringComparison.OrdinalIgnoreCase),
            "An unscoped legacy checkpoint was accepted or failed without an explicit quarantine diagnostic.");
    }

    /// <summary>
    /// Builds a minimal patch submission in which only OperationId varies, so each queued entry can
    /// be identified after loading.
    /// </summary>
    private static ClientSubmitOperationMessage NewOperation(string operationId)
        => new()
        {
            OperationId = operationId,
            EntityKind = "item",
            EntityId = "item-1",
            Action = "patch",
            Payload = JsonSerializer.SerializeToElement(
                new { length = 1d },
                CollaborationProtocolJson.Options)
        };

    private static string GetLegacyDirectory(string root, string boardId, string clientId)
    {
        // Prefixes each id with its length so that different board and client pairs cannot
        // concatenate to the same text; for example, "legacy-board" and "legacy-client" become
        // "12:legacy-board13:legacy-client" before UTF-8 hashing.
        var encoded = $"{boardId.Length}:{boardId}{clientId.Length}:{clientId}";
        // The SHA-256 digest becomes 64 lowercase hex characters, which are used as the directory
        // name under the root.
        var hash = Convert
            .ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(encoded)))
            .ToLowerInvariant();
        return Path.Combine(root, hash);
    }

    private static string CreateTemporaryDirectory()
    {
        // The GUID in "N" format adds 32 hex digits without hyphens, which keeps the directory
        // separate from other runs.
        var path = Path.Combine(
            Path.GetTempPath(),
            "inref-collaboration-scope-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    private static void DeleteTemporaryDirectory(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // Diagnostics temp cleanup failure must not mask the assertion result.
        }
    }

    /// <summary>
    /// Failures surface as InvalidOperationException carrying the contract message, which is what
    /// stops Run.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
            throw new InvalidOperationException(message);
    }
}
