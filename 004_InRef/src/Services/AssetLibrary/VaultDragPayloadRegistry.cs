/*
 * A drag carries a token instead of the insert request itself. Creation stores the request, and
 * optionally a deferred preparation callback, in static maps under a fresh token, and puts that
 * token in a DataObject. On drop, the token is read back to resolve the request or callback.
 * Entries stay in the maps until Release is called.
 */
using System.Collections.Concurrent;
using System.Windows;
using InRef.Models.AssetLibrary;

namespace InRef.Services.AssetLibrary;

internal static class VaultDragPayloadRegistry
{
    internal const string DataFormat = "InRef.Vault.AssetInsertRequest";
    private static readonly ConcurrentDictionary<string, LocalAssetLibraryInsertRequest> Requests = new(StringComparer.Ordinal);
    /// <summary>
    /// Both maps share the same keys. A token made by Create exists only in Requests.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<Task<VaultAssetPreparation>>> Acquisitions = new(StringComparer.Ordinal);

    internal static DataObject CreateAcquisition(LocalAssetLibraryInsertRequest request, Func<Task<VaultAssetPreparation>> prepare)
    {
        string token = Guid.NewGuid().ToString("N");
        Requests[token] = request;
        Acquisitions[token] = prepare;
        DataObject payload = new();
        payload.SetData(DataFormat, token);
        return payload;
    }

    internal static bool TryResolveAcquisition(IDataObject data, out Func<Task<VaultAssetPreparation>> prepare)
    {
        prepare = null;
        string token = TryReadToken(data);
        // A missing or blank token stops before the lookup and leaves prepare null.
        return !string.IsNullOrWhiteSpace(token) && Acquisitions.TryGetValue(token, out prepare);
    }

    internal static DataObject Create(LocalAssetLibraryInsertRequest request, string sourcePath)
    {
        string token = Guid.NewGuid().ToString("N");
        Requests[token] = request;
        DataObject payload = new();
        payload.SetData(DataFormat, token);
        // The source file is also offered as a standard file drop, so targets that do not know the
        // custom format can still take it. The acquisition payload carries no file path.
        payload.SetData(DataFormats.FileDrop, new[] { sourcePath });
        return payload;
    }

    internal static bool TryResolve(IDataObject data, out LocalAssetLibraryInsertRequest request)
    {
        request = null;
        string token = TryReadToken(data);
        return !string.IsNullOrWhiteSpace(token) && Requests.TryGetValue(token, out request);
    }

    internal static void Release(IDataObject data)
    {
        string token = TryReadToken(data);
        if (!string.IsNullOrWhiteSpace(token))
        {
            Requests.TryRemove(token, out _);
            Acquisitions.TryRemove(token, out _);
        }
    }

    private static string TryReadToken(IDataObject data)
    {
        // Any exception from reading the data object gives null, which callers treat as no token.
        try { return data?.GetDataPresent(DataFormat) == true ? data.GetData(DataFormat) as string : null; }
        catch { return null; }
    }
}

internal sealed record VaultAssetPreparation(LocalAssetLibraryInsertRequest Request, string Message)
{
    /// <summary>
    /// This is true only for insertable store entries in acquire mode that are reachable through
    /// developer access, ownership or subscription, and only for image, video, audio, model or
    /// material kinds.
    /// </summary>
    internal static bool CanAcquireForBoardDrag(LocalAssetLibraryEntry entry) =>
        entry != null
        && entry.CanRequestInsertion
        && entry.Origin == LocalAssetLibraryOrigin.Store
        && entry.UseMode == LocalAssetLibraryUseMode.Acquire
        && (entry.IsDeveloperAccessible || entry.IsOwned || entry.IsSubscriberIncluded)
        && entry.Kind is LocalAssetLibraryContentKind.Image or LocalAssetLibraryContentKind.Video or LocalAssetLibraryContentKind.Audio or LocalAssetLibraryContentKind.Model or LocalAssetLibraryContentKind.Material;
}
