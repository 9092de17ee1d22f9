/*
 * Carries asset-library requests from the Vault onto the editor's active board by calling into
 * MainViewModel. CanHandle judges a request from its operation and the current board state, and
 * InsertAsync repeats that check before dispatching to the view model. Materials take two steps:
 * PrepareMaterialAsync, then ApplyPreparedMaterialAsync, which re-checks the target after the
 * awaited preparation. Every placement reads the point from the supplied callback at the time of
 * the call.
 */
using System.Windows;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.ViewModels;

namespace InRef.Services.AssetLibrary;

/// <summary>
/// Joins the Vault to the active board of the editor: media files are added at the placement
/// point, fonts go to the selected text items, brushes become the raster brush, materials go onto
/// the selected 3D model, board packages and asset packs are appended, and linked folders are
/// linked, refreshed and packed. The placement point is read at each call, so it follows the view.
/// </summary>
internal sealed class CurrentBoardAssetLibraryBridge : ILocalAssetLibraryBoardBridge, IAssetPackBoardBridge, ILinkedFolderBoardBridge
{
    /// <summary>
    /// All board reads and edits go through this view model. The bridge holds no board state
    /// besides these two fields.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Returns the world-space point where new content lands. It is invoked per operation and never
    /// cached.
    /// </summary>
    private readonly Func<Point> _placementWorldPoint;

    public CurrentBoardAssetLibraryBridge(MainViewModel viewModel, Func<Point> placementWorldPoint)
    {
        _viewModel = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _placementWorldPoint = placementWorldPoint ?? throw new ArgumentNullException(nameof(placementWorldPoint));
    }

    /// <summary>A Vault material whose maps were imported and whose PBR material was built.</summary>
    internal sealed record PreparedMaterial(
        LocalAssetMaterial Material,
        ModelMaterialSettings Settings,
        Model3DPbrMaterialResult PbrMaterial);

    public bool CanLinkFolders => _viewModel.HasOpenBoards;

    /// <summary>
    /// This is false without an open board, even when the view model reports linked folders.
    /// </summary>
    public bool HasLinkedFolders => _viewModel.HasOpenBoards && _viewModel.HasLinkedFolders;

    /// <summary>
    /// Returns false for a null request or when no board is open. A media file must be an image,
    /// video, audio or model file that exists on disk. A font needs a non-blank family name and at
    /// least one selected text, shape or table item. A material needs the board's SelectedItem to
    /// be a 3D model, and a board package needs an existing file. Any other operation is refused.
    /// </summary>
    public bool CanHandle(LocalAssetLibraryInsertRequest request)
    {
        if (request is null || !_viewModel.HasOpenBoards) return false;
        return request.Operation switch
        {
            LocalAssetLibraryInsertOperation.AddMediaFile =>
                request.ContentKind is LocalAssetLibraryContentKind.Image or LocalAssetLibraryContentKind.Video
                    or LocalAssetLibraryContentKind.Audio or LocalAssetLibraryContentKind.Model
                && File.Exists(request.SourcePath),
            LocalAssetLibraryInsertOperation.ApplyFont =>
                !string.IsNullOrWhiteSpace(request.FontFamilyName) && SelectedTextItems().Any(),
            LocalAssetLibraryInsertOperation.ApplyBrush => request.BrushPreset is not null,
            LocalAssetLibraryInsertOperation.ApplyMaterial =>
                request.Material is not null && _viewModel.Board.SelectedItem is { Kind: ImageItemViewModel.BoardObjectKind.Model },
            LocalAssetLibraryInsertOperation.AppendBoardPackage => File.Exists(request.SourcePath),
            _ => false
        };
    }

