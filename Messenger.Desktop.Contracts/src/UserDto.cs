/*
 * Immutable user record: only the first nine positional values must be supplied, and every later
 * parameter has a default.
 */
namespace Messenger.Desktop.Contracts;

/// <summary>
/// When trailing arguments are omitted, HasAvatar, IsDeleted and IsLocked are false, AccountType is
/// "Person", and the remaining optional fields are null.
/// </summary>
public sealed record UserDto(
    Guid Id,
    string Login,
    string DisplayName,
    string? Department,
    string? Position,
    string Role,
    bool IsActive,
    bool MustChangePassword,
    DateTimeOffset? LastSeenAt,
    bool HasAvatar = false,
    DateTimeOffset? AvatarUpdatedAt = null,
    bool IsDeleted = false,
    DateTimeOffset? DeletedAt = null,
    string? LastName = null,
    string? FirstName = null,
    string? MiddleName = null,
    string? Phone = null,
    string? About = null,
    bool IsLocked = false,
    string AccountType = "Person",
    string? ServiceName = null);
