/*
 * Filters, merges and reselects asset library entries, comparing ids case-insensitively.
 * ForDisplay hides linked copies of store items that are listed themselves. Merge joins local and
 * remote lists keyed by asset id. ResolveSelection picks the entry to keep selected after the list
 * changes, and it shares StoreKey's provider/asset/kind identity with ForDisplay.
 */
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

internal static class LocalAssetLibraryCatalogMerger
{
	public static IReadOnlyList<LocalAssetLibraryEntry> ForDisplay(IEnumerable<LocalAssetLibraryEntry> entries)
	{
		LocalAssetLibraryEntry[] catalog = entries.ToArray();
		// A linked copy is hidden only when its provider, asset id and kind all match a store
		// entry in this set.
		HashSet<string> storeIds = catalog
			.Where(entry => entry.Origin == LocalAssetLibraryOrigin.Store)
			.Select(entry => StoreKey(entry.ProviderId, entry.AssetId, entry.Kind))
			.ToHashSet(StringComparer.OrdinalIgnoreCase);

		return catalog.Where(entry => entry.Origin == LocalAssetLibraryOrigin.Store ||
			string.IsNullOrWhiteSpace(entry.StoreAssetId) ||
			!storeIds.Contains(StoreKey(entry.StoreProviderId, entry.StoreAssetId, entry.Kind)))
			.ToArray();
	}

	/// <summary>
	/// The separator keeps the fields apart, so provider "ab" with asset "c" differs from provider
	/// "a" with asset "bc".
	/// </summary>
	private static string StoreKey(string providerId, string assetId, LocalAssetLibraryContentKind kind) =>
		providerId + "\0" + assetId + "\0" + kind;

	public static LocalAssetLibraryEntry? ResolveSelection(
		IReadOnlyList<LocalAssetLibraryEntry> entries,
		LocalAssetLibraryEntry? previous,
		string? preferredAssetId = null)
	{
		string? desiredId = preferredAssetId ?? previous?.AssetId;
		// Without a distinct preferred id, the provider must match too, so an entry with the same
		// id from another provider is skipped.
		LocalAssetLibraryEntry? exact = entries.FirstOrDefault(entry =>
			!string.IsNullOrWhiteSpace(desiredId) &&
			string.Equals(entry.AssetId, desiredId, StringComparison.OrdinalIgnoreCase) &&
			(previous is null ||
				!string.Equals(desiredId, previous.AssetId, StringComparison.OrdinalIgnoreCase) ||
				string.Equals(entry.ProviderId, previous.ProviderId, StringComparison.OrdinalIgnoreCase)));
		if (exact is not null || previous is null)
		{
			return exact;
		}
		// An explicit request for a different asset that is absent yields no selection rather than
		// a fallback.
		if (preferredAssetId is not null && !string.Equals(
			preferredAssetId,
			previous.AssetId,
			StringComparison.OrdinalIgnoreCase))
		{
			return null;
		}

		// Fall back to the store identity: a store entry's own ids, or a linked entry's store
		// link.
		string changeProvider = previous.Origin == LocalAssetLibraryOrigin.Store
			? previous.ProviderId
			: previous.StoreProviderId;
		string changeAssetId = previous.Origin == LocalAssetLibraryOrigin.Store
			? previous.AssetId
			: previous.StoreAssetId;
		if (string.IsNullOrWhiteSpace(changeProvider) || string.IsNullOrWhiteSpace(changeAssetId))
		{
			return null;
		}

		string identity = StoreKey(changeProvider, changeAssetId, previous.Kind);
		return entries
			.Where(entry =>
				string.Equals(identity, entry.Origin == LocalAssetLibraryOrigin.Store
					? StoreKey(entry.ProviderId, entry.AssetId, entry.Kind)
					: StoreKey(entry.StoreProviderId, entry.StoreAssetId, entry.Kind), StringComparison.OrdinalIgnoreCase))
			.OrderByDescending(entry => entry.StoreAssetRevision == previous.AssetRevision)
			.ThenByDescending(entry => entry.StoreAssetRevision)
			.FirstOrDefault();
	}

	public static IReadOnlyList<LocalAssetLibraryEntry> Merge(
		IReadOnlyList<LocalAssetLibraryEntry> localEntries,
		IReadOnlyList<LocalAssetLibraryEntry> remoteEntries)
	{
		Dictionary<string, LocalAssetLibraryEntry> merged = new(StringComparer.OrdinalIgnoreCase);
		foreach (LocalAssetLibraryEntry entry in localEntries)
		{
			if (!merged.TryGetValue(entry.AssetId, out LocalAssetLibraryEntry? existing) || Prefer(entry, existing))
			{
				merged[entry.AssetId] = entry;
			}
		}

		foreach (LocalAssetLibraryEntry entry in remoteEntries)
		{
			// Remote entries fill only the ids that no local entry claimed.
			merged.TryAdd(entry.AssetId, entry);
		}

		return new List<LocalAssetLibraryEntry>(merged.Values);
	}

	/// <summary>
	/// A ManagedLibrary entry beats any other origin; otherwise only a strictly newer ModifiedUtc
	/// wins, so a tie keeps the entry seen first.
	/// </summary>
	private static bool Prefer(LocalAssetLibraryEntry candidate, LocalAssetLibraryEntry existing) =>
		(candidate.Origin == LocalAssetLibraryOrigin.ManagedLibrary) !=
		(existing.Origin == LocalAssetLibraryOrigin.ManagedLibrary)
			? candidate.Origin == LocalAssetLibraryOrigin.ManagedLibrary
			: candidate.ModifiedUtc > existing.ModifiedUtc;
}