    public async Task<LocalAssetLibraryInsertResult> InsertAsync(
        LocalAssetLibraryInsertRequest request,
        CancellationToken cancellationToken = default)
    {
        // CanHandle is repeated here, so a request whose board state changed since the caller
        // checked gets a rejection message and never reaches the view model.
        if (!CanHandle(request))
            return LocalAssetLibraryInsertResult.Rejected("Open a board and select a matching item to use this asset.");
        // The point is read once, so every branch of this call uses the same point.
        Point point = _placementWorldPoint();
        // A blank DisplayName falls back to the source file name without its extension; for
        // example, a source file named oak.png gives oak.
        string name = string.IsNullOrWhiteSpace(request.DisplayName) ? Path.GetFileNameWithoutExtension(request.SourcePath) : request.DisplayName;
        switch (request.Operation)
        {
            case LocalAssetLibraryInsertOperation.AddMediaFile:
                switch (request.ContentKind)
                {
                    case LocalAssetLibraryContentKind.Image:
                        _viewModel.AddImage(request.SourcePath, point, name);
                        break;
                    case LocalAssetLibraryContentKind.Video:
                        _viewModel.AddVideo(request.SourcePath, point);
                        break;
                    case LocalAssetLibraryContentKind.Audio:
                        // Music and SoundEffect map to board roles, and any other audio role
                        // passes null.
                        _viewModel.AddAudio(request.SourcePath, point, request.AudioRole switch
                        {
                            LocalAssetLibraryAudioRole.Music => AudioBoardRole.Music,
                            LocalAssetLibraryAudioRole.SoundEffect => AudioBoardRole.SoundEffect,
                            _ => null
                        });
                        break;
                    // Only Model reaches this branch, since CanHandle admits just the four media
                    // kinds. ConfigureAwait(true) resumes on the captured context, so the code
                    // that follows runs where the call started.
                    default:
                        await _viewModel.AddModelAsync(request.SourcePath, point, cancellationToken).ConfigureAwait(true);
                        break;
                }
                return LocalAssetLibraryInsertResult.Completed($"Added {name} to the board.");

            case LocalAssetLibraryInsertOperation.ApplyFont:
                // Counts the edited items for the message: 1 gives "1 item" and 3 gives "3 items".
                int changed = 0;
                foreach (ImageItemViewModel item in SelectedTextItems())
                {
                    item.TextFontFamilyName = request.FontFamilyName;
                    // A blank font source path is stored as null rather than as an empty string.
                    item.TextFontSourcePath = string.IsNullOrWhiteSpace(request.FontSourcePath) ? null : request.FontSourcePath;
                    changed++;
                }
                // The board is marked dirty once after the loop, not once per item.
                _viewModel.Board.MarkDirtyAndEdited();
                return LocalAssetLibraryInsertResult.Completed($"Applied {request.FontFamilyName} to {changed:N0} item{(changed == 1 ? string.Empty : "s")}.");

            case LocalAssetLibraryInsertOperation.ApplyBrush:
                // A false return from the view model becomes a rejection that names the asset.
                return _viewModel.ApplyRasterBrushPreset(request.BrushPreset, request.ProviderId, request.AssetId, request.SourcePath, persistSelection: true)
                    ? LocalAssetLibraryInsertResult.Completed($"{name} is the active brush.")
                    : LocalAssetLibraryInsertResult.Rejected($"{name} could not be used as a brush.");

            case LocalAssetLibraryInsertOperation.ApplyMaterial:
                // The target is captured before the awaited preparation.
                // ApplyPreparedMaterialAsync re-checks it, because the selection or the board can
                // change while the maps are imported.
                ImageItemViewModel target = _viewModel.Board.SelectedItem;
                PreparedMaterial prepared = await PrepareMaterialAsync(request, request.Material, cancellationToken).ConfigureAwait(true);
                return await ApplyPreparedMaterialAsync(request, target, prepared, cancellationToken).ConfigureAwait(true);

            // After CanHandle, only AppendBoardPackage reaches this branch. The view model's
            // message is passed through on both success and failure.
            default:
                BoardPackageAppendResult appended = await _viewModel
                    .AppendBoardFromPackageAsync(request.SourcePath, point, cancellationToken).ConfigureAwait(true);
                return appended.Success
                    ? LocalAssetLibraryInsertResult.Completed(appended.Message)
                    : LocalAssetLibraryInsertResult.Rejected(appended.Message);
        }
    }

