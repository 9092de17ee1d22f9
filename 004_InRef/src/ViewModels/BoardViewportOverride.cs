/*
 * Viewport rendering override, either none or greyscale; None, the zero value, is the default.
 */
using System.Windows;
using System.Windows.Media.Animation;
using InRef.Models;
using InRef.Models.Assets;
using InRef.Services;
using MediaPoint = System.Windows.Point;
using MediaSize = System.Windows.Size;

namespace InRef.ViewModels;

public enum BoardViewportOverride : byte
{
    None,
    Greyscale
}
