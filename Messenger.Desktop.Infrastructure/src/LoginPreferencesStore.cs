using System.Text.Json;
using Messenger.Desktop.Application;

namespace Messenger.Desktop.Infrastructure;

/// <summary>The login form's remember-me choice and login, as plain JSON (no password).</summary>
public sealed class LoginPreferencesStore(string? root = null) : ILoginPreferencesStore
{
    private readonly string _path = Path.Combine(root ?? AppPaths.Root, "login.json");

    public async Task<LoginPreferences> LoadAsync(CancellationToken cancellationToken = default)
    {
        // A missing, unreadable or malformed file yields the defaults: remember-me off and an
        // empty login.
        try
        {
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<LoginPreferences>(stream, cancellationToken: cancellationToken)
                ?? new LoginPreferences(false, "");
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return new LoginPreferences(false, "");
        }
    }

    public async Task SaveAsync(LoginPreferences preferences, CancellationToken cancellationToken = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        // File.Create truncates an existing file, so each save replaces the whole file.
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, preferences, cancellationToken: cancellationToken);
    }
}
