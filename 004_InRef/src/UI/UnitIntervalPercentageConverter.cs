using System.Globalization;
using System.Windows.Data;

namespace InRef.UI;

/// <summary>
/// Shows a 0..1 document value (such as opacity) as 0..100 percent and writes edits back as
/// 0..1, clamped. Input that is not a finite number leaves the source unchanged.
/// </summary>
public sealed class UnitIntervalPercentageConverter : IValueConverter
{
    public static UnitIntervalPercentageConverter Instance { get; } = new();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double unit ? unit * 100.0 : Binding.DoNothing;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => value is double percent && double.IsFinite(percent)
            ? Math.Clamp(percent / 100.0, 0.0, 1.0)
            : Binding.DoNothing;
}
