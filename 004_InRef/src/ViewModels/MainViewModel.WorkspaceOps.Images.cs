/*
 * Declares the records and state used while staging board brush commits, keying packed image
 * preparation, and describing raster stroke edits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using InRef.Models;
using InRef.Models.Assets;
using Path = System.IO.Path;

namespace InRef.ViewModels;

public sealed partial class MainViewModel
{
    private sealed record BoardBrushStagedFile(string Path, FileStamp Stamp);

    private sealed class PendingBoardBrushCommit
    {
        public required long Sequence { get; init; }
        public required BoardTabViewModel TargetTab { get; init; }
        public required BoardViewModel TargetBoard { get; init; }
        public required BitmapSource Bitmap { get; init; }
        public required Rect WorldBounds { get; init; }
        public required double Density { get; init; }
        public required int ReservedZ { get; init; }
        public required int SelectionRevision { get; set; }
        /// <summary>
        /// Each pending commit gets its own CancellationTokenSource by default, while StageTask and
        /// StageFailure start as null.
        /// </summary>
        public CancellationTokenSource Cancellation { get; set; } = new();
        public Task<BoardBrushStagedFile>? StageTask { get; set; }
        public Exception? StageFailure { get; set; }
    }

    /// <summary>
    /// As a record struct it compares by value, so a changed write time or file size for the same
    /// item and path gives a different key.
    /// </summary>
    private readonly record struct PackedImagePreparationKey(Guid ItemId, string SourcePath, long LastWriteTicks, long FileSize);

    private sealed record RasterStrokeEdit(RasterStrokePatch Patch)
    {
        internal Guid LayerId => Patch.LayerId;
        internal long ByteCount => Patch.ByteCount;
    }
}
