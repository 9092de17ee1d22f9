/*
 * Shows a fixed set of board image items in a separate view that can be panned and zoomed, and
 * draws them through the main view model's media streamer. The item ids are captured once at
 * construction. ResolveItems re-filters the board's live Items on every call, so an item drops out
 * when it is removed, hidden or no longer an image, and items draw in Z order. One world-to-screen
 * matrix holds pan and zoom: FrameItems fits it to the items, the wheel and mouse drags edit it,
 * and OnRender pushes it before drawing. Collection, item and streamer events all lead to a single
 * queued background repaint, and these handlers are detached only by Dispose.
 */
using System.ComponentModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using InRef.Services;
using InRef.ViewModels;
using DrawingPoint = System.Windows.Point;
using DrawingRect = System.Windows.Rect;
using DrawingSize = System.Windows.Size;
using MediaPoint = System.Windows.Point;

namespace InRef.Controls;

public sealed class BoardSelectionPopOutView : FrameworkElement, IDisposable
{
    /// <summary>
    /// Limits in screen pixels per world unit, applied by framing and zooming. GetWorldScale also
    /// uses MinimumScale as a floor, so dividing by the scale never gives infinity.
    /// </summary>
    private const double MinimumScale = 0.02;
    private const double MaximumScale = 32.0;
    /// <summary>
    /// Caps how many items may start a content request in one render pass. Items past the cap are
    /// still drawn with whatever GetBestBitmap returns.
    /// </summary>
    private const int MaximumRequestsPerRender = 16;

    private readonly MainViewModel _viewModel;
    private readonly BoardViewModel _board;
    /// <summary>
    /// Ids are only looked up in the board's live collection, so the view follows each item's
    /// current state and silently skips ids that are gone. Duplicate ids collapse into one entry.
    /// </summary>
    private readonly HashSet<Guid> _itemIds;
    /// <summary>
    /// Items whose PropertyChanged this view has subscribed to. RefreshObservedItems keeps the set
    /// in step with the board so that each handler is added once and removed once.
    /// </summary>
    private readonly HashSet<ImageItemViewModel> _observedItems = new();
    /// <summary>
    /// Set by the first FrameItems call that succeeds. Until then a size change retries framing;
    /// after that, resizing keeps the user's pan and zoom.
    /// </summary>
    private bool _hasFramedItems;
    private bool _isPanning;
    private bool _disposed;
    /// <summary>
    /// Holds 0 or 1 and is swapped atomically, so a burst of change events leaves at most one
    /// repaint queued.
    /// </summary>
    private int _visualRefreshPending;
    /// <summary>
    /// Holds a uniform scale plus a translation and nothing else. M11 is read as the zoom factor,
    /// which holds only because framing and zooming build matrices with equal diagonals and no
    /// shear, and panning only translates.
    /// </summary>
    private Matrix _worldToScreen = Matrix.Identity;
    private MediaPoint _previousPointer;

    public BoardSelectionPopOutView(MainViewModel viewModel, BoardViewModel board, IEnumerable<ImageItemViewModel> items)
    {
        ArgumentNullException.ThrowIfNull(viewModel);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(items);

        _viewModel = viewModel;
        _board = board;
        _itemIds = items.Select(item => item.Id).ToHashSet();

        // Focus is needed for the F and Home keys to reach OnKeyDown. The view takes focus when it
        // loads and when it is clicked.
        Focusable = true;
        ClipToBounds = true;
        SnapsToDevicePixels = true;
        RenderOptions.SetBitmapScalingMode(this, BitmapScalingMode.HighQuality);

        // These subscriptions are undone only in Dispose.
        _board.Items.CollectionChanged += OnBoardItemsChanged;
        _viewModel.Streamer.Invalidated += OnMediaInvalidated;
        _viewModel.Streamer.BitmapAvailable += OnBitmapAvailable;
        RefreshObservedItems();

        Loaded += OnLoaded;
        SizeChanged += OnSizeChanged;
        MouseLeftButtonDown += OnMouseButtonDown;
        MouseLeftButtonUp += OnMouseButtonUp;
        MouseMove += OnMouseMove;
        MouseWheel += OnMouseWheel;
        LostMouseCapture += OnLostMouseCapture;
        KeyDown += OnKeyDown;
    }

