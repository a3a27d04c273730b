using Microsoft.UI.Xaml.Data;
using System;
using System.Globalization;

namespace SyreTo.Winui3.Converters;

/// <summary>
/// Multiplies a double value by a scale factor from a converter parameter.
/// </summary>
public class ScaleValueConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Non-double values are returned unchanged.
        if (value is not double offset)
        {
            return value;
        }

        double scale = 1d;
        // Parsed with the invariant culture. A missing or unparseable factor leaves scale at 1. For
        // example, "0.5" with 200 gives 100.
        if (parameter is string factor && double.TryParse(factor, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var parsed))
        {
            scale = parsed;
        }

        return offset * scale;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotSupportedException();
    }
}
