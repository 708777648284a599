/*
 * Handles a chat view's attachments, replies, mentions, people search, call-history actions and
 * the administrator user list and editor, all by changing shared view-model state that the UI is
 * bound to. Files collect in PendingFiles until an upload sends them together to the chat captured
 * at the start; temporary ones are deleted from disk once removed or sent. Search paths fill
 * ChatSearchResults and SearchResults through ApplyCombinedSearch, and debounced calls rely on
 * cancellation so that stale results are dropped. Admin searches share the _adminPage counter and
 * the IsAdminLoading flag, which blocks overlapping requests.
 */
using System.IO;
using System.Text.RegularExpressions;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using CommunityToolkit.Mvvm.Input;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Nothing is added without a selected chat. Paths that no longer exist are skipped. Duplicates
    /// are removed case-insensitively, both within the input and against files already pending. A
    /// file that fails validation gets its own notice while the rest are still added, and the
    /// status is left untouched when nothing is pending.
    /// </summary>
    public void AddPendingFiles(IEnumerable<string> paths, bool isTemporary = false)
    {
        if (SelectedChat is null) return;
        foreach (var path in paths.Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                InputValidation.ValidateFile(path);
                if (PendingFiles.All(x => !string.Equals(x.Path, path, StringComparison.OrdinalIgnoreCase))) PendingFiles.Add(new PendingFileItem(path, isTemporary));
            }
            catch (Exception ex)
            {
                ShowAttachmentNotice(Path.GetFileName(path), ex.Message);
            }
        }
        if (PendingFiles.Count > 0) Status = $"Подготовлено файлов: {PendingFiles.Count}";
    }

    [RelayCommand]
    void RemovePendingFile(PendingFileItem? file)
    {
        if (file is null) return;
        PendingFiles.Remove(file);
        // Removal also deletes the file from disk when it was marked temporary.
        DeleteTemporary(file);
        Status = PendingFiles.Count == 0 ? "Готово" : $"Подготовлено файлов: {PendingFiles.Count}";
    }

    /// <summary>
    /// Works on a snapshot of PendingFiles and the chat selected at the start, so switching chats
    /// during the await cannot redirect the upload. Files added meanwhile stay pending. On failure
    /// nothing is removed, so the user can retry. Cancellation is not caught and propagates, but
    /// the finally block still resets the upload state.
    /// </summary>
    async Task UploadPendingFilesAsync(string? caption = null, Guid? replyToMessageId = null, CancellationToken ct = default)
    {
        if (SelectedChat is null || IsUploading) return;
        var files = PendingFiles.ToList();
        if (files.Count == 0) return;
        var target = SelectedChat;
        IsUploading = true;
        try
        {
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                // Files are validated again because they may have changed or vanished since they
                // were added. A failure here aborts the whole batch before any upload starts.
                InputValidation.ValidateFile(file.Path);
            }
            UploadFileName = files.Count == 1 ? files[0].FileName : $"{files.Count} файлов";
            // Progress only jumps from 0 to 1; no progress reporter is passed to the API.
            UploadProgress = 0;
            await _api.UploadManyAsync(target.Id, files.Select(x => x.Path).ToList(), caption, replyToMessageId, ct);
            UploadProgress = 1;
            _draftChatIds.Remove(target.Id);
            foreach (var file in files) { PendingFiles.Remove(file); DeleteTemporary(file); }
            // History is refreshed only if the user still looks at the chat that received the
            // files, while the chat list is reloaded either way.
            if (SelectedChat?.Id == target.Id) await SynchronizeHistoryAsync(target.Id);
            await LoadChatsAsync();
            Status = files.Count == 1 ? "Файл отправлен" : $"Отправлено файлов: {files.Count}";
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Status = ex.Message; }
        finally { IsUploading = false; UploadProgress = 0; UploadFileName = ""; }
    }

    static void DeleteTemporary(PendingFileItem file)
    {
        if (!file.IsTemporary) return;
        // Deletion errors are ignored, so a locked or already removed file never breaks removing
        // or sending.
        try { if (File.Exists(file.Path)) File.Delete(file.Path); } catch { }
    }

    public async Task DownloadAttachmentAsync(AttachmentDto attachment, string destination, CancellationToken ct = default)
    {
        try
        {
            Status = "Скачивание " + attachment.FileName + "…";
            // No progress callback is passed. Errors end up in Status, while cancellation
            // propagates to the caller.
            await _api.DownloadAsync(attachment.Id, destination, null, ct);
            Status = "Файл сохранён";
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Status = ex.Message; }
    }

    public Task<byte[]> GetAttachmentBytesAsync(Guid attachmentId, CancellationToken ct = default) => _api.GetAttachmentBytesAsync(attachmentId, ct);

    /// <summary>
    /// Requires membership in the selected chat and no upload in progress, otherwise it silently
    /// does nothing. The voice file is sent as a reply to the current ReplyingTo message, if any.
    /// </summary>
    public async Task SendVoiceAsync(string path, CancellationToken ct = default)
    {
        if (SelectedChat is null || !SelectedChat.IsCurrentUserMember || IsUploading) return;
        IsUploading = true;
        UploadFileName = "Голосовое сообщение";
        UploadProgress = 0;
        try
        {
            var chat = SelectedChat;
            await _api.UploadManyAsync(chat.Id, [path], null, ReplyingTo?.Id, ct);
            _draftChatIds.Remove(chat.Id);
            UploadProgress = 1;
            // Both reply drafts are cleared only after a successful send, so a failed send keeps
            // them.
            ReplyingTo = null; PersonalReply = null;
            if (SelectedChat?.Id == chat.Id) await SynchronizeHistoryAsync(chat.Id);
            await LoadChatsAsync();
            Status = "Голосовое сообщение отправлено";
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { Status = ex.Message; throw; }
        finally { IsUploading = false; UploadProgress = 0; UploadFileName = ""; }
    }
    [RelayCommand]
    void StartReply(MessageListItem? message)
    {
        // Replies are refused for system messages, for messages of a chat other than the selected
        // one, and when sending to the selected chat is not allowed.
        if (message is null || message.IsSystem || SelectedChat?.Id != message.ChatId || !CanSendToSelectedChat) return;
        ReplyingTo = message;
    }

    [RelayCommand]
    void CancelReply()
    {
        ReplyingTo = null;
    }
    [RelayCommand]
    void CancelPersonalReply()
    {
        PersonalReply = null;
    }

    [RelayCommand]
    void SelectMention(MentionCandidateItem? candidate)
    {
        var user = candidate?.User;
        if (user is null) return;
        // Replaces the last "@query" occurrence, case-insensitively, with the full name plus a
        // space. For example, "hi @iv" with user "Ivan" becomes "hi @Ivan ". With an empty query
        // the token is just "@", so the last "@" is replaced.
        var token = "@" + MentionQuery;
        var index = MessageText.LastIndexOf(token, StringComparison.OrdinalIgnoreCase);
        if (index >= 0)
        {
            MessageText = MessageText[..index] + "@" + user.DisplayName + " " + MessageText[(index + token.Length)..];
        }
        IsMentionPickerOpen = false;
    }

    void UpdateMentionCandidates(string text)
    {
        // The pattern matches an "@" at the start or after whitespace, followed by characters
        // other than whitespace and "@" up to the end of the text. So "hi @iv" yields the query
        // "iv", while "hi @iv " or "a@b" yield no match.
        var match = Regex.Match(text ?? "", @"(?:^|\s)@([^\s@]*)$");
        if (SelectedChat?.IsGroup != true || !match.Success)
        {
            IsMentionPickerOpen = false;
            MentionCandidates.Clear();
            return;
        }
        MentionQuery = match.Groups[1].Value;
        // Candidates exclude the current user and must contain the query. Names starting with it
        // come first, then the rest alphabetically, capped at 30.
        Replace(MentionCandidates, (SelectedChat.Chat.Participants ?? Array.Empty<UserDto>())
            .Where(x => x.Id != _auth.CurrentUser?.Id && x.DisplayName.Contains(MentionQuery, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.DisplayName.StartsWith(MentionQuery, StringComparison.OrdinalIgnoreCase))
            .ThenBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase).Take(30)
            .Select(CreateMentionCandidate));
        IsMentionPickerOpen = MentionCandidates.Count > 0;
    }

    /// <summary>
    /// A participant counts as mentioned when "@" plus their display name appears anywhere in the
    /// text, case-insensitively. Private chats never produce mentions.
    /// </summary>
    IReadOnlyList<Guid> MentionedUserIds(string text)
    {
        if (SelectedChat?.IsGroup != true) return [];
        return (SelectedChat.Chat.Participants ?? Array.Empty<UserDto>())
            .Where(x => x.Id != _auth.CurrentUser?.Id && text.Contains("@" + x.DisplayName, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.Id).ToList();
    }

    async Task DebouncedSearchAsync(string query, CancellationToken ct)
    {
        try
        {
            // The 400 ms delay is the debounce: a newer keystroke cancels the token and the delay
            // throws, so no request is sent.
            await Task.Delay(400, ct);
            var usersTask = _api.SearchUsersAsync(query, 1, 30, ct);
            var closedChatsTask = _api.SearchClosedChatsAsync(query, ct);
            await Task.WhenAll(usersTask, closedChatsTask);
            // Both requests run in parallel. The check after both complete keeps a superseded
            // search from overwriting newer results.
            if (ct.IsCancellationRequested) return;
            ApplyCombinedSearch(usersTask.Result.Items, closedChatsTask.Result);
            Status = $"Найдено: {ChatSearchResults.Count + SearchResults.Count}";
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { Status = ex.Message; }
    }

    [RelayCommand]
    async Task SearchAsync()
    {
        // An explicit search cancels any pending debounced one. Queries shorter than two
        // characters after trimming just clear both result lists.
        _searchDebounce?.Cancel();
        if (SearchText.Trim().Length < 2) { SearchResults.Clear(); ChatSearchResults.Clear(); return; }
        var usersTask = _api.SearchUsersAsync(SearchText.Trim(), 1, 30, default);
        var closedChatsTask = _api.SearchClosedChatsAsync(SearchText.Trim(), default);
        await Task.WhenAll(usersTask, closedChatsTask);
        ApplyCombinedSearch(usersTask.Result.Items, closedChatsTask.Result);
    }

    void ApplyCombinedSearch(IEnumerable<UserDto> users, IEnumerable<ChatDto>? closedChats = null)
    {
        // Users who already share a private chat with the current user are shown as that chat
        // rather than as a user. Closed chats from the server are then appended unless their id is
        // already listed.
        var users_list = users.Where(x => x.Id != _auth.CurrentUser?.Id).ToList();
        var chats = users_list.Select(user => Chats.FirstOrDefault(chat =>
                string.Equals(chat.Chat.Type, "Private", StringComparison.OrdinalIgnoreCase) &&
                chat.Chat.Participants?.Any(p => p.Id == user.Id) == true))
            .Where(chat => chat is not null)
            .Cast<ChatListItem>()
            .DistinctBy(chat => chat.Id)
            .ToList();
        // Collects every participant of the matched private chats, so those users are left out of
        // SearchResults.
        var chatUserIds = chats.SelectMany(chat => chat.Chat.Participants ?? Array.Empty<UserDto>()).Select(user => user.Id).ToHashSet();
        chats.AddRange((closedChats ?? Array.Empty<ChatDto>()).Select(ToChatItem)
            .Where(chat => chats.All(existing => existing.Id != chat.Id)));
        Replace(ChatSearchResults, chats);
        Replace(SearchResults, users_list.Where(user => !chatUserIds.Contains(user.Id)).Select(ToUserItem));
    }

    [RelayCommand]
    async Task StartChatAsync(UserListItem userItem)
    {
        var user = userItem.User;
        // An existing private chat with the user is reused without a server call. Otherwise a new
        // one is created through RunAsync and put at the top of the list.
        if (IsBusy) return;
        var existing = Chats.FirstOrDefault(chat => string.Equals(chat.Chat.Type, "Private", StringComparison.OrdinalIgnoreCase) &&
            chat.Chat.Participants?.Any(p => p.Id == user.Id) == true);
        if (existing is not null) { SelectedChat = existing; return; }
        ChatListItem? selected = null;
        await RunAsync(async () =>
        {
            var chat = await _api.CreatePrivateChatAsync(user.Id);
            var item = ToChatItem(chat);
            Chats.Insert(0, item);
            selected = item;
        });
        // selected stays null if the creation lambda did not complete, and then the selection is
        // not changed.
        if (selected is not null) SelectedChat = selected;
    }

    public async Task OpenCallChatAsync(CallHistoryItem call)
    {
        // Only the user id from this minimal record is used by StartChatAsync, both for the lookup
        // and for creating the chat.
        var user = new UserDto(call.OtherUserId, "", call.OtherDisplayName, null, null, "User", true, false, null, false, null, false, null, null, null, null, null, null, false, "Person", null);
        await StartChatAsync(new UserListItem(user));
    }

    public async Task OpenPrivateChatAsync(UserDto user, Guid? replySourceId = null, string? replySender = null, string? replyPreview = null)
    {
        await StartChatAsync(new UserListItem(user));
        // The personal reply draft is set only when a source id and a non-blank preview are given,
        // otherwise it is cleared. A missing sender falls back to "Сообщение".
        PersonalReply = replySourceId is not null && !string.IsNullOrWhiteSpace(replyPreview)
            ? new PersonalReplyDraft(replySourceId.Value, replySender ?? "Сообщение", replyPreview)
            : null;
    }

    public void OpenCallProfile(CallHistoryItem call)
    {
        ProfileInfoOverride = new UserDto(call.OtherUserId, "", call.OtherDisplayName, null, null, "User", true, false, null, false, null, false, null, null, null, null, null, null, false, "Person", null);
        ProfileInfoAvatar = call.Avatar;
        // These notifications are raised explicitly because the profile properties are derived
        // from the override and avatar set just above.
        OnPropertyChanged(nameof(ProfileInfoUser)); OnPropertyChanged(nameof(ProfileInfoPhone)); OnPropertyChanged(nameof(ProfileInfoAbout));
        IsProfileInfoOpen = true;
    }

    public async Task DeleteCallAsync(CallHistoryItem call)
    {
        // The server delete runs first, so if it throws the local lists stay unchanged.
        await _api.DeleteCallAsync(call.Id, default);
        Calls.Remove(call); FilteredCalls.Remove(call);
        // When the deleted call was selected, the selection moves to the first remaining filtered
        // call, or to null if none remain.
        if (SelectedCall == call) SelectedCall = FilteredCalls.FirstOrDefault();
    }

    [RelayCommand] async Task MessageGroupMemberAsync(GroupMemberItem member) { if (member.IsCurrentUser) return; IsGroupInfoOpen = false; await StartChatAsync(new UserListItem(member.User)); }

    /// <summary>
    /// Raises change notifications for the computed properties that depend on the admin password
    /// fields.
    /// </summary>
    private void NotifyAdminPasswordValidation()
    {
        OnPropertyChanged(nameof(AdminPasswordHasMinLength));
        OnPropertyChanged(nameof(AdminPasswordHasUppercase));
        OnPropertyChanged(nameof(AdminPasswordHasLowercase));
        OnPropertyChanged(nameof(AdminPasswordHasDigit));
        OnPropertyChanged(nameof(AdminPasswordHasSpecial));
        OnPropertyChanged(nameof(AdminPasswordsMatch));
        OnPropertyChanged(nameof(AdminPasswordRequirementsMet));
        OnPropertyChanged(nameof(CanConfirmAdminPasswordReset));
        OnPropertyChanged(nameof(CanSaveAdminUser));
    }

    private void NotifyAdminActionState()
    {
        OnPropertyChanged(nameof(IsAdminSelectionEditable));
        OnPropertyChanged(nameof(CanDeleteSelectedAdmin));
        OnPropertyChanged(nameof(CanActivateSelectedAdmin));
        OnPropertyChanged(nameof(CanDeactivateSelectedAdmin));
        OnPropertyChanged(nameof(CanBlockSelectedAdmin));
        OnPropertyChanged(nameof(CanUnblockSelectedAdmin));
        OnPropertyChanged(nameof(CanRevokeSelectedAdminSessions));
    }

    [RelayCommand] async Task LoadAdminAsync()
    {
        if (!IsAdministrator) return;
        await SearchAdminUsersAsync(true);
    }

    private async void QueueAdminSearch()
    {
        // Each call cancels the previous pending search, so only the last input within 300 ms
        // triggers a request. The cancellation thrown by the delay or the search is swallowed
        // here.
        _adminSearchCts?.Cancel();
        _adminSearchCts?.Dispose();
        _adminSearchCts = new CancellationTokenSource();
        var ct = _adminSearchCts.Token;
        try
        {
            await Task.Delay(300, ct);
            await SearchAdminUsersAsync(true, ct);
        }
        catch (OperationCanceledException)
        {
        }
    }

    private async Task SearchAdminUsersAsync(bool reset, CancellationToken ct = default, int? requestedPage = null)
    {
        // While a request is in flight, any further call returns immediately, including page
        // changes.
        if (!IsAdministrator || IsAdminLoading) return;
        if (!IsConnectionAvailable)
        {
            IsAdminLoading = false;
            ShowAdminNotice("Нет подключения к серверу. Поиск будет повторён после восстановления соединения.", isError: true);
            return;
        }
        // A reset clears the list and the selection before loading, so an empty list is shown
        // while waiting.
        if (reset)
        {
            _adminPage = 0;
            _hasMoreAdminUsers = false;
            AdminUsers.Clear();
            SelectedAdminUser = null;
        }
        IsAdminLoading = true;
        try
        {
            // The page is the explicit one if given, else 1 on reset, else the next page. The page
            // size of 25 must match the calculation below. For example, page 2 with 60 filtered
            // users gives 50 < 60, so more remain, while page 3 gives 75 < 60, false.
            var page = requestedPage ?? (reset ? 1 : _adminPage + 1);
            var filterKey = AdminFilter == "Все пользователи" ? "Все" : AdminFilter;
            var result = await _api.SearchAdminUsersAsync(AdminSearch.Trim(), filterKey, page, 25, ct);
            AdminTotalCount = result.TotalCount;
            AdminFilteredCount = result.FilteredCount;
            // The page's items replace the list rather than being appended.
            Replace(AdminUsers, result.Items);
            _adminPage = result.Page;
            _hasMoreAdminUsers = result.Page * 25 < result.FilteredCount;
            OnPropertyChanged(nameof(AdminPage));
            OnPropertyChanged(nameof(AdminPageText));
            OnPropertyChanged(nameof(CanGoPreviousAdminPage));
            OnPropertyChanged(nameof(CanGoNextAdminPage));
        }
        catch (OperationCanceledException)
        {
            throw; // Пробрасываем для корректной обработки в QueueAdminSearch
        }
        catch (Exception ex)
        {
            Status = ex.Message;
            ShowAdminNotice(ex.Message, isError: true);
        }
        finally
        {
            IsAdminLoading = false; 
        }
    }

    [RelayCommand] async Task NextAdminPageAsync()
    {
        if (CanGoNextAdminPage) await SearchAdminUsersAsync(false);
    }

[RelayCommand] async Task PreviousAdminPageAsync()
    {
        if (CanGoPreviousAdminPage) await SearchAdminUsersAsync(false, default, AdminPage - 1);
    }

    [RelayCommand] void NewAdminUser()
    {
        SelectedAdminUser = null;
        // The chained assignment blanks every text field of the editor before defaults are set for
        // a new account.
        AdminLogin = AdminDisplayName = AdminLastName = AdminFirstName = AdminMiddleName = AdminDepartment = AdminPosition = AdminServiceName = AdminTemporaryPassword = AdminConfirmPassword = "";
        AdminRole = "User";
        AdminAccountType = "Person";
        AdminMustChangePassword = true;
        OnPropertyChanged(nameof(IsAdminEditMode));
        OnPropertyChanged(nameof(AdminEditorTitle));
        IsAdminEditorOpen = true;
        CloseAdminNotice();
    }

    [RelayCommand] void EditAdminUser()
    {
        // This only opens the editor; it does not copy the selected user's values into the editor
        // fields. Deleted accounts are refused with a notice.
        if (SelectedAdminUser == null) return;
        if (SelectedAdminUser.IsDeleted)
        {
            ShowAdminNotice("Удалённую учётную запись нельзя изменить", isError: true);
            return;
        }
        IsAdminEditorOpen = true;
    }

    [RelayCommand] void CloseAdminEditor()
    {
        IsAdminEditorOpen = false;
        // Both password fields are cleared on close, so they do not reappear in the next editor
        // session.
        AdminTemporaryPassword = AdminConfirmPassword = "";
    }
}
