/*
 * Remaps model-pack albedo color and roughness values from material settings, with the same
 * per-value result at any image size. The constructor validates the settings, precomputes the
 * saturation and the roughness ranges, and sets flags so identity settings return their input
 * untouched. Albedo bytes are decoded from sRGB to linear through a 256-entry table, mixed toward
 * Rec. 709 luminance, and re-encoded to sRGB bytes. Roughness bytes are mapped linearly from an
 * input range to an output range with clamping. The bitmap overload converts the image to Bgra32,
 * applies the byte method to each pixel and returns a frozen new bitmap.
 */
using System.Buffers;
using System.IO;
using InRef.Models;

namespace InRef.Services;

/// <summary>
/// Applies resolution-independent color and roughness responses to model-pack maps.
/// </summary>
internal readonly struct ModelMaterialSurfaceResponse
{
    internal bool ChangesAlbedo { get; }
    internal bool ChangesRoughness { get; }
    private readonly double _saturation;
    private readonly double _inputMin;
    private readonly double _inputRange;
    private readonly double _outputMin;
    private readonly double _outputRange;

    internal ModelMaterialSurfaceResponse(ModelMaterialSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (!settings.HasValidSurfaceResponse())
        {
            throw new InvalidDataException(
                "The material surface response is outside its finite supported range.");
        }

        _saturation = settings.AlbedoSaturation;
        _inputMin = settings.RoughnessInputMin;
        _inputRange = settings.RoughnessInputMax - settings.RoughnessInputMin;
        _outputMin = settings.RoughnessOutputMin;
        _outputRange = settings.RoughnessOutputMax - settings.RoughnessOutputMin;
        // A saturation of 1 reproduces each color, so the albedo work is skipped.
        ChangesAlbedo = _saturation != 1;
        // Input 0..1 mapped to output 0..1 is the identity, so any other bound turns on the
        // roughness remap.
        ChangesRoughness = _inputMin != 0 ||
            settings.RoughnessInputMax != 1 ||
            _outputMin != 0 ||
            settings.RoughnessOutputMax != 1;
    }

    internal void ApplyAlbedo(ref byte red, ref byte green, ref byte blue)
    {
        if (!ChangesAlbedo)
        {
            return;
        }

        // Shade linear color, then return to sRGB display values for storage and PBR sampling.
        double sourceRed = LinearFromByte[red];
        double sourceGreen = LinearFromByte[green];
        double sourceBlue = LinearFromByte[blue];

        // Rec. 709 luminance keeps neutral color unchanged while desaturating chromatic detail.
        double luminance =
            0.2126 * sourceRed +
            0.7152 * sourceGreen +
            0.0722 * sourceBlue;
        // Saturation 0 yields pure gray at the luminance, 1 the original color, and values above 1
        // push colors further out, with overshoot clamped in DisplayByte.
        red = DisplayByte(luminance + _saturation * (sourceRed - luminance));
        green = DisplayByte(luminance + _saturation * (sourceGreen - luminance));
        blue = DisplayByte(luminance + _saturation * (sourceBlue - luminance));
    }

    internal byte ApplyRoughness(byte value)
    {
        if (!ChangesRoughness)
        {
            return value;
        }

        // With input 0.2..0.8 and output 0.1..0.5, byte 128 gives 0.502, normalized (0.502 − 0.2)
        // / 0.6 ≈ 0.503, response 0.1 + 0.503 × 0.4 ≈ 0.301, stored as round(76.8) = 77; inputs
        // below 0.2 clamp to 0.1.
        double input = value / 255d;
        double normalized = Math.Clamp((input - _inputMin) / _inputRange, 0, 1);
        double response = _outputMin + normalized * _outputRange;
        return (byte)Math.Clamp((int)Math.Round(response * 255d), 0, byte.MaxValue);
    }

    internal System.Windows.Media.Imaging.BitmapSource ApplyAlbedo(
        System.Windows.Media.Imaging.BitmapSource source)
    {
        if (!ChangesAlbedo)
        {
            return source;
        }

        var converted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            0);
        // Checked arithmetic turns an oversized width or pixel count into an OverflowException
        // rather than a wrapped buffer size.
        int stride = checked(source.PixelWidth * 4);
        var pixels = new byte[checked(stride * source.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);

        // Bgra32 iteration order B, G, R, A.
        for (int index = 0; index < pixels.Length; index += 4)
        {
            // Bytes at offsets 2, 1 and 0 are passed as red, green and blue; alpha at offset 3 is
            // left unchanged.
            ApplyAlbedo(ref pixels[index + 2], ref pixels[index + 1], ref pixels[index]);
        }

        var response = System.Windows.Media.Imaging.BitmapSource.Create(
            source.PixelWidth,
            source.PixelHeight,
            source.DpiX,
            source.DpiY,
            System.Windows.Media.PixelFormats.Bgra32,
            null,
            pixels,
            stride);
        // Freezing makes the new WPF bitmap read-only and usable from other threads.
        response.Freeze();
        return response;
    }

    private static byte DisplayByte(double linear)
    {
        linear = Math.Clamp(linear, 0, 1);
        // Standard sRGB encoding: a linear segment below 0.0031308, a 1/2.4 power curve above.
        double encoded = linear <= 0.0031308
            ? linear * 12.92
            : 1.055 * Math.Pow(linear, 1d / 2.4d) - 0.055;
        return (byte)Math.Clamp((int)Math.Round(encoded * 255d), 0, byte.MaxValue);
    }

    /// <summary>
    /// Precomputing the sRGB-to-linear decode for all 256 byte values spares a power call for every
    /// channel read.
    /// </summary>
    private static readonly double[] LinearFromByte = Enumerable.Range(0, 256)
        .Select(value =>
        {
            double normalized = value / 255d;
            return normalized <= 0.04045
                ? normalized / 12.92
                : Math.Pow((normalized + 0.055) / 1.055, 2.4);
        })
        .ToArray();
}
