/*
 * Holds three immutable records for account vault commerce: an owned offer tied to a target and
 * revision, a purchase with token total, resulting balance and idempotency key, and an access
 * decision.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace InRef.Services.AssetLibrary;

public sealed record InRefAccountVaultOwnership(
    string OfferId, string Sku, string Name, string TargetKind, string TargetId,
    int Revision, bool IncludesOriginal, int Quantity, DateTimeOffset AcquiredAt);

public sealed record InRefAccountVaultPurchase(
    string PurchaseId, string AccountId, InRefAccountVaultOffer Offer,
    int Quantity, long TotalTokens, long BalanceAfter,
    string IdempotencyKey, DateTimeOffset CreatedAt);

/// <summary>
/// Pairs the account's tier and ProPlus flag with the checked target, revision and Original flag,
/// alongside the Allowed result and its Source string.
/// </summary>
public sealed record InRefAccountVaultAuthorization(
    string AccountId, string Tier, bool ProPlus, string TargetKind, string TargetId,
    int Revision, bool Original, bool Allowed, string Source);
