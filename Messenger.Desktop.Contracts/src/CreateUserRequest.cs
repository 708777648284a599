/*
 * Carries data for creating a user account; by default it is a Person account whose temporary
 * password must be changed.
 */
namespace Messenger.Desktop.Contracts;

public sealed record CreateUserRequest(
    string Login,
    string TemporaryPassword,
    string DisplayName,
    string Department,
    string Position,
    string Role,
    string? LastName = null,
    string? FirstName = null,
    string? MiddleName = null,
    bool MustChangePassword = true,
    string AccountType = "Person",
    string? ServiceName = null);
