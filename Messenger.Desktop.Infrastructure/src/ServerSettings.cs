using Messenger.Desktop.Application;

namespace Messenger.Desktop.Infrastructure;

/// <summary>The server address, kept as one line of text under the app's data folder.</summary>
public sealed class ServerSettings(string? root = null) : IServerSettings
{
    private readonly string _path = Path.Combine(root ?? AppPaths.Root, "server.txt");
    public Uri? Current { get; private set; }
    public bool IsConfigured => Current is not null;

    public async Task<Uri?> LoadAsync(CancellationToken cancellationToken = default)
    {
        if (!File.Exists(_path)) return Current;
        // A damaged file counts as "not configured", so the login form asks for the address again.
        try { Current = ServerUrl.Normalize(await File.ReadAllTextAsync(_path, cancellationToken)); }
        catch (ArgumentException) { Current = null; }
        return Current;
    }

    public async Task SaveAsync(string value, CancellationToken cancellationToken = default)
    {
        var address = ServerUrl.Normalize(value);
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await File.WriteAllTextAsync(_path, address.ToString(), cancellationToken);
        Current = address;
    }
}
