namespace Messenger.Desktop.Infrastructure;

public static class ServerUrl
{
    /// <summary>
    /// Accepts a full http(s) address or a bare "host:port" (taken as http) and returns the server
    /// root with a trailing slash, so API paths resolve against it.
    /// </summary>
    public static Uri Normalize(string? value)
    {
        var text = value?.Trim() ?? "";
        if (text.Length == 0) throw new ArgumentException("Укажите адрес сервера.");
        if (!text.Contains("://", StringComparison.Ordinal)) text = "http://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(uri.Host))
            throw new ArgumentException("Адрес сервера указан неверно. Пример: chat.example.org:5000");
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }
}