    public int CapturedItemCount => _itemIds.Count;
    /// <summary>
    /// Counts the captured items that are still on the board, still images and visible in the
    /// outliner. It falls below CapturedItemCount once some of them are removed or hidden.
    /// </summary>
    public int VisibleItemCount => ResolveItems().Count;

    public void FrameItems(double padding = 36.0)
    {
        var items = ResolveItems();
        // Does nothing before layout has given the view a size. OnLoaded and OnSizeChanged call
        // this again later.
        if (items.Count == 0 || ActualWidth <= 0.0 || ActualHeight <= 0.0)
            return;

        DrawingRect? bounds = null;
        foreach (ImageItemViewModel item in items)
        {
            DrawingRect rect = item.RotatedWorldAabb;
            // Items with empty, zero-sized or non-finite bounds are left out of the union. If none
            // remain, the matrix stays as it was.
            if (IsUsableRect(rect))
                bounds = bounds is null ? rect : DrawingRect.Union(bounds.Value, rect);
        }

        if (bounds is null)
            return;

        DrawingRect source = bounds.Value;
        // Padding is taken from each side. The Max(1) keeps a tiny window from producing zero or
        // negative space.
        double availableWidth = Math.Max(1.0, ActualWidth - padding * 2.0);
        double availableHeight = Math.Max(1.0, ActualHeight - padding * 2.0);
        // Example: items spanning 2000x1000 world units in an 872x572 view with padding 36 leave
        // 800x500 of space. The scale is min(0.4, 0.5) = 0.4, so the width fills the space and the
        // height is centred.
        double scale = Math.Clamp(
            Math.Min(availableWidth / Math.Max(1.0, source.Width), availableHeight / Math.Max(1.0, source.Height)),
            MinimumScale,
            MaximumScale);
        double sourceCenterX = source.Left + source.Width * 0.5;
        double sourceCenterY = source.Top + source.Height * 0.5;
        // Mapping is screen = world * scale + offset. Solving for the offset that puts the bounds'
        // centre on the view centre gives offset = viewCentre - sourceCentre * scale.
        _worldToScreen = new Matrix(
            scale,
            0.0,
            0.0,
            scale,
            ActualWidth * 0.5 - sourceCenterX * scale,
            ActualHeight * 0.5 - sourceCenterY * scale);
        _hasFramedItems = true;
        InvalidateVisual();
    }

    public void ZoomAtScreenPoint(double wheelDelta, MediaPoint pointer)
    {
        // Matrix is a struct, so this copy can be inverted without changing the stored transform.
        Matrix screenToWorld = _worldToScreen;
        if (!screenToWorld.HasInverse)
            return;

        screenToWorld.Invert();
        MediaPoint worldPointer = screenToWorld.Transform(pointer);
        // Each 120-unit wheel notch multiplies the zoom by 1.12, and a negative delta divides by
        // it. For example, two notches from scale 1 give about 1.254.
        double nextScale = Math.Clamp(GetWorldScale() * Math.Pow(1.12, wheelDelta / 120.0), MinimumScale, MaximumScale);
        // Keeps the world point under the cursor in place: the offset is solved from pointer =
        // worldPointer * nextScale + offset.
        _worldToScreen = new Matrix(
            nextScale,
            0.0,
            0.0,
            nextScale,
            pointer.X - worldPointer.X * nextScale,
            pointer.Y - worldPointer.Y * nextScale);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        // Drawn in screen space before the world transform is pushed, so the background always
        // fills the control whatever the pan and zoom.
        drawingContext.DrawRectangle(
            FindBrush("Brush.BoardBg", Color.FromRgb(28, 29, 33)),
            null,
            new DrawingRect(0.0, 0.0, ActualWidth, ActualHeight));

        var items = ResolveItems();
        if (items.Count == 0)
        {
            DrawEmptyState(drawingContext);
            return;
        }

        var view = new ViewportState(GetVisibleWorldRect(), GetWorldScale());
        int requests = 0;
        drawingContext.PushTransform(new MatrixTransform(_worldToScreen));
        foreach (ImageItemViewModel item in items)
        {
            // WorldBounds is the unrotated rectangle used for drawing. Culling uses
            // RotatedWorldAabb instead, so a rotated corner that reaches into view still counts.
            DrawingRect bounds = item.WorldBounds;
            if (!item.RotatedWorldAabb.IntersectsWith(view.VisibleWorldRect))
                continue;

            // The && short-circuits, so once the cap is reached RequestContent is no longer called
            // in this pass.
            if (requests < MaximumRequestsPerRender &&
                item.RequestContent(_viewModel.Streamer, _viewModel.VideoThumbnails, view, _board.Settings))
            {
                requests++;
            }

            DrawImageItem(drawingContext, item, bounds, view);
        }

        drawingContext.Pop();
    }

