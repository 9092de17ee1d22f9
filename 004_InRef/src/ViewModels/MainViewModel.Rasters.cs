/*
 * Restores 3D model items from saved board data, materializes their packed preview assets, adds
 * embedded videos from URLs and checks board item creation against the licensing gate. Model
 * restoration fills defaults for missing view values, restores packed material texture paths and
 * prefers a packed model record and its preview over a loose preview path. Creation checks count
 * the open board's items, or zero when no board is open. The first allowed creation opens a new
 * board tab, which ClosePristineProvisionalBoard closes again only when nothing about it has
 * changed.
 */
using System.IO;
using System.Security.Cryptography;
using InRef.Services.AssetLibrary;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.AssetLibrary;
using InRef.Services;
using InRef.Models.Licensing;
using InRef.Services.Licensing;
using InRef.Models.Assets;
using static InRef.Models.BoardDocument;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Rebinds persisted 3D sidecar data after preview restoration.  Asset
        /// identities take precedence when present so a package contribution
        /// preview is used instead of the user's last loose asset path.
        /// </summary>
        private void ApplyModelDtoToItem(BoardItemDto dto, ImageItemViewModel item, string packagePath, string boardDir, IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
        {
            // Only model items are restored here; a null dto or item is ignored.
            if (dto is null || item is null || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
                return;

            // Each missing view value gets a fixed default, so older data without these fields
            // still opens with a usable camera and lighting.
            item.ModelYawDegrees = dto.ModelYawDegrees ?? 28d;
            item.ModelPitchDegrees = dto.ModelPitchDegrees ?? -18d;
            item.ModelZoom = dto.ModelZoom ?? 1d;
            item.ModelThreePointLightingEnabled = dto.ModelThreePointLightingEnabled ?? true;
            item.ModelOrbitLightEnabled = dto.ModelOrbitLightEnabled ?? false;
            item.ModelOrbitLightAngleDegrees = dto.ModelOrbitLightAngleDegrees ?? 0d;
            item.ModelKeepInFrameEnabled = dto.ModelKeepInFrameEnabled ?? true;
            // Only render-mode values 0 to 3 map to an enum member; anything else, including a
            // missing value, becomes Lit.
            item.ModelRenderMode = (dto.ModelRenderMode is >= 0 and <= 3)
                ? (Model3DRenderMode)dto.ModelRenderMode.Value
                : Model3DRenderMode.Lit;

            // Missing material becomes default settings; packed texture paths are restored only
            // when the material uses packed maps and the package has records.
            ModelMaterialSettings material = dto.ModelMaterial?.Clone() ?? new ModelMaterialSettings();
            if (material.HasAnyPackedMap && packedAssetsById.Count > 0)
                _packedModelImportService.RestoreMaterialTexturePaths(material, packagePath, packedAssetsById);
            item.ModelMaterial = material;

            if (dto.PackedMedia is not null
                && !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId)
                && packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId, out PackedAssetRecord? record))
            {
                PackedAssetRecord? preview = null;
                // The dto's preview id wins over the one stored on the packed record.
                string previewAssetId = dto.PackedMedia.PreviewAssetId ?? record.PreviewAssetId;
                if (!string.IsNullOrWhiteSpace(previewAssetId))
                    packedAssetsById.TryGetValue(previewAssetId, out preview);
                string resolvedPath = string.Empty;
                if (preview is not null)
                {
                    // A failed preview materialization leaves the preview path empty rather than
                    // aborting the restore.
                    try { resolvedPath = MaterializeRestoredModelAsset(packagePath, preview); }
                    catch { /* The board can still open the authored model. */ }
                }
                item.PackedPackagePath = packagePath;
                item.ConfigurePackedModel(record.PackedAssetId, previewAssetId, record.OriginalName, record.MimeType, record.Extension, record.ContentHash, null, item.Path, resolvedPath);
                item.ModelPreviewPath = resolvedPath;
                _packedModelImportService.RememberPackageMaterialTextureSources(item, packagePath, packedAssetsById);
            }
            else
            {
                // Without a matching packed record, the stored preview path is resolved against
                // the board folder.
                item.ModelPreviewPath = ResolvePath(dto.ModelPreviewPath ?? string.Empty, boardDir);
            }
        }

        private string MaterializeRestoredModelAsset(string packagePath, PackedAssetRecord asset)
        {
            byte[]? transient = asset.TransientEncodedBytes;
            // Assets carrying non-empty in-memory bytes are written from memory; otherwise the
            // asset is extracted from the package into the cache.
            if (transient is { Length: > 0 })
                return MaterializeTransientPackedAsset(asset);
            return _packedModelImportService.MaterializeAssetToCache(packagePath, asset);
        }

        private bool TryAddVideoFromUrl(string url, Point anchorWorld)
        {
            // An unparseable URL returns false before any limit check or board creation.
            if (!VideoUrlParser.TryParse(url, out VideoSourceDescriptor source))
                return false;

            if (!EnsureCanCreateBoardItems(1, "add a video")) return false;

            ImageItemViewModel video = AddVideoFromParsedSource(source, anchorWorld);
            string message = $"Embedded {video.VideoProviderLabel} video · double-click to play";
            StatusText = message;
            ShowTransientStatus(message, 2200);
            return true;
        }



        /// <summary>
        /// Requires an open board, whereas CanStartBoardItemCreation evaluates with zero items and
        /// can allow creation when no board exists yet.
        /// </summary>
        public bool CanCreateBoardItems(int requestedCount = 1)
            => HasOpenBoards && CanStartBoardItemCreation(requestedCount);
        public bool CanStartBoardItemCreation(int requestedCount = 1)
            => InRef.Services.Licensing.LicensingFeatureGateService.EvaluateBoardItemCreation(
                HasOpenBoards ? Board.Items.Count : 0,
                requestedCount).Allowed;
        internal bool EnsureCanCreateBoardItems(int requestedCount, string actionName)
        {
            FeatureGateDecision decision = LicensingFeatureGateService.EvaluateBoardItemCreation(
                HasOpenBoards ? Board.Items.Count : 0,
                requestedCount);
            // On denial, the limit message goes to the status bar and a toast, and false is
            // returned.
            if (!decision.Allowed)
            {
                string message = LicensingFeatureGateService.BuildBoardItemLimitMessage(decision, actionName);
                StatusText = message;
                ShowTransientStatus(message, 3600, showToast: true);
                return false;
            }

            // Starting a project is free.  Creating any actual board object
            // is the first durable action, so materialize one lazily here.
            if (!HasOpenBoards)
                NewBoardTabCommand.Execute(null);

            // False if opening the new tab did not produce an open board.
            return HasOpenBoards;
        }

        /// <summary>
        /// Validates creation while remembering whether this call is the first
        /// durable user action and therefore owns a newly materialized empty
        /// board tab.
        /// </summary>
        internal bool EnsureCanCreateBoardItems(int requestedCount, string actionName, out BoardTabViewModel? provisionalTab)
        {
            // Captured before the check, because the check itself may open the first board.
            bool hadOpenBoards = HasOpenBoards;
            provisionalTab = null;
            if (!EnsureCanCreateBoardItems(requestedCount, actionName))
                return false;
            // The tab is reported as provisional only when this call created it.
            if (!hadOpenBoards)
                provisionalTab = ActiveBoardTab;
            return true;
        }

        internal void ClosePristineProvisionalBoard(BoardTabViewModel? tab, string originalTitle)
        {
            // Any content, unsaved change, file path, pin, rename in progress or changed title
            // makes the tab worth keeping.
            if (tab is null
                || !BoardTabs.Contains(tab)
                || tab.Board.Items.Count != 0
                || tab.Board.Links.Count != 0
                || tab.Board.FeedbackNotes.Count != 0
                || tab.Board.IsDirty
                || tab.Board.FilePath is not null
                || tab.IsPinned
                || tab.IsRenaming
                || !string.Equals(tab.Title, originalTitle, StringComparison.Ordinal))
                return;

            // Closing may rewrite the status, so the earlier text is restored, but only when the
            // tab actually closed.
            string protectedStatus = StatusText;
            CloseBoardTabCommand.Execute(tab);
            if (!BoardTabs.Contains(tab))
                StatusText = protectedStatus;
        }

    }
}
