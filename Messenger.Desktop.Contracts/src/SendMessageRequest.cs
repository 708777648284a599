/*
 * Carries optional message text, the replied-to message ID and mentioned user IDs.
 */
namespace Messenger.Desktop.Contracts;

public sealed record SendMessageRequest(
    string? Text,
    Guid? ReplyToMessageId,
    IReadOnlyList<Guid>? MentionedUserIds = null);
