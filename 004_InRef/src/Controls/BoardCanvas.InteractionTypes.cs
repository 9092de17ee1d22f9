/*
 * Declares private helper types nested in the BoardCanvas partial class. They are a mutable holder
 * for the state of a pan cache build, a snapshot record of a table's size, cells and styles, and a
 * cache entry that pairs note text and sizing inputs with a resolved font size. There are also
 * small enums for auto-parent feedback, pen interaction state, transform handles and transform
 * modes. None of these types has behavior of its own; the three byte-backed enums keep their
 * values one byte wide.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using InRef.Models;
using InRef.Services;
using InRef.ViewModels;

namespace InRef.Controls;

public sealed partial class BoardCanvas : FrameworkElement
{
    /// <summary>
    /// Required members must be set in the object initializer, or the compiler rejects the
    /// construction. FrameBounds and Drawing are readonly and are created with each instance, so
    /// every build starts with an empty bounds map and its own DrawingGroup rather than one left by
    /// an earlier build.
    /// </summary>
    private sealed class PanCacheBuild
    {
        public required MainViewModel ViewModel;
        public required BoardViewModel Board;
        public required ViewportState LiveView;
        public required ViewportState CacheView;
        public required List<ImageItemViewModel> Items;
        public required Dictionary<Guid, List<ImageItemViewModel>> ChildrenByParent;
        public readonly Dictionary<Guid, Rect> FrameBounds = new Dictionary<Guid, Rect>();
        public readonly DrawingGroup Drawing = new DrawingGroup();

        public int PrefetchCandidates;
        public int VisibleMediaItems;

        public long ContentEpoch;

        public bool UseOverview;

        public bool BackgroundDrawn;

        public int NextItem;
    }

    /// <summary>
    /// As a positional record it gets value equality, but the three array members compare by
    /// reference, so two backups with equal cell contents in different arrays are not equal.
    /// </summary>
    private sealed record TableEditBackup(
        int Rows,
        int Columns,
        string[] Cells,
        TableCellFillStyleEntry[] FillStyles,
        TableCellTextStyleEntry[] TextStyles,
        bool HasHeader,
        int PixelWidth,
        int PixelHeight);

    private sealed class NoteTextFitCacheEntry
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public string Text { get; set; } = string.Empty;

        public double MaximumFontSize { get; set; }

        public double PixelsPerDip { get; set; }

        public double ResolvedFontSize { get; set; }
    }

    private enum AutoParentFeedbackKind
    {
        None,
        Attach,
        Linked,
        Detach,
        ArmedDetach
    }

    private enum PenInteractionState : byte
    {
        Idle,
        Ready,
        Drawing,
        Committing,
        Cancelling
    }

    private enum TransformHandle : byte
    {
        None,
        TopLeft,
        Top,
        TopRight,
        Right,
        BottomRight,
        Bottom,
        BottomLeft,
        Left,
        UniformScale,
        Rotate
    }

    private enum TransformMode : byte
    {
        None,
        Move,
        Scale,
        Rotate,
        Skew,
        Perspective
    }
}
