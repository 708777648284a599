/*
 * Immutable avatar metadata for one user; sealed record equality compares every field.
 */
namespace Messenger.Desktop.Contracts;

public sealed record AvatarResponse(
    Guid UserId,
    string MimeType,
    long FileSize,
    string Sha256,
    DateTimeOffset UpdatedAt);
