/*
 * Describes an attachment, mapping FileName, Size and ContentType to the JSON names originalName,
 * fileSize and mimeType, and classifies it as an image or audio.
 */
using System.Text.Json.Serialization;

namespace Messenger.Desktop.Contracts;

public sealed record AttachmentDto(
    Guid Id,
    [property: JsonPropertyName("originalName")] string FileName,
    [property: JsonPropertyName("fileSize")] long Size,
    [property: JsonPropertyName("mimeType")] string ContentType)
{
    /// <summary>
    /// A null or non-image MIME type falls back to a case-insensitive extension check, so
    /// "photo.JPG" counts as an image.
    /// </summary>
    public bool IsImage => (ContentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) ?? false)
        || new[] { ".png", ".jpg", ".jpeg", ".webp", ".gif", ".bmp" }.Contains(Path.GetExtension(FileName), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Same rule with audio types, e.g. "note.OGG" matches.
    /// </summary>
    public bool IsAudio => (ContentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) ?? false)
        || new[] { ".wav", ".mp3", ".m4a", ".ogg", ".opus" }.Contains(Path.GetExtension(FileName), StringComparer.OrdinalIgnoreCase);
}
