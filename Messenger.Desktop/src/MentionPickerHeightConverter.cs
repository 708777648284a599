/*
 * Turns a row count into a height at 46 units per row, clamped to between 1 and 5 rows. A non-int
 * value gives 46, 3 gives 138, and 9 gives 230.
 */
using System.Globalization;
using System.Windows.Data;

namespace Messenger.Desktop;

public sealed class MentionPickerHeightConverter : IValueConverter
{
    public object Convert(object value, Type type, object parameter, CultureInfo culture)
    {
        var pageSize = value is int number ? number : 0;
        return Math.Clamp(pageSize, 1, 5) * 46d;
    }

    public object ConvertBack(object value, Type type, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
