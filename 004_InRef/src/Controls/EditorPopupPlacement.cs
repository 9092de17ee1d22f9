using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace InRef.Controls;

/// <summary>
/// Places an editor popup beside its target: on the requested side when the popup fits on that
/// side of the working area, otherwise on the opposite side, aligned along the other axis and
/// kept inside the working area. Reports the side used and the tail offset (the target's centre
/// minus the popup's centre along the aligned axis) so the chrome can point its tail at the target.
/// </summary>
internal static class EditorPopupPlacement
{
    public static void Reposition(
        Popup popup,
        UIElement target,
        UIElement? verticalAnchor,
        PlacementMode placement,
        HorizontalAlignment horizontalAlignment,
        bool showTail,
        Thickness marginToTarget,
        double horizontalOffset,
        double verticalOffset,
        Action<PlacementMode, double>? resolved)
    {
        if (popup.Child is not FrameworkElement child || PresentationSource.FromVisual(target) is null)
            return;

        if (child.ActualWidth <= 0 || child.ActualHeight <= 0)
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        Size size = child.ActualWidth > 0 && child.ActualHeight > 0
            ? new Size(child.ActualWidth, child.ActualHeight)
            : child.DesiredSize;
        Size targetSize = target.RenderSize;

        // The vertical edges come from the anchor when one is given (an action bar above which
        // every popup of the bar rests), else from the target itself.
        double top = 0, bottom = targetSize.Height;
        if (verticalAnchor is not null && PresentationSource.FromVisual(verticalAnchor) is not null)
        {
            try
            {
                Point anchorTop = verticalAnchor.TranslatePoint(new Point(), target);
                top = anchorTop.Y;
                bottom = anchorTop.Y + verticalAnchor.RenderSize.Height;
            }
            catch (InvalidOperationException)
            {
                // Anchor and target in different trees: keep the target's own edges.
            }
        }

        DpiScale dpi = VisualTreeHelper.GetDpi(target);
        Point screen = target.PointToScreen(new Point());
        Point origin = new(screen.X / dpi.DpiScaleX, screen.Y / dpi.DpiScaleY);
        Rect work = SystemParameters.WorkArea;

        PlacementMode side = placement;
        switch (placement)
        {
            case PlacementMode.Top when origin.Y + top - marginToTarget.Bottom - size.Height < work.Top
                                        && origin.Y + bottom + marginToTarget.Top + size.Height <= work.Bottom:
                side = PlacementMode.Bottom;
                break;
            case PlacementMode.Bottom when origin.Y + bottom + marginToTarget.Top + size.Height > work.Bottom
                                           && origin.Y + top - marginToTarget.Bottom - size.Height >= work.Top:
                side = PlacementMode.Top;
                break;
            case PlacementMode.Left when origin.X - marginToTarget.Right - size.Width < work.Left
                                         && origin.X + targetSize.Width + marginToTarget.Left + size.Width <= work.Right:
                side = PlacementMode.Right;
                break;
            case PlacementMode.Right when origin.X + targetSize.Width + marginToTarget.Left + size.Width > work.Right
                                          && origin.X - marginToTarget.Right - size.Width >= work.Left:
                side = PlacementMode.Left;
                break;
        }

        double x, y, tail;
        if (side is PlacementMode.Left or PlacementMode.Right)
        {
            x = side == PlacementMode.Left
                ? -size.Width - marginToTarget.Right + horizontalOffset
                : targetSize.Width + marginToTarget.Left + horizontalOffset;
            y = (targetSize.Height - size.Height) / 2 + verticalOffset;
            y = Clamp(origin.Y + y, size.Height, work.Top, work.Bottom) - origin.Y;
            tail = targetSize.Height / 2 - (y + size.Height / 2);
        }
        else
        {
            x = horizontalAlignment switch
            {
                HorizontalAlignment.Center or HorizontalAlignment.Stretch => (targetSize.Width - size.Width) / 2,
                HorizontalAlignment.Right => targetSize.Width - size.Width,
                _ => 0
            } + horizontalOffset;
            x = Clamp(origin.X + x, size.Width, work.Left, work.Right) - origin.X;
            y = side == PlacementMode.Top
                ? top - marginToTarget.Bottom - size.Height + verticalOffset
                : bottom + marginToTarget.Top + verticalOffset;
            tail = targetSize.Width / 2 - (x + size.Width / 2);
        }

        popup.PlacementTarget = target;
        popup.Placement = PlacementMode.Relative;
        popup.HorizontalOffset = x;
        popup.VerticalOffset = y;
        resolved?.Invoke(side, showTail ? tail : 0);
    }

    /// <summary>
    /// Moves a span starting at <paramref name="start"/> inside [min, max]; a span wider than the
    /// range keeps its start at min.
    /// </summary>
    private static double Clamp(double start, double length, double min, double max)
    {
        if (start + length > max)
            start = max - length;
        return Math.Max(min, start);
    }
}
