namespace Messenger.Desktop.Contracts;

/// <summary>
/// Everything a client needs to join one conference; ExpiresAt bounds how long Token is usable,
/// so a client must request a new join before then.
/// </summary>
public sealed record VideoConferenceJoinDto(
    string Url,
    string Token,
    string RoomName,
    string ParticipantIdentity,
    string ParticipantName,
    DateTimeOffset ExpiresAt,
    bool IsModerator);

public sealed record ConferenceModerationEvent(
    Guid ChatId,
    string Action);

/// <summary>
/// Count reports how many people are currently in the conference of ChatId.
/// </summary>
public sealed record ConferencePresenceEvent(Guid ChatId, int Count);

public sealed record ConferenceAvailableEvent(Guid ChatId, string Text, int Count);
