/*
 * Immutable page records for admin user listings, message history and chat sync batches.
 */
namespace Messenger.Desktop.Contracts;

public sealed record AdminUsersPage(
    IReadOnlyList<UserDto> Items,
    int Page,
    int PageSize,
    int TotalCount,
    int FilteredCount);

public sealed record MessagePage(
    IReadOnlyList<MessageDto> Items,
    bool HasMore);

/// <summary>
/// ClearedAt is optional and defaults to null, so constructors may leave it out.
/// </summary>
public sealed record ChatSyncPage(
    string Cursor,
    bool Reset,
    bool HasMore,
    bool HasOlder,
    IReadOnlyList<MessageDto> Messages,
    IReadOnlyList<Guid> DeletedIds,
    DateTimeOffset? ClearedAt = null);
