/*
 * Pairs an eyedropper sampling mode with its display title and automation id.
 */
using InRef.Services;

namespace InRef.ViewModels;

public sealed record EyedropperModeOption(
    EyedropperSamplingMode Mode,
    string Title,
    string AutomationId);
