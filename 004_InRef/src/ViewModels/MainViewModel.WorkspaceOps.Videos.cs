/*
 * Declares state for pending video title lookups, a cancellable model placement, and counters that
 * summarize video restoration.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    private sealed class PendingVideoTitleResolution
    {
        public required BoardViewModel Board { get; init; }
        public required ImageItemViewModel Item { get; init; }
        public required string VideoId { get; init; }
        public required string OriginalVideoTitle { get; init; }
        public required CancellationTokenSource Cancellation { get; init; }
        /// <summary>
        /// The items-changed handler is stored as a delegate instance, which is what detaching it
        /// from an event requires.
        /// </summary>
        public required NotifyCollectionChangedEventHandler BoardItemsChanged { get; init; }
    }

    private sealed class ModelPlacementIntent : IDisposable
    {
        public ModelPlacementIntent(long generation, CancellationTokenSource cancellation)
        {
            Generation = generation;
            Cancellation = cancellation;
        }

        public long Generation { get; }
        public CancellationTokenSource Cancellation { get; }

        /// <summary>
        /// Disposing the intent disposes the token source passed to its constructor, so the intent
        /// takes ownership of that source.
        /// </summary>
        public void Dispose()
        {
            Cancellation.Dispose();
        }
    }

    private sealed class VideoRestoreSummary
    {
        /// <summary>
        /// All counters start at 0 and can be set freely; nothing here ties Playable, PosterPending
        /// and Unplayable to Total.
        /// </summary>
        public int Total { get; set; }
        public int Playable { get; set; }
        public int PosterPending { get; set; }
        public int Unplayable { get; set; }
        public int Repaired { get; set; }
        public int ResetSessions { get; set; }
    }
}
