/*
 * Computes how many pixels an image item needs when decoded at the current zoom, and its full
 * source dimensions, taking crops into account. For a cropped image item the visible pixel extent
 * is divided by the normalized crop fraction, so the decode covers the whole uncropped source at
 * the needed density. Other item kinds and uncropped images use a factor of 1.
 */
using System;
using System.Windows;
using InRef.Models;

namespace InRef.ViewModels;

internal static class CropStreamingMetrics
{
    internal static double GetDesiredDecodeWidth(ImageItemViewModel item, ViewportState view)
    {
        // The crop fraction is floored at 0.0001 so the division can never be by zero. Example:
        // PixelWidth 200, Scale 1, WorldToScreenScale 2 and crop width 0.5 give 200×1×2/0.5 = 800.
        double widthScale = item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop
            ? Math.Max(0.0001, item.CropRectNormalized.Width)
            : 1d;
        return item.PixelWidth * item.Scale * view.WorldToScreenScale / widthScale;
    }

    internal static double GetDesiredMax(ImageItemViewModel item, ViewportState view)
    {
        Rect crop = item.CropRectNormalized;
        double widthScale = item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop
            ? Math.Max(0.0001, crop.Width)
            : 1d;
        double heightScale = item.Kind == ImageItemViewModel.BoardObjectKind.Image && item.HasCrop
            ? Math.Max(0.0001, crop.Height)
            : 1d;
        double playerScale = item.Scale * view.WorldToScreenScale;
        // Takes the larger of the width and height requirements so the decode is dense enough
        // along both axes.
        return Math.Max(
            item.PixelWidth * playerScale / widthScale,
            item.PixelHeight * playerScale / heightScale);
    }

    internal static int GetSourcePixelWidth(ImageItemViewModel item)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image || !item.HasCrop)
        {
            return Math.Max(1, item.PixelWidth);
        }

        double widthScale = Math.Max(0.0001, item.CropRectNormalized.Width);
        // The result is rounded and never below 1. Example: PixelWidth 300 with crop width 0.25
        // gives 1200.
        return Math.Max(1, (int)Math.Round(item.PixelWidth / widthScale));
    }

    internal static int GetSourcePixelHeight(ImageItemViewModel item)
    {
        if (item.Kind != ImageItemViewModel.BoardObjectKind.Image || !item.HasCrop)
        {
            return Math.Max(1, item.PixelHeight);
        }

        double heightScale = Math.Max(0.0001, item.CropRectNormalized.Height);
        return Math.Max(1, (int)Math.Round(item.PixelHeight / heightScale));
    }
}
