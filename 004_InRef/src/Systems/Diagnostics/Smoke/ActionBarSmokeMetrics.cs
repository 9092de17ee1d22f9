using System.Windows;

namespace InRef.Systems.Diagnostics.Smoke;

/// <summary>
/// Measures the shared one-row action-tool standard and compares visual order.
/// </summary>
internal static class ActionBarSmokeMetrics
{
    internal static double ControlHeight(FrameworkElement element)
    {
        // Resource lookup starts in the tool's own window/application host. Do not
        // require it to be in a PresentationSource or visible tree when a smoke drives it.
        return element.FindResource("Token.Size.ActionBar.ControlHeight") is double height &&
               double.IsFinite(height) && height > 0
            ? height
            : throw new InvalidOperationException("The action-bar control-height token is missing or invalid.");
    }

    /// <summary>
    /// Hidden or unmeasured elements never count as compact, even if their height is within the
    /// token.
    /// </summary>
    internal static bool IsCompactControl(FrameworkElement element)
        => element.IsVisible && element.ActualWidth > 0 && element.ActualHeight > 0 &&
           element.ActualHeight <= ControlHeight(element);

    /// <summary>
    /// Allows 1 unit of layout rounding around the token height.
    /// </summary>
    internal static bool IsSingleRow(FrameworkElement element)
        => Math.Abs(element.ActualHeight - ControlHeight(element)) <= 1.0;

    /// <summary>
    /// Rounds up, so any height past one row counts as a second row. A 1.2× token height gives 2.
    /// </summary>
    internal static int RowCount(FrameworkElement element)
        => (int)Math.Ceiling(element.ActualHeight / ControlHeight(element));

    internal static bool IsSingleOrderedRow(FrameworkElement host, IEnumerable<FrameworkElement> controls)
    {
        var bounds = controls
            .Select(control => control.TransformToAncestor(host)
                .TransformBounds(new Rect(0, 0, control.ActualWidth, control.ActualHeight)))
            .ToArray();
        // Each adjacent pair must not overlap horizontally, with vertical centres within 2 units.
        // Zero or one control yields true.
        return bounds
            .Zip(bounds.Skip(1), (left, right) =>
                left.Right <= right.Left &&
                Math.Abs((left.Top + (left.Height / 2.0)) - (right.Top + (right.Height / 2.0))) <= 2.0)
            .All(aligned => aligned);
    }
}
