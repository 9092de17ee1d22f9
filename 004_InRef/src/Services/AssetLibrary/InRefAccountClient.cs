using System.Collections.Generic;

namespace InRef.Services.AssetLibrary;

/// <summary>One account-vault purchase offer published by the InRef Store.</summary>
public sealed record InRefAccountVaultOffer(
    string Id,
    string Sku,
    string Name,
    string Description,
    long PriceTokens,
    string TargetKind,
    string TargetId,
    int Revision,
    bool SubscriberIncluded,
    bool IncludesOriginal,
    bool Active);

/// <summary>Current Token balance plus account-specific vault ownership.</summary>
public sealed record InRefAccountVaultSnapshot(
    long TokenBalance,
    IReadOnlyList<InRefAccountVaultOffer> Offers,
    IReadOnlyList<InRefAccountVaultOwnership> Ownership);
