/*
 * Immutable records carrying a network test asset browse outcome (entries, message) or acquire
 * outcome (success, id, path, message).
 */
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

public sealed record NetworkTestAssetBrowseResult(
    IReadOnlyList<LocalAssetLibraryEntry> Entries,
    string Message);

public sealed record NetworkTestAssetAcquireResult(
    bool Success,
    string AssetId,
    string DestinationPath,
    string Message);
