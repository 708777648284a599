/*
 * Keeps the per-chat message caches, the visible Messages list and the chat sidebar consistent as
 * messages, deletions, reactions and receipts arrive. Incoming changes first update the per-chat
 * journals and the cached list, which is sorted oldest first and trimmed to a fixed size. They
 * then schedule a history save, refresh the visible Messages through UpdateMessageBatch, and start
 * SynchronizeHistoryAsync for caches not yet loaded. Sidebar rows take their preview text, glyph,
 * last-message id and status from a message, and are reordered with unread mentions first and then
 * by recency. In direct chats, receipts update remembered statuses, visible bubbles and sidebar
 * rows. In groups, they are gathered per reader or per message and passed to
 * ApplyGroupReceiptIfComplete.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Merges a batch into the chat's cache, creating the cache on first use. A message whose Id is
    /// already cached replaces the old entry in place, so a duplicate never adds a second row. A
    /// null hasMore leaves the existing HasMore flag unchanged.
    /// </summary>
    private void MergeCachedMessages(
        Guid chatId, IReadOnlyList<MessageDto> messages, bool? hasMore = null)
    {
        var cache = _messageCache.GetValueOrDefault(chatId) ?? (_messageCache[chatId] = new CachedMessages());
        foreach (var message in messages.Where(x => x is not null))
        {
            int index = cache.Items.FindIndex(x => x.Id == message.Id);
            if (index >= 0) cache.Items[index] = message;
            else cache.Items.Add(message);
        }
        // Sorting by CreatedAt, with Id as a tie-breaker, keeps the order stable for equal
        // timestamps and puts the oldest messages at the front, which is what TrimCachedMessages
        // relies on.
        cache.Items.Sort((left, right) => left.CreatedAt != right.CreatedAt
            ? left.CreatedAt.CompareTo(right.CreatedAt) : left.Id.CompareTo(right.Id));
        if (hasMore is not null) cache.HasMore = hasMore.Value;
        TrimCachedMessages(cache);
    }

    /// <summary>
    /// Drops the oldest entries once the cache exceeds CachedMessagesPerChat. For example, with a
    /// limit of 100 and 103 items, the first 3 are removed. HasMore is then forced true because
    /// older history exists again beyond the cache.
    /// </summary>
    private static void TrimCachedMessages(CachedMessages cache)
    {
        if (cache.Items.Count <= CachedMessagesPerChat) return;
        cache.Items.RemoveRange(0, cache.Items.Count - CachedMessagesPerChat);
        cache.HasMore = true;
    }

    /// <summary>
    /// Clears every separator first, so at most one incoming message is marked afterwards.
    /// </summary>
    private void ApplyUnreadSeparator(Guid chatId)
    {
        foreach (var item in Messages) item.ShowUnreadSeparator = false;
        if (!_unreadBoundaryCounts.TryGetValue(chatId, out int remainingUnread) || remainingUnread <= 0)
            return;

        var incoming = Messages.Where(x => !x.IsOwn).ToList();
        // Counts back from the newest incoming message. With 10 incoming messages and 3 unread,
        // index 7 is marked. If the unread count exceeds the list, for example 15 of 10, Math.Max
        // clamps the index to 0.
        int firstUnread = Math.Max(0, incoming.Count - remainingUnread);
        if (incoming.Count > 0) incoming[firstUnread].ShowUnreadSeparator = true;
    }

    /// <summary>
    /// Records the deletion in every journal for the chat and drops any journaled copy of the
    /// message. This happens before the cache is changed.
    /// </summary>
    private void RemoveCachedMessage(Guid chatId, Guid messageId)
    {
        foreach (var journal in Journals(chatId))
        {
            journal.Deleted.Add(messageId);
            journal.Messages.Remove(messageId);
        }
        var cache = Cache(chatId);
        // While the disk copy of the history has not been checked, the id is also kept in
        // PendingDeleted.
        if (!cache.DiskChecked) cache.PendingDeleted.Add(messageId);
        cache.Items.RemoveAll(x => x.Id == messageId);
        ScheduleHistorySave(chatId);
        if (!cache.IsLoaded) _ = SynchronizeHistoryAsync(chatId);
    }
    /// <summary>
    /// Ignores null input and any message created at or before the chat's ClearedAt time, so a
    /// message from before a clear cannot come back.
    /// </summary>
    private void Upsert(MessageDto? m, bool addIfMissing = true)
    {
        if (m is null) return;
        if (Cache(m.ChatId).ClearedAt is { } clearedAt && m.CreatedAt <= clearedAt) return;
        // A message arriving again cancels any deletion recorded for it in the journals and in
        // PendingDeleted.
        foreach (var journal in Journals(m.ChatId)) { journal.Deleted.Remove(m.Id); journal.Messages[m.Id] = m; }
        MergeCachedMessages(m.ChatId, [m]);
        Cache(m.ChatId).PendingDeleted.Remove(m.Id);
        ScheduleHistorySave(m.ChatId);
        // The callback changes Messages only when this chat is selected. When addIfMissing is
        // false, it only replaces a message that is already shown.
        UpdateMessageBatch(m.ChatId, () =>
        {
        if (SelectedChat?.Id != m.ChatId) return;
        var item = ToMessageItem(m);
        var old = Messages.FirstOrDefault(x => x.Id == m.Id);
        if (old is not null) Messages[Messages.IndexOf(old)] = item;
        else if (addIfMissing)
        {
            int index = 0;
            while (index < Messages.Count && Messages[index].Message.CreatedAt <= m.CreatedAt) index++;
            Messages.Insert(index, item);
        }
        // Replies that quote this message refresh their preview from the new item.
        foreach (var reply in Messages.Where(x => x.ReplyToMessageId == m.Id)) reply.UpdateReplyPreview(item);
        }, m.SenderId == _auth.CurrentUser?.Id
           && Messages.All(x => x.Id != m.Id));
        if (!Cache(m.ChatId).IsLoaded) _ = SynchronizeHistoryAsync(m.ChatId);
    }

    private void ApplyReactions(Guid messageId, IReadOnlyList<ReactionDto> reactions, Guid? chatId = null)
    {
        // When no chat id is given, the owning chat is found by scanning the caches. If no cache
        // holds the message, FirstOrDefault returns a default pair whose Key is Guid.Empty. The
        // checks below therefore skip the journal, batch and save steps, but still patch the
        // caches and favorites.
        chatId ??= _messageCache.FirstOrDefault(pair => pair.Value.Items.Any(m => m.Id == messageId)).Key;
        if (chatId is { } knownChatId && knownChatId != Guid.Empty)
        {
            foreach (var journal in Journals(knownChatId)) journal.Reactions[messageId] = reactions;
            if (!Cache(knownChatId).DiskChecked) Cache(knownChatId).PendingReactions[messageId] = reactions;
        }
        foreach (var cache in _messageCache.Values)
        {
            int index = cache.Items.FindIndex(x => x.Id == messageId);
            // MessageDto is replaced through a with-expression rather than mutated, so every cache
            // holding this id receives a new instance with the reactions.
            if (index >= 0) cache.Items[index] = cache.Items[index] with { Reactions = reactions };
        }
        if (chatId is { } affectedChatId && affectedChatId != Guid.Empty)
        {
            UpdateMessageBatch(affectedChatId, () =>
            {
                Messages.FirstOrDefault(x => x.Id == messageId)?.ApplyReactions(reactions);
            }, false);
            ScheduleHistorySave(affectedChatId);
            if (!Cache(affectedChatId).IsLoaded) _ = SynchronizeHistoryAsync(affectedChatId);
        }
        FavoriteMessages.FirstOrDefault(x => x.Id == messageId)?.ApplyReactions(reactions);
    }

    /// <summary>
    /// Recomputes, for every visible row, the date separator, sender name, bubble tail and margin
    /// from its neighbour, so it must run after Messages changes order or content.
    /// </summary>
    private void RefreshMessageLayout()
    {
        for (int index = 0; index < Messages.Count; index++)
        {
            var item = Messages[index];
            var previous = index > 0 ? Messages[index - 1] : null;
            bool newDay = previous is null || previous.CreatedAt.Date != item.CreatedAt.Date;
            item.ShowDateSeparator = newDay;
            item.DateSeparatorText = FormatMessageDate(item.CreatedAt.Date);
            // Consecutive messages group when they fall on the same day, are not system messages,
            // and come from the same sender less than five minutes apart. For example, messages at
            // 12:00 and 12:04 group, while a message at 12:06 after the 12:00 one does not.
            bool grouped = previous is not null && !newDay
                && !previous.IsSystem && !item.IsSystem
                && previous.IsOwn == item.IsOwn
                && previous.Message.SenderId == item.Message.SenderId
                && item.CreatedAt - previous.CreatedAt < TimeSpan.FromMinutes(5);
            item.ShowSenderName = SelectedChat?.IsGroup == true && !item.IsOwn && !grouped;
            item.ShowBubbleTail = !item.IsSystem && !grouped;
            // Grouped rows get a top margin of 1 instead of 4, so they sit closer together.
            item.BubbleMargin = new System.Windows.Thickness(6, grouped ? 1 : 4, 6, 1);
        }
    }

    /// <summary>
    /// The date is compared against DateTime.Today, so the input must already be a local date
    /// without a time part. Other dates show the day and month, adding the year only outside the
    /// current year, formatted in the current culture.
    /// </summary>
    private static string FormatMessageDate(DateTime date)
    {
        var today = DateTime.Today;
        if (date == today) return "Сегодня";
        if (date == today.AddDays(-1)) return "Вчера";
        return date.Year == today.Year
            ? date.ToString("d MMMM")
            : date.ToString("d MMMM yyyy");
    }
    /// <summary>
    /// System messages never replace the sidebar preview. Group chats from other senders get the
    /// sender's name as a prefix, with a fixed label when the name is null.
    /// </summary>
    private void UpdateChatPreview(MessageDto message)
    {
        var chat = Chats.FirstOrDefault(x => x.Id == message.ChatId);
        if (chat is null) return;
        if (string.Equals(message.MessageType, "System",
                StringComparison.OrdinalIgnoreCase))
            return;
        bool ownMessage = message.SenderId == _auth.CurrentUser?.Id;
        string preview = BuildSidebarPreview(message, out string glyph);
        chat.LastMessagePreview = chat.IsGroup && !ownMessage
            ? $"{message.SenderDisplayName ?? "Участник"}: {preview}" : preview;
        chat.SidebarAttachmentGlyph = glyph;
        chat.LastMessageId = message.Id;
        chat.IsLastMessageOwn = ownMessage;
        chat.LastMessageStatus = ownMessage ? ResolveOwnMessageStatus(message.Id, message.Status) : "";
        chat.UpdatedAt = message.CreatedAt.ToLocalTime();
        RepositionChatByRecency(chat);
    }

    /// <summary>
    /// The target index is the chat's position in a copy of Chats sorted by unread mention first
    /// and then by newest UpdatedAt. Because that copy includes the chat itself, Move places it
    /// directly.
    /// </summary>
    private void RepositionChatByRecency(ChatListItem chat)
    {
        int oldIndex = Chats.IndexOf(chat);
        int newIndex = Chats.OrderByDescending(c => c.HasUnreadMention)
            .ThenByDescending(c => c.UpdatedAt).ToList().IndexOf(chat);
        if (oldIndex < 0 || newIndex == oldIndex) return;

        // Moving a row may reset the selection; restore it without reacting to the change.
        var selected = SelectedChat;
        // The previous suppression flag is saved and restored in finally rather than reset to
        // false, so a caller that had already set it keeps it set.
        bool suppress = _suppressChatSelectionChange;
        _suppressChatSelectionChange = true;
        try
        {
            Chats.Move(oldIndex, newIndex);
            if (!ReferenceEquals(SelectedChat, selected)) SelectedChat = selected;
        }
        finally
        {
            _suppressChatSelectionChange = suppress;
        }
    }

    /// <summary>
    /// Applies only when a refreshed row still points at the same last message as the current row.
    /// A known status rank carries over to that row: rank 2 or higher becomes Read, rank 1 becomes
    /// Delivered, and rank 0 leaves the incoming status alone.
    /// </summary>
    private void PreserveRealtimeSidebarPreviews(IEnumerable<ChatListItem> incoming)
    {
        foreach (var item in incoming)
        {
            var current = Chats.FirstOrDefault(x => x.Id == item.Id);
            if (current is null) continue;
            if (current.LastMessageId == item.LastMessageId)
            {
                if (current.IsLastMessageOwn && current.LastMessageId is { } messageId
                    && _messageStatuses.GetRank(messageId) is var rank and > 0)
                    item.LastMessageStatus = rank >= 2 ? "Read" : "Delivered";
                // The locally built preview and glyph are kept only when the current row has a
                // glyph.
                if (!string.IsNullOrWhiteSpace(current.SidebarAttachmentGlyph))
                {
                    item.LastMessagePreview = current.LastMessagePreview;
                    item.SidebarAttachmentGlyph = current.SidebarAttachmentGlyph;
                }
            }
        }
    }

    /// <summary>
    /// Copies the current row's preview state, including unread counters, only when the incoming
    /// row has no last message and the current row has one. Otherwise the incoming data is kept
    /// unchanged.
    /// </summary>
    private static void PreserveSidebarPreview(ChatListItem current, ChatListItem incoming)
    {
        if (incoming.LastMessageId is not null || current.LastMessageId is null) return;
        incoming.LastMessagePreview = current.LastMessagePreview;
        incoming.SidebarAttachmentGlyph = current.SidebarAttachmentGlyph;
        incoming.LastMessageId = current.LastMessageId;
        incoming.IsLastMessageOwn = current.IsLastMessageOwn;
        incoming.LastMessageStatus = current.LastMessageStatus;
        incoming.UpdatedAt = current.UpdatedAt;
        incoming.UnreadCount = current.UnreadCount;
        incoming.HasUnreadMention = current.HasUnreadMention;
    }

    /// <summary>
    /// Fills an empty sidebar row from the newest cached message that is neither deleted nor a
    /// system message. It follows the same prefix and status rules as UpdateChatPreview, but leaves
    /// the row's position untouched.
    /// </summary>
    private void RestoreSidebarPreviewFromCache(ChatListItem item)
    {
        if (item.LastMessageId is not null || !_messageCache.TryGetValue(item.Id, out var cache)) return;
        var latest = cache.Items.LastOrDefault(x => !x.IsDeleted
            && !string.Equals(x.MessageType, "System",
                StringComparison.OrdinalIgnoreCase));
        if (latest is null) return;
        bool ownMessage = latest.SenderId == _auth.CurrentUser?.Id;
        string preview = BuildSidebarPreview(latest, out string glyph);
        item.LastMessagePreview = item.IsGroup && !ownMessage
            ? $"{latest.SenderDisplayName ?? "Участник"}: {preview}" : preview;
        item.SidebarAttachmentGlyph = glyph;
        item.LastMessageId = latest.Id;
        item.IsLastMessageOwn = ownMessage;
        item.LastMessageStatus = ownMessage ? ResolveOwnMessageStatus(latest.Id, latest.Status) : "";
        item.UpdatedAt = latest.CreatedAt.ToLocalTime();
    }

    /// <summary>
    /// When no usable cached message remains, the preview fields are cleared. UpdatedAt is left as
    /// it was, so the row keeps its place in the ordering.
    /// </summary>
    private void UpdateChatPreviewFromLatestAvailable(Guid chatId)
    {
        var chat = Chats.FirstOrDefault(x => x.Id == chatId);
        if (chat is null || !_messageCache.TryGetValue(chatId, out var cache)) return;

        var latest = cache.Items.LastOrDefault(x => !x.IsDeleted
            && !string.Equals(x.MessageType, "System",
                StringComparison.OrdinalIgnoreCase));
        if (latest is not null)
        {
            UpdateChatPreview(latest);
            return;
        }

        chat.LastMessagePreview = "";
        chat.SidebarAttachmentGlyph = "";
        chat.LastMessageId = null;
        chat.IsLastMessageOwn = false;
        chat.LastMessageStatus = "";
    }

    /// <summary>
    /// Passes the first attachment's fields to the detailed overload. A message without attachments
    /// yields null name and type and false flags.
    /// </summary>
    private static string BuildSidebarPreview(MessageDto message, out string glyph) =>
        BuildSidebarPreview(
            message.Text, message.MessageType,
            message.Attachments?.FirstOrDefault()?.FileName,
            message.Attachments?.FirstOrDefault()?.ContentType,
            message.Attachments?.FirstOrDefault()?.IsImage == true
                || IsImageAttachment(message.Attachments?.FirstOrDefault()?.FileName, message.Attachments?.FirstOrDefault()?.ContentType),
            message.Attachments?.FirstOrDefault()?.IsAudio == true
                || IsAudioAttachment(message.Attachments?.FirstOrDefault()?.FileName, message.Attachments?.FirstOrDefault()?.ContentType), out glyph);

    private static bool IsImageAttachment(string? fileName, string? contentType) =>
        contentType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) == true
        || Path.GetExtension(fileName ?? "").ToLowerInvariant() is ".jpg" or ".png" or ".gif" or ".bmp"
            or ".jpeg" or ".webp" or ".heic";

    private static bool IsAudioAttachment(string? fileName, string? contentType) =>
        contentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true
        || Path.GetExtension(fileName ?? "").ToLowerInvariant() is ".mp3" or ".wav" or ".m4a" or ".aac" or ".ogg" or ".webm";

    /// <summary>
    /// Line breaks in the text become spaces, for example a body with two lines shows as one. A
    /// non-blank body always wins over the fallback labels.
    /// </summary>
    private static string BuildSidebarPreview(string? text, string? messageType, string? fileName,
        string? contentType, bool isImage, bool isAudio, out string glyph)
    {
        glyph = "";
        string body = text?.ReplaceLineEndings(" ").Trim() ?? "";
        isImage |= IsImageAttachment(fileName, contentType);
        isAudio |= IsAudioAttachment(fileName, contentType);
        // Voice messages and audio attachments are checked before any file type, so an audio file
        // never falls into the document branches.
        if (string.Equals(messageType, "Voice", StringComparison.OrdinalIgnoreCase) || isAudio)
        {
            glyph = "\uE720";
            return string.IsNullOrWhiteSpace(body) ? "Голосовое сообщение" : body;
        }
        // The file branches are tested in order: image, PDF, spreadsheet, Word. Any other file
        // falls back to its file name as the label.
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            var ct = contentType ?? "";
            if (isImage || ct.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            { glyph = "\uE91B"; return string.IsNullOrWhiteSpace(body) ? "Изображение" : body; }
            if (ct.Contains("pdf", StringComparison.OrdinalIgnoreCase))
            { glyph = "\uE8A5"; return string.IsNullOrWhiteSpace(body) ? $"PDF: {fileName}" : body; }
            if (ct.Contains("spreadsheet", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".xls", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase))
            { glyph = "\uEDE5"; return string.IsNullOrWhiteSpace(body) ? $"Таблица: {fileName}" : body; }
            if (ct.Contains("word", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".doc", StringComparison.OrdinalIgnoreCase)
                || fileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase))
            { glyph = "\uE8A5"; return string.IsNullOrWhiteSpace(body) ? $"Документ: {fileName}" : body; }
            glyph = "\uE8A5";
            return string.IsNullOrWhiteSpace(body) ? fileName : body;
        }
        return string.IsNullOrWhiteSpace(body) ? "Сообщение" : body;
    }

    /// <summary>
    /// Receipts sent by the current user are ignored, so one's own reads never mark one's own
    /// messages.
    /// </summary>
    private void ApplyReceipt(MessageReceiptEvent receipt, bool read)
    {
        if (receipt.UserId == _auth.CurrentUser?.Id) return;
        var chat = Chats.FirstOrDefault(x => x.Id == receipt.ChatId);
        if (chat?.IsGroup == true)
        {
            if (read)
            {
                // Reads are group watermarks: one event covers all earlier own messages.
                if (!_groupReadWatermarks.TryGetValue(receipt.ChatId, out var readers))
                    _groupReadWatermarks[receipt.ChatId] = readers = [];
                // Each reader keeps only their latest read time; a newer event overwrites the
                // older one, and an older event leaves it.
                if (!readers.TryGetValue(receipt.UserId, out var latest) || receipt.At > latest)
                    readers[receipt.UserId] = receipt.At;
                // A read watermark applies to every own message in the chat created at or before
                // the receipt time.
                foreach (var known in KnownOwnMessages(receipt.ChatId)
                    .Where(x => x.CreatedAt <= receipt.At))
                    ApplyGroupReceiptIfComplete(chat, known.Id, known.CreatedAt);
            }
            else if (receipt.MessageId != Guid.Empty)
            {
                if (!_groupDeliveredByMessage.TryGetValue(receipt.MessageId, out var readers))
                    _groupDeliveredByMessage[receipt.MessageId] = readers = [];
                readers.Add(receipt.UserId);
                var ownMessage = KnownOwnMessages(receipt.ChatId)
                    .FirstOrDefault(x => x.Id == receipt.MessageId);
                // FirstOrDefault on the value tuple returns an empty Id when the message is
                // unknown, so only known own messages are checked.
                if (ownMessage.Id != Guid.Empty) ApplyGroupReceiptIfComplete(chat, ownMessage.Id, ownMessage.CreatedAt);
            }
            return;
        }

        if (receipt.MessageId != Guid.Empty)
        {
            RememberStatus(receipt.MessageId, read);
            ApplyVisibleReceipt(receipt.MessageId, read);
            ApplySidebarReceipt(receipt.MessageId);
            SaveStatusCacheAsync();
            return;
        }

        // Without a message id the receipt covers own messages up to its time, or all of them when no time is given.
        static bool CoversWatermark(DateTimeOffset createdAt, DateTimeOffset watermark) =>
            watermark == default || createdAt <= watermark;

        foreach (var known in KnownOwnMessages(receipt.ChatId).Where(x => CoversWatermark(x.CreatedAt, receipt.At)))
        {
            RememberStatus(known.Id, read);
            ApplyVisibleReceipt(known.Id, read);
            ApplySidebarReceipt(known.Id);
        }
        SaveStatusCacheAsync();
    }

    /// <summary>
    /// Combines own messages from the cache and from the visible list, removing duplicates by Id.
    /// Cached entries are listed first, so their CreatedAt wins.
    /// </summary>
    private IEnumerable<(Guid Id, DateTimeOffset CreatedAt)> KnownOwnMessages(Guid chatId)
    {
        var cached = _messageCache.TryGetValue(chatId, out var cache)
            ? cache.Items.Where(x => x.SenderId == _auth.CurrentUser?.Id)
                .Select(x => (x.Id, x.CreatedAt)) : [];
        var visible = Messages.Where(x => x.IsOwn && x.ChatId == chatId).Select(x => (x.Id, x.CreatedAt));
        return cached.Concat(visible).GroupBy(x => x.Id).Select(x => x.First());
    }

    private void ApplyVisibleReceipt(Guid messageId, bool read)
    {
        var item = Messages.FirstOrDefault(x => x.Id == messageId && x.IsOwn);
        item?.ApplyReceipt(read);
    }
    /// <summary>
    /// Updates every sidebar row whose last message is this own message, passing the row's current
    /// status to ResolveOwnMessageStatus.
    /// </summary>
    private void ApplySidebarReceipt(Guid messageId)
    {
        foreach (var chat in Chats.Where(x => x.LastMessageId == messageId && x.IsLastMessageOwn))
            chat.LastMessageStatus = ResolveOwnMessageStatus(messageId, chat.LastMessageStatus);
    }
}
