/*
 * Formats the converted value to one decimal place followed by UnitService.TempSuffix. ConvertBack
 * throws, so the converter only suits one-way bindings.
 */
using System.Globalization;
using System.Windows.Data;
using Minotra.Desktop.Controls;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Converters;

/// <summary>Converts a Celsius float to the current display unit as a string.</summary>
public sealed class TempTextConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is float c)
            return $"{UnitService.ToTemp(c):F1}{UnitService.TempSuffix}";
        // Any value that is not a boxed float, including null or a double, shows
        // TeleText.Placeholder.
        return TeleText.Placeholder;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
