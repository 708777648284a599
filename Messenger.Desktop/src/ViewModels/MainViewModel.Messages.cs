/*
 * Drives the message-related screens of the main view model: message info and reaction panels,
 * forwarding, group creation, chat and call lists, opening a chat's history, favorites and
 * reactions. Most commands set an open or loading flag, call the API, fill an observable
 * collection, and on failure put the exception message into Status. Avatars are requested after
 * their list items are added, so lists appear before pictures do. Opening a chat is tied to a
 * selection version, and after each await the load checks that the same chat is still selected.
 * The forward picker's open, search refresh, forward and close steps all share ActionMessage and
 * ForwardTargets.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task OpenMessageInfoAsync(MessageListItem message)
    {
        // System messages have no receipts to show, and a null argument from the command binding
        // is ignored.
        if (message is null || message.IsSystem)
        {
            return;
        }

        ActionMessage = message;
        // Cleared before the await, so receipts from a previously opened message never appear
        // under this one while loading.
        MessageReceiptItems.Clear();
        // The message's own CreatedAt fills the time until the server's SentAt arrives, so the
        // panel is never opened without a time.
        MessageInfoSentAt = message.CreatedAt;
        IsMessageInfoOpen = true;
        IsLoadingMessageInfo = true;

        try
        {
            var info = await _api.GetMessageInfoAsync(message.Id);
            MessageInfoSentAt = info.SentAt.ToLocalTime();

            foreach (var receipt in info.Recipients)
            {
                var item = new MessageReceiptListItem(receipt);
                MessageReceiptItems.Add(item);

                if (receipt.HasAvatar)
                {
                    // Each avatar is fetched and decoded off the UI thread, and only the
                    // assignment to item.Avatar goes back through the dispatcher, because bound
                    // properties must change on the UI thread. The task is not awaited, so the
                    // receipt list finishes loading without waiting for pictures.
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            var bytes = await _avatars.GetAsync(receipt.UserId);
                            if (bytes is null)
                            {
                                return;
                            }

                            var image = ToBitmap(bytes, 256);
                            await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                                () => item.Avatar = image);
                        }
                        catch
                        {
                            // An avatar is decorative; receipts must remain visible if it fails.
                        }
                    });
                }
            }
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            // A failed load closes the panel rather than leaving an empty receipt list open.
            IsMessageInfoOpen = false;
        }
        finally
        {
            IsLoadingMessageInfo = false;
        }
    }

    [RelayCommand]
    private void CloseMessageInfo()
    {
        IsMessageInfoOpen = false;
        ActionMessage = null;
        MessageReceiptItems.Clear();
    }

    /// <summary>
    /// Uses the same open, load and close-on-failure order as the message info panel.
    /// ApplyOrLoadAvatar gets the item's setter as a callback, so the image is applied whenever it
    /// becomes available.
    /// </summary>
    public async Task OpenReactionDetailsAsync(Guid messageId)
    {
        ReactionDetailItems.Clear();
        IsReactionDetailsOpen = true;
        IsLoadingReactionDetails = true;

        try
        {
            var details = await _api.GetReactionDetailsAsync(messageId);
            foreach (var detail in details)
            {
                var item = new ReactionDetailListItem(detail);
                ReactionDetailItems.Add(item);
                ApplyOrLoadAvatar(detail.UserId, image => item.Avatar = image, detail.HasAvatar);
            }
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            IsReactionDetailsOpen = false;
        }
        finally
        {
            IsLoadingReactionDetails = false;
        }
    }

    [RelayCommand]
    private void CloseReactionDetails()
    {
        IsReactionDetailsOpen = false;
        ReactionDetailItems.Clear();
    }

    /// <summary>
    /// Only the current user's own messages that are neither system nor already deleted qualify;
    /// anything else returns without a status. The list item itself is not changed here; only
    /// Status reports the outcome.
    /// </summary>
    public async Task DeleteMessageForEveryoneAsync(MessageListItem message)
    {
        if (!message.IsOwn || message.IsSystem || message.IsDeleted)
        {
            return;
        }

        try
        {
            await _api.DeleteMessageForEveryoneAsync(message.Id);
            Status = "Сообщение удалено";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    [RelayCommand]
    private void OpenForwardPicker(MessageListItem message)
    {
        if (message is null || message.IsSystem)
        {
            return;
        }

        ActionMessage = message;
        // The search text is reset first, so the picker opens with every eligible chat listed.
        ForwardSearch = "";
        ReplaceForwardTargets(EligibleForwardChats(message)
            .Select(chat => new ForwardChatTargetItem(chat)));
        IsForwardPickerOpen = true;
    }

    /// <summary>
    /// A chat qualifies when it is not the message's own chat, the current user is a member, a
    /// group lets the user send, and a private chat does not include the message's sender unless
    /// the current user sent it. Example: forwarding Bob's message leaves out the private chat with
    /// Bob, while forwarding your own message keeps every private chat.
    /// </summary>
    private IEnumerable<ChatListItem> EligibleForwardChats(MessageListItem message)
        => Chats.Where(chat =>
            chat.Id != message.ChatId &&
            chat.IsCurrentUserMember &&
            (!chat.IsGroup || chat.Chat.CanCurrentUserSend) &&
            (!chat.IsPrivate ||
             message.Message.SenderId == _auth.CurrentUser?.Id ||
             !chat.Chat.Participants.Any(user => user.Id == message.Message.SenderId)));

    /// <summary>
    /// Rebuilds the picker for a search query. A non-empty query waits 250 ms first, so when the
    /// token is cancelled during that wait the delay throws and the refresh is dropped; an empty
    /// query refreshes at once.
    /// </summary>
    private async Task RefreshForwardTargetsAsync(string query, CancellationToken ct)
    {
        var message = ActionMessage;
        if (message is null)
        {
            return;
        }

        try
        {
            if (query.Length > 0)
            {
                await Task.Delay(250, ct);
            }

            // Selections are captured by SelectionKey before the list is rebuilt, so targets that
            // were checked stay checked when they reappear under the new query.
            var selected = ForwardTargets
                .Where(target => target.IsSelected)
                .Select(target => target.SelectionKey)
                .ToHashSet();

            var targets = EligibleForwardChats(message)
                .Where(chat => chat.Title.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(chat => new ForwardChatTargetItem(chat))
                .ToList();

            // User search starts at two characters. The current user and anyone already reachable
            // through a private chat in the filtered results are skipped, so a query matching both
            // the chat with Anna and the user Anna yields one Anna entry.
            if (query.Length >= 2)
            {
                var users = await _api.SearchUsersAsync(query, 1, 50, ct);
                var existingPeerIds = targets
                    .Select(target => target.ExistingChat)
                    .Where(chat => chat is not null && chat.IsPrivate)
                    .SelectMany(chat => chat!.Chat.Participants)
                    .Select(user => user.Id)
                    .ToHashSet();

                foreach (var user in users.Items.Where(user =>
                    user.Id != _auth.CurrentUser?.Id && !existingPeerIds.Contains(user.Id)))
                {
                    var target = new ForwardChatTargetItem(user);
                    targets.Add(target);
                    ApplyOrLoadAvatar(user.Id, image => target.Avatar = image, user.HasAvatar);
                }
            }

            // The search call can finish after the token was cancelled; returning here keeps the
            // stale result from replacing the list.
            if (ct.IsCancellationRequested)
            {
                return;
            }

            foreach (var target in targets)
            {
                target.IsSelected = selected.Contains(target.SelectionKey);
            }

            ReplaceForwardTargets(targets);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Every new item gets a handler so that toggling IsSelected refreshes the four derived
    /// selection properties. The same notifications are raised once after the rebuild, because the
    /// set of selected items has changed with it.
    /// </summary>
    private void ReplaceForwardTargets(IEnumerable<ForwardChatTargetItem> targets)
    {
        ForwardTargets.Clear();
        foreach (var target in targets)
        {
            target.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName != nameof(ForwardChatTargetItem.IsSelected))
                {
                    return;
                }

                OnPropertyChanged(nameof(SelectedForwardTargetCount));
                OnPropertyChanged(nameof(HasSelectedForwardTargets));
                OnPropertyChanged(nameof(ForwardButtonText));
                OnPropertyChanged(nameof(SelectedForwardTargetNames));
            };
            ForwardTargets.Add(target);
        }

        OnPropertyChanged(nameof(SelectedForwardTargetCount));
        OnPropertyChanged(nameof(HasSelectedForwardTargets));
        OnPropertyChanged(nameof(ForwardButtonText));
        OnPropertyChanged(nameof(SelectedForwardTargetNames));
    }

    [RelayCommand]
    private void CloseForwardPicker()
    {
        // Cancelling the pending search stops a delayed refresh from refilling ForwardTargets
        // after the picker has closed.
        _forwardSearchCts?.Cancel();
        IsForwardPickerOpen = false;
        ForwardTargets.Clear();
        ActionMessage = null;
        ForwardSearch = "";
    }

    [RelayCommand]
    private async Task ForwardSelectedAsync()
    {
        var message = ActionMessage;
        // The selection is copied to a list before any await, so later changes to ForwardTargets
        // do not alter what gets forwarded.
        var selectedTargets = ForwardTargets
            .Where(target => target.IsSelected)
            .ToList();
        if (message is null || selectedTargets.Count == 0)
        {
            return;
        }

        await RunAsync(async () =>
        {
            var targets = new List<Guid>(selectedTargets.Count);
            foreach (var target in selectedTargets)
            {
                // A target with an existing chat contributes its id; a user without one gets a
                // private chat created first, one awaited call per such user, in order.
                if (target.ChatId is { } existingChatId)
                {
                    targets.Add(existingChatId);
                }
                else if (target.UserId is { } userId)
                {
                    targets.Add((await _api.CreatePrivateChatAsync(userId)).Id);
                }
            }

            // Removes repeated ids, for example when a newly created private chat has the same id
            // as a chat that was also selected.
            targets = targets.Distinct().ToList();

            await _api.ForwardMessageAsync(message.Id, targets);
            IsForwardPickerOpen = false;
            ForwardTargets.Clear();
            ActionMessage = null;
            ForwardSearch = "";
            // One target gets a short confirmation; more than one puts the count in the status.
            Status = targets.Count == 1
                ? "Сообщение переслано"
                : $"Сообщение переслано в {targets.Count} чатов";
        });
    }

    [RelayCommand]
    private async Task CreateGroupAsync()
    {
        // The name is checked after trimming, so "  A " counts as one character and is rejected; 2
        // to 100 characters pass.
        var name = GroupName.Trim();
        var members = _selectedGroupCandidates.Keys.ToList();
        if (name.Length is < 2 or > 100)
        {
            Status = "Название группы должно содержать от 2 до 100 символов";
            return;
        }

        if (members.Count == 0)
        {
            Status = "Выберите хотя бы одного участника";
            return;
        }

        await RunAsync(async () =>
        {
            var chat = await _api.CreateGroupChatAsync(name, members);
            var item = ToChatItem(chat);
            // An entry with the same id is removed before inserting at the top, so the list never
            // holds the chat twice.
            var existing = Chats.FirstOrDefault(x => x.Id == item.Id);
            if (existing is not null)
            {
                Chats.Remove(existing);
            }

            Chats.Insert(0, item);
            // The new chat's realtime channel is joined before the creator form is reset, and the
            // chat is selected last.
            await _realtime.JoinChatAsync(item.Id);
            IsGroupCreatorOpen = false;
            GroupCandidates.Clear();
            _selectedGroupCandidates.Clear();
            RefreshGroupCandidateSelectionState();
            GroupMemberSearch = "";
            GroupName = "";
            SelectedChat = item;
            Status = $"Группа «{item.Title}» создана";
        });
    }

    [RelayCommand]
    private async Task LoadChatsAsync()
    {
        await RunAsync(async () =>
        {
            // The selection is remembered by id because Replace puts new item objects in the list.
            var selectedId = SelectedChat?.Id;
            // Group chats are always kept; other chats are dropped while their id is in
            // _hiddenEmptyChatIds. Chats with an unread mention sort first, then newest UpdatedAt
            // first.
            var chats = (await _api.GetChatsAsync())
                .Where(chat =>
                    string.Equals(chat.Type, "Group", StringComparison.OrdinalIgnoreCase) ||
                    !_hiddenEmptyChatIds.Contains(chat.Id))
                .Select(ToChatItem)
                .OrderByDescending(x => x.HasUnreadMention)
                .ThenByDescending(x => x.UpdatedAt)
                .ToList();
            PreserveRealtimeSidebarPreviews(chats);

            // The flag stays set while the list is replaced and the chat reselected, and finally
            // clears it even if either step throws.
            _suppressChatSelectionChange = true;
            try
            {
                Replace(Chats, chats);
                RecalculateUnreadCount();
                if (selectedId is not null)
                {
                    SelectedChat = Chats.FirstOrDefault(x => x.Id == selectedId);
                }
            }
            finally
            {
                _suppressChatSelectionChange = false;
            }
        });
    }

    [RelayCommand]
    private async Task LoadCallsAsync()
    {
        // A second call while a load is running returns at once instead of starting a parallel
        // load.
        if (IsCallsLoading)
        {
            return;
        }

        IsCallsLoading = true;
        try
        {
            var calls = (await _api.GetCallsAsync(100))
                .Select(call =>
                {
                    var item = new CallHistoryItem(call);
                    ApplyOrLoadAvatar(
                        call.OtherUserId,
                        image => item.Avatar = image,
                        call.OtherHasAvatar);
                    return item;
                })
                .ToList();
            Replace(Calls, calls);
            // selectFirst makes the newest visible call the selection after every reload.
            ApplyCallFilter(selectFirst: true);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            IsCallsLoading = false;
        }
    }

    [RelayCommand]
    private void SetCallFilter(string filter)
    {
        // A blank filter falls back to the value that ApplyCallFilter treats as matching every
        // call type.
        CallFilter = string.IsNullOrWhiteSpace(filter) ? "Все" : filter;
    }

    /// <summary>
    /// Keeps calls whose name contains the search text and that match the current type filter,
    /// newest first. A call shows a date header when its local date differs from the call before
    /// it. Example: calls at 18:00 and 09:00 today and 20:00 yesterday give headers on the first
    /// and third.
    /// </summary>
    private void ApplyCallFilter(bool selectFirst = false)
    {
        var query = CallSearch.Trim();
        var filtered = Calls
            .Where(call => (string.IsNullOrWhiteSpace(query) ||
                            call.OtherDisplayName.Contains(query, StringComparison.OrdinalIgnoreCase)) &&
                           (CallFilter == "Все" ||
                            (CallFilter == "Пропущенные" && call.IsMissed) ||
                            (CallFilter == "Входящие" && !call.IsOutgoing) ||
                            (CallFilter == "Исходящие" && call.IsOutgoing) ||
                            (CallFilter == "Видео" && call.IsVideo) ||
                            (CallFilter == "Аудио" && !call.IsVideo)))
            .OrderByDescending(call => call.Call.StartedAt)
            .ToList();
        DateTime? previousDate = null;
        foreach (var call in filtered)
        {
            var date = call.Call.StartedAt.ToLocalTime().Date;
            call.ShowDateHeader = previousDate != date;
            previousDate = date;
        }

        Replace(FilteredCalls, filtered);
        // Selection moves to the first visible call when asked to, or when the selected call was
        // filtered out; otherwise it is left as it was.
        if (selectFirst || SelectedCall is not null && !FilteredCalls.Contains(SelectedCall))
        {
            SelectedCall = FilteredCalls.FirstOrDefault();
        }
    }

    /// <summary>
    /// version identifies the selection that started this load; if the user picks another chat
    /// meanwhile, the remaining steps are skipped.
    /// </summary>
    private async Task LoadMessagesAsync(ChatListItem chat, long version)
    {
        if (version != _chatSelectionVersion || SelectedChat?.Id != chat.Id)
        {
            return;
        }

        IsOpeningChat = true;
        IsLoadingMessages = true;
        InitialMessagesLoading?.Invoke(chat.Id, version);
        // Cleared up front so the previous chat's messages never show under the newly selected
        // chat.
        Messages.Clear();
        try
        {
            await EnsureLocalHistoryAsync(chat.Id);

            if (!IsCurrentSelection())
            {
                return;
            }

            // With local history the thread renders at once and syncs with the server afterwards;
            // without it, the server sync is awaited before rendering.
            bool hadLocalHistory = Cache(chat.Id).IsLoaded;
            if (!hadLocalHistory)
            {
                await SynchronizeHistoryAsync(chat.Id);
            }

            if (!IsCurrentSelection())
            {
                return;
            }

            // Render strictly from persistent memory; network work has already completed.
            var cache = Cache(chat.Id);
            // If items from an earlier visit are retained, display starts at the oldest retained
            // message's time, so the thread keeps its previous depth; otherwise only the last
            // MessagePageSize cached items are shown. Example: retained items from 10:00 onward
            // bring back every cached item from 10:00.
            var visibleCached = cache.VisibleItems;
            var firstRetained = visibleCached is not null && visibleCached.Length > 0
                ? visibleCached.Min(m => m.Message.CreatedAt)
                : DateTimeOffset.MaxValue;
            var cached = visibleCached is not null && visibleCached.Length > 0
                ? cache.Items.Where(m => m.CreatedAt >= firstRetained).ToArray()
                : [.. cache.Items.TakeLast(MessagePageSize)];
            // Falls back to the last page when no cached item reaches back to the retained range.
            if (cached.Length == 0 && cache.Items.Count > 0)
            {
                cached = [.. cache.Items.TakeLast(MessagePageSize)];
            }

            // Retained items are reused by id, so their existing state carries over and only new
            // DTOs are converted.
            var retained = visibleCached is not null
                ? visibleCached.ToDictionary(m => m.Id)
                : null;
            Replace(Messages, cached.Select(dto =>
                retained is not null && retained.TryGetValue(dto.Id, out var existing)
                    ? existing
                    : ToMessageItem(dto)));
            ApplyConferenceParticipantCount(
                chat.Id,
                _conferenceParticipantCounts.GetValueOrDefault(chat.Id));
            RefreshMessageLayout();
            ApplyUnreadSeparator(chat.Id);
            // More history exists when the cache reports it or when the cache holds more items
            // than are displayed.
            _hasMoreMessages = cache.HasMore || cache.Items.Count > Messages.Count;
            OnPropertyChanged(nameof(HasMoreMessages));

            // An empty private chat is tracked as a draft; any chat with messages, and any group,
            // stops being a draft or hidden.
            if (Messages.Count > 0 || !chat.IsPrivate)
            {
                _draftChatIds.Remove(chat.Id);
                _hiddenEmptyChatIds.Remove(chat.Id);
            }
            else
            {
                _draftChatIds.Add(chat.Id);
            }

            if (hadLocalHistory)
            {
                // Persistent memory is enough to open the thread; the server synchronizes afterward.
                _ = SynchronizeHistoryAsync(chat.Id);
            }
        }
        finally
        {
            // Only the current selection clears the loading flag and raises the loaded event; a
            // newer selection manages those itself.
            if (IsCurrentSelection())
            {
                IsLoadingMessages = false;
                InitialMessagesLoaded?.Invoke(chat.Id, version);
            }
        }

        if (!IsCurrentSelection())
        {
            return;
        }

        try
        {
            // Marking read happens after rendering and only while this chat is still selected, and
            // a failure only shows in Status under the same condition.
            await _api.MarkReadAsync(chat.Id, _historyLifetime.Token);
        }
        catch (Exception ex)
        {
            if (IsCurrentSelection())
            {
                Status = ex.Message;
            }
        }

        bool IsCurrentSelection() =>
            version == _chatSelectionVersion && SelectedChat?.Id == chat.Id;
    }

    public async Task ToggleFavoriteAsync(MessageListItem message)
    {
        try
        {
            // The API call comes first, so a failure leaves IsFavorite and the favorites list
            // unchanged and only sets Status.
            if (message.IsFavorite)
            {
                await _api.RemoveFavoriteAsync(message.Id);
                message.IsFavorite = false;

                var item = FavoriteMessages.FirstOrDefault(x => x.Id == message.Id);
                if (item is not null)
                {
                    FavoriteMessages.Remove(item);
                }

                Status = "Удалено из избранного";
                return;
            }

            await _api.AddFavoriteAsync(message.Id);
            message.IsFavorite = true;
            Status = "Добавлено в избранное";
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public async Task ToggleReactionAsync(Guid messageId, string emoji)
    {
        try
        {
            var reactions = await _api.ToggleReactionAsync(messageId, emoji);
            // The server returns the reactions after the toggle, and those are applied to the
            // message by id.
            ApplyReactions(messageId, reactions);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public async Task LoadFavoritesAsync()
    {
        try
        {
            var messages = await _api.GetFavoriteMessagesAsync(200);
            Replace(FavoriteMessages, messages.Select(ToMessageItem));
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
    }

    public async Task OpenFavoriteMessageAsync(MessageListItem message)
    {
        // An unknown chat triggers one chat list reload before the method gives up.
        var chat = Chats.FirstOrDefault(x => x.Id == message.ChatId);
        if (chat is null)
        {
            await LoadChatsAsync();
            chat = Chats.FirstOrDefault(x => x.Id == message.ChatId);
        }

        if (chat is null)
        {
            return;
        }

        SelectedChat = chat;

        // Waits in 40 ms steps while a load runs, pages in older history while more exists, and
        // stops once the message is present or no history remains. The 100-iteration limit bounds
        // the loop.
        var attempt = 0;
        while (attempt < 100 && (IsLoadingMessages || Messages.All(x => x.Id != message.Id)))
        {
            if (IsLoadingMessages)
            {
                await Task.Delay(40);
            }
            else if (HasMoreMessages)
            {
                await LoadOlderAsync();
            }
            else
            {
                break;
            }

            attempt++;
        }
    }
}
