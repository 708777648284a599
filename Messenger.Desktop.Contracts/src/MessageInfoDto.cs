namespace Messenger.Desktop.Contracts;

/// <summary>One recipient's delivery/read timestamps for a message.</summary>
public sealed record MessageReceiptDetailDto(
    Guid UserId,
    string DisplayName,
    bool HasAvatar,
    DateTimeOffset? DeliveredAt,
    DateTimeOffset? ReadAt);

/// <summary>
/// "Message info" panel payload: the message's send timestamp plus a per-recipient
/// delivered/read breakdown.
/// </summary>
public sealed record MessageInfoDto(
    Guid MessageId,
    Guid ChatId,
    DateTimeOffset SentAt,
    IReadOnlyList<MessageReceiptDetailDto> Recipients);
