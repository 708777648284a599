/*
 * Wraps the server's avatar endpoints. It downloads a user's avatar bytes, uploads the caller's
 * own image as multipart form data, and deletes either the caller's avatar or, through the admin
 * route, another user's. Each request URL is resolved against settings.Current when the call is
 * made, so a changed base address applies to the next call. Before anything is sent, an upload is
 * checked locally for its extension, that the file exists and its size.
 */
using System.Net;
using System.Net.Http.Headers;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.Infrastructure;

public sealed class AvatarService(HttpClient http, IServerSettings settings) : IAvatarService
{
    /// <summary>
    /// Matching ignores case, so ".PNG" passes. The entries carry a leading dot because
    /// Path.GetExtension returns the extension with its dot.
    /// </summary>
    private static readonly HashSet<string> AllowedExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".png", ".webp" };
    private Uri Absolute(string path) => new(settings.Current, path);

    public async Task<byte[]?> GetAsync(Guid userId, CancellationToken ct = default)
    {
        using var response = await http.GetAsync(Absolute($"api/users/{userId}/avatar"), ct);
        // A 404 means the user has no avatar, so it becomes null instead of going to
        // EnsureApiSuccessAsync.
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await response.EnsureApiSuccessAsync(ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }

    public async Task<AvatarResponse> UploadOwnAsync(string path, CancellationToken ct = default)
    {
        var extension = Path.GetExtension(path);
        if (!AllowedExtensions.Contains(extension))
            throw new ArgumentException("Разрешены только JPEG, PNG и WebP.");
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Файл изображения не найден.", path);
        // The limit is 5 * 1024 * 1024 = 5,242,880 bytes, and a file of exactly that size is
        // accepted.
        if (file.Length > 5 * 1024 * 1024)
            throw new ArgumentException("Размер изображения не должен превышать 5 МБ.");

        await using var stream = file.OpenRead();
        using var form = new MultipartFormDataContent();
        using var content = new StreamContent(stream);
        // The extension has already passed the allow-list, so anything that is neither .png nor
        // .webp here is .jpg or .jpeg and is sent as image/jpeg.
        content.Headers.ContentType = new MediaTypeHeaderValue(
            extension.Equals(".png", StringComparison.OrdinalIgnoreCase) ? "image/png"
            : extension.Equals(".webp", StringComparison.OrdinalIgnoreCase) ? "image/webp"
            : "image/jpeg");
        form.Add(content, "file", file.Name);
        using var response = await http.PostAsync(Absolute("api/users/me/avatar"), form, ct);
        return await response.ReadRequiredAsync<AvatarResponse>(ct);
    }

    public async Task DeleteOwnAsync(CancellationToken ct = default)
    {
        using var response = await http.DeleteAsync(Absolute("api/users/me/avatar"), ct);
        await response.EnsureApiSuccessAsync(ct);
    }

    public async Task DeleteForAdminAsync(Guid userId, CancellationToken ct = default)
    {
        using var response = await http.DeleteAsync(Absolute($"api/admin/users/{userId}/avatar"), ct);
        await response.EnsureApiSuccessAsync(ct);
    }
}
