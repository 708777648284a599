/*
 * Pages group-member candidates and older chat history, sends messages, and restores chats that
 * are missing from the list. Both loaders set a busy flag before awaiting and clear it in finally.
 * After each await they drop results that no longer match: the search text for candidates, or the
 * selection version, chat id and history epoch for history. Sending captures the text, reply
 * target and chat up front. On failure it puts the text back and reports the error in Status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    public async Task LoadMoreGroupCandidatesAsync(CancellationToken ct)
    {
        // Because && binds tighter than ||, this returns when neither the creator nor
        // adding-to-a-selected-group is active, when a load is running, or when no pages remain.
        if (!IsGroupCreatorOpen && !(IsAddingGroupMembers && SelectedChat?.IsGroup == true) ||
            IsLoadingGroupCandidates || !_hasMoreGroupCandidates)
            return;
        IsLoadingGroupCandidates = true;
        var query = GroupMemberSearch.Trim();
        var page = _groupCandidatePage + 1;
        try
        {
            var result = IsAddingGroupMembers && SelectedChat?.IsGroup == true
                ? await _api.SearchGroupCandidatesAsync(SelectedChat.Id, query, page, 30, ct)
                : await _api.SearchUsersAsync(query, page, 30, ct);
            // If the search text changed during the call, the page is dropped and the page counter
            // stays put.
            if (query != GroupMemberSearch.Trim())
                return;
            // The current user and any candidate already listed are skipped, so overlapping pages
            // add no duplicates.
            foreach (var user in result.Items.Where(x =>
                         x.Id != _auth.CurrentUser?.Id &&
                         GroupCandidates.All(y => y.Id != x.Id)))
                GroupCandidates.Add(CreateGroupCandidate(user));
            _groupCandidatePage = page;
            // For example, page 2 of size 30 with 75 total gives 60 < 75, so more remain; page 3
            // gives 90, which ends paging.
            _hasMoreGroupCandidates = page * result.PageSize < result.TotalCount;
            GroupCandidateStatus = result.TotalCount == 0 ? "Ничего не найдено" :
                _hasMoreGroupCandidates ? $"Показано {GroupCandidates.Count} из {result.TotalCount}" :
                $"Найдено: {result.TotalCount}";
        }
        catch (OperationCanceledException) { }
        catch (Exception exception) { GroupCandidateStatus = exception.Message; }
        finally { IsLoadingGroupCandidates = false; }
    }

    [RelayCommand]
    public async Task LoadOlderAsync()
    {
        if (SelectedChat is null || Messages.Count == 0 || IsOpeningChat ||
            IsLoadingMessages || !_hasMoreMessages)
            return;

        var chatId = SelectedChat.Id;
        // The selection version and history epoch are captured so the results can be discarded if
        // either changes while awaiting.
        var version = _chatSelectionVersion;
        var historyEpoch = _historyEpochs.GetValueOrDefault(chatId);
        IsLoadingMessages = true;
        // Any earlier older-history request is cancelled before a new one starts. The new source
        // is linked to the history lifetime, so ending that lifetime cancels this request too.
        _olderHistoryCts?.Cancel();
        _olderHistoryCts?.Dispose();
        _olderHistoryCts = CancellationTokenSource.CreateLinkedTokenSource(_historyLifetime.Token);
        var cts = _olderHistoryCts;
        var historyRead = BeginHistoryRead(chatId);
        try
        {
            // The anchor is the oldest shown message, with Id breaking ties between equal
            // timestamps; both the time and the Id are sent to the server.
            var first = Messages.OrderBy(m => m.Message.CreatedAt).ThenBy(m => m.Id).First();
            var before = first.Message.CreatedAt;
            var cache = Cache(chatId);
            // The local cache is tried first, taking up to a page of non-deleted items older than the
            // anchor. The server is queried only when the cache has none.
            var localItems = cache.Items.Where(x => !x.IsDeleted && x.CreatedAt < before).TakeLast(MessagePageSize).ToArray();
            MessagePage page;
            if (localItems.Length == 0)
            {
                page = await _api.GetMessagesAsync(
                    chatId, before, pageSize: MessagePageSize, beforeId: first.Id, cancellationToken: cts.Token);
            }
            else
            {
                // localItems is non-empty here, so the Any check is true and HasMore is true.
                // Paging therefore continues from the cache until nothing older remains there, and
                // then the server is asked.
                page = new MessagePage(
                    localItems,
                    cache.HasMore || cache.Items.Any(x => !x.IsDeleted && x.CreatedAt < before));
            }
            if (version != _chatSelectionVersion ||
                SelectedChat?.Id != chatId ||
                historyEpoch != _historyEpochs.GetValueOrDefault(chatId))
                return;

            var fetched = page.Items.ToDictionary(m => m.Id);
            historyRead.Apply(fetched);
            var existingIds = Messages.Select(x => x.Id).ToHashSet();
            var older = fetched.Values
                .Where(x => !existingIds.Contains(x.Id))
                .OrderBy(x => x.CreatedAt)
                .Select(ToMessageItem)
                .ToList();
            // Inserting newest-first at index 0 keeps the batch ascending: for [a, b, c], c then b
            // then a are inserted, giving a, b, c before the existing items.
            for (var index = older.Count - 1; index >= 0; index--)
                Messages.Insert(0, older[index]);
            // Only server pages are merged into the cache, since local pages came from it.
            if (localItems.Length == 0)
                MergeCachedMessages(chatId, fetched.Values.ToArray(), page.HasMore);
            ScheduleHistorySave(chatId);
            _hasMoreMessages = page.HasMore;
            OnPropertyChanged(nameof(HasMoreMessages));
            RefreshMessageLayout();
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception exception)
        {
            if (version == _chatSelectionVersion) Status = exception.Message;
        }
        finally
        {
            EndHistoryRead(chatId, historyRead);
            // The flag is cleared only while the same selection is still current.
            if (version == _chatSelectionVersion) IsLoadingMessages = false;
        }
    }

    private async Task RecoverMissingChatAsync(Guid chatId)
    {
        // Add returns false when a recovery for this chat is already running, so concurrent calls
        // return at once.
        if (!_recoveringMissingChats.Add(chatId)) return;
        try
        {
            var chat = await _api.GetChatAsync(chatId);
            if (!chat.IsCurrentUserMember)
                return;

            if (Chats.FirstOrDefault(x => x.Id == chatId) is null)
            {
                Chats.Insert(0, ToChatItem(chat));
            }

            // Taking and removing the pending messages in one call means they are replayed once.
            // If the fetch throws, they stay queued.
            if (!_pendingMessagesForMissingChats.Remove(chatId, out var messages))
                return;

            foreach (var message in messages.OrderBy(x => x.CreatedAt))
            {
                UpdateChatPreview(message);
            }

            var item = Chats.FirstOrDefault(x => x.Id == chatId);
            if (item is not null && SelectedChat?.Id != chatId)
            {
                // Only messages from other users count as unread, and only when the chat is not
                // open.
                item.UnreadCount += messages.Count(x => x.SenderId != _auth.CurrentUser?.Id);
                RecalculateUnreadCount();
            }
        }
        catch
        {
        }
        finally
        {
            _recoveringMissingChats.Remove(chatId);
        }
    }

    [RelayCommand]
    public async Task SendAsync()
    {
        if (SelectedChat is null || !SelectedChat.IsCurrentUserMember ||
            (string.IsNullOrWhiteSpace(MessageText) && PendingFiles.Count == 0) || IsUploading)
            return;
        // The text is left in the input so the user can resend it later.
        if (!IsConnectionAvailable)
        {
            Status = "Нет подключения к серверу. Сообщение сохранено в поле ввода.";
            return;
        }
        // Typing is turned off before sending, and the pending debounce is cancelled so it cannot
        // turn typing back on.
        if (_typingChatId is { } typingChatId)
            await _realtime.SetTypingAsync(typingChatId, false);
        _typingChatId = null;
        _typingDebounce?.Cancel();
        var text = MessageText;
        var replyTo = ReplyingTo?.Id;
        // The chat and its mentions are taken before awaiting because the selection may change
        // during the send.
        var chat = SelectedChat;
        var mentions = MentionedUserIds(text);
        try
        {
            if (PersonalReply is { } reply)
            {
                // A personal reply forwards the source message into this chat, and the forwarded
                // copy's Id becomes the reply target.
                var forwarded = await _api.ForwardMessageAsync(
                    reply.SourceMessageId, new[] { chat.Id });
                replyTo = (forwarded.FirstOrDefault()
                    ?? throw new InvalidOperationException("Не удалось прикрепить исходное сообщение.")).Id;
            }
            if (PendingFiles.Count > 0)
                await UploadPendingFilesAsync(text, replyTo);
            else if (!string.IsNullOrWhiteSpace(text))
            {
                var sent = await _api.SendMessageAsync(
                    chat.Id, text, replyTo, mentions);
                _draftChatIds.Remove(chat.Id);
                Upsert(sent, true);
                UpdateChatPreview(sent);
            }
            MessageText = "";
            ReplyingTo = null;
            // A personal reply (a reply by forwarding) applies to the sent message only.
            PersonalReply = null;
            IsMentionPickerOpen = false;
        }
        catch (Exception exception)
        {
            // The text is restored only if the field is blank, so anything typed since is kept.
            if (string.IsNullOrWhiteSpace(MessageText)) MessageText = text;
            Status = $"Не удалось отправить: {exception.Message}";
        }
    }
}
