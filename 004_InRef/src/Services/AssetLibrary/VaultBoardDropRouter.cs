/*
 * Decides whether a drag over the board carries a Vault asset, and carries out the drop when it
 * does. A drag is recognized in one of two ways: through an entry in VaultDragPayloadRegistry, or
 * through text or URI formats that hold a material URI made of the prefix, an asset id and a
 * revision. Hover queries all go through TryGetSupportedOperation, which stores one classification
 * per data object in a weak table, so repeated DragOver calls do not read the formats again.
 * TryInsertAsync resolves or acquires the request and validates it on the thread pool. After its
 * main awaits it checks that the active board is unchanged, then adds a board-ready material
 * asset, applies the material to a model under the pointer, creates a sphere material ball, or
 * inserts a media file. On every exit it releases the registry entry and clears both caches for
 * that data object.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using InRef.Models.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// The only state is two weak caches keyed by data-object identity; their entries go away when the
/// data object is collected or when TryInsertAsync finishes.
/// </summary>
internal static class VaultBoardDropRouter
{
    /// <summary>
    /// This format is read first. If it is present but its text does not parse, it still counts as
    /// Vault intent, so the drop is consumed with a message instead of falling through to other
    /// handlers.
    /// </summary>
    internal const string ExternalMaterialDataFormat = "application/x-inref-vault-material";
    /// <summary>
    /// A valid value is this prefix, then an id, then "?revision=" and a positive integer; for
    /// example the prefix followed by "oak-01?revision=3" gives asset "oak-01" and revision 3.
    /// </summary>
    internal const string ExternalMaterialUriPrefix = "inref://vault/v1/material/";
    /// <summary>
    /// Cap on the characters read from each format and on the raw text accepted for parsing; longer
    /// text is rejected outright.
    /// </summary>
    private const int MaximumExternalMaterialUriChars = 512;

    /// <summary>
    /// None means no Vault material text was found, so TryInsertAsync returns false. Invalid means
    /// the text looks like a Vault material but did not parse, so the drop is consumed with an
    /// error message. Valid carries a parsed id and revision.
    /// </summary>
    private enum ExternalMaterialIntentKind
    {
        None = 0,
        Invalid = 1,
        Valid = 2
    }

    private sealed record ExternalMaterialIntent(
        ExternalMaterialIntentKind Kind,
        string AssetId,
        int Revision)
    {
        /// <summary>
        /// Shared instances with an empty id and zero revision; only Valid intents are ever passed
        /// on for acquisition.
        /// </summary>
        internal static ExternalMaterialIntent None { get; } = new(ExternalMaterialIntentKind.None, string.Empty, 0);
        internal static ExternalMaterialIntent Invalid { get; } = new(ExternalMaterialIntentKind.Invalid, string.Empty, 0);
    }

    /// <summary>
    /// HasVaultIntent can be true while IsSupported is false, so hover code can reject a Vault drag
    /// instead of treating it as an ordinary one.
    /// </summary>
    private sealed record HoverIntentClassification(
        bool HasVaultIntent,
        bool IsSupported,
        LocalAssetLibraryInsertOperation Operation);

    /// <summary>
    /// ConditionalWeakTable matches keys by reference and does not keep the data object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IDataObject, ExternalMaterialIntent> ExternalMaterialIntentCache = new();
    private static readonly ConditionalWeakTable<IDataObject, HoverIntentClassification> HoverIntentCache = new();

    internal static bool HasSupportedAsset(IDataObject data) =>
        TryGetSupportedOperation(data, out _, out _);

    internal static bool HasVaultIntent(IDataObject data)
    {
        TryGetSupportedOperation(data, out _, out var hasVaultIntent);
        return hasVaultIntent;
    }

    /// <summary>
    /// A supported classification only ever carries AddMediaFile or ApplyMaterial, so this is true
    /// whenever HasSupportedAsset is.
    /// </summary>
    internal static bool CanCreateBoardForAsset(IDataObject data) =>
        TryGetSupportedOperation(data, out var operation, out _) &&
        operation is LocalAssetLibraryInsertOperation.AddMediaFile or LocalAssetLibraryInsertOperation.ApplyMaterial;

    /// <summary>
    /// True only for material drags, where the model under the pointer decides whether the drop is
    /// allowed.
    /// </summary>
    internal static bool RequiresMaterialTargetEvaluation(IDataObject data) =>
        TryGetSupportedOperation(data, out var operation, out _) &&
        operation == LocalAssetLibraryInsertOperation.ApplyMaterial;

    /// <summary>
    /// An unsupported drag still reports its Vault intent, with both flags false.
    /// materialCandidates lets the caller limit hit testing to a list it has already built instead
    /// of all board items.
    /// </summary>
    internal static VaultBoardDropEvaluation EvaluateDrop(
        IDataObject data,
        MainViewModel viewModel,
        Point worldPoint,
        System.Collections.Generic.IReadOnlyList<ImageItemViewModel>? materialCandidates = null)
    {
        if (!TryGetSupportedOperation(data, out var operation, out var hasVaultIntent))
        {
            return new VaultBoardDropEvaluation(hasVaultIntent, false, false);
        }

        var canCreateBoard = operation is LocalAssetLibraryInsertOperation.AddMediaFile or LocalAssetLibraryInsertOperation.ApplyMaterial;
        // With no open board, dropping is refused while board creation may still be offered. Media
        // files drop anywhere on the board; a material needs empty space or an eligible model
        // under the pointer.
        var canDrop = viewModel.HasOpenBoards && operation switch
        {
            LocalAssetLibraryInsertOperation.AddMediaFile => true,
            LocalAssetLibraryInsertOperation.ApplyMaterial => CanDropMaterial(viewModel, worldPoint, materialCandidates),
            _ => false
        };
        return new VaultBoardDropEvaluation(hasVaultIntent, canDrop, canCreateBoard);
    }

    internal static bool CanDrop(IDataObject data, MainViewModel viewModel, Point worldPoint) =>
        EvaluateDrop(data, viewModel, worldPoint).CanDrop;

    /// <summary>
    /// Returns false only when the data carries neither a registry entry nor any external material
    /// intent, so the caller can handle the drop another way. Every other outcome, failures
    /// included, returns true and explains itself through StatusText.
    /// </summary>
    internal static async Task<bool> TryInsertAsync(
        IDataObject data,
        MainViewModel viewModel,
        Point worldPoint)
    {
        try
        {
        // Captured so that a board switch during the awaits below can be detected before anything
        // is inserted.
        var boardAtDrop = viewModel.Board;
        LocalAssetLibraryInsertRequest request;
        LocalAssetMaterial? alreadyValidatedMaterial = null;
        if (VaultDragPayloadRegistry.TryResolve(data, out var trustedRequest))
        {
            // For Acquire, the registry holds a deferred acquisition delegate. If the delegate is
            // missing, the drag is reported as expired.
            if (trustedRequest?.Operation == LocalAssetLibraryInsertOperation.Acquire)
            {
                if (!VaultDragPayloadRegistry.TryResolveAcquisition(data, out var acquire) || acquire is null)
                {
                    viewModel.StatusText = "This Vault drag has expired. Drag the asset again.";
                    return true;
                }
                viewModel.StatusText = $"Downloading and verifying {trustedRequest.DisplayName}...";
                var preparation = await acquire();
                // The acquired request must have the content kind advertised when the drag
                // started; otherwise the preparation message is shown and nothing is inserted.
                if (preparation.Request is null || preparation.Request.ContentKind != trustedRequest.ContentKind)
                {
                    viewModel.StatusText = preparation.Message;
                    return true;
                }
                trustedRequest = preparation.Request;
            }
            // The cheap field check runs first, and the file-system check then runs on the thread
            // pool. ConfigureAwait(true) resumes on the captured context, which the view-model
            // updates after it rely on.
            if (!IsSupportedRequestShape(trustedRequest) ||
                !await Task.Run(() => IsSupportedRequest(trustedRequest)).ConfigureAwait(true))
            {
                viewModel.StatusText = "This Vault item is no longer available at its original location.";
                return true;
            }
            request = trustedRequest;
            // The material is reloaded from SourcePath to revalidate it. The loaded result is
            // passed on, to the board-ready asset call or to PrepareMaterialAsync.
            if (request.Operation == LocalAssetLibraryInsertOperation.ApplyMaterial)
            {
                try
                {
                    alreadyValidatedMaterial = await Task.Run(() =>
                        LocalAssetMaterialFile.Load(request.SourcePath!, CancellationToken.None))
                        .ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    AppLog.Warn("ModelMaterial", "Could not revalidate a dragged Vault material.", exception);
                    viewModel.StatusText = $"The material could not be added: {exception.Message}";
                    return true;
                }
            }
        }
        else
        {
            // No registry entry, so only a material URI in the drag's text formats can make this a
            // Vault drop.
            var externalIntent = GetExternalMaterialIntent(data);
            if (externalIntent.Kind == ExternalMaterialIntentKind.None)
            {
                return false;
            }
            if (externalIntent.Kind != ExternalMaterialIntentKind.Valid)
            {
                viewModel.StatusText = "This Vault material drag payload is invalid. Drag the material tile again.";
                return true;
            }
            // On failure the out string holds the message to show.
            if (!InRefWebAssetStoreProvider.TryCreateFromEnvironment(out var materialStore, out var materialProbe))
            {
                viewModel.StatusText = materialProbe;
                return true;
            }
            // The store is disposed once acquisition ends, before any board work starts.
            using (materialStore)
            {
                try
                {
                    viewModel.StatusText = "Downloading and verifying the Vault material...";
                    var acquired = await materialStore.AcquireMaterialForBoardAsync(
                        externalIntent.AssetId,
                        externalIntent.Revision).ConfigureAwait(true);
                    if (acquired.Request is null)
                    {
                        viewModel.StatusText = acquired.Message;
                        return true;
                    }
                    request = acquired.Request;
                    // The acquired request's own material serves as the validated material for the
                    // steps below.
                    alreadyValidatedMaterial = request.Material;
                }
                catch (Exception exception)
                {
                    AppLog.Warn("VaultMaterial", "Could not acquire a dragged Vault material.", exception);
                    viewModel.StatusText = $"The Vault material could not be added: {exception.Message}";
                    return true;
                }
            }
        }
        // Acquisition and validation can take a while; inserting into a board the user has since
        // switched to is refused.
        if (!ReferenceEquals(viewModel.Board, boardAtDrop))
        {
            viewModel.StatusText = "The active board changed before the asset was ready. Drag it again.";
            return true;
        }
        ImageItemViewModel? createdMaterialBall = null;
        var boardBeforeMaterialDrop = viewModel.Board;
        // Recorded so that a material ball which is created and then discarded leaves the board's
        // dirty flag as it was.
        var dirtyBeforeMaterialDrop = boardBeforeMaterialDrop.IsDirty;
        // The bridge reads the drop point through a delegate that returns the worldPoint captured
        // here.
        var bridge = new CurrentBoardAssetLibraryBridge(viewModel, () => worldPoint);
        CurrentBoardAssetLibraryBridge.PreparedMaterial? preparedMaterial = null;
        if (request.Operation == LocalAssetLibraryInsertOperation.ApplyMaterial)
        {
            // A null target means the drop landed on empty space, which leads to a material ball
            // instead of a model.
            var target = viewModel.HasOpenBoards ? FindModelUnderPointer(viewModel, worldPoint) : null;
            if (target is not null && !IsEligibleMaterialTarget(viewModel, target))
            {
                viewModel.StatusText = "Drop this material onto an unlocked 3D model, or onto empty board space to create a material ball.";
                return true;
            }
            var boardReadyPreviewPath = request.PreviewPath;
            // On empty space with an existing PNG preview, the material is added as a board-ready
            // asset and the method returns without preparing maps or creating a sphere.
            if (target is null && await Task.Run(() =>
                    IsBoardReadyMaterialPreviewPath(boardReadyPreviewPath)).ConfigureAwait(true))
            {
                try
                {
                    createdMaterialBall = await viewModel.AddBoardReadyMaterialAssetAsync(
                        alreadyValidatedMaterial ?? request.Material!,
                        boardReadyPreviewPath!,
                        request.AssetId,
                        request.AssetRevision,
                        request.ProviderId,
                        request.DisplayName,
                        worldPoint).ConfigureAwait(true);
                }
                catch (Exception exception)
                {
                    AppLog.Warn("MaterialAsset", "Could not create a board-ready material asset.", exception);
                    viewModel.StatusText = $"The material asset could not be added: {exception.Message}";
                    return true;
                }
                if (createdMaterialBall is null)
                {
                    viewModel.StatusText = "The material asset could not be added.";
                    return true;
                }
                viewModel.StatusText = $"Added {createdMaterialBall.Name} material asset.";
                return true;
            }
            try
            {
                // Prepares the material's maps before the board is touched, so a failure here
                // leaves the board unchanged.
                preparedMaterial = await bridge.PrepareMaterialAsync(
                        request,
                        alreadyValidatedMaterial)
                    .ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                AppLog.Warn("ModelMaterial", "Could not prepare a dragged Vault material.", exception);
                viewModel.StatusText = $"The material could not be added: {exception.Message}";
                return true;
            }
            // Checked again because preparation is awaited after the earlier board check.
            if (!viewModel.HasOpenBoards || !ReferenceEquals(viewModel.Board, boardBeforeMaterialDrop))
            {
                viewModel.StatusText = "The active board changed before the material was ready. Drag it again.";
                return true;
            }
            if (target is not null)
            {
                // Revalidate the target by identity after the heavier Vault validation and
                // material preparation, before replacing the selection.
                if (!boardBeforeMaterialDrop.Items.Contains(target) ||
                    !IsEligibleMaterialTarget(viewModel, target))
                {
                    viewModel.StatusText = "The material target changed before the maps were ready. Drag it again.";
                    return true;
                }
                // Preserve the normal click model: hit geometry proposes a target, but selection
                // assignment to the body/chassis-editing side panel is one canonical action.
                viewModel.Board.ReplaceSelectionWithSingleItem(target);
            }
            else
            {
                // The ball is named "<DisplayName> Material Ball", or just "Material Ball" when
                // the display name is blank.
                createdMaterialBall = await viewModel.AddBuiltInModelAsync(
                    BuiltInModelPrimitive.Sphere,
                    worldPoint,
                    itemName: string.IsNullOrWhiteSpace(request.DisplayName)
                        ? "Material Ball"
                        : $"{request.DisplayName} Material Ball").ConfigureAwait(true);
                if (createdMaterialBall is null)
                {
                    viewModel.StatusText = "The material ball could not be created.";
                    return true;
                }
            }
        }
        // A prepared material is applied to the board's current selected item, which for a model
        // target is the item just made the single selection. InsertAsync handles every request for
        // which no material was prepared, such as media files.
        var result = preparedMaterial is not null
            ? await bridge.ApplyPreparedMaterialAsync(request, viewModel.Board.SelectedItem, preparedMaterial).ConfigureAwait(true)
            : await bridge.InsertAsync(request).ConfigureAwait(true);
        // A ball created only to carry this material is removed if applying fails, and the dirty
        // state recorded before the drop is restored.
        if (createdMaterialBall is not null && !result.Success)
        {
            viewModel.DiscardGeneratedBuiltInModel(
                createdMaterialBall,
                restoreDirtyState: dirtyBeforeMaterialDrop);
        }
        viewModel.StatusText = createdMaterialBall is not null && result.Success
            ? $"Added {request.DisplayName} material ball with all validated maps and POM settings."
            : result.Message;
        return true;
        }
        finally
        {
            // Runs on every exit, including exceptions and the false return. Clearing both caches
            // makes a reused data object be classified again.
            VaultDragPayloadRegistry.Release(data);
            if (data is not null)
            {
                HoverIntentCache.Remove(data);
                ExternalMaterialIntentCache.Remove(data);
            }
        }
    }

    private static bool TryGetSupportedOperation(
        IDataObject? data,
        out LocalAssetLibraryInsertOperation operation,
        out bool hasVaultIntent)
    {
        // These defaults are what callers see when the method returns false; hasVaultIntent can
        // still come back true.
        operation = LocalAssetLibraryInsertOperation.AddMediaFile;
        hasVaultIntent = false;
        if (data is null)
        {
            return false;
        }

        // ClassifyHoverIntent runs at most once per data object while its cache entry lives.
        var classification = HoverIntentCache.GetValue(
            data,
            ClassifyHoverIntent);
        hasVaultIntent = classification.HasVaultIntent;
        if (!classification.IsSupported)
        {
            return false;
        }

        operation = classification.Operation;
        return true;
    }

    private static HoverIntentClassification ClassifyHoverIntent(IDataObject data)
    {
        if (VaultDragPayloadRegistry.TryResolve(data, out var request))
        {
            // An Acquire drag with a delegate is judged only by content kind, since its file is
            // not downloaded yet. Material maps to ApplyMaterial and the other kinds map to
            // AddMediaFile.
            if (request?.Operation == LocalAssetLibraryInsertOperation.Acquire &&
                VaultDragPayloadRegistry.TryResolveAcquisition(data, out _))
            {
                var kind = request.ContentKind;
                var isSupportedKind = kind is LocalAssetLibraryContentKind.Image
                    or LocalAssetLibraryContentKind.Video
                    or LocalAssetLibraryContentKind.Audio
                    or LocalAssetLibraryContentKind.Model
                    or LocalAssetLibraryContentKind.Material;
                return new HoverIntentClassification(
                    true,
                    isSupportedKind,
                    kind == LocalAssetLibraryContentKind.Material
                        ? LocalAssetLibraryInsertOperation.ApplyMaterial
                        : LocalAssetLibraryInsertOperation.AddMediaFile);
            }
            // Any other registry entry, including a null request or an Acquire without a delegate,
            // counts as Vault intent. It is supported only if its fields pass the shape check.
            return new HoverIntentClassification(
                true,
                IsSupportedRequestShape(request),
                request?.Operation ?? LocalAssetLibraryInsertOperation.AddMediaFile);
        }

        // Without a registry entry, a Valid external URI is supported; an Invalid one reports
        // intent but is rejected.
        var externalIntent = GetExternalMaterialIntent(data);
        var supported = externalIntent.Kind == ExternalMaterialIntentKind.Valid;
        return new HoverIntentClassification(
            externalIntent.Kind != ExternalMaterialIntentKind.None,
            supported,
            LocalAssetLibraryInsertOperation.ApplyMaterial);
    }

    /// <summary>
    /// Checks request fields only and adds no file-existence test, so it suits hover
    /// classification; IsSupportedRequest adds the disk checks.
    /// </summary>
    private static bool IsSupportedRequestShape(LocalAssetLibraryInsertRequest? request)
    {
        if (request is not null &&
            request.Operation == LocalAssetLibraryInsertOperation.AddMediaFile &&
            !string.IsNullOrWhiteSpace(request.SourcePath) &&
            IsSupportedPath(request.ContentKind, request.SourcePath))
        {
            return true;
        }
        // A material request needs a Material object whose manifest path is set, along with a
        // source path.
        if (request is not null &&
            request.Operation == LocalAssetLibraryInsertOperation.ApplyMaterial &&
            request.ContentKind == LocalAssetLibraryContentKind.Material &&
            request.Material is { } readyMaterial &&
            !string.IsNullOrWhiteSpace(request.SourcePath))
        {
            return !string.IsNullOrWhiteSpace(readyMaterial.SourceManifestPath);
        }
        return false;
    }

    /// <summary>
    /// The disk-touching counterpart of the shape check, run on the thread pool by TryInsertAsync.
    /// A material's SourcePath must resolve to its own manifest file.
    /// </summary>
    private static bool IsSupportedRequest(LocalAssetLibraryInsertRequest? request)
    {
        if (request is not null &&
            request.Operation == LocalAssetLibraryInsertOperation.AddMediaFile &&
            !string.IsNullOrWhiteSpace(request.SourcePath) &&
            File.Exists(request.SourcePath) &&
            IsSupportedPath(request.ContentKind, request.SourcePath))
        {
            return true;
        }
        if (request is not null &&
            request.Operation == LocalAssetLibraryInsertOperation.ApplyMaterial &&
            request.ContentKind == LocalAssetLibraryContentKind.Material &&
            request.Material is { } readyMaterial &&
            IsMatchingMaterialManifest(request.SourcePath, readyMaterial.SourceManifestPath))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Hit-tests every board item, unlike the overload below that can take a candidate list.
    /// </summary>
    private static bool CanDropMaterial(
        MainViewModel viewModel,
        Point worldPoint)
    {
        var target = FindModelUnderPointer(viewModel, worldPoint);
        // Empty space is allowed because a material ball is created there.
        return target is null || IsEligibleMaterialTarget(viewModel, target);
    }

    private static bool CanDropMaterial(
        MainViewModel viewModel,
        Point worldPoint,
        System.Collections.Generic.IReadOnlyList<ImageItemViewModel>? materialCandidates)
    {
        var target = FindModelUnderPointer(viewModel, worldPoint, materialCandidates);
        return target is null || IsEligibleMaterialTarget(viewModel, target);
    }

    /// <summary>
    /// Vault material drags from outside the process carry no registry entry, so only
    /// recognized text/URI formats are examined here.
    /// </summary>
    private static ExternalMaterialIntent GetExternalMaterialIntent(IDataObject? data)
    {
        if (data is null)
        {
            return ExternalMaterialIntent.None;
        }
        return ExternalMaterialIntentCache.GetValue(
            data,
            ReadExternalMaterialIntent);
    }

    /// <summary>
    /// Formats are tried in order, and the first one whose text parses wins. When none parses, the
    /// result is Invalid if any format showed intent, otherwise None.
    /// </summary>
    private static ExternalMaterialIntent ReadExternalMaterialIntent(IDataObject data)
    {
        var sawIntent = false;
        foreach (var format in new[]
        {
            ExternalMaterialDataFormat,
            "text/uri-list",
            "UniformResourceLocatorW",
            "UniformResourceLocator",
            DataFormats.UnicodeText,
            DataFormats.Text
        })
        {
            try
            {
                if (!data.GetDataPresent(format))
                {
                    continue;
                }
                // Reads the format's value as text, passing the same character cap that the parser
                // enforces.
                var raw = ClipboardNativePayloadService.ReadDataAsString(
                    data.GetData(format),
                    MaximumExternalMaterialUriChars);
                if (TryParseExternalMaterialUri(raw, out var assetId, out var revision))
                {
                    return new ExternalMaterialIntent(
                        ExternalMaterialIntentKind.Valid,
                        assetId,
                        revision);
                }
                // The dedicated format counts as intent even when its text is blank or malformed.
                // Other formats count only if some record starts with the prefix.
                if (string.Equals(format, ExternalMaterialDataFormat, StringComparison.Ordinal) ||
                    ContainsExternalMaterialIntent(raw))
                {
                    sawIntent = true;
                }
            }
            catch
            {
                // A format that throws while being read is skipped, so one broken format does not
                // stop the scan. Only the dedicated format still marks intent.
                if (string.Equals(format, ExternalMaterialDataFormat, StringComparison.Ordinal))
                {
                    sawIntent = true;
                }
            }
        }
        return sawIntent ? ExternalMaterialIntent.Invalid : ExternalMaterialIntent.None;
    }

    internal static bool TryParseExternalMaterialUri(
        string? raw,
        out string assetId,
        out int revision)
    {
        assetId = string.Empty;
        revision = 0;
        // The length cap applies to the whole raw text, before it is split into records.
        if (string.IsNullOrWhiteSpace(raw) || raw.Length > MaximumExternalMaterialUriChars)
        {
            return false;
        }
        // text/uri-list and URL formats may include comments or blank records; the first valid
        // app URI among the records is used.
        foreach (var candidate in EnumerateExternalMaterialCandidates(raw))
        {
            if (TryParseExternalMaterialUriCandidate(candidate, out assetId, out revision))
            {
                return true;
            }
        }
        return false;
    }

    private static bool TryParseExternalMaterialUriCandidate(
        string candidate,
        out string assetId,
        out int revision)
    {
        assetId = string.Empty;
        revision = 0;
        // The prefix match is ordinal and therefore case-sensitive.
        if (!candidate.StartsWith(ExternalMaterialUriPrefix, StringComparison.Ordinal))
        {
            return false;
        }
        const string revisionToken = "?revision=";
        // The search starts after the prefix. A missing token (-1) and a token right after the
        // prefix (empty id) both fail the check below.
        var tokenIndex = candidate.IndexOf(revisionToken, ExternalMaterialUriPrefix.Length, StringComparison.Ordinal);
        if (tokenIndex <= ExternalMaterialUriPrefix.Length)
        {
            return false;
        }
        var candidateAssetId = candidate[ExternalMaterialUriPrefix.Length..tokenIndex];
        // The id must be 1 to 128 characters of lowercase letters, digits or hyphens; for example
        // "Oak" or "a/b" is rejected.
        if (candidateAssetId.Length < 1 ||
            candidateAssetId.Length > 128 ||
            candidateAssetId.Any(character => character is not (>= 'a' and <= 'z' or >= '0' and <= '9' or '-')))
        {
            return false;
        }
        // NumberStyles.None rejects signs, whitespace and separators, so the trailing query value
        // must be exactly one plain positive revision.
        if (!int.TryParse(
                candidate[(tokenIndex + revisionToken.Length)..],
                System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture,
                out var candidateRevision) ||
            candidateRevision < 1)
        {
            // Reached for zero, for values beyond int range, and for any trailing text such as
            // "&x=1"; "?revision=12" alone gives 12.
            return false;
        }
        assetId = candidateAssetId;
        revision = candidateRevision;
        return true;
    }

    private static bool ContainsExternalMaterialIntent(string? raw)
    {
        // Only looks for the prefix on some record, so malformed URIs still count as intent and
        // produce the Invalid message.
        return !string.IsNullOrWhiteSpace(raw) &&
               raw.Length <= MaximumExternalMaterialUriChars &&
               EnumerateExternalMaterialCandidates(raw).Any(candidate =>
                   candidate.StartsWith(ExternalMaterialUriPrefix, StringComparison.Ordinal));
    }

    private static System.Collections.Generic.IEnumerable<string> EnumerateExternalMaterialCandidates(string raw)
    {
        // NUL characters are removed before the text is split on CR and LF. Records are trimmed
        // and empty ones dropped; a leading byte-order mark is stripped and '#' comment lines are
        // skipped. For example "#note\r\n<uri>\r\n" yields one candidate.
        foreach (var segment in raw.Replace("\0", string.Empty, StringComparison.Ordinal)
                     .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var candidate = segment.TrimStart('\uFEFF');
            if (candidate.Length > 0 && candidate[0] != '#')
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Returns the highest-Z model that takes part in the canvas, whose rotated bounds contain the
    /// point, and that is effectively visible. Among equal Z values the first one found is kept,
    /// and null means no model is there.
    /// </summary>
    private static ImageItemViewModel? FindModelUnderPointer(
        MainViewModel viewModel,
        Point worldPoint,
        System.Collections.Generic.IReadOnlyList<ImageItemViewModel>? candidates = null)
    {
        var board = viewModel.Board;
        ImageItemViewModel? topModel = null;
        foreach (var item in candidates ?? board.Items)
        {
            if (item.Kind != ImageItemViewModel.BoardObjectKind.Model ||
                !item.ParticipatesInCanvas ||
                !item.RotatedWorldAabb.Contains(worldPoint) ||
                topModel is not null && item.Z <= topModel.Z)
            {
                continue;
            }
            // A hidden model is never selected by pointer position.
            if (board.IsOutlinerEffectivelyVisible(item))
            {
                topModel = item;
            }
        }
        return topModel;
    }

    /// <summary>
    /// A target must be inspectable as a model, selectable in the outliner, and not locked there.
    /// </summary>
    private static bool IsEligibleMaterialTarget(MainViewModel viewModel, ImageItemViewModel target)
    {
        return target is not null &&
               target.CanInspectModel &&
               viewModel.Board.IsOutlinerEffectivelySelectable(target) &&
               !viewModel.Board.IsOutlinerEffectivelyLocked(target);
    }

    /// <summary>
    /// The paths must match case-insensitively after full-path resolution, the manifest must have
    /// the .inrefmaterial extension, and the file must exist. Path errors and access errors give
    /// false instead of throwing.
    /// </summary>
    private static bool IsMatchingMaterialManifest(
        string? sourcePath,
        string? materialManifestPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) ||
            string.IsNullOrWhiteSpace(materialManifestPath))
        {
            return false;
        }
        try
        {
            var fullSourcePath = System.IO.Path.GetFullPath(sourcePath);
            var fullManifestPath = System.IO.Path.GetFullPath(materialManifestPath);
            // GetFullPath also canonicalizes the dragged path, so relative, mixed-separator, and
            // otherwise equivalent spellings of the registered .inrefmaterial are accepted.
            return string.Equals(fullSourcePath, fullManifestPath, StringComparison.OrdinalIgnoreCase) &&
                   string.Equals(
                       System.IO.Path.GetExtension(fullManifestPath),
                       ".inrefmaterial",
                       StringComparison.OrdinalIgnoreCase) &&
                   File.Exists(fullManifestPath);
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                         IOException or
                         NotSupportedException or
                         UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only an existing PNG file qualifies as a board-ready preview.
    /// </summary>
    private static bool IsBoardReadyMaterialPreviewPath(string? path) =>
        !string.IsNullOrWhiteSpace(path) &&
        string.Equals(
            Path.GetExtension(path),
            ".png",
            StringComparison.OrdinalIgnoreCase) &&
        File.Exists(path);

    /// <summary>
    /// Material and any other kind return false; materials are validated through the manifest check
    /// instead.
    /// </summary>
    private static bool IsSupportedPath(LocalAssetLibraryContentKind kind, string path) => kind switch
    {
        LocalAssetLibraryContentKind.Image => MainViewModel.IsSupportedImagePath(path),
        LocalAssetLibraryContentKind.Video => MainViewModel.IsSupportedVideoPath(path),
        LocalAssetLibraryContentKind.Model => MainViewModel.IsSupportedModelPath(path),
        LocalAssetLibraryContentKind.Audio => MainViewModel.IsSupportedAudioPath(path),
        _ => false
    };
}
