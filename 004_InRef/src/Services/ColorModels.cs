using System;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows;
using System.Windows.Media;

namespace InRef.Services;

/// <summary>
/// Rendered-screen color sampled by the eyedropper.
/// </summary>
public sealed record ScreenColorSample(
    EyedropperSamplingMode Mode,
    Color Color,
    IReadOnlyList<uint> GradientArgb,
    Point StartScreen,
    Point EndScreen,
    int RadiusPx);

/// <summary>
/// One boolean editor row shown in the color picker, carrying its text, automation metadata, and the change action.
/// </summary>
public sealed record ColorPickerBooleanOption(
    string Label,
    string ToolTip,
    string AutomationId,
    string AutomationName,
    bool IsChecked,
    Action<bool> Changed);

/// <summary>
/// Value record for an anchored popup: Position with the WPF PlacementMode it uses, plus
/// AnchorTailOffset. As a readonly record struct, two placements compare equal when all three
/// fields match.
/// </summary>
internal readonly record struct AnchoredPopupPlacement(
    Point Position,
    PlacementMode Placement,
    double AnchorTailOffset);
