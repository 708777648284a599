/*
 * Immutable positional records carrying group settings, a member's admin and send flags, user IDs
 * to add, and a chat's avatar update time.
 */
namespace Messenger.Desktop.Contracts;

public sealed record UpdateGroupSettingsRequest(
    bool OnlyAdminsCanSend);

public sealed record UpdateGroupMemberPermissionsRequest(
    bool IsAdmin,
    bool CanSendMessages);

public sealed record AddGroupMembersRequest(
    IReadOnlyList<Guid> UserIds);

public sealed record GroupAvatarChangedEvent(
    Guid ChatId,
    DateTimeOffset? AvatarUpdatedAt);
