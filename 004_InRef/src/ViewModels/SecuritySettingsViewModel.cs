/*
 * Board protection flag scopes, the watermark anchor corner, and the watermark content mode.
 */
using System;
using System.Windows;
using System.Windows.Media;
using InRef.Models.Auth;
using InRef.Services.Licensing;
using MediaColor = System.Windows.Media.Color;
using MediaPoint = System.Windows.Point;
using MediaSize = System.Windows.Size;

namespace InRef.ViewModels;

[Flags]
public enum BoardProtectedSettingScope
{
    None = 0,
    HeadingWarning = 1,
    Watermark = 2,
    SecuritySettings = 4,
    /// <summary>
    /// All is 1 | 2 | 4 = 7. A scope of 3 covers the heading warning and the watermark, but not the
    /// security settings.
    /// </summary>
    All = HeadingWarning | Watermark | SecuritySettings
}

public enum BoardWatermarkAnchor : byte
{
    BottomRight,
    BottomLeft,
    TopRight,
    TopLeft
}

public enum BoardWatermarkMode : byte
{
    Text,
    Logo,
    TextAndLogo
}
