/*
 * Returns the first character of the value's text, upper-cased with the binding culture. When the
 * value is null, empty or whitespace only, it returns "?".
 */
using System.Globalization;
using System.Windows.Data;

namespace Messenger.Desktop;

public sealed class FirstLetterConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var text = value?.ToString();
        return string.IsNullOrWhiteSpace(text) ? "?" : text[..1].ToUpper(culture);
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
