/*
 * Defines the plain data shapes used to append an asset pack to a board. A request carries the
 * pack's identity, its resolved board and non-board payloads and an optional authored frame, and a
 * separate placement request gives the world-space centre and grid sizing. The append result
 * reports either the created board item ids or a failure kind. The layout manifest types leave
 * almost every field nullable so missing values can be detected. A manifest resolution pairs a
 * possible request with a list of issues and counts as successful only when both agree.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace InRef.Models.AssetLibrary;

public sealed class ResolvedAssetPackNonBoardPayload
{
    public AssetPackNonBoardPayloadKind Kind { get; init; }

    public string AssetId { get; init; } = string.Empty;

    public string SourcePath { get; init; } = string.Empty;

    public int Revision { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    /// <summary>
    /// The byte length is kept next to the hash so a payload can be checked for both size and
    /// content.
    /// </summary>
    public long ByteLength { get; init; }
}

public sealed class AssetPackAuthoredFrame
{
    public double Padding { get; init; }

    public int Columns { get; init; }

    public double Gap { get; init; }
}

public sealed class AssetPackAppendRequest
{
    /// <summary>
    /// Schema version and revision both start at 1 rather than 0, so a request built without them
    /// still reads as a first version.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public string PackId { get; init; } = string.Empty;

    public int Revision { get; init; } = 1;

    public string ProviderId { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    /// <summary>
    /// Both payload lists default to empty arrays, so callers can enumerate them without a null
    /// check.
    /// </summary>
    public IReadOnlyList<ResolvedAssetPackPayload> Payloads { get; init; } =
        Array.Empty<ResolvedAssetPackPayload>();

    public IReadOnlyList<ResolvedAssetPackNonBoardPayload> NonBoardPayloads { get; init; } =
        Array.Empty<ResolvedAssetPackNonBoardPayload>();

    /// <summary>
    /// Null here means the pack supplied no authored frame, which is different from a frame whose
    /// values are all zero.
    /// </summary>
    public AssetPackAuthoredFrame? AuthoredFrame { get; init; }
}

public sealed class AssetPackPlacementRequest
{
    public int SchemaVersion { get; init; } = 1;

    public double CenterWorldX { get; init; }

    public double CenterWorldY { get; init; }

    /// <summary>
    /// These defaults give a four-column grid of 320-unit tiles with 24 units between tiles and 32
    /// units of outer padding.
    /// </summary>
    public int PreferredColumns { get; init; } = 4;

    public double TileWorldSize { get; init; } = 320;

    public double GapWorld { get; init; } = 24;

    public double OuterPaddingWorld { get; init; } = 32;
}

public sealed class AssetPackAppendResult
{
    public bool Success { get; init; }

    public AssetPackAppendFailureKind FailureKind { get; init; }

    public int RequiredBoardItemCount { get; init; }

    public string Message { get; init; } = string.Empty;

    public IReadOnlyList<Guid> CreatedBoardItemIds { get; init; } = Array.Empty<Guid>();

    /// <summary>
    /// Success is set to true, and FailureKind keeps its default value.
    /// </summary>
    public static AssetPackAppendResult Completed(
        string message,
        int requiredBoardItemCount,
        IReadOnlyList<Guid> createdBoardItemIds) =>
        new()
        {
            Success = true,
            Message = message,
            RequiredBoardItemCount = requiredBoardItemCount,
            CreatedBoardItemIds = createdBoardItemIds
        };

    /// <summary>
    /// Success stays false and CreatedBoardItemIds stays the empty array, so a rejection never
    /// reports created items.
    /// </summary>
    public static AssetPackAppendResult Rejected(
        AssetPackAppendFailureKind failureKind,
        string message,
        int requiredBoardItemCount = 0) =>
        new()
        {
            FailureKind = failureKind,
            Message = message,
            RequiredBoardItemCount = requiredBoardItemCount
        };
}

public sealed class AssetPackLayoutManifest
{
    public int SchemaVersion { get; init; }

    /// <summary>
    /// Every reference field here is nullable and the lists may be absent, so readers must
    /// null-check before use.
    /// </summary>
    public string? PackId { get; init; }

    public int Revision { get; init; }

    public string? Title { get; init; }

    public string? Description { get; init; }

    public AssetPackLayoutFrameManifest? Frame { get; init; }

    public List<AssetPackLayoutAssetManifest>? Assets { get; init; }

    public List<AssetPackLayoutPlacementManifest>? Placements { get; init; }
}

public sealed class AssetPackLayoutFrameManifest
{
    public double Padding { get; init; }

    public int Columns { get; init; }

    public double Gap { get; init; }
}

public sealed class AssetPackLayoutAssetManifest
{
    public string? AssetId { get; init; }

    public string? Kind { get; init; }

    public int Revision { get; init; }

    public string? Sha256 { get; init; }

    public string? FileName { get; init; }

    /// <summary>
    /// The length is nullable so that a missing value can be told apart from an explicit zero.
    /// </summary>
    public long? ByteLength { get; init; }
}

public sealed class AssetPackManifestResolution
{
    public AssetPackAppendRequest? Request { get; init; }

    /// <summary>
    /// A result from Resolved has a request and no issues, so it is true; a result from Rejected
    /// has no request and one issue, so it is always false.
    /// </summary>
    public bool Success => Request is not null && Issues.Count == 0;

    public IReadOnlyList<AssetPackManifestIssue> Issues { get; init; } =
        Array.Empty<AssetPackManifestIssue>();

    public static AssetPackManifestResolution Resolved(AssetPackAppendRequest request) =>
        new()
        {
            Request = request ?? throw new ArgumentNullException(nameof(request))
        };

    public static AssetPackManifestResolution Rejected(string code, string path, string message) =>
        new()
        {
            Issues =
            [
                new AssetPackManifestIssue
                {
                    // Exactly one issue is recorded, and it carries the caller's code, path and
                    // message unchanged.
                    Code = code,
                    Path = path,
                    Message = message
                }
            ]
        };
}
