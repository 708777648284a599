namespace Messenger.Desktop.Contracts;

/// <summary>One individual reaction: who added this emoji and when.</summary>
public sealed record ReactionDetailDto(
    Guid UserId,
    string DisplayName,
    bool HasAvatar,
    string Emoji,
    DateTimeOffset CreatedAt);
