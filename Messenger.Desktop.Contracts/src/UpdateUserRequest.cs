/*
 * Carries editable profile fields for an existing user, without login or password, defaulting to a
 * Person account.
 */
namespace Messenger.Desktop.Contracts;

public sealed record UpdateUserRequest(
    string DisplayName,
    string Department,
    string Position,
    string Role,
    string? LastName = null,
    string? FirstName = null,
    string? MiddleName = null,
    string AccountType = "Person",
    string? ServiceName = null);
