/*
 * Wraps a chat record as a sidebar row for WPF binding. The constructor seeds the observable
 * fields from the record. Each generated setter then raises change notifications for the computed
 * display properties that read that field. The sidebar line is chosen by priority: an unread
 * mention shows a fixed notice, typing text replaces the preview, and otherwise the preview is
 * stripped of voice emoji and squeezed to one line of at most 160 characters. The delivery ticks,
 * presence dot and time label are also computed on read, so only the base fields ever need
 * setting.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;
using System.Windows.Media.Imaging;

namespace Messenger.Desktop.ViewModels;

public partial class ChatListItem : ObservableObject
{
    /// <summary>
    /// Cap on the compacted sidebar line, counting the trailing ellipsis: a 200-character preview
    /// becomes its first 159 characters plus "…", 160 in total.
    /// </summary>
    private const int SidebarPreviewMaxLength = 160;

    public ChatListItem(ChatDto chat, string title)
    {
        Chat = chat;
        Title = title;
        // These writes go to the backing fields, so no change notifications fire during
        // construction.
        updatedAt = chat.UpdatedAt.ToLocalTime();
        // A null last-message text becomes empty, so the string helpers below never receive null.
        lastMessagePreview = chat.LastMessageText ?? "";
        presenceText = "не в сети";
        // These fields start empty, so the IsNullOrWhiteSpace checks treat them as absent until
        // they are set.
        typingText = "";
        lastMessageStatus = "";
        sidebarAttachmentGlyph = "";
    }

    public ChatDto Chat { get; }

    public string Title { get; }

    public Guid Id => Chat.Id;

    /// <summary>
    /// The chat type is compared case-insensitively, so "private" also matches. A type that is
    /// neither value leaves both flags false.
    /// </summary>
    public bool IsPrivate => string.Equals(Chat.Type, "Private", StringComparison.OrdinalIgnoreCase);

    public bool IsGroup => string.Equals(Chat.Type, "Group", StringComparison.OrdinalIgnoreCase);

    public bool IsCurrentUserMember => Chat.IsCurrentUserMember;

    public DateTimeOffset? LastMessageAt => Chat.LastMessageAt;

    public string SidebarUpdatedAtText
    {
        get
        {
            // Compares calendar dates with local today. The same day shows the time as 14:05, the
            // previous day shows a fixed word, another year shows day.month.two-digit year, and
            // otherwise the label is day.month.
            var localDateTime = UpdatedAt.ToLocalTime();
            var currentTime = DateTime.Today;
            if (localDateTime.Date == currentTime)
            {
                return localDateTime.ToString("HH:mm");
            }

            // A date after today matches neither branch and falls through to the year or day.month
            // format.
            if (localDateTime.Date == currentTime.AddDays(-1))
            {
                return "Вчера";
            }

            if (localDateTime.Year != currentTime.Year)
            {
                return localDateTime.ToString("dd.MM.yy");
            }

            return localDateTime.ToString("dd.MM");
        }
    }

    /// <summary>
    /// Typing text takes precedence over presence text while IsTyping is set.
    /// </summary>
    public string StatusText => IsTyping
        ? TypingText
        : PresenceText;

    public bool ShowPresenceIndicator => IsPrivate && !IsTyping;

    public string PresenceIndicatorColor => IsOnline
        ? "#25D366"
        : "#B2BFB5";

    /// <summary>
    /// Generated hook that runs after each UpdatedAt change and raises the notification for the
    /// time label derived from it.
    /// </summary>
    partial void OnUpdatedAtChanged(DateTimeOffset value)
    {
        OnPropertyChanged(nameof(SidebarUpdatedAtText));
    }

    [ObservableProperty]
    private DateTimeOffset updatedAt;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarText))]
    [NotifyPropertyChangedFor(nameof(HasVoiceMessagePreview))]
    [NotifyPropertyChangedFor(nameof(ShowSidebarDeliveryStatus))]
    private string lastMessagePreview;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMentionIndicator))]
    [NotifyPropertyChangedFor(nameof(SidebarText))]
    [NotifyPropertyChangedFor(nameof(HasSidebarAttachmentGlyph))]
    private int unreadCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowMentionIndicator))]
    [NotifyPropertyChangedFor(nameof(SidebarText))]
    [NotifyPropertyChangedFor(nameof(HasSidebarAttachmentGlyph))]
    private bool hasUnreadMention;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PresenceIndicatorColor))]
    private bool isOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string presenceText;

    [ObservableProperty]
    private BitmapImage? avatar;

    [ObservableProperty]
    private bool isDeleted;

    /// <summary>
    /// IsTyping feeds most of the derived sidebar properties. A new derived property that reads it
    /// needs another attribute here, or its bindings go stale.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(ShowPresenceIndicator))]
    [NotifyPropertyChangedFor(nameof(SidebarText))]
    [NotifyPropertyChangedFor(nameof(HasVoiceMessagePreview))]
    [NotifyPropertyChangedFor(nameof(ShowSidebarDeliveryStatus))]
    [NotifyPropertyChangedFor(nameof(HasSidebarAttachmentGlyph))]
    private bool isTyping;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    [NotifyPropertyChangedFor(nameof(SidebarText))]
    private string typingText;

    [ObservableProperty]
    private Guid? lastMessageId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowSidebarDeliveryStatus))]
    private bool isLastMessageOwn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SidebarDeliveryMarks))]
    [NotifyPropertyChangedFor(nameof(HasSecondSidebarDeliveryMark))]
    [NotifyPropertyChangedFor(nameof(SidebarDeliveryColor))]
    private string lastMessageStatus;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSidebarAttachmentGlyph))]
    private string sidebarAttachmentGlyph;

    private string SidebarSourceText => IsTyping
        ? TypingText
        : LastMessagePreview;

    /// <summary>
    /// A voice message is recognised only by the marker phrase inside the preview, and never while
    /// typing.
    /// </summary>
    public bool HasVoiceMessagePreview => !IsTyping
        && !string.IsNullOrWhiteSpace(LastMessagePreview)
        && LastMessagePreview.Contains("Голосовое сообщение", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// With HasUnreadMention true but UnreadCount 0, the mention notice is not shown and the
    /// compacted preview appears instead.
    /// </summary>
    public string SidebarText => ShowMentionIndicator
        && !IsTyping
            ? "Вас упомянули"
            : CompactSidebarText(RemoveVoiceEmoji(SidebarSourceText));

    /// <summary>
    /// The glyph is hidden whenever the mention notice or typing text occupies the line.
    /// </summary>
    public bool HasSidebarAttachmentGlyph => !ShowMentionIndicator
        && !IsTyping
        && !string.IsNullOrWhiteSpace(SidebarAttachmentGlyph);

    /// <summary>
    /// The mention flag alone is not enough. Once UnreadCount reaches zero the indicator hides,
    /// even if the flag stays set.
    /// </summary>
    public bool ShowMentionIndicator => HasUnreadMention
        && UnreadCount > 0;

    /// <summary>
    /// A blank preview shows no tick, even when the last message is the user's own.
    /// </summary>
    public bool ShowSidebarDeliveryStatus => !IsTyping
        && IsLastMessageOwn
        && !string.IsNullOrWhiteSpace(LastMessagePreview);

    /// <summary>
    /// The first tick is constant. The second appears separately, only for Delivered or Read.
    /// </summary>
    public string SidebarDeliveryMarks => "✓";

    public bool HasSecondSidebarDeliveryMark => string.Equals(LastMessageStatus, "Read", StringComparison.OrdinalIgnoreCase)
        || string.Equals(LastMessageStatus, "Delivered", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only Read changes the tick colour; Delivered keeps the default colour.
    /// </summary>
    public string SidebarDeliveryColor => string.Equals(LastMessageStatus, "Read", StringComparison.OrdinalIgnoreCase)
        ? "#53BDEB"
        : "#69786F";

    /// <summary>
    /// The form with variation selector U+FE0F is replaced before the bare form, so no stray
    /// selector remains. Trimming then drops the leading space left behind.
    /// </summary>
    private static string RemoveVoiceEmoji(string value)
    {
        return value
            .Replace("🎤", "", StringComparison.Ordinal)
            .Replace("🎙\uFE0F", "", StringComparison.Ordinal)
            .Replace("🎙", "", StringComparison.Ordinal)
            .TrimStart();
    }

    /// <summary>
    /// Joins the lines into one, dropping blank lines and trimming each: "Hi\r\n\r\n  there "
    /// becomes "Hi there".
    /// </summary>
    private static string CompactSidebarText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        var normalized = string.Join(
            " ",
            value.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // The slice keeps 159 characters, so the added ellipsis brings the result to exactly the
        // cap.
        return normalized.Length <= SidebarPreviewMaxLength
            ? normalized
            : normalized[..(SidebarPreviewMaxLength - 1)] + "…";
    }
}
