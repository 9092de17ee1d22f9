/*
 * Checks a packed .inref package on disk and collects every finding into an
 * InRefPackageValidationReport instead of throwing. Validate drives the run. It looks for leftover
 * write artifacts, reads the header and checks section bounds and order, inspects the checkpoint
 * chain and any autosave base package, then reads the board document and asset catalog. From those
 * it cross-checks references, duplicates, per-kind asset metadata, blob placement and optionally
 * blob SHA-256 hashes. Flags that earlier steps set on the shared report feed later steps, so the
 * write-marker check must run before checkpoint inspection and the compaction recommendation must
 * run after both. Committed blob ranges of each owning package are built once per Validate call
 * and cached by full path.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using InRef.Models;
using InRef.Models.Assets;

namespace InRef.Services.Package
{
    /// <summary>
    /// Holds no fields, so each Validate call builds its own report and range cache and calls share
    /// no state.
    /// </summary>
    internal static class InRefPackageValidator
    {
        /// <summary>
        /// One committed blob store span. As a record struct it compares by Offset and Length,
        /// which lets Distinct in the index collapse identical spans from the header and
        /// checkpoints.
        /// </summary>
        private readonly record struct BlobRange(long Offset, long Length)
        {
            public long Offset { get; init; } = Offset;

            public long Length { get; init; } = Length;
        }

        /// <summary>
        /// Set of blob store spans committed in one package: the header's span plus each readable
        /// checkpoint's span. It is queried per asset to see whether the asset's bytes lie wholly
        /// inside one of them.
        /// </summary>
        private sealed class CommittedBlobRangeIndex
        {
            private readonly IReadOnlyList<BlobRange> _ranges;

            public CommittedBlobRangeIndex(IEnumerable<BlobRange> ranges)
            {
                // Spans with a negative offset or length are dropped so they can never match.
                // Duplicates are removed so Contains does not test the same span twice.
                _ranges = ranges
                    .Where(range => range.Offset >= 0 && range.Length >= 0)
                    .Distinct()
                    .ToList();
                // With no spans left the first offset is long.MaxValue, so every asset offset
                // falls below it and ValidateAsset reports blob_before_store without calling
                // Contains.
                FirstBlobOffset = _ranges.Count == 0 ? long.MaxValue : _ranges.Min(range => range.Offset);
            }

            public long FirstBlobOffset { get; }

            /// <summary>
            /// Returns true only when the whole range from offset to offset plus length fits inside
            /// a single span, so a request that straddles two adjacent spans fails. It compares by
            /// subtraction, so offset plus length is never computed and cannot overflow.
            /// </summary>
            public bool Contains(long offset, long length)
            {
                if (offset < 0 || length < 0)
                {
                    return false;
                }

                foreach (var range in _ranges)
                {
                    if (offset < range.Offset)
                    {
                        continue;
                    }

                    // Example: a span at 1000 with length 500 and a request at 1200 with length
                    // 300 give localOffset 200 and 300 remaining bytes, so the request fits;
                    // length 301 does not. A zero-length request at exactly 1500 also fits, since
                    // localOffset 500 is not greater than the span length.
                    var localOffset = offset - range.Offset;
                    if (localOffset > range.Length ||
                        length > range.Length - localOffset)
                    {
                        continue;
                    }

                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Runs every check for the package at path and returns the report. Bad input does not
        /// throw: each stage catches its own failures and a final catch records validation_crashed.
        /// Passing verifyBlobHashes as false skips reading and hashing blob bytes and leaves only
        /// the structural checks.
        /// </summary>
        public static InRefPackageValidationReport Validate(string path, bool verifyBlobHashes = true)
        {
            var report = new InRefPackageValidationReport
            {
                PackagePath = path ?? string.Empty
            };

            // A null, blank or missing path gives a report with a single file_missing error and
            // nothing set beyond PackagePath.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                report.Add(InRefPackageValidationSeverity.Error, "file_missing", "The package file does not exist.");
                return report;
            }

            var info = new FileInfo(path);
            report.PackageLength = info.Exists ? info.Length : 0L;
            // Runs first so that PendingWriteMarkerPresent is already on the report when
            // ValidateCheckpointChain decides whether a base-snapshot fallback deserves a warning.
            ValidateWriteArtifacts(report, path);

            try
            {
                // FileShare.ReadWrite and Delete let the file be opened even while another handle
                // has it open for writing or deletion. This stream serves only the header and the
                // file length; the later readers open the file again by path.
                using var stream = new FileStream(
                    path,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);

                // A file without a readable header is reported as not_packed, and no further
                // structure is checked.
                if (!InRefPackageHeader.TryRead(stream, out var header) || header == null)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "not_packed", "The file is not a packed .inref package.");
                    return report;
                }

                report.IsPackedPackage = true;
                report.PackageVersion = header.PackageVersion;

                // Metadata, board and catalog must be non-empty; only the blob store may have zero
                // length.
                ValidateSection(report, stream.Length, "metadata", header.MetadataOffset, header.MetadataLength, false);
                ValidateSection(report, stream.Length, "board", header.BoardOffset, header.BoardLength, false);
                ValidateSection(report, stream.Length, "catalog", header.CatalogOffset, header.CatalogLength, false);
                ValidateSection(report, stream.Length, "blob", header.BlobOffset, header.BlobLength, true);

                // The four sections must appear in this order without overlapping, and offsets
                // below 80 are reported as starting inside the header. For example, metadata at 80
                // with length 200 requires the board to start at 280 or later, and so on down the
                // chain. Gaps between sections are allowed.
                if (header.MetadataOffset < 80)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "metadata_before_header", "The metadata block begins before the package header ends.");
                }

                if (header.BoardOffset < header.MetadataOffset + header.MetadataLength)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "board_overlap", "The board block overlaps the metadata block.");
                }

                if (header.CatalogOffset < header.BoardOffset + header.BoardLength)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "catalog_overlap", "The asset catalog overlaps the board block.");
                }

                if (header.BlobOffset < header.CatalogOffset + header.CatalogLength)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "blob_overlap", "The blob store overlaps the asset catalog.");
                }

                // Examines the checkpoint trailers against the length of the stream opened above.
                ValidateCheckpointChain(report, path, stream.Length);

                // The three parts are read independently, so a failure in one still lets the
                // others be checked and reported.
                BoardDocument? document = null;
                InRefAssetCatalog? catalog = null;
                InRefPackageMetadata? metadata = null;

                try
                {
                    // The readers work from the path, not from the open stream.
                    metadata = InRefPackageReader.ReadMetadata(path);
                    report.SaveKind = metadata.SaveKind;
                }
                catch (Exception ex)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "metadata_read_failed", "The package metadata could not be read: " + ex.Message);
                }

                try
                {
                    document = InRefPackageReader.ReadDocument(path);

                    // Hierarchy problems are copied into the package report as errors, with the
                    // hierarchy validator's code prefixed by board_hierarchy_.
                    var hierarchyReport = BoardDocumentHierarchyValidator.Validate(document.Items);
                    foreach (var issue in hierarchyReport.Issues)
                    {
                        report.Add(
                            InRefPackageValidationSeverity.Error,
                            "board_hierarchy_" + issue.Code,
                            issue.Message);
                    }
                }
                catch (Exception ex)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "board_read_failed", "The board document could not be read: " + ex.Message);
                }

                try
                {
                    catalog = InRefPackageReader.ReadCatalog(path);
                }
                catch (Exception ex)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "catalog_read_failed", "The asset catalog could not be read: " + ex.Message);
                }

                // The autosave base check needs the metadata but tolerates a missing document.
                // With no document, only the base package itself is checked, not the assets the
                // document depends on.
                if (metadata != null)
                {
                    ValidateRecoveryChain(report, path, metadata, document);
                }

                // Runs here, before the early return below, so the maintenance recommendation is
                // made even when the board or catalog could not be read. Every flag it reads has
                // been set by this point.
                FinalizeOperationalRecommendations(report);

                // All remaining checks cross-reference the document and the catalog, so both must
                // have loaded.
                if (document == null || catalog == null)
                {
                    return report;
                }

                // A catalog without an asset list is treated as empty, so the counts below become
                // zero.
                var assets = catalog.Assets ?? new List<InRefAssetCatalogEntry>();
                report.TotalAssets = assets.Count;

                // Ids are compared case-insensitively, so 'A1' and 'a1' count as one duplicated
                // id. Blank ids are left to the blank_asset_id check below.
                var duplicateIds = assets
                    .Where(a => !string.IsNullOrWhiteSpace(a.PackedAssetId))
                    .GroupBy(a => a.PackedAssetId, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .ToList();

                report.DuplicateAssetIdGroups = duplicateIds.Count;

                foreach (var group in duplicateIds)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "duplicate_asset_id",
                        $"Packed asset id '{group.Key}' appears {group.Count()} times in the catalog.");
                }

                // Shared content hashes are reported only as information, never as errors.
                var duplicateHashes = assets
                    .Where(a => !string.IsNullOrWhiteSpace(a.ContentHash))
                    .GroupBy(a => a.ContentHash, StringComparer.OrdinalIgnoreCase)
                    .Where(g => g.Count() > 1)
                    .ToList();

                report.DuplicateContentHashGroups = duplicateHashes.Count;

                foreach (var group in duplicateHashes)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Info,
                        "duplicate_content_hash",
                        $"Content hash '{group.Key}' is shared by {group.Count()} asset record(s).");
                }

                // Groups records by the exact offset:length text, for example the key '4096:512'.
                // Groups whose blob length is zero are left out.
                var sharedBlobs = assets
                    .GroupBy(a => $"{a.BlobOffset}:{a.BlobLength}", StringComparer.Ordinal)
                    .Where(g => g.Count() > 1 && g.First().BlobLength > 0)
                    .ToList();

                report.SharedBlobGroups = sharedBlobs.Count;

                foreach (var group in sharedBlobs)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Info,
                        "shared_blob",
                        $"Blob range {group.Key} is shared by {group.Count()} asset record(s).");
                }

                // Lookup by packed id, used by every reference check. For duplicate ids only the
                // first catalog entry is kept, and entries with blank ids are left out.
                var map = new Dictionary<string, PackedAssetRecord>(StringComparer.OrdinalIgnoreCase);

                foreach (var asset in assets)
                {
                    if (string.IsNullOrWhiteSpace(asset.PackedAssetId))
                    {
                        report.Add(
                            InRefPackageValidationSeverity.Error,
                            "blank_asset_id",
                            "An asset catalog entry has a blank packed asset id.");

                        continue;
                    }

                    if (!map.ContainsKey(asset.PackedAssetId))
                    {
                        map.Add(asset.PackedAssetId, asset);
                    }
                }

                ValidateFontReferences(report, document, map);
                ValidateModelTextureReferences(report, document, map);

                // The set holds every id reachable from the document, including ids absent from
                // the catalog, so it can be larger than the catalog. The difference is therefore
                // clamped at zero: 10 catalog assets and 12 referenced ids give 0, not -2.
                var referenced = CollectReferencedAssetIds(document, map);
                report.ReferencedAssets = referenced.Count;
                report.UnreferencedAssets = Math.Max(0, assets.Count - referenced.Count);

                // Every catalog record whose id was not reached gets a warning. Duplicates of an
                // unreferenced id are reported once each.
                foreach (var asset in assets)
                {
                    if (!referenced.Contains(asset.PackedAssetId))
                    {
                        report.Add(
                            InRefPackageValidationSeverity.Warning,
                            "unreferenced_asset",
                            "Asset '" + asset.PackedAssetId + "' is not referenced by the current board document.");
                    }
                }

                // Ids the document names that the catalog lacks are errors. A font or texture id
                // that the kind checks skipped as missing is reported here.
                foreach (var id in referenced)
                {
                    if (!map.ContainsKey(id))
                    {
                        report.Add(
                            InRefPackageValidationSeverity.Error,
                            "missing_referenced_asset",
                            "Referenced packed asset '" + id + "' does not exist in the catalog.");
                    }
                }

                // Committed blob ranges are cached per owning package for the
                // lifetime of this Validate call.
                var committedBlobRangesByPackage =
                    new Dictionary<string, CommittedBlobRangeIndex>(StringComparer.OrdinalIgnoreCase);

                // Each record is checked on its own, duplicates included, so a duplicated id can
                // produce repeated per-asset findings.
                foreach (var asset in assets)
                {
                    ValidateAsset(
                        report,
                        path,
                        header,
                        asset,
                        map,
                        verifyBlobHashes,
                        committedBlobRangesByPackage);
                }
            }
            catch (Exception ex)
            {
                // Any unexpected exception ends the run, and the findings already added stay on
                // the report.
                report.Add(InRefPackageValidationSeverity.Error, "validation_crashed", "Validation failed unexpectedly: " + ex.Message);
            }

            return report;
        }

        /// <summary>
        /// Looks next to the package for signs of an unfinished write: the marker file whose path
        /// InRefPackageWriteMarker derives from the full path, and the .tmp and .compacttmp
        /// sidecars. Each item found becomes a warning and also feeds the compaction
        /// recommendation.
        /// </summary>
        private static void ValidateWriteArtifacts(InRefPackageValidationReport report, string path)
        {
            var fullPath = Path.GetFullPath(path);
            var markerPath = InRefPackageWriteMarker.GetMarkerPath(fullPath);
            if (File.Exists(markerPath))
            {
                report.PendingWriteMarkerPresent = true;
                report.PendingWriteMarkerPath = markerPath;
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "pending_write_marker",
                    "A pending write marker exists. An earlier package write may have been interrupted.");
            }

            foreach (var sidecar in new[] { fullPath + ".tmp", fullPath + ".compacttmp" })
            {
                if (File.Exists(sidecar))
                {
                    report.OrphanTempFileCount++;
                    report.Add(
                        InRefPackageValidationSeverity.Warning,
                        "temp_sidecar_present",
                        $"Temporary sidecar '{Path.GetFileName(sidecar)}' still exists next to the package.");
                }
            }
        }

        /// <summary>
        /// Copies the recovery summary from InspectCheckpointRecovery onto the report and warns
        /// about recovery that skipped or discarded data. It then checks each trailer in the
        /// returned chain for loops, ordering, section bounds and link direction. Finally it
        /// compares the chain length with the count stored in the metadata.
        /// </summary>
        private static void ValidateCheckpointChain(InRefPackageValidationReport report, string path, long fileLength)
        {
            IReadOnlyList<InRefPackageReader.InRefCheckpointTrailerInfo> checkpoints = Array.Empty<InRefPackageReader.InRefCheckpointTrailerInfo>();
            InRefPackageReader.InRefCheckpointRecoveryInfo recovery;

            try
            {
                recovery = InRefPackageReader.InspectCheckpointRecovery(path);
                checkpoints = recovery.CheckpointChain;
            }
            catch (Exception ex)
            {
                // Without the recovery info none of the later checks can run, so the method stops
                // after recording the error.
                report.Add(InRefPackageValidationSeverity.Error, "checkpoint_chain_failed", "The checkpoint chain could not be read: " + ex.Message);
                return;
            }

            report.CheckpointChainLength = checkpoints.Count;
            report.ActiveCheckpointTrailerOffset = recovery.SelectedCheckpointTrailerOffset;
            report.TrailingBytesDiscarded = recovery.TrailingBytesAfterSelectedCheckpoint;
            report.SkippedInvalidCheckpointCandidates = recovery.InvalidCandidateOffsets.Count;
            report.BrokenCheckpointPreviousLinks = recovery.BrokenPreviousLinkCount;
            report.UsedCheckpointRecovery = recovery.UsedRecoveredCheckpoint;
            report.FellBackToBaseSnapshot = recovery.UsedBaseSnapshotFallback;
            report.SelectedReadableStateDescription = recovery.SelectedCheckpoint != null
                ? $"latest valid checkpoint @ {recovery.SelectedCheckpointTrailerOffset:N0}"
                : "base snapshot";

            // Each nonzero count copied above also makes FinalizeOperationalRecommendations
            // recommend compaction.
            if (recovery.TrailingBytesAfterSelectedCheckpoint > 0)
            {
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "checkpoint_trailing_tail_discarded",
                    $"Recovery ignored {recovery.TrailingBytesAfterSelectedCheckpoint} trailing byte(s) after the latest valid checkpoint trailer at offset {recovery.SelectedCheckpointTrailerOffset}.");
            }

            if (recovery.InvalidCandidateOffsets.Count > 0)
            {
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "checkpoint_invalid_tail_skipped",
                    $"Recovery skipped {recovery.InvalidCandidateOffsets.Count} invalid checkpoint candidate(s) while scanning backward from the file tail.");
            }

            if (recovery.BrokenPreviousLinkCount > 0)
            {
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "checkpoint_chain_truncated",
                    $"Recovery stopped after the latest valid checkpoint because {recovery.BrokenPreviousLinkCount} previous-checkpoint link(s) were invalid.");
            }

            // A fallback to the base snapshot is not reported on its own. It becomes a warning
            // only when invalid candidates were skipped or a pending write marker exists.
            if (recovery.UsedBaseSnapshotFallback)
            {
                if (recovery.InvalidCandidateOffsets.Count > 0 || report.PendingWriteMarkerPresent)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Warning,
                        "checkpoint_base_fallback",
                        "No valid checkpoint trailer could be recovered, so the reader will fall back to the base package snapshot.");
                }
            }

            // The chain is checked as newest first, walking back through earlier trailers, so
            // offsets must strictly decrease. previousOffset starts at long.MaxValue so the first
            // trailer always passes. A repeated offset is reported as a loop and also trips the
            // order check.
            var seenTrailerOffsets = new HashSet<long>();
            long previousOffset = long.MaxValue;

            foreach (var checkpoint in checkpoints)
            {
                if (!seenTrailerOffsets.Add(checkpoint.TrailerOffset))
                {
                    report.Add(InRefPackageValidationSeverity.Error, "checkpoint_loop", $"Checkpoint trailer at {checkpoint.TrailerOffset} repeats in the chain.");
                }

                if (checkpoint.TrailerOffset >= previousOffset)
                {
                    report.Add(InRefPackageValidationSeverity.Error, "checkpoint_order", "Checkpoint trailer offsets are not strictly descending through the chain.");
                }

                previousOffset = checkpoint.TrailerOffset;

                // Each checkpoint carries its own four sections, checked against the whole file
                // length by the same rules as the base sections.
                ValidateSection(report, fileLength, "checkpoint_metadata", checkpoint.MetadataOffset, checkpoint.MetadataLength, false);
                ValidateSection(report, fileLength, "checkpoint_board", checkpoint.BoardOffset, checkpoint.BoardLength, false);
                ValidateSection(report, fileLength, "checkpoint_catalog", checkpoint.CatalogOffset, checkpoint.CatalogLength, false);
                ValidateSection(report, fileLength, "checkpoint_blob", checkpoint.BlobOffset, checkpoint.BlobLength, true);

                // A previous offset of zero or less is treated as no link. Any positive link must
                // point earlier in the file than the trailer holding it.
                if (checkpoint.PreviousCheckpointTrailerOffset > 0 &&
                    checkpoint.PreviousCheckpointTrailerOffset >= checkpoint.TrailerOffset)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "checkpoint_previous_not_before_current",
                        $"Checkpoint trailer at {checkpoint.TrailerOffset} points to a previous trailer offset that is not earlier in the file.");
                }

                // The checkpoint's recorded start may not lie after its own metadata section.
                if (checkpoint.CheckpointStartOffset > checkpoint.MetadataOffset)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "checkpoint_start_after_metadata",
                        $"Checkpoint trailer at {checkpoint.TrailerOffset} has an invalid start offset.");
                }
            }

            // The metadata is read again so its stored count can be compared. A read failure is
            // ignored here because Validate records metadata_read_failed on its own. A stored
            // count of zero is not compared, and the absolute difference is kept: 5 stored against
            // 3 readable gives 2.
            try
            {
                var metadata = InRefPackageReader.ReadMetadata(path);
                if (metadata.CheckpointCount > 0 && metadata.CheckpointCount != checkpoints.Count)
                {
                    report.CheckpointCountMismatch = Math.Abs(metadata.CheckpointCount - checkpoints.Count);
                    report.Add(
                        InRefPackageValidationSeverity.Warning,
                        "checkpoint_count_mismatch",
                        $"Metadata reports {metadata.CheckpointCount} checkpoint(s), but the readable chain contains {checkpoints.Count}.");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Acts only on autosave checkpoints that name a base package by path or id. It resolves
        /// the base through InRefRecoverySnapshotStore, confirms the file exists and is packed, and
        /// compares its id, kind and encryption state. It warns if the base needed checkpoint
        /// recovery itself, then checks that each packed asset the autosave document lists exists
        /// in the base catalog. Each failure to resolve stops the method, since the later steps
        /// need the base file.
        /// </summary>
        private static void ValidateRecoveryChain(
            InRefPackageValidationReport report,
            string packagePath,
            InRefPackageMetadata metadata,
            BoardDocument? document)
        {
            if (metadata == null)
            {
                return;
            }

            report.SaveKind = metadata.SaveKind;

            if (metadata.SaveKind != InRefPackageSaveKind.AutosaveCheckpoint)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(metadata.BasePackagePath) && string.IsNullOrWhiteSpace(metadata.BasePackageId))
            {
                return;
            }

            var resolvedBasePath = InRefRecoverySnapshotStore.ResolveBasePackagePath(packagePath, metadata);
            report.ResolvedBasePackagePath = resolvedBasePath;
            report.BasePackageExists = !string.IsNullOrWhiteSpace(resolvedBasePath) && File.Exists(resolvedBasePath);

            if (string.IsNullOrWhiteSpace(resolvedBasePath))
            {
                report.Add(InRefPackageValidationSeverity.Error, "base_package_missing_path", "This autosave checkpoint does not resolve to a base package path.");
                return;
            }

            if (!File.Exists(resolvedBasePath))
            {
                report.Add(InRefPackageValidationSeverity.Error, "base_package_missing_file", "The autosave base package could not be found: " + resolvedBasePath);
                return;
            }

            if (!InRefPackageReader.IsPackedPackage(resolvedBasePath))
            {
                report.Add(InRefPackageValidationSeverity.Error, "base_package_not_packed", "The autosave base package is not a readable packed .inref package.");
                return;
            }

            // Metadata problems and catalog problems are caught separately, so bad base metadata
            // still lets the asset presence check run.
            InRefPackageMetadata? baseMetadata = null;
            try
            {
                baseMetadata = InRefPackageReader.ReadMetadata(resolvedBasePath);

                // The id is compared only when the autosave records one; a reference made by path
                // alone passes once the file resolves.
                if (!string.IsNullOrWhiteSpace(metadata.BasePackageId) &&
                    !string.Equals(metadata.BasePackageId, baseMetadata.PackageId, StringComparison.OrdinalIgnoreCase))
                {
                    report.Add(InRefPackageValidationSeverity.Error, "base_package_id_mismatch", "The autosave references a different base package id than the resolved base package on disk.");
                }

                // A base that is itself an autosave is accepted but warned about.
                if (baseMetadata.SaveKind == InRefPackageSaveKind.AutosaveCheckpoint)
                {
                    report.Add(InRefPackageValidationSeverity.Warning, "base_package_is_checkpoint", "The autosave resolves to another autosave/checkpoint package instead of a stable base package.");
                }

                if (baseMetadata.IsEncrypted != metadata.IsEncrypted)
                {
                    report.Add(InRefPackageValidationSeverity.Warning, "base_package_encryption_mismatch", "The autosave and its resolved base package do not share the same encryption state.");
                }

                // Recovery is inspected on the base as well. A discarded tail, a skipped candidate
                // or a broken link there becomes a single warning.
                var baseRecovery = InRefPackageReader.InspectCheckpointRecovery(resolvedBasePath);
                if (baseRecovery.TrailingBytesAfterSelectedCheckpoint > 0 ||
                    baseRecovery.InvalidCandidateOffsets.Count > 0 ||
                    baseRecovery.BrokenPreviousLinkCount > 0)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Warning,
                        "base_package_recovery_state",
                        "The resolved base package itself required checkpoint recovery or has trailing interrupted-append data. A clean compact/rewrite is recommended.");
                }
            }
            catch (Exception ex)
            {
                report.Add(InRefPackageValidationSeverity.Error, "base_package_metadata_failed", "The autosave base package metadata could not be read: " + ex.Message);
            }

            try
            {
                var baseCatalog = InRefPackageReader.ReadCatalog(resolvedBasePath);
                // Base catalog ids are collected case-insensitively, matching how ids are compared
                // everywhere else in this validator.
                var baseAssetIds = new HashSet<string>(
                    (baseCatalog.Assets ?? new List<InRefAssetCatalogEntry>())
                        .Select(x => x.PackedAssetId)
                        .Where(x => !string.IsNullOrWhiteSpace(x)),
                    StringComparer.OrdinalIgnoreCase);

                // Without a document or its packed asset list, this presence check is skipped.
                if (document?.PackedAssets != null)
                {
                    foreach (var asset in document.PackedAssets)
                    {
                        // Null entries, blank ids and ids found in the base are skipped. Each
                        // remaining id becomes its own error.
                        if (asset == null || string.IsNullOrWhiteSpace(asset.PackedAssetId) || baseAssetIds.Contains(asset.PackedAssetId))
                        {
                            continue;
                        }

                        report.Add(
                            InRefPackageValidationSeverity.Error,
                            "base_package_missing_asset",
                            "The autosave depends on packed asset '" + asset.PackedAssetId + "' that does not exist in the resolved base package.");
                    }
                }
            }
            catch (Exception ex)
            {
                report.Add(InRefPackageValidationSeverity.Error, "base_package_catalog_failed", "The autosave base package catalog could not be read: " + ex.Message);
            }
        }

        /// <summary>
        /// Recommends a compact/rewrite when any sign of an interrupted or inconsistent append was
        /// recorded. It does nothing for files never recognised as packed, so a missing or
        /// non-packed file gets no recommendation.
        /// </summary>
        private static void FinalizeOperationalRecommendations(InRefPackageValidationReport report)
        {
            if (report == null || !report.IsPackedPackage)
            {
                return;
            }

            report.CompactionRecommended =
                report.PendingWriteMarkerPresent ||
                report.TrailingBytesDiscarded > 0 ||
                report.SkippedInvalidCheckpointCandidates > 0 ||
                report.BrokenCheckpointPreviousLinks > 0 ||
                report.CheckpointCountMismatch > 0 ||
                report.OrphanTempFileCount > 0;

            if (report.CompactionRecommended)
            {
                report.Add(
                    InRefPackageValidationSeverity.Info,
                    "maintenance_compact_recommended",
                    "A clean compact/rewrite is recommended so the readable state becomes the new canonical package and any interrupted append tail is discarded.");
            }
        }

        /// <summary>
        /// Adds one error per broken rule, so a single bad section can yield several codes, each
        /// prefixed with sectionName. allowZero permits only a zero length; a negative length is
        /// always an error.
        /// </summary>
        private static void ValidateSection(InRefPackageValidationReport report, long fileLength, string sectionName, long offset, long length, bool allowZero)
        {
            if (offset < 0)
            {
                report.Add(InRefPackageValidationSeverity.Error, sectionName + "_negative_offset", "The " + sectionName + " section has a negative offset.");
            }

            if (length < 0)
            {
                report.Add(InRefPackageValidationSeverity.Error, sectionName + "_negative_length", "The " + sectionName + " section has a negative length.");
            }

            if (!allowZero && length <= 0)
            {
                report.Add(InRefPackageValidationSeverity.Error, sectionName + "_empty", "The " + sectionName + " section is empty.");
            }

            if (offset > fileLength)
            {
                report.Add(InRefPackageValidationSeverity.Error, sectionName + "_offset_out_of_range", "The " + sectionName + " section begins beyond the end of the file.");
            }

            // The end check runs only when offset and length are non-negative and the start lies
            // inside the file. It subtracts instead of adding, so a huge length cannot overflow.
            // Example: file length 1000, offset 900 and length 150 give 150 > 100, which is out of
            // range; length 100 ends exactly at the file end and passes.
            if (offset >= 0 && length >= 0 && offset <= fileLength)
            {
                var overflow = length > fileLength - offset;

                if (overflow)
                {
                    report.Add(InRefPackageValidationSeverity.Error, sectionName + "_range_out_of_range", "The " + sectionName + " section extends beyond the end of the file.");
                }
            }
        }

        /// <summary>
        /// Gathers every asset id the board document can reach. That covers each item's text font,
        /// its eight model texture slots, its raster source and layer pixels, and its packed media
        /// with preview and poster, plus the security watermark. AddReference then follows catalog
        /// preview and poster links, so assets reached only through another asset still count as
        /// referenced.
        /// </summary>
        private static HashSet<string> CollectReferencedAssetIds(BoardDocument? doc, IReadOnlyDictionary<string, PackedAssetRecord> map)
        {
            var referenced = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // With no document or no items the empty set is returned, and the watermark is not
            // collected either.
            if (doc?.Items == null)
            {
                return referenced;
            }

            foreach (var item in doc.Items)
            {
                AddReference(referenced, item?.TextFontAssetId, map);

                foreach (var (_, modelTextureAssetId) in EnumerateModelTextureReferences(item?.ModelMaterial))
                {
                    AddReference(referenced, modelTextureAssetId, map);
                }

                var raster = item?.RasterDocument;
                if (raster != null)
                {
                    AddReference(referenced, raster.OriginalSourceAssetId, map);

                    foreach (var layer in raster.Layers ?? new List<BoardDocument.RasterLayerDto>())
                    {
                        AddReference(referenced, layer?.PixelAssetId, map);
                    }
                }

                var media = item?.PackedMedia;
                if (media != null)
                {
                    AddReference(referenced, media.PackedAssetId, map);
                    AddReference(referenced, media.PreviewAssetId, map);
                    AddReference(referenced, media.PosterAssetId, map);
                }
            }

            if (doc.Security != null && !string.IsNullOrWhiteSpace(doc.Security.WatermarkPackedAssetId))
            {
                AddReference(referenced, doc.Security.WatermarkPackedAssetId, map);
            }

            return referenced;
        }

        /// <summary>
        /// Adds an id and, recursively, the preview and poster ids of its catalog record. Because
        /// referenced.Add returns false for an id already present, each id is expanded at most once
        /// and cycles end. If A previews B and B's poster is A, adding A adds B, and the second
        /// attempt to add A returns at once. Ids missing from the catalog are still added, just not
        /// expanded.
        /// </summary>
        private static void AddReference(HashSet<string> referenced, string? assetId, IReadOnlyDictionary<string, PackedAssetRecord> map)
        {
            if (string.IsNullOrWhiteSpace(assetId) || !referenced.Add(assetId))
            {
                return;
            }

            if (!map.TryGetValue(assetId, out var item) || item == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(item.PreviewAssetId))
            {
                AddReference(referenced, item.PreviewAssetId, map);
            }

            if (!string.IsNullOrWhiteSpace(item.PosterAssetId))
            {
                AddReference(referenced, item.PosterAssetId, map);
            }
        }

        /// <summary>
        /// Per-asset checks: kind-specific metadata, blob placement within a committed blob store
        /// of the package that owns the bytes, dangling preview and poster links, and, when
        /// requested, a SHA-256 of the stored bytes compared with ContentHash.
        /// </summary>
        private static void ValidateAsset(
            InRefPackageValidationReport report,
            string packagePath,
            InRefPackageHeader header,
            PackedAssetRecord? asset,
            IReadOnlyDictionary<string, PackedAssetRecord> map,
            bool verifyBlobHashes,
            IDictionary<string, CommittedBlobRangeIndex> committedBlobRangesByPackage)
        {
            if (asset == null)
            {
                return;
            }

            // Only fonts and model textures have kind-specific metadata checks; other kinds go
            // straight to the placement checks.
            if (asset.Kind == PackedAssetKind.Font)
            {
                ValidateFontAssetMetadata(report, asset);
            }
            else if (asset.Kind == PackedAssetKind.ModelTexture)
            {
                ValidateModelTextureAssetMetadata(report, asset);
            }

            // The locator reports where the bytes live. The owning package path and header it
            // returns decide which blob stores count as committed.
            var location = InRefPackageBlobLocator.Inspect(packagePath, header, asset);
            if (asset.BlobLength < 0)
            {
                report.Add(InRefPackageValidationSeverity.Error, "blob_negative_length", "Asset '" + asset.PackedAssetId + "' has a negative blob length.");
            }

            // When the owner cannot be resolved, placement is not checked, but the link and hash
            // checks still run.
            if (!location.OwnerHeaderResolved || location.OwnerHeader == null)
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "blob_owner_unavailable",
                    "Asset '" + asset.PackedAssetId + "' owning package could not be resolved: " + (location.OwnerResolutionError ?? "unknown package error"));
            }
            else
            {
                var committedRanges = GetCommittedBlobRanges(location.OwnerPackagePath, location.OwnerHeader, committedBlobRangesByPackage);

                // An offset before the lowest committed store start and a range that fits no store
                // are separate branches, so an asset gets at most one placement error.
                if (asset.BlobOffset < committedRanges.FirstBlobOffset)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "blob_before_store",
                        "Asset '" + asset.PackedAssetId + "' points before the blob store begins in its owning package.");
                }
                else
                {
                    var fits = committedRanges.Contains(asset.BlobOffset, asset.BlobLength);

                    if (!fits)
                    {
                        report.Add(
                            InRefPackageValidationSeverity.Error,
                            "blob_out_of_range",
                            "Asset '" + asset.PackedAssetId + "' is outside every committed blob store in its owning package.");
                    }
                }
            }

            // Dangling preview or poster links are warnings, not errors; AddReference already
            // stops at such ids.
            if (!string.IsNullOrWhiteSpace(asset.PreviewAssetId) && !map.ContainsKey(asset.PreviewAssetId))
            {
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "missing_preview_ref",
                    $"Asset '{asset.PackedAssetId}' references missing preview asset '{asset.PreviewAssetId}'.");
            }

            if (!string.IsNullOrWhiteSpace(asset.PosterAssetId) && !map.ContainsKey(asset.PosterAssetId))
            {
                report.Add(
                    InRefPackageValidationSeverity.Warning,
                    "missing_poster_ref",
                    $"Asset '{asset.PackedAssetId}' references missing poster asset '{asset.PosterAssetId}'.");
            }

            // Hashing is skipped when it is disabled, when there is no recorded hash, or when the
            // blob length is zero or negative.
            if (!verifyBlobHashes || string.IsNullOrWhiteSpace(asset.ContentHash) || asset.BlobLength <= 0)
            {
                return;
            }

            try
            {
                // A read failure is rethrown as InvalidDataException so the catch below records it
                // as blob_hash_failed, like any other hashing exception.
                if (!InRefPackageBlobLocator.TryReadBytes(packagePath, asset, location, out var bytes, out var readError))
                {
                    throw new InvalidDataException(readError);
                }

                using var sha = SHA256.Create();
                // Convert.ToHexString produces uppercase hex, so the comparison ignores case and
                // accepts recorded hashes in either case.
                var hash = Convert.ToHexString(sha.ComputeHash(bytes));

                if (!string.Equals(hash, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
                {
                    report.Add(InRefPackageValidationSeverity.Error, "blob_hash_mismatch", "Asset '" + asset.PackedAssetId + "' blob hash does not match its content hash.");
                }
            }
            catch (Exception ex)
            {
                report.Add(InRefPackageValidationSeverity.Error, "blob_hash_failed", "Asset '" + asset.PackedAssetId + "' blob hash verification failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds or reuses the committed blob ranges of one owning package: the header's blob span
        /// plus the blob span of each checkpoint in that package's readable chain. The cache key is
        /// the full path, so different spellings of one file share an entry. If the path cannot be
        /// normalised, the raw path is used, or an empty string for null.
        /// </summary>
        private static CommittedBlobRangeIndex GetCommittedBlobRanges(
            string packagePath,
            InRefPackageHeader header,
            IDictionary<string, CommittedBlobRangeIndex> cache)
        {
            string normalizedPath;
            try { normalizedPath = Path.GetFullPath(packagePath); }
            catch { normalizedPath = packagePath ?? string.Empty; }

            if (cache.TryGetValue(normalizedPath, out var cached))
            {
                return cached;
            }

            var ranges = new List<BlobRange>
            {
                new BlobRange(header.BlobOffset, header.BlobLength)
            };

            try
            {
                foreach (var checkpoint in InRefPackageReader.ReadCheckpointChain(normalizedPath))
                {
                    ranges.Add(new BlobRange(checkpoint.BlobOffset, checkpoint.BlobLength));
                }
            }
            catch
            {
                // Keep base-range validation even if the owning package's
                // checkpoint chain cannot be read.
            }

            var index = new CommittedBlobRangeIndex(ranges);
            // The index is stored even when the checkpoint read failed, so that package's chain is
            // not read again during this Validate call.
            cache[normalizedPath] = index;
            return index;
        }


        /// <summary>
        /// Flags board items whose text font id resolves to a catalog record of another kind. Blank
        /// ids and ids missing from the catalog are skipped here; missing ones are reported by the
        /// missing_referenced_asset check.
        /// </summary>
        private static void ValidateFontReferences(InRefPackageValidationReport report, BoardDocument document, IReadOnlyDictionary<string, PackedAssetRecord> assetsById)
        {
            foreach (var item in document.Items ?? new List<BoardDocument.BoardItemDto>())
            {
                if (item == null || string.IsNullOrWhiteSpace(item.TextFontAssetId))
                {
                    continue;
                }

                if (!assetsById.TryGetValue(item.TextFontAssetId, out var asset) || asset == null)
                {
                    continue;
                }

                if (asset.Kind != PackedAssetKind.Font)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "text_font_wrong_asset_kind",
                        $"Board item '{item.Id}' references asset '{item.TextFontAssetId}' as a font, but its catalog kind is {asset.Kind}.");
                }
            }
        }

        /// <summary>
        /// Checks a font record. The extension, taken from Extension or else from OriginalName,
        /// must be .ttf, .otf or .ttc, the blob must be non-empty, and ContentHash must be 64 hex
        /// characters. An invalid hash ends the checks, because the comparison of id and hash below
        /// needs a valid hash.
        /// </summary>
        private static void ValidateFontAssetMetadata(InRefPackageValidationReport report, PackedAssetRecord asset)
        {
            var extension = string.IsNullOrWhiteSpace(asset.Extension)
                ? Path.GetExtension(asset.OriginalName ?? string.Empty)
                : asset.Extension;

            if (!string.Equals(extension, ".ttf", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".otf", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".ttc", StringComparison.OrdinalIgnoreCase))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "font_extension_invalid",
                    $"Font asset '{asset.PackedAssetId}' has unsupported extension '{extension}'.");
            }

            if (asset.BlobLength <= 0)
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "font_blob_empty",
                    "Font asset '" + asset.PackedAssetId + "' has no readable blob payload.");
            }

            if (!IsSha256(asset.ContentHash))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "font_hash_invalid",
                    "Font asset '" + asset.PackedAssetId + "' does not have a valid SHA-256 content hash.");
                return;
            }

            // Ids of the form font-<hash> must carry either the full hash or its first 32 hex
            // characters, compared case-insensitively. With a valid 64-character hash H, 'font-'
            // followed by H or by the first 32 characters of H passes, while a 40-character suffix
            // matching the start of H fails. Ids without the prefix are not compared.
            if (asset.PackedAssetId.StartsWith("font-", StringComparison.OrdinalIgnoreCase))
            {
                var expected = asset.PackedAssetId.Substring(5);
                var isFullHash = string.Equals(expected, asset.ContentHash, StringComparison.OrdinalIgnoreCase);
                var isTruncatedHash =
                    expected.Length == 32 &&
                    asset.ContentHash.StartsWith(expected, StringComparison.OrdinalIgnoreCase);

                if (!isFullHash && !isTruncatedHash)
                {
                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "font_content_id_mismatch",
                        "Font asset id '" + asset.PackedAssetId + "' does not match its content hash.");
                }
            }
        }

        /// <summary>
        /// Flags each model texture slot whose id resolves to a catalog record that is not a model
        /// texture, naming the slot in the message. Blank and missing ids are skipped here; missing
        /// ones are reported as missing references.
        /// </summary>
        private static void ValidateModelTextureReferences(
            InRefPackageValidationReport report,
            BoardDocument document,
            IReadOnlyDictionary<string, PackedAssetRecord> assetsById)
        {
            foreach (var item in document.Items ?? new List<BoardDocument.BoardItemDto>())
            {
                if (item == null)
                {
                    continue;
                }

                foreach (var (mapName, assetId) in EnumerateModelTextureReferences(item.ModelMaterial))
                {
                    if (string.IsNullOrWhiteSpace(assetId) ||
                        !assetsById.TryGetValue(assetId, out var asset) ||
                        asset == null ||
                        asset.Kind == PackedAssetKind.ModelTexture)
                    {
                        continue;
                    }

                    report.Add(
                        InRefPackageValidationSeverity.Error,
                        "model_texture_wrong_asset_kind",
                        $"Board item '{item.Id}' references asset '{assetId}' as its {mapName} model texture, but its catalog kind is {asset.Kind}.");
                }
            }
        }

        /// <summary>
        /// Lazily yields all eight material slots with their display names, blank ones included, so
        /// callers decide how to treat empty slots. A null material yields nothing.
        /// </summary>
        private static IEnumerable<(string MapName, string? AssetId)> EnumerateModelTextureReferences(ModelMaterialSettings? material)
        {
            if (material == null)
            {
                yield break;
            }

            yield return ("base-colour", material.BaseColorAssetId);
            yield return ("normal", material.NormalAssetId);
            yield return ("height", material.HeightAssetId);
            yield return ("roughness", material.RoughnessAssetId);
            yield return ("metallic", material.MetallicAssetId);
            yield return ("emissive", material.EmissiveAssetId);
            yield return ("opacity", material.OpacityAssetId);
            yield return ("ambient-occlusion", material.AmbientOcclusionAssetId);
        }

        /// <summary>
        /// Checks a model texture record: a supported extension, a blob length from 1 byte to 64
        /// MiB (67108864 bytes), width and height within the bounds passed to
        /// BoundedImageIngressPolicy, and a 64-character hex content hash. With a valid hash, an id
        /// starting with model-texture- must continue with exactly that full hash; unlike fonts, a
        /// shortened hash is not accepted.
        /// </summary>
        internal static void ValidateModelTextureAssetMetadata(
            InRefPackageValidationReport report,
            PackedAssetRecord asset)
        {
            var extension = string.IsNullOrWhiteSpace(asset.Extension)
                ? Path.GetExtension(asset.OriginalName ?? string.Empty)
                : asset.Extension;

            if (!ModelTextureFileSupport.IsSupportedExtension(extension))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "model_texture_extension_invalid",
                    $"Model texture asset '{asset.PackedAssetId}' has unsupported extension '{extension}'.");
            }

            if (asset.BlobLength <= 0 || asset.BlobLength > 67108864L)
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "model_texture_blob_size_invalid",
                    "Model texture asset '" + asset.PackedAssetId + "' is empty or exceeds the 64 MiB payload limit.");
            }

            // The limits handed over are 65535 and 67108864; the policy method decides how they
            // apply to Width and Height.
            if (!BoundedImageIngressPolicy.IsGeometryWithinBounds(asset.Width, asset.Height, 65535, 67108864L))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "model_texture_geometry_invalid",
                    $"Model texture asset '{asset.PackedAssetId}' has invalid or unsafe image dimensions {asset.Width}x{asset.Height}.");
            }

            if (!IsSha256(asset.ContentHash))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "model_texture_hash_invalid",
                    "Model texture asset '" + asset.PackedAssetId + "' does not have a valid SHA-256 content hash.");
                return;
            }

            const string prefix = "model-texture-";
            if (!asset.PackedAssetId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var expected = asset.PackedAssetId[prefix.Length..];
            if (!string.Equals(expected, asset.ContentHash, StringComparison.OrdinalIgnoreCase))
            {
                report.Add(
                    InRefPackageValidationSeverity.Error,
                    "model_texture_content_id_mismatch",
                    "Model texture asset id '" + asset.PackedAssetId + "' does not match its content hash.");
            }
        }

        /// <summary>
        /// True only for exactly 64 ASCII hex digits in either case. Whitespace, a 0x prefix or any
        /// other character fails.
        /// </summary>
        private static bool IsSha256(string? value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length != 64)
            {
                return false;
            }

            foreach (var ch in value)
            {
                var isHex = (ch >= '0' && ch <= '9') ||
                            (ch >= 'a' && ch <= 'f') ||
                            (ch >= 'A' && ch <= 'F');
                if (!isHex)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