    private void DrawImageItem(DrawingContext drawingContext, ImageItemViewModel item, DrawingRect bounds, ViewportState view)
    {
        // Rotations of 0.0001 degrees or less skip the extra transform.
        bool hasRotation = Math.Abs(item.Rotation) > 0.0001;
        if (hasRotation)
        {
            drawingContext.PushTransform(new RotateTransform(
                item.Rotation,
                bounds.Left + bounds.Width * 0.5,
                bounds.Top + bounds.Height * 0.5));
        }

        // Opacity is pushed inside the rotation and popped right after the image. The frame below
        // is therefore drawn rotated but at full opacity.
        drawingContext.PushOpacity(item.Opacity);
        BitmapSource? bitmap = item.GetBestBitmap(_viewModel.Streamer, _viewModel.VideoThumbnails, _board.Settings, view);
        if (bitmap is not null)
        {
            if (item.HasCrop)
                DrawCroppedBitmap(drawingContext, bitmap, bounds, item.CropRectNormalized);
            else
                drawingContext.DrawImage(bitmap, bounds);
        }
        else
        {
            DrawUnavailableImage(drawingContext, bounds, item.IsMissing ? "Missing image" : "Loading image");
        }

        drawingContext.Pop();
        // The frame is drawn only when frames are enabled globally and the item's ARGB value is
        // non-zero.
        if (_viewModel.ImageFramesEnabled && item.ImageFrameArgb != 0u)
        {
            SolidColorBrush frameBrush = CreateArgbBrush(item.ImageFrameArgb);
            double scale = Math.Max(MinimumScale, view.WorldToScreenScale);
            // Dividing by the world scale keeps the frame about one screen pixel wide. At scale 4
            // the 0.25 result is raised to 0.5 world units, which is 2 pixels.
            double thickness = Math.Max(0.5, 1.0 / scale);
            drawingContext.DrawRectangle(null, new Pen(frameBrush, thickness), bounds);
        }

        if (hasRotation)
            drawingContext.Pop();
    }

    private static void DrawCroppedBitmap(DrawingContext drawingContext, BitmapSource bitmap, DrawingRect destination, DrawingRect normalizedCrop)
    {
        // The crop is clamped into the unit square, and width and height are limited to what
        // remains after the offset. For example, X 0.8 with width 0.5 becomes width 0.2.
        double x = Math.Clamp(normalizedCrop.X, 0.0, 1.0);
        double y = Math.Clamp(normalizedCrop.Y, 0.0, 1.0);
        double width = Math.Clamp(normalizedCrop.Width, 0.0, 1.0 - x);
        double height = Math.Clamp(normalizedCrop.Height, 0.0, 1.0 - y);
        // A crop that is degenerate or not finite falls back to drawing the whole bitmap.
        if (!double.IsFinite(x + y + width + height) || width <= 0.00001 || height <= 0.00001)
        {
            drawingContext.DrawImage(bitmap, destination);
            return;
        }

        // A relative Viewbox selects the crop area of the bitmap, and Fill stretches that area
        // over the destination rectangle.
        var brush = new ImageBrush(bitmap)
        {
            Stretch = Stretch.Fill,
            ViewboxUnits = BrushMappingMode.RelativeToBoundingBox,
            Viewbox = new DrawingRect(x, y, width, height)
        };
        if (bitmap.IsFrozen && brush.CanFreeze)
            brush.Freeze();
        drawingContext.DrawRectangle(brush, null, destination);
    }

