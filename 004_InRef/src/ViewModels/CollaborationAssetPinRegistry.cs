/*
 * Keeps at most one materialization pin per entity id. A pin's materialization is disposed once
 * the entity's current state no longer names the same SHA-256, or once the entity is deleted.
 * WrapApply and WrapDelete wrap the collaboration apply and delete callbacks so this check runs
 * before each change is passed on. ReleaseForMutations runs the same check over a batch of local
 * mutations. One lock guards the dictionary and the drained flag, and every Dispose call happens
 * after the lock is released. Drain closes the registry and hands all leases to the caller, who
 * passes them to ClearAndRelease; after that, TryReplace adds nothing.
 */
using System.Text.Json;
using InRef.Collaboration.Infrastructure;

namespace InRef.ViewModels;

/// <summary>
/// Owns materialization pins for collaboration asset entities. TryReplace returns false
/// once the registry has been drained.
/// </summary>
internal sealed class CollaborationAssetPinRegistry
{
    private readonly object _sync = new();
    private readonly Dictionary<string, CollaborationAssetPinLease> _pins = new(StringComparer.Ordinal);
    /// <summary>
    /// Set only by Drain and never cleared, so a drained registry stays closed for good.
    /// </summary>
    private bool _disposed;

    public Action<string, string, JsonElement> WrapApply(
        Action<string, string, JsonElement> apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        return (kind, id, state) =>
        {
            // The stale pin is checked and released first; only then does the wrapped callback see
            // the new state.
            ReleaseIfDescriptorChanged(kind, id, state);
            apply(kind, id, state);
        };
    }

    public Action<string, string> WrapDelete(Action<string, string> delete)
    {
        ArgumentNullException.ThrowIfNull(delete);
        return (kind, id) =>
        {
            ReleaseIfDescriptorChanged(kind, id, null);
            delete(kind, id);
        };
    }


    public void ReleaseForMutations(
        IReadOnlyList<CollaborationLocalEntityMutation> mutations)
    {
        foreach (var mutation in mutations)
        {
            // A delete mutation is checked with no state, so its SHA is null and never matches a
            // stored pin. Any pin for that id is released.
            var currentState = string.Equals(
                mutation.Action,
                "delete",
                StringComparison.Ordinal)
                ? null
                : mutation.CurrentState;
            ReleaseIfDescriptorChanged(
                mutation.EntityKind,
                mutation.EntityId,
                currentState);
        }
    }

    public bool TryReplace(
        string entityId,
        string sha256,
        CollaborationAssetMaterialization materialization)
    {
        CollaborationAssetPinLease? old = null;
        lock (_sync)
        {
            if (_disposed)
            {
                return false;
            }

            // Any existing lease for the id is taken out here so it can be disposed after the
            // lock. This happens even when the new SHA equals the old one.
            _pins.Remove(
                entityId,
                out old);

            _pins[entityId] = new CollaborationAssetPinLease(
                entityId,
                sha256,
                materialization);
        }

        // Disposing outside the lock keeps disposal work from holding _sync.
        old?.Materialization.Dispose();
        return true;
    }

    public void ReleaseIfDescriptorChanged(
        string entityKind,
        string entityId,
        JsonElement? currentState)
    {
        // Only entities of kind "item" carry pins; every other kind returns at once.
        if (!string.Equals(entityKind, "item", StringComparison.Ordinal))
        {
            return;
        }

        string? currentSha = null;
        // If there is no state, or the descriptor cannot be read, currentSha stays null and any
        // pin for this id is released.
        if (currentState.HasValue && CollaborationAssetCache.TryReadDescriptor(
                currentState.Value,
                out var descriptor))
        {
            currentSha = descriptor.Sha256;
        }

        CollaborationAssetPinLease? old = null;
        lock (_sync)
        {
            // Compared ordinally. A pin with SHA "abc" is kept when the state still names "abc"
            // and released when it names "abd".
            if (_pins.TryGetValue(entityId, out var pin) &&
                !string.Equals(
                    pin.Sha256,
                    currentSha,
                    StringComparison.Ordinal))
            {
                _pins.Remove(entityId);
                old = pin;
            }
        }

        old?.Materialization.Dispose();
    }

    public IReadOnlyList<CollaborationAssetPinLease> Drain()
    {
        lock (_sync)
        {
            // Setting the flag under the same lock as the snapshot means no TryReplace can slip a
            // pin in after the snapshot is taken.
            _disposed = true;
            var all = _pins.Values.ToArray();
            _pins.Clear();
            return all;
        }
    }

    /// <summary>
    /// Clears the viewport before releasing its materialization reference.
    /// </summary>
    public static void ClearAndRelease(
        IReadOnlyList<CollaborationAssetPinLease> pins,
        Action<string, string>? clearMaterializedAsset)
    {
        // Each pin is cleared from the view first and disposed in finally. An exception from the
        // clear callback is swallowed so every pin in the list still gets disposed.
        foreach (var pin in pins)
        {
            try
            {
                clearMaterializedAsset?.Invoke(
                    pin.EntityId,
                    pin.Materialization.LocalPath);
            }
            catch
            {
                // Disposal must still release the immutable reference promptly.
            }
            finally
            {
                pin.Materialization.Dispose();
            }
        }
    }
}

/// <summary>
/// Pairs an entity id with the asset SHA-256 it was pinned for and the materialization the registry
/// disposes on release.
/// </summary>
internal sealed record CollaborationAssetPinLease(
    string EntityId,
    string Sha256,
    CollaborationAssetMaterialization Materialization);
