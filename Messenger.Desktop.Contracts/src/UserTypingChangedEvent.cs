/*
 * Event record for one user's typing state in a chat; Activity defaults to null.
 */
namespace Messenger.Desktop.Contracts;

public sealed record UserTypingChangedEvent(
    Guid ChatId,
    Guid UserId,
    string DisplayName,
    bool IsTyping,
    string? Activity = null);
