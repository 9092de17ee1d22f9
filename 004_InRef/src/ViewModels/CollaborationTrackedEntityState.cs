/*
 * Immutable record of an entity's versioned JSON state, not deleted by default.
 */
using System.Text.Json;

namespace InRef.ViewModels;

internal sealed record CollaborationTrackedEntityState(
    string EntityKind,
    string EntityId,
    long Version,
    JsonElement State,
    bool IsDeleted = false);
