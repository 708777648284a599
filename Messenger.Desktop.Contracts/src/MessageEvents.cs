/*
 * Immutable event records for created, changed, reaction, deleted, receipt and presence updates;
 * created and changed carry a whole MessageDto, while the others carry only ids and the changed
 * values.
 */
namespace Messenger.Desktop.Contracts;

public sealed record MessageCreatedEvent(MessageDto Message);
public sealed record MessageChangedEvent(MessageDto Message);
public sealed record MessageReactionsChangedEvent(Guid ChatId, Guid MessageId, IReadOnlyList<ReactionDto> Reactions);
public sealed record MessageDeletedEvent(Guid ChatId, Guid MessageId);
public sealed record MessageReceiptEvent(Guid ChatId, Guid MessageId, Guid UserId, DateTimeOffset At);
/// <summary>
/// Delivered and read events share one receipt shape and differ only by their wrapper type.
/// </summary>
public sealed record MessageDeliveredEvent(MessageReceiptEvent Receipt);
public sealed record MessageReadEvent(MessageReceiptEvent Receipt);
public sealed record PresenceChangedEvent(Guid UserId, bool IsOnline, DateTimeOffset? LastSeenAt);
