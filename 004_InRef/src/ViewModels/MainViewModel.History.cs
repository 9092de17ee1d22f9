/*
 * Keeps undo and redo state for one board: snapshots of a BoardDocument with cached hashes, two
 * bounded lists, and a timer that calls a supplied tick for that board.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using InRef.Foundation;
using InRef.Models;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    private sealed class HistorySnapshot
    {
        private string? _hash;
        private string? _transformInvariantHash;

        public BoardDocument Doc { get; }

        /// <summary>
        /// Both hashes are computed on first read and cached through ??=. Passing a known hash to
        /// the constructor skips the first computation.
        /// </summary>
        public string Hash => _hash ??= ComputeDocHash(Doc);

        public string TransformInvariantHash
            => _transformInvariantHash ??= HistoryTransformFastPath.ComputeTransformInvariantDocumentHash(Doc);

        public HistorySnapshot(BoardDocument doc, string? hash = null)
        {
            Doc = doc;
            _hash = hash;
        }
    }

    private sealed class HistoryState : IDisposable
    {
        public readonly List<HistorySnapshot> Undo = new();
        public readonly List<HistorySnapshot> Redo = new();
        public readonly BoardViewModel Board;
        public readonly Timer CaptureTimer;

        public HistorySnapshot? Current;
        public int MaxUndo = 64;
        public int MaxRedo = 64;
        public int Ticket;
        public int CapturedTicket;
        public int CaptureInProgress;
        public int CaptureRequested;
        public bool Suppress;
        public string? SavedHash;

        public HistoryState(BoardViewModel board, Action<BoardViewModel> tick)
        {
            Board = board;
            // The timer is created with Timeout.Infinite for both due time and period, so the
            // callback never fires until the timer is changed. When it does fire, the tick runs on
            // a thread pool thread with the board captured here.
            CaptureTimer = new Timer(_ => tick(board), null, Timeout.Infinite, Timeout.Infinite);
        }

        public void Dispose()
        {
            try { CaptureTimer.Dispose(); } catch { }
        }
    }
}
