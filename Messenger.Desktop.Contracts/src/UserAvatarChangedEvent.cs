/*
 * Event record naming a user whose avatar changed; AvatarUpdatedAt may be null.
 */
namespace Messenger.Desktop.Contracts;

public sealed record UserAvatarChangedEvent(
    Guid UserId,
    DateTimeOffset? AvatarUpdatedAt);
