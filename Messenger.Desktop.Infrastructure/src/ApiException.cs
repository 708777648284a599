using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.Infrastructure;

/// <summary>
/// A non-success answer of the server. Message is the server's own text, so the UI can show it as
/// is; Error keeps the whole ApiError for callers that read the field errors.
/// </summary>
public sealed class ApiException(HttpStatusCode status, string message, ApiError? error = null) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
    public ApiError? Error { get; } = error;
}

public static class HttpResponseMessageExtensions
{
    public static async Task EnsureApiSuccessAsync(this HttpResponseMessage response, CancellationToken ct = default)
    {
        if (response.IsSuccessStatusCode) return;
        ApiError? error = null;
        try { error = await response.Content.ReadFromJsonAsync<ApiError>(ct); }
        // A proxy or a crashed server may answer with an empty or non-JSON body; the status then
        // decides the message.
        catch (Exception ex) when (ex is JsonException or NotSupportedException or InvalidOperationException) { }
        var message = string.IsNullOrWhiteSpace(error?.Message) ? FallbackMessage(response.StatusCode) : error.Message;
        throw new ApiException(response.StatusCode, message, error);
    }

    public static async Task<T> ReadRequiredAsync<T>(this HttpResponseMessage response, CancellationToken ct = default)
    {
        await response.EnsureApiSuccessAsync(ct);
        return await response.Content.ReadFromJsonAsync<T>(ct)
            ?? throw new ApiException(response.StatusCode, "Сервер вернул пустой ответ.");
    }

    private static string FallbackMessage(HttpStatusCode status) => status switch
    {
        HttpStatusCode.BadRequest => "Сервер отклонил запрос.",
        HttpStatusCode.Unauthorized => "Требуется повторный вход.",
        HttpStatusCode.Forbidden => "Недостаточно прав для этого действия.",
        HttpStatusCode.NotFound => "Запрошенные данные не найдены.",
        HttpStatusCode.Conflict => "Данные уже изменены другим действием.",
        HttpStatusCode.RequestEntityTooLarge => "Файл слишком большой.",
        HttpStatusCode.TooManyRequests => "Слишком много запросов. Повторите позже.",
        >= HttpStatusCode.InternalServerError => "Ошибка сервера. Повторите позже.",
        _ => $"Сервер ответил ошибкой {(int)status}.",
    };
}
