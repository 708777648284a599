/*
 * Translates role names to Russian labels for display and back again. Any value other than
 * Administrator or Auditor, including null, shows as the ordinary user label. Any unknown label
 * converts back to "User".
 */
using System.Globalization;
using System.Windows.Data;

namespace Messenger.Desktop;

public sealed class UserRoleDisplayConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString() switch
        {
            "Administrator" => "Администратор",
            "Auditor" => "Аудитор",
            _ => "Пользователь"
        };

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value?.ToString() switch
        {
            "Администратор" => "Administrator",
            "Аудитор" => "Auditor",
            _ => "User"
        };
}
