/*
 * Immutable record carrying the text fields of a single link preview.
 */
namespace Messenger.Desktop.Contracts;

public sealed record LinkPreviewDto(
    string Url,
    string Host,
    string Title,
    string Description,
    string ImageUrl);
