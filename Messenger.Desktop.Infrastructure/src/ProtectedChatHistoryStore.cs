/*
 * Persists each chat's message history as a file encrypted for the current Windows user, one file
 * per account and chat. Location derives both the file path and the per-file entropy from a hash
 * of the normalized server authority and user id plus the chat id, so load, save and remove all
 * address the same file. Each operation holds a per-path single-slot semaphore from a shared
 * dictionary, serializing work on one file within this instance. Saves trim, encrypt and write to
 * a temporary file before replacing the target, while loads turn missing, oversized, undecryptable
 * or inconsistent files into null.
 */
using System.Collections.Concurrent;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Messenger.Desktop.Application;

namespace Messenger.Desktop.Infrastructure;

/// <summary>Stores bounded authenticated chat cache under the current Windows user profile.</summary>
[SupportedOSPlatform("windows")]
public sealed class ProtectedChatHistoryStore(string? root = null) : IChatHistoryStore
{
    // Large but bounded so a single chat cannot consume unbounded local storage.
    public const int MaximumMessages = 5_000;
    /// <summary>
    /// Caps both the encrypted file accepted on load and the encrypted snapshot written on save, at
    /// 33,554,432 bytes.
    /// </summary>
    private const int MaximumFileBytes = 32 * 1024 * 1024;
    private readonly string _root = Path.Combine(root ?? AppPaths.Root, "History");
    /// <summary>
    /// One gate per file path, created on first use and kept for the life of the store; ordinal
    /// keys mean paths differing only in case get separate gates.
    /// </summary>
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new(StringComparer.Ordinal);

    public async Task<LocalChatHistory?> LoadAsync(
        HistoryAccount account,
        Guid chatId,
        CancellationToken cancellationToken = default)
    {
        var location = Location(account, chatId);
        var gate = _locks.GetOrAdd(location.Path, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The size is checked before reading, so an oversized file is never loaded into memory
            // and is treated as absent.
            if (!File.Exists(location.Path) || new FileInfo(location.Path).Length > MaximumFileBytes)
            {
                return null;
            }
            var bytes = await File.ReadAllBytesAsync(location.Path, cancellationToken)
                .ConfigureAwait(false);
            return await Task.Run(() =>
            {
                var data = ProtectedData.Unprotect(bytes, location.Entropy, DataProtectionScope.CurrentUser);
                try
                {
                    var envelope = JsonSerializer.Deserialize<Envelope>(data);
                    // Accepts only version 1 with a matching chat id, a message list of at most
                    // 5,000 entries, and no null or foreign-chat message; any mismatch yields
                    // null, just like a missing file.
                    return envelope is { Version: 1 } &&
                        envelope.ChatId == chatId &&
                        envelope.History?.Messages is { Count: <= MaximumMessages } &&
                        !envelope.History.Messages.Any(m => m is null || m.ChatId != chatId)
                            ? envelope.History
                            : null;
                }
                finally
                {
                    // Clears the decrypted JSON whether deserialization succeeded or threw.
                    CryptographicOperations.ZeroMemory(data);
                }
            }, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException)
        {
            // Corrupt, unreadable or undecryptable files all read as an empty cache; cancellation
            // is not caught and still propagates.
            return null;
        }
        finally
        {
            gate.Release();
        }
    }

    public async Task SaveAsync(
        HistoryAccount account,
        Guid chatId,
        LocalChatHistory history,
        CancellationToken cancellationToken = default)
    {
        // Validated before taking the gate, so a foreign message throws without touching the file.
        if (history.Messages.Any(m => m.ChatId != chatId))
        {
            throw new ArgumentException("History belongs to another chat.", nameof(history));
        }
        var location = Location(account, chatId);
        var gate = _locks.GetOrAdd(location.Path, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A unique name per save in the target's directory, so concurrent or abandoned saves never
        // share a temporary file.
        var temporary = location.Path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Deduplicates by id keeping the first occurrence, orders oldest first with id as
            // tie-break, and keeps the newest entries; with 5,200 distinct messages the 200 oldest
            // are dropped.
            var bounded = history.Messages.DistinctBy(m => m.Id).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).TakeLast(MaximumMessages).ToArray();
            var bytes = await Task.Run(() =>
            {
                // HasMore becomes true whenever anything was dropped, including duplicates alone,
                // so older messages can be fetched again later.
                var plaintext = JsonSerializer.SerializeToUtf8Bytes(new Envelope(
                    1, chatId, new(bounded, history.HasMore || bounded.Length < history.Messages.Count, history.Cursor, history.ClearedAt)));
                try { return ProtectedData.Protect(plaintext, location.Entropy, DataProtectionScope.CurrentUser); }
                finally { CryptographicOperations.ZeroMemory(plaintext); }
            }, cancellationToken).ConfigureAwait(false);
            // An oversized snapshot is rejected before anything is written, leaving the existing
            // file untouched.
            if (bytes.Length > MaximumFileBytes)
            {
                throw new IOException("Local history snapshot exceeds its size limit.");
            }
            Directory.CreateDirectory(Path.GetDirectoryName(location.Path)!);
            await File.WriteAllBytesAsync(temporary, bytes, cancellationToken).ConfigureAwait(false);
            // A last cancellation check before replacing, so a cancelled save keeps the previous
            // snapshot.
            cancellationToken.ThrowIfCancellationRequested();
            File.Move(temporary, location.Path, overwrite: true);
        }
        finally
        {
            // Removes a leftover temporary file after failure or cancellation; cleanup errors are
            // swallowed so they neither mask the original exception nor skip releasing the gate.
            try { if (File.Exists(temporary)) File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            gate.Release();
        }
    }

    public async Task RemoveAsync(
        HistoryAccount account,
        Guid chatId,
        CancellationToken cancellationToken = default)
    {
        var location = Location(account, chatId);
        var gate = _locks.GetOrAdd(location.Path, _ => new(1, 1));
        await gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // A chat whose history folder was never created has nothing to remove.
        try { if (File.Exists(location.Path)) File.Delete(location.Path); } finally { gate.Release(); }
    }

    private (string Path, byte[] Entropy) Location(HistoryAccount account, Guid chatId)
    {
        // DPAPI enforces the user boundary; the normalized server/user hash only
        // maps accounts deterministically while avoiding usernames in path names.
        var server = ServerUrl.Normalize(account.Server)
            .GetLeftPart(UriPartial.Authority).TrimEnd('/').ToLowerInvariant();
        // The newline keeps server and user id apart in the hashed text; the result is a
        // 64-character hex folder name.
        var partition = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{server}\n{account.UserId:N}")));
        // The entropy ties each ciphertext to its partition and chat, so a file copied to another
        // chat's path fails to decrypt.
        return (Path.Combine(_root, partition, $"{chatId:N}.dat"),
            Encoding.UTF8.GetBytes($"Talvelio.History.v1/{partition}/{chatId:N}"));
    }

    /// <summary>
    /// Version and chat id travel with the history so LoadAsync can reject mismatched contents.
    /// </summary>
    private sealed record Envelope(int Version, Guid ChatId, LocalChatHistory History);
}
