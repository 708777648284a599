/*
 * Request record whose MustChangePassword flag defaults to true when it is omitted.
 */
namespace Messenger.Desktop.Contracts;

public sealed record ResetPasswordRequest(
    string TemporaryPassword,
    bool MustChangePassword = true);
