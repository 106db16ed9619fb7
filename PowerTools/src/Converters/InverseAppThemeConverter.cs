/*
 * Maps the app-wide theme to the opposite element theme, so bound elements show in contrast to the
 * application: Dark gives Light and Light gives Dark. The binding is one-way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using ModernWpf;

namespace PowerTools.Converters
{
    public class InverseAppThemeConverter : IValueConverter
    {
        public object? Convert(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            switch ((ApplicationTheme)value!)
            {
                case ApplicationTheme.Dark:
                    return ElementTheme.Light;
                case ApplicationTheme.Light:
                    return ElementTheme.Dark;
                default:
                    // Any other theme value, such as a raw cast number, is rejected.
                    throw new ArgumentOutOfRangeException(nameof(value));
            }
        }
        public object ConvertBack(object? value, Type? targetType, object? parameter, CultureInfo? culture)
        {
            throw new NotSupportedException();
        }
    }
}
