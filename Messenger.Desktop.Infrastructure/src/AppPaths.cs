namespace Messenger.Desktop.Infrastructure;

/// <summary>Folders of the app's per-user local data.</summary>
public static class AppPaths
{
    /// <summary>
    /// Under per-user local app data, so each Windows user keeps separate logs, WebView2 data,
    /// session and login preferences.
    /// </summary>
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MessengerDesktop");
    public static string Logs => Path.Combine(Root, "Logs");
    public static string WebView2 => Path.Combine(Root, "WebView2");
}
