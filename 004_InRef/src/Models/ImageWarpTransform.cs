/*
 * Holds the four warp inputs of one image, two skew angles and two perspective percentages, and
 * raises change notifications when they change. Each property setter goes through SetField, which
 * turns non-finite input into 0, clamps skew to ±60 degrees and perspective to ±80 percent, and
 * notifies only when the stored value actually changes. Set, CopyFrom and Clone all assign through
 * those setters, so copied values get the same clamping and notifications. HasWarp is computed and
 * left out of JSON.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace InRef.Models;

/// <summary>
/// 하나의 selected image가 가지는 굽힘·기울임 입력값을 render, undo, serialization이 공유하는
/// 가변 record다. 명령 적용 중에는 저장 callback과 UI Binding을 멈추고 필드를 직접 갱신한다.
/// </summary>
public sealed class ImageWarpTransform : INotifyPropertyChanged
{
    private double _skewXDegrees;
    private double _skewYDegrees;
    private double _perspectiveXPercent;
    private double _perspectiveYPercent;

    public event PropertyChangedEventHandler? PropertyChanged;

    public double SkewXDegrees
    {
        get => _skewXDegrees;
        set => SetField(ref _skewXDegrees, value, -60, 60);
    }

    public double SkewYDegrees
    {
        get => _skewYDegrees;
        set => SetField(ref _skewYDegrees, value, -60, 60);
    }

    public double PerspectiveXPercent
    {
        get => _perspectiveXPercent;
        set => SetField(ref _perspectiveXPercent, value, -80, 80);
    }

    public double PerspectiveYPercent
    {
        get => _perspectiveYPercent;
        set => SetField(ref _perspectiveYPercent, value, -80, 80);
    }

    /// <summary>
    /// Magnitudes up to 0.0001 count as zero, so a skew of 0.00005 still reports no warp.
    /// </summary>
    [JsonIgnore]
    public bool HasWarp =>
        Math.Abs(SkewXDegrees) > 0.0001 ||
        Math.Abs(SkewYDegrees) > 0.0001 ||
        Math.Abs(PerspectiveXPercent) > 0.0001 ||
        Math.Abs(PerspectiveYPercent) > 0.0001;

    /// <summary>
    /// A null argument resets its value to 0, and each assignment notifies on its own, so one call
    /// can raise up to eight events.
    /// </summary>
    public void Set(double? skewXDegrees,
                    double? skewYDegrees,
                    double? perspectiveXPercent,
                    double? perspectiveYPercent)
    {
        SkewXDegrees = skewXDegrees ?? 0;
        SkewYDegrees = skewYDegrees ?? 0;
        PerspectiveXPercent = perspectiveXPercent ?? 0;
        PerspectiveYPercent = perspectiveYPercent ?? 0;
    }

    /// <summary>
    /// A null source resets all four values to 0.
    /// </summary>
    public void CopyFrom(ImageWarpTransform? source)
    {
        Set(source?.SkewXDegrees, source?.SkewYDegrees,
            source?.PerspectiveXPercent, source?.PerspectiveYPercent);
    }

    public ImageWarpTransform Clone()
    {
        var clone = new ImageWarpTransform();
        clone.CopyFrom(this);
        return clone;
    }

    public bool IsWithinSerializationLimits() =>
        double.IsFinite(SkewXDegrees) && Math.Abs(SkewXDegrees) <= 60 &&
        double.IsFinite(SkewYDegrees) && Math.Abs(SkewYDegrees) <= 60 &&
        double.IsFinite(PerspectiveXPercent) && Math.Abs(PerspectiveXPercent) <= 80 &&
        double.IsFinite(PerspectiveYPercent) && Math.Abs(PerspectiveYPercent) <= 80;

    private void SetField(ref double field, double value, double minimum, double maximum,
                          [CallerMemberName] string? propertyName = null)
    {
        // NaN or infinity becomes 0, not a bound, while a finite 75 for skew clamps to 60.
        var clamped = double.IsFinite(value)
            ? Math.Clamp(value, minimum, maximum)
            : 0;
        // The clamped value is compared, so setting 75 while 60 is stored raises no event.
        if (field.Equals(clamped))
            return;

        field = clamped;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasWarp)));
    }
}
