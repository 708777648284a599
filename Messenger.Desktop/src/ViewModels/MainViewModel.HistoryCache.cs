using System.Buffers;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;
using Serilog;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private sealed partial class HistoryJournal
    {
        /// <summary>
        /// Messages changed while stored history is being read, keyed by message id so a later
        /// change to the same message replaces the earlier one.
        /// </summary>
        public Dictionary<Guid, MessageDto> Messages { get; } = new();
        public HashSet<Guid> Deleted { get; } = new();
        public Dictionary<Guid, IReadOnlyList<ReactionDto>> Reactions { get; } = new();
    }

    /// <summary>
    /// Per-conversation message cache with its paging, sync and clear state.
    /// </summary>
    private sealed class CachedMessages
    {
        public List<MessageDto> Items { get; } = new();
        public bool HasMore { get; set; }
        public bool IsLoaded { get; set; }
        public bool DiskChecked { get; set; }
        public string? SyncCursor { get; set; }
        public DateTimeOffset? ClearedAt { get; set; }
        /// <summary>
        /// Deletions that arrive while stored history is read are held here by id; a repeated id is
        /// stored once.
        /// </summary>
        public HashSet<Guid> PendingDeleted { get; } = new();
        public Dictionary<Guid, IReadOnlyList<ReactionDto>> PendingReactions { get; } = new();
        public MessageListItem[]? VisibleItems { get; set; }

        /// <summary>
        /// Fills a new cache from the stored history: one copy per id in time order, nothing at or
        /// before the clear point, marked loaded from disk.
        /// </summary>
        public CachedMessages Seed(IReadOnlyList<MessageDto> messages, bool hasMore, string? cursor, DateTimeOffset? clearedAt)
        {
            Items.Clear();
            Items.AddRange(messages.DistinctBy(m => m.Id).Where(m => clearedAt is null || m.CreatedAt > clearedAt)
                .OrderBy(m => m.CreatedAt).ThenBy(m => m.Id));
            HasMore = hasMore;
            SyncCursor = cursor;
            ClearedAt = clearedAt;
            IsLoaded = true;
            DiskChecked = true;
            return this;
        }
    }

    /// <summary>What replaying the changes recorded during a stored-history read did to the cache.</summary>
    private enum ReplayResult
    {
        /// <summary>The cache was rebuilt from the stored messages plus what it already held and the journal.</summary>
        Bootstrap
    }

    /// <summary>
    /// Two copies are equal when they are the same message in the same persisted state, so an
    /// unchanged page is not redrawn and a repeated copy is dropped.
    /// </summary>
    private sealed class PersistedMessageComparer : IEqualityComparer<MessageDto>
    {
        public static readonly PersistedMessageComparer Instance = new();

        public bool Equals(MessageDto? x, MessageDto? y) => ReferenceEquals(x, y) || (x is not null && y is not null &&
            x.Id == y.Id && x.Text == y.Text && x.UpdatedAt == y.UpdatedAt && x.Status == y.Status &&
            x.IsDeleted == y.IsDeleted && x.IsFavorite == y.IsFavorite &&
            (x.Reactions ?? []).SequenceEqual(y.Reactions ?? []) &&
            (x.Attachments ?? []).Select(a => a.Id).SequenceEqual((y.Attachments ?? []).Select(a => a.Id)));

        public int GetHashCode(MessageDto message) => message.Id.GetHashCode();
    }

    private static class CacheDiagnostics
    {
        public static void Local(Guid chatId, int count, TimeSpan elapsed, string operation, string outcome) =>
            Log.Debug("Локальная история {Operation} {ChatId}: {Outcome}, сообщений {Count}, {Elapsed} мс",
                operation, chatId, outcome, count, (long)elapsed.TotalMilliseconds);
    }

    /// <summary>True when the message lies at or before the point where this user cleared the chat.</summary>
    private bool IsClear(Guid chatId, DateTimeOffset createdAt) =>
        Cache(chatId).ClearedAt is { } clearedAt && createdAt <= clearedAt;

    /// <summary>
    /// Replays onto the stored messages what reached the cache while they were read: messages and
    /// deletions the cache already holds, pending reactions and the open journals. When there was
    /// any, the cache is rebuilt from the result and Bootstrap is reported, so the caller does not
    /// seed the bare snapshot over it; with nothing to replay the result is empty.
    /// </summary>
    private List<ReplayResult> ReplayHistoryJournal(Guid chatId, IReadOnlyList<MessageDto> stored)
    {
        var cache = Cache(chatId);
        var journals = Journals(chatId).Where(journal => journal.HasChanges).ToList();
        if (!cache.IsLoaded && cache.Items.Count == 0 && cache.PendingDeleted.Count == 0 &&
            cache.PendingReactions.Count == 0 && journals.Count == 0)
            return [];

        var merged = new Dictionary<Guid, MessageDto>();
        foreach (var message in stored.Where(m => !IsClear(chatId, m.CreatedAt))) merged.TryAdd(message.Id, message);
        // What the cache holds came later than the snapshot (realtime or the server), so it wins.
        foreach (var message in cache.Items) merged[message.Id] = message;
        foreach (var id in cache.PendingDeleted) merged.Remove(id);
        foreach (var (id, reactions) in cache.PendingReactions)
            if (merged.TryGetValue(id, out var message)) merged[id] = message with { Reactions = reactions };
        foreach (var journal in journals) journal.Apply(merged, cache.ClearedAt);

        cache.Items.Clear();
        cache.Items.AddRange(merged.Values.OrderBy(m => m.CreatedAt).ThenBy(m => m.Id));
        cache.PendingDeleted.Clear();
        cache.PendingReactions.Clear();
        cache.IsLoaded = true;
        cache.DiskChecked = true;
        TrimCachedMessages(cache);
        ScheduleHistorySave(chatId);
        return [ReplayResult.Bootstrap];
    }

    /// <summary>
    /// One background sync of a chat with the server: the changes since the cache's cursor, page
    /// by page, then again while the chat was invalidated meanwhile. A server without the sync
    /// endpoint (null page) gets the latest page of history instead. Runs under the current
    /// connection, so a reconnect cancels it.
    /// </summary>
    private async Task SynchronizeCoreAsync(Guid chatId)
    {
        var connection = _historyConnection.Token;
        var epoch = _historyEpochs.GetValueOrDefault(chatId);
        // Yielding first lets SynchronizeHistoryAsync record this task before it can finish, so
        // the finally below always removes a recorded entry.
        await Task.Yield();
        try
        {
            await EnsureLocalHistoryAsync(chatId);
            bool again;
            do
            {
                _historyInvalidations.Remove(chatId);
                var page = await _api.GetChatChangesAsync(chatId, Cache(chatId).SyncCursor, 100, connection);
                if (connection.IsCancellationRequested || _historyEpochs.GetValueOrDefault(chatId) != epoch) return;
                if (page is null)
                {
                    var latest = await _api.GetMessagesAsync(chatId, pageSize: MessagePageSize, cancellationToken: connection);
                    if (connection.IsCancellationRequested || _historyEpochs.GetValueOrDefault(chatId) != epoch) return;
                    var visible = latest.Items.Where(m => !IsClear(chatId, m.CreatedAt)).ToArray();
                    if (Cache(chatId).IsLoaded) MergeCachedMessages(chatId, visible);
                    else ReplaceCachedMessages(chatId, visible, latest.HasMore);
                    again = false;
                }
                else
                {
                    var cache = Cache(chatId);
                    if (page.ClearedAt is { } clearedAt) cache.ClearedAt = clearedAt;
                    var changed = page.Messages.Where(m => !IsClear(chatId, m.CreatedAt)).ToArray();
                    // A reset page is the whole latest window: it replaces the cache.
                    if (page.Reset) ReplaceCachedMessages(chatId, changed, page.HasOlder);
                    else MergeCachedMessages(chatId, changed);
                    cache = Cache(chatId);
                    cache.Items.RemoveAll(m => page.DeletedIds.Contains(m.Id) || IsClear(chatId, m.CreatedAt));
                    cache.SyncCursor = page.Cursor;
                    cache.IsLoaded = true;
                    cache.DiskChecked = true;
                    again = page.HasMore;
                }
                ScheduleHistorySave(chatId);
                ReconcileVisibleHistory(chatId);
            } while (again || _historyInvalidations.Contains(chatId));
        }
        catch (OperationCanceledException) when (connection.IsCancellationRequested) { }
        catch (Exception ex)
        {
            Log.Warning(ex, "Не удалось синхронизировать историю чата {ChatId}", chatId);
        }
        finally
        {
            _historySyncs.Remove(chatId);
        }
    }
}