    /// <summary>
    /// Imports the material's maps and builds its PBR material off the UI thread. A material the
    /// caller has already validated is used as it is.
    /// </summary>
    internal async Task<PreparedMaterial> PrepareMaterialAsync(
        LocalAssetLibraryInsertRequest request,
        LocalAssetMaterial? alreadyValidatedMaterial,
        CancellationToken cancellationToken = default)
    {
        // Prefers the material the caller already validated, then request.Material. With neither,
        // it throws InvalidOperationException before any work starts.
        LocalAssetMaterial material = alreadyValidatedMaterial ?? request.Material
            ?? throw new InvalidOperationException("The Vault material has no validated maps.");
        ModelMaterialSettings source = material.Settings.Clone();
        source.SourceAssetId = request.AssetId;
        // A negative revision is clamped, so -1 is stored as 0.
        source.SourceAssetRevision = Math.Max(0, request.AssetRevision);
        source.SourceProviderId = request.ProviderId;
        // Map import runs on a thread-pool thread, and the token only keeps it from starting. The
        // PBR build then works from the imported settings, not from the Vault material's own
        // settings.
        ModelMaterialSettings imported = await Task.Run(() => _viewModel.PrepareModelMaterial(source), cancellationToken).ConfigureAwait(true);
        Model3DPbrMaterialResult pbr = await Model3DPbrMaterialPipeline.PrepareMaterialAsync(imported, cancellationToken).ConfigureAwait(true);
        return new PreparedMaterial(material, imported, pbr);
    }

    internal async Task<LocalAssetLibraryInsertResult> ApplyPreparedMaterialAsync(
        LocalAssetLibraryInsertRequest request,
        ImageItemViewModel? target,
        PreparedMaterial prepared,
        CancellationToken cancellationToken = default)
    {
        // Rejects a null target, an item that is not a model, and a model that is no longer among
        // the board's items.
        if (target is not { Kind: ImageItemViewModel.BoardObjectKind.Model } || !_viewModel.Board.Items.Contains(target))
            return LocalAssetLibraryInsertResult.Rejected("Select a 3D model on the board to apply this material.");
        bool applied = await _viewModel.ApplyPreparedBoardModelMaterialAsync(
            target, prepared.Settings, prepared.PbrMaterial, cancellationToken).ConfigureAwait(true);
        // The fallback here is the material title, not the file name that InsertAsync uses.
        string name = string.IsNullOrWhiteSpace(request.DisplayName) ? prepared.Material.Title : request.DisplayName;
        return applied
            ? LocalAssetLibraryInsertResult.Completed($"Applied {name} to {target.Name}.")
            : LocalAssetLibraryInsertResult.Rejected($"{name} could not be applied to {target.Name}.");
    }

    public bool CanAppendPack(AssetPackAppendRequest request) =>
        _viewModel.HasOpenBoards && _viewModel.CanAppendAssetPack(request);

    /// <summary>
    /// Uses the caller's placement when one is given. Otherwise the pack is centred on the current
    /// placement point, which is read in either case.
    /// </summary>
    public Task<AssetPackAppendResult> AppendPackAsync(
        AssetPackAppendRequest request,
        AssetPackPlacementRequest? placement = null,
        CancellationToken cancellationToken = default)
    {
        Point point = _placementWorldPoint();
        return _viewModel.AppendAssetPackAsync(
            request,
            placement ?? new AssetPackPlacementRequest { CenterWorldX = point.X, CenterWorldY = point.Y },
            cancellationToken);
    }

    public Task<LinkedFolderOperationResult> LinkFoldersAsync(
        LinkedFolderRequest request,
        CancellationToken cancellationToken = default) =>
        _viewModel.LinkFoldersToBoardAsync(request, _placementWorldPoint(), cancellationToken);

    public Task<LinkedFolderOperationResult> RefreshLinkedFoldersAsync(CancellationToken cancellationToken = default) =>
        _viewModel.RefreshLinkedFoldersAsync(cancellationToken);

    public Task<LinkedFolderOperationResult> PackLinkedFoldersAsync(CancellationToken cancellationToken = default) =>
        _viewModel.PackLinkedFoldersIntoBoardAsync(cancellationToken);

    /// <summary>
    /// Picks the kinds a font can be applied to. CanHandle and the font branch share this filter,
    /// so they always agree on which items are targets.
    /// </summary>
    private IEnumerable<ImageItemViewModel> SelectedTextItems() =>
        _viewModel.Board.SelectedItems.Where(item => item.Kind is ImageItemViewModel.BoardObjectKind.Text
            or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table);
}
