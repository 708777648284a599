namespace Messenger.Desktop.Contracts;

/// <summary>
/// Aggregated count for a single emoji within a message, plus whether the caller is among those
/// who reacted with it.
/// </summary>
public sealed record ReactionDto(string Emoji, int Count, bool IsMine);
