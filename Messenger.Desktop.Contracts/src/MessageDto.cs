/*
 * Immutable message record for System.Text.Json, whose JSON name attribute maps Id to and from a
 * messageId property.
 */
using System.Text.Json.Serialization;

namespace Messenger.Desktop.Contracts;

/// <summary>
/// Parameters from MessageType onward have defaults and may be omitted, leaving Mentions and
/// Reactions null, while Attachments must always be passed.
/// </summary>
public sealed record MessageDto(
    [property: JsonPropertyName("messageId")] Guid Id,
    Guid ChatId,
    Guid SenderId,
    string SenderDisplayName,
    string Text,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UpdatedAt,
    string Status,
    Guid? ReplyToMessageId,
    IReadOnlyList<AttachmentDto> Attachments,
    string? MessageType = null,
    string? ForwardedFromSenderName = null,
    Guid? ForwardedFromMessageId = null,
    bool IsDeleted = false,
    DateTimeOffset? DeletedAt = null,
    bool IsFavorite = false,
    ReplyPreviewDto? ReplyTo = null,
    IReadOnlyList<MentionDto>? Mentions = null,
    IReadOnlyList<ReactionDto>? Reactions = null
);
