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
public interface IChatHistoryStore { Task<LocalChatHistory> LoadAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default); Task SaveAsync(HistoryAccount account, Guid chatId, LocalChatHistory history, CancellationToken cancellationToken = default); Task RemoveAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// The latest count messages of the stored history with its cursor and clear point; HasMore
    /// is also true when the store holds more than count. Null when nothing is stored.
    /// </summary>
    async Task<LocalChatHistory?> ReadLatestAsync(HistoryAccount account, Guid chatId, int count, CancellationToken cancellationToken = default)
    {
        var history = await LoadAsync(account, chatId, cancellationToken);
        return history is null ? null : history with
        {
            Messages = history.Messages.OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).TakeLast(count).ToArray(),
            HasMore = history.HasMore || history.Messages.Count > count,
        };
    }
}
