/*
 * These handlers are the partial change hooks for the view model's observable properties, run
 * after each property gets a new value. Changing the selected chat is the largest path: it saves
 * or drops per-chat state, turns off typing and recording signals through `_realtime`, cancels
 * background work and raises notifications for properties computed from the selection before it
 * starts loading messages. Text-driven searches and the typing signal share one pattern: cancel
 * the previous `CancellationTokenSource`, create a new one and start a fire-and-forget task with
 * its token, so only the latest input finishes. The admin, settings and profile hooks mostly raise
 * notifications for derived validation and visibility properties.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    partial void OnSelectedChatChanged(ChatListItem? oldValue, ChatListItem? newValue)
    {
        // While the suppress flag is set, a selection change skips every reset and load below.
        if (_suppressChatSelectionChange) return;

        // Visible messages are cached only when every loaded message belongs to the old chat and
        // loading has finished, so a half-loaded or mixed list is never saved. An empty list
        // passes `All`, so the cache is then set to an empty array.
        if (oldValue is not null && Messages.All(m => m.ChatId == oldValue.Id) && !IsOpeningChat)
            Cache(oldValue.Id).VisibleItems = Messages.ToArray();

        IsMentionPickerOpen = false;
        MentionCandidates.Clear();
        MentionQuery = string.Empty;

        // Typing-off is sent without awaiting, so switching chats never waits on the network.
        if (_typingChatId is { } previousChatId)
            _ = _realtime.SetTypingAsync(previousChatId, false);

        _typingChatId = null;
        _typingDebounce?.Cancel();

        // Voice recording is reported through the same typing call, so it is switched off the same
        // way.
        if (_voiceRecordingChatId is { } previousRecordingChatId)
            _ = _realtime.SetTypingAsync(previousRecordingChatId, false);
        _voiceRecordingChatId = null;
        _voiceRecordingPulse?.Cancel();
        _voiceRecordingPulse?.Dispose();
        _voiceRecordingPulse = null;

        // Pending attachments are deleted only when the chat id really changes; selecting the same
        // chat again keeps them.
        if (oldValue?.Id != newValue?.Id && PendingFiles.Count > 0)
        {
            foreach (var file in PendingFiles.ToList())
                DeleteTemporary(file);
            PendingFiles.Clear();
        }
        // When the user switches away without sending, remove the temporary
        // row and do not delete any persisted chat history.
        if (oldValue is { IsPrivate: true } && newValue?.Id != oldValue.Id && _draftChatIds.Contains(oldValue.Id))
        {
            // Putting the id in `_hiddenEmptyChatIds` keeps the discarded draft out of the list
            // until a search selects it again, which removes it from that set.
            _draftChatIds.Remove(oldValue.Id);
            _hiddenEmptyChatIds.Add(oldValue.Id);
            Chats.Remove(oldValue);
        }
        // Each selection gets a new version number, incremented atomically, and it is passed to
        // the load or the clear event so work can be tied to the selection that started it.
        var selectionVersion = Interlocked.Increment(ref _chatSelectionVersion);
        _olderHistoryCts?.Cancel();
        // `IsOpeningChat` stays true while the new chat loads, which blocks the cache write at the
        // next switch until loading ends.
        IsOpeningChat = newValue is not null;
        IsLoadingMessages = newValue is not null;
        _hasMoreMessages = false;
        // The backing field is set directly, so the change notification has to be raised by hand.
        OnPropertyChanged(nameof(HasMoreMessages));

        ReplyingTo = null;
        PersonalReply = null;
        IsGroupInfoOpen = false;
        IsProfileInfoOpen = false;
        IsAvatarPreviewOpen = false;
        ProfileInfoOverride = null;
        ProfileInfoAvatar = null;
        // These properties are computed from the selected chat and have no setters that fire, so
        // each one is notified explicitly.
        OnPropertyChanged(nameof(ProfileInfoUser));
        OnPropertyChanged(nameof(ProfileInfoPhone));
        OnPropertyChanged(nameof(ProfileInfoAbout));
        OnPropertyChanged(nameof(SelectedGroupMembers));
        OnPropertyChanged(nameof(SelectedGroupCreatorName));
        OnPropertyChanged(nameof(SelectedGroupMemberCountText));
        OnPropertyChanged(nameof(CanManageSelectedGroup));
        OnPropertyChanged(nameof(SelectedPeer));
        OnPropertyChanged(nameof(SelectedPeerPhone));
        OnPropertyChanged(nameof(SelectedPeerAbout));
        OnPropertyChanged(nameof(CanSendToSelectedChat));
        OnPropertyChanged(nameof(CanSendNow));
        OnPropertyChanged(nameof(IsSelectedGroupReadOnly));

        if (newValue is not null)
        {
            // The unread count is stored before it is zeroed: a chat with 5 unread records 5 here
            // and its badge then shows 0.
            _unreadBoundaryCounts[newValue.Id] = newValue.UnreadCount;
            newValue.UnreadCount = 0;
            newValue.HasUnreadMention = false;
            // The total is recalculated after this chat's count is zeroed, so it no longer
            // includes it.
            RecalculateUnreadCount();
            _ = _realtime.JoinChatAsync(newValue.Id);
            LoadMessagesAsync(newValue, selectionVersion);
        }
        else
        {
            // On deselect, listeners get a null chat with the current version before the message
            // list is cleared.
            InitialMessagesLoading?.Invoke(null, selectionVersion);
            Messages.Clear();
        }
    }

    partial void OnSelectedSearchChatChanged(ChatListItem? value)
    {
        if (value is null) return;
        // A chosen search result that is not in the list is inserted at the top and taken out of
        // the hidden set.
        if (Chats.All(chat => chat.Id != value.Id))
        {
            _hiddenEmptyChatIds.Remove(value.Id);
            Chats.Insert(0, value);
        }
        // Setting `SelectedChat` runs `OnSelectedChatChanged`, which does the full switch.
        SelectedChat = value;
        SearchText = string.Empty;
        ChatSearchResults.Clear();
        SearchResults.Clear();
        // Resetting to null calls this handler again, and it returns at once on the null check.
        SelectedSearchChat = null;
    }

    partial void OnSelectedSearchUserChanged(UserListItem? value)
    {
        if (value is not null)
            _ = OpenSearchResultAsync(value);
    }

    partial void OnMessageTextChanged(string value)
    {
        OnPropertyChanged(nameof(ComposerMentionNames));
        _typingDebounce?.Cancel();
        _typingDebounce?.Dispose();
        // A new token for each edit cancels the stop-typing timer of the previous keystroke, so
        // typing-off is sent only after a pause in input.
        _typingDebounce = new CancellationTokenSource();

        // Mention candidates are updated before the send check, so they refresh even when sending
        // is not allowed.
        UpdateMentionCandidates(value);

        if (SelectedChat is null || !CanSendToSelectedChat) return;
        // Clearing the text turns typing off at once instead of waiting for the delay.
        if (string.IsNullOrEmpty(value))
        {
            if (_typingChatId is { } chatId) _ = _realtime.SetTypingAsync(chatId, false);
            _typingChatId = null;
            return;
        }

        _typingChatId = SelectedChat.Id;
        _ = _realtime.SetTypingAsync(SelectedChat.Id, true);
        _ = StopTypingAfterDelayAsync(SelectedChat.Id, _typingDebounce.Token);
    }

    partial void OnSearchTextChanged(string value)
    {
        _searchDebounce?.Cancel();
        _searchDebounce?.Dispose();
        _searchDebounce = new CancellationTokenSource();
        // Fewer than two non-space characters clears the results without a search. For example, "
        // a " trims to "a", which has length 1. A search that is still waiting was already
        // cancelled above.
        if (value.Trim().Length < 2)
        {
            SearchResults.Clear();
            ChatSearchResults.Clear();
            return;
        }
        _ = DebouncedSearchAsync(value.Trim(), _searchDebounce.Token);
    }

    partial void OnIsBusyChanged(bool value)
    {
        NotifyAdminActionState();
        OnPropertyChanged(nameof(CanConfirmAdminPasswordReset));
        OnPropertyChanged(nameof(CanSaveAdminUser));
    }

    partial void OnSelectedAdminUserChanged(UserDto? value)
    {
        // A null selection leaves the editor fields as they were and only refreshes the derived
        // state below.
        if (value is not null)
        {
            var names = SplitName(value); AdminLogin = value.Login; AdminLastName = names.Last;
            AdminFirstName = names.First; AdminMiddleName = names.Middle;
            AdminDisplayName = value.DisplayName; AdminDepartment = value.Department ?? "";
            AdminPosition = value.Position ?? ""; AdminRole = value.Role;
            AdminAccountType = value.AccountType; AdminServiceName = value.ServiceName ?? "";
            // Password fields are always emptied, so no password carries over from one selected
            // user to the next.
            AdminTemporaryPassword = AdminConfirmPassword = "";
        }
        OnPropertyChanged(nameof(IsAdminEditMode)); OnPropertyChanged(nameof(AdminEditorTitle)); OnPropertyChanged(nameof(CanSaveAdminUser));
        NotifyAdminActionState();
    }

    partial void OnAdminLoginChanged(string value) => OnPropertyChanged(nameof(CanSaveAdminUser));
    partial void OnAdminLastNameChanged(string value) => OnPropertyChanged(nameof(CanSaveAdminUser));
    partial void OnAdminFirstNameChanged(string value) => OnPropertyChanged(nameof(CanSaveAdminUser));
    partial void OnAdminAccountTypeChanged(string value)
    {
        // Duty service accounts always get the least-privilege role.
        OnPropertyChanged(nameof(IsAdminDutyService));
        if (IsAdminDutyService) AdminRole = "User";
        OnPropertyChanged(nameof(CanSaveAdminUser));
    }
    partial void OnAdminServiceNameChanged(string value) => OnPropertyChanged(nameof(CanSaveAdminUser));
    partial void OnAdminTemporaryPasswordChanged(string value) => NotifyAdminPasswordValidation();
    partial void OnAdminConfirmPasswordChanged(string value) => NotifyAdminPasswordValidation();
    partial void OnAdminSearchChanged(string value)
    {
        // Both visibility flags depend on the search text, so they are refreshed before the search
        // is queued.
        OnPropertyChanged(nameof(IsAdminSearchPromptVisible));
        OnPropertyChanged(nameof(IsAdminNoResultsVisible));
        QueueAdminSearch();
    }
    partial void OnAdminFilteredCountChanged(int value) => OnPropertyChanged(nameof(IsAdminNoResultsVisible));
    /// <summary>
    /// Paging buttons depend on the loading flag, so they are re-evaluated whenever loading starts
    /// or stops.
    /// </summary>
    partial void OnIsAdminLoadingChanged(bool value)
    {
        OnPropertyChanged(nameof(IsAdminNoResultsVisible));
        OnPropertyChanged(nameof(CanGoPreviousAdminPage));
        OnPropertyChanged(nameof(CanGoNextAdminPage));
    }

    partial void OnOwnAvatarChanged(BitmapImage? value) => OnPropertyChanged(nameof(HasOwnAvatar));
    partial void OnSettingsCurrentPasswordChanged(string value) => NotifySettingsPasswordValidation();
    partial void OnSettingsNewPasswordChanged(string value) => NotifySettingsPasswordValidation();
    partial void OnSettingsConfirmPasswordChanged(string value) => NotifySettingsPasswordValidation();
    partial void OnProfileLastNameChanged(string value) => OnPropertyChanged(nameof(HasProfileLastNameError));
    partial void OnProfileFirstNameChanged(string value) => OnPropertyChanged(nameof(HasProfileFirstNameError));
    partial void OnIsAccountSettingsOpenChanged(bool value) => OnPropertyChanged(nameof(AccountSettingsChevron));

    partial void OnAdminFilterChanged(string value) => QueueAdminSearch();

    partial void OnSelectedCallChanged(CallHistoryItem? value) => OnPropertyChanged(nameof(HasSelectedCall));
    partial void OnCallSearchChanged(string value) => ApplyCallFilter(false);
    partial void OnCallFilterChanged(string value) => ApplyCallFilter(false);

    partial void OnGroupMediaSearchChanged(string value) => OnPropertyChanged(nameof(FilteredGroupMediaItems));
    partial void OnGroupMediaFilterChanged(string value) => OnPropertyChanged(nameof(FilteredGroupMediaItems));

    /// <summary>
    /// Unlike the main search, this search has no minimum length, so an empty query also refreshes
    /// the targets.
    /// </summary>
    partial void OnForwardSearchChanged(string value)
    {
        _forwardSearchCts?.Cancel();
        _forwardSearchCts?.Dispose();
        _forwardSearchCts = new CancellationTokenSource();
        _ = RefreshForwardTargetsAsync(value.Trim(), _forwardSearchCts.Token);
    }

    partial void OnGroupMemberSearchChanged(string value)
    {
        // Group candidate searches run only while members are being added or the group creator is
        // open. In any other state, edits to this text are ignored.
        if (!IsAddingGroupMembers && !IsGroupCreatorOpen) return;
        _groupCandidateSearchCts?.Cancel();
        // Blank input clears the candidates, resets paging to page 0 and shows the prompt status
        // instead of searching.
        if (string.IsNullOrWhiteSpace(value))
        {
            GroupCandidates.Clear();
            _groupCandidatePage = 0;
            _hasMoreGroupCandidates = false;
            GroupCandidateStatus = "Начните вводить имя, подразделение или внутренний номер";
            return;
        }
        // A new token is created only for a real search, and the previous search was already
        // cancelled above.
        _groupCandidateSearchCts = new CancellationTokenSource();
        _ = DebouncedGroupCandidateSearchAsync(_groupCandidateSearchCts.Token);
    }
}
