namespace Messenger.Desktop.Contracts;

/// <summary>
/// Asks to add the emoji for the caller on the target message if they hadn't reacted with it, or
/// to remove it if they had.
/// </summary>
public sealed record ToggleReactionRequest(string Emoji);
