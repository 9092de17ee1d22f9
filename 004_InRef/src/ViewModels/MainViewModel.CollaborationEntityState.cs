/*
 * Converts board items, links, feedback notes and board settings to and from the JSON state
 * exchanged with collaboration peers, and applies incoming state to a board. Outgoing items go
 * through the same document builder used for saving, then have local paths and file stamps cleared
 * and a content-hash asset descriptor attached. Incoming state enters through
 * ApplyCollaborationEntityState, which dispatches by entity kind. The item, link and note handlers
 * each deserialize a DTO, check the Guid id, remove any entity with that id and add a newly built
 * replacement without marking the board dirty. The caller's markEdited flag then decides a single
 * dirty mark. DeleteCollaborationEntity removes by kind and id and does nothing when the id is not
 * on the board.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using InRef.Collaboration.Infrastructure;
using InRef.Collaboration.Protocol;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using static InRef.Models.BoardDocument;
using InRef.Services;
using InRef.Services.Package;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The metadata path is only the document path handed to the builder; when the board file has
    /// no directory, the temp directory is used instead so the combine still gets a base.
    /// </summary>
    private JsonElement SerializeCollaborationItem(BoardViewModel board, ImageItemViewModel item)
    {
        // Local paths never leave the owner. Peers resolve bytes through the content hash.
        var metadataPath = Path.Combine(Path.GetDirectoryName(board.FilePath) ?? Path.GetTempPath(), "collaboration-metadata.json");
        // Builds a document holding just this item and no links, and takes its one DTO; Single
        // throws if the builder yields anything other than exactly one item.
        var dto = BuildDocumentForPath(board, metadataPath, true, null, new[] { item }, Array.Empty<BoardLinkViewModel>(), false, false, false, false).Items.Single();
        dto.Path = string.Empty;
        dto.LinkedFolderPath = null;
        dto.LinkedFolderRelativePath = null;
        dto.TextFontSourcePath = null;
        dto.ModelPreviewPath = null;
        // The model material goes through CollaborationMaterialTransfer.CreateSafe before it is
        // sent; the receiver rebuilds it with CreateCollaborationRestoredModelMaterial.
        dto.ModelMaterial = CreateCollaborationSafeModelMaterial(dto.ModelMaterial);
        // Each video reference is replaced by whatever RetainRemoteMediaUrl returns, so only the
        // references it keeps reach the peer.
        dto.VideoUrl = RetainRemoteMediaUrl(dto.VideoUrl);
        dto.VideoEmbedUrl = RetainRemoteMediaUrl(dto.VideoEmbedUrl);
        dto.VideoPosterPath = RetainRemoteMediaUrl(dto.VideoPosterPath);
        // The write time and size describe this peer's file and are zeroed; the asset length
        // travels in the descriptor instead.
        dto.LastWriteTicks = 0; dto.FileSize = 0;
        // Only the file name of the raster source is sent, and the import warning is dropped.
        if (dto.RasterDocument is not null) { dto.RasterDocument.SourceName = TryGetFileName(dto.RasterDocument.SourceName); dto.RasterDocument.ImportWarning = null; }
        // Round-trips through a JsonNode so that a property the DTO lacks can be added; a null
        // parse result throws.
        var serialized = JsonNode.Parse(JsonSerializer.Serialize(dto, CollaborationProtocolJson.Options))?.AsObject()
            ?? throw new JsonException("A board item could not be serialized for collaboration.");
        var descriptor = CreateCollaborationAssetDescriptor(item);
        if (descriptor is not null)
        {
            // The receiver looks for this exact property name in ApplyCollaborationItemState and
            // reads it through CollaborationAssetCache.TryReadDescriptor.
            serialized["collaborationAsset"] = JsonSerializer.SerializeToNode(descriptor, CollaborationProtocolJson.Options);
        }
        return CloneNode(serialized);
    }

    /// <summary>
    /// Thin wrapper over CollaborationMaterialTransfer.CreateSafe, used on both the send and
    /// receive paths.
    /// </summary>
    internal static ModelMaterialSettings CreateCollaborationSafeModelMaterial(ModelMaterialSettings source) =>
        CollaborationMaterialTransfer.CreateSafe(source);

    /// <summary>
    /// Treats every optional material field as present in the delta, so all of them come from the
    /// incoming material.
    /// </summary>
    internal static ModelMaterialSettings CreateCollaborationRestoredModelMaterial(ModelMaterialSettings incoming, ModelMaterialSettings existingLocal) =>
        CreateCollaborationRestoredModelMaterial(incoming, existingLocal,
            hasParallaxOcclusionEnabled: true, hasParallaxDepth: true, hasParallaxSteps: true,
            hasAlbedoSaturation: true,
            hasRoughnessInputMin: true,
            hasRoughnessInputMax: true,
            hasRoughnessOutputMin: true,
            hasRoughnessOutputMax: true);

    /// <summary>
    /// Each has-flag tells Restore whether that field appeared in the peer's JSON. The last five
    /// default to false, so a caller that passes only the three parallax flags treats saturation
    /// and roughness ranges as absent.
    /// </summary>
    internal static ModelMaterialSettings CreateCollaborationRestoredModelMaterial(
        ModelMaterialSettings incoming,
        ModelMaterialSettings existingLocal,
        bool hasParallaxOcclusionEnabled,
        bool hasParallaxDepth,
        bool hasParallaxSteps,
        bool hasAlbedoSaturation = false,
        bool hasRoughnessInputMin = false,
        bool hasRoughnessInputMax = false,
        bool hasRoughnessOutputMin = false,
        bool hasRoughnessOutputMax = false) =>
        CollaborationMaterialTransfer.Restore(incoming, existingLocal,
            hasParallaxOcclusionEnabled, hasParallaxDepth, hasParallaxSteps,
            hasAlbedoSaturation, hasRoughnessInputMin, hasRoughnessInputMax,
            hasRoughnessOutputMin, hasRoughnessOutputMax);

    internal static void PreserveMissingCollaborationModelViewSettings(
        BoardItemDto incoming,
        ImageItemViewModel? existing)
    {
        // Keep these view settings for a model that already exists on this peer,
        // but inherit model defaults for newly-added models.
        if (existing is not { Kind: ImageItemViewModel.BoardObjectKind.Model })
        {
            return;
        }

        // Each ??= fills only a field the peer left null: incoming orbit light null with existing
        // true gives true, while an explicit incoming false stays false.
        incoming.ModelThreePointLightingEnabled ??= existing.ModelThreePointLightingEnabled;
        incoming.ModelOrbitLightEnabled ??= existing.ModelOrbitLightEnabled;
        incoming.ModelOrbitLightAngleDegrees ??= existing.ModelOrbitLightAngleDegrees;
        incoming.ModelKeepInFrameEnabled ??= existing.ModelKeepInFrameEnabled;
        // The view model holds an enum, but the DTO stores the render mode as a byte.
        incoming.ModelRenderMode ??= (byte)existing.ModelRenderMode;
    }

    /// <summary>
    /// Enum members are narrowed to bytes to fit the DTO; ApplyCollaborationLinkState casts them
    /// back and checks that the style values are defined.
    /// </summary>
    private static JsonElement SerializeCollaborationLink(BoardLinkViewModel link) => JsonSerializer.SerializeToElement(new BoardLinkDto
    {
        Id = link.Id,
        FromId = link.FromId,
        FromPort = (byte)link.FromPort,
        ToId = link.ToId,
        ToPort = (byte)link.ToPort,
        FromEndpointKind = (byte)link.FromEndpointKind,
        ToEndpointKind = (byte)link.ToEndpointKind,
        FromWorldX = link.FromWorldX,
        FromWorldY = link.FromWorldY,
        ToWorldX = link.ToWorldX,
        ToWorldY = link.ToWorldY,
        Style = (byte)link.Style,
        LinePattern = (byte)link.LinePattern,
        StrokeWidthPx = link.StrokeWidthPx,
        TipStyle = (byte)link.TipStyle,
        ColorArgb = link.ColorArgb,
    }, CollaborationProtocolJson.Options);

    /// <summary>
    /// Marker style is sent as an int; the receiver falls back to Circle when the value is not a
    /// defined member.
    /// </summary>
    private static JsonElement SerializeCollaborationFeedbackNote(BoardFeedbackNoteViewModel note) => JsonSerializer.SerializeToElement(new FeedbackNoteDto
    {
        Id = note.Id,
        X = note.X,
        Y = note.Y,
        Body = note.Body,
        ColorArgb = note.ColorArgb,
        MarkerStyle = (int)note.MarkerStyle,
        MarkerScale = note.MarkerScale,
        MarkerRotationDegrees = note.MarkerRotationDegrees,
        ParentItemId = note.ParentItemId,
        AuthorUserId = note.AuthorUserId,
        AuthorEmail = note.AuthorEmail,
        AuthorDisplayName = note.AuthorDisplayName,
        AssigneeUserId = note.AssigneeUserId,
        AssigneeEmail = note.AssigneeEmail,
        AssigneeDisplayName = note.AssigneeDisplayName,
        CreatedUtc = note.CreatedUtc,
        IsResolved = note.IsResolved,
        ResolvedUtc = note.ResolvedUtc,
        ResolvedByUserId = note.ResolvedByUserId,
        ResolvedByEmail = note.ResolvedByEmail,
        ResolvedByDisplayName = note.ResolvedByDisplayName,
    }, CollaborationProtocolJson.Options);

    /// <summary>
    /// The palettes are copied with ToArray, and each gradient becomes its own inner array, so the
    /// state is a snapshot rather than a view over the board's live collections.
    /// </summary>
    private static JsonElement SerializeCollaborationBoardSettings(BoardViewModel board) => JsonSerializer.SerializeToElement(new CollaborationBoardSettingsState
    {
        ColorPaletteArgb = board.ColorPaletteArgb.ToArray(),
        ColorGradientPaletteArgb = board.ColorGradientPaletteArgb.Select(gradient => gradient.ToArray()).ToArray(),
        UseRelativePaths = board.Settings.UseRelativePaths,
        HugeImageThreshold = board.Settings.HugeImageThreshold,
        PreviewDecodeWidth = board.Settings.PreviewDecodeWidth,
        MaxLodDecodeWidth = board.Settings.MaxLodDecodeWidth,
        ShowGrid = board.Settings.ShowGrid,
        GridStep = board.Settings.GridStep,
        GridStyle = (byte)board.Settings.GridStyle,
        SnapEnabled = board.Settings.SnapEnabled,
        SnapStep = board.Settings.SnapStep,
        AutoParentOnDrop = board.Settings.AutoParentOnDrop,
        ViewBookmarks = board.ViewBookmarks.CaptureDtos(),
    }, CollaborationProtocolJson.Options);

    /// <summary>
    /// Returns null only when there is no hash, no packed asset id and no readable local file
    /// length; any one of these is enough to describe an asset.
    /// </summary>
    private static CollaborationAssetDescriptor? CreateCollaborationAssetDescriptor(ImageItemViewModel item)
    {
        var sha256 = NormalizeSha256(item.PackedContentHash);
        var localPath = GetCollaborationLocalAssetPath(item);
        // A null length means no readable file was found at the chosen path, which may itself be
        // empty.
        var diskLength = TryGetFileLength(localPath);
        if (string.IsNullOrEmpty(sha256) && string.IsNullOrWhiteSpace(item.PackedAssetId) && !diskLength.HasValue)
        {
            return null;
        }

        // The packed original name is preferred; otherwise the file name of the local path is
        // used.
        var sourceName = TryGetFileName(!string.IsNullOrWhiteSpace(item.PackedOriginalName) ? item.PackedOriginalName : localPath);
        // The length falls back from the stored collaboration length, to the length on disk, to 0:
        // with no stored length and a 1024-byte file, 1024 is sent.
        return new CollaborationAssetDescriptor(
            item.PackedAssetId ?? string.Empty,
            sha256,
            sourceName,
            item.PackedMimeType ?? string.Empty,
            !string.IsNullOrWhiteSpace(item.PackedExtension) ? item.PackedExtension : TryGetExtension(sourceName),
            item.CollaborationAssetLength ?? diskLength ?? 0);
    }

    /// <summary>
    /// Entry point for peer updates. The kind string picks the handler, and markEdited decides
    /// whether the board is marked dirty and edited once everything is applied.
    /// </summary>
    private void ApplyCollaborationEntityState(
        BoardTabViewModel tab,
        string entityKind,
        string entityId,
        JsonElement state,
        bool markEdited)
    {
        var board = tab.Board;
        // Rejected before dispatch, so no handler ever sees a non-object payload.
        if (state.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Collaboration entity state must be a JSON object.");
        }

        switch (entityKind)
        {
            case "item":
                ApplyCollaborationItemState(board, entityId, state);
                break;
            case "link":
                ApplyCollaborationLinkState(board, entityId, state);
                break;
            case "feedbackNote":
                ApplyCollaborationFeedbackNoteState(board, entityId, state);
                break;
            case "board":
                // The board entity has a single fixed id, compared ordinally, so "Settings" is
                // rejected.
                if (!string.Equals(entityId, "settings", StringComparison.Ordinal))
                {
                    throw new InvalidDataException("The collaboration board-settings id is invalid.");
                }

                ApplyCollaborationBoardSettingsState(board, state);
                break;
            default:
                throw new InvalidDataException($"Unknown collaboration entity kind '{entityKind}'.");
        }

        // The item, link and note handlers add and remove with markDirty false, so this is the
        // only dirty mark that a synced change produces here.
        if (markEdited)
        {
            board.MarkDirtyAndEdited();
        }
    }

    /// <summary>
    /// Checks run in order: the board kind first, then unknown kinds, then the id. An unknown kind
    /// with a bad id therefore reports the kind error.
    /// </summary>
    private static void DeleteCollaborationEntity(BoardViewModel board, string entityKind, string entityId)
    {
        if (entityKind == "board")
        {
            throw new InvalidDataException("Board settings cannot be deleted.");
        }
        if (entityKind is not ("item" or "link" or "feedbackNote"))
        {
            throw new InvalidDataException($"Unknown collaboration entity kind '{entityKind}'.");
        }
        // An empty Guid is refused even though it parses.
        if (!Guid.TryParse(entityId, out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The collaboration entity id is invalid.");
        }

        switch (entityKind)
        {
            case "item":
                // An id that is not on the board is ignored, so a repeated delete is a no-op.
                var item = board.Items.FirstOrDefault(item => item.Id == id);
                if (item is not null)
                {
                    // The board is never marked dirty by a remote delete.
                    board.Remove(item, markDirty: false);
                }
                break;
            case "link":
                var link = board.Links.FirstOrDefault(link => link.Id == id);
                if (link is not null)
                {
                    board.RemoveLink(link, markDirty: false);
                }
                break;
            case "feedbackNote":
                var note = board.FeedbackNotes.FirstOrDefault(note => note.Id == id);
                if (note is not null)
                {
                    board.RemoveFeedbackNote(note, markDirty: false);
                }
                break;
        }
    }

    /// <summary>
    /// Rebuilds the item from the peer's state and swaps it in place of any existing item with the
    /// same id, keeping selection, child and folder links, and the active-model binding.
    /// </summary>
    private void ApplyCollaborationItemState(BoardViewModel board, string entityId, JsonElement state)
    {
        // Deserialization runs before the id check, so malformed JSON fails with a JsonException
        // before the id is looked at.
        var dto = JsonSerializer.Deserialize<BoardItemDto>(state.GetRawText(), CollaborationProtocolJson.Options)
            ?? throw new InvalidDataException("The collaboration item state was empty.");
        if (!Guid.TryParse(entityId, out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The collaboration item id is invalid.");
        }

        // The id from the entity key overrides any id inside the payload.
        dto.Id = id;
        var existing = board.Items.FirstOrDefault(item => item.Id == id);
        // An incoming Video state for an id that is currently a Model throws rather than replacing
        // it.
        if (existing is not null && dto.Kind != (byte)existing.Kind)
        {
            throw new InvalidDataException("A collaboration item cannot change its entity kind in place.");
        }

        // Restore only the material fields present in the peer delta. An absent
        // field inherits this peer's existing model material (or a fresh model
        // default for a new model).
        var hasModelMaterial = state.TryGetProperty("modelMaterial", out var modelMaterialElement)
            && modelMaterialElement.ValueKind == JsonValueKind.Object;
        // Uses the existing material only when the existing item is a Model. Each flag is true
        // only if the modelMaterial object carries that property, and this runs on the unsanitized
        // incoming material.
        var restoredModelMaterial = CreateCollaborationRestoredModelMaterial(dto.ModelMaterial,
            existing is { Kind: ImageItemViewModel.BoardObjectKind.Model } ? existing.ModelMaterial : null,
            hasModelMaterial && modelMaterialElement.TryGetProperty("parallaxOcclusionEnabled", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("parallaxDepth", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("parallaxSteps", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("albedoSaturation", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("roughnessInputMin", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("roughnessInputMax", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("roughnessOutputMin", out _),
            hasModelMaterial && modelMaterialElement.TryGetProperty("roughnessOutputMax", out _));
        // The DTO copy is sanitized separately; for models it is later overridden by
        // restoredModelMaterial when that is not null.
        dto.ModelMaterial = CreateCollaborationSafeModelMaterial(dto.ModelMaterial);
        PreserveMissingCollaborationModelViewSettings(dto, existing);
        CollaborationAssetDescriptor? descriptor = null;
        // A present but unreadable descriptor throws; an absent one leaves descriptor null, and
        // the item is then built without asset metadata.
        if (state.TryGetProperty("collaborationAsset", out _)
            && !CollaborationAssetCache.TryReadDescriptor(state, out descriptor))
        {
            throw new InvalidDataException("The collaboration item asset descriptor was empty.");
        }

        // The existing local source is reused only when the existing item's normalized hash equals
        // the descriptor hash.
        var hasMatchingRuntimeSource = descriptor is not null
            && existing is not null
            && string.Equals(NormalizeSha256(existing.PackedContentHash), descriptor.Sha256, StringComparison.Ordinal);
        // Without a hash match, the path is emptied because the sender never ships its local
        // paths.
        dto.Path = hasMatchingRuntimeSource ? existing!.Path : string.Empty;
        dto.LinkedFolderPath = null;
        dto.LinkedFolderRelativePath = null;
        dto.TextFontSourcePath = null;
        dto.ModelPreviewPath = null;
        dto.VideoUrl = RetainRemoteMediaUrl(dto.VideoUrl);
        dto.VideoEmbedUrl = RetainRemoteMediaUrl(dto.VideoEmbedUrl);
        dto.VideoPosterPath = RetainRemoteMediaUrl(dto.VideoPosterPath);
        if (dto.RasterDocument is not null)
        {
            dto.RasterDocument.SourceName = TryGetFileName(dto.RasterDocument.SourceName);
            dto.RasterDocument.ImportWarning = null;
        }

        // An empty string is used when the board has no file directory.
        var boardDirectory = Path.GetDirectoryName(board.FilePath) ?? string.Empty;
        // Built with an empty packed-asset record map, so no package records are resolved here;
        // asset metadata is applied from the descriptor instead.
        var replacement = CreateRestoredBoardItem(
            dto,
            57,
            string.Empty,
            boardDirectory,
            new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase));
        // Applies the material restored from the delta over the one built from the sanitized DTO.
        if (replacement.Kind == ImageItemViewModel.BoardObjectKind.Model && restoredModelMaterial is not null)
        {
            replacement.ModelMaterial = restoredModelMaterial;
        }

        // Selection belongs to this peer and is carried over from the replaced item.
        var wasSelected = existing?.IsSelected ?? false;
        // Only the active board drives the active model; a model synced into a
        // background tab must not replace it.
        var wasActiveModel = ReferenceEquals(board, Board) && ActiveModelItem?.Id == id;
        // Children and folder members are captured before removal so they can be pointed at the
        // same id again once the replacement is added.
        var directChildIds = existing is null
            ? Array.Empty<ImageItemViewModel>()
            : board.Items.Where(item => item.Id != id && item.ParentId == id).ToArray();
        var folderChildIds = existing is null
            ? Array.Empty<ImageItemViewModel>()
            : board.Items.Where(item => item.Id != id && item.FolderId == id).ToArray();
        // Removal, metadata, add and reassignment all happen inside one bulk-load scope that ends
        // with the using block.
        using (board.BeginBulkLoad())
        {
            if (existing is not null)
            {
                board.Remove(existing, markDirty: false);
            }
            // The descriptor's id, name, MIME type, extension, hash and length overwrite the
            // packed fields on the replacement.
            if (descriptor is not null)
            {
                ApplyCollaborationAssetMetadata(replacement, descriptor);
            }
            // The descriptor is never null here because a hash match requires it.
            if (hasMatchingRuntimeSource && existing is not null)
            {
                PreserveCollaborationRuntimeSource(existing, replacement, descriptor!);
            }

            replacement.IsSelected = wasSelected;
            // autoAssignName is false so the synced name is kept as received.
            board.Add(replacement, markDirty: false, autoAssignName: false);
            foreach (var child in directChildIds)
            {
                child.ParentId = id;
            }
            foreach (var member in folderChildIds)
            {
                member.FolderId = id;
            }
        }

        // The revision counters are bumped and raised so that listeners on the active model pick
        // up the new instance.
        if (wasActiveModel && replacement.Kind == ImageItemViewModel.BoardObjectKind.Model)
        {
            ActiveModelItem = replacement;
            _activeModelMaterialRevision++;
            _activeModelViewSettingsRevision++;
            Raise(nameof(ActiveModelMaterialRevision));
            Raise(nameof(ActiveModelViewSettingsRevision));
        }

        // Pending viewport requests are dropped after an item replacement.
        _viewportRequestOrder.Clear();
    }

    /// <summary>
    /// Picks the first non-blank candidate path for the item's kind. For a video with no
    /// materialized paths and a LocalFile source whose URL is clip.mp4, the result is clip.mp4.
    /// </summary>
    private static string GetCollaborationLocalAssetPath(ImageItemViewModel item)
    {
        var candidate = item.Kind switch
        {
            ImageItemViewModel.BoardObjectKind.Video => new[]
            {
                item.CollaborationMaterializedPath,
                item.PackedVideoMaterializedPath,
                item.VideoSourceKind == VideoSourceKind.LocalFile ? item.VideoUrl : string.Empty,
                item.Path,
                item.PackedSourcePathHint,
            },
            ImageItemViewModel.BoardObjectKind.Model => new[]
            {
                item.CollaborationMaterializedPath,
                item.PackedModelMaterializedPath,
                item.Path,
                item.PackedSourcePathHint,
            },
            ImageItemViewModel.BoardObjectKind.Audio => new[]
            {
                item.CollaborationMaterializedPath,
                item.PackedAudioMaterializedPath,
                item.Path,
                item.PackedSourcePathHint,
            },
            _ => new[]
            {
                item.CollaborationMaterializedPath,
                item.Path,
                item.PackedSourcePathHint,
            },
        };
        // Returns an empty string when every candidate is blank.
        return candidate.FirstOrDefault(candidate => !string.IsNullOrWhiteSpace(candidate)) ?? string.Empty;
    }

    /// <summary>
    /// Copies the descriptor onto the item's packed-asset fields so that later serialization sends
    /// the same asset identity.
    /// </summary>
    private static void ApplyCollaborationAssetMetadata(
        ImageItemViewModel item,
        CollaborationAssetDescriptor descriptor)
    {
        item.PackedAssetId = descriptor.AssetId;
        item.PackedOriginalName = descriptor.OriginalName;
        item.PackedMimeType = descriptor.MimeType;
        item.PackedExtension = descriptor.Extension;
        item.PackedContentHash = descriptor.Sha256;
        item.CollaborationAssetLength = descriptor.Length;
    }

    /// <summary>
    /// Prefers the existing local file when it is not a package media source and its size equals
    /// the descriptor length. Otherwise it copies the package pointers so the replacement reads
    /// from the same package.
    /// </summary>
    private static void PreserveCollaborationRuntimeSource(
        ImageItemViewModel existing,
        ImageItemViewModel replacement,
        CollaborationAssetDescriptor descriptor)
    {
        var existingLocalPath = GetCollaborationLocalAssetPath(existing);
        if (!string.IsNullOrWhiteSpace(existingLocalPath)
            && !InRefPackageMediaSource.IsPackageMediaSource(existingLocalPath)
            && TryGetFileLength(existingLocalPath) == descriptor.Length)
        {
            replacement.SetCollaborationMaterializedSource(existingLocalPath, descriptor.Length);
            return;
        }

        // Reached when the local file is missing, is inside a package, or differs in size from the
        // descriptor length.
        replacement.PackedPackagePath = existing.PackedPackagePath;
        replacement.PackedSourcePathHint = existing.PackedSourcePathHint;
        replacement.PackedVideoMaterializedPath = existing.PackedVideoMaterializedPath;
        replacement.PackedModelMaterializedPath = existing.PackedModelMaterializedPath;
        replacement.PackedAudioMaterializedPath = existing.PackedAudioMaterializedPath;
    }

    /// <summary>
    /// Rebuilds a link from the peer's state. Missing endpoint coordinates become 0, and undefined
    /// style values fall back to member 0.
    /// </summary>
    private static void ApplyCollaborationLinkState(BoardViewModel board, string entityId, JsonElement state)
    {
        var dto = JsonSerializer.Deserialize<BoardLinkDto>(state.GetRawText(), CollaborationProtocolJson.Options)
            ?? throw new InvalidDataException("The collaboration link state was empty.");
        if (!Guid.TryParse(entityId, out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The collaboration link id is invalid.");
        }

        dto.Id = id;
        var existing = board.Links.FirstOrDefault(link => link.Id == id);
        // A missing stroke width becomes 2, and a missing color becomes a fixed default; selection
        // is kept from the replaced link.
        var replacement = new BoardLinkViewModel
        {
            Id = id,
            FromId = dto.FromId,
            FromPort = (BoardLinkViewModel.Port)dto.FromPort,
            ToId = dto.ToId,
            ToPort = (BoardLinkViewModel.Port)dto.ToPort,
            FromEndpointKind = (BoardLinkViewModel.EndpointKind)(dto.FromEndpointKind ?? 0),
            ToEndpointKind = (BoardLinkViewModel.EndpointKind)(dto.ToEndpointKind ?? 0),
            FromWorldX = dto.FromWorldX ?? 0d,
            FromWorldY = dto.FromWorldY ?? 0d,
            ToWorldX = dto.ToWorldX ?? 0d,
            ToWorldY = dto.ToWorldY ?? 0d,
            Style = (BoardLinkViewModel.ArrowStyle)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowStyle), dto.Style ?? 0) ? dto.Style!.Value : 0),
            LinePattern = (BoardLinkViewModel.ArrowLinePattern)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowLinePattern), dto.LinePattern ?? 0)
                ? dto.LinePattern!.Value
                : 0),
            StrokeWidthPx = dto.StrokeWidthPx ?? 2d,
            TipStyle = (BoardLinkViewModel.ArrowTipStyle)(Enum.IsDefined(typeof(BoardLinkViewModel.ArrowTipStyle), dto.TipStyle ?? 0) ? dto.TipStyle!.Value : 0),
            ColorArgb = dto.ColorArgb ?? 0xDCE6E6E6u,
            IsSelected = existing?.IsSelected ?? false,
        };

        // The link is removed and added again rather than updated in place, and neither step marks
        // the board dirty.
        if (existing is not null)
        {
            board.RemoveLink(existing, markDirty: false);
        }
        board.AddLink(replacement, markDirty: false);
    }

    /// <summary>
    /// Replaces a feedback note by id. A zero color takes a fixed default, an undefined marker
    /// style becomes Circle, and a scale of zero or below becomes 1, so -0.5 gives 1.
    /// </summary>
    private static void ApplyCollaborationFeedbackNoteState(BoardViewModel board, string entityId, JsonElement state)
    {
        var dto = JsonSerializer.Deserialize<FeedbackNoteDto>(state.GetRawText(), CollaborationProtocolJson.Options)
            ?? throw new InvalidDataException("The collaboration feedback-note state was empty.");
        if (!Guid.TryParse(entityId, out var id) || id == Guid.Empty)
        {
            throw new InvalidDataException("The collaboration feedback-note id is invalid.");
        }

        dto.Id = id;
        var existing = board.FeedbackNotes.FirstOrDefault(note => note.Id == id);
        // The old note is removed before the replacement is built; null person and text fields
        // become empty strings.
        if (existing is not null)
        {
            board.RemoveFeedbackNote(existing, markDirty: false);
        }
        board.AddFeedbackNote(new BoardFeedbackNoteViewModel
        {
            Id = id,
            X = dto.X,
            Y = dto.Y,
            Body = dto.Body ?? string.Empty,
            ColorArgb = dto.ColorArgb == 0 ? 0xFFFFC928u : dto.ColorArgb,
            MarkerStyle = Enum.IsDefined(typeof(FeedbackNoteMarkerStyle), dto.MarkerStyle)
                    ? (FeedbackNoteMarkerStyle)dto.MarkerStyle
                    : FeedbackNoteMarkerStyle.Circle,
            MarkerScale = dto.MarkerScale <= 0 ? 1d : dto.MarkerScale,
            MarkerRotationDegrees = dto.MarkerRotationDegrees,
            ParentItemId = dto.ParentItemId,
            AuthorUserId = dto.AuthorUserId ?? string.Empty,
            AuthorEmail = dto.AuthorEmail ?? string.Empty,
            AuthorDisplayName = dto.AuthorDisplayName ?? string.Empty,
            AssigneeUserId = dto.AssigneeUserId ?? string.Empty,
            AssigneeEmail = dto.AssigneeEmail ?? string.Empty,
            AssigneeDisplayName = dto.AssigneeDisplayName ?? string.Empty,
            CreatedUtc = dto.CreatedUtc,
            IsResolved = dto.IsResolved,
            ResolvedUtc = dto.ResolvedUtc,
            ResolvedByUserId = dto.ResolvedByUserId ?? string.Empty,
            ResolvedByEmail = dto.ResolvedByEmail ?? string.Empty,
            ResolvedByDisplayName = dto.ResolvedByDisplayName ?? string.Empty,
        }, markDirty: false);
    }
}
