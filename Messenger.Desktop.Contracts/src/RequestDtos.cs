/*
 * Positional records holding the fields for login, token refresh, password change and own-profile
 * updates, compared by value with init-only properties.
 */
namespace Messenger.Desktop.Contracts;

public sealed record LoginRequest(string Login, string Password, string DeviceName);

public sealed record RefreshRequest(string RefreshToken, string DeviceName);

public sealed record ChangePasswordRequest(string CurrentPassword, string NewPassword);

public sealed record UpdateOwnProfileRequest(string LastName, string FirstName, string MiddleName, string Phone, string About);
