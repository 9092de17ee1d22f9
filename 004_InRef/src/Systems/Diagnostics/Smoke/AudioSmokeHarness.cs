/*
 * Runs an end-to-end audio check of the board application when the command line carries the
 * audio-smoke switch, and writes a JSON report whether it passes or fails. TryRunFromArgs parses
 * the output and report paths, then calls Run. Run creates two synthetic PCM WAV files and imports
 * them into a fresh view model. It drives a fake playback backend and the real WPF backend, saves
 * the board as a package, renders a capture, then reloads the package from a moved copy with the
 * loose sources renamed away. Every check goes through Require, so the first failed condition
 * aborts the run with its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using InRef.Controls;
using InRef.Models;
using InRef.Services;
using InRef.Services.Package;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Static entry point for the audio smoke run. It shares no state between calls; each run works
/// only inside its own timestamped directory.
/// </summary>
public static class AudioSmokeHarness
{
    /// <summary>
    /// The switch is matched case-insensitively at any position in the argument list. Only
    /// arguments after it are parsed as options.
    /// </summary>
    public const string CommandLineSwitch = "--audio-smoke";

    /// <summary>
    /// Returns false with exit code 0 when the switch is absent, so the caller can go on with
    /// normal startup. Otherwise it runs the harness and returns true, with exitCode set to 0 on
    /// pass and 1 on any exception. A report file is attempted in both cases.
    /// </summary>
    public static bool TryRunFromArgs(string[] args, out int exitCode)
    {
        // A null argument array is treated as empty, so the search below simply finds no switch.
        string[] sourceArgs = args ?? Array.Empty<string>();
        int switchIndex = Array.FindIndex(
            sourceArgs,
            value => string.Equals(value, CommandLineSwitch, StringComparison.OrdinalIgnoreCase));
        if (switchIndex < 0)
        {
            exitCode = 0;
            return false;
        }

        // Default output root, used unless a later "--out" value or a bare argument replaces it.
        string outputRoot = GeneratedArtifactPaths.Diagnostics("AudioSmoke");
        string? reportArgument = null;
        // Options are read left to right and later ones override earlier ones. For example,
        // "--audio-smoke a --out b" ends with b as the output root. A "--out" or "--report" with
        // no following value falls through and is ignored, because it starts with "--".
        for (int i = switchIndex + 1; i < sourceArgs.Length; i++)
        {
            if (string.Equals(sourceArgs[i], "--out", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < sourceArgs.Length)
                {
                    // The pre-increment consumes the value, so the path is not read again as a
                    // bare argument on the next pass.
                    outputRoot = Path.GetFullPath(sourceArgs[++i]);
                    continue;
                }
            }

            if (string.Equals(sourceArgs[i], "--report", StringComparison.OrdinalIgnoreCase))
            {
                if (i + 1 < sourceArgs.Length)
                {
                    reportArgument = Path.GetFullPath(sourceArgs[++i]);
                    continue;
                }
            }

            // Any argument not starting with "--" is taken as the output root. If there are
            // several, the last one wins.
            if (!sourceArgs[i].StartsWith("--", StringComparison.Ordinal))
            {
                outputRoot = Path.GetFullPath(sourceArgs[i]);
            }
        }

        // Normalizes the default root as well, because only explicit values were passed through
        // GetFullPath above.
        outputRoot = Path.GetFullPath(outputRoot);
        // Without "--report", the report goes to audio-smoke-report.json directly under the output
        // root, not inside the per-run subdirectory.
        reportArgument ??= Path.Combine(outputRoot, "audio-smoke-report.json");
        AudioSmokeReport? report = null;

        try
        {
            // Switches to explicit shutdown so that windows opened and closed during the run, such
            // as the capture window, do not end the application.
            Application.Current.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            report = Run(outputRoot, reportArgument);
            WriteReport(report);
            Console.WriteLine("AUDIO SMOKE PASSED: " + report.ReportPath);
            exitCode = 0;
        }
        catch (Exception ex)
        {
            // Run throws before returning, so report is usually still null here. A minimal report
            // is then built with the intended path. If WriteReport failed after a successful Run,
            // the existing report is reused and marked failed.
            report ??= new AudioSmokeReport { ReportPath = reportArgument, CreatedUtc = DateTime.UtcNow };
            report.Passed = false;
            report.Error = ex.ToString();
            WriteReport(report);
            Console.Error.WriteLine("AUDIO SMOKE FAILED: " + ex);
            exitCode = 1;
        }

        return true;
    }

    /// <summary>
    /// Carries out every check in a fixed order and returns a fully populated passing report. The
    /// order matters for several reasons. Playback checks need the imported items. Package checks
    /// need the save. The portability check renames the source directory, so it must come after
    /// every step that reads the loose WAV files.
    /// </summary>
    private static AudioSmokeReport Run(string outputRoot, string reportPath)
    {
        // UTC timestamp plus the first 8 hex characters of a new GUID, so two runs in the same
        // second still get distinct directories.
        string directoryName = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..8];
        string runDirectory = Path.Combine(outputRoot, directoryName);
        string sourceDirectory = Path.Combine(runDirectory, "sources");
        // Deliberately not created. Directory.Move below needs the destination to be absent.
        string retiredSourceDirectory = Path.Combine(runDirectory, "sources-retired");
        string packageDirectory = Path.Combine(runDirectory, "package");
        string movedDirectory = Path.Combine(runDirectory, "moved");
        Directory.CreateDirectory(sourceDirectory);
        Directory.CreateDirectory(packageDirectory);
        Directory.CreateDirectory(movedDirectory);

        string musicPath = Path.Combine(sourceDirectory, "board-music.wav");
        string soundEffectPath = Path.Combine(sourceDirectory, "ui-click-sfx.wav");
        // Two fixed tones give the music and sound-effect roles different, known durations (2.0 s
        // and 0.35 s). The duration checks, the seek math and the fake backend all rely on these
        // values.
        WriteDeterministicPcmWave(musicPath, durationSeconds: 2.0, frequencyHz: 220, amplitude: 0.18);
        WriteDeterministicPcmWave(soundEffectPath, durationSeconds: 0.35, frequencyHz: 880, amplitude: 0.32);
        // File-name to SHA-256 map, case-insensitive. Later package, cache and restore checks look
        // up expected hashes by catalog original name, so those names must equal these file names.
        var sourceHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.GetFileName(musicPath)] = ComputeSha256(musicPath),
            [Path.GetFileName(soundEffectPath)] = ComputeSha256(soundEffectPath)
        };

        string savedBoardPath = Path.Combine(packageDirectory, "audio-board.inref");
        string movedBoardPath = Path.Combine(movedDirectory, "audio-board-moved.inref");
        string capturePath = Path.Combine(runDirectory, "audio-board.png");

        // Each flag is set only after its whole group of checks has passed, and is copied into the
        // report at the end.
        bool silentPlaybackPassed = false;
        bool wpfMediaOpenPassed = false;
        bool liveRebindPassed = false;
        bool movedMaterializationPassed = false;
        bool streamingRecordPassed = false;
        bool inPlaceBlobReusePassed = false;
        bool cacheContainmentPassed = false;
        bool cacheIntegrityRecoveryPassed = false;
        long captureBytes = 0;
        // Created outside the view model scope so its call counters are still readable when the
        // report is built.
        FakeAudioPlaybackBackend fakeBackend = new(durationSeconds: 2.0);

        using (var viewModel = new MainViewModel(suppressStartupRecovery: true))
        {
            // Starts from an empty board, so the two audio items added next are the only board
            // items.
            viewModel.Board.Clear();
            ImageItemViewModel music = viewModel.AddAudio(musicPath, new Point(-240, 0), AudioBoardRole.Music);
            // Initial music volume. A live edit later changes it to 0.36, and the saved DTO must
            // hold the later value.
            music.AudioVolume = 0.42;
            music.AudioLoop = true;
            ImageItemViewModel soundEffect = viewModel.AddAudio(soundEffectPath, new Point(240, 0), AudioBoardRole.SoundEffect);
            soundEffect.AudioVolume = 0.78;
            soundEffect.AudioLoop = false;

            Require(music.Kind == ImageItemViewModel.BoardObjectKind.Audio && music.AudioRole == AudioBoardRole.Music,
                "Music import did not create a Music audio board object.");
            Require(soundEffect.Kind == ImageItemViewModel.BoardObjectKind.Audio && soundEffect.AudioRole == AudioBoardRole.SoundEffect,
                "Sound-effect import did not create a Sound Effect audio board object.");
            // The last added item, the sound effect, is expected to be selected and the board
            // marked dirty.
            Require(viewModel.Board.IsDirty && viewModel.Board.SelectedItem?.Id == soundEffect.Id,
                "Audio import did not participate in normal board dirty and selection state.");
            // A tolerance of 0.01 s allows for import-side rounding of the 2.0 s and 0.35 s files.
            Require(Approximately(music.AudioDurationSeconds, 2.0, 0.01)
                    && Approximately(soundEffect.AudioDurationSeconds, 0.35, 0.01),
                "PCM WAV duration metadata was not detected during import.");

            using (InRefAudioImportService importService = new())
            {
                // Builds packing records for the music item alone. A passing record has no
                // in-memory bytes and points back at the source file, meaning the blob is to be
                // streamed from disk.
                IReadOnlyList<Models.Assets.PackedAssetRecord> incrementalRecords = importService.BuildAssetRecords(music);
                streamingRecordPassed = incrementalRecords.Count == 1
                    && incrementalRecords[0].Kind == Models.Assets.PackedAssetKind.Audio
                    && incrementalRecords[0].TransientEncodedBytes is null
                    && string.Equals(
                        Path.GetFullPath(incrementalRecords[0].SourcePathHint ?? string.Empty),
                        Path.GetFullPath(musicPath),
                        StringComparison.OrdinalIgnoreCase);
                Require(streamingRecordPassed,
                    "Audio packing regressed from SourcePathHint streaming to an in-memory byte array.");

                // With AutoOpen off, Open does not raise Opened, so the coordinator stays in its
                // opening state until RaiseOpened is called by hand.
                using var delayedBackend = new FakeAudioPlaybackBackend(2.0) { AutoOpen = false };
                using (var delayedController = new AudioPlaybackCoordinator(delayedBackend))
                {
                    Require(delayedController.OpenAndPlay(music, musicPath) && delayedController.IsOpening,
                        "The delayed audio open did not enter Opening state.");
                    // Pauses while the open is pending, then completes the open. The coordinator
                    // must remember the pause, so PlayCount stays 0.
                    delayedController.Pause();
                    delayedBackend.RaiseOpened();
                    Require(!delayedController.IsPlaying && delayedBackend.PlayCount == 0,
                        "Pausing while audio was opening allowed a late MediaOpened event to restart playback.");
                    // Toggle after that late open must start playback exactly once, taking
                    // PlayCount from 0 to 1.
                    Require(delayedController.Toggle(music, musicPath) && delayedController.IsPlaying
                            && delayedBackend.PlayCount == 1,
                        "Audio did not resume after a paused asynchronous open completed.");
                }

                using (var controller = new AudioPlaybackCoordinator(fakeBackend))
                {
                    // Uses the auto-opening fake, which is opened by the coordinator when asked to
                    // play, so one call should give exactly one open and one play.
                    Require(controller.OpenAndPlay(music, musicPath), "The coordinator rejected valid board music.");
                    Require(controller.IsPlaying && controller.IsActiveItem(music)
                            && fakeBackend.OpenCount == 1 && fakeBackend.PlayCount == 1,
                        "The silent playback backend did not reach Playing state.");
                    // Seeking to fraction 0.5 of the 2.0 s duration reported by the fake should
                    // set its position to 1.0 s.
                    Require(controller.SeekFraction(music, 0.5) && Math.Abs(fakeBackend.PositionSeconds - 1.0) < 0.001,
                        "Audio seek did not reach the requested position.");

                    // Setting volume on the item, not on the coordinator, must still reach the
                    // active backend.
                    music.AudioVolume = 0.36;
                    Require(Math.Abs(fakeBackend.Volume - 0.36) < 0.001,
                        "A live volume edit did not reach the playback backend.");

                    controller.Pause();
                    Require(!controller.IsPlaying && fakeBackend.PauseCount == 1, "Audio pause did not stop playback state.");
                    Require(controller.Toggle(music, musicPath) && controller.IsPlaying,
                        "Paused audio did not resume.");
                    // Counts plays before the simulated end. With looping on, the coordinator must
                    // call Play once more and reset the position to 0.
                    int playsBeforeLoop = fakeBackend.PlayCount;
                    fakeBackend.RaiseEnded();
                    Require(controller.IsPlaying && fakeBackend.PlayCount == playsBeforeLoop + 1
                            && fakeBackend.PositionSeconds == 0,
                        "Looping music did not restart at the beginning.");

                    // Changes the fake's duration before opening the sound effect, so the Opened
                    // event reports 0.35 s for it.
                    fakeBackend.DurationSeconds = 0.35;
                    Require(controller.OpenAndPlay(soundEffect, soundEffectPath), "The coordinator rejected a valid sound effect.");
                    // The sound effect does not loop, so after its end the coordinator stops
                    // playing but keeps the item active until Stop.
                    fakeBackend.RaiseEnded();
                    Require(!controller.IsPlaying && controller.IsActiveItem(soundEffect),
                        "A non-looping sound effect did not stop at its end.");
                    // Releasing the source must clear the active item and close the backend at
                    // least once.
                    controller.Stop(releaseSource: true);
                    Require(!controller.HasActiveItem && fakeBackend.CloseCount > 0,
                        "Stopping audio did not release the active playback item.");
                    silentPlaybackPassed = true;
                }

                // Exercises the real WPF media backend on the music file. Completion arrives
                // through events, so the dispatcher is pumped while waiting.
                using (WpfAudioPlaybackBackend realBackend = new())
                {
                    bool opened = false;
                    bool hasAudio = false;
                    double? naturalDuration = null;
                    Exception? mediaFailure = null;
                    realBackend.Opened += (_, eventArgs) =>
                    {
                        opened = true;
                        hasAudio = eventArgs.HasAudio;
                        naturalDuration = eventArgs.DurationSeconds;
                    };
                    // A failure with no exception is replaced by a generic one, so the null check
                    // below still counts it as a failure.
                    realBackend.Failed += (_, eventArgs) =>
                        mediaFailure = eventArgs.Error ?? new InvalidDataException("Windows reported an unknown audio failure.");

                    // Muted before opening so the real playback makes no sound. The check after
                    // open confirms the value stuck.
                    realBackend.Volume = 0;
                    realBackend.Open(musicPath);
                    // Waits up to 8 s for either event. The next two checks tell a timeout apart
                    // from a reported failure.
                    Require(PumpUntil(() => opened || mediaFailure is not null, TimeSpan.FromSeconds(8)),
                        "Timed out waiting for WPF MediaPlayer to open the deterministic WAV.");
                    Require(mediaFailure is null, "WPF MediaPlayer failed to open PCM WAV: " + mediaFailure?.Message);
                    // A tolerance of 0.08 s is looser than the import check, to allow for the
                    // media stack's duration reporting.
                    Require(opened && hasAudio && Approximately(naturalDuration, 2.0, 0.08),
                        "WPF MediaPlayer did not expose the expected audio stream and duration.");
                    Require(Math.Abs(realBackend.Volume) < 0.0001, "The real-media smoke backend was not muted before playback.");

                    realBackend.Play();
                    // Real playback must move the position past 20 ms within 2 s.
                    Require(PumpUntil(() => realBackend.PositionSeconds > 0.02, TimeSpan.FromSeconds(2)),
                        "WPF MediaPlayer opened the WAV but its playback position did not advance.");
                    realBackend.Pause();
                    // Samples the position right after pausing, waits 180 ms, and allows at most
                    // 40 ms of drift.
                    double pausedPosition = realBackend.PositionSeconds;
                    PumpFor(TimeSpan.FromMilliseconds(180));
                    Require(Math.Abs(realBackend.PositionSeconds - pausedPosition) < 0.04,
                        "WPF MediaPlayer position continued advancing after pause.");
                    realBackend.Stop();
                    realBackend.Close();
                    wpfMediaOpenPassed = true;
                }

                // Setting FilePath before SaveBoard makes the save write the package to the run's
                // package directory.
                viewModel.Board.FilePath = savedBoardPath;
                viewModel.SaveBoard();
                Require(File.Exists(savedBoardPath) && new FileInfo(savedBoardPath).Length > 0,
                    "Saving the audio board did not create a package.");
                // The failure is read from the status text, which is also used as the exception
                // message.
                Require(!viewModel.StatusText.StartsWith("Save failed", StringComparison.OrdinalIgnoreCase), viewModel.StatusText);
                // After saving, both live items must point at the saved package, use a package
                // media path, and have no loose source hint left.
                liveRebindPassed = new[] { music, soundEffect }.All(item =>
                    string.Equals(Path.GetFullPath(item.PackedPackagePath), Path.GetFullPath(savedBoardPath), StringComparison.OrdinalIgnoreCase)
                    && InRefPackageMediaSource.IsPackageMediaSource(item.Path)
                    && string.IsNullOrWhiteSpace(item.PackedSourcePathHint));
                Require(liveRebindPassed, "Saving did not rebind live audio items to their embedded package blobs.");
                // Size and audio catalog after the first save. The name says "second", but this is
                // the baseline before the resume-position edit.
                long savedBytesBeforeResume = new FileInfo(savedBoardPath).Length;
                Dictionary<string, InRefAssetCatalogEntry> secondAudioCatalog = InRefPackageReader.ReadCatalog(savedBoardPath)
                    .Assets
                    .Where(asset => asset.Kind == Models.Assets.PackedAssetKind.Audio)
                    .ToDictionary(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
                // Changes only per-item metadata, so the following save has no reason to rewrite
                // the audio blobs.
                music.AudioLastPlaybackPositionSeconds = 0.75;
                Require(viewModel.Board.IsDirty, "Changing the persisted audio resume position did not dirty the board.");
                viewModel.SaveBoard();
                Require(!viewModel.StatusText.StartsWith("Save failed", StringComparison.OrdinalIgnoreCase), viewModel.StatusText);
                Dictionary<string, InRefAssetCatalogEntry> secondSavedCatalog =
                    InRefPackageReader.ReadCatalog(savedBoardPath)
                        .Assets
                        .Where(asset => asset.Kind == Models.Assets.PackedAssetKind.Audio)
                        .ToDictionary(asset => asset.PackedAssetId, StringComparer.OrdinalIgnoreCase);
                long secondSaveGrowth = new FileInfo(savedBoardPath).Length - savedBytesBeforeResume;
                // Passes when the audio entries keep the same offsets and lengths and the file
                // grows by less than the combined blob size. For this run's WAVs that total is
                // 176,444 + 30,914 = 207,358 bytes, so a rewrite of both blobs would fail the
                // growth bound. Shrinking counts as a pass.
                inPlaceBlobReusePassed = secondAudioCatalog.Count == secondSavedCatalog.Count
                    && secondAudioCatalog.All(pair =>
                        secondSavedCatalog.TryGetValue(pair.Key, out InRefAssetCatalogEntry? second)
                        && second.BlobOffset == pair.Value.BlobOffset
                        && second.BlobLength == pair.Value.BlobLength)
                    && secondSaveGrowth < secondAudioCatalog.Values.Sum(asset => asset.BlobLength);
                Require(inPlaceBlobReusePassed,
                    "An unchanged packed audio blob was duplicated during an in-place save.");

                // A separate cache root, so containment can be checked against a known directory.
                string guardedCacheRoot = Path.Combine(runDirectory, "guarded-audio-cache");
                using (InRefAudioImportService guardedImportService = new(guardedCacheRoot))
                {
                    // The id, hash and extension fields carry parent-directory segments. The bytes
                    // are the real sound-effect file, so a correctly placed cache file must still
                    // hash to that source.
                    Models.Assets.PackedAssetRecord maliciousAsset = new()
                    {
                        PackedAssetId = @"..\..\escaped-audio",
                        ContentHash = @"..\..\escaped-hash",
                        Kind = Models.Assets.PackedAssetKind.Audio,
                        OriginalName = Path.GetFileName(soundEffectPath),
                        Extension = @"..\..\escaped.wav",
                        MimeType = "audio/wav",
                        Duration = soundEffect.AudioDurationSeconds,
                        TransientEncodedBytes = File.ReadAllBytes(soundEffectPath)
                    };
                    string guardedCachePath = guardedImportService.MaterializeAssetToPlaybackCache(savedBoardPath, maliciousAsset);
                    // A trailing separator is added before the prefix test. Otherwise a sibling
                    // such as guarded-audio-cache2 would also match.
                    string normalizedCacheRoot = Path.GetFullPath(guardedCacheRoot)
                        .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                        + Path.DirectorySeparatorChar;
                    cacheContainmentPassed = Path.GetFullPath(guardedCachePath)
                            .StartsWith(normalizedCacheRoot, StringComparison.OrdinalIgnoreCase)
                        && File.Exists(guardedCachePath)
                        && string.Equals(ComputeSha256(guardedCachePath), sourceHashes[Path.GetFileName(soundEffectPath)],
                            StringComparison.OrdinalIgnoreCase);
                    Require(cacheContainmentPassed,
                        "Catalog-controlled audio metadata escaped or corrupted the playback cache.");
                }

                // The capture is rendered while the view model is still alive, because the canvas
                // binds to it.
                CaptureBoard(viewModel, capturePath);
                captureBytes = new FileInfo(capturePath).Length;
                // Over 1 KB rules out an empty or degenerate PNG. The colour check then looks for
                // both role cards.
                Require(captureBytes > 1024, "The audio board capture was empty.");
                Require(CaptureContainsAudioAccents(capturePath),
                    "The audio board capture did not contain both rendered role cards.");
            }
        }

        // Reloads from disk after the view model is disposed, so every check below reads persisted
        // data, not live objects.
        BoardDocument loadedDocument = InRefProjectFormat.Load(savedBoardPath);
        Require(loadedDocument.Version == 57, "The saved audio board used a stale document version.");
        // Items are filtered by raw kind value 15 and ordered by role. The two Single calls below
        // pick roles 0 and 1 as music and sound effect.
        var savedAudioItems = loadedDocument.Items
            .Where(dto => dto.Kind == 15)
            .OrderBy(dto => dto.AudioRole)
            .ToList();
        Require(savedAudioItems.Count == 2, "The package did not preserve both audio board items.");
        BoardDocument.BoardItemDto loadedMusic = savedAudioItems.Single(dto => dto.AudioRole == 0);
        BoardDocument.BoardItemDto loadedSoundEffect = savedAudioItems.Single(dto => dto.AudioRole == 1);
        // Expects 0.36 from the live edit, not the 0.42 set at import.
        Require(Approximately(loadedMusic.AudioVolume, 0.36, 0.001)
                && loadedMusic.AudioLoop == true,
            "Music volume or loop configuration did not round-trip into the board DTO.");
        Require(Approximately(loadedMusic.AudioLastPlaybackPositionSeconds, 0.75, 0.001),
            "The persisted music resume position did not round-trip into the board DTO.");
        Require(Approximately(loadedSoundEffect.AudioVolume, 0.78, 0.001)
                && loadedSoundEffect.AudioLoop == false,
            "Sound-effect volume or loop configuration did not round-trip into the board DTO.");
        // Every audio DTO must reference a packed asset and carry no loose path.
        Require(savedAudioItems.All(dto =>
                dto.PackedMedia is not null
                && !string.IsNullOrWhiteSpace(dto.PackedMedia.PackedAssetId)
                && string.IsNullOrWhiteSpace(dto.Path)),
            "An audio DTO retained a loose-file dependency after package save.");

        List<Models.Assets.PackedAssetRecord> packedAudio = loadedDocument.PackedAssets
            .Where(asset => asset.Kind == Models.Assets.PackedAssetKind.Audio)
            .ToList();
        Require(packedAudio.Count == 2, "The package catalog did not contain two audio records.");
        long packedAudioBytes = 0;
        foreach (Models.Assets.PackedAssetRecord asset in packedAudio)
        {
            // Each blob must be longer than the 44-byte header that WriteDeterministicPcmWave
            // writes, and must have a positive offset.
            Require(asset.BlobLength > 44 && asset.BlobOffset > 0,
                "Audio asset '" + asset.OriginalName + "' did not receive a packed blob range.");
            Require(string.Equals(asset.Extension, ".wav", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(asset.MimeType, "audio/wav", StringComparison.OrdinalIgnoreCase)
                    && asset.Duration is > 0,
                "Audio metadata was incomplete for '" + asset.OriginalName + "'.");

            Require(sourceHashes.TryGetValue(asset.OriginalName, out string? expectedHash),
                "The package catalog returned an unexpected audio name '" + asset.OriginalName + "'.");
            // Reads the blob bytes back out of the package. Both the catalog's stored hash and the
            // hash of those bytes must equal the source file's hash.
            string packedHash = Convert.ToHexString(
                SHA256.HashData(InRefBlobStore.ReadBlob(savedBoardPath, asset)));
            Require(string.Equals(asset.ContentHash, expectedHash, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(packedHash, expectedHash, StringComparison.OrdinalIgnoreCase),
                "Packed audio hash mismatch for '" + asset.OriginalName + "'.");
            packedAudioBytes += asset.BlobLength;
        }

        // Copies the package to another directory, then renames the sources away. A restore that
        // still depended on the original loose paths would fail after this.
        File.Copy(savedBoardPath, movedBoardPath, overwrite: true);
        Directory.Move(sourceDirectory, retiredSourceDirectory);
        Require(!File.Exists(musicPath) && !File.Exists(soundEffectPath),
            "The original loose audio paths remained available during portability validation.");

        BoardDocument movedDocument = InRefProjectFormat.Load(movedBoardPath);
        using (var restored = new MainViewModel(suppressStartupRecovery: true))
        {
            restored.Board.Clear();
            // Rebuilds the board from the moved document, with the moved path given as the
            // document's location.
            restored.ApplyHistoryDocument(movedDocument, movedBoardPath, movedBoardPath, preserveActiveSecurityBoundary: false);
            var restoredAudio = restored.Board.Items
                .Where(item => item.Kind == ImageItemViewModel.BoardObjectKind.Audio)
                .ToList();
            Require(restoredAudio.Count == 2, "Moved-package restore did not recreate both audio items.");
            Require(restoredAudio.Any(item => item.AudioRole == AudioBoardRole.Music && item.AudioLoop)
                    && restoredAudio.Any(item => item.AudioRole == AudioBoardRole.SoundEffect && !item.AudioLoop),
                "Moved-package restore lost audio roles or loop settings.");
            Require(restoredAudio.Any(item => item.AudioRole == AudioBoardRole.Music
                    && Approximately(item.AudioLastPlaybackPositionSeconds, 0.75, 0.001)),
                "Moved-package restore lost the saved audio resume position.");

            foreach (ImageItemViewModel restoredItem in restoredAudio)
            {
                Require(string.Equals(Path.GetFullPath(restoredItem.PackedPackagePath), Path.GetFullPath(movedBoardPath),
                        StringComparison.OrdinalIgnoreCase)
                        && InRefPackageMediaSource.IsPackageMediaSource(restoredItem.Path),
                    "Restored audio '" + restoredItem.AudioDisplayLabel + "' did not bind to the moved package.");
                // Playback-path resolution must write the blob out to a readable file whose hash
                // matches the original source.
                Require(restored.TryResolveAudioPlaybackPath(restoredItem, out string materializedPath) && File.Exists(materializedPath),
                    "Restored audio '" + restoredItem.AudioDisplayLabel + "' could not be materialized for playback.");

                string assetName = restoredItem.PackedOriginalName;
                Require(sourceHashes.TryGetValue(assetName, out string? expectedHash)
                        && string.Equals(ComputeSha256(materializedPath), expectedHash, StringComparison.OrdinalIgnoreCase),
                    "Materialized audio hash mismatch for '" + assetName + "'.");

                // Runs for the first restored item only. It changes one byte of the materialized
                // file but keeps its length, then checks that resolving again gives back correct
                // bytes.
                if (!cacheIntegrityRecoveryPassed)
                {
                    byte[] damaged = File.ReadAllBytes(materializedPath);
                    // Byte 64 lies past the 44-byte header, inside the sample data. XOR with 0x5A
                    // always changes the byte. Math.Min keeps the index valid for shorter files.
                    damaged[Math.Min(64, damaged.Length - 1)] ^= 0x5A;
                    File.WriteAllBytes(materializedPath, damaged);
                    Require(restored.TryResolveAudioPlaybackPath(restoredItem, out string recoveredPath)
                            && string.Equals(ComputeSha256(recoveredPath), expectedHash, StringComparison.OrdinalIgnoreCase),
                        "A same-length corrupted audio cache entry was not repaired from the package blob.");
                    cacheIntegrityRecoveryPassed = true;
                }
            }

            movedMaterializationPassed = true;
        }

        // After save and restore, each package directory must hold exactly one entry, the package
        // itself, with no extra files beside it.
        string[] savedEntries = Directory.EnumerateFileSystemEntries(packageDirectory)
            .Select(Path.GetFullPath)
            .ToArray();
        string[] movedEntries = Directory.EnumerateFileSystemEntries(movedDirectory)
            .Select(Path.GetFullPath)
            .ToArray();
        Require(savedEntries.Length == 1
                && string.Equals(savedEntries[0], Path.GetFullPath(savedBoardPath), StringComparison.OrdinalIgnoreCase),
            "The saved package created adjacent audio sidecars.");
        Require(movedEntries.Length == 1
                && string.Equals(movedEntries[0], Path.GetFullPath(movedBoardPath), StringComparison.OrdinalIgnoreCase),
            "The moved package created adjacent audio sidecars.");

        // Built only when every Require above has passed, which is why NoAdjacentSidecarsPassed is
        // set to true directly.
        return new AudioSmokeReport
        {
            ReportPath = reportPath,
            CreatedUtc = DateTime.UtcNow,
            Passed = true,
            RunDirectory = runDirectory,
            SavedBoardPath = savedBoardPath,
            MovedBoardPath = movedBoardPath,
            CapturePath = capturePath,
            CaptureBytes = captureBytes,
            DocumentVersion = loadedDocument.Version,
            AudioItemCount = savedAudioItems.Count,
            AudioAssetCount = packedAudio.Count,
            PackedAudioBytes = packedAudioBytes,
            StreamingRecordPassed = streamingRecordPassed,
            InPlaceBlobReusePassed = inPlaceBlobReusePassed,
            CacheContainmentPassed = cacheContainmentPassed,
            CacheIntegrityRecoveryPassed = cacheIntegrityRecoveryPassed,
            SilentPlaybackChecksPassed = silentPlaybackPassed,
            WpfMediaOpenPassed = wpfMediaOpenPassed,
            LivePackageRebindPassed = liveRebindPassed,
            MovedPackageMaterializationPassed = movedMaterializationPassed,
            NoAdjacentSidecarsPassed = true,
            SourceHashes = sourceHashes,
            FakeBackendOpenCount = fakeBackend.OpenCount,
            FakeBackendPlayCount = fakeBackend.PlayCount,
            FakeBackendPauseCount = fakeBackend.PauseCount,
            FakeBackendCloseCount = fakeBackend.CloseCount
        };
    }

    /// <summary>
    /// Shows the board canvas in an off-screen, inactive, borderless window so WPF lays it out and
    /// renders it. It then saves a 96 DPI PNG of the canvas to capturePath. The window is always
    /// closed afterwards.
    /// </summary>
    private static void CaptureBoard(MainViewModel viewModel, string capturePath)
    {
        var canvas = new BoardCanvas
        {
            ViewModel = viewModel,
            Width = 980,
            Height = 360
        };
        var window = new Window
        {
            Width = 980,
            Height = 360,
            Content = canvas,
            ShowActivated = false,
            ShowInTaskbar = false,
            WindowStyle = WindowStyle.None,
            ResizeMode = ResizeMode.NoResize,
            Left = -32000,
            Top = -32000,
            Title = "InRef Audio Smoke Harness"
        };

        try
        {
            window.Show();
            // Frames all items, then pumps the dispatcher so layout and rendering finish before
            // ActualWidth and ActualHeight are read.
            canvas.FrameAll();
            PumpDispatcher();
            // Rounds up and keeps each dimension at least 1, because RenderTargetBitmap needs
            // positive sizes. At 96 DPI one device-independent unit equals one pixel, for example
            // 980 by 360.
            int pixelWidth = Math.Max(1, (int)Math.Ceiling(canvas.ActualWidth));
            int pixelHeight = Math.Max(1, (int)Math.Ceiling(canvas.ActualHeight));
            var bitmap = new RenderTargetBitmap(pixelWidth, pixelHeight, dpiX: 96, dpiY: 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            // Frozen before encoding, so the encoder works on an immutable bitmap.
            bitmap.Freeze();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using FileStream output = File.Create(capturePath);
            encoder.Save(output);
        }
        finally
        {
            // Exceptions from Close are swallowed, so they cannot replace an exception from the
            // capture itself. The dispatcher is then pumped so the close is processed.
            try
            {
                window.Close();
            }
            catch
            {
            }

            PumpDispatcher();
        }
    }

    /// <summary>
    /// Decodes the PNG and counts pixels near two fixed RGB targets, within 18 per channel. It
    /// returns true only when each target has at least 40 matching pixels.
    /// </summary>
    private static bool CaptureContainsAudioAccents(string capturePath)
    {
        using var stream = new FileStream(capturePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        // OnLoad decodes fully while the stream is open, so the frame stays usable after the
        // stream is disposed.
        BitmapSource frame = BitmapDecoder.Create(
            stream,
            BitmapCreateOptions.PreservePixelFormat,
            BitmapCacheOption.OnLoad).Frames[0];
        // Conversion makes the loop's fixed blue, green, red, alpha byte order valid whatever
        // format the decoder returned.
        if (frame.Format != PixelFormats.Bgra32)
        {
            frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        }

        // Four bytes per pixel. A 980-pixel row gives a stride of 3920. Checked arithmetic throws
        // on overflow instead of allocating a wrong-sized buffer.
        int stride = checked(frame.PixelWidth * 4);
        byte[] pixels = new byte[checked(stride * frame.PixelHeight)];
        frame.CopyPixels(pixels, stride, 0);

        int musicPixels = 0;
        int soundEffectPixels = 0;
        for (int offset = 0; offset + 3 < pixels.Length; offset += 4)
        {
            byte b = pixels[offset];
            byte g = pixels[offset + 1];
            byte r = pixels[offset + 2];
            // A pixel may count toward both targets only if both colour windows contain it. They
            // do not overlap for these values.
            if (Math.Abs(r - 144) <= 18 && Math.Abs(g - 114) <= 18 && Math.Abs(b - 244) <= 18)
            {
                musicPixels++;
            }

            if (Math.Abs(r - 53) <= 18 && Math.Abs(g - 185) <= 18 && Math.Abs(b - 206) <= 18)
            {
                soundEffectPixels++;
            }
        }

        return musicPixels >= 40 && soundEffectPixels >= 40;
    }

    /// <summary>
    /// Runs two empty callbacks synchronously, at Render priority and then at ApplicationIdle. Work
    /// queued at higher priority, such as layout and rendering, therefore runs first.
    /// </summary>
    private static void PumpDispatcher()
    {
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.Render);
        Application.Current.Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Polls the predicate, pumping in 25 ms slices until it is true or the timeout passes. The
    /// result is a final evaluation, so a condition met during the last slice still counts.
    /// </summary>
    private static bool PumpUntil(Func<bool> predicate, TimeSpan timeout)
    {
        var timer = Stopwatch.StartNew();
        while (!predicate() && timer.Elapsed < timeout)
        {
            PumpFor(TimeSpan.FromMilliseconds(25));
        }

        return predicate();
    }

    /// <summary>
    /// Runs a nested dispatcher loop for about the given duration, so media and timer events keep
    /// firing while the caller blocks. A background-priority timer ends the frame on its first
    /// tick.
    /// </summary>
    private static void PumpFor(TimeSpan duration)
    {
        var frame = new DispatcherFrame();
        var timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = duration
        };
        timer.Tick += (_, _) =>
        {
            // Stopping the timer before ending the frame ensures a single tick. The timer does not
            // fire again once the method returns.
            timer.Stop();
            frame.Continue = false;
        };
        timer.Start();
        Dispatcher.PushFrame(frame);
    }

    /// <summary>
    /// Writes a canonical 44-byte RIFF/WAVE header for mono, 16-bit PCM at 44.1 kHz, followed by a
    /// sine tone. For 2.0 s that is 88,200 frames and 176,400 data bytes, so the RIFF size field is
    /// 176,436 and the file is 176,444 bytes.
    /// </summary>
    private static void WriteDeterministicPcmWave(string path, double durationSeconds, double frequencyHz, double amplitude)
    {
        const int sampleRate = 44_100;
        int frameCount = checked((int)Math.Round(durationSeconds * sampleRate));
        int dataLength = checked(frameCount * sizeof(short));
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        using var writer = new BinaryWriter(stream);
        writer.Write(new[] { (byte)'R', (byte)'I', (byte)'F', (byte)'F' });
        // The RIFF size excludes the first 8 bytes: 4 for "WAVE", 24 for the fmt chunk and 8 for
        // the data chunk header, plus the data.
        writer.Write(36 + dataLength);
        writer.Write(new[] { (byte)'W', (byte)'A', (byte)'V', (byte)'E' });
        writer.Write(new[] { (byte)'f', (byte)'m', (byte)'t', (byte)' ' });
        // The fmt chunk is 16 bytes, format 1 (PCM), 1 channel. The byte rate is 88,200 and each
        // frame is 2 bytes of 16 bits.
        writer.Write(16);
        writer.Write((short)1);
        writer.Write((short)1);
        writer.Write(sampleRate);
        writer.Write(sampleRate * sizeof(short));
        writer.Write((short)sizeof(short));
        writer.Write((short)16);
        writer.Write(new[] { (byte)'d', (byte)'a', (byte)'t', (byte)'a' });
        writer.Write(dataLength);
        for (int frame = 0; frame < frameCount; frame++)
        {
            // 10 ms linear fade-in and fade-out over 441 frames each, so the tone starts and ends
            // at zero. At frame 0 and at the last frame the envelope is 0 or near 0.
            double fadeIn = Math.Min(1, frame / 441.0);
            double fadeOut = Math.Min(1, (frameCount - frame) / 441.0);
            double envelope = fadeIn * fadeOut;
            // Amplitude is clamped to 0 to 0.95. A value of 0.18 peaks near 5,898 and 0.32 near
            // 10,485.
            double sample = Math.Sin(2 * Math.PI * frequencyHz * frame / sampleRate)
                * Math.Clamp(amplitude, 0, 0.95)
                * envelope;
            writer.Write((short)Math.Round(sample * short.MaxValue));
        }
    }

    private static string ComputeSha256(string path)
    {
        // The broad sharing flags let the file be hashed while other handles have it open for
        // writing or deletion.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        // Produces 64 uppercase hex characters. Every comparison of these hashes ignores case.
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// A null actual value never matches, so missing metadata fails the check instead of passing.
    /// </summary>
    private static bool Approximately(double? actual, double expected, double tolerance)
    {
        return actual is double value && Math.Abs(value - expected) <= tolerance;
    }

    /// <summary>
    /// The single failure path for the harness. The thrown exception propagates to TryRunFromArgs,
    /// which records it in the report.
    /// </summary>
    private static void Require(bool condition, string failure)
    {
        if (!condition)
        {
            throw new InvalidDataException(failure);
        }
    }

    private static void WriteReport(AudioSmokeReport report)
    {
        // GetDirectoryName returns null for a root path. The fallback then points at the current
        // directory, which already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(report.ReportPath) ?? Environment.CurrentDirectory);
        File.WriteAllText(report.ReportPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Test double for the playback backend. It counts calls, holds position and volume for the
    /// coordinator to set, and raises Opened and Ended only when asked or on an auto-open.
    /// </summary>
    private sealed class FakeAudioPlaybackBackend : IAudioPlaybackBackend, IDisposable
    {
        public FakeAudioPlaybackBackend(double durationSeconds)
        {
            DurationSeconds = durationSeconds;
            AutoOpen = true;
        }

        public event EventHandler<AudioBackendOpenedEventArgs>? Opened;
        public event EventHandler? Ended;
        public event EventHandler<AudioBackendFailedEventArgs>? Failed;
        public double DurationSeconds { get; set; }
        public double PositionSeconds { get; set; }
        public double Volume { get; set; }
        public int OpenCount { get; private set; }
        public int PlayCount { get; private set; }
        public int PauseCount { get; private set; }
        public int StopCount { get; private set; }
        public int CloseCount { get; private set; }

        public bool AutoOpen { get; set; }

        /// <summary>
        /// A missing file raises Failed and does not count as an open. A present file counts,
        /// resets the position to 0, and completes at once unless AutoOpen is off.
        /// </summary>
        public void Open(string path)
        {
            if (!File.Exists(path))
            {
                Failed?.Invoke(this, new AudioBackendFailedEventArgs(new FileNotFoundException("Fixture missing.", path)));
                return;
            }

            OpenCount++;
            PositionSeconds = 0;
            if (AutoOpen)
            {
                RaiseOpened();
            }
        }

        /// <summary>
        /// Transport calls only count. The fake changes no position or state, so the harness checks
        /// the coordinator's own state against these counts.
        /// </summary>
        public void Play() => PlayCount++;
        public void Pause() => PauseCount++;
        public void Stop() => StopCount++;
        public void Close() => CloseCount++;

        /// <summary>
        /// Reports the current DurationSeconds, which the harness changes before switching items,
        /// and always reports an audio stream.
        /// </summary>
        public void RaiseOpened()
        {
            Opened?.Invoke(this, new AudioBackendOpenedEventArgs(DurationSeconds, HasAudio: true));
        }

        public void RaiseEnded() => Ended?.Invoke(this, EventArgs.Empty);
        /// <summary>
        /// Empty, but it lets the fake be used in a using statement like the real backend.
        /// </summary>
        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Serialized as indented JSON by WriteReport. String fields default to empty, so a failure
    /// report built in the catch block still serializes without nulls.
    /// </summary>
    public sealed class AudioSmokeReport
    {
        public DateTime CreatedUtc { get; set; }
        public bool Passed { get; set; }
        public string ReportPath { get; set; } = string.Empty;
        public string Error { get; set; } = string.Empty;
        public string RunDirectory { get; set; } = string.Empty;
        public string SavedBoardPath { get; set; } = string.Empty;
        public string MovedBoardPath { get; set; } = string.Empty;
        public string CapturePath { get; set; } = string.Empty;
        public long CaptureBytes { get; set; }
        public int DocumentVersion { get; set; }
        public int AudioItemCount { get; set; }
        public int AudioAssetCount { get; set; }
        public long PackedAudioBytes { get; set; }
        public bool StreamingRecordPassed { get; set; }
        public bool InPlaceBlobReusePassed { get; set; }
        public bool CacheContainmentPassed { get; set; }
        public bool CacheIntegrityRecoveryPassed { get; set; }
        public bool SilentPlaybackChecksPassed { get; set; }
        public bool WpfMediaOpenPassed { get; set; }
        public bool LivePackageRebindPassed { get; set; }
        public bool MovedPackageMaterializationPassed { get; set; }
        public bool NoAdjacentSidecarsPassed { get; set; }
        /// <summary>
        /// Case-insensitive like the map built in Run. The run assigns its own dictionary here.
        /// </summary>
        public Dictionary<string, string> SourceHashes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Copied from the fake backend used by the main coordinator block only, not from the
        /// delayed-open fake.
        /// </summary>
        public int FakeBackendOpenCount { get; set; }
        public int FakeBackendPlayCount { get; set; }
        public int FakeBackendPauseCount { get; set; }
        public int FakeBackendCloseCount { get; set; }
    }
}
