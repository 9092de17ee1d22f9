/*
 * Holds six immutable fields describing one asset, compared by value as a record.
 */
namespace InRef.Collaboration.Infrastructure;

public sealed record CollaborationAssetDescriptor(
    string AssetId,
    string Sha256,
    string OriginalName,
    string MimeType,
    string Extension,
    long Length);
