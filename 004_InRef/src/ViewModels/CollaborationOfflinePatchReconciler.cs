/*
 * Performs a three-way merge of tracked entity states: the baseline from the last sync, the local
 * edits made offline, and the current server state. Each entity, keyed by kind and id, becomes an
 * operation to send, a conflict, or nothing. When only the local side changed, its state is
 * rewritten relative to the server. When both sides changed, their field patches from the baseline
 * are merged, and any field both sides set differently becomes a conflict. Each outgoing operation
 * carries the server version it expects, plus the state before and after it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using InRef.Collaboration.Application;
using InRef.Collaboration.Protocol;

namespace InRef.ViewModels;

/// <summary>
/// Action is "patch", "delete" or "upsert". PreviousState is null for upserts and CurrentState is
/// null for deletes.
/// </summary>
internal sealed record CollaborationOfflineOperation(
    string EntityKind,
    string EntityId,
    string Action,
    long ExpectedEntityVersion,
    JsonElement Payload,
    JsonElement? PreviousState,
    JsonElement? CurrentState);

internal sealed record CollaborationOfflineReconciliationResult(
    IReadOnlyList<CollaborationOfflineOperation> Operations,
    IReadOnlyList<CollaborationOfflineConflict> Conflicts);

internal static class CollaborationOfflineReconciler
{
    public static CollaborationOfflineReconciliationResult Reconcile(
        IEnumerable<CollaborationTrackedEntityState> baseline,
        IEnumerable<CollaborationTrackedEntityState> local,
        IEnumerable<CollaborationTrackedEntityState> server)
    {
        // ToMap clones every state and treats a null sequence as empty; a duplicate kind and id
        // pair makes ToDictionary throw.
        Dictionary<EntityKey, CollaborationTrackedEntityState> left = ToMap(baseline);
        Dictionary<EntityKey, CollaborationTrackedEntityState> right = ToMap(local);
        Dictionary<EntityKey, CollaborationTrackedEntityState> remote = ToMap(server);
        var operations = new List<CollaborationOfflineOperation>();
        var conflicts = new List<CollaborationOfflineConflict>();

        // Keys are sorted ordinally so operations and conflicts come out in the same order
        // whatever the input order.
        foreach (EntityKey key in left.Keys.Union(right.Keys).Union(remote.Keys).OrderBy(key => key.Kind, StringComparer.Ordinal).ThenBy(key => key.Id, StringComparer.Ordinal))
        {
            left.TryGetValue(key, out CollaborationTrackedEntityState? before);
            right.TryGetValue(key, out CollaborationTrackedEntityState? localState);
            remote.TryGetValue(key, out CollaborationTrackedEntityState? serverState);
            // With no local change nothing is sent, even if the server moved on.
            if (Equivalent(before, localState))
            {
                continue;
            }
            // With the server unchanged since the baseline, the local state wins as is.
            if (Equivalent(before, serverState))
            {
                AddTransformation(key, serverState, localState, operations);
                continue;
            }
            // Reaching here with no live baseline means both sides are live, so only differing
            // creations conflict and identical ones need no operation.
            if (!IsLive(before))
            {
                if (!IsLive(localState) || !IsLive(serverState) || !Equivalent(localState, serverState))
                {
                    conflicts.Add(Conflict(key, "The same new entity id was created both locally and on the server."));
                }
                continue;
            }
            // Deleted on both sides needs nothing; a local delete against a server edit is a
            // conflict.
            if (!IsLive(localState))
            {
                if (IsLive(serverState))
                {
                    conflicts.Add(Conflict(key, "The entity was deleted locally but modified on the server."));
                }
                continue;
            }
            if (!IsLive(serverState))
            {
                conflicts.Add(Conflict(key, "The entity was modified locally but deleted on the server."));
                continue;
            }

            // Both sides changed a live entity, so each side's change is taken as a patch from the
            // baseline.
            JsonElement localPatch = CollaborationJsonPatch.Diff(before!.State, localState!.State);
            JsonElement serverPatch = CollaborationJsonPatch.Diff(before.State, serverState!.State);
            Dictionary<string, JsonElement> serverOperations = serverPatch.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.Ordinal);
            var overlap = new List<string>();
            var merged = new JsonObject();
            // A local-only field goes into the merged patch. A field both patches set to the same
            // raw text is dropped, since the server already has it. For local {a, b} against
            // server {b} with a different b, b lands in overlap.
            foreach (JsonProperty property in localPatch.EnumerateObject())
            {
                if (serverOperations.TryGetValue(property.Name, out JsonElement other))
                {
                    if (!JsonValueEqual(property.Value, other))
                    {
                        overlap.Add(property.Name);
                    }
                    continue;
                }
                merged[property.Name] = property.Value.ValueKind == JsonValueKind.Null
                    ? null
                    : JsonNode.Parse(property.Value.GetRawText());
            }
            // One clashing field rejects the whole entity, including its non-clashing fields.
            if (overlap.Count > 0)
            {
                conflicts.Add(Conflict(key, "The same fields changed locally and on the server.", overlap));
                continue;
            }
            JsonElement patch = ToElement(merged);
            // An empty merge means every local change is already on the server.
            if (!CollaborationJsonPatch.IsEmpty(patch))
            {
                operations.Add(new CollaborationOfflineOperation(
                    key.Kind,
                    key.Id,
                    "patch",
                    serverState.Version,
                    patch,
                    serverState.State.Clone(),
                    CollaborationJsonPatch.Apply(serverState.State, patch)));
            }
        }
        return new CollaborationOfflineReconciliationResult(operations, conflicts);
    }

    private static void AddTransformation(
        EntityKey key,
        CollaborationTrackedEntityState? server,
        CollaborationTrackedEntityState? local,
        ICollection<CollaborationOfflineOperation> operations)
    {
        // No server state gives 0, and a negative version is clamped to 0.
        long expected = Math.Max(0, server?.Version ?? 0);
        if (!IsLive(local))
        {
            if (IsLive(server))
            {
                operations.Add(new CollaborationOfflineOperation(
                    key.Kind,
                    key.Id,
                    "delete",
                    expected,
                    CollaborationJsonPatch.EmptyObject(),
                    server!.State.Clone(),
                    null));
            }
            return;
        }
        // The server has no live copy, so the full local state is sent as an upsert.
        if (!IsLive(server))
        {
            operations.Add(new CollaborationOfflineOperation(
                key.Kind,
                key.Id,
                "upsert",
                expected,
                local!.State.Clone(),
                null,
                local.State.Clone()));
            return;
        }
        // The patch is taken from the server state to the local one, so applying it to the server
        // yields the local state.
        JsonElement patch = CollaborationJsonPatch.Diff(server!.State, local!.State);
        if (!CollaborationJsonPatch.IsEmpty(patch))
        {
            operations.Add(new CollaborationOfflineOperation(
                key.Kind,
                key.Id,
                "patch",
                expected,
                patch,
                server.State.Clone(),
                local.State.Clone()));
        }
    }

    /// <summary>
    /// States are cloned so the maps do not depend on the caller's JSON documents.
    /// </summary>
    private static Dictionary<EntityKey, CollaborationTrackedEntityState> ToMap(IEnumerable<CollaborationTrackedEntityState> source) =>
        (source ?? [])
            .ToDictionary(
                state => new EntityKey(state.EntityKind, state.EntityId),
                state => new CollaborationTrackedEntityState(state.EntityKind, state.EntityId, state.Version, state.State.Clone(), state.IsDeleted));

    private static bool Equivalent(CollaborationTrackedEntityState? left, CollaborationTrackedEntityState? right)
    {
        // Two absent or deleted states count as equal; a live state never equals a non-live one.
        if (!IsLive(left) || !IsLive(right))
        {
            return !IsLive(left) && !IsLive(right);
        }
        // The diff is checked in both directions so that differences found from only one side
        // still count.
        return CollaborationJsonPatch.IsEmpty(CollaborationJsonPatch.Diff(left!.State, right!.State))
            && CollaborationJsonPatch.IsEmpty(CollaborationJsonPatch.Diff(right.State, left.State));
    }

    private static bool IsLive(CollaborationTrackedEntityState? state) =>
        state is not null && !state.IsDeleted;

    /// <summary>
    /// Raw text is compared, so equal values written differently count as different.
    /// </summary>
    private static bool JsonValueEqual(JsonElement left, JsonElement right) =>
        string.Equals(left.GetRawText(), right.GetRawText(), StringComparison.Ordinal);

    private static CollaborationOfflineConflict Conflict(EntityKey key, string reason, IReadOnlyList<string>? fields = null) =>
        new(key.Kind, key.Id, reason, fields ?? []);

    private static JsonElement ToElement(JsonNode node)
    {
        using JsonDocument document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(node, CollaborationProtocolJson.Options));
        // The root element is cloned so it stays valid after the document is disposed.
        return document.RootElement.Clone();
    }

    private readonly record struct EntityKey(string Kind, string Id);
}
