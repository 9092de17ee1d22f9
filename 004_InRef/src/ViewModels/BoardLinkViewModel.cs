/*
 * Holds the state of one directed arrow between board items. Each end is either attached to an
 * item through FromId or ToId and a port, or free at stored world coordinates, as chosen by its
 * EndpointKind. Setters normalize input: non-finite coordinates become 0, undefined enum values
 * fall back to the first member, and stroke width is clamped. Each style enum has an int index
 * property for list bindings, kept in step by raising the index notification whenever the enum
 * changes. ColorArgb is the single color source; ColorHex and ColorBrush derive from it, with the
 * brush cached until the color changes.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using InRef.Foundation;

namespace InRef.ViewModels;

/// <summary>
/// Runtime directed arrow between two shared-board items. A side may be
/// attached to an item or detached at a world-space point.
/// </summary>
public sealed class BoardLinkViewModel : ObservableObject
{
    /// <summary>Attachment side on an item.</summary>
    public enum Port : byte
    {
        Left,
        Right,
        Top,
        Bottom,
    }

    /// <summary>Line/arrowhead drawing mode.</summary>
    public enum ArrowStyle : byte
    {
        /// <summary>A curved line between the two endpoints.</summary>
        Curved,

        /// <summary>A direct line between the two stored endpoints.</summary>
        Straight,

        /// <summary>A right-angle route.</summary>
        Elbow,
    }

    /// <summary>Stroke pattern of the arrow line.</summary>
    public enum ArrowLinePattern : byte
    {
        Solid,
        Dashed,
        Dotted,
        DashDot,
        Checker,
    }

    /// <summary>Tip drawing mode.</summary>
    public enum ArrowTipStyle : byte
    {
        Arrow,
        None,
    }

    /// <summary>Whether an endpoint is a port on an item or an authored free point.</summary>
    public enum EndpointKind : byte
    {
        /// <summary>Endpoint is its exact source or target item.</summary>
        Attached,

        /// <summary>Endpoint is the stored world-space point rather than an item port.</summary>
        Free,
    }

    private Guid _id = Guid.NewGuid();
    private Guid _fromId;
    private Guid _toId;
    /// <summary>
    /// A new link starts its source on the Right port; the target starts on Left, the zero value of
    /// Port, and both endpoints start as Attached.
    /// </summary>
    private BoardLinkViewModel.Port _fromPort = BoardLinkViewModel.Port.Right;
    private BoardLinkViewModel.Port _toPort;
    private BoardLinkViewModel.EndpointKind _fromEndpointKind;
    private BoardLinkViewModel.EndpointKind _toEndpointKind;
    private double _fromWorldX;
    private double _fromWorldY;
    private double _toWorldX;
    private double _toWorldY;
    private BoardLinkViewModel.ArrowStyle _style;
    private BoardLinkViewModel.ArrowLinePattern _linePattern;
    private BoardLinkViewModel.ArrowTipStyle _tipStyle;
    /// <summary>
    /// Default stroke width, also used when a non-finite width is set.
    /// </summary>
    private double _strokeWidthPx = 2.0;
    private uint _colorArgb = 0xDCE6E6E6;
    /// <summary>
    /// Brush cache for ColorArgb; null means the next ColorBrush read rebuilds it.
    /// </summary>
    private Brush? _colorBrush;
    private bool _isSelected;

    public Guid Id
    {
        get => _id;
        // Any value is accepted here, including Guid.Empty.
        set => SetField(ref _id, value);
    }

    public Guid FromId
    {
        get => _fromId;
        set => SetField(ref _fromId, value);
    }

    public Guid ToId
    {
        get => _toId;
        set => SetField(ref _toId, value);
    }

    public BoardLinkViewModel.Port FromPort
    {
        get => _fromPort;
        set => SetField(ref _fromPort, value);
    }

    public BoardLinkViewModel.Port ToPort
    {
        get => _toPort;
        set => SetField(ref _toPort, value);
    }

    public BoardLinkViewModel.EndpointKind FromEndpointKind
    {
        get => _fromEndpointKind;
        set
        {
            // FromIsAttached is derived from this kind, so it is raised only when the kind really
            // changes.
            if (SetField(ref _fromEndpointKind, value))
            {
                Raise(nameof(FromIsAttached));
            }
        }
    }

    public BoardLinkViewModel.EndpointKind ToEndpointKind
    {
        get => _toEndpointKind;
        set
        {
            if (SetField(ref _toEndpointKind, value))
            {
                Raise(nameof(ToIsAttached));
            }
        }
    }

    public double FromWorldX
    {
        get => _fromWorldX;
        set
        {
            // Free endpoints deliberately keep negative world coordinates intact.
            double normalized = double.IsFinite(value) ? value : 0.0;
            // NaN or infinity becomes 0; FromWorldPoint combines X and Y, so it is re-raised when
            // either part changes.
            if (SetField(ref _fromWorldX, normalized))
            {
                Raise(nameof(FromWorldPoint));
            }
        }
    }

    public double FromWorldY
    {
        get => _fromWorldY;
        set
        {
            // Free endpoints deliberately keep negative world coordinates intact.
            double normalized = double.IsFinite(value) ? value : 0.0;
            if (SetField(ref _fromWorldY, normalized))
            {
                Raise(nameof(FromWorldPoint));
            }
        }
    }

    public double ToWorldX
    {
        get => _toWorldX;
        set
        {
            // Free endpoints deliberately keep negative world coordinates intact.
            double normalized = double.IsFinite(value) ? value : 0.0;
            if (SetField(ref _toWorldX, normalized))
            {
                Raise(nameof(ToWorldPoint));
            }
        }
    }

    public double ToWorldY
    {
        get => _toWorldY;
        set
        {
            // Free endpoints deliberately keep negative world coordinates intact.
            double normalized = double.IsFinite(value) ? value : 0.0;
            if (SetField(ref _toWorldY, normalized))
            {
                Raise(nameof(ToWorldPoint));
            }
        }
    }

    public bool FromIsAttached => FromEndpointKind == EndpointKind.Attached;
    public bool ToIsAttached => ToEndpointKind == EndpointKind.Attached;

    public Point FromWorldPoint
    {
        get => new(FromWorldX, FromWorldY);
        set
        {
            // Writes X then Y through their setters, so one point assignment gets the same
            // non-finite handling and can raise FromWorldPoint twice.
            FromWorldX = value.X;
            FromWorldY = value.Y;
        }
    }

    public Point ToWorldPoint
    {
        get => new(ToWorldX, ToWorldY);
        set
        {
            ToWorldX = value.X;
            ToWorldY = value.Y;
        }
    }

    public BoardLinkViewModel.ArrowStyle Style
    {
        get => _style;
        set
        {
            // Undefined values, such as a cast from an unknown number, fall back to Curved;
            // ArrowStyleIndex is raised so a bound selector follows the change.
            if (SetField(ref _style, Enum.IsDefined(value) ? value : BoardLinkViewModel.ArrowStyle.Curved))
            {
                Raise(nameof(ArrowStyleIndex));
            }
        }
    }

    /// <summary>
    /// The values run 0, 1, 2 in declaration order, so an item's position in this array equals its
    /// byte value and ArrowStyleIndex.
    /// </summary>
    public Array ArrowStyleOptions => Enum.GetValues<BoardLinkViewModel.ArrowStyle>();
    public int ArrowStyleIndex
    {
        get => (byte)Style;
        // The range check comes before the byte cast because the cast wraps: without it 257 would
        // become 1 and select Straight. Anything out of range or undefined, such as -1 or 7,
        // selects Curved.
        set => Style = value is >= 0 and <= 255 && Enum.IsDefined((BoardLinkViewModel.ArrowStyle)(byte)value)
            ? (BoardLinkViewModel.ArrowStyle)(byte)value
            : BoardLinkViewModel.ArrowStyle.Curved;
    }

    public BoardLinkViewModel.ArrowLinePattern LinePattern
    {
        get => _linePattern;
        set
        {
            if (SetField(ref _linePattern, Enum.IsDefined(value) ? value : BoardLinkViewModel.ArrowLinePattern.Solid))
            {
                Raise(nameof(LinePatternIndex));
            }
        }
    }

    public Array LinePatternOptions => Enum.GetValues<BoardLinkViewModel.ArrowLinePattern>();
    public int LinePatternIndex
    {
        get => (byte)LinePattern;
        // Same rules as ArrowStyleIndex, with Solid as the fallback.
        set => LinePattern = value is >= 0 and <= 255 && Enum.IsDefined((BoardLinkViewModel.ArrowLinePattern)(byte)value)
            ? (BoardLinkViewModel.ArrowLinePattern)(byte)value
            : BoardLinkViewModel.ArrowLinePattern.Solid;
    }

    public double StrokeWidthPx
    {
        get => _strokeWidthPx;
        // Finite widths are clamped to 0.5 to 16, so 20 becomes 16; NaN and both infinities become
        // 2.0 rather than a clamp bound.
        set => SetField(ref _strokeWidthPx, double.IsFinite(value) ? Math.Clamp(value, 0.5, 16.0) : 2.0);
    }

    public BoardLinkViewModel.ArrowTipStyle TipStyle
    {
        get => _tipStyle;
        set
        {
            if (SetField(ref _tipStyle, Enum.IsDefined(value) ? value : BoardLinkViewModel.ArrowTipStyle.Arrow))
            {
                Raise(nameof(TipStyleIndex));
            }
        }
    }

    public Array TipStyleOptions => Enum.GetValues<BoardLinkViewModel.ArrowTipStyle>();
    public int TipStyleIndex
    {
        get => (byte)TipStyle;
        // Same rules as ArrowStyleIndex, with Arrow as the fallback.
        set => TipStyle = value is >= 0 and <= 255 && Enum.IsDefined((BoardLinkViewModel.ArrowTipStyle)(byte)value)
            ? (BoardLinkViewModel.ArrowTipStyle)(byte)value
            : BoardLinkViewModel.ArrowTipStyle.Arrow;
    }

    public uint ColorArgb
    {
        get => _colorArgb;
        set
        {
            // Any 32-bit value is stored as given, including zero alpha; the brush cache is
            // dropped so ColorBrush rebuilds from the new value.
            if (SetField(ref _colorArgb, value))
            {
                _colorBrush = null;
                Raise(nameof(ColorHex));
                Raise(nameof(ColorBrush));
            }
        }
    }

    public string ColorHex
    {
        // Always eight uppercase hex digits with alpha first, e.g. 0xFF1A2B3C shows as #FF1A2B3C.
        get => $"#{ColorArgb:X8}";
        set
        {
            // Text that fails to parse is ignored, so invalid input leaves the current color
            // unchanged.
            if (TryParseArgbHex(value, out uint argb)) ColorArgb = argb;
        }
    }

    /// <summary>
    /// Built on the first read after each color change and reused until ColorArgb changes again.
    /// </summary>
    public Brush ColorBrush => _colorBrush ??= CreateBrush(ColorArgb);

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    private static SolidColorBrush CreateBrush(uint argb)
    {
        // Each channel is one byte of the packed value: alpha in the top 8 bits, then red, green
        // and blue.
        byte alpha = (byte)((argb >> 24) & 0xFF);
        byte red = (byte)((argb >> 16) & 0xFF);
        byte green = (byte)((argb >> 8) & 0xFF);
        byte blue = (byte)(argb & 0xFF);
        var brush = new SolidColorBrush(Color.FromArgb(alpha, red, green, blue));
        // Frozen so the cached brush cannot be modified and can be shared across threads.
        brush.Freeze();
        return brush;
    }

    private static bool TryParseArgbHex(string? value, out uint argb)
    {
        argb = 0;
        if (string.IsNullOrWhiteSpace(value)) return false;

        string normalized = value.Trim();
        // Only one leading # is removed.
        if (normalized.StartsWith("#")) normalized = normalized[1..];
        // Six digits are read as RGB and given full alpha: #1a2b3c becomes FF1a2b3c and parses to
        // 0xFF1A2B3C. Three-digit short forms and other lengths are rejected.
        if (normalized.Length == 6) normalized = "FF" + normalized;
        if (normalized.Length != 8) return false;
        // Parsed with the invariant culture; non-hex characters make parsing fail, so false is
        // returned.
        return uint.TryParse(normalized, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out argb);
    }
}
