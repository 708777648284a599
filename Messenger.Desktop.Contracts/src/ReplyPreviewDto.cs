namespace Messenger.Desktop.Contracts;

/// <summary>
/// Lightweight summary of the message a given message is replying to. `IsDeleted` marks a target
/// that was deleted.
/// </summary>
public sealed record ReplyPreviewDto(
    Guid MessageId,
    string SenderDisplayName,
    string Text,
    string MessageType,
    string AttachmentName,
    bool IsDeleted);
