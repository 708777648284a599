using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Messenger.Desktop.Application;

namespace Messenger.Desktop.Infrastructure;

/// <summary>The signed-in session (server and tokens), protected with DPAPI for the Windows user.</summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedSessionStore(string? root = null) : ISessionStore
{
    /// <summary>
    /// The entropy is part of the protection. Changing this string makes every saved session
    /// unreadable, and LoadAsync then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MessengerDesktop.Session.v1");
    private readonly string _path = Path.Combine(root ?? AppPaths.Root, "session.dat");

    public async Task<SessionSnapshot?> LoadAsync(CancellationToken cancellationToken = default)
    {
        // No file means no saved session.
        if (!File.Exists(_path)) return null;
        try
        {
            var data = ProtectedData.Unprotect(await File.ReadAllBytesAsync(_path, cancellationToken), Entropy, DataProtectionScope.CurrentUser);
            // The decrypted bytes hold the tokens, so they are zeroed once parsed, even if parsing
            // throws.
            try { return JsonSerializer.Deserialize<SessionSnapshot>(data); }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            return null;
        }
    }

    public async Task SaveAsync(SessionSnapshot session, CancellationToken cancellationToken = default)
    {
        // The plaintext JSON is zeroed after encryption, whether or not the write succeeds.
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(session);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllBytesAsync(_path, ProtectedData.Protect(plaintext, Entropy, DataProtectionScope.CurrentUser), cancellationToken);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        File.Delete(_path);
        return Task.CompletedTask;
    }
}
