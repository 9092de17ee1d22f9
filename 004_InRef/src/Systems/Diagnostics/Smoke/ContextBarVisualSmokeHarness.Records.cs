/*
 * Defines nested immutable records for the smoke harness: a selection case with its view-model
 * factory, popup gap and centre offsets in pixels (single and per UI scale), and a rendered bitmap
 * with its size and file name.
 */
using System;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using InRef.ViewModels;

namespace InRef.Systems.Diagnostics.Smoke;

public static partial class ContextBarVisualSmokeHarness
{
    private sealed partial record ArrowResponsiveGeometry;

    private sealed record SelectionSpec(string Id, string Title, string CompactAutomationId, Func<ImageItemViewModel> Create);

    private sealed record ActionBarPopupGeometry(double GapPx, double CentreDeltaPx);

    /// <summary>
    /// Holds two popup measurements at one UI scale, prefixed Combo and Rich, each as a gap and a
    /// centre offset.
    /// </summary>
    private sealed record ActionBarPopupScaleGeometry(
        double UiScale,
        double ComboGapPx,
        double ComboCentreDeltaPx,
        double RichGapPx,
        double RichCentreDeltaPx);

    /// <summary>
    /// Measures horizontal gap and top offset rather than a centre offset.
    /// </summary>
    private sealed record NonActionBarPopupScaleGeometry(double UiScale, double HorizontalGapPx, double TopDeltaPx);

    private sealed record RenderedFrame(string Id, BitmapSource Bitmap, int Width, int Height, string FileName);
}
