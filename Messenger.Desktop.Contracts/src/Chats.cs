/*
 * Defines immutable records that describe a chat and the request bodies for creating, renaming and
 * transferring ownership of group chats, all serialized with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace Messenger.Desktop.Contracts;

/// <summary>
/// Participants is read from and written to the JSON key "members". Constructor defaults fill any
/// optional field left out of the JSON, so a missing IsCurrentUserMember or CanCurrentUserSend
/// counts as true.
/// </summary>
public sealed record ChatDto(
    Guid Id,
    string Type,
    string Name,
    [property: JsonPropertyName("members")] IReadOnlyList<UserDto> Participants,
    DateTimeOffset UpdatedAt,
    int UnreadCount = 0,
    Guid? CreatedBy = null,
    string? LastMessageText = null,
    string? LastMessageSenderName = null,
    DateTimeOffset? LastMessageAt = null,
    bool HasAvatar = false,
    DateTimeOffset? AvatarUpdatedAt = null,
    bool IsCurrentUserMember = true,
    string? RemovedByDisplayName = null,
    bool OnlyAdminsCanSend = false,
    bool CanCurrentUserSend = true,
    IReadOnlyList<GroupMemberPermissionsDto>? MemberPermissions = null,
    bool LastMessageIsForwarded = false,
    Guid? LastMessageId = null,
    Guid? LastMessageSenderId = null,
    string? LastMessageType = null,
    string? LastMessageAttachmentName = null,
    string? LastMessageAttachmentMimeType = null,
    string? LastMessageStatus = null,
    bool HasUnreadMention = false);

public sealed record CreateGroupChatRequest(string Name, IReadOnlyList<Guid> MemberIds);

public sealed record RenameGroupRequest(string Name);

public sealed record TransferGroupOwnershipRequest(Guid UserId);
