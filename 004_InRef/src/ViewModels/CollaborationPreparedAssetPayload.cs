/*
 * Pairs an asset's JSON payload with its local source path.
 */
using System.Text.Json;

namespace InRef.ViewModels;

internal sealed record CollaborationPreparedAssetPayload(
    JsonElement Payload,
    string LocalSourcePath);
