/*
 * Declares three byte-backed enums nested in the image item view model, naming shape presets, pen
 * ink kinds and interactive widget styles, plus a record holding one user's vote value on a gauge.
 */
using InRef.Foundation;
using InRef.Services;
using System.ComponentModel;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

#nullable enable

namespace InRef.ViewModels;

public sealed partial class ImageItemViewModel
{
    // Enums
    public enum ShapePresetKind : byte
    {
        Rectangle, RoundedRectangle, Circle, Triangle, Star,
        Diamond, Hexagon, Pill, Parallelogram, Document,
        /// <summary>
        /// Values count up from Rectangle at zero, so Custom is 12.
        /// </summary>
        Pentagon, Octagon, Custom
    }

    public enum PenStrokeInkKind : byte
    {
        /// <summary>
        /// Pen is zero, so it is the default value of this enum.
        /// </summary>
        Pen,
        Highlighter,
    }

    public enum InteractiveStyleKind : byte
    {
        /// <summary>
        /// Checkbox is zero, so it is the default style.
        /// </summary>
        Checkbox,
        TickBox,
        Radio,
        Slider,
        CapsuleSlider,
        TrafficLight,
        RedGreen,
        Gauge,
    }
}

/// <summary>
/// A single tap-vote entry on a Gauge widget.
/// </summary>
public sealed record GaugeVote(string UserId, string DisplayName, double Value);
