/*
 * Handles audio clips on the board: importing them, creating their cards, playing them, and
 * finding a playable file for each one, whether it lies on disk or sits inside a package. It also
 * rebuilds audio and text-font settings from saved board data and from the clipboard, and places
 * built-in 3D primitive models. ImportAudioFiles hands each chosen file to AddAudio.
 * ToggleAudioPlayback and SeekAudio go through TryResolveAudioPlaybackPath and then the shared
 * playback coordinator, which holds the single active clip. The restore helpers all take a map of
 * packed assets keyed by id, and either point items at package media references or write packed
 * bytes out to local files. Model placement prepares an .obj file in the background while a
 * pending placement waits for the user's click or drag.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using InRef.Services.Package;
using InRef.Systems.Boards.Application;
using IoPath = System.IO.Path;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Linq;

namespace InRef.ViewModels;

public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    internal event EventHandler? ModelInspectionResetRequested;
    internal event EventHandler? ModelInspectionCloseRequested;

    /// <summary>
    /// forcedRole only changes the dialog title and is passed to every AddAudio call. Null lets
    /// AddAudio guess the role per file.
    /// </summary>
    public void ImportAudioFiles(AudioBoardRole? forcedRole = null)
    {
        string title = forcedRole == AudioBoardRole.SoundEffect ? "Sound Effects" : "Music or Sound Effects";
        Microsoft.Win32.OpenFileDialog dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Audio (*.wav;*.mp3;*.wma;*.m4a;*.aac;*.flac)|*.wav;*.mp3;*.wma;*.m4a;*.aac;*.flac|All Files (*.*)|*.*",
            Multiselect = true,
            CheckFileExists = true,
            Title = "Import " + title,
        };
        // Cancelling the dialog returns with no status message at all.
        if (!dialog.ShowDialog().GetValueOrDefault() || dialog.FileNames.Length == 0) return;
        // Files with unsupported extensions are dropped silently; only when all are dropped does
        // the user see an error.
        string[] paths = dialog.FileNames.Where(IsSupportedAudioPath).ToArray();
        if (paths.Length == 0) { ShowTransientStatus("No supported audio files were selected.", 2400, isError: true); return; }
        // Capacity is checked once for the whole batch, so a refusal imports nothing.
        if (!EnsureCanCreateBoardItems(paths.Length, "import audio")) { return; }
        Point dropWorld = GetPasteAnchorWorld();
        // A failure for one file is recorded and logged, and the loop goes on with the rest of the
        // batch.
        int imported = 0; var failures = new List<string>();
        foreach (string path in paths)
        {
            // The anchor moves by 32,32 only after a success, so clips cascade and a failed file
            // leaves its spot to the next one. With an anchor of (100,100), clips land centred at
            // (100,100), then (132,132), and so on.
            try { AddAudio(path, dropWorld, forcedRole); dropWorld.Offset(32, 32); imported++; }
            catch (Exception ex) { failures.Add(Path.GetFileName(path) + ": " + ex.Message); AppLog.Warn("AudioImport", "Could not import '" + path + "'.", ex); }
        }
        // Example: 3 imported and 1 failed gives "Imported 3 audio clip(s); 1 failed." If none
        // were imported, only the first failure reason is shown.
        string message = imported > 0
            ? failures.Count == 0 ? $"Imported {imported} audio clip(s)." : $"Imported {imported} audio clip(s); {failures.Count} failed."
            : failures.Count > 0 ? "Audio import failed: " + failures[0] : "No audio clips were imported.";
        // When any file failed, the message is shown as an error and stays 3600 ms instead of
        // 2400.
        StatusText = message; ShowTransientStatus(message, failures.Count > 0 ? 3600 : 2400, isError: failures.Count > 0);
    }

    /// <summary>
    /// Throws on an unsupported extension or a missing file, so callers must catch. The duration is
    /// null when it can't be read, and then the role guess relies on the file name alone.
    /// </summary>
    public ImageItemViewModel AddAudio(string path, Point dropWorld, AudioBoardRole? forcedRole = null)
    {
        if (!IsSupportedAudioPath(path)) throw new NotSupportedException("Unsupported audio format: " + Path.GetExtension(path));
        if (!File.Exists(path)) throw new FileNotFoundException("The audio file could not be found.", path);
        double? duration = AudioFileSupport.TryReadDurationSeconds(path);
        var role = forcedRole ?? GuessAudioRole(path, duration);
        // The card is 420 by 112, and X/Y subtract half of each so the drop point becomes the
        // card's centre. A drop at (500,300) gives X 290 and Y 244.
        var item = new ImageItemViewModel(path, FileStamp.FromPath(path), pixelW: 420, pixelH: 112, isMissing: false, isUnsupported: false, unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Audio,
            Name = Path.GetFileNameWithoutExtension(path) ?? "Audio",
            AudioRole = role,
            AudioDurationSeconds = duration,
            AudioVolume = 1,
            X = dropWorld.X - 210,
            Y = dropWorld.Y - 56,
            Z = Board.NextZ()
        };
        // Packed-audio data is set up on the item before it joins the board.
        _packedAudioImportService.InitializePackedAudio(item, path);
        Board.Add(item, true, true);
        Board.SetPrimarySelection(item);
        // The path is tracked only once the item is on the board and selected.
        _watcher.Track(path);
        PreferSelectionDetails();
        return item;
    }

    /// <summary>
    /// Returns false, with no toggle, for a non-audio item or a clip whose file can't be resolved.
    /// The result is whatever the coordinator's Toggle reports.
    /// </summary>
    public bool ToggleAudioPlayback(ImageItemViewModel item, bool announce = true, bool playFromStart = false)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return false;
        if (!TryResolveAudioPlaybackPath(item, out string playbackPath))
        {
            if (announce) ShowTransientStatus("Could not open audio: " + item.AudioDisplayLabel, 2600, isError: true);
            return false;
        }
        // Read before Toggle so the message describes the change: a clip that was playing reports
        // "Paused", any other case reports "Playing".
        bool wasPlaying = _audioPlaybackCoordinator.IsActiveItem(item) && _audioPlaybackCoordinator.IsPlaying;
        bool started = _audioPlaybackCoordinator.Toggle(item, playbackPath, playFromStart);
        if (started && announce) ShowTransientStatus(wasPlaying ? "Paused audio: " + item.AudioDisplayLabel : "Playing audio: " + item.AudioDisplayLabel, 1400);
        return started;
    }
    public bool SeekAudio(ImageItemViewModel item, double fraction)
    {
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return false;
        // Seeking a clip that isn't the active one first starts it quietly through
        // ToggleAudioPlayback. If that fails, the seek fails too. The fraction is passed on
        // unchanged.
        if (!_audioPlaybackCoordinator.IsActiveItem(item) && !ToggleAudioPlayback(item, announce: false)) return false;
        return _audioPlaybackCoordinator.SeekFraction(item, fraction);
    }

    public void StopActiveAudioPlayback(bool announce = false, bool persistState = true)
    {
        // Does nothing when no clip is active.
        if (!_audioPlaybackCoordinator.HasActiveItem) return;
        // The label is read before Stop so the message can still name the clip that was stopped.
        string? label = _audioPlaybackCoordinator.ActiveDisplayLabel;
        _audioPlaybackCoordinator.Stop(true, persistState);
        if (announce) ShowTransientStatus(string.IsNullOrWhiteSpace(label) ? "Stopped audio" : "Stopped audio: " + label, 1200);
    }

    public bool IsAudioPlaybackActiveFor(ImageItemViewModel item) => item != null && _audioPlaybackCoordinator.IsActiveItem(item);

    /// <summary>
    /// Tries sources in order: a local path from the import service, then item.Path read as a
    /// package media reference, then the item's stored package path and asset id looked up in that
    /// package's catalog. A packed asset is written out to the playback cache, and its path and
    /// package are recorded on the item.
    /// </summary>
    internal bool TryResolveAudioPlaybackPath(ImageItemViewModel item, out string playbackPath)
    {
        // The out value must be set before the early returns.
        playbackPath = string.Empty;
        if (item == null || item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return false;
        if (_packedAudioImportService.TryGetLocalAudioPath(item, out playbackPath)) return true;
        string? packagePath = item.PackedPackagePath;
        PackedAssetRecord? asset = null;
        // A package reference in item.Path wins over the package path and asset id stored on the
        // item.
        if (InRefPackageMediaSource.TryResolveAsset(item.Path, out string? resolvedPackagePath, out PackedAssetRecord? resolvedAsset)) { packagePath = resolvedPackagePath; asset = resolvedAsset; }
        else if (!string.IsNullOrWhiteSpace(packagePath) && !string.IsNullOrWhiteSpace(item.PackedAssetId))
        {
            // Asset ids are compared case-insensitively. A catalog read error is swallowed, which
            // leaves asset null and makes the method return false.
            try { asset = InRefPackageReader.ReadCatalog(packagePath).Assets.FirstOrDefault(candidate => string.Equals(candidate.PackedAssetId, item.PackedAssetId, StringComparison.OrdinalIgnoreCase)); } catch { }
        }
        // Only audio assets with a known package path go on to be written out.
        if (asset == null || asset.Kind != PackedAssetKind.Audio || string.IsNullOrWhiteSpace(packagePath)) return false;
        try
        {
            playbackPath = _packedAudioImportService.MaterializeAssetToPlaybackCache(packagePath, asset);
            item.PackedAudioMaterializedPath = playbackPath;
            item.PackedPackagePath = packagePath;
            // The asset's duration fills in only a missing or non-positive duration; a positive
            // one is never replaced.
            if (!item.AudioDurationSeconds.HasValue || item.AudioDurationSeconds.Value <= 0d)
            {
                if (asset.Duration.HasValue) item.AudioDurationSeconds = asset.Duration;
            }
            // Returns true only if the written-out file really exists.
            return File.Exists(playbackPath);
        }
        catch (Exception ex)
        {
            AppLog.Warn("AudioPlayback", "Could not materialize '" + item.AudioDisplayLabel + "'.", ex);
            // Clears the out path so a failure never hands back a partial value.
            playbackPath = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Any keyword found in the lowercased name means SoundEffect. The matches are plain
    /// substrings, so "indoor" also matches "door". Otherwise a duration above 0 and up to 30 s
    /// means SoundEffect. Examples: 25 s gives SoundEffect, 180 s gives Music, an unknown or zero
    /// duration gives Music.
    /// </summary>
    private static AudioBoardRole GuessAudioRole(string path, double? durationSeconds)
    {
        string name = (IoPath.GetFileNameWithoutExtension(path) ?? string.Empty).ToLowerInvariant();
        bool namedEffect = name.Contains("sfx", StringComparison.Ordinal) || name.Contains("sound effect", StringComparison.Ordinal)
            || name.Contains("impact", StringComparison.Ordinal) || name.Contains("whoosh", StringComparison.Ordinal)
            || name.Contains("click", StringComparison.Ordinal) || name.Contains("notification", StringComparison.Ordinal)
            || name.Contains("ui_", StringComparison.Ordinal) || name.Contains("beep", StringComparison.Ordinal)
            || name.Contains("chime", StringComparison.Ordinal) || name.Contains("slam", StringComparison.Ordinal)
            || name.Contains("door", StringComparison.Ordinal) || name.Contains("footstep", StringComparison.Ordinal)
            || name.Contains("explosion", StringComparison.Ordinal);
        if (namedEffect) return AudioBoardRole.SoundEffect;
        return durationSeconds is > 0 and <= 30 ? AudioBoardRole.SoundEffect : AudioBoardRole.Music;
    }

    /// <summary>
    /// A packed asset found by id becomes a package media reference when a package path exists, or
    /// a local file written from its in-memory bytes. If there is neither, or no matching id,
    /// dto.Path is resolved against the board directory.
    /// </summary>
    private string? ResolveRestoredAudioPath(BoardDocument.BoardItemDto dto, string? packagePath, string boardDir, IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (dto.PackedMedia != null && !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId) && packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId, out PackedAssetRecord? packedAudio))
        {
            if (!string.IsNullOrWhiteSpace(packagePath)) return InRefPackageMediaSource.Create(packagePath, packedAudio);
            if (packedAudio.TransientEncodedBytes is { Length: > 0 }) return MaterializeTransientPackedAsset(packedAudio);
        }
        return ResolvePath(dto.Path, boardDir);
    }

    private void ApplyAudioDtoToItem(BoardDocument.BoardItemDto dto, ImageItemViewModel item)
    {
        // Non-audio items are left untouched.
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return;
        // Stored role 1 means SoundEffect; any other value, including 0 or unknown values, means
        // Music.
        item.AudioRole = dto.AudioRole == 1 ? AudioBoardRole.SoundEffect : AudioBoardRole.Music;
        item.AudioDurationSeconds = dto.AudioDurationSeconds;
        // Missing volume defaults to 1.0 and missing loop to false. Duration and last position are
        // copied even when null.
        item.AudioVolume = dto.AudioVolume ?? 1.0;
        item.AudioLoop = dto.AudioLoop ?? false;
        item.AudioLastPlaybackPositionSeconds = dto.AudioLastPlaybackPositionSeconds;
        // Restored clips always start idle, whatever was playing when the board was saved.
        item.IsAudioPlaybackActive = false; item.IsAudioPlaying = false;
    }

    /// <summary>
    /// Looks the asset up by the DTO's packed id. Only when the DTO has no id does it read
    /// item.Path as a package reference. An id missing from the map therefore does not fall back to
    /// item.Path.
    /// </summary>
    private void ApplyPackedMediaToAudioItem(BoardDocument.BoardItemDto dto, ImageItemViewModel item, string? packagePath, IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Audio) return;
        PackedAssetRecord? audio = null; string? resolvedPackagePath = packagePath;
        if (dto.PackedMedia != null && !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId)) packedAssetsById.TryGetValue(dto.PackedMedia.PackedAssetId, out audio);
        else if (InRefPackageMediaSource.TryResolveAsset(item.Path, out string? resolved, out PackedAssetRecord? resolvedAsset) && resolvedAsset?.Kind == PackedAssetKind.Audio) { audio = resolvedAsset; resolvedPackagePath = resolved; }
        // Anything other than an audio asset leaves the item as it is.
        if (audio == null || audio.Kind != PackedAssetKind.Audio) return;
        string sourcePath = item.Path;
        // With no package path, in-memory bytes are written to a local file. With a package path,
        // a package media reference is used. If neither applies, item.Path stays.
        if (string.IsNullOrWhiteSpace(resolvedPackagePath) && audio.TransientEncodedBytes is { Length: > 0 }) sourcePath = MaterializeTransientPackedAsset(audio);
        else if (!string.IsNullOrWhiteSpace(resolvedPackagePath)) sourcePath = InRefPackageMediaSource.Create(resolvedPackagePath, audio);
        item.PackedPackagePath = resolvedPackagePath;
        // The local source path is passed only when there is no package, since a package-backed
        // clip is reached through its reference.
        item.ConfigurePackedAudio(audio.PackedAssetId, audio.OriginalName, audio.MimeType, audio.Extension, audio.ContentHash, null, string.IsNullOrWhiteSpace(resolvedPackagePath) ? sourcePath : null);
        if (!item.AudioDurationSeconds.HasValue || item.AudioDurationSeconds.Value <= 0d)
        {
            if (audio.Duration.HasValue) item.AudioDurationSeconds = audio.Duration;
        }
        // The stamp comes from the package for package-backed clips, from the file for an existing
        // local file, and otherwise is a placeholder built from the blob length.
        item.UpdateSource(sourcePath, string.IsNullOrWhiteSpace(resolvedPackagePath)
            ? (File.Exists(sourcePath) ? FileStamp.FromPath(sourcePath) : new FileStamp(0L, audio.BlobLength))
            : InRefPackageMediaSource.CreateSourceStamp(resolvedPackagePath, audio), item.PixelWidth, item.PixelHeight, false, false, false, null);
    }

    private static void ApplyAudioClipboardToItem(ClipboardItem source, ImageItemViewModel item)
    {
        // The role byte is decoded the same way as in ApplyAudioDtoToItem: 1 is SoundEffect,
        // anything else is Music.
        item.AudioRole = source.AudioRole == 1 ? AudioBoardRole.SoundEffect : AudioBoardRole.Music;
        item.AudioDurationSeconds = source.AudioDurationSeconds;
        item.AudioVolume = source.AudioVolume ?? 1.0;
        item.AudioLoop = source.AudioLoop ?? false;
        item.AudioLastPlaybackPositionSeconds = source.AudioLastPlaybackPositionSeconds;
    }

    private static void CopyAudioItemToClipboard(ImageItemViewModel item, ClipboardItem target)
    {
        // Copies the item's preferred audio source rather than item.Path.
        target.Path = item.GetPreferredAudioSource();
        // The role is stored as its numeric value, which ApplyAudioClipboardToItem reads back by
        // the same 1 rule.
        target.AudioRole = (byte)item.AudioRole;
        target.AudioDurationSeconds = item.AudioDurationSeconds;
        target.AudioVolume = item.AudioVolume;
        target.AudioLoop = item.AudioLoop;
        target.AudioLastPlaybackPositionSeconds = item.AudioLastPlaybackPositionSeconds;
    }

    /// <summary>
    /// Clipboard sizes of zero or less fall back to the audio defaults. The source counts as
    /// available if it is a packed audio reference or an existing file.
    /// </summary>
    private ImageItemViewModel CreateClipboardAudioItem(ClipboardItem source, double x, double y)
    {
        var defaults = GetDefaultItemSizeForKind(ImageItemViewModel.BoardObjectKind.Audio);
        int width = source.W > 0 ? source.W : defaults.Item1;
        int height = source.H > 0 ? source.H : defaults.Item2;
        string sourcePath = source.Path ?? string.Empty;
        bool sourceIsPackedMedia = InRefPackageMediaSource.TryResolveAsset(sourcePath, out string? clipboardPackagePath, out PackedAssetRecord? clipboardAsset) && clipboardAsset?.Kind == PackedAssetKind.Audio;
        // For example, a clipboard path to a deleted local file gives isMissing true. That item is
        // neither initialised as packed audio nor tracked.
        bool sourceAvailable = sourceIsPackedMedia || File.Exists(sourcePath);
        var item = new ImageItemViewModel(
            sourcePath,
            !sourceIsPackedMedia && File.Exists(sourcePath) ? FileStamp.FromPath(sourcePath) : new FileStamp(0L, clipboardAsset?.BlobLength ?? 0L),
            width,
            height,
            isMissing: !sourceAvailable,
            isUnsupported: sourceAvailable && !sourceIsPackedMedia && !IsSupportedAudioPath(sourcePath),
            unsupportedReason: sourceAvailable && !sourceIsPackedMedia && !IsSupportedAudioPath(sourcePath) ? "Unsupported audio format" : null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Audio,
            Name = source.Name ?? string.Empty,
            X = x,
            Y = y
        };
        ApplyAudioClipboardToItem(source, item);
        // A packed source is configured from its asset record. An available local file instead
        // gets packed-audio setup and is tracked.
        if (sourceIsPackedMedia && clipboardAsset != null)
        {
            item.PackedPackagePath = clipboardPackagePath;
            item.ConfigurePackedAudio(clipboardAsset.PackedAssetId, clipboardAsset.OriginalName, clipboardAsset.MimeType, clipboardAsset.Extension, clipboardAsset.ContentHash, null, null);
        }
        else if (sourceAvailable)
        {
            _packedAudioImportService.InitializePackedAudio(item, sourcePath);
            _watcher.Track(sourcePath);
        }
        return item;
    }

    /// <summary>
    /// Ids are compared case-insensitively and null entries are skipped. The same id with the same
    /// hash is not added again; the same id with a different hash throws InvalidDataException.
    /// </summary>
    private static void AddPackedFontIfMissing(ICollection<PackedAssetRecord> assets, PackedAssetRecord font)
    {
        var existing = assets.FirstOrDefault(candidate => candidate != null
            && string.Equals(candidate.PackedAssetId, font.PackedAssetId, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            if (!string.Equals(existing.ContentHash, font.ContentHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Packed font id '" + font.PackedAssetId + "' refers to different content hashes.");
            return;
        }
        assets.Add(font);
    }

    /// <summary>
    /// A font asset id found in the map resolves to a local copy, written either from in-memory
    /// bytes when there is no package or from the package into the font cache. Any error there is
    /// swallowed, and the saved source path resolved against the board directory is used instead,
    /// or null if there is none.
    /// </summary>
    private string? ResolveRestoredTextFontSource(BoardDocument.BoardItemDto dto, string? packagePath, string boardDirectory,
        IReadOnlyDictionary<string, PackedAssetRecord> packedAssetsById)
    {
        if (!string.IsNullOrWhiteSpace(dto.TextFontAssetId)
            && packedAssetsById.TryGetValue(dto.TextFontAssetId, out PackedAssetRecord? packedFont)
            && packedFont.Kind == PackedAssetKind.Font)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(packagePath) && packedFont.TransientEncodedBytes is { Length: > 0 })
                    return MaterializeTransientPackedAsset(packedFont);
                // The package source is recorded under the DTO id before the cache copy is made.
                _packedFontImportService.RememberPackedSource(dto.Id, packagePath!, packedFont);
                return _packedFontImportService.MaterializeAssetToCache(packagePath!, packedFont);
            }
            catch { }
        }
        return string.IsNullOrWhiteSpace(dto.TextFontSourcePath) ? null : ResolvePath(dto.TextFontSourcePath, boardDirectory);
    }

    /// <summary>
    /// Builds an id-to-asset map from the package's own catalog, keeping the first record per id
    /// case-insensitively, and registers that catalog for the board. If reading fails, the
    /// document's own asset map is used. Text, shape and table items whose saved font asset is a
    /// Font are then pointed at cached copies taken from this package.
    /// </summary>
    private void RebindTextFontsToSavedPackage(BoardViewModel board, string packagePath, BoardDocument document)
    {
        if (board == null || document == null || string.IsNullOrWhiteSpace(packagePath)) return;
        IReadOnlyDictionary<string, PackedAssetRecord> assetsById;
        try
        {
            var catalog = InRefPackageReader.ReadCatalog(packagePath).Assets.Cast<PackedAssetRecord>().ToList();
            assetsById = catalog
                .Where(asset => !string.IsNullOrWhiteSpace(asset.PackedAssetId))
                .GroupBy(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
            InRefPackageResourceLifecycle.RegisterCatalog(board, packagePath, catalog);
        }
        catch { assetsById = BuildPackedAssetMap(document); }
        // Links item ids to their font asset ids; if the document repeats an id, the first entry
        // wins.
        Dictionary<Guid, string> assetIdsByItemId = document.Items.Where(dto => dto != null && !string.IsNullOrWhiteSpace(dto.TextFontAssetId))
            .GroupBy(dto => dto.Id)
            .ToDictionary(group => group.Key, group => group.First().TextFontAssetId!);
        foreach (ImageItemViewModel item in board.Items.Where(item => item.Kind is ImageItemViewModel.BoardObjectKind.Text or ImageItemViewModel.BoardObjectKind.Shape or ImageItemViewModel.BoardObjectKind.Table))
        {
            // A failure on one item is swallowed so the other items still rebind.
            try
            {
                if (!assetIdsByItemId.TryGetValue(item.Id, out string? assetId)
                    || !assetsById.TryGetValue(assetId, out PackedAssetRecord? font)
                    || font.Kind != PackedAssetKind.Font) continue;
                item.TextFontAssetId = font.PackedAssetId;
                _packedFontImportService.RememberPackedSource(item.Id, packagePath, font);
                string fontPath = _packedFontImportService.MaterializeAssetToCache(packagePath, font);
                // A blank cache path keeps the item's previous font source.
                if (!string.IsNullOrWhiteSpace(fontPath)) item.TextFontSourcePath = fontPath;
            }
            catch { }
        }
    }

    /// <summary>
    /// Captures the board, reserves a unique .obj path and starts a placement intent. Placement
    /// begins right away with a placeholder item while the file is written and prepared in the
    /// background. Returns true only when a gesture queued during preparation commits, or when
    /// placement is left waiting for the user.
    /// </summary>
    public async Task<bool> BeginBuiltInModelPlacementAsync(BuiltInModelPrimitive primitive, CancellationToken cancellationToken = default)
    {
        if (!EnsureCanCreateBoardItems(1, "add a 3D primitive")) return false;
        // Captured so that a switch to another board during the awaits can be detected.
        BoardViewModel destinationBoard = Board;
        string displayName = BuiltInModelPrimitiveService.GetDisplayName(primitive);
        string sourcePath = UniquePath(GetImportsDir(), displayName, ".obj");
        ModelPlacementIntent intent = BeginModelPlacementIntent(cancellationToken);
        var item = new ImageItemViewModel(
            sourcePath,
            new FileStamp(0L, 0L),
            pixelW: DefaultModelCardWidth,
            pixelH: DefaultModelCardHeight,
            isMissing: false,
            isUnsupported: false,
            unsupportedReason: null)
        {
            Kind = ImageItemViewModel.BoardObjectKind.Model,
            Name = displayName
        };
        var payload = new BoardModelPlacementPayload(item, destinationBoard, true, null, false);
        ImageItemViewModel? prepared = null;
        bool accepted = false;
        try
        {
            // If placement can't start, the finally block still runs: it deletes the reserved path
            // and ends the intent.
            if (!BoardItemPlacementController.Begin(new BoardItemPlacementRequest(
                BoardItemPlacementKind.Model,
                ImageItemViewModel.ShapePresetKind.Triangle,
                ModelPlacement: payload)))
                return false;
            StatusText = "Preparing " + displayName + "… Click or drag to place · Esc cancels";
            // ConfigureAwait(true) brings each continuation back to the UI context, because the
            // following steps touch view-model and board state.
            await Task.Run(() => BuiltInModelPrimitiveService.WriteObj(primitive, sourcePath), intent.Cancellation.Token).ConfigureAwait(true);
            prepared = await PrepareModelItemAsync(sourcePath, intent.Cancellation.Token).ConfigureAwait(true);
            intent.Cancellation.Token.ThrowIfCancellationRequested();
            // Gives up if another placement took over, the pending placement changed, or the board
            // changed while preparing.
            if (!IsCurrentModelPlacementIntent(intent)
                || !ReferenceEquals(BoardItemPlacementController.Pending?.ModelPlacement, payload)
                || !ReferenceEquals(Board, destinationBoard))
                return false;
            prepared.Name = displayName;
            payload.SetPreparedItem(prepared);
            // A click or drag made while the model was still preparing is committed at once with
            // the prepared item.
            if (payload.QueuedGesture is { } queuedGesture)
            {
                accepted = BoardItemPlacementController.Commit(queuedGesture.Item1, null, queuedGesture.Item2, false) != null;
            }
            else
            {
                // Setting accepted to true keeps the pending placement, the prepared item and the
                // .obj file for a later commit.
                accepted = true;
                StatusText = displayName + ": click for the default size or drag to scale · Esc cancels";
                BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
            }
            return accepted;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppLog.Warn("ModelPrimitive", "Could not prepare built-in " + displayName + " for placement.", ex);
            // The error is shown only if this placement is still the pending one, so a placement
            // that was replaced fails quietly.
            if (ReferenceEquals(BoardItemPlacementController.Pending?.ModelPlacement, payload))
                ShowTransientStatus("Could not add " + displayName + ": " + ex.Message, 3600, isError: true);
            return false;
        }
        finally
        {
            // Cleanup on every unaccepted path: cancel the pending placement if it is still this
            // one, discard any prepared item, then delete the .obj file. The intent is ended in
            // every case.
            if (!accepted)
            {
                if (ReferenceEquals(BoardItemPlacementController.Pending?.ModelPlacement, payload))
                    BoardItemPlacementController.Cancel(false);
                if (prepared != null)
                    DiscardPreparedModelItem(prepared, true);
                TryDeleteModelSource(sourcePath);
            }
            EndModelPlacementIntent(intent);
        }
    }

    public ImageItemViewModel? ActiveModelItem
    {
        get { return _activeModelItem; }
        // Setting the same item again does nothing. The old item has its inspector closed and its
        // live-frame flags cleared. The prepared PBR material is reset. The new item opens with
        // its live flags false until they are set again.
        private set
        {
            if (ReferenceEquals(_activeModelItem, value)) return;
            if (_activeModelItem is not null)
            {
                _activeModelItem.IsModelLiveFrameReady = false;
                _activeModelItem.IsModelLiveSelectionOutlineReady = false;
                _activeModelItem.IsModelInspectorOpen = false;
            }
            _activeModelItem = value;
            _activeModelPreparedPbrMaterial = null;
            if (_activeModelItem is not null)
            {
                _activeModelItem.IsModelInspectorOpen = true;
                _activeModelItem.IsModelLiveFrameReady = false;
                _activeModelItem.IsModelLiveSelectionOutlineReady = false;
            }
            // Raises change notices for both this property and HasActiveModelInspection, then asks
            // for a canvas redraw.
            Raise(); Raise(nameof(HasActiveModelInspection));
            BoardCanvasInvalidateRequested?.Invoke(this, EventArgs.Empty);
        }
    }
    public bool HasActiveModelInspection => ActiveModelItem is not null;
    public Model3DPreviewService Model3DPreviews => _model3DPreviewService;
    public Model3DRenderMode ActiveModelRenderMode
    {
        get { return _activeModelRenderMode; }
        // The mode is copied to the active item, and the board marked dirty, only when the item's
        // mode differs. Choosing the mode the item already has edits nothing, but the property
        // still raises its change notice.
        set
        {
            if (_activeModelRenderMode == value) return;
            _activeModelRenderMode = value;
            ImageItemViewModel? item = ActiveModelItem;
            if (item is not null && item.ModelRenderMode != value) { item.ModelRenderMode = value; Board.MarkDirtyAndEdited(); }
            Raise();
        }
    }
    public bool ModelAutoOrbitEnabled
    {
        get { return _modelAutoOrbitEnabled; }
        set
        {
            if (_modelAutoOrbitEnabled == value) return;
            _modelAutoOrbitEnabled = value;
            Raise();
        }
    }
    public int ActiveModelMaterialRevision => _activeModelMaterialRevision;
}
