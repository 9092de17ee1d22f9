/*
 * Immutable record of one local entity change: expected version, payload, and optional
 * before/after JSON states.
 */
using System;
using System.Text.Json;

namespace InRef.ViewModels;

internal sealed record CollaborationLocalEntityMutation(
    string EntityKind,
    string EntityId,
    string Action,
    long ExpectedEntityVersion,
    JsonElement Payload,
    JsonElement? PreviousState,
    JsonElement? CurrentState);
