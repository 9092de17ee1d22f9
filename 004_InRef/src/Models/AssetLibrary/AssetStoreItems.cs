namespace InRef.Models.AssetLibrary;

/// <summary>
/// One asset of a store catalogue page, with its current offer and whether the account owns it.
/// </summary>
public sealed class AssetStoreAsset
{
    public string Id { get; init; } = string.Empty;

    public LocalAssetLibraryContentKind Kind { get; init; }

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public string Creator { get; init; } = string.Empty;

    public int Revision { get; init; }

    public string OfferId { get; init; } = string.Empty;

    public string FormattedPrice { get; init; } = string.Empty;

    public AssetStoreSale? Sale { get; init; }

    public bool IsOwned { get; init; }
}

/// <summary>
/// One pack of a store catalogue page: its member assets, offer and ownership.
/// </summary>
public sealed class AssetStorePack
{
    public string Id { get; init; } = string.Empty;

    public string Title { get; init; } = string.Empty;

    public string Description { get; init; } = string.Empty;

    public IReadOnlyList<string> MemberAssetIds { get; init; } = Array.Empty<string>();

    public string OfferId { get; init; } = string.Empty;

    public string FormattedPrice { get; init; } = string.Empty;

    public bool IsOwned { get; init; }
}

/// <summary>
/// A short-lived permission to download one owned file: where, until when, and the digest, size
/// and name the download must match.
/// </summary>
public sealed class AssetStoreDownloadGrant
{
    public Uri? DownloadUri { get; init; }

    public DateTimeOffset ExpiresAt { get; init; }

    public string Sha256 { get; init; } = string.Empty;

    public long ByteSize { get; init; }

    public string FileName { get; init; } = string.Empty;

    public bool Resumable { get; init; }

    public string ETag { get; init; } = string.Empty;
}
