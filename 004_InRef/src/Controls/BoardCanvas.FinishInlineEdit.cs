/*
 * Closes an inline text edit on the board canvas by either restoring the pre-edit values or
 * committing the edited text to the item, and then redraws. The edit's overlay fields are copied
 * into locals and cleared before any item property is set. Revert and commit both branch on
 * whether a name, a note title or text content was edited. The remaining types are data holders:
 * per-query grid counters, an item's grid membership, a cached pair of formatted media titles and
 * a mouse performance trace.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Threading;
using InRef.Collaboration.Protocol;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;
using InRef.Windows;
using Path = System.IO.Path;
using Point = System.Windows.Point;

namespace InRef.Controls;

public sealed partial class BoardCanvas
{
    /// <summary>
    /// Reads the shared _inlineEdit* fields and clears them, so a second call with no edit open
    /// takes the early return.
    /// </summary>
    private void FinishInlineEdit(object? sender, EventArgs e)
    {
        if (_inlineEditItem is null || _inlineEditTextBox is null)
        {
            // Resetting the cancel flag here keeps a cancel request from being applied to the next
            // edit.
            _inlineEditCancel = false; return;
        }

        var item      = _inlineEditItem;
        bool editsName = _inlineEditIsName;
        string backup = _inlineEditBackup;
        // A null ViewModel makes the comparison null, and == true turns that into false, so with
        // no board the lock check never forces a revert.
        bool revert   = _inlineEditCancel || ViewModel?.Board.IsOutlinerEffectivelyLocked(item) == true;
        string edited = _inlineEditTextBox.Text ?? string.Empty;
        // Snapshot both the current (edited) link list and the pre-edit
        // (backup) one so the revert/commit branches can pick the right
        // set without having to re-stash backups per branch.
        var editedLinks   = _inlineEditLinks.ToList();
        var backupLinks   = _inlineEditLinksBackup.ToList();
        int backupW       = _inlineEditBackupPixelWidth;
        int backupH       = _inlineEditBackupPixelHeight;
        double backupSize = _inlineEditBackupTextSize;
        TextAlignment backupAlign = _inlineEditBackupAlignment;
        bool backupAuto   = _inlineEditBackupAutoSize;
        var backupStyle   = _inlineEditBackupStyle;

        // Tear down overlay state before mutating the VM.
        _inlineEditItem   = null;
        _inlineEditIsName = false;
        _inlineEditBackup = string.Empty;
        _inlineEditCancel = false;
        _inlineEditSyncing = false;
        _inlineEditCaretScreenPoint = null;
        _inlineEditPreviousText = string.Empty;
        // ToList above made new lists, so clearing these fields leaves editedLinks and backupLinks
        // intact.
        _inlineEditLinks.Clear();
        _inlineEditLinksBackup.Clear();
        if (_inlineEditLinkRow is not null) _inlineEditLinkRow.Visibility = Visibility.Collapsed;
        UpdateInlineToolbarState();

        if (revert)
        {
            // Names and note titles only get their backup string back; the styling and size
            // backups are used for Text items alone.
            if (editsName) item.Name = backup;
            else
            {
                if (item.Kind == ImageItemViewModel.BoardObjectKind.Note)
                {
                    item.NoteTitleText = backup;
                }
                else
                {
                    item.TextContent = backup;
                    if (item.Kind == ImageItemViewModel.BoardObjectKind.Text)
                    {
                        item.TextHyperlinks = backupLinks;
                        item.TextSize = backupSize;
                        item.TextAlignment = backupAlign;
                        item.TextAutoSize = backupAuto;
                        // A null backup style skips the style restore and keeps the item's current
                        // style.
                        backupStyle?.Restore(item);
                        // Restore backup raster dims so revert also
                        // un-grows text that the edit expanded.
                        item.SetVirtualPixelSize(backupW, backupH);
                    }
                    else
                    {
                        // Other kinds keep no backed-up pixel size, so their bounds are recomputed
                        // from the restored text.
                        AutoExpandTextBounds(item);
                    }
                }
            }
        }
        else
        {
            // A name edit writes only Name; anything else goes to the note title for notes or to
            // the text content for every other kind.
            if (editsName) item.Name = edited;
            else if (item.Kind == ImageItemViewModel.BoardObjectKind.Note)
                item.NoteTitleText = edited;
            else item.TextContent = edited;
            // Code blocks and non-Text kinds skip URL detection, so their hyperlinks are left
            // unchanged.
            if (!editsName && item.Kind == ImageItemViewModel.BoardObjectKind.Text && !item.IsCodeBlock)
            {
                // URLs set in the inline editor are auto-detected.
                item.TextHyperlinks = TextHyperlinkService.DetectUrls(edited, editedLinks);
            }
            if (!editsName)
            {
                // Drive bounds expansion after the text and links are
                // committed so it sees the final string.
                AutoExpandTextBounds(item);
            }
            // Only a commit marks the board dirty and edited; a revert does not.
            ViewModel?.Board.MarkDirtyAndEdited();
        }
        // Runs on both paths so the canvas repaints after the overlay was hidden.
        InvalidateVisual();
    }

    /// <summary>
    /// Counters for one scene query: fine grid, coarse grid, overflow items scanned, the candidate
    /// count before filtering and the final result count.
    /// </summary>
    private readonly record struct SceneQueryMetrics(
        bool CacheHit,
        int FineCoordinatesVisited,
        int FineOccupiedCellsVisited,
        bool FineSparseScan,
        int CoarseCoordinatesVisited,
        int CoarseOccupiedCellsVisited,
        bool CoarseSparseScan,
        int OverflowItemsScanned,
        int RawCandidateCount,
        int ResultCount);

    private readonly record struct GridQueryMetrics(
        int CoordinatesVisited,
        int OccupiedCellsVisited,
        bool SparseScan);

    /// <summary>
    /// Grid cells an item is filed under, plus its bounds and whether it sits in the overflow list
    /// or in coarse cells; Cells is read-only as a property but the list itself is filled by
    /// callers.
    /// </summary>
    internal sealed class SceneMembership
    {
        public List<(int x, int y)> Cells { get; } = [];
        public Rect Bounds { get; set; } = Rect.Empty;
        public bool IsOverflow { get; set; }
        public bool UsesCoarseCells { get; set; }
    }

    /// <summary>
    /// Holds both the foreground and shadow FormattedText together with every input used to build
    /// them, so a cached entry can be checked against the current label, size limits, brushes and
    /// DPI.
    /// </summary>
    private sealed record MediaTitleTextCacheEntry(
        string Label,
        double FontSize,
        double MaxWidth,
        double MaxHeight,
        Brush ForegroundBrush,
        Brush ShadowBrush,
        double PixelsPerDip,
        FormattedText Foreground,
        FormattedText Shadow);

    public readonly partial record struct RealMousePerformanceTrace(
        IReadOnlyList<double> InputEventTimesMs,
        IReadOnlyList<double> RenderEventTimesMs,
        IReadOnlyList<double> RenderDurationsMs,
        IReadOnlyList<double> ZoomPresentationEventTimesMs,
        IReadOnlyList<double> DisplayedWorldScales,
        IReadOnlyList<bool> ZoomAnimationActiveStates,
        double? MouseUpEventTimeMs,
        double? MouseUpHandlerCompletedTimeMs,
        double? ReleasePresentedFrameTimeMs,
        int MouseUpEventCount,
        int NoOpWheelInputEventCount,
        int DraggingInputEventCount,
        Guid? DraggedItemId,
        int FullBoardRenderCountDuringGesture,
        int PanCacheBuildCount,
        int PanTransformHitCount,
        int PanTransformMissCount,
        string? PanCacheError,
        double MinimumWorldScale,
        double MaximumWorldScale);
}
