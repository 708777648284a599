/*
 * Turns an online flag and an optional last-seen time into a Russian status label. A missing time
 * gives a plain offline label. Otherwise the label says today or yesterday with a time, or gives a
 * date that includes the year only for other years.
 */
using System.Globalization;

namespace Messenger.Desktop.ViewModels;

internal static class PresenceFormatter
{
    private static readonly CultureInfo RussianCulture = CultureInfo.GetCultureInfo("ru-RU");

    public static string Format(bool online, DateTimeOffset? lastSeen)
    {
        if (online) return "в сети";
        if (lastSeen is null) return "не в сети";

        var value = lastSeen.Value.ToLocalTime();
        var today = DateTime.Today;
        // The value is converted to local time first, so the comparison uses local calendar days.
        if (value.Date == today) return $"был(а) сегодня в {value:HH:mm}";
        if (value.Date == today.AddDays(-1)) return $"был(а) вчера в {value:HH:mm}";
        return value.Year == today.Year
            ? $"был(а) {value.ToString("d MMMM", RussianCulture)} в {value:HH:mm}"
            : $"был(а) {value.ToString("d MMMM yyyy", RussianCulture)} в {value:HH:mm}";
    }
}
