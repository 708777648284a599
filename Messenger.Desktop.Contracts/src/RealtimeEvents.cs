/*
 * Defines immutable payload records for realtime notifications about presence, chats, user state
 * and user deletion.
 */
namespace Messenger.Desktop.Contracts;

public sealed record PresenceSnapshotEvent(IReadOnlyList<Guid> OnlineUserIds);

public sealed record ChatCreatedEvent(ChatDto Chat);

/// <summary>
/// Both name fields default to null when the sender omits them.
/// </summary>
public sealed record ChatRemovedEvent(Guid ChatId, string? ChatName = null, string? RemovedByDisplayName = null);

public sealed record UserStateEvent(Guid UserId, string? Reason = null);

public sealed record UserDeletedEvent(Guid UserId, DateTimeOffset DeletedAt);
