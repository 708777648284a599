namespace Messenger.Desktop.Contracts;

/// <summary>
/// Sealed positional record, so instances holding the same user and flags compare equal.
/// </summary>
public sealed record GroupMemberPermissionsDto(
    Guid UserId,
    bool IsAdmin,
    bool CanSendMessages
);

/// <summary>
/// Each token has its own expiry, stored as a DateTimeOffset that keeps its UTC offset.
/// </summary>
public sealed record LoginResponse(
    string AccessToken,
    string RefreshToken,
    DateTimeOffset AccessTokenExpiresAt,
    DateTimeOffset RefreshTokenExpiresAt,
    bool MustChangePassword,
    UserDto User
);
