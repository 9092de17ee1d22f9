/*
 * Declares private helper types nested in MainViewModel for collaboration uploads, autosave and
 * raster joins. A deconstructor splits a collaboration asset source snapshot into four values, and
 * small types hold an upload source path, an account-server access context and board settings with
 * defaults. AutosaveState owns a one-shot timer tied to one board and uses an interlocked flag so
 * that scheduling after disposal is quietly dropped. RasterJoinSourceState copies an image item's
 * source, stamps, geometry, warp and hierarchy values in one call. A disposable scope releases
 * status bar refresh suppression at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using InRef.Models;
using static InRef.Models.BoardDocument;
using InRef.Foundation;
using InRef.Services;
using System.Security.Cryptography;
using System.Linq.Expressions;
using System.Runtime.ExceptionServices;
using InRef.Collaboration.Application;
using InRef.Collaboration.Infrastructure;

namespace InRef.ViewModels
{
    public sealed partial class MainViewModel : ObservableObject, IDisposable
    {
        private sealed partial record CollaborationAssetSourceSnapshot
        {
            /// <summary>
            /// Supports tuple-style deconstruction such as var (id, identity, candidates, bytes) =
            /// snapshot; the order of the out parameters sets the order of the positions.
            /// </summary>
            public void Deconstruct(
                out Guid ItemId,
                out string SourceIdentity,
                out IReadOnlyList<string> Candidates,
                out byte[]? TransientBytes)
            {
                ItemId = this.ItemId;
                SourceIdentity = this.SourceIdentity;
                Candidates = this.Candidates;
                TransientBytes = this.TransientBytes;
            }
        }

        /// <summary>
        /// IsManagedWorkingFile travels with Path so a caller can tell whether the resolved upload
        /// file is a managed working file or some other file.
        /// </summary>
        private sealed record CollaborationResolvedUploadSource(
            string Path,
            bool IsManagedWorkingFile);

        private sealed class AccountServerCollaborationAccessContext
        {
            public AccountServerCollaborationAccessContext(
                System.Uri authorityOrigin,
                string accessToken,
                CollaborationAuthorizationIdentity authorizationIdentity)
            {
                AuthorityOrigin = authorityOrigin;
                AccessToken = accessToken;
                AuthorizationIdentity = authorizationIdentity;
            }

            public System.Uri AuthorityOrigin { get; }

            public string AccessToken { get; }

            public CollaborationAuthorizationIdentity AuthorizationIdentity { get; }

            /// <summary>
            /// Returns a fixed string, so logging or formatting the context never prints the access
            /// token, the origin or the identity.
            /// </summary>
            public override string ToString() => "AccountServerCollaborationAccessContext";
        }

        /// <summary>
        /// List properties start as empty arrays rather than null, so readers can enumerate them
        /// without null checks; numeric defaults such as 8192, 512 and 10 hold until a caller
        /// assigns other values.
        /// </summary>
        private sealed class CollaborationBoardSettingsState
        {
            public bool ShowGrid { get; set; }

            public byte GridStyle { get; set; }

            public bool SnapEnabled { get; set; }

            public IReadOnlyList<uint> ColorPaletteArgb { get; set; } = Array.Empty<uint>();

            public IReadOnlyList<IReadOnlyList<uint>> ColorGradientPaletteArgb { get; set; } = Array.Empty<IReadOnlyList<uint>>();

            public bool UseRelativePaths { get; set; } = true;

            public int HugeImageThreshold { get; set; } = 8192;

            public int PreviewDecodeWidth { get; set; } = 512;

            public int MaxLodDecodeWidth { get; set; } = 8192;

            public double GridStep { get; set; } = 10d;

            public double SnapStep { get; set; } = 10d;

            public bool AutoParentOnDrop { get; set; } = true;

            public IReadOnlyList<ViewBookmarkDto> ViewBookmarks { get; set; } = Array.Empty<ViewBookmarkDto>();
        }

        private sealed class AutosaveState : IDisposable
        {
            public readonly BoardViewModel Board;
            public readonly Timer Timer;
            /// <summary>
            /// Volatile, so a timer thread reading Ticket sees the latest value written by another
            /// thread.
            /// </summary>
            public volatile int Ticket;
            public int WriteInFlight;
            public int RerunRequested;
            private int _disposed;
            public string? UntitledAutosavePath;
            public DateTime UntitledCreatedUtc = DateTime.UtcNow;

            /// <summary>
            /// Both due time and period are Timeout.Infinite, so the timer is created disarmed and
            /// fires only after Schedule arms it.
            /// </summary>
            public AutosaveState(BoardViewModel board, Action<BoardViewModel> tick)
            {
                Board = board;

                // The callback captures the exact Board for which this timer was created.
                Timer = new Timer(_ => tick(board), null, Timeout.Infinite, Timeout.Infinite);
            }

            public void Schedule(int delayMs)
            {
                // Board replacement and viewport teardown can dispose this state
                // while a delayed worker or scheduling request is still unwinding.
                // The timer is an autosave hint, not an owed side effect.
                if (Volatile.Read(ref _disposed) != 0)
                    return;

                try
                {
                    // A one-shot change that restarts the countdown on each call, so calls
                    // debounce: Schedule(500) at 0 ms and again at 300 ms fires the tick once,
                    // near 800 ms.
                    Timer.Change(delayMs, Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                    // Another teardown interleaving may dispose the timer between
                    // Volatile.Read and Timer.Change. Dropping the stale hint is
                    // deterministic and cannot preserve unsaved board state anyway.
                }
            }

            public void Dispose()
            {
                // Exchange returns the previous flag, so only the first caller disposes the timer
                // and a second Dispose returns at once; the flag set here is the one Schedule
                // checks.
                if (Interlocked.Exchange(ref _disposed, 1) != 0)
                    return;

                try
                {
                    Timer.Dispose();
                }
                catch
                {
                    // Autosave timer teardown must not escape window close/new-board paths
                    // or prevent BoardViewModel shutdown cleanup.
                }
            }
        }

        // One immutable snapshot is sufficient for raster rangeflip/join: bitmap
        // dimensions are the rendered extents, so region preparation does not need a
        // second cold decode after selection.
        private sealed record RasterJoinSourceState(
            ImageItemViewModel Item,
            string Path,
            FileStamp SourceStamp,
            FileStamp? PackedSourceStamp,
            Rect Bounds,
            Rect Crop,
            double Rotation,
            double Opacity,
            double SkewX,
            double SkewY,
            double PerspectiveX,
            double PerspectiveY,
            int Z,
            Guid? ParentId,
            Guid? FolderId,
            RasterDocumentViewModel? Document,
            long ContentVersion)
        {
            /// <summary>
            /// Reads every value from the item once, at call time, taking the path from
            /// GetPreferredImageSource; later edits to the item do not change the captured record,
            /// and record equality compares all fields, ContentVersion included.
            /// </summary>
            internal static RasterJoinSourceState Capture(ImageItemViewModel item) =>
                new(item,
                    item.GetPreferredImageSource(),
                    item.SourceStamp,
                    item.PackedSourceStamp,
                    item.WorldBounds,
                    item.CropRectNormalized,
                    item.Rotation,
                    item.Opacity,
                    item.ImageWarp.SkewXDegrees,
                    item.ImageWarp.SkewYDegrees,
                    item.ImageWarp.PerspectiveXPercent,
                    item.ImageWarp.PerspectiveYPercent,
                    item.Z,
                    item.ParentId,
                    item.FolderId,
                    item.RasterDocument,
                    item.RasterContentVersion);
        }

        private sealed class StatusBarRefreshSuppressionScope : IDisposable
        {
            private MainViewModel? _owner;

            public StatusBarRefreshSuppressionScope(MainViewModel owner)
            {
                _owner = owner;
            }

            public void Dispose()
            {
                // Swapping in null means only the first Dispose gets the owner, so a double or
                // concurrent Dispose calls ReleaseStatusBarRefreshSuppression once and never
                // twice.
                MainViewModel? owner = Interlocked.Exchange(ref _owner, null);
                owner?.ReleaseStatusBarRefreshSuppression();
            }
        }
    }
}
