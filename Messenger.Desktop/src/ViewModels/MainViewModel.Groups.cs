/*
 * Handles the group and chat-info side of the main view model: creating and editing groups,
 * searching and selecting members, member permissions, leaving, clearing and closing chats, group
 * avatars, the media and link library, profile panels, and voice-recording activity signals sent
 * over the realtime channel. Commands that change a group call the API, which returns the updated
 * chat, and pass it to ApplyUpdatedChat. That method swaps the sidebar entry, reselects it and
 * raises change notifications for the derived group properties. Selected member candidates live in
 * a dictionary keyed by user id, kept in step by a PropertyChanged handler attached to each
 * candidate item. Typing, recording and candidate-search flows use cancellation token sources that
 * are cancelled before state is reset, so pending delayed work stops.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Decodes image bytes into a frozen BitmapImage scaled to decodeWidth pixels wide. OnLoad
    /// caching makes the decoder read the whole stream during EndInit, which is why the
    /// MemoryStream can be disposed when the method returns. Freeze lets the image be used from
    /// threads other than the one that created it.
    /// </summary>
    private static BitmapImage ToBitmap(byte[] bytes, int decodeWidth = 256)
    {
        using var ms = new MemoryStream(bytes);
        var b = new BitmapImage();
        b.BeginInit();
        b.CacheOption = BitmapCacheOption.OnLoad;
        b.DecodePixelWidth = decodeWidth;
        b.StreamSource = ms;
        b.EndInit();
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Waits two seconds and then reports typing stopped for chatId; cancelling ct during the wait
    /// skips the report entirely. _typingChatId is cleared only if it still names this chat, so a
    /// typing state started for another chat in the meantime stays set.
    /// </summary>
    private async Task StopTypingAfterDelayAsync(Guid chatId, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
            await _realtime.SetTypingAsync(chatId, false, ct);
            if (_typingChatId == chatId)
            {
                _typingChatId = null;
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Starting a recording first ends any text-typing indicator and cancels its debounce, so the
    /// chat shows only the recording activity. It then remembers which chat the recording belongs
    /// to and starts a background pulse that repeats the signal. Stopping uses the remembered chat
    /// id rather than SelectedChat, so the stop signal reaches the chat where recording began even
    /// if the selection changed.
    /// </summary>
    public async Task SetVoiceRecordingAsync(bool isRecording)
    {
        if (isRecording)
        {
            // When nothing is selected or sending is not allowed, no state changes, so a later
            // stop call has nothing from this start to undo.
            if (SelectedChat is null || !CanSendToSelectedChat)
            {
                return;
            }

            if (_typingChatId is { } typingChatId)
            {
                await _realtime.SetTypingAsync(typingChatId, false);
            }
            _typingChatId = null;
            _typingDebounce?.Cancel();
            _voiceRecordingChatId = SelectedChat.Id;
            await _realtime.SetTypingAsync(SelectedChat.Id, true, activity: "recording-voice");
            // The previous pulse source is cancelled and disposed before it is replaced, so the
            // earlier keep-alive loop ends instead of running alongside the new one.
            _voiceRecordingPulse?.Cancel();
            _voiceRecordingPulse?.Dispose();
            _voiceRecordingPulse = new CancellationTokenSource();
            // Fire-and-forget: the loop is never awaited and stops only through its token.
            _ = KeepVoiceRecordingActivityAliveAsync(SelectedChat.Id, _voiceRecordingPulse.Token);
            return;
        }

        // The pulse is cancelled on every stop call, even when no recording chat is remembered.
        _voiceRecordingPulse?.Cancel();
        _voiceRecordingPulse?.Dispose();
        _voiceRecordingPulse = null;

        if (_voiceRecordingChatId is not { } chatId)
        {
            return;
        }

        _voiceRecordingChatId = null;
        await _realtime.SetTypingAsync(chatId, false);
    }

    /// <summary>
    /// Repeats the recording activity every two seconds until cancelled. Cancellation during either
    /// the delay or the send surfaces as OperationCanceledException and ends the loop quietly.
    /// </summary>
    private async Task KeepVoiceRecordingActivityAliveAsync(Guid chatId, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                await _realtime.SetTypingAsync(chatId, true, ct, activity: "recording-voice");
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// SelectedSearchUser is cleared in finally, so it resets even when StartChatAsync throws. In
    /// that failure case the search text and results are left as they were.
    /// </summary>
    private async Task OpenSearchResultAsync(UserListItem user)
    {
        try
        {
            await StartChatAsync(user);
            SearchText = "";
            SearchResults.Clear();
        }
        finally
        {
            SelectedSearchUser = null;
        }
    }

    [RelayCommand]
    private async Task OpenGroupCreatorAsync()
    {
        // The awaited completed task only satisfies the async signature; everything below runs
        // synchronously.
        await Task.CompletedTask;
        // Cancelling the candidate search first stops a pending debounced search from running
        // after the lists are reset.
        _groupCandidateSearchCts?.Cancel();
        GroupName = "";
        GroupMemberSearch = "";
        GroupCandidates.Clear();
        _selectedGroupCandidates.Clear();
        // Paging restarts at page zero, with no further pages until a search term is entered.
        _groupCandidatePage = 0;
        _hasMoreGroupCandidates = false;
        GroupCandidateStatus = "Начните вводить имя, подразделение или внутренний номер";
        RefreshGroupCandidateSelectionState();
        IsGroupCreatorOpen = true;
    }

    /// <summary>
    /// Closing leaves paging state and the status text as they are; the next open resets them.
    /// </summary>
    [RelayCommand]
    private void CloseGroupCreator()
    {
        _groupCandidateSearchCts?.Cancel();
        IsGroupCreatorOpen = false;
        GroupName = "";
        GroupMemberSearch = "";
        GroupCandidates.Clear();
        _selectedGroupCandidates.Clear();
        RefreshGroupCandidateSelectionState();
    }

    [RelayCommand]
    private async Task OpenChatInfoAsync()
    {
        if (SelectedChat?.IsGroup == true)
        {
            // Reload the chat metadata when the group panel is opened so stale
            // local member copies cannot hide someone who was added elsewhere.
            var chat = await _api.GetChatAsync(SelectedChat.Id);
            ApplyUpdatedChat(chat);
            GroupName = SelectedChat.Title;
            GroupCandidates.Clear();
            _selectedGroupCandidates.Clear();
            RefreshGroupCandidateSelectionState();
            RefreshGroupMemberItems();
            // The first four attachments fill the shared-files preview, and every attachment
            // becomes a media catalog entry. Links are added later, by the scan in
            // OpenGroupMediaLibraryAsync.
            var attachments = await _api.GetChatAttachmentsAsync(SelectedChat.Id);
            Replace(GroupSharedFiles, attachments.Take(4));
            Replace(GroupMediaItems, attachments.Select(GroupMediaCatalogItem.FromAttachment));
            // Image thumbnails load in the background. The catalog refresh runs right away, so
            // counts are raised before any preview arrives.
            _ = LoadGroupMediaPreviewsAsync();
            RefreshGroupMediaCatalog();
            IsGroupInfoOpen = true;
        }
        else if (SelectedChat?.IsPrivate == true)
        {
            var peer = SelectedPeer;
            if (peer is null)
            {
                return;
            }
            ProfileInfoOverride = peer;
            ProfileInfoAvatar = SelectedChat.Avatar;
            // Raised by hand so bindings re-read these values after the override and avatar
            // change.
            OnPropertyChanged(nameof(ProfileInfoUser));
            OnPropertyChanged(nameof(ProfileInfoPhone));
            OnPropertyChanged(nameof(ProfileInfoAbout));
            IsProfileInfoOpen = true;
        }
    }

    /// <summary>
    /// Member candidates and selections are left untouched here; the next group OpenChatInfoAsync
    /// clears them.
    /// </summary>
    [RelayCommand]
    private void CloseGroupInfo()
    {
        IsGroupInfoOpen = false;
        IsEditingGroupName = false;
        IsAddingGroupMembers = false;
        GroupMemberSearch = "";
    }

    /// <summary>
    /// Opens the panel at once with search and filter reset, then scans message history in pages of
    /// 100. It starts with no cursor and then moves the cursor back to the oldest CreatedAt on each
    /// page. Http and https URLs in message text become link entries. The scan stops at an empty
    /// page, when HasMore is false, or once 2000 messages have been counted. With full pages that
    /// is twenty requests: 1900 scanned plus one page of 100 reaches 2000 and ends the loop.
    /// </summary>
    [RelayCommand]
    private async Task OpenGroupMediaLibraryAsync()
    {
        if (SelectedChat?.IsGroup != true)
        {
            return;
        }

        GroupMediaSearch = "";
        GroupMediaFilter = "Все";
        IsGroupMediaLibraryOpen = true;
        try
        {
            // URLs are not stored separately on the server. Build the media
            // catalog from the chat's message pages.
            var knownLinks = GroupMediaItems
                .Where(x => x.Url is not null)
                .Select(x => NormalizeLink(x.Url!))
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            DateTimeOffset? beforeCreatedAt = null;
            var scanned = 0;
            while (scanned < 2000)
            {
                var page = await _api.GetMessagesAsync(SelectedChat.Id, beforeCreatedAt, null, 100);
                if (page.Items.Count == 0)
                {
                    break;
                }
                foreach (var message in page.Items)
                {
                    // The pattern stops at whitespace, angle brackets and parentheses, so a link
                    // written inside parentheses ends before the closing one. Null text is scanned
                    // as empty.
                    foreach (Match match in Regex.Matches(message.Text ?? "", @"https?://[^\s<>()]+", RegexOptions.IgnoreCase))
                    {
                        // Trailing punctuation is stripped before normalizing. For example, a URL
                        // ending in "/." loses the dot in this trim and the slash in
                        // NormalizeLink.
                        var url = NormalizeLink(match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']'));
                        // Only absolute URIs are kept. knownLinks is seeded from catalog entries
                        // that already carry a URL and compares case-insensitively. Its Add
                        // returns false for a repeat, so reopening the library does not duplicate
                        // links.
                        if (Uri.TryCreate(url, UriKind.Absolute, out _) && knownLinks.Add(url))
                        {
                            GroupMediaItems.Add(GroupMediaCatalogItem.FromLink(url));
                        }
                    }
                }
                scanned += page.Items.Count;
                if (!page.HasMore)
                {
                    break;
                }
                // The next request asks for messages older than the oldest one on this page.
                beforeCreatedAt = page.Items.Min(x => x.CreatedAt);
            }

            RefreshGroupMediaCatalog();
        }
        catch (Exception ex)
        {
            // On failure, links found so far stay in GroupMediaItems, but the catalog refresh
            // above is skipped and only the status reports the error.
            Status = $"Не удалось загрузить ссылки: {ex.Message}";
        }
    }

    [RelayCommand]
    private void CloseGroupMediaLibrary() => IsGroupMediaLibraryOpen = false;

    /// <summary>
    /// A null or blank filter falls back to the show-all value.
    /// </summary>
    [RelayCommand]
    private void SetGroupMediaFilter(string filter) => GroupMediaFilter =
        string.IsNullOrWhiteSpace(filter) ? "Все" : filter;

    /// <summary>
    /// Called after GroupMediaItems or previews change, so the count texts and the filtered list
    /// are re-read by bindings.
    /// </summary>
    private void RefreshGroupMediaCatalog()
    {
        OnPropertyChanged(nameof(GroupSharedFilesText));
        OnPropertyChanged(nameof(GroupMediaAllText));
        OnPropertyChanged(nameof(GroupMediaImagesText));
        OnPropertyChanged(nameof(GroupMediaDocumentsText));
        OnPropertyChanged(nameof(GroupMediaAudioText));
        OnPropertyChanged(nameof(GroupMediaLinksText));
        OnPropertyChanged(nameof(FilteredGroupMediaItems));
    }

    /// <summary>
    /// Downloads previews one at a time for image attachments that lack one. The ToList snapshot
    /// matters because the link scan can add items to GroupMediaItems while this loop is awaiting.
    /// Enumerating the live collection would then throw.
    /// </summary>
    private async Task LoadGroupMediaPreviewsAsync()
    {
        foreach (var item in GroupMediaItems.Where(x => x.IsImage && x.Attachment is not null && x.Preview is null).ToList())
        {
            try
            {
                var bytes = await _api.GetAttachmentBytesAsync(item.Attachment!.Id);
                // Thumbnails decode 260 pixels wide instead of the 256 default.
                item.Preview = ToBitmap(bytes, 260);
            }
            catch
            {
                // Keep type-based thumbnail if the file is unavailable.
            }
        }
    }

    /// <summary>
    /// Produces a comparison key for a URL. Input that is not an absolute URI is returned
    /// unchanged. Otherwise the fragment is dropped and trailing slashes are trimmed, while the
    /// query string is kept. For example, a path of "/docs/" with fragment "#top" comes back with
    /// path "/docs" and no fragment.
    /// </summary>
    private static string NormalizeLink(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            return url;
        }
        var builder = new UriBuilder(uri) { Fragment = "" };
        // Only non-root paths are trimmed here; a bare root's slash is removed from the final
        // string instead.
        if (builder.Path.Length > 1)
        {
            builder.Path = builder.Path.TrimEnd('/');
        }
        return builder.Uri.AbsoluteUri.TrimEnd('/');
    }

    [RelayCommand]
    private void BeginRenameGroup()
    {
        GroupName = SelectedChat?.Title ?? "";
        IsEditingGroupName = true;
    }

    [RelayCommand]
    private void CancelRenameGroup()
    {
        GroupName = SelectedChat?.Title ?? "";
        IsEditingGroupName = false;
    }

    /// <summary>
    /// Blank names are ignored, and the name is trimmed before sending. Edit mode ends only after
    /// the rename and the chat update inside the lambda complete without throwing.
    /// </summary>
    [RelayCommand]
    private async Task RenameGroupAsync()
    {
        if (SelectedChat?.IsGroup != true || string.IsNullOrWhiteSpace(GroupName))
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.RenameGroupAsync(SelectedChat.Id, GroupName.Trim());
            ApplyUpdatedChat(chat);
            IsEditingGroupName = false;
        });
    }

    /// <summary>
    /// Opening keeps _selectedGroupCandidates, so members picked earlier stay selected while a new
    /// search runs.
    /// </summary>
    [RelayCommand]
    private void OpenAddGroupMembers()
    {
        GroupMemberSearch = "";
        GroupCandidates.Clear();
        GroupCandidateStatus = "Введите имя, подразделение или внутренний номер";
        IsAddingGroupMembers = true;
        _groupCandidateSearchCts?.Cancel();
    }

    [RelayCommand]
    private void CloseAddGroupMembers()
    {
        _groupCandidateSearchCts?.Cancel();
        IsAddingGroupMembers = false;
        GroupMemberSearch = "";
        GroupCandidates.Clear();
        _selectedGroupCandidates.Clear();
        RefreshGroupCandidateSelectionState();
    }

    /// <summary>
    /// Waits 350 ms and then starts the search. Cancelling ct during either phase ends the task
    /// quietly.
    /// </summary>
    private async Task DebouncedGroupCandidateSearchAsync(CancellationToken ct)
    {
        try
        {
            await Task.Delay(350, ct);
            await StartGroupCandidateSearchAsync(ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// Resets paging and loads the first page only for a non-blank term. A blank term leaves an
    /// empty list, no further pages and an empty status.
    /// </summary>
    private async Task StartGroupCandidateSearchAsync(CancellationToken ct)
    {
        GroupCandidates.Clear();
        _groupCandidatePage = 0;
        _hasMoreGroupCandidates = !string.IsNullOrWhiteSpace(GroupMemberSearch);
        GroupCandidateStatus = "";
        if (_hasMoreGroupCandidates)
        {
            await LoadMoreGroupCandidatesAsync(ct);
        }
    }

    /// <summary>
    /// Wraps a user as a selectable candidate. IsSelected is set from the dictionary before the
    /// handler is attached, so a user picked in an earlier search shows as selected again without
    /// writing back. Later toggles add this newest item under the user id, replacing any older item
    /// for that user, or remove the id.
    /// </summary>
    private UserListItem CreateGroupCandidate(UserDto user)
    {
        var item = ToUserItem(user);
        item.IsSelected = _selectedGroupCandidates.ContainsKey(user.Id);
        item.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(UserListItem.IsSelected))
            {
                return;
            }
            if (item.IsSelected)
            {
                _selectedGroupCandidates[item.Id] = item;
            }
            else
            {
                _selectedGroupCandidates.Remove(item.Id);
            }
            RefreshGroupCandidateSelectionState();
        };
        return item;
    }

    /// <summary>
    /// Raises the selection summary properties; called after the selection dictionary is changed or
    /// cleared.
    /// </summary>
    private void RefreshGroupCandidateSelectionState()
    {
        OnPropertyChanged(nameof(SelectedGroupCandidates));
        OnPropertyChanged(nameof(SelectedGroupCandidateCount));
        OnPropertyChanged(nameof(HasSelectedGroupCandidates));
        OnPropertyChanged(nameof(AddSelectedGroupMembersText));
    }

    /// <summary>
    /// Clearing IsSelected fires the candidate's handler, which removes it from the dictionary and
    /// refreshes the summary.
    /// </summary>
    [RelayCommand]
    private void RemoveSelectedGroupCandidate(UserListItem item)
    {
        if (item is not null)
        {
            item.IsSelected = false;
        }
    }

    /// <summary>
    /// Sends the ids of all selected candidates in one request. On success it resets the selection,
    /// the candidate list and add mode, and reports either the single-member message or the count.
    /// </summary>
    [RelayCommand]
    private async Task AddSelectedGroupMembersAsync()
    {
        if (SelectedChat?.IsGroup != true)
        {
            return;
        }
        // The users are captured before the await, so the status count matches what was sent.
        var selected = _selectedGroupCandidates.Values.Select(x => x.User).ToList();
        if (selected.Count == 0)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.AddGroupMembersAsync(
                SelectedChat.Id,
                selected.Select(x => x.Id).ToList());
            ApplyUpdatedChat(chat);
            _selectedGroupCandidates.Clear();
            RefreshGroupCandidateSelectionState();
            IsAddingGroupMembers = false;
            GroupCandidates.Clear();
            RefreshGroupMemberItems();
            Status = selected.Count == 1 ? "Участник добавлен" : $"Добавлено участников: {selected.Count}";
        });
    }

    /// <summary>
    /// Used as the command's CanExecute: managers can remove anyone except themselves.
    /// </summary>
    private bool CanRemoveGroupMember(GroupMemberItem? member) => CanManageSelectedGroup && member is not null && !member.IsCurrentUser;

    [RelayCommand(CanExecute = nameof(CanRemoveGroupMember))]
    private async Task RemoveGroupMemberAsync(GroupMemberItem? member)
    {
        // Repeats the CanExecute conditions except the manage right, and asks for confirmation
        // only after they pass.
        if (SelectedChat?.IsGroup != true || member is null || member.IsCurrentUser ||
            !await _confirmation.ConfirmRemoveGroupMemberAsync(member.DisplayName))
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.RemoveGroupMemberAsync(SelectedChat.Id, member.Id);
            ApplyUpdatedChat(chat);
            RefreshGroupMemberItems();
        });
    }

    /// <summary>
    /// Ownership cannot go to the current user or to the member already marked as creator.
    /// </summary>
    private bool CanTransferGroupOwnership(GroupMemberItem? member) => CanManageSelectedGroup && member is not null && !member.IsCurrentUser && !member.IsCreator;

    [RelayCommand(CanExecute = nameof(CanTransferGroupOwnership))]
    private async Task TransferGroupOwnershipAsync(GroupMemberItem? member)
    {
        if (SelectedChat?.IsGroup != true || member is null ||
            !await _confirmation.ConfirmTransferGroupOwnershipAsync(member.DisplayName))
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.TransferGroupOwnershipAsync(SelectedChat.Id, member.Id);
            ApplyUpdatedChat(chat);
            RefreshGroupMemberItems();
        });
    }

    /// <summary>
    /// Sends the inverse of the current only-admins flag; the new value comes back in the returned
    /// chat.
    /// </summary>
    [RelayCommand]
    private async Task ToggleGroupPostingModeAsync()
    {
        if (SelectedChat?.IsGroup != true || !CanManageSelectedGroup)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.UpdateGroupSettingsAsync(
                SelectedChat.Id, !SelectedChat.Chat.OnlyAdminsCanSend);
            ApplyUpdatedChat(chat);
        });
    }

    /// <summary>
    /// Flips admin status and passes the member's current posting right through unchanged.
    /// </summary>
    [RelayCommand]
    private async Task ToggleGroupAdministratorAsync(GroupMemberItem? member)
    {
        if (SelectedChat?.IsGroup != true || member is null || !CanManageSelectedGroup)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.UpdateGroupMemberPermissionsAsync(
                SelectedChat.Id, member.Id, !member.IsAdmin, member.CanSendMessages);
            ApplyUpdatedChat(chat);
        });
    }

    /// <summary>
    /// Admins are skipped. For everyone else the admin flag is sent as false and the posting right
    /// is inverted.
    /// </summary>
    [RelayCommand]
    private async Task ToggleGroupMemberPostingAsync(GroupMemberItem? member)
    {
        if (SelectedChat?.IsGroup != true || member is null || member.IsAdmin || !CanManageSelectedGroup)
        {
            return;
        }
        await RunAsync(async () =>
        {
            var chat = await _api.UpdateGroupMemberPermissionsAsync(
                SelectedChat.Id, member.Id, false, !member.CanSendMessages);
            ApplyUpdatedChat(chat);
        });
    }

    /// <summary>
    /// Refuses to leave when the current user is the only admin of a group that has other
    /// participants. For example, with three participants and one admin who is the current user,
    /// leaving is blocked; with two admins it proceeds. A sole participant may always leave.
    /// </summary>
    [RelayCommand]
    private async Task LeaveGroupAsync()
    {
        if (SelectedChat?.IsGroup != true ||
            !await _confirmation.ConfirmLeaveGroupAsync(SelectedChat.Title))
        {
            return;
        }
        var chat = SelectedChat;
        // Missing permission data counts as zero admins and not-admin, so the check passes and the
        // leave goes ahead.
        var adminCount = chat.Chat.MemberPermissions?.Count(x => x.IsAdmin) ?? 0;
        var currentUserIsAdmin = (chat.Chat.MemberPermissions ?? [])
            .FirstOrDefault(x => x.UserId == _auth.CurrentUser?.Id)?.IsAdmin ?? false;
        if (chat.Chat.Participants.Count > 1 && currentUserIsAdmin && adminCount == 1)
        {
            Status = "Вы единственный администратор группы. Перед выходом назначьте другого администратора.";
            WhatsAppDialog.Warn(System.Windows.Application.Current.MainWindow, "Нельзя покинуть группу", "Вы единственный администратор группы. Перед выходом назначьте другого администратора.");
            return;
        }
        // Failures are caught here rather than through RunAsync, and shown both in the status and
        // in a warning dialog.
        try
        {
            await _api.LeaveGroupAsync(chat.Id);
            // On success the chat is removed locally and deselected right away, and the info panel
            // is closed.
            Chats.Remove(chat);
            SelectedChat = null;
            IsGroupInfoOpen = false;
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            WhatsAppDialog.Warn(System.Windows.Application.Current.MainWindow, "Не удалось покинуть группу", ex.Message);
        }
    }

    /// <summary>
    /// Clears the chat only for the current user. After the server clear, locally stored history is
    /// dropped. Then the visible messages and the sidebar preview, unread count and mention flag
    /// are reset, and the total unread count is recalculated.
    /// </summary>
    [RelayCommand]
    private async Task ClearChatAsync()
    {
        var chat = SelectedChat;
        if (chat is null || !await _confirmation.ConfirmClearChatAsync(chat.Title))
        {
            return;
        }
        await RunAsync(async () =>
        {
            await _api.ClearChatAsync(chat.Id);
            await ForgetHistoryAsync(chat.Id);
            Messages.Clear();
            // No older pages remain after clearing, so loading more is turned off.
            _hasMoreMessages = false;
            OnPropertyChanged(nameof(HasMoreMessages));
            chat.LastMessagePreview = "";
            chat.LastMessageId = null;
            chat.UnreadCount = 0;
            chat.HasUnreadMention = false;
            RecalculateUnreadCount();
            Status = "Чат очищен только у вас";
        });
    }

    [RelayCommand]
    private async Task CloseChatAsync()
    {
        var chat = SelectedChat;
        if (chat is null || !await _confirmation.ConfirmCloseChatAsync(chat.Title))
        {
            return;
        }
        // SelectedChat is cleared only if it still points at this chat, since the selection can
        // change while the awaits run.
        await RunAsync(async () =>
        {
            await _api.CloseChatAsync(chat.Id);
            await ForgetHistoryAsync(chat.Id);
            Chats.Remove(chat);
            if (SelectedChat?.Id == chat.Id)
            {
                SelectedChat = null;
            }
            RecalculateUnreadCount();
            Status = "Чат закрыт";
        });
    }

    /// <summary>
    /// The picked file is deleted in finally whether the upload succeeds or fails, and a failed
    /// delete is ignored.
    /// </summary>
    [RelayCommand]
    private async Task UploadGroupAvatarAsync()
    {
        if (SelectedChat?.IsGroup != true || !CanManageSelectedGroup)
        {
            return;
        }
        var path = _avatarFilePicker.PickAvatar();
        if (path is null)
        {
            return;
        }
        try
        {
            await _api.UploadGroupAvatarAsync(SelectedChat.Id, path);
            // The cached avatar is dropped before reloading, so the old image is not reused.
            _groupAvatarCache.Remove(SelectedChat.Id);
            await LoadGroupAvatarAsync(SelectedChat.Id);
        }
        catch (Exception ex)
        {
            Status = ex.Message;
        }
        finally
        {
            try { File.Delete(path); } catch { }
        }
    }

    [RelayCommand]
    private async Task DeleteGroupAvatarAsync()
    {
        if (SelectedChat?.IsGroup != true || !CanManageSelectedGroup)
        {
            return;
        }
        await _api.DeleteGroupAvatarAsync(SelectedChat.Id);
        // Stores null under the id instead of removing the key, and clears the selected chat's
        // avatar directly.
        _groupAvatarCache[SelectedChat.Id] = null;
        SelectedChat.Avatar = null;
    }

    /// <summary>
    /// Replaces the chat's sidebar entry in place, or inserts it at the top when it is absent, and
    /// makes it the selected chat. Preview and read state are carried over from the old entry and
    /// then from the preview cache. Because SelectedChat becomes a new instance, the group-derived
    /// properties are raised afterwards.
    /// </summary>
    private void ApplyUpdatedChat(ChatDto chat)
    {
        var updated = ToChatItem(chat);
        var existing = Chats.FirstOrDefault(x => x.Id == chat.Id);
        // Index 0 is only a placeholder when there is no existing entry; that case uses Insert
        // instead.
        var index = existing is null ? 0 : Chats.IndexOf(existing);
        if (existing is not null)
        {
            // PATCH/membership responses may omit volatile preview/read state.
            // Carry those client-side projections forward.
            PreserveSidebarPreview(existing, updated);
        }
        RestoreSidebarPreviewFromCache(updated);
        // The flag is true only while the list and selection change, and finally resets it even if
        // that throws.
        _suppressChatSelectionChange = true;
        try
        {
            if (existing is not null)
            {
                Chats[index] = updated;
            }
            else
            {
                Chats.Insert(0, updated);
            }
            SelectedChat = updated;
        }
        finally
        {
            _suppressChatSelectionChange = false;
        }
        OnPropertyChanged(nameof(SelectedGroupMembers));
        OnPropertyChanged(nameof(SelectedGroupCreatorName));
        OnPropertyChanged(nameof(SelectedGroupMemberCountText));
        OnPropertyChanged(nameof(CanManageSelectedGroup));
        OnPropertyChanged(nameof(CanSendToSelectedChat));
        OnPropertyChanged(nameof(IsSelectedGroupReadOnly));
        if (IsGroupInfoOpen)
        {
            RefreshGroupMemberItems();
        }
    }

    [RelayCommand]
    private void CloseProfileInfo()
    {
        IsProfileInfoOpen = false;
        ProfileInfoOverride = null;
        ProfileInfoAvatar = null;
        OnPropertyChanged(nameof(ProfileInfoUser));
        OnPropertyChanged(nameof(ProfileInfoPhone));
        OnPropertyChanged(nameof(ProfileInfoAbout));
    }

    /// <summary>
    /// Looks up the mentioned user among the selected chat's participants. A null mention, or a
    /// user who is not a participant, opens nothing.
    /// </summary>
    [RelayCommand]
    private void OpenMentionProfile(MentionDto? mention)
    {
        var user = SelectedChat?.Chat.Participants.FirstOrDefault(x => x.Id == mention?.UserId);
        if (user is null)
        {
            return;
        }
        ProfileInfoOverride = user;
        ProfileInfoAvatar = null;
        OnPropertyChanged(nameof(ProfileInfoUser));
        OnPropertyChanged(nameof(ProfileInfoPhone));
        OnPropertyChanged(nameof(ProfileInfoAbout));
        IsProfileInfoOpen = true;
    }

    /// <summary>
    /// The preview opens only when the selected chat has an avatar.
    /// </summary>
    [RelayCommand]
    private void OpenAvatarPreview()
    {
        if (SelectedChat?.Avatar is not null)
        {
            IsAvatarPreviewOpen = true;
        }
    }

    [RelayCommand]
    private void CloseAvatarPreview()
    {
        IsAvatarPreviewOpen = false;
    }

}
