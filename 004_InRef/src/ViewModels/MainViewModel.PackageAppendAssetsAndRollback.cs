/*
 * Prepares another board package to be appended to the current board, and builds a read-only
 * inventory of the current board's own packed assets. On the import side it gathers every packed
 * asset id a source document references, following preview and poster chains, then copies each
 * asset's bytes, checks them with SHA-256 and returns detached records. It also finds the offset
 * that centres the imported layout on a drop point, validates the imported feedback notes, remaps
 * item ids and writes the status message. If staging fails, it removes the staged objects and
 * restores the earlier selection and dirty flag. On the destination side, each current asset id is
 * resolved to verified bytes from memory, materialized files, original sources or the board's
 * durable package, so that ids colliding with imported ones can be compared by content.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services.Package;
using Microsoft.Web.WebView2.Core;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        /// <summary>
        /// Two records share an identity only when both are non-null, both carry a non-blank
        /// content hash, their kinds are equal and the hashes match ignoring case. Two records with
        /// blank hashes never match, even when the ids are the same.
        /// </summary>
        static bool PackedAssetIdentityMatches(PackedAssetRecord first, PackedAssetRecord second)
        {
            return first != null && second != null &&
                !string.IsNullOrWhiteSpace(first.ContentHash) &&
                !string.IsNullOrWhiteSpace(second.ContentHash) &&
                first.Kind == second.Kind &&
                string.Equals(first.ContentHash, second.ContentHash, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the trimmed ids of every asset the document's items reference, then follows the
        /// catalog's preview and poster links until nothing new appears. For example, if an item
        /// uses A, catalog row A names preview P, and row P names poster Q, the result is {A, P,
        /// Q}. Ids compare without regard to case, and blank ids are skipped.
        /// </summary>
        static HashSet<string> CollectReferencedPackedAssetIds(BoardDocument document)
        {
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string assetId)
            {
                if (!string.IsNullOrWhiteSpace(assetId)) referenced.Add(assetId.Trim());
            }
            foreach (var dto in document.Items ?? new List<BoardDocument.BoardItemDto>())
            {
                Add(dto.PackedMedia?.PackedAssetId);
                Add(dto.PackedMedia?.PreviewAssetId);
                Add(dto.PackedMedia?.PosterAssetId);
                Add(dto.TextFontAssetId);
                AddModelMaterialAssetIds(dto.ModelMaterial, Add);
                Add(dto.RasterDocument?.OriginalSourceAssetId);
                foreach (var layer in dto.RasterDocument?.Layers ?? new List<BoardDocument.RasterLayerDto>())
                    Add(layer?.PixelAssetId);
            }

            // When the catalog holds several rows for one id, only the first row is consulted
            // while chasing preview and poster links.
            var catalog = (document.PackedAssets ?? new List<PackedAssetRecord>())
                .Where(asset => asset != null && !string.IsNullOrWhiteSpace(asset.PackedAssetId))
                .GroupBy(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            // The queue starts with the directly referenced ids. AddPending queues only ids the
            // set did not already hold, so cycles between preview and poster links still end.
            var pending = new Queue<string>(referenced);
            void AddPending(string assetId)
            {
                if (string.IsNullOrWhiteSpace(assetId)) return;
                string trimmed = assetId.Trim();
                if (referenced.Add(trimmed)) pending.Enqueue(trimmed);
            }
            while (pending.Count > 0)
            {
                // An id with no catalog row stays in the result but adds no further links.
                if (!catalog.TryGetValue(pending.Dequeue(), out var asset)) continue;
                AddPending(asset.PreviewAssetId);
                AddPending(asset.PosterAssetId);
            }
            return referenced;
        }

        /// <summary>
        /// Computes the world bounding box of the source layout and returns the vector that moves
        /// its centre onto anchorWorld. No element of items, links or feedbackNotes may be null,
        /// because each one is dereferenced without a check. On failure, translation is the zero
        /// vector and error says why.
        /// </summary>
        static bool TryCalculateImportedBoardTranslation(
            IReadOnlyList<BoardDocument.BoardItemDto> items,
            IReadOnlyList<BoardDocument.BoardLinkDto> links,
            IReadOnlyList<BoardDocument.FeedbackNoteDto> feedbackNotes,
            IReadOnlyList<PackedAssetRecord> assets,
            Point anchorWorld,
            out Vector translation,
            out string error)
        {
            translation = default;
            error = string.Empty;
            var assetsById = assets
                .Where(asset => asset != null && !string.IsNullOrWhiteSpace(asset.PackedAssetId))
                .GroupBy(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            // The box starts inverted at ±infinity. It stays non-finite only if no item, link
            // endpoint or note contributes, which is the check made after the loops.
            double minX = double.PositiveInfinity;
            double minY = double.PositiveInfinity;
            double maxX = double.NegativeInfinity;
            double maxY = double.NegativeInfinity;
            void IncludePoint(double? x, double? y)
            {
                // Points that are missing or non-finite are ignored rather than failing the whole
                // append.
                if (x == null || y == null || !double.IsFinite(x.Value) || !double.IsFinite(y.Value)) return;
                minX = Math.Min(minX, x.Value);
                minY = Math.Min(minY, y.Value);
                maxX = Math.Max(maxX, x.Value);
                maxY = Math.Max(maxY, y.Value);
            }

            foreach (var dto in items)
            {
                // Every item's transform is checked before folders are skipped, so a folder with a
                // non-finite transform still rejects the whole board.
                if (!double.IsFinite(dto.X) || !double.IsFinite(dto.Y) ||
                    !double.IsFinite(dto.Scale) || !double.IsFinite(dto.Rotation) ||
                    (dto.ImageWarp != null && !dto.ImageWarp.IsWithinSerializationLimits()) ||
                    !double.IsFinite(dto.Opacity))
                {
                    error = "The source board contains a non-finite item transform.";
                    return false;
                }
                // A kind of zero is read as kind 1 before it is cast to the board object kind.
                var kind = (ImageItemViewModel.BoardObjectKind)(byte)(dto.Kind == 0 ? 1 : dto.Kind);
                // Folders have no footprint of their own and add nothing to the box.
                if (OutlinerItemKinds.IsFolder(kind)) continue;
                var defaultSize = GetDefaultItemSizeForKind(kind);
                // A width or height that is zero or negative falls back to the kind's default
                // size. When the item's primary packed asset is in the supplied list and records a
                // positive dimension, that dimension replaces the default.
                int width = dto.W > 0 ? dto.W : defaultSize.Width;
                int height = dto.H > 0 ? dto.H : defaultSize.Height;
                if (dto.PackedMedia?.PackedAssetId != null && assetsById.TryGetValue(dto.PackedMedia.PackedAssetId, out var media))
                {
                    if (dto.W <= 0 && media.Width > 0) width = media.Width;
                    if (dto.H <= 0 && media.Height > 0) height = media.Height;
                }
                // A scale of zero or less counts as 1. The unrotated box is at least 1×1 before
                // scaling.
                double scale = Math.Abs(dto.Scale <= 0d ? 1d : dto.Scale);
                double scaledWidth = Math.Max(1, width) * scale;
                double scaledHeight = Math.Max(1, height) * scale;
                // Half extents of the rotated rectangle's axis-aligned box. For example, 200×100
                // rotated 90° gives cos≈0 and sin=1, so halfWidth=(0+100)/2=50 and
                // halfHeight=(200+0)/2=100.
                double radians = dto.Rotation * Math.PI / 180d;
                double cos = Math.Abs(Math.Cos(radians));
                double sin = Math.Abs(Math.Sin(radians));
                double halfWidth = (scaledWidth * cos + scaledHeight * sin) * 0.5;
                double halfHeight = (scaledWidth * sin + scaledHeight * cos) * 0.5;
                // X and Y are treated as the top-left corner of the scaled, unrotated box, so
                // rotation is taken about its centre. For a 200×100 box at (0,0), the centre is
                // (100,50).
                double centerX = dto.X + scaledWidth * 0.5;
                double centerY = dto.Y + scaledHeight * 0.5;
                minX = Math.Min(minX, centerX - halfWidth);
                minY = Math.Min(minY, centerY - halfHeight);
                maxX = Math.Max(maxX, centerX + halfWidth);
                maxY = Math.Max(maxY, centerY + halfHeight);
            }

            foreach (var dto in links)
            {
                // Only endpoints whose kind is 1 carry world coordinates that count. Other
                // endpoints add nothing here.
                if (dto.FromEndpointKind == 1)
                    IncludePoint(dto.FromWorldX, dto.FromWorldY);
                if (dto.ToEndpointKind == 1)
                    IncludePoint(dto.ToWorldX, dto.ToWorldY);
            }
            foreach (var dto in feedbackNotes)
                IncludePoint(dto.X, dto.Y);

            // This case is reached when every item is a folder and no link endpoint or note has a
            // finite position, including when all three lists are empty.
            if (!double.IsFinite(minX) || !double.IsFinite(minY) ||
                !double.IsFinite(maxX) || !double.IsFinite(maxY))
            {
                error = "The source board has no finite spatial layout to append.";
                return false;
            }
            // Example: a box spanning x 0..200 and y 0..100 has centre (100,50); with an anchor of
            // (500,300) the translation is (400,250).
            translation = new Vector(
                anchorWorld.X - (minX + maxX) * 0.5,
                anchorWorld.Y - (minY + maxY) * 0.5);
            return true;
        }

        /// <summary>
        /// A null source id, or one that was not imported, maps to null. This lets optional
        /// references to items outside the import be dropped.
        /// </summary>
        static Guid? RemapOptionalImportedItemId(Guid? sourceId, IReadOnlyDictionary<Guid, Guid> importedIdBySourceId)
            => sourceId != null && importedIdBySourceId.TryGetValue(sourceId.Value, out var importedId)
                ? importedId
                : (Guid?)null;

        /// <summary>
        /// Same lookup for required references, but a miss yields Guid.Empty instead of null.
        /// </summary>
        static Guid RemapImportedItemIdOrEmpty(Guid sourceId, IReadOnlyDictionary<Guid, Guid> importedIdBySourceId)
            => importedIdBySourceId.TryGetValue(sourceId, out var importedId) ? importedId : Guid.Empty;

        /// <summary>
        /// Rejects the whole note list on the first null note, the first non-finite position or the
        /// first repeated id, and error says which of these it was.
        /// </summary>
        static bool TryValidateImportedFeedbackNotes(
            IReadOnlyList<BoardDocument.FeedbackNoteDto> notes,
            out string error)
        {
            error = string.Empty;
            var ids = new HashSet<Guid>();
            foreach (var note in notes)
            {
                if (note == null)
                {
                    error = "The source board contains an invalid null feedback note.";
                    return false;
                }
                if (!double.IsFinite(note.X) || !double.IsFinite(note.Y))
                {
                    error = "A source-board feedback note has an invalid position. Nothing was appended.";
                    return false;
                }
                // Guid.Empty ids are not tracked, so any number of notes may carry an empty id.
                if (note.Id != Guid.Empty && !ids.Add(note.Id))
                {
                    error = $"The source board contains duplicate feedback note id '{note.Id}'. Nothing was appended.";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lists only the non-zero counts, each with its singular or plural noun. For example,
        /// counts of 3, 1 and 0 give "Appended X (3 items, 1 link) at the drop position."
        /// </summary>
        static string BuildBoardAppendMessage(
            string sourceName,
            int itemCount,
            int linkCount,
            int feedbackNoteCount)
        {
            var parts = new List<string>(3);
            if (itemCount > 0) parts.Add($"{itemCount} {(itemCount == 1 ? "item" : "items")}");
            if (linkCount > 0) parts.Add($"{linkCount} {(linkCount == 1 ? "link" : "links")}");
            if (feedbackNoteCount > 0)
                parts.Add($"{feedbackNoteCount} feedback {(feedbackNoteCount == 1 ? "note" : "notes")}");
            return $"Appended {sourceName} ({string.Join(", ", parts)}) at the drop position.";
        }

        /// <summary>
        /// Undoes a staged append. Feedback notes are removed first, then links, then items, each
        /// group in reverse staging order. Objects that are no longer on the board are skipped, so
        /// calling it after a partial staging is harmless. Afterwards the earlier selection and
        /// dirty state are restored.
        /// </summary>
        static void RollBackBoardPackageAppend(
            BoardViewModel board,
            IReadOnlyList<ImageItemViewModel> stagedItems,
            IReadOnlyList<BoardLinkViewModel> stagedLinks,
            IReadOnlyList<BoardFeedbackNoteViewModel> stagedFeedbackNotes,
            IReadOnlyCollection<Guid> selectedItemIds,
            Guid? primaryItemId,
            Guid? selectedLinkId,
            Guid? selectedFeedbackNoteId,
            bool wasDirty)
        {
            // All removals and the hierarchy rebuild happen inside one bulk-load scope, which is
            // disposed before selection is restored.
            using (board.BeginBulkLoad())
            {
                foreach (var note in stagedFeedbackNotes.Reverse())
                {
                    if (board.FeedbackNotes.Contains(note)) board.RemoveFeedbackNote(note, false);
                }
                foreach (var link in stagedLinks.Reverse())
                {
                    if (board.Links.Contains(link)) board.RemoveLink(link, false);
                }
                foreach (var item in stagedItems.Reverse())
                {
                    if (board.Items.Contains(item)) board.Remove(item, false);
                }
                // The hierarchy is rebuilt once, from the items that remain, rather than after
                // each removal.
                board.RebuildHierarchyFromItems();
            }
            // Previously selected items are found again by id. Ids that no longer resolve are
            // silently dropped.
            board.ClearSelection();
            foreach (var itemId in selectedItemIds)
            {
                var item = board.FindItem(itemId);
                if (item != null) item.IsSelected = true;
            }
            // Only one primary selection is restored. A surviving selected link takes precedence,
            // then a surviving selected note, and only otherwise the primary item (null when its
            // id is absent or no longer found).
            if (selectedLinkId is Guid linkId &&
                board.Links.FirstOrDefault(link => link.Id == linkId) is BoardLinkViewModel selectedLink)
            {
                board.SetPrimaryLinkSelection(selectedLink);
            }
            else if (selectedFeedbackNoteId is Guid noteId &&
                board.FeedbackNotes.FirstOrDefault(note => note.Id == noteId) is BoardFeedbackNoteViewModel selectedNote)
            {
                board.SelectFeedbackNote(selectedNote);
            }
            else
            {
                board.UpdateSelection();
                board.SetPrimarySelection(primaryItemId is Guid id ? board.FindItem(id) : null);
            }
            // The dirty flag is set back last, after the removal and selection calls above.
            board.IsDirty = wasDirty;
        }

        /// <summary>
        /// Builds a record for every packed asset the current board references, with bytes that
        /// have been verified, without changing the board. Ids in importedAssetIds are the ones
        /// that collide with the import and must resolve to bytes. Any exception inside, including
        /// the InvalidDataException thrown by AddProjection, makes the whole call return false with
        /// an empty list.
        /// </summary>
        bool TryBuildReadOnlyDestinationPackedAssetInventory(
            ISet<string> importedAssetIds,
            out IReadOnlyList<PackedAssetRecord> assets,
            out string error)
        {
            var assetsById = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
            assets = Array.Empty<PackedAssetRecord>();
            error = string.Empty;
            try
            {
                // Items are walked in board order. When the same id appears again, the entry
                // already recorded usually shapes the result (see AddProjection).
                foreach (var item in Board.Items)
                {
                    // An image with a raster document contributes its raster records instead of
                    // the plain media branches below.
                    if (item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.RasterDocument != null)
                    {
                        AddRasterRecords(item, item.RasterDocument);
                    }
                    else
                    {
                        // The primary asset. Original bytes in memory are offered only for images;
                        // for the other kinds the bytes are looked up by id.
                        if (item.Kind == ImageItemViewModel.BoardObjectKind.Image ||
                            item.Kind == ImageItemViewModel.BoardObjectKind.Model ||
                            item.Kind == ImageItemViewModel.BoardObjectKind.Video ||
                            item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                        {
                            AddProjection(
                                item,
                                item.PackedAssetId,
                                GetPrimaryKind(item.Kind),
                                item.PackedContentHash,
                                GetOriginalName(item),
                                item.Kind == ImageItemViewModel.BoardObjectKind.Image ? item.GetPackedOriginalBytes() : null);
                        }
                        // Images and models carry a preview asset, and videos carry a poster. Each
                        // is named after the item with a fixed suffix.
                        if (item.Kind == ImageItemViewModel.BoardObjectKind.Image ||
                            item.Kind == ImageItemViewModel.BoardObjectKind.Model)
                        {
                            AddProjection(
                                item,
                                item.PackedPreviewAssetId,
                                PackedAssetKind.Preview,
                                null,
                                $"{GetOriginalName(item)}_Preview.jpg",
                                item.GetPackedPreviewBytes());
                        }
                        if (item.Kind == ImageItemViewModel.BoardObjectKind.Video)
                        {
                            AddProjection(
                                item,
                                item.PackedPosterAssetId,
                                PackedAssetKind.Poster,
                                null,
                                $"{GetOriginalName(item)}_Poster.jpg",
                                item.GetPackedPosterBytes());
                        }
                    }
                    // Text, shapes and tables are checked for a packed font even when they also
                    // hit a branch above.
                    if (item.Kind == ImageItemViewModel.BoardObjectKind.Text ||
                        item.Kind == ImageItemViewModel.BoardObjectKind.Shape ||
                        item.Kind == ImageItemViewModel.BoardObjectKind.Table)
                    {
                        AddEffectivePackedLinks(item);
                    }
                }
                AddBoardLevelPackedLinks();
                // One record per distinct id, compared without regard to case.
                assets = assetsById.Values.ToArray();
                return true;
            }
            catch (Exception exception)
            {
                // Turns any failure into one error message, so the caller never gets a partial
                // inventory.
                error = "The current board's colliding packed media could not be verified without changing the board: " + exception.Message;
                return false;
            }

            // Resolves the id to verified bytes and stores a record for it with a fresh hash, zero
            // offset and the byte length. An id that collides with the import must resolve, or the
            // inventory fails. Otherwise, bytes found on the current board are tried, then
            // verified bytes, then the durable package or the item's original source. Every path
            // that reaches the hash step leaves bytes non-empty.
            void AddProjection(
                ImageItemViewModel item,
                string assetId,
                PackedAssetKind kind,
                string contentHash,
                string originalName,
                byte[] bytes)
            {
                // Blank ids are quietly skipped, so optional links cost nothing.
                if (string.IsNullOrWhiteSpace(assetId)) return;
                // A colliding id must have bytes that check out against contentHash, whether the
                // bytes were given or found on current items; otherwise the whole inventory is
                // aborted.
                if (importedAssetIds.Contains(assetId))
                {
                    if (!TryResolveVerifiedMaterialization(assetId, kind, contentHash, bytes, out bytes))
                        throw new InvalidDataException("The destination owner's colliding packed media is unavailable for comparison.");
                    // The bytes were just checked against the hash, so the later comparison is
                    // switched off.
                    contentHash = null;
                }
                else if (!assetsById.ContainsKey(assetId) &&
                         (bytes == null || bytes.Length == 0) &&
                         TryFindCurrentProjectionBytes(assetId, kind, contentHash, out var currentBytes))
                {
                    // This branch is taken only for an id seen for the first time with no bytes
                    // supplied. The bytes found already match contentHash when one is set.
                    bytes = currentBytes;
                }
                else if (!TryResolveVerifiedMaterialization(
                        assetId,
                        kind,
                        contentHash,
                        bytes,
                        out bytes))
                {
                    // With a saved board path and a readable durable document, the asset must be
                    // owned there and have a stored blob that verifies. Without them, the items'
                    // source files are searched instead.
                    string destinationPath = Board.FilePath;
                    bool fallbackValid = !string.IsNullOrWhiteSpace(destinationPath) &&
                                         PackageWriteCoordinator.TryReadDurableDocumentForProjection(
                                             destinationPath,
                                             out var destinationDocument)
                                         ? TryFindOwner(destinationDocument, assetId, out var destinationOwner) &&
                                           destinationOwner.HasRenderableHighResSource &&
                                           TryResolveVerifiedMaterialization(
                                               destinationOwner,
                                               assetId,
                                               kind,
                                               contentHash,
                                               out bytes)
                                         : ItemHasVerifiedAssetFallback(assetId, kind, contentHash, out bytes);
                    // Neither durable nor source bytes verified, so comparison is impossible and
                    // the inventory fails.
                    if (!fallbackValid)
                        throw new InvalidDataException("The current board's colliding packed media is unavailable for comparison.");
                    contentHash = null;
                }
                // The descriptor supplies metadata such as MIME type, size and linked ids. It
                // comes from an earlier entry for this id or, failing that, from the item's own
                // packed state, and it is null for non-primary ids.
                bool hadRecordDescriptor = assetsById.TryGetValue(assetId, out var existing);
                PackedAssetRecord descriptor = hadRecordDescriptor ? existing : null;
                if (!hadRecordDescriptor)
                {
                    descriptor = BuildRecordDescriptorForVerifiedTransientAsset(item, assetId);
                }

                // A fresh copy, so editing the projection never changes the earlier entry or the
                // descriptor.
                var projection = descriptor == null
                    ? new PackedAssetRecord()
                    : new PackedAssetRecord
                    {
                        PackedAssetId = descriptor.PackedAssetId,
                        ContentHash = descriptor.ContentHash,
                        Kind = descriptor.Kind,
                        OriginalName = descriptor.OriginalName,
                        MimeType = descriptor.MimeType,
                        Extension = descriptor.Extension,
                        Width = descriptor.Width,
                        Height = descriptor.Height,
                        Duration = descriptor.Duration,
                        PreviewAssetId = descriptor.PreviewAssetId,
                        PosterAssetId = descriptor.PosterAssetId
                    };
                // While contentHash is still non-null, the bytes must hash to it. Otherwise the id
                // is rejected and the inventory fails.
                string resolvedHash = ComputePackedAssetHash(bytes);
                if (contentHash != null && !PackedAssetHashesMatch(contentHash, resolvedHash))
                    throw new InvalidDataException("Packed asset '" + assetId + "' does not match its recorded content hash.");
                // Identity, hash, kind, name and blob span always come from this call. Path hints,
                // retained bytes and the lazy materializer are cleared, so the record depends only
                // on the bytes verified here.
                projection.PackedAssetId = assetId;
                projection.ContentHash = resolvedHash;
                projection.Kind = kind;
                projection.OriginalName = originalName;
                projection.BlobOffset = 0L;
                projection.BlobLength = bytes.Length;
                projection.SourcePathHint = null;
                projection.MaterializedPathHint = null;
                projection.TransientEncodedBytes = null;
                projection.LazyMaterializer = null;
                // A second sighting of an id whose content is the same as the earlier entry keeps
                // that entry's metadata instead of the new projection.
                if (hadRecordDescriptor && PackedAssetIdentityMatches(descriptor, projection))
                {
                    // The earlier entry already points at a stored blob, so it is left untouched
                    // and this call adds nothing.
                    if (descriptor.BlobOffset != 0L || descriptor.BlobLength != 0L)
                        return;
                    // If the durable package stores the same content under this id, its row, blob
                    // span included, becomes the entry.
                    if (TryAdoptAuthoritativeRecordFromComparableTransient(item, assetId, out var adopted))
                    {
                        projection = adopted;
                    }
                    else
                    {
                        // Otherwise the earlier metadata is kept, with a zero offset and this byte
                        // length.
                        projection = new PackedAssetRecord
                        {
                            PackedAssetId = descriptor.PackedAssetId,
                            ContentHash = descriptor.ContentHash,
                            Kind = descriptor.Kind,
                            OriginalName = descriptor.OriginalName,
                            MimeType = descriptor.MimeType,
                            Extension = descriptor.Extension,
                            Width = descriptor.Width,
                            Height = descriptor.Height,
                            Duration = descriptor.Duration,
                            PreviewAssetId = descriptor.PreviewAssetId,
                            PosterAssetId = descriptor.PosterAssetId,
                            BlobOffset = 0L,
                            BlobLength = bytes.Length,
                        };
                    }
                }
                // When the content matches an earlier entry, that entry's retained bytes are
                // carried over. In every other case the bytes just verified are kept in the
                // record.
                projection.TransientEncodedBytes = hadRecordDescriptor && PackedAssetIdentityMatches(descriptor, projection)
                    ? existing.TransientEncodedBytes
                    : bytes;
                // The last call for an id writes the final entry, apart from the early return
                // above.
                assetsById[assetId] = projection;
            }

            // A raster image contributes its primary asset, its external original source when it
            // has one, every layer's pixels and its preview. Each goes through the same
            // verification as any other asset.
            void AddRasterRecords(ImageItemViewModel item, RasterDocumentViewModel raster)
            {
                AddProjection(item, item.PackedAssetId, PackedAssetKind.Image, item.PackedContentHash, GetOriginalName(item), item.GetPackedOriginalBytes());
                // The original source is recorded only when an id is set and the raster draws from
                // an external original.
                if (!string.IsNullOrWhiteSpace(raster.OriginalSourceAssetId) && raster.HasExternalOriginalDraw)
                {
                    AddProjection(item, raster.OriginalSourceAssetId, PackedAssetKind.Image, null, GetOriginalName(item) + "_OriginalSource.png", raster.OriginalImageBytes);
                }
                foreach (var layer in raster.Layers)
                {
                    // Layer names become part of the record name, for example an item named
                    // "Sky.png" with layer "Clouds" gives "Sky.png_Clouds.png".
                    AddProjection(item, layer.PixelAssetId, PackedAssetKind.Image, null, GetOriginalName(item) + "_" + layer.Name + ".png", layer.PixelBytes);
                }
                AddProjection(item, item.PackedPreviewAssetId, PackedAssetKind.Preview, null, GetOriginalName(item) + "_Preview.jpg", item.GetPackedPreviewBytes());
            }

            // Fonts are the packed links a text-bearing item holds outside the media branches.
            void AddEffectivePackedLinks(ImageItemViewModel item)
            {
                if (string.IsNullOrWhiteSpace(item.TextFontAssetId)) return;
                string fontName = string.IsNullOrWhiteSpace(item.TextFontSourcePath)
                    ? (item.TextFontFamilyName ?? "font")
                    : Path.GetFileName(item.TextFontSourcePath);
                AddProjection(item, item.TextFontAssetId, PackedAssetKind.Font, null, fontName, null);
            }

            // The board's watermark logo is the one packed asset no item owns.
            void AddBoardLevelPackedLinks()
            {
                var security = Board.Security;
                if (string.IsNullOrWhiteSpace(security.WatermarkPackedAssetId)) return;
                // A failed read leaves the bytes empty, so AddProjection then searches the board
                // and the durable package by id. The null item means no item-based descriptor is
                // used.
                TryReadBytes(new[] { security.WatermarkRuntimeSourcePath }, out var logoBytes);
                AddProjection(
                    null,
                    security.WatermarkPackedAssetId,
                    PackedAssetKind.Image,
                    null,
                    string.IsNullOrWhiteSpace(security.WatermarkOriginalFileName) ? "watermark.png" : security.WatermarkOriginalFileName,
                    logoBytes);
            }

            // The title's sanitized stem is used first, then the source path's stem. The source
            // file's extension, if any, is appended to the chosen name.
            string GetOriginalName(ImageItemViewModel item)
            {
                string baseName = SanitizePackageStem(item.Title?.Trim() ?? "");
                if (string.IsNullOrWhiteSpace(baseName)) baseName = SanitizePackageStem(item.SourcePath)?.Trim() ?? "image";
                string ext = Path.GetExtension(item.SourcePath);
                return (string.IsNullOrWhiteSpace(ext) ? baseName : baseName + ext);
            }
        }

        /// <summary>
        /// Kinds outside the four media kinds map to Unknown, which the kind checks elsewhere treat
        /// as matching any kind.
        /// </summary>
        static PackedAssetKind GetPrimaryKind(ImageItemViewModel.BoardObjectKind kind)
            => kind switch
            {
                ImageItemViewModel.BoardObjectKind.Image => PackedAssetKind.Image,
                ImageItemViewModel.BoardObjectKind.Video => PackedAssetKind.Video,
                ImageItemViewModel.BoardObjectKind.Model => PackedAssetKind.Model,
                ImageItemViewModel.BoardObjectKind.Audio => PackedAssetKind.Audio,
                _ => PackedAssetKind.Unknown
            };

        /// <summary>
        /// Tries each path in order and returns the first non-empty read. Blank paths, empty files
        /// and read errors all move on to the next candidate. When none works, the result is an
        /// empty array and false.
        /// </summary>
        static bool TryReadBytes(IEnumerable<string> candidates, out byte[] bytes)
        {
            foreach (var path in candidates)
            {
                if (string.IsNullOrWhiteSpace(path)) continue;
                try
                {
                    // A path that exists on disk is read directly. Any other path is offered to
                    // the package media reader.
                    if (File.Exists(path))
                    {
                        bytes = File.ReadAllBytes(path);
                        if (bytes.Length > 0) return true;
                    }
                    else if (InRefPackageMediaSource.TryReadBytes(path, out bytes, out _) && bytes.Length > 0)
                    {
                        return true;
                    }
                }
                catch
                {
                    // Keep searching the explicit fallback paths.
                }
            }

            bytes = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// Uppercase hexadecimal SHA-256, 64 characters. The hash comparisons in this code ignore
        /// case, so lowercase recorded hashes still match.
        /// </summary>
        static string ComputePackedAssetHash(byte[] bytes)
        {
            return Convert.ToHexString(SHA256.HashData(bytes));
        }

        /// <summary>
        /// Copies every referenced source asset into a standalone record that holds its bytes in
        /// memory, so it no longer depends on the source package. The first problem found is
        /// returned as an error string, along with the records copied up to that point. On success
        /// the error string is empty. Cancellation is the only exception that escapes.
        /// </summary>
        static DetachedBoardAssets DetachReferencedBoardAssets(
            BoardDocument sourceDocument,
            string sourcePath,
            CancellationToken cancellationToken)
        {
            var detachedAssets = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
            try
            {
                var referencedAssetIds = CollectReferencedPackedAssetIds(sourceDocument);
                // A board that references no packed assets detaches nothing and reports no error.
                if (referencedAssetIds.Count == 0)
                {
                    return new DetachedBoardAssets(detachedAssets, string.Empty);
                }
                var sourceCatalog = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);
                foreach (var sourceAsset in sourceDocument.PackedAssets ?? new List<PackedAssetRecord>())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (sourceAsset == null || string.IsNullOrWhiteSpace(sourceAsset.PackedAssetId))
                        continue;
                    // Unlike the lookups in CollectReferencedPackedAssetIds, duplicate catalog
                    // rows here are an error rather than a first-wins choice.
                    if (!sourceCatalog.TryAdd(sourceAsset.PackedAssetId, sourceAsset))
                    {
                        return new DetachedBoardAssets(
                            detachedAssets,
                            "The source package contains duplicate catalog rows for packed asset id '" +
                            sourceAsset.PackedAssetId + "'.");
                    }
                }
                // Computed once, before the loop. It decides which copied assets also get written
                // out to a materialized file.
                var importedIds = CollectImportedMaterializedAssetIds(sourceDocument, sourceCatalog);
                foreach (var assetId in referencedAssetIds)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (!sourceCatalog.TryGetValue(assetId, out var sourceAsset))
                    {
                        return new DetachedBoardAssets(
                            detachedAssets,
                            "The source package is missing referenced packed asset '" + assetId + "'.");
                    }
                    // Bytes come from the retained copy, a source path hint, or the source
                    // package's blob store, in that order.
                    byte[] bytes = ReadImportedAssetBytes(sourcePath, sourceAsset);
                    if (bytes.Length == 0)
                    {
                        return new DetachedBoardAssets(
                            detachedAssets,
                            "The source package contains an empty referenced packed asset '" + assetId + "'.");
                    }
                    // The hash is recomputed from the bytes and replaces the recorded one. A
                    // recorded hash is only checked when it is not blank.
                    string actualHash = Convert.ToHexString(SHA256.HashData(bytes));
                    if (!string.IsNullOrWhiteSpace(sourceAsset.ContentHash) &&
                        !string.Equals(sourceAsset.ContentHash, actualHash, StringComparison.OrdinalIgnoreCase))
                    {
                        return new DetachedBoardAssets(
                            detachedAssets,
                            "Packed asset '" + assetId + "' does not match its recorded content hash.");
                    }
                    // The copy gets a zero offset, this byte length and no source hint, and the
                    // bytes themselves are attached as retained bytes.
                    detachedAssets.Add(assetId, new PackedAssetRecord
                    {
                        PackedAssetId = sourceAsset.PackedAssetId,
                        ContentHash = actualHash,
                        Kind = sourceAsset.Kind,
                        OriginalName = sourceAsset.OriginalName,
                        MimeType = sourceAsset.MimeType,
                        Extension = sourceAsset.Extension,
                        Width = sourceAsset.Width,
                        Height = sourceAsset.Height,
                        Duration = sourceAsset.Duration,
                        BlobOffset = 0L,
                        BlobLength = bytes.Length,
                        PreviewAssetId = sourceAsset.PreviewAssetId,
                        PosterAssetId = sourceAsset.PosterAssetId,
                        SourcePathHint = null,
                        TransientEncodedBytes = bytes
                    });
                    // Assets reached without raster layers get a materialized file path.
                    // Layer-only pixel assets stay in memory only.
                    if (importedIds.Contains(assetId))
                        detachedAssets[assetId].MaterializedPathHint = MaterializeTransientPackedAsset(detachedAssets[assetId]);
                }
                return new DetachedBoardAssets(detachedAssets, string.Empty);
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so it is not folded into the generic failure below.
                throw;
            }
            catch (Exception exception)
            {
                // Missing files, blob read errors and materialization errors all end up here, as
                // one message with the records copied so far.
                return new DetachedBoardAssets(
                    detachedAssets,
                    "The source board's embedded media could not be copied: " + exception.Message);
            }
        }

        /// <summary>
        /// Returns the asset's bytes from the first source that has them. When none of the three
        /// sources is available, it throws FileNotFoundException.
        /// </summary>
        static byte[] ReadImportedAssetBytes(string sourcePath, PackedAssetRecord asset)
        {
            // A copy of the retained bytes is returned, so the new record never shares an array
            // with the source record.
            if (asset.TransientEncodedBytes is { Length: > 0 } retained)
                return retained.ToArray();
            if (!string.IsNullOrWhiteSpace(asset.SourcePathHint))
            {
                if (File.Exists(asset.SourcePathHint))
                    return File.ReadAllBytes(asset.SourcePathHint);
                if (InRefPackageMediaSource.TryReadBytes(asset.SourcePathHint, out var packageMedia, out _))
                    return packageMedia;
            }
            // Reads the blob at the record's offset and length from the source package file.
            if (!string.IsNullOrWhiteSpace(sourcePath) && File.Exists(sourcePath))
                return InRefBlobStore.ReadBlob(sourcePath, asset);
            throw new FileNotFoundException(
                "The source for packed asset '" + asset.PackedAssetId + "' is unavailable.",
                sourcePath);
        }

        /// <summary>
        /// Same walk as CollectReferencedPackedAssetIds, including the preview and poster closure,
        /// but raster layer pixel ids are not seeded, so only reachable non-layer assets count.
        /// </summary>
        static HashSet<string> CollectImportedMaterializedAssetIds(
            BoardDocument document,
            IReadOnlyDictionary<string, PackedAssetRecord> catalog)
        {
            var assetIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string assetId)
            {
                if (!string.IsNullOrWhiteSpace(assetId)) assetIds.Add(assetId.Trim());
            }
            foreach (var item in document.Items ?? new List<BoardDocument.BoardItemDto>())
            {
                Add(item.PackedMedia?.PackedAssetId);
                Add(item.PackedMedia?.PreviewAssetId);
                Add(item.PackedMedia?.PosterAssetId);
                Add(item.TextFontAssetId);
                AddModelMaterialAssetIds(item.ModelMaterial, Add);
                Add(item.RasterDocument?.OriginalSourceAssetId);
            }
            var pending = new Queue<string>(assetIds);
            void AddPending(string assetId)
            {
                if (string.IsNullOrWhiteSpace(assetId)) return;
                string trimmed = assetId.Trim();
                if (assetIds.Add(trimmed)) pending.Enqueue(trimmed);
            }
            while (pending.Count > 0)
            {
                if (!catalog.TryGetValue(pending.Dequeue(), out var asset)) continue;
                AddPending(asset.PreviewAssetId);
                AddPending(asset.PosterAssetId);
            }
            return assetIds;
        }


        /// <summary>
        /// The catalog row of a packed asset in a durable package, when an item or the board of that
        /// package still references it.
        /// </summary>
        private sealed record DestinationAssetOwner(PackedAssetRecord Record)
        {
            /// <summary>The row points at stored bytes that can be read back from the package.</summary>
            public bool HasRenderableHighResSource => Record.BlobLength > 0;
        }

        /// <summary>
        /// Finds the catalog row for assetId, but only when the document's items or its watermark
        /// still reference that id. A row that nothing references counts as no owner.
        /// </summary>
        static bool TryFindOwner(BoardDocument document, string assetId, out DestinationAssetOwner owner)
        {
            owner = null;
            if (document == null || string.IsNullOrWhiteSpace(assetId)) return false;
            var referenced = CollectReferencedPackedAssetIds(document);
            // The watermark is added here because item references alone do not include it.
            if (!string.IsNullOrWhiteSpace(document.Security?.WatermarkPackedAssetId))
                referenced.Add(document.Security.WatermarkPackedAssetId.Trim());
            if (!referenced.Contains(assetId.Trim())) return false;
            // The first row whose id equals the trimmed id, ignoring case, is used.
            var record = (document.PackedAssets ?? new List<PackedAssetRecord>())
                .FirstOrDefault(asset => asset != null &&
                                         string.Equals(asset.PackedAssetId, assetId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (record == null) return false;
            owner = new DestinationAssetOwner(record);
            return true;
        }

        /// <summary>
        /// Hashes are trimmed and compared ignoring case. Either hash being blank means no match.
        /// </summary>
        static bool PackedAssetHashesMatch(string first, string second)
            => !string.IsNullOrWhiteSpace(first) && !string.IsNullOrWhiteSpace(second) &&
               string.Equals(first.Trim(), second.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>A blank expected hash accepts any non-empty bytes; otherwise the bytes must hash to it.</summary>
        static bool BytesMatchHash(string contentHash, byte[] bytes)
            => bytes is { Length: > 0 } &&
               (string.IsNullOrWhiteSpace(contentHash) || PackedAssetHashesMatch(contentHash, ComputePackedAssetHash(bytes)));

        /// <summary>
        /// The file stem of a title or path, with characters a file name cannot hold replaced by
        /// underscores. Blank input gives an empty string.
        /// </summary>
        static string SanitizePackageStem(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Only the file stem is kept, for example "C:\art\hero.png" gives "hero". Invalid
            // characters become underscores, so "What?" gives "What_".
            string stem = Path.GetFileNameWithoutExtension(value.Trim());
            var invalid = Path.GetInvalidFileNameChars();
            return new string(stem.Select(ch => invalid.Contains(ch) ? '_' : ch).ToArray()).Trim();
        }

        /// <summary>
        /// Where an item keeps the bytes of one of its packed assets on this machine: in memory,
        /// a materialized file, or its original source.
        /// </summary>
        static IEnumerable<string> GetMaterializedCandidates(ImageItemViewModel item, string assetId, PackedAssetKind kind, out byte[] retained)
        {
            retained = null;
            var candidates = new List<string>();
            // Ids are trimmed and compared ignoring case before matching one of the item's slots.
            bool Is(string id) => !string.IsNullOrWhiteSpace(id) && string.Equals(id.Trim(), assetId.Trim(), StringComparison.OrdinalIgnoreCase);
            // Only the first matching slot counts: primary, then preview, then poster, then font.
            // Candidate paths may be null and are skipped later by TryReadBytes.
            if (Is(item.PackedAssetId))
            {
                retained = item.GetPackedOriginalBytes();
                candidates.Add(item.PackedVideoMaterializedPath);
                candidates.Add(item.PackedModelMaterializedPath);
                candidates.Add(item.PackedAudioMaterializedPath);
                candidates.Add(item.CollaborationMaterializedPath);
                candidates.Add(item.Path);
            }
            else if (Is(item.PackedPreviewAssetId))
            {
                retained = item.GetPackedPreviewBytes();
                candidates.Add(item.PackedPreviewMaterializedPath);
            }
            else if (Is(item.PackedPosterAssetId))
            {
                retained = item.GetPackedPosterBytes();
                candidates.Add(item.PackedPosterMaterializedPath);
            }
            else if (kind == PackedAssetKind.Font && Is(item.TextFontAssetId))
            {
                // A font has no retained bytes, only its source path, and matches only when the
                // caller asks for the Font kind.
                candidates.Add(item.TextFontSourcePath);
            }
            return candidates;
        }

        /// <summary>
        /// Looks through the current board's items for bytes of the asset that match its recorded
        /// hash, when one is recorded.
        /// </summary>
        bool TryFindCurrentProjectionBytes(string assetId, PackedAssetKind kind, string contentHash, out byte[] bytes)
        {
            // The first item whose retained bytes match wins. If they do not, that item's
            // candidate files are read before the search moves on, and with a blank hash any
            // non-empty bytes are accepted.
            foreach (var item in Board.Items)
            {
                var candidates = GetMaterializedCandidates(item, assetId, kind, out var retained);
                if (BytesMatchHash(contentHash, retained)) { bytes = retained; return true; }
                if (TryReadBytes(candidates, out var read) && BytesMatchHash(contentHash, read)) { bytes = read; return true; }
            }
            bytes = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// The bytes given, when they match the recorded hash, else the verified bytes the current
        /// board holds for the asset.
        /// </summary>
        bool TryResolveVerifiedMaterialization(string assetId, PackedAssetKind kind, string contentHash, byte[] bytes, out byte[] verifiedBytes)
        {
            // Supplied bytes are preferred whenever they are non-empty and fit the hash. Only then
            // are the board's items searched.
            if (BytesMatchHash(contentHash, bytes)) { verifiedBytes = bytes; return true; }
            return TryFindCurrentProjectionBytes(assetId, kind, contentHash, out verifiedBytes);
        }

        /// <summary>
        /// Reads the owner's blob from the current board's durable package and checks it against
        /// both the catalog row's hash and the expected one.
        /// </summary>
        bool TryResolveVerifiedMaterialization(DestinationAssetOwner owner, string assetId, PackedAssetKind kind, string contentHash, out byte[] verifiedBytes)
        {
            verifiedBytes = Array.Empty<byte>();
            // Only a saved board and an owner row that points at a stored blob can be read back.
            if (owner == null || !owner.HasRenderableHighResSource || string.IsNullOrWhiteSpace(Board.FilePath)) return false;
            // A kind mismatch rejects the owner unless either side is Unknown.
            if (owner.Record.Kind != PackedAssetKind.Unknown && kind != PackedAssetKind.Unknown && owner.Record.Kind != kind) return false;
            byte[] bytes;
            // Only I/O, data and access failures are turned into false. Any other exception
            // propagates to the inventory's catch.
            try { bytes = InRefBlobStore.ReadBlob(Board.FilePath, owner.Record); }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException) { return false; }
            // Both the owner row's hash and the expected hash must accept the bytes. A blank hash
            // on either side accepts any non-empty bytes.
            if (!BytesMatchHash(owner.Record.ContentHash, bytes) || !BytesMatchHash(contentHash, bytes)) return false;
            verifiedBytes = bytes;
            return true;
        }

        /// <summary>
        /// Without a durable package, the item that owns the asset as its primary media may still
        /// hold its original source; its bytes count only when they match the recorded hash.
        /// </summary>
        bool ItemHasVerifiedAssetFallback(string assetId, PackedAssetKind kind, string contentHash, out byte[] bytes)
        {
            // Only items whose primary asset id equals assetId are considered. Previews, posters
            // and fonts never match here.
            foreach (var item in Board.Items)
            {
                if (!string.Equals(item.PackedAssetId?.Trim(), assetId?.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
                // Items whose primary kind differs from the requested kind are skipped unless
                // Unknown was requested.
                if (kind != PackedAssetKind.Unknown && GetPrimaryKind(item.Kind) != kind) continue;
                // The packed source hint is tried before the item's own source path.
                if (TryReadBytes(new[] { item.PackedSourcePathHint, item.SourcePath }, out var read) && BytesMatchHash(contentHash, read))
                {
                    bytes = read;
                    return true;
                }
            }
            bytes = Array.Empty<byte>();
            return false;
        }

        /// <summary>
        /// The catalog descriptor the item's own packed state gives for its primary asset; null for
        /// any other id (previews, posters, fonts, board-level assets).
        /// </summary>
        static PackedAssetRecord BuildRecordDescriptorForVerifiedTransientAsset(ImageItemViewModel item, string assetId)
        {
            // A null item, a blank primary id, or an id that is not the item's primary one yields
            // null.
            if (item == null || string.IsNullOrWhiteSpace(item.PackedAssetId) ||
                !string.Equals(item.PackedAssetId.Trim(), assetId?.Trim(), StringComparison.OrdinalIgnoreCase))
                return null;
            // Duration is filled in only for videos. No blob span is set, so the record describes
            // content but no stored location.
            return new PackedAssetRecord
            {
                PackedAssetId = item.PackedAssetId,
                ContentHash = item.PackedContentHash,
                Kind = GetPrimaryKind(item.Kind),
                OriginalName = item.PackedOriginalName,
                MimeType = item.PackedMimeType,
                Extension = item.PackedExtension,
                Width = item.PixelWidth,
                Height = item.PixelHeight,
                Duration = item.Kind == ImageItemViewModel.BoardObjectKind.Video ? item.VideoDurationSeconds : null,
                PreviewAssetId = item.PackedPreviewAssetId,
                PosterAssetId = item.PackedPosterAssetId
            };
        }

        /// <summary>
        /// When the current board's durable package already stores the same content under this id,
        /// its stored catalog row is adopted, so a transient copy never replaces a stored record.
        /// </summary>
        bool TryAdoptAuthoritativeRecordFromComparableTransient(ImageItemViewModel item, string assetId, out PackedAssetRecord adopted)
        {
            adopted = null;
            string packagePath = Board.FilePath;
            // Adoption needs a saved board, a readable durable document, an owner that still
            // references the id, and a stored blob.
            if (string.IsNullOrWhiteSpace(packagePath) ||
                !PackageWriteCoordinator.TryReadDurableDocumentForProjection(packagePath, out var document) ||
                !TryFindOwner(document, assetId, out var owner) ||
                !owner.HasRenderableHighResSource)
                return false;
            var transient = BuildRecordDescriptorForVerifiedTransientAsset(item, assetId);
            // When the item describes this id as its primary asset, its kind and hash must agree
            // with the stored row.
            if (transient != null && !PackedAssetIdentityMatches(transient, owner.Record))
                return false;
            // The stored blob is read back and must match the row's own hash before the row is
            // trusted.
            if (!TryResolveVerifiedMaterialization(owner, assetId, owner.Record.Kind, owner.Record.ContentHash, out _))
                return false;
            var stored = owner.Record;
            // The stored row is copied along with its blob offset and length, so the entry keeps
            // pointing at the bytes already in the package.
            adopted = new PackedAssetRecord
            {
                PackedAssetId = assetId,
                ContentHash = stored.ContentHash,
                Kind = stored.Kind,
                OriginalName = stored.OriginalName,
                MimeType = stored.MimeType,
                Extension = stored.Extension,
                Width = stored.Width,
                Height = stored.Height,
                Duration = stored.Duration,
                PreviewAssetId = stored.PreviewAssetId,
                PosterAssetId = stored.PosterAssetId,
                BlobOffset = stored.BlobOffset,
                BlobLength = stored.BlobLength
            };
            return true;
        }

        static void AddModelMaterialAssetIds(
            InRef.Models.ModelMaterialSettings material,
            Action<string> addAssetId)
        {
            // All eight texture slots are passed on, blank ones included. Blank ids are left to
            // the callback to skip.
            if (material == null) return;
            addAssetId(material.BaseColorAssetId);
            addAssetId(material.NormalAssetId);
            addAssetId(material.HeightAssetId);
            addAssetId(material.RoughnessAssetId);
            addAssetId(material.MetallicAssetId);
            addAssetId(material.EmissiveAssetId);
            addAssetId(material.OpacityAssetId);
            addAssetId(material.AmbientOcclusionAssetId);
        }
    }
}
