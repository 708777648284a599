/*
 * Immutable positional records for call invites, accept, reject and end notices, signaling
 * messages and call-history rows; as records they compare by value across all their fields.
 */
namespace Messenger.Desktop.Contracts;

public sealed record CallInviteEvent(
    Guid CallId,
    Guid CallerId,
    string CallerDisplayName,
    bool IsVideo
);

public sealed record CallAcceptedEvent(Guid CallId, Guid UserId);

/// <summary>
/// Reason defaults to null, so it can be left out.
/// </summary>
public sealed record CallRejectedEvent(Guid CallId, Guid UserId, string? Reason = null);

public sealed record CallEndedEvent(Guid CallId, Guid UserId);

public sealed record CallSignalEvent(
    Guid CallId,
    Guid SenderId,
    string Kind,
    string Payload
);

public sealed record CallHistoryChangedEvent(Guid CallId);

/// <summary>
/// AcceptedAt, EndedAt and DurationSeconds are nullable and may be absent, while Direction, Type
/// and Status are plain strings rather than enums.
/// </summary>
public sealed record CallHistoryDto(
    Guid Id,
    Guid OtherUserId,
    string OtherDisplayName,
    bool OtherHasAvatar,
    string Direction,
    string Type,
    string Status,
    DateTimeOffset StartedAt,
    DateTimeOffset? AcceptedAt,
    DateTimeOffset? EndedAt,
    int? DurationSeconds
);
