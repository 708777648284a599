/*
 * Account, profile, connection-status and group-info part of the main view model, made of computed
 * properties over the current user, the realtime connection state and the selected chat, plus
 * commands that edit them. The computed getters keep no state, so each group of them is refreshed
 * through explicit OnPropertyChanged calls after the inputs change. InitializeAsync loads the
 * profile, the chats and the calls, and subscribes to realtime events. OnRealtimeStateChanged then
 * reloads data each time the connection returns. The profile, password and avatar commands report
 * results through SettingsStatus rather than by throwing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using System.IO;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    public string ProfileServiceSummary
    {
        get
        {
            // Both values are trimmed, so a whitespace-only position or department counts as
            // missing. With position "A" and department "B" the result is "A  ·  B"; with only "B"
            // set it is just "B".
            var position = _auth.CurrentUser?.Position?.Trim();
            var department = _auth.CurrentUser?.Department?.Trim();
            if (string.IsNullOrWhiteSpace(position) && string.IsNullOrWhiteSpace(department))
                return "Служебные данные не заполнены";
            return string.Join("  ·  ", new[] { position, department }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
    }

    public bool HasProfileServiceData => !string.IsNullOrWhiteSpace(_auth.CurrentUser?.Department) || !string.IsNullOrWhiteSpace(_auth.CurrentUser?.Position);
    public string AccountSettingsChevron => IsAccountSettingsOpen ? "⌄" : "›";

    /// <summary>
    /// The whole rule is recomputed on each read. "Aa1!aaaaaa" passes with exactly 10 characters.
    /// Upper and lower case come from char.IsUpper and IsLower, so letters outside Latin count too,
    /// and any character that is not a letter or digit, including a space, satisfies the symbol
    /// rule.
    /// </summary>
    public bool IsSettingsNewPasswordValid =>
        SettingsNewPassword.Length >= 10 &&
        SettingsNewPassword.Any(char.IsUpper) &&
        SettingsNewPassword.Any(char.IsLower) &&
        SettingsNewPassword.Any(char.IsDigit) &&
        SettingsNewPassword.Any(ch => !char.IsLetterOrDigit(ch));

    /// <summary>
    /// An empty confirmation never counts as a match, even when the new password is also empty.
    /// </summary>
    public bool DoSettingsPasswordsMatch =>
        SettingsConfirmPassword.Length > 0 &&
        SettingsNewPassword == SettingsConfirmPassword;

    /// <summary>
    /// These checklist flags repeat the parts of IsSettingsNewPasswordValid one by one, so the view
    /// can tick each rule separately.
    /// </summary>
    public bool SettingsPasswordHasLength => SettingsNewPassword.Length >= 10;
    public bool SettingsPasswordHasUpper => SettingsNewPassword.Any(char.IsUpper);
    public bool SettingsPasswordHasLower => SettingsNewPassword.Any(char.IsLower);
    public bool SettingsPasswordHasDigit => SettingsNewPassword.Any(char.IsDigit);
    public bool SettingsPasswordHasSymbol => SettingsNewPassword.Any(ch => !char.IsLetterOrDigit(ch));
    public bool SettingsCurrentPasswordEntered => !string.IsNullOrWhiteSpace(SettingsCurrentPassword);
    /// <summary>
    /// Uses an ordinal, case-sensitive comparison, so changing only the letter case counts as
    /// different.
    /// </summary>
    public bool SettingsPasswordDiffersFromCurrent =>
        SettingsNewPassword.Length > 0 && !string.Equals(SettingsNewPassword, SettingsCurrentPassword, StringComparison.Ordinal);

    /// <summary>
    /// Combines every password rule. ChangeOwnPasswordAsync checks only the current password,
    /// validity and match, so the differs-from-current rule is enforced only where this flag is
    /// bound.
    /// </summary>
    public bool CanChangeSettingsPassword =>
        !string.IsNullOrWhiteSpace(SettingsCurrentPassword) &&
        IsSettingsNewPasswordValid &&
        DoSettingsPasswordsMatch &&
        SettingsPasswordDiffersFromCurrent;

    public bool HasOwnAvatar => OwnAvatar is not null;
    /// <summary>
    /// Errors show only after a save attempt and never for a duty-service account, whose name
    /// fields are blanked by LoadOwnProfileFields.
    /// </summary>
    public bool HasProfileLastNameError => !IsCurrentUserDutyService && ProfileValidationAttempted && string.IsNullOrWhiteSpace(ProfileLastName);
    public bool HasProfileFirstNameError => !IsCurrentUserDutyService && ProfileValidationAttempted && string.IsNullOrWhiteSpace(ProfileFirstName);

    /// <summary>
    /// Checks run in order and the first that fails picks the message: empty new password, then
    /// rules not met, then missing confirmation, then mismatch.
    /// </summary>
    public string SettingsPasswordValidationText
    {
        get
        {
            if (SettingsNewPassword.Length == 0)
                return "Минимум 10 символов: большая и маленькая буквы, цифра и специальный символ";
            if (!IsSettingsNewPasswordValid)
                return "Пароль пока не соответствует требованиям";
            if (SettingsConfirmPassword.Length == 0)
                return "Повторите новый пароль";
            if (!DoSettingsPasswordsMatch)
                return "Пароли не совпадают";
            return "Пароли совпадают";
        }
    }

    public bool IsAdministrator => InputValidation.CanAdmin(_auth.CurrentUser);

    public string Connection => _realtime.State.ToString();

    public bool IsConnectionAvailable => _realtime.State == ConnectionState.Connected;

    public bool IsConnectionIssueVisible => !IsConnectionAvailable;

    /// <summary>
    /// Connected and any other state fall through to an empty string. IsConnectionIssueVisible
    /// hides the banner in that case.
    /// </summary>
    public string ConnectionStatusTitle => _realtime.State switch
    {
        ConnectionState.Reconnecting => "Подключение к серверу",
        ConnectionState.ConnectionLost => "Нет подключения",
        ConnectionState.ServerUnavailable => "Сервер недоступен",
        ConnectionState.Disconnected => "Нет подключения",
        _ => ""
    };

    public string ConnectionStatusText => _realtime.State switch
    {
        ConnectionState.Reconnecting => "Подключение к серверу…",
        ConnectionState.ConnectionLost => "Соединение потеряно. Восстанавливаем подключение…",
        ConnectionState.ServerUnavailable => "Сервер недоступен. Qorgan продолжает попытки подключения…",
        ConnectionState.Disconnected => "Нет подключения к серверу",
        _ => ""
    };

    /// <summary>
    /// Empty for private chats and when no chat is selected.
    /// </summary>
    public IReadOnlyList<UserDto> SelectedGroupMembers =>
        SelectedChat?.IsGroup == true
            ? SelectedChat.Chat.Participants
            : Array.Empty<UserDto>();

    /// <summary>
    /// Empty when the chat has no creator or the creator is no longer among the participants.
    /// </summary>
    public string SelectedGroupCreatorName =>
        SelectedChat?.Chat.CreatedBy is { } creator
            ? SelectedGroupMembers.FirstOrDefault(x => x.Id == creator)?.DisplayName ?? ""
            : "";

    public string SelectedGroupMemberCountText
    {
        get
        {
            // Picks the Russian plural form: 1 gives "участник", 2 to 4 give "участника", and 0 or
            // 5 and above fall to the default "участников".
            var count = SelectedGroupMembers.Count;
            return count switch
            {
                1 => "1 участник",
                >= 2 and <= 4 => $"{count} участника",
                _ => $"{count} участников"
            };
        }
    }

    /// <summary>
    /// Deduplicates case-insensitively: links by their normalized URL, other items by attachment
    /// id, keeping the first of each group. Items that are not links and have no attachment all
    /// share the key "file:" and collapse into one. The sequence is rebuilt on every read, so each
    /// count property below enumerates GroupMediaItems again.
    /// </summary>
    private IEnumerable<GroupMediaCatalogItem> UniqueGroupMediaItems =>
        GroupMediaItems
            .GroupBy(item => item.IsLink ? "link:" + NormalizeLink(item.Url) : $"file:{item.Attachment?.Id}", StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First());

    public string GroupSharedFilesText
    {
        get
        {
            var count = UniqueGroupMediaItems.Count();
            return count switch
            {
                0 => "Медиа, ссылки и документы",
                1 => "Медиа, ссылки и документы · 1",
                _ => $"Медиа, ссылки и документы · {count}"
            };
        }
    }

    public string GroupMediaAllText => $"Все ({UniqueGroupMediaItems.Count()})";
    public string GroupMediaImagesText => $"Медиа ({UniqueGroupMediaItems.Count(x => x.Kind == "Медиа")})";
    public string GroupMediaDocumentsText => $"Документы ({UniqueGroupMediaItems.Count(x => x.Kind == "Документы")})";
    public string GroupMediaAudioText => $"Аудио ({UniqueGroupMediaItems.Count(x => x.Kind == "Аудио")})";
    public string GroupMediaLinksText => $"Ссылки ({UniqueGroupMediaItems.Count(x => x.Kind == "Ссылки")})";

    /// <summary>
    /// The filter "Все" shows every kind, and any other value must equal an item's Kind. The search
    /// text is a case-insensitive substring match on Title, and a blank search text matches every
    /// item.
    /// </summary>
    public IEnumerable<GroupMediaCatalogItem> FilteredGroupMediaItems =>
        UniqueGroupMediaItems
            .Where(item => (GroupMediaFilter == "Все" || item.Kind == GroupMediaFilter)
                && (string.IsNullOrWhiteSpace(GroupMediaSearch) || item.Title.Contains(GroupMediaSearch, StringComparison.OrdinalIgnoreCase)));

    public int SelectedGroupCandidateCount => _selectedGroupCandidates.Count;
    /// <summary>
    /// A new list is built on each read, so bindings get a snapshot of the dictionary's values.
    /// </summary>
    public IReadOnlyList<UserListItem> SelectedGroupCandidates => _selectedGroupCandidates.Values.ToList();
    public bool HasSelectedGroupCandidates => SelectedGroupCandidateCount > 0;
    public string AddSelectedGroupMembersText => SelectedGroupCandidateCount == 0 ? "Добавить выбранных" : $"Добавить: {SelectedGroupCandidateCount}";

    /// <summary>
    /// Allowed when the current user holds an admin permission in this group, or is an
    /// administrator in general.
    /// </summary>
    public bool CanManageSelectedGroup => SelectedChat?.IsGroup == true
        && (SelectedChat.Chat.MemberPermissions?.Any(x => x.UserId == _auth.CurrentUser?.Id && x.IsAdmin) == true
        || IsAdministrator);

    /// <summary>
    /// The user must be a member. Private chats always allow sending, while groups also need
    /// CanCurrentUserSend. CanSendNow additionally needs a live connection.
    /// </summary>
    public bool CanSendToSelectedChat => SelectedChat is { IsCurrentUserMember: true } selected && (!selected.IsGroup || selected.Chat.CanCurrentUserSend);
    public bool CanSendNow => CanSendToSelectedChat && IsConnectionAvailable;
    public bool IsSelectedGroupReadOnly => SelectedChat?.IsGroup == true && !CanSendToSelectedChat;
    public IReadOnlyList<string> ComposerMentionNames => SelectedChat?.IsGroup == true
        ? (SelectedChat.Chat.Participants ?? Array.Empty<UserDto>()).Where(x => MessageText.Contains("@" + x.DisplayName, StringComparison.OrdinalIgnoreCase)).Select(x => x.DisplayName).ToList()
        : new List<string>();

    public int SelectedForwardTargetCount => ForwardTargets.Count(x => x.IsSelected);
    public bool HasSelectedForwardTargets => SelectedForwardTargetCount > 0;
    public string ForwardButtonText => SelectedForwardTargetCount == 0 ? "Переслать" : $"Переслать: {SelectedForwardTargetCount}";
    public string SelectedForwardTargetNames => string.Join(", ", ForwardTargets.Where(x => x.IsSelected).Select(x => x.Title));

    /// <summary>
    /// The peer is the first participant whose id differs from the current user's id; for any other
    /// chat type this is null.
    /// </summary>
    public UserDto? SelectedPeer =>
    SelectedChat?.IsPrivate == true
        ? SelectedChat.Chat.Participants.FirstOrDefault(x => x.Id != _auth.CurrentUser?.Id)
        : null;

    public string SelectedPeerPhone => FormatPhone(SelectedPeer?.Phone);

    public string SelectedPeerAbout =>
        !string.IsNullOrWhiteSpace(SelectedPeer?.About) ? SelectedPeer!.About! : "Доступен(-на) в Qorgan";

    /// <summary>
    /// An explicit override wins; otherwise the selected private chat's peer is shown.
    /// </summary>
    public UserDto? ProfileInfoUser => ProfileInfoOverride ?? SelectedPeer;
    public string ProfileInfoPhone => FormatPhone(ProfileInfoUser?.Phone);
    public string ProfileInfoAbout =>
        !string.IsNullOrWhiteSpace(ProfileInfoUser?.About) ? ProfileInfoUser!.About! : "Доступен(-на) в Qorgan";

    public event Action<string?>? LoggedOut;
    public event Action<Guid?, long>? InitialMessagesLoading;
    public event Action<Guid, long>? InitialMessagesLoaded;

    /// <summary>
    /// Ignores completions meant for another chat, for an older selection (checked through the
    /// version counter), or arriving while messages are still loading. Only a completion matching
    /// the current selection clears IsOpeningChat and reconciles the history.
    /// </summary>
    public void CompleteChatOpen(Guid chatId, long version)
    {
        if (SelectedChat?.Id != chatId || _chatSelectionVersion != version || IsLoadingMessages)
            return;
        IsOpeningChat = false;
        ReconcileVisibleHistory(chatId);
    }

    /// <summary>
    /// The profile fields and status cache load before the realtime handlers are attached, and the
    /// handlers are attached before avatar, chats and calls load, so state changes during loading
    /// are handled. Presence and conference snapshots are requested only after chats exist to
    /// receive them.
    /// </summary>
    public async Task InitializeAsync()
    {
        LoadOwnProfileFields();
        await LoadStatusCacheAsync();
        _realtime.EventReceived += OnRealtime;
        _realtime.StateChanged += OnRealtimeStateChanged;
        await LoadOwnAvatarAsync();
        await LoadChatsAsync();
        await LoadCallsAsync();
        await _realtime.RequestPresenceSnapshotAsync();
        await _realtime.RequestActiveConferencesAsync();
        // The startup notice sums unread counts over all chats. It says "in N chats" only when
        // more than one chat has unread messages.
        var unread = Chats.Sum(x => x.UnreadCount);
        if (unread > 0)
        {
            var chats = Chats.Count(x => x.UnreadCount > 0);
            _notifications.ShowMessage("Qorgan", chats == 1
                ? $"У вас {unread} непрочитанных сообщений"
                : $"У вас {unread} непрочитанных сообщений в {chats} чатах");
        }
        if (IsAdministrator)
            await LoadAdminAsync();
    }

    /// <summary>
    /// May be raised off the UI thread, so all work is marshalled to the WPF dispatcher, and the
    /// returned operation is discarded.
    /// </summary>
    private void OnRealtimeStateChanged(object? sender, ConnectionState state)
    {
        _ = System.Windows.Application.Current.Dispatcher.BeginInvoke(new Func<Task>(async () =>
        {
            OnPropertyChanged(nameof(Connection));
            OnPropertyChanged(nameof(IsConnectionAvailable));
            OnPropertyChanged(nameof(CanSaveAdminUser));
            OnPropertyChanged(nameof(IsConnectionIssueVisible));
            OnPropertyChanged(nameof(ConnectionStatusTitle));
            OnPropertyChanged(nameof(ConnectionStatusText));
            OnPropertyChanged(nameof(CanSendNow));
            // On any state other than Connected, pending history requests are cancelled and only
            // the status text changes. Reloading waits for the next Connected state.
            if (state != ConnectionState.Connected)
            {
                _historyConnection.Cancel();
                Status = state == ConnectionState.ServerUnavailable
                    ? "Сервер недоступен. Повторное подключение выполняется автоматически."
                    : "Восстановление соединения…";
                return;
            }
            // The flag stops a second Connected event from starting a parallel refresh while one
            // is running. The finally block clears it even after a failure.
            if (_refreshingAfterReconnect)
                return;
            _refreshingAfterReconnect = true;
            try
            {
                await ResetHistoryConnectionAsync();
                // Waits for other busy work to finish, polling every 250 ms for at most 20 tries,
                // so about 5 seconds. After that the reload goes ahead regardless.
                for (var attempt = 0; IsBusy && attempt < 20; attempt++)
                    await Task.Delay(250);
                await LoadChatsAsync();
                await LoadCallsAsync();
                if (IsAdministrator)
                    await SearchAdminUsersAsync(true);
                var selected = SelectedChat;
                if (selected is not null)
                {
                    // Rejoins the selected chat's realtime group before syncing its history, so
                    // messages arriving during the sync are also delivered.
                    await _realtime.JoinChatAsync(selected.Id);
                    await SynchronizeHistoryAsync(selected.Id);
                }
                await _realtime.RequestPresenceSnapshotAsync();
                // Started without awaiting, so the success status is set before the histories
                // finish warming.
                WarmHistoriesAsync();
                Status = "Соединение восстановлено";
            }
            catch (Exception ex)
            {
                // An exception from any step after the reconnect keeps the remaining steps from
                // running. The message is appended to the status.
                Status = "Соединение восстановлено, но данные обновлены не полностью: " + ex.Message;
            }
            finally
            {
                _refreshingAfterReconnect = false;
            }
        }));
    }

    [RelayCommand]
    private async Task OpenOwnProfileEditorAsync()
    {
        SettingsStatus = "";
        try
        {
            // Refreshes the cached user from the server first. If that fails, the editor still
            // opens with the cached data and shows the error.
            var profile = await _api.GetOwnProfileAsync();
            await _auth.UpdateCurrentUserAsync(profile);
            NotifyCurrentProfileChanged();
        }
        catch (Exception ex)
        {
            SettingsStatus = "Не удалось обновить профиль: " + ex.Message;
        }
        LoadOwnProfileFields();
        ProfileValidationAttempted = false;
        IsEditingOwnProfile = true;
    }

    [RelayCommand]
    private void CloseOwnProfileEditor()
    {
        ProfileValidationAttempted = false;
        IsEditingOwnProfile = false;
        SettingsStatus = "";
    }

    /// <summary>
    /// Every password property here is computed and raises no change on its own. This must run
    /// after any of the three password inputs changes, or the checklist and button state go stale.
    /// </summary>
    private void NotifySettingsPasswordValidation()
    {
        OnPropertyChanged(nameof(IsSettingsNewPasswordValid));
        OnPropertyChanged(nameof(DoSettingsPasswordsMatch));
        OnPropertyChanged(nameof(SettingsPasswordValidationText));
        OnPropertyChanged(nameof(SettingsPasswordHasLength));
        OnPropertyChanged(nameof(SettingsPasswordHasUpper));
        OnPropertyChanged(nameof(SettingsPasswordHasLower));
        OnPropertyChanged(nameof(SettingsPasswordHasDigit));
        OnPropertyChanged(nameof(SettingsPasswordHasSymbol));
        OnPropertyChanged(nameof(SettingsCurrentPasswordEntered));
        OnPropertyChanged(nameof(SettingsPasswordDiffersFromCurrent));
        OnPropertyChanged(nameof(CanChangeSettingsPassword));
    }

    [RelayCommand]
    private void ToggleAccountSettings()
    {
        IsAccountSettingsOpen = !IsAccountSettingsOpen;
        SettingsStatus = "";
        // Closing the panel wipes all three password inputs, so typed passwords do not stay in
        // memory between openings.
        if (!IsAccountSettingsOpen)
            SettingsCurrentPassword = SettingsNewPassword = SettingsConfirmPassword = "";
    }

    [RelayCommand]
    private async Task SaveOwnProfileAsync()
    {
        // Validation is marked as attempted and the name error flags are raised before the checks,
        // so missing names show even when a later rule fails.
        ProfileValidationAttempted = true;
        OnPropertyChanged(nameof(HasProfileLastNameError));
        OnPropertyChanged(nameof(HasProfileFirstNameError));
        // Only digits are kept, so a formatted "1-23-45" becomes "12345". That digit string is
        // checked and sent, not the formatted text.
        var digits = new string(ProfilePhone.Where(char.IsDigit).ToArray());
        if (!IsCurrentUserDutyService && (string.IsNullOrWhiteSpace(ProfileLastName) || string.IsNullOrWhiteSpace(ProfileFirstName)))
        {
            SettingsStatus = "Укажите фамилию и имя";
            return;
        }
        if (digits.Length > 0 && digits.Length != 5)
        {
            SettingsStatus = "Внутренний номер должен содержать ровно 5 цифр или оставаться пустым";
            return;
        }
        // The 140-character limit applies to the trimmed text.
        if (ProfileAbout.Trim().Length > 140)
        {
            SettingsStatus = "Статус не должен превышать 140 символов";
            return;
        }
        try
        {
            var updated = await _api.UpdateOwnProfileAsync(new UpdateOwnProfileRequest(
                ProfileLastName.Trim(),
                ProfileFirstName.Trim(),
                EmptyToNull(ProfileMiddleName),
                EmptyToNull(digits),
                EmptyToNull(ProfileAbout)));
            // After the server accepts the change, the cached user is replaced and the fields are
            // reloaded from it, so the form shows the values as the server stored them.
            await _auth.UpdateCurrentUserAsync(updated);
            LoadOwnProfileFields();
            OnPropertyChanged(nameof(CurrentUser));
            OnPropertyChanged(nameof(ProfilePhoneDisplay));
            OnPropertyChanged(nameof(ProfileAboutDisplay));
            OnPropertyChanged(nameof(HasProfileAbout));
            OnPropertyChanged(nameof(ProfileDepartmentDisplay));
            OnPropertyChanged(nameof(ProfilePositionDisplay));
            OnPropertyChanged(nameof(ProfileServiceSummary));
            ProfileValidationAttempted = false;
            IsEditingOwnProfile = false;
            SettingsStatus = "Профиль сохранён";
            _notifications.ShowMessage("Qorgan", "Изменения профиля сохранены");
        }
        catch (Exception ex)
        {
            // On failure the editor stays open with the entered values so the user can retry.
            SettingsStatus = ex.Message;
        }
    }

    private void LoadOwnProfileFields()
    {
        var user = _auth.CurrentUser;
        if (user is null) return;
        // Duty-service accounts have their name fields cleared instead of split from the user's
        // name. The name validation in SaveOwnProfileAsync is skipped for them too.
        if (IsCurrentUserDutyService)
        {
            ProfileLastName = ProfileFirstName = ProfileMiddleName = "";
        }
        else
        {
            var (last, first, middle) = SplitName(user);
            ProfileLastName = last;
            ProfileFirstName = first;
            ProfileMiddleName = middle;
        }
        ProfilePhone = FormatPhone(user.Phone);
        ProfileAbout = user.About ?? "";
        OnPropertyChanged(nameof(ProfilePhoneDisplay));
        OnPropertyChanged(nameof(ProfileAboutDisplay));
        OnPropertyChanged(nameof(HasProfileAbout));
        OnPropertyChanged(nameof(ProfileServiceSummary));
        OnPropertyChanged(nameof(HasProfileServiceData));
    }

    private void NotifyCurrentProfileChanged()
    {
        OnPropertyChanged(nameof(CurrentUser));
        OnPropertyChanged(nameof(IsCurrentUserDutyService));
        OnPropertyChanged(nameof(ProfilePhoneDisplay));
        OnPropertyChanged(nameof(ProfileAboutDisplay));
        OnPropertyChanged(nameof(HasProfileAbout));
        OnPropertyChanged(nameof(ProfileDepartmentDisplay));
        OnPropertyChanged(nameof(ProfilePositionDisplay));
        OnPropertyChanged(nameof(ProfileServiceSummary));
        OnPropertyChanged(nameof(HasProfileServiceData));
        OnPropertyChanged(nameof(IsAdministrator));
    }

    /// <summary>
    /// Keeps at most the first 5 digits. Exactly 5 are shown as d-dd-dd, so "12345" becomes
    /// "1-23-45" and "1234567" also becomes "1-23-45", while shorter input such as "123" is
    /// returned as bare digits.
    /// </summary>
    private static string FormatPhone(string? value)
    {
        var d = new string((value ?? "").Where(char.IsDigit).Take(5).ToArray());
        return d.Length == 5 ? $"{d[0]}-{d.Substring(1, 2)}-{d.Substring(3, 2)}" : d;
    }

    [RelayCommand]
    private async Task ChangeOwnPasswordAsync()
    {
        // The checks run in order and stop at the first failure, each setting its own status
        // message.
        if (string.IsNullOrWhiteSpace(SettingsCurrentPassword))
        {
            SettingsStatus = "Введите текущий пароль";
            return;
        }
        if (!IsSettingsNewPasswordValid)
        {
            SettingsStatus = "Пароль должен содержать минимум 10 символов, большую и маленькую буквы, цифру и специальный символ";
            return;
        }
        if (SettingsNewPassword != SettingsConfirmPassword)
        {
            SettingsStatus = "Новые пароли не совпадают";
            return;
        }
        try
        {
            await _auth.ChangePasswordAsync(SettingsCurrentPassword, SettingsNewPassword);
            // On success the inputs are cleared and the session ends, so the user has to log in
            // again with the new password.
            SettingsCurrentPassword = SettingsNewPassword = SettingsConfirmPassword = "";
            await EndSessionAsync("Пароль изменён. Войдите снова.");
        }
        catch (Exception ex)
        {
            SettingsStatus = ex.Message;
        }
    }

    [RelayCommand]
    private async Task UploadOwnAvatarAsync()
    {
        // IsAvatarBusy stops a second upload or delete from starting while one is in progress.
        if (IsAvatarBusy)
        {
            return;
        }

        // A null path means the picker was cancelled, and nothing changes.
        var path = _avatarFilePicker.PickAvatar();
        if (path is null)
        {
            return;
        }

        IsAvatarBusy = true;
        try
        {
            // After uploading, the avatar is downloaded again from the server rather than built
            // from the local file.
            await _avatars.UploadOwnAsync(path);
            await LoadOwnAvatarAsync();
            SettingsStatus = "Фотография обновлена";
        }
        catch (Exception ex)
        {
            SettingsStatus = ex.Message;
        }
        finally
        {
            IsAvatarBusy = false;
            try
            {
                // The file at the picked path is deleted after each attempt, whether the upload
                // succeeded or failed. Any error from the delete is ignored.
                File.Delete(path);
            }
            catch
            {
            }
        }
    }

    [RelayCommand]
    private async Task DeleteOwnAvatarAsync()
    {
        if (IsAvatarBusy)
        {
            return;
        }

        IsAvatarBusy = true;
        try
        {
            await _avatars.DeleteOwnAsync();
            // The local avatar is cleared only after the server call succeeds. On failure the old
            // image stays.
            OwnAvatar = null;
            SettingsStatus = "Фотография удалена";
        }
        catch (Exception ex)
        {
            SettingsStatus = ex.Message;
        }
        finally
        {
            IsAvatarBusy = false;
        }
    }

    private async Task LoadOwnAvatarAsync()
    {
        if (_auth.CurrentUser is null)
        {
            return;
        }

        try
        {
            // A missing avatar (null bytes) and any failure both leave OwnAvatar null. Existing
            // bytes are turned into a bitmap with the argument 256.
            var bytes = await _avatars.GetAsync(_auth.CurrentUser.Id);
            OwnAvatar = bytes is null ? null : ToBitmap(bytes, 256);
        }
        catch
        {
            OwnAvatar = null;
        }
    }
}
