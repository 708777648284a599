using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Messenger.Desktop.Application;

namespace Messenger.Desktop.Infrastructure;

/// <summary>Asks the server for a newer release and fetches its installer, checked by size and SHA-256.</summary>
public sealed class UpdateService(HttpClient http, IServerSettings settings) : IUpdateService
{
    public string InstalledVersion { get; } =
        (Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0, 0)).ToString(3);

    public async Task<AppReleaseInfo?> CheckAsync(CancellationToken cancellationToken = default)
    {
        if (!settings.IsConfigured) return null;
        using var response = await http.GetAsync(new Uri(settings.Current!, "api/updates/latest"), cancellationToken);
        // 204 means the server has no release to offer.
        if (response.StatusCode == HttpStatusCode.NoContent) return null;
        var release = await response.ReadRequiredAsync<AppReleaseInfo>(cancellationToken);
        // Only a strictly newer release is returned; an equal or older one gives null.
        return ReleaseVersion.Compare(release.Version, InstalledVersion) > 0 ? release : null;
    }

    public async Task<string?> DownloadAsync(AppReleaseInfo release, CancellationToken cancellationToken = default)
    {
        var folder = Path.Combine(AppPaths.Root, "Updates");
        Directory.CreateDirectory(folder);
        // GetFileName drops any directory part of the server-given name, so the file stays inside
        // Updates.
        var path = Path.Combine(folder, Path.GetFileName(release.FileName));
        // The download goes to a .partial file, and the final name appears only after size and
        // hash match.
        var partial = path + ".partial";
        try
        {
            // ResponseHeadersRead streams the body instead of buffering the whole installer in
            // memory.
            using var response = await http.GetAsync(new Uri(settings.Current!, "api/updates/" + Uri.EscapeDataString(release.FileName)), HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            await response.EnsureApiSuccessAsync(cancellationToken);
            byte[] hash;
            long size;
            await using (var input = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var output = File.Create(partial))
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                var buffer = new byte[80 * 1024];
                for (int read; (read = await input.ReadAsync(buffer, cancellationToken)) > 0;)
                {
                    sha.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                }
                size = output.Length;
                hash = sha.GetHashAndReset();
            }
            // A truncated or altered installer is never handed to LaunchInstaller.
            if (size != release.Size || !Convert.ToHexString(hash).Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Файл обновления повреждён: размер или контрольная сумма не совпадают.");
            // Overwrites an earlier download of the same name.
            File.Move(partial, path, true);
            return path;
        }
        finally { if (File.Exists(partial)) File.Delete(partial); }
    }

    public void LaunchInstaller(string installerPath) =>
        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
}
