/*
 * Wraps message, receipt and forward-target data in observable view models for the WPF chat UI.
 * MessageListItem builds its attachment and reaction collections from the message in the
 * constructor and derives display text and status marks from the message. It then takes receipt,
 * reply-preview and reaction updates through its public methods, raising change notifications for
 * the computed properties that depend on them. MessageReceiptListItem turns one per-user receipt
 * into status text, time and colour. ForwardChatTargetItem represents either an existing chat or a
 * user as a selectable forward destination, keyed by SelectionKey.
 */
using System.Collections.ObjectModel;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MessageListItem : ObservableObject
{
    /// <summary>
    /// An explicit replyTo overrides the preview embedded in the message. Null attachment or
    /// reaction lists become empty collections, and reactions with a count of zero or less are
    /// dropped, so HasReactions counts only visible ones.
    /// </summary>
    public MessageListItem(MessageDto message, bool isOwn, ReplyPreviewDto? replyTo = null)
    {
        Message = message;
        IsOwn = isOwn;
        _replyTo = replyTo ?? message.ReplyTo;
        Attachments = new ObservableCollection<AttachmentListItem>(
            (message.Attachments ?? Array.Empty<AttachmentDto>()).Select(x => new AttachmentListItem(x)));
        Reactions = new ObservableCollection<ReactionListItem>(
            (message.Reactions ?? Array.Empty<ReactionDto>())
            .Where(x => x.Count > 0)
            .Select(x => new ReactionListItem(message.Id, x)));
        isFavorite = message.IsFavorite;
        // Status marks appear only on own messages. Read and Delivered (case-insensitive) both
        // give the double mark, and any other status, including null, gives a single one; only the
        // colour on the next line tells read apart.
        statusText = !isOwn ? "" : string.Equals(message.Status, "Read", StringComparison.OrdinalIgnoreCase) ? "✓✓" : string.Equals(message.Status, "Delivered", StringComparison.OrdinalIgnoreCase) ? "✓✓" : "✓";
        statusColor = string.Equals(message.Status, "Read", StringComparison.OrdinalIgnoreCase) ? "#1D9BF0" : "#69786F";
        dateSeparatorText = "";
        showSenderName = !isOwn;
        bubbleMargin = new System.Windows.Thickness(6, 3, 6, 3);
    }

    [ObservableProperty] private int conferenceParticipantCount;
    /// <summary>
    /// Computed from LinkPreview, so OnLinkPreviewChanged raises its notification by hand.
    /// </summary>
    public bool HasLinkPreview => LinkPreview is not null;
    [ObservableProperty] private LinkPreviewDto? linkPreview;
    /// <summary>
    /// A plain field rather than an observable property, so UpdateReplyPreview must raise
    /// notifications for every reply-derived property itself.
    /// </summary>
    private ReplyPreviewDto? _replyTo;
    [ObservableProperty] private bool isFavorite;
    [ObservableProperty] private string statusText;
    [ObservableProperty] private string statusColor;
    [ObservableProperty] private bool showDateSeparator;
    [ObservableProperty] private string dateSeparatorText;
    [ObservableProperty] private bool showUnreadSeparator;
    [ObservableProperty] private bool showSenderName;
    [ObservableProperty] private bool showBubbleTail;
    [ObservableProperty] private bool isReplyTargetHighlighted;
    [ObservableProperty] private System.Windows.Thickness bubbleMargin;

    partial void OnLinkPreviewChanged(LinkPreviewDto? value)
    {
        OnPropertyChanged(nameof(HasLinkPreview));
    }

    /// <summary>
    /// StatusFirstMark and HasSecondStatusMark are derived from StatusText, so their bindings need
    /// a refresh whenever it changes, including through ApplyReceipt.
    /// </summary>
    partial void OnStatusTextChanged(string value)
    {
        OnPropertyChanged(nameof(StatusFirstMark));
        OnPropertyChanged(nameof(HasSecondStatusMark));
    }

    public MessageDto Message { get; }
    public bool IsOwn { get; }
    public bool IsSystem => string.Equals(Message.MessageType, "System", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Conference invitations are recognised only by a fixed phrase in the system message text; any
    /// other system message counts as plain.
    /// </summary>
    public bool IsConferenceInvitation => IsSystem && Text.Contains("начал видеоконференцию", StringComparison.OrdinalIgnoreCase);
    public bool IsPlainSystem => IsSystem && !IsConferenceInvitation;
    public bool IsDeleted => Message.IsDeleted;
    public Guid Id => Message.Id;
    public Guid ChatId => Message.ChatId;
    /// <summary>
    /// Deleted messages show a fixed placeholder. Otherwise both marker substrings are removed with
    /// ordinal matching, for example "call.vcs-start" displays as "call".
    /// </summary>
    public string Text
        => Message.IsDeleted
            ? "Сообщение удалено"
            : (Message.Text ?? string.Empty).Replace("\u2063vcs-start", string.Empty, StringComparison.Ordinal).Replace(".vcs-start", string.Empty, StringComparison.Ordinal);
    public IReadOnlyList<MentionDto> Mentions => Message.Mentions ?? Array.Empty<MentionDto>();
    public string SenderDisplayName => Message.SenderDisplayName;
    public Guid? ReplyToMessageId => Message.ReplyToMessageId;
    public ReplyPreviewDto? ReplyTo => _replyTo;
    public string ReplySenderDisplayName => ReplyTo?.SenderDisplayName ?? "Сообщение";
    /// <summary>
    /// Falls back in order: the deleted placeholder; then, for blank text, a voice label if the
    /// type is Voice, else a photo or file label from the attachment name. Otherwise it shows the
    /// reply text. With no ReplyTo at all, the chain reaches AttachmentLabel(null) and yields the
    /// generic message label.
    /// </summary>
    public string ReplyPreviewText
        => ReplyTo?.IsDeleted ?? false
            ? "Сообщение удалено"
            : string.IsNullOrWhiteSpace(ReplyTo?.Text)
                ? string.Equals(ReplyTo?.MessageType, "Voice", StringComparison.OrdinalIgnoreCase)
                    ? "Голосовое сообщение"
                    : AttachmentLabel(ReplyTo?.AttachmentName)
                : ReplyTo!.Text!;
    /// <summary>
    /// Same fallback as ReplyPreviewText, but built from this message itself, and any audio
    /// attachment also counts as voice. It reads Message.Text directly, not the cleaned Text
    /// property.
    /// </summary>
    public string ReplySelectionPreviewText
        => IsDeleted
            ? "Сообщение удалено"
            : string.IsNullOrWhiteSpace(Message.Text)
                ? Attachments.Any(x => x.IsAudio) || string.Equals(Message.MessageType, "Voice", StringComparison.OrdinalIgnoreCase)
                    ? "Голосовое сообщение"
                    : AttachmentLabel(Attachments.FirstOrDefault()?.FileName)
                : Message.Text!;
    public bool IsForwarded => !string.IsNullOrWhiteSpace(Message.ForwardedFromSenderName);
    public string ForwardedLabel => IsForwarded ? "Пересланное сообщение" : "";
    public string ForwardedSourceName => Message.ForwardedFromSenderName ?? "";
    /// <summary>
    /// Converted to local time on every read.
    /// </summary>
    public DateTimeOffset CreatedAt => Message.CreatedAt.ToLocalTime();
    public ObservableCollection<AttachmentListItem> Attachments { get; }
    public ObservableCollection<ReactionListItem> Reactions { get; }
    public bool HasReactions => Reactions.Count > 0;
    public int TotalReactionCount => Reactions.Sum(x => x.Count);
    /// <summary>
    /// True when any single reaction has a count above one.
    /// </summary>
    public bool HasDuplicateReactions => Reactions.Any(x => x.Count > 1);
    public string StatusFirstMark => IsOwn ? "✓" : "";
    public bool HasSecondStatusMark => IsOwn && string.Equals(StatusText, "✓✓", StringComparison.Ordinal);

    /// <summary>
    /// Status only moves forward. A delivery receipt that arrives after the message already shows
    /// the read colour returns early, so read is never downgraded. Either receipt sets the double
    /// mark, and a read receipt also switches to the read colour.
    /// </summary>
    public void ApplyReceipt(bool read)
    {
        if (!read && StatusColor == "#1D9BF0")
        {
            return;
        }
        StatusText = "✓✓";
        StatusColor = read ? "#1D9BF0" : "#69786F";
    }

    /// <summary>
    /// The extension check ignores case, so "IMG.JPG" gets the photo label. Names with another
    /// extension or none get the file label, and a blank name gets the generic message label.
    /// </summary>
    private static string AttachmentLabel(string? fileName)
        => string.IsNullOrWhiteSpace(fileName)
            ? "Сообщение"
            : new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp" }.Contains(Path.GetExtension(fileName), StringComparer.OrdinalIgnoreCase)
                ? "Фото: " + fileName
                : "Файл: " + fileName;

    /// <summary>
    /// Rebuilds the reply preview from the original message's current state. A forwarded original
    /// is attributed to its forward source. Any audio attachment marks the preview type as Voice,
    /// so ReplyPreviewText shows the voice label.
    /// </summary>
    public void UpdateReplyPreview(MessageListItem original)
    {
        _replyTo = new ReplyPreviewDto(
            original.Id,
            original.IsForwarded ? original.ForwardedSourceName : original.SenderDisplayName ?? "",
            original.Message.Text,
            original.Attachments.Any(x => x.IsAudio) ? "Voice" : original.Message.MessageType ?? "Text",
            original.Attachments.FirstOrDefault()?.FileName,
            original.IsDeleted);
        OnPropertyChanged(nameof(ReplyTo));
        OnPropertyChanged(nameof(ReplySenderDisplayName));
        OnPropertyChanged(nameof(ReplyPreviewText));
    }

    /// <summary>
    /// Replaces the whole reaction set instead of merging it, filtering out zero-count entries as
    /// the constructor does. The three aggregate properties are notified by hand because changes to
    /// the collection don't raise them.
    /// </summary>
    public void ApplyReactions(IReadOnlyList<ReactionDto>? reactions)
    {
        Reactions.Clear();
        foreach (var reaction in (reactions ?? Array.Empty<ReactionDto>()).Where(x => x.Count > 0))
        {
            Reactions.Add(new ReactionListItem(Id, reaction));
        }

        OnPropertyChanged(nameof(HasReactions));
        OnPropertyChanged(nameof(TotalReactionCount));
        OnPropertyChanged(nameof(HasDuplicateReactions));
    }
}

public partial class MessageReceiptListItem : ObservableObject
{
    private readonly MessageReceiptDetailDto _receipt;
    public MessageReceiptListItem(MessageReceiptDetailDto receipt) { _receipt = receipt; }
    public Guid UserId => _receipt.UserId;
    public string DisplayName => _receipt.DisplayName;
    /// <summary>
    /// First character of the trimmed name, upper-cased; a null or blank name gives a question
    /// mark.
    /// </summary>
    public string Initial => string.IsNullOrWhiteSpace(_receipt.DisplayName) ? "?" : _receipt.DisplayName.Trim()[0].ToString().ToUpperInvariant();
    /// <summary>
    /// Read takes precedence over delivered, and with neither timestamp the receipt counts as
    /// pending.
    /// </summary>
    public string StatusText => _receipt.ReadAt.HasValue ? "Прочитано" : _receipt.DeliveredAt.HasValue ? "Доставлено" : "Ожидает доставки";
    /// <summary>
    /// Shows the local-time timestamp that matches StatusText's precedence, and is empty while the
    /// receipt is pending.
    /// </summary>
    public string TimeText
    {
        get
        {
            if (_receipt.ReadAt.HasValue)
            {
                return _receipt.ReadAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            }

            if (_receipt.DeliveredAt.HasValue)
            {
                return _receipt.DeliveredAt.Value.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
            }

            return "";
        }
    }
    public string StatusColor => _receipt.ReadAt.HasValue ? "#1D9BF0" : _receipt.DeliveredAt.HasValue ? "#69786F" : "#8C9A91";
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? avatar;
}

public partial class ForwardChatTargetItem : ObservableObject
{
    /// <summary>
    /// Chat-based target: UserId stays null, so SelectionKey uses the chat id.
    /// </summary>
    public ForwardChatTargetItem(ChatListItem chat)
    {
        ExistingChat = chat;
        ChatId = chat.Id;
        Title = chat.Title;
        Subtitle = chat.IsGroup ? "Группа" : "Личный чат";
        Avatar = chat.Avatar;
    }

    /// <summary>
    /// User-based target: ChatId and ExistingChat stay null, and SelectionKey falls back to the
    /// user id. A blank department shows the generic employee label.
    /// </summary>
    public ForwardChatTargetItem(UserDto user)
    {
        UserId = user.Id;
        Title = user.DisplayName;
        Subtitle = string.IsNullOrWhiteSpace(user.Department) ? "Сотрудник" : user.Department;
    }

    /// <summary>The chat list entry this target was made from; null for a person without a chat yet.</summary>
    public ChatListItem? ExistingChat { get; }
    public Guid? ChatId { get; }
    public Guid? UserId { get; }
    /// <summary>
    /// Prefers the chat id and otherwise uses the user id, so chat and user targets share one key
    /// space.
    /// </summary>
    public Guid SelectionKey => ChatId ?? UserId!.Value;
    public string Title { get; }
    public string Subtitle { get; }
    public string Initial => string.IsNullOrWhiteSpace(Title) ? "?" : Title.Trim()[0].ToString().ToUpperInvariant();
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? avatar;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isVisible = true;
}
