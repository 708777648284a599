using Messenger.Desktop.Contracts;
namespace Messenger.Desktop.Application;
/// <summary>
/// History is partitioned by server and user, so two accounts on one machine never share cached
/// chats.
/// </summary>
public sealed record HistoryAccount(string Server, Guid UserId);
/// <summary>
/// Cursor and ClearedAt travel with the cached messages so a reload can resume syncing and hide
/// messages cleared earlier.
/// </summary>
public sealed record LocalChatHistory(IReadOnlyList<MessageDto> Messages, bool HasMore, string? Cursor = null, DateTimeOffset? ClearedAt = null);
public interface IChatHistoryStore { Task<LocalChatHistory> LoadAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default); Task SaveAsync(HistoryAccount account, Guid chatId, LocalChatHistory history, CancellationToken cancellationToken = default); Task RemoveAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default); }
