namespace Messenger.Desktop;

/// <summary>
/// Where a chat's message list stood when the user left it: at the tail, or at an anchor message
/// with its top relative to the viewport, plus the raw offset as a fallback.
/// </summary>
internal sealed record ChatViewport(bool AtTail, Guid? Anchor, double Top, double Offset);
