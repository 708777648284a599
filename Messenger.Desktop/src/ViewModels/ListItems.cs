/*
 * Wraps contract DTOs as bindable WPF list rows for call history, group members, mention
 * candidates, reaction chips and reaction details. Most display text is computed from the wrapped
 * DTO on each read, in Russian. Only the generated avatar, date-header flag, online flag and
 * presence text raise change notifications, and they are set from outside after construction.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class CallHistoryItem : ObservableObject
{
    /// <summary>
    /// The toolkit generates an Avatar property that raises PropertyChanged; it stays null until a
    /// caller assigns an image.
    /// </summary>
    [ObservableProperty]
    private BitmapImage? avatar;

    /// <summary>
    /// Not computed here; whoever fills the list sets this to mark rows that begin a new day group.
    /// </summary>
    [ObservableProperty]
    private bool showDateHeader;

    public CallHistoryItem(CallHistoryDto call)
    {
        Call = call;
    }

    public CallHistoryDto Call { get; }

    public Guid Id => Call.Id;

    public Guid OtherUserId => Call.OtherUserId;

    public string OtherDisplayName => Call.OtherDisplayName;

    public bool IsVideo => string.Equals(Call.Type, "Video", StringComparison.OrdinalIgnoreCase);

    public bool IsOutgoing => string.Equals(Call.Direction, "Outgoing", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only incoming calls count as missed; an outgoing call with status Missed gives false.
    /// </summary>
    public bool IsMissed => string.Equals(Call.Status, "Missed", StringComparison.OrdinalIgnoreCase) && !IsOutgoing;

    public string TypeText => IsVideo ? "Видеозвонок" : "Аудиозвонок";

    public string DirectionText => IsOutgoing ? "Исходящий" : "Входящий";

    public string TimeText
    {
        get
        {
            // Today's calls show only the local time; older calls add day and month but no year.
            var localTime = Call.StartedAt.ToLocalTime();
            return localTime.Date == DateTimeOffset.Now.Date
                ? localTime.ToString("HH:mm")
                : localTime.ToString("dd.MM HH:mm");
        }
    }

    public string FullTimeText => Call.StartedAt.ToLocalTime().ToString("dd.MM.yyyy, HH:mm");

    public string DateHeader
    {
        get
        {
            // Compares local calendar dates with today and yesterday; any other day is formatted
            // as day plus Russian month name, without a year.
            var localTime = Call.StartedAt.ToLocalTime().Date;
            return localTime == DateTime.Today
                ? "Сегодня"
                : localTime == DateTime.Today.AddDays(-1)
                    ? "Вчера"
                    : Call.StartedAt.ToLocalTime().ToString("d MMMM", new System.Globalization.CultureInfo("ru-RU"));
        }
    }

    public string DetailText
    {
        get
        {
            // Unlike the Is* properties, this match is case-sensitive, so other casings fall to
            // the default. A Completed call with no duration also falls to the default and shows
            // only the direction. Example: Completed, Outgoing, 75 seconds gives "Исходящий ·
            // 1:15".
            return Call.Status switch
            {
                "Completed" when Call.DurationSeconds is { } duration => $"{DirectionText} · {FormatDuration(duration)}",
                "Missed" => IsOutgoing ? "Без ответа" : "Пропущенный",
                "Rejected" => IsOutgoing ? "Отклонён" : "Вы отклонили",
                "Ringing" => IsOutgoing ? "Без ответа" : "Пропущенный",
                "Connected" => "В процессе",
                _ => DirectionText
            };
        }
    }

    private static string FormatDuration(int seconds)
    {
        // Negative input is clamped to zero; from one hour up hours are shown, e.g. 3725 seconds
        // gives "1:02:05".
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return span.ToString(seconds >= 3600 ? @"h\:mm\:ss" : @"m\:ss");
    }
}

/// <summary>
/// Immutable value with record equality over all three fields.
/// </summary>
public sealed record PersonalReplyDraft(Guid SourceMessageId, string SenderDisplayName, string PreviewText);

public partial class GroupMemberItem : ObservableObject
{
    [ObservableProperty]
    private BitmapImage? avatar;

    [ObservableProperty]
    private bool isOnline;

    [ObservableProperty]
    private string presenceText = "";

    public GroupMemberItem(
        UserDto user,
        bool isCreator,
        bool isCurrentUser,
        bool isAdmin,
        bool canSendMessages)
    {
        User = user;
        IsCreator = isCreator;
        IsCurrentUser = isCurrentUser;
        IsAdmin = isAdmin;
        CanSendMessages = canSendMessages;
    }

    public UserDto User { get; }

    public Guid Id => User.Id;

    public string DisplayName => User.DisplayName;

    public string Department => User.Department;

    public bool IsCreator { get; }

    public bool IsCurrentUser { get; }

    public bool IsAdmin { get; }

    public bool CanSendMessages { get; }

    public string RoleText
    {
        get
        {
            // Checks run in priority order: admin beats read-only, and read-only beats the "Вы"
            // label, so an admin current user shows "Администратор". IsCreator is not consulted.
            if (IsAdmin)
            {
                return "Администратор";
            }

            if (!CanSendMessages)
            {
                return "Только чтение";
            }

            return IsCurrentUser ? "Вы" : "Участник";
        }
    }
}

public partial class MentionCandidateItem : ObservableObject
{
    [ObservableProperty]
    private BitmapImage? avatar;

    public MentionCandidateItem(UserDto user)
    {
        User = user;
    }

    public UserDto User { get; }

    public Guid Id => User.Id;

    public string DisplayName => User.DisplayName;

    /// <summary>
    /// Blank or null names give "?"; otherwise the first non-space character is uppercased with
    /// invariant rules.
    /// </summary>
    public string Initial =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? "?"
            : DisplayName.Trim()[0].ToString().ToUpperInvariant();
}

/// <summary>
/// Snapshot of one reaction: values are copied once and raise no change notifications, so an
/// updated count needs a new item.
/// </summary>
public sealed class ReactionListItem
{
    public ReactionListItem(Guid messageId, ReactionDto reaction)
    {
        MessageId = messageId;
        Emoji = reaction.Emoji;
        Count = reaction.Count;
        IsMine = reaction.IsMine;
    }

    public Guid MessageId { get; }

    public string Emoji { get; }

    public int Count { get; }

    public bool IsMine { get; }

    /// <summary>
    /// True from a count of 2 upward.
    /// </summary>
    public bool HasMultiple => Count > 1;
}

public partial class ReactionDetailListItem : ObservableObject
{
    private readonly ReactionDetailDto reaction;

    [ObservableProperty]
    private BitmapImage? avatar;

    public ReactionDetailListItem(ReactionDetailDto reaction)
    {
        this.reaction = reaction;
    }

    public Guid UserId => reaction.UserId;

    public string DisplayName => reaction.DisplayName;

    public string Emoji => reaction.Emoji;

    /// <summary>
    /// Converted to local time on every read; TimeText below always includes the year.
    /// </summary>
    public DateTimeOffset CreatedAt => reaction.CreatedAt.ToLocalTime();

    public string TimeText => CreatedAt.ToString("dd.MM.yyyy HH:mm");

    public string Initial =>
        string.IsNullOrWhiteSpace(DisplayName)
            ? "?"
            : DisplayName.Trim()[0].ToString().ToUpperInvariant();
}
