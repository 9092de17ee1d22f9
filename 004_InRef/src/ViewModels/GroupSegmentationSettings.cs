/*
 * Holds the observable settings for segmentation lines: an enabled flag, a rectangular-grid or
 * polar mode, four division toggles, ring and sector counts, and the line colour, width and dash
 * style. Setters clamp numeric input into fixed ranges, and Reset puts every setting back to its
 * initial value through those same setters.
 */
using System;
using InRef.Foundation;

namespace InRef.ViewModels;

public sealed class GroupSegmentationSettings : ObservableObject
{
    /// <summary>
    /// Default colour as a packed ARGB value. Reset writes the same constant.
    /// </summary>
    private uint _lineArgb = 0x66FFFFFFu;
    private double _lineWidthPx = 1.0;
    private byte _dashStyle;
    private bool _enabled;
    private SegmentationMode _mode;
    private bool _rectDivX1;
    private bool _rectDivY1;
    private bool _rectDivX2;
    private bool _rectDivY2;
    private int _rings1;
    private int _rings2;
    private int _sectors1;
    private int _sectors2;

    public bool Enabled
    {
        get => _enabled;
        set => SetField(ref _enabled, value);
    }

    public SegmentationMode Mode
    {
        get => _mode;
        set => SetField(ref _mode, value);
    }

    public bool RectDivX1
    {
        get => _rectDivX1;
        set => SetField(ref _rectDivX1, value);
    }

    public bool RectDivY1
    {
        get => _rectDivY1;
        set => SetField(ref _rectDivY1, value);
    }

    public bool RectDivX2
    {
        get => _rectDivX2;
        set => SetField(ref _rectDivX2, value);
    }

    public bool RectDivY2
    {
        get => _rectDivY2;
        set => SetField(ref _rectDivY2, value);
    }

    public int Rings1
    {
        get => _rings1;
        // Ring and sector counts are clamped to 0–64, so 100 is stored as 64 and -3 as 0.
        set => SetField(ref _rings1, Math.Clamp(value, 0, 64));
    }

    public int Rings2
    {
        get => _rings2;
        set => SetField(ref _rings2, Math.Clamp(value, 0, 64));
    }

    public int Sectors1
    {
        get => _sectors1;
        set => SetField(ref _sectors1, Math.Clamp(value, 0, 64));
    }

    public int Sectors2
    {
        get => _sectors2;
        set => SetField(ref _sectors2, Math.Clamp(value, 0, 64));
    }

    public uint LineArgb
    {
        get => _lineArgb;
        set => SetField(ref _lineArgb, value);
    }

    public double LineWidthPx
    {
        get => _lineWidthPx;
        // Width is clamped to 0.25–16, so 0 is stored as 0.25 and 20 as 16.
        set => SetField(ref _lineWidthPx, Math.Clamp(value, 0.25, 16.0));
    }

    public byte DashStyle
    {
        get => _dashStyle;
        set
        {
            // Only 0, 1 and 2 are kept. A byte cannot be negative, so any value above 2, such as
            // 7, is stored as 2.
            int clamped = Math.Clamp((int)value, 0, 2);
            SetField(ref _dashStyle, (byte)clamped);
        }
    }

    public void Reset()
    {
        // Each value passes through its setter, so clamping still applies. The values match the
        // field initializers, and Mode RectGrid equals the enum's zero default.
        Enabled = false;
        Mode = SegmentationMode.RectGrid;
        RectDivX1 = false;
        RectDivY1 = false;
        RectDivX2 = false;
        RectDivY2 = false;
        Rings1 = 0;
        Rings2 = 0;
        Sectors1 = 0;
        Sectors2 = 0;
        LineArgb = 0x66FFFFFFu;
        LineWidthPx = 1.0;
        DashStyle = 0;
    }

    /// <summary>
    /// Byte-backed with explicit values 0 and 1, so RectGrid is also the value of an unset field.
    /// </summary>
    public enum SegmentationMode : byte
    {
        RectGrid = 0,
        Polar = 1
    }
}
