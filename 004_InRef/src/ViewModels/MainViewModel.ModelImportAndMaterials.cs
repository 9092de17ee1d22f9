/*
 * Drives the model card shown in the 3D view: view-setting toggles, swapping the mesh for a file
 * or a built-in primitive, applying and saving materials, and importing meshes onto boards. Each
 * async path first records the item, board and relevant state. It then renders and packs off the
 * UI thread and checks that the record still matches before changing anything. When the result is
 * stale, the files it generated are deleted and the call returns false or throws. Revision
 * counters and BoardCanvasInvalidateRequested tell the view to refresh. Mesh import runs under a
 * single generation-numbered placement intent that replaces any earlier one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using InRef.Foundation;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Set by ApplyPreparedModelMaterial. It is null when a material was applied without a
        /// prepared PBR result.
        /// </summary>
        internal Services.Model3DPbrMaterialResult? ActiveModelPreparedPbrMaterial => _activeModelPreparedPbrMaterial;
        /// <summary>
        /// Rises by one for each toggle that actually changes a value, so a listener can compare it
        /// with the last value it saw.
        /// </summary>
        public int ActiveModelViewSettingsRevision => _activeModelViewSettingsRevision;

        // 3D view lighting toggles.
        public void SetActiveModelThreePointLighting(bool enabled)
        {
            // No active model, or the value is already set: return before the revision bump and
            // redraw, so a repeated toggle costs nothing.
            if (ActiveModelItem == null || ActiveModelItem.ModelThreePointLightingEnabled == enabled) return;
            ActiveModelItem.ModelThreePointLightingEnabled = enabled;
            NotifyActiveModelViewSettingsChanged();
        }

        public void SetActiveModelOrbitLight(bool enabled)
        {
            // Same no-op guard as the lighting toggle, so NotifyActiveModelViewSettingsChanged
            // runs only on a real change.
            if (ActiveModelItem == null || ActiveModelItem.ModelOrbitLightEnabled == enabled) return;
            ActiveModelItem.ModelOrbitLightEnabled = enabled;
            NotifyActiveModelViewSettingsChanged();
        }

        public void SetActiveModelKeepInFrame(bool enabled)
        {
            // Same no-op guard; only a real change reaches the revision bump below.
            if (ActiveModelItem == null || ActiveModelItem.ModelKeepInFrameEnabled == enabled) return;
            ActiveModelItem.ModelKeepInFrameEnabled = enabled;
            NotifyActiveModelViewSettingsChanged();
        }

        /// <summary>
        /// The toggles change plain properties on the item, so this shared step is what tells
        /// bindings and the canvas to update.
        /// </summary>
        private void NotifyActiveModelViewSettingsChanged()
        {
            // Incremented before Raise, so handlers reading ActiveModelViewSettingsRevision see
            // the new value.
            _activeModelViewSettingsRevision++;
            Raise(nameof(ActiveModelViewSettingsRevision));
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        }

        // Reset view / close panel commands: routed through events so the view can handle the
        // live viewport + panel state.
        public void RequestResetActiveModelView()
        {
            // Only an event; if nothing subscribes, the reset does nothing.
            ModelInspectionResetRequested?.Invoke(this, EventArgs.Empty);
        }

        public void RequestCloseActiveModelInspection()
        {
            // With no view handling close, inspection is stopped directly, so the command still
            // has an effect.
            if (ModelInspectionCloseRequested is null)
                StopActiveModelInspection();
            else
                ModelInspectionCloseRequested.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Shares the extension check with the preview service, so import and replace accept the
        /// same formats.
        /// </summary>
        public static bool IsSupportedModelPath(string path) => Services.Model3DPreviewService.IsSupportedPath(path);

        /// <summary>
        /// Writes the primitive as an OBJ under a unique name in the imports folder, then reuses
        /// the file-based replace path. The active item is recorded before the write awaits.
        /// </summary>
        public async Task<bool> ReplaceActiveModelWithBuiltInAsync(Services.BuiltInModelPrimitive primitive, CancellationToken cancellationToken = default)
        {
            var expectedItem = ActiveModelItem;
            var name = Services.BuiltInModelPrimitiveService.GetDisplayName(primitive);
            var sourcePath = UniquePath(GetImportsDir(), name, ".obj");
            await Task.Run(() => Services.BuiltInModelPrimitiveService.WriteObj(primitive, sourcePath), cancellationToken).ConfigureAwait(true);
            // The user switched models during the write. Delete the new OBJ and leave both items
            // untouched.
            if (!ReferenceEquals(ActiveModelItem, expectedItem))
            {
                TryDeleteModelSource(sourcePath);
                return false;
            }
            return await ReplaceActiveModelSourceAsync(sourcePath, name, cancellationToken).ConfigureAwait(true);
        }

        public async Task<bool> ChooseAndReplaceActiveModelAsync(CancellationToken cancellationToken = default)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Services.Model3DPreviewService.ImportDialogFilter,
                Multiselect = false,
                CheckFileExists = true,
                Title = "Choose Mesh"
            };
            // Cancelling the dialog returns false without touching the model. The file name
            // without its extension becomes the display name.
            return dialog.ShowDialog() == true &&
                await ReplaceActiveModelSourceAsync(dialog.FileName, Path.GetFileNameWithoutExtension(dialog.FileName), cancellationToken).ConfigureAwait(true);
        }

        /// <summary>
        /// Renders a preview of the new mesh using the item's current angles, zoom, material,
        /// lighting and render mode, at the item's pixel size. It then decodes the preview,
        /// confirms nothing moved, swaps the source and packs it. It returns true only when the
        /// swap is committed.
        /// </summary>
        private async Task<bool> ReplaceActiveModelSourceAsync(string sourcePath, string displayName, CancellationToken cancellationToken)
        {
            var item = ActiveModelItem;
            if (item == null || !Services.Model3DPreviewService.IsSupportedPath(sourcePath) || !File.Exists(sourcePath)) return false;
            // Recorded so a source change made by anything else during the render makes this
            // result stale.
            var originalSource = item.GetPreferredModelSource();
            var destinationBoard = Board;
            // The preview name comes from the display name, and UniquePath keeps it from
            // overwriting an existing preview.
            var previewPath = UniquePath(GetImportsDir(), "ModelPreview_" + displayName, ".png");
            try
            {
                await _model3DPreviewService.CreatePreviewFileAsync(
                    sourcePath, previewPath, item.ModelYawDegrees, item.ModelPitchDegrees, item.ModelZoom,
                    item.PixelWidth, item.PixelHeight, cancellationToken, item.ModelMaterial,
                    item.ModelThreePointLightingEnabled, item.ModelKeepInFrameEnabled,
                    item.ModelOrbitLightAngleDegrees, item.ModelRenderMode).ConfigureAwait(true);
                // Reading and decoding run on the thread pool. ConfigureAwait(true) brings the
                // item changes below back to the calling context.
                var preview = await Task.Run(() => DecodeModelPreview(File.ReadAllBytes(previewPath)), cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                // Stale if the active model, the board or the model's source changed while
                // rendering. The new preview is deleted and the item is left alone.
                if (!ReferenceEquals(ActiveModelItem, item) || !ReferenceEquals(Board, destinationBoard) ||
                    item.GetPreferredModelSource() != originalSource)
                {
                    TryDeleteModelPreview(previewPath);
                    return false;
                }

                // Every field the commit below can change is recorded, so a failure in packing can
                // restore the item exactly.
                var previousPackedAssetId = item.PackedAssetId;
                var previousPackedPreviewAssetId = item.PackedPreviewAssetId;
                var previousPath = item.Path;
                var previousPackagePath = item.PackedPackagePath;
                var previousMaterializedPath = item.PackedModelMaterializedPath;
                var previousPreviewPath = item.ModelPreviewPath;
                var previousPreviewBitmap = item.ModelPreviewBitmapOverride;
                var previousName = item.Name;
                try
                {
                    // Fresh ids ("N" gives 32 hex digits with no hyphens) keep the new mesh and
                    // preview from reusing the old packed asset entries.
                    item.PackedAssetId = Guid.NewGuid().ToString("N");
                    item.PackedPreviewAssetId = Guid.NewGuid().ToString("N");
                    item.ReplaceModelSource(sourcePath);
                    item.ModelPreviewPath = previewPath;
                    item.ModelPreviewBitmapOverride = preview;
                    item.Name = displayName;
                    // Runs after the new name is set, against the board recorded at the start.
                    destinationBoard.EnsureGeneratedSceneItemName(item);
                    // Packing runs last inside the try, so its failure or cancellation restores
                    // all recorded fields before the exception is rethrown.
                    await _packedModelImportService.InitializePackedModelAsync(item, sourcePath, previewPath, cancellationToken).ConfigureAwait(true);
                }
                catch
                {
                    item.PackedAssetId = previousPackedAssetId;
                    item.PackedPreviewAssetId = previousPackedPreviewAssetId;
                    item.ReplaceModelSource(previousPath);
                    item.PackedPackagePath = previousPackagePath;
                    item.PackedModelMaterializedPath = previousMaterializedPath;
                    item.ModelPreviewPath = previousPreviewPath;
                    item.ModelPreviewBitmapOverride = previousPreviewBitmap;
                    item.Name = previousName;
                    throw;
                }
                // Reached only after packing succeeds. Marking the board, raising ActiveModelItem
                // and redrawing let bindings reread the swapped item.
                destinationBoard.MarkDirtyAndEdited();
                Raise(nameof(ActiveModelItem));
                BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
                ShowTransientStatus($"Mesh changed to {displayName}.");
                return true;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The filter lets cancellation reach the caller. Any other failure, including a
                // restored packing failure, is logged and shown as status, and the call returns
                // false.
                Services.AppLog.Warn("ModelMesh", $"Could not replace the active mesh with '{sourcePath}'.", ex);
                ShowTransientStatus("Could not change the mesh: " + ex.Message, 3400, true);
                return false;
            }
        }

        // Saved model-material library; materials apply to the model open in the 3D view only.
        public IReadOnlyList<ModelMaterialSettings> GetSavedModelMaterials() => _modelMaterialLibrary.Load();

        /// <summary>
        /// Imports the material's texture maps first. If that throws, the failure is logged and
        /// reported and the current material stays as it is.
        /// </summary>
        public void ApplyActiveModelMaterial(ModelMaterialSettings settings)
        {
            var item = ActiveModelItem;
            if (item is null || settings == null) return;
            ModelMaterialSettings imported;
            try
            {
                imported = PrepareModelMaterial(settings);
            }
            catch (Exception ex)
            {
                Services.AppLog.Warn("ModelMaterial", "Could not import the selected texture map.", ex);
                ShowTransientStatus("Could not use that texture map: " + ex.Message, 3600, true);
                return;
            }
            // Uses the item read above; the boolean result is not needed on this synchronous path.
            ApplyPreparedModelMaterial(item, imported);
        }

        /// <summary>
        /// Converts a material's map references through the packed import service. The same path is
        /// used for saving.
        /// </summary>
        internal ModelMaterialSettings PrepareModelMaterial(ModelMaterialSettings settings) => _packedModelImportService.ImportMaterialMaps(settings);

        /// <summary>
        /// Applies to the active model only. A null argument, or an item that is no longer active,
        /// returns false with no side effects.
        /// </summary>
        internal bool ApplyPreparedModelMaterial(ImageItemViewModel expectedItem, ModelMaterialSettings imported,
            Model3DPbrMaterialResult? preparedPbrMaterial = null)
        {
            if (expectedItem is null || imported is null || !ReferenceEquals(ActiveModelItem, expectedItem)) return false;
            // This writes the flag onto the passed instance, not a copy, so the caller's object
            // changes too.
            imported.IsMaterialAssetSpecimen = expectedItem.IsMaterialAsset;
            // Passing null clears any PBR result stored by an earlier call.
            _activeModelPreparedPbrMaterial = preparedPbrMaterial;
            _packedModelImportService.RememberPreparedMaterialTextureSources(expectedItem, imported);
            expectedItem.ModelMaterial = imported;
            // The material revision lets the view notice a new material even when it was assigned
            // to the same item.
            _activeModelMaterialRevision++;
            Raise(nameof(ActiveModelMaterialRevision));
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
            return true;
        }

        /// <summary>
        /// Applies a material to a model card that is not open in the 3D view. It re-renders the
        /// card preview with the new material and commits only if nothing about the card changed
        /// meanwhile. If the item is the active model, it goes straight to the immediate path.
        /// </summary>
        internal async Task<bool> ApplyPreparedBoardModelMaterialAsync(
            ImageItemViewModel item,
            ModelMaterialSettings imported,
            Model3DPbrMaterialResult preparedPbrMaterial,
            CancellationToken cancellationToken = default)
        {
            // Checked before any state is recorded, so an already-cancelled call changes nothing.
            cancellationToken.ThrowIfCancellationRequested();
            if (ReferenceEquals(ActiveModelItem, item))
                return ApplyPreparedModelMaterial(item, imported, preparedPbrMaterial);

            var destinationBoard = Board;
            // Only model items on the current board that the outliner does not lock can be changed
            // here.
            if (!destinationBoard.Items.Contains(item) || destinationBoard.IsOutlinerEffectivelyLocked(item) || item.Kind != ImageItemViewModel.BoardObjectKind.Model)
                return false;

            // A new token per call, stored under the item id. A later call for the same item
            // replaces it, so this call's validity check fails and the newest request wins.
            var generation = new object();
            _pendingBoardModelMaterials[item.Id] = generation;
            // These recorded values are compared again in the validity predicate once rendering
            // ends.
            var previousMaterial = item.ModelMaterial;
            var previousPreview = item.ModelPreviewPath;
            // Prefers the materialized packed file when set. The same rule is repeated in the
            // predicate so both sides compare like for like.
            var source = !string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
                ? item.PackedModelMaterializedPath
                : item.GetPreferredModelSource();
            var yaw = item.ModelYawDegrees;
            var pitch = item.ModelPitchDegrees;
            var zoom = item.ModelZoom;
            var lightAngle = item.ModelOrbitLightAngleDegrees;
            var lighting = item.ModelThreePointLightingEnabled;
            var keepInFrame = item.ModelKeepInFrameEnabled;
            var renderMode = item.ModelRenderMode;
            // Rendering and commit both use this clone, so later edits to the caller's object
            // cannot change the result. Only the clone gets the specimen flag.
            var material = imported.Clone();
            material.IsMaterialAssetSpecimen = item.IsMaterialAsset;

            try
            {
                // Hands RefreshModelPreviewCoreAsync a render callback that writes to a temporary
                // path, the item name (or "Model" when blank), a predicate and a commit action.
                // The predicate re-checks the generation, board, lock state, active item,
                // material, preview path, source and every view setting.
                return await RefreshModelPreviewCoreAsync(
                    item,
                    string.IsNullOrWhiteSpace(item.Name) ? "Model" : item.Name,
                    temporaryPath => _model3DPreviewService.CreatePreparedPreviewFileAsync(
                        source,
                        temporaryPath,
                        yaw,
                        pitch,
                        zoom,
                        item.PixelWidth,
                        item.PixelHeight,
                        cancellationToken,
                        material,
                        lighting,
                        keepInFrame,
                        lightAngle,
                        renderMode,
                        preparedPbrMaterial),
                    cancellationToken,
                    () => _pendingBoardModelMaterials.TryGetValue(item.Id, out var pending)
                        && ReferenceEquals(pending, generation)
                        && ReferenceEquals(Board, destinationBoard)
                        && destinationBoard.Items.Contains(item)
                        && !destinationBoard.IsOutlinerEffectivelyLocked(item)
                        && !ReferenceEquals(ActiveModelItem, item)
                        && ReferenceEquals(item.ModelMaterial, previousMaterial)
                        && item.ModelPreviewPath == previousPreview
                        && (string.IsNullOrWhiteSpace(item.PackedModelMaterializedPath)
                            ? item.GetPreferredModelSource()
                            : item.PackedModelMaterializedPath) == source
                        && item.ModelYawDegrees == yaw
                        && item.ModelPitchDegrees == pitch
                        && item.ModelZoom == zoom
                        && item.ModelOrbitLightAngleDegrees == lightAngle
                        && item.ModelThreePointLightingEnabled == lighting
                        && item.ModelKeepInFrameEnabled == keepInFrame
                        && item.ModelRenderMode == renderMode,
                    () =>
                    {
                        // The commit records texture sources from the caller's object but assigns
                        // the clone. Unlike the active path, it neither stores the PBR result nor
                        // bumps the material revision.
                        _packedModelImportService.RememberPreparedMaterialTextureSources(item, imported);
                        item.ModelMaterial = material;
                        destinationBoard.MarkDirtyAndEdited();
                    }).ConfigureAwait(true);
            }
            finally
            {
                // Removes the entry only if it still holds this call's token, so a newer pending
                // request for the same item stays tracked.
                if (_pendingBoardModelMaterials.TryGetValue(item.Id, out var pending) && ReferenceEquals(pending, generation))
                    _pendingBoardModelMaterials.Remove(item.Id);
            }
        }

        /// <summary>
        /// Imports the maps of the current material and names it, using "Material" when the name is
        /// blank or the trimmed name otherwise. The item and the library each get their own clone.
        /// The library copy has its packed asset ids cleared and the specimen flag off.
        /// </summary>
        public void SaveActiveModelMaterial(string name)
        {
            if (ActiveModelItem is null) return;
            try
            {
                var imported = _packedModelImportService.ImportMaterialMaps(ActiveModelItem.ModelMaterial);
                imported.Name = string.IsNullOrWhiteSpace(name) ? "Material" : name.Trim();
                ActiveModelItem.ModelMaterial = imported.Clone();
                var saved = imported.Clone();
                saved.ClearPackedAssetIds();
                saved.IsMaterialAssetSpecimen = false;
                _modelMaterialLibrary.Save(saved);
            }
            catch (Exception ex)
            {
                Services.AppLog.Warn("ModelMaterial", "Could not save the material preset.", ex);
                ShowTransientStatus("Could not save the material: " + ex.Message, 3600, true);
                return;
            }
            // The confirmation reads the name back from the item's material, which is the trimmed
            // or default name set above.
            ShowTransientStatus("Saved material: " + ActiveModelItem.ModelMaterial.Name + ".");
        }

        /// <summary>
        /// Imports meshes one by one. Each selected file is prepared, then handed to interactive
        /// placement, and the loop waits for that placement to finish before the next file. Because
        /// the method is async void, every failure is caught inside and reported as status.
        /// </summary>
        public async void ImportModels()
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = Services.Model3DPreviewService.ImportDialogFilter,
                Multiselect = true,
                CheckFileExists = true,
                Title = "Add Mesh",
            };

            if (dialog.ShowDialog() != true || dialog.FileNames.Length == 0)
                return;

            // Unsupported files are dropped quietly. For example, three files with one unsupported
            // leave two to place.
            var paths = dialog.FileNames.Where(Services.Model3DPreviewService.IsSupportedPath).ToArray();
            if (paths.Length == 0)
            {
                ShowTransientStatus("No supported mesh files were selected.", 2400, true);
                return;
            }
            if (!EnsureCanCreateBoardItems(paths.Length, "add meshes"))
                return;

            var destinationBoard = Board;
            var added = 0;
            var cancelled = false;
            var failures = new List<string>();
            // No outside token is linked, so only the clipboard lifetime or
            // CancelPendingModelPlacementPreparation cancels this intent.
            var placementIntent = BeginModelPlacementIntent(CancellationToken.None);
            try
            {
                var index = 0;
                while (index < paths.Length)
                {
                    var path = paths[index];
                    ImageItemViewModel? item = null;
                    try
                    {
                        placementIntent.Cancellation.Token.ThrowIfCancellationRequested();
                        // One file shows its name; several show a counter such as "Preparing mesh
                        // 2 of 3".
                        StatusText = paths.Length == 1
                            ? "Preparing " + Path.GetFileNameWithoutExtension(path) + " for placement…"
                            : $"Preparing mesh {index + 1} of {paths.Length} for placement…";
                        item = await PrepareModelItemAsync(path, placementIntent.Cancellation.Token).ConfigureAwait(true);
                        placementIntent.Cancellation.Token.ThrowIfCancellationRequested();
                        // A newer intent replaced this one during preparation. The item is
                        // discarded, but the user's source file is kept.
                        if (!IsCurrentModelPlacementIntent(placementIntent))
                        {
                            DiscardPreparedModelItem(item, deleteSourceOnCancel: false);
                            cancelled = true;
                            break;
                        }
                        // RunContinuationsAsynchronously keeps TrySetResult in the placement
                        // callback from running the rest of this loop inline.
                        var placementCompletion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                        // A placement that cannot start is treated like a cancel and ends the
                        // import.
                        if (!BeginPreparedModelPlacement(item, destinationBoard, deleteSourceOnCancel: false, completion: placed => placementCompletion.TrySetResult(placed)))
                        {
                            cancelled = true;
                            break;
                        }

                        // WaitAsync throws if the intent is cancelled while waiting. A false
                        // result means the user declined placement, which stops the remaining
                        // files.
                        if (!await placementCompletion.Task.WaitAsync(placementIntent.Cancellation.Token).ConfigureAwait(true))
                        {
                            cancelled = true;
                            break;
                        }
                        added++;
                        // Cleared after success, so the catch blocks never abandon an item that is
                        // already placed.
                        item = null;
                    }
                    catch (OperationCanceledException) when (placementIntent.Cancellation.IsCancellationRequested)
                    {
                        // Reached only when the intent itself was cancelled. Other cancellation
                        // exceptions fall to the general catch and count as a failure for that
                        // file.
                        if (item is not null)
                            AbandonModelPlacementIntentItem(item, destinationBoard, deleteSourceOnCancel: false);
                        cancelled = true;
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A single file's failure is recorded as "name: message" and the loop
                        // continues with the next file.
                        if (item is not null)
                            AbandonModelPlacementIntentItem(item, destinationBoard, deleteSourceOnCancel: false);
                        failures.Add(Path.GetFileName(path) + ": " + ex.Message);
                        Services.AppLog.Warn("ModelImport", $"Could not import '{path}'.", ex);
                    }

                    index++;
                }
            }
            finally
            {
                // Ends and disposes the intent however the loop exits.
                EndModelPlacementIntent(placementIntent);
            }

            // Cancelled with some placed reports the count. A full run reports placed and failed,
            // for example "Placed 2 mesh file(s); 1 failed.". All failed shows only the first
            // failure. Cancelled with none placed shows nothing.
            if (cancelled)
            {
                if (added > 0)
                {
                    var message = $"Placed {added} mesh file(s); remaining placement cancelled.";
                    StatusText = message;
                    ShowTransientStatus(message, 2400);
                }
            }
            else if (added > 0)
            {
                var message = failures.Count == 0
                    ? $"Placed {added} mesh file(s)."
                    : $"Placed {added} mesh file(s); {failures.Count} failed.";
                StatusText = message;
                ShowTransientStatus(message, 2600, failures.Count > 0);
            }
            else if (failures.Count > 0)
            {
                var message = "Mesh import failed: " + failures[0];
                StatusText = message;
                ShowTransientStatus(message, 3800, true);
            }
        }

        /// <summary>
        /// Writes the primitive to a unique OBJ in the imports folder and adds it to the board that
        /// was current at the start. Cancellation deletes the OBJ and is rethrown. Any other
        /// failure, including a board switch during preparation, deletes the OBJ and returns null.
        /// </summary>
        public async Task<ImageItemViewModel?> AddBuiltInModelAsync(Services.BuiltInModelPrimitive primitive, Point dropWorld, CancellationToken cancellationToken = default, string? itemName = null)
        {
            if (!EnsureCanCreateBoardItems(1, "add a 3D primitive"))
                return null;
            var destinationBoard = Board;
            var displayName = Services.BuiltInModelPrimitiveService.GetDisplayName(primitive);
            var sourcePath = UniquePath(GetImportsDir(), displayName, ".obj");
            try
            {
                await Task.Run(() => Services.BuiltInModelPrimitiveService.WriteObj(primitive, sourcePath), cancellationToken).ConfigureAwait(true);
                var item = await AddModelToBoardAsync(destinationBoard, sourcePath, dropWorld, cancellationToken, itemName ?? displayName).ConfigureAwait(true);
                StatusText = "Added " + displayName + ".";
                // Reuses the message just written to StatusText.
                ShowTransientStatus(StatusText, 1800);
                return item;
            }
            catch (OperationCanceledException)
            {
                TryDeleteModelSource(sourcePath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteModelSource(sourcePath);
                Services.AppLog.Warn("ModelPrimitive", $"Could not add built-in {displayName}.", ex);
                var message = $"Could not add {displayName}: {ex.Message}";
                StatusText = message;
                ShowTransientStatus(message, 3600, true);
                return null;
            }
        }

        /// <summary>
        /// Undoes a generated primitive. The owning board is searched across all tabs, not just the
        /// current one. restoreDirtyState set resets that board's dirty flag after removal; null
        /// leaves it as Remove left it. The generated source file is deleted.
        /// </summary>
        internal void DiscardGeneratedBuiltInModel(ImageItemViewModel item, bool? restoreDirtyState = null)
        {
            ArgumentNullException.ThrowIfNull(item);
            if (ReferenceEquals(ActiveModelItem, item)) StopActiveModelInspection();
            var owner = BoardTabs.Select(tab => tab.Board).FirstOrDefault(board => board.Items.Contains(item));
            owner?.Remove(item);
            // The pattern unwraps the nullable only when it holds a value.
            if (owner is not null && restoreDirtyState is { } dirty) owner.IsDirty = dirty;
            DiscardPreparedModelItem(item, deleteSourceOnCancel: true);
        }

        /// <summary>
        /// Synchronous add to the current board. A bad path throws, but a failed preview does not:
        /// the card is still added, marked unsupported, with no preview path. The card is centred
        /// on the drop point, so with width W and drop X of 500, X is 500 − W/2.
        /// </summary>
        public ImageItemViewModel AddModel(string path, Point dropWorld)
        {
            if (!Services.Model3DPreviewService.IsSupportedPath(path)) throw new NotSupportedException("Unsupported 3D model format: " + Path.GetExtension(path));
            if (!File.Exists(path)) throw new FileNotFoundException("The 3D model could not be found.", path);

            var previewPath = UniquePath(GetImportsDir(), "ModelPreview_" + Path.GetFileNameWithoutExtension(path), ".png");
            var item = new ImageItemViewModel(path, Models.FileStamp.FromPath(path), DefaultModelCardWidth, DefaultModelCardHeight)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Model,
                Name = Path.GetFileNameWithoutExtension(path),
                X = dropWorld.X - DefaultModelCardWidth / 2.0,
                Y = dropWorld.Y - DefaultModelCardHeight / 2.0,
                Z = Board.NextZ(),
                ModelPreviewPath = previewPath
            };

            try
            {
                _model3DPreviewService.CreatePreviewFile(path, previewPath, item.ModelYawDegrees, item.ModelPitchDegrees, item.ModelZoom,
                    DefaultModelCardWidth, DefaultModelCardHeight);
                _packedModelImportService.InitializePackedModel(item, path, previewPath);
            }
            catch (Exception ex)
            {
                item.ModelPreviewPath = string.Empty;
                item.MarkUnsupported(ex.Message);
                Services.AppLog.Warn("ModelPreview", $"Could not create a preview for '{path}'.", ex);
            }

            // Added items become the single selection, and their source path is watched.
            Board.Add(item);
            Board.ReplaceSelectionWithSingleItem(item);
            _watcher.Track(path);
            PreferSelectionDetails();
            return item;
        }

        /// <summary>
        /// Always targets the board that is current at call time.
        /// </summary>
        public Task<ImageItemViewModel> AddModelAsync(string path, Point dropWorld, CancellationToken cancellationToken = default) =>
            AddModelToBoardAsync(Board, path, dropWorld, cancellationToken);

        /// <summary>
        /// Prepares the item, then requires the destination to still be the current board and still
        /// be open in a tab. Otherwise the preview is deleted and InvalidOperationException is
        /// thrown.
        /// </summary>
        internal async Task<ImageItemViewModel> AddModelToBoardAsync(BoardViewModel destinationBoard, string path, Point dropWorld, CancellationToken cancellationToken = default, string? itemName = null)
        {
            var item = await PrepareModelItemAsync(path, cancellationToken).ConfigureAwait(true);
            var destinationStillMounted = ReferenceEquals(Board, destinationBoard) &&
                BoardTabs.Any(tab => ReferenceEquals(tab.Board, destinationBoard));
            if (!destinationStillMounted)
            {
                TryDeleteModelPreview(item.ModelPreviewPath);
                throw new InvalidOperationException("The active board changed while the model was being prepared.");
            }

            if (!string.IsNullOrWhiteSpace(itemName))
                item.Name = itemName.Trim();
            // Z is taken after preparation, so the card stacks above anything added while it was
            // being prepared.
            PositionPreparedModel(item, dropWorld, 1);
            item.Z = destinationBoard.NextZ();
            AddPreparedModelToBoard(destinationBoard, item);
            return item;
        }

        /// <summary>
        /// Builds an unplaced model item. The existence check and stamp run on the thread pool. The
        /// preview is rendered at the default card size with no material, then packed. Any packed
        /// preview bytes are decoded, and shading icons must be ready before the item is returned.
        /// </summary>
        private async Task<ImageItemViewModel> PrepareModelItemAsync(string path, CancellationToken cancellationToken)
        {
            if (!Services.Model3DPreviewService.IsSupportedPath(path))
                throw new NotSupportedException("Unsupported 3D model format: " + Path.GetExtension(path));
            // Started before the first await, so icon preparation runs alongside the file work and
            // is awaited near the end.
            var iconPreparation = UI.Icons.PrepareModelShadingIconsAsync();
            var stamp = await Task.Run(() =>
            {
                if (!File.Exists(path)) throw new FileNotFoundException("The 3D model could not be found.", path);
                return Models.FileStamp.FromPath(path);
            }, cancellationToken).ConfigureAwait(true);
            var previewPath = UniquePath(GetImportsDir(), "ModelPreview_" + Path.GetFileNameWithoutExtension(path), ".png");
            var item = new ImageItemViewModel(path, stamp, DefaultModelCardWidth, DefaultModelCardHeight)
            {
                Kind = ImageItemViewModel.BoardObjectKind.Model,
                Name = Path.GetFileNameWithoutExtension(path),
                ModelPreviewPath = previewPath
            };

            try
            {
                await _model3DPreviewService.CreatePreviewFileAsync(
                    path, previewPath, item.ModelYawDegrees, item.ModelPitchDegrees, item.ModelZoom,
                    DefaultModelCardWidth, DefaultModelCardHeight, cancellationToken, null).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
                await _packedModelImportService.InitializePackedModelAsync(item, path, previewPath, cancellationToken).ConfigureAwait(true);
                var previewBytes = item.GetPackedPreviewBytes();
                // A null or empty byte array is skipped, leaving no bitmap override.
                if (previewBytes is { Length: > 0 })
                {
                    item.ModelPreviewBitmapOverride = await Task.Run(() => DecodeModelPreview(previewBytes), cancellationToken).ConfigureAwait(true);
                }
                await iconPreparation.WaitAsync(cancellationToken).ConfigureAwait(true);
                cancellationToken.ThrowIfCancellationRequested();
            }
            catch (OperationCanceledException)
            {
                // Cancellation deletes the preview and is rethrown unchanged, so callers can tell
                // it apart from failure.
                TryDeleteModelPreview(previewPath);
                throw;
            }
            catch (Exception ex)
            {
                TryDeleteModelPreview(previewPath);
                Services.AppLog.Warn("ModelPreview", $"Could not create a preview for '{path}'.", ex);
                // Other failures are wrapped with the original as the inner exception; callers
                // show the message.
                throw new InvalidDataException("The mesh could not be prepared with its dependencies and materials: " + ex.Message, ex);
            }

            return item;
        }

        /// <summary>
        /// True only while an intent exists and has not been cancelled.
        /// </summary>
        internal bool HasActiveModelPlacementIntent =>
            _activeModelPlacementIntent is { Cancellation.IsCancellationRequested: false };

        /// <summary>
        /// Starting an intent first cancels any earlier intent and any pending placement. A new
        /// linked source ties it to the clipboard lifetime, and the generation counter rises by
        /// one.
        /// </summary>
        private ModelPlacementIntent BeginModelPlacementIntent(CancellationToken cancellationToken)
        {
            CancelPendingModelPlacementPreparation(showStatus: false);
            BoardItemPlacementController.Cancel(showStatus: false);
            var lifetime = CancellationTokenSource.CreateLinkedTokenSource(
                _clipboardPasteLifetime.Token,
                cancellationToken);
            return _activeModelPlacementIntent = new ModelPlacementIntent(
                ++_modelPlacementIntentGeneration,
                lifetime);
        }

        /// <summary>
        /// Clears the field before cancelling, so IsCurrentModelPlacementIntent fails for the old
        /// intent right away. A pending placement is cancelled too, but only if it is not prepared
        /// yet. Returns false when no intent existed.
        /// </summary>
        internal bool CancelPendingModelPlacementPreparation(bool showStatus = true)
        {
            var intent = _activeModelPlacementIntent;
            if (intent is null) return false;
            _activeModelPlacementIntent = null;
            // Cancel on a disposed source throws ObjectDisposedException, which is ignored here.
            try { intent.Cancellation.Cancel(); }
            catch (ObjectDisposedException) { }
            if (BoardItemPlacementController.Pending?.ModelPlacement is { IsPrepared: false })
                BoardItemPlacementController.Cancel(showStatus: false);
            if (showStatus) StatusText = "3D model placement cancelled.";
            return true;
        }

        /// <summary>
        /// Current means the same instance, the same generation and not cancelled.
        /// </summary>
        private bool IsCurrentModelPlacementIntent(ModelPlacementIntent intent) =>
            ReferenceEquals(_activeModelPlacementIntent, intent)
            && _activeModelPlacementIntent.Generation == intent.Generation
            && !intent.Cancellation.IsCancellationRequested;

        /// <summary>
        /// Clears the field only if it still holds this intent, so ending an old intent never
        /// clears a newer one. Dispose runs either way.
        /// </summary>
        private void EndModelPlacementIntent(ModelPlacementIntent intent)
        {
            if (ReferenceEquals(_activeModelPlacementIntent, intent))
                _activeModelPlacementIntent = null;
            intent.Dispose();
        }

        /// <summary>
        /// If the placement controller still holds the item, cancelling placement handles it.
        /// Otherwise the item is discarded only when the board has no item with its id. An item
        /// already on the board is left there.
        /// </summary>
        private void AbandonModelPlacementIntentItem(ImageItemViewModel item, BoardViewModel destinationBoard, bool deleteSourceOnCancel)
        {
            if (ReferenceEquals(BoardItemPlacementController.Pending?.ModelPlacement?.Item, item))
                BoardItemPlacementController.Cancel(showStatus: false);
            else if (!destinationBoard.Items.Any(candidate => candidate.Id == item.Id))
                DiscardPreparedModelItem(item, deleteSourceOnCancel);
        }
    }
}
