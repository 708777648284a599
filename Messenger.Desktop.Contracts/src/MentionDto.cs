namespace Messenger.Desktop.Contracts;

/// <summary>
/// The `UserId` of a mention within a message body, plus the user's display name.
/// </summary>
public sealed record MentionDto(Guid UserId, string DisplayName);