    private void DrawUnavailableImage(DrawingContext drawingContext, DrawingRect bounds, string label)
    {
        drawingContext.DrawRectangle(
            FindBrush("Brush.PanelBg2", Color.FromRgb(42, 43, 48)),
            null,
            bounds);
        // This text is drawn inside the world transform, so dividing the size by the world scale
        // makes it come out at about 13 screen pixels at any zoom.
        double worldScale = Math.Max(MinimumScale, GetWorldScale());
        var formatted = new FormattedText(
            label,
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            13.0 / worldScale,
            FindBrush("Brush.TextMuted", Color.FromRgb(170, 172, 180)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Centres the label on the item. The Max(0) pins the label to the item's top-left corner
        // when the label is larger than the item.
        drawingContext.DrawText(
            formatted,
            new DrawingPoint(bounds.Left + Math.Max(0.0, (bounds.Width - formatted.Width) * 0.5),
                bounds.Top + Math.Max(0.0, (bounds.Height - formatted.Height) * 0.5)));
    }

    private void DrawEmptyState(DrawingContext drawingContext)
    {
        // No transform is pushed at this point, so the size and position are plain screen pixels,
        // kept at least 16 pixels from the top-left edges.
        var formatted = new FormattedText(
            "The popped-out images are no longer on this board.",
            CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            13.0,
            FindBrush("Brush.TextMuted", Color.FromRgb(170, 172, 180)),
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        drawingContext.DrawText(
            formatted,
            new DrawingPoint(Math.Max(16.0, (ActualWidth - formatted.Width) / 2.0), Math.Max(16.0, (ActualHeight - formatted.Height) / 2.0)));
    }

    /// <summary>
    /// Rebuilt on every call. Ascending Z order means items with higher Z are drawn later and so
    /// appear on top.
    /// </summary>
    private IReadOnlyList<ImageItemViewModel> ResolveItems()
        => _board.Items
            .Where(item => _itemIds.Contains(item.Id) &&
                           item.Kind == ImageItemViewModel.BoardObjectKind.Image &&
                           _board.IsOutlinerEffectivelyVisible(item))
            .OrderBy(item => item.Z)
            .ToArray();

    /// <summary>
    /// Maps the two corners of the view back to world space, which is enough because the matrix has
    /// no rotation. An empty result intersects nothing, so every item is culled.
    /// </summary>
    private DrawingRect GetVisibleWorldRect()
    {
        Matrix screenToWorld = _worldToScreen;
        if (!screenToWorld.HasInverse)
            return DrawingRect.Empty;
        screenToWorld.Invert();
        MediaPoint topLeft = screenToWorld.Transform(new MediaPoint(0.0, 0.0));
        MediaPoint bottomRight = screenToWorld.Transform(new MediaPoint(ActualWidth, ActualHeight));
        return new DrawingRect(topLeft, bottomRight);
    }

    private double GetWorldScale()
        => Math.Max(MinimumScale, Math.Abs(_worldToScreen.M11));

    private static bool IsUsableRect(DrawingRect rect)
        => !rect.IsEmpty && double.IsFinite(rect.X + rect.Y + rect.Width + rect.Height) && rect.Width > 0.0 && rect.Height > 0.0;

    private Brush FindBrush(string resourceKey, Color fallback)
        => TryFindResource(resourceKey) as Brush ?? CreateFrozenBrush(fallback);

    private static SolidColorBrush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Unpacks a 0xAARRGGBB value, with alpha in the high byte.
    /// </summary>
    private static SolidColorBrush CreateArgbBrush(uint argb)
    {
        var brush = new SolidColorBrush(Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb));
        brush.Freeze();
        return brush;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        Focus();
        // Framing is queued on the dispatcher rather than run inside the Loaded handler.
        Dispatcher.BeginInvoke(() => FrameItems());
    }

    private void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Retries framing when the first attempt ran before the view had a size.
        if (!_hasFramedItems && ActualWidth > 0.0 && ActualHeight > 0.0)
            Dispatcher.BeginInvoke(() => FrameItems());
    }

    private void OnMouseButtonDown(object sender, MouseButtonEventArgs e)
    {
        Focus();
        // A double-click re-frames the items instead of starting a pan.
        if (e.ClickCount >= 2)
        {
            FrameItems();
            e.Handled = true;
            return;
        }

        _isPanning = true;
        _previousPointer = e.GetPosition(this);
        Cursor = Cursors.SizeAll;
        // Capture keeps move and up events arriving after the pointer leaves the control. If
        // capture is lost, OnLostMouseCapture ends the pan.
        CaptureMouse();
        e.Handled = true;
    }

    private void OnMouseButtonUp(object sender, MouseButtonEventArgs e)
    {
        EndPan();
        e.Handled = true;
    }

    private void OnMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanning)
            return;
        MediaPoint pointer = e.GetPosition(this);
        Vector delta = pointer - _previousPointer;
        _previousPointer = pointer;
        // Translate adds a screen-space offset, so the content moves exactly with the pointer at
        // any zoom.
        _worldToScreen.Translate(delta.X, delta.Y);
        InvalidateVisual();
        e.Handled = true;
    }

    private void OnMouseWheel(object sender, MouseWheelEventArgs e)
    {
        ZoomAtScreenPoint(e.Delta, e.GetPosition(this));
        e.Handled = true;
    }

    private void OnLostMouseCapture(object sender, MouseEventArgs e)
        => EndPan();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.F or Key.Home)
        {
            FrameItems();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Called on button-up, on lost capture and from Dispose. ReleaseMouseCapture raises
    /// LostMouseCapture and re-enters here; by then IsMouseCaptured is false, so the re-entry
    /// stops.
    /// </summary>
    private void EndPan()
    {
        _isPanning = false;
        Cursor = Cursors.Arrow;
        if (IsMouseCaptured)
            ReleaseMouseCapture();
    }

    private void OnBoardItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        RefreshObservedItems();
        InvalidateVisual();
    }

    /// <summary>
    /// Tracks every board item with a captured id, whatever its kind or visibility, so a hidden
    /// item that changes back to visible still triggers a repaint. HashSet.Add returning false
    /// prevents subscribing twice.
    /// </summary>
    private void RefreshObservedItems()
    {
        var current = _board.Items.Where(item => _itemIds.Contains(item.Id)).ToHashSet();
        foreach (ImageItemViewModel old in _observedItems.Where(item => !current.Contains(item)).ToArray())
        {
            old.PropertyChanged -= OnItemPropertyChanged;
            _observedItems.Remove(old);
        }

        foreach (ImageItemViewModel item in current)
        {
            if (_observedItems.Add(item))
                item.PropertyChanged += OnItemPropertyChanged;
        }
    }

    private void OnItemPropertyChanged(object? sender, PropertyChangedEventArgs e)
        => QueueVisualRefresh();

    private void OnMediaInvalidated()
        => QueueVisualRefresh();

    private void OnBitmapAvailable(string source)
        => QueueVisualRefresh();

    private void QueueVisualRefresh()
    {
        // The flag is set before the repaint is queued, so any later call returns immediately
        // while a repaint is still pending.
        if (_disposed || Dispatcher.HasShutdownStarted ||
            Interlocked.Exchange(ref _visualRefreshPending, 1) == 1)
        {
            return;
        }

        _ = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // The flag is cleared before invalidating, so changes that arrive during this repaint
            // queue a new one. Background priority lets input and layout run first.
            Interlocked.Exchange(ref _visualRefreshPending, 0);
            if (!_disposed && !Dispatcher.HasShutdownStarted)
                InvalidateVisual();
        });
    }

    public void Dispose()
    {
        // A second call returns here. The first call ends any pan and detaches every handler that
        // was attached.
        if (_disposed)
            return;
        _disposed = true;
        EndPan();
        _board.Items.CollectionChanged -= OnBoardItemsChanged;
        _viewModel.Streamer.Invalidated -= OnMediaInvalidated;
        _viewModel.Streamer.BitmapAvailable -= OnBitmapAvailable;
        foreach (ImageItemViewModel item in _observedItems)
            item.PropertyChanged -= OnItemPropertyChanged;
        _observedItems.Clear();
    }
}
