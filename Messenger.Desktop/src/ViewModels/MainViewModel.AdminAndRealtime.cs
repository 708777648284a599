/*
 * Handles administrator account management and incoming realtime events for the main view model.
 * Admin commands check their input first and then run server calls through RunAdminAsync.
 * RunAdminAsync drops a call made while IsBusy is set and turns any exception into an error
 * notice. After a successful change the user list is reloaded through SearchAdminUsersAsync. Admin
 * and attachment notices each keep their own cancellation source, so a newer notice cancels the
 * older auto-hide timer. OnRealtime moves every event onto the WPF dispatcher and branches on the
 * event type to update chats, messages, unread counts and desktop notifications.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [RelayCommand]
    private async Task SaveAdminUserAsync()
    {
        // Non-administrators are ignored without a notice, and a deleted selection is rejected
        // before any field is checked.
        if (!IsAdministrator) return;
        if (SelectedAdminUser?.IsDeleted == true)
        {
            ShowAdminNotice("Удалённую учётную запись нельзя изменить", true);
            return;
        }
        // For a duty-service account the display name comes from the trimmed service name, and the
        // role is forced to "User" whatever was chosen in the editor.
        if (IsAdminDutyService)
        {
            if (string.IsNullOrWhiteSpace(AdminServiceName))
            {
                ShowAdminNotice("Укажите наименование дежурной службы", true);
                return;
            }
            AdminDisplayName = AdminServiceName.Trim();
            AdminRole = "User";
        }
        else
        {
            if (string.IsNullOrWhiteSpace(AdminLastName) || string.IsNullOrWhiteSpace(AdminFirstName))
            {
                ShowAdminNotice("Укажите фамилию и имя", true);
                return;
            }
            // Trimmed last, first and optional middle names are joined by single spaces, and a
            // blank middle name becomes null and is filtered out, so " A ", "B", "  " gives "A B".
            AdminDisplayName = string.Join(' ', new[] { AdminLastName.Trim(), AdminFirstName.Trim(), EmptyToNull(AdminMiddleName) }.Where(x => !string.IsNullOrWhiteSpace(x)));
        }
        // RunAdminAsync swallows exceptions, so this flag, set only after the server call returns,
        // is the only signal that the editor may close.
        var saved = false;
        // Captured before the call so the notice shows the name exactly as it was submitted.
        var editedUserName = AdminDisplayName;
        await RunAdminAsync(async () =>
        {
            // A null selection means create mode. The login, password rules and confirmation are
            // checked inside RunAdminAsync, so their ArgumentException messages appear as error
            // notices.
            if (SelectedAdminUser is null)
            {
                if (string.IsNullOrWhiteSpace(AdminLogin)) throw new ArgumentException("Укажите логин.");
                ValidateManagedPassword(AdminTemporaryPassword, AdminLogin);
                if (!AdminPasswordsMatch) throw new ArgumentException("Пароли не совпадают.");
                // Name parts are sent as null for duty services, and the service name is sent as
                // null for personal accounts.
                await _api.CreateUserAsync(new CreateUserRequest(AdminLogin.Trim(), AdminTemporaryPassword, AdminDisplayName,
                    EmptyToNull(AdminDepartment), EmptyToNull(AdminPosition), AdminRole,
                    IsAdminDutyService ? null : AdminLastName.Trim(), IsAdminDutyService ? null : AdminFirstName.Trim(), IsAdminDutyService ? null : EmptyToNull(AdminMiddleName),
                    AdminMustChangePassword, AdminAccountType, IsAdminDutyService ? AdminServiceName.Trim() : null));
                ShowAdminNotice($"Пользователь «{editedUserName}» успешно создан");
            }
            else
            {
                var updated = await _api.UpdateUserAsync(SelectedAdminUser.Id, new UpdateUserRequest(AdminDisplayName, EmptyToNull(AdminDepartment),
                    EmptyToNull(AdminPosition), AdminRole,
                    IsAdminDutyService ? null : AdminLastName.Trim(), IsAdminDutyService ? null : AdminFirstName.Trim(), IsAdminDutyService ? null : EmptyToNull(AdminMiddleName),
                    AdminAccountType, IsAdminDutyService ? AdminServiceName.Trim() : null));
                // The returned account type is compared case-insensitively, and for a duty service
                // the service name is compared ordinally against the trimmed input. Any mismatch
                // throws, so the change counts as failed and the editor stays open.
                if (!string.Equals(updated.AccountType, AdminAccountType, StringComparison.OrdinalIgnoreCase) ||
                    (IsAdminDutyService && !string.Equals(updated.ServiceName, AdminServiceName.Trim(), StringComparison.Ordinal)))
                    throw new InvalidOperationException("Сервер не применил изменение типа учётной записи. Обновите сервер Talvelio и повторите попытку.");
                ShowAdminNotice($"Изменения пользователя «{editedUserName}» сохранены");
            }
            saved = true;
            // Passwords are cleared only after success, so a failed attempt keeps them for a
            // retry.
            AdminTemporaryPassword = AdminConfirmPassword = "";
            await SearchAdminUsersAsync(true);
        });
        if (saved) IsAdminEditorOpen = false;
    }

    [RelayCommand]
    private void OpenAdminPasswordReset()
    {
        // Each opening clears both password fields and defaults must-change to true, so values
        // from an earlier attempt never carry over.
        if (!IsAdminSelectionEditable) return;
        AdminTemporaryPassword = AdminConfirmPassword = "";
        AdminMustChangePassword = true;
        IsAdminPasswordResetOpen = true;
    }

    [RelayCommand]
    private void CloseAdminPasswordReset()
    {
        IsAdminPasswordResetOpen = false;
        // Closing also clears the typed passwords so they are not kept in the view model.
        AdminTemporaryPassword = AdminConfirmPassword = "";
    }

    [RelayCommand]
    private async Task ConfirmAdminPasswordResetAsync()
    {
        if (SelectedAdminUser?.IsDeleted == true)
        {
            ShowAdminNotice("Удалённому пользователю нельзя сбросить пароль", true);
            return;
        }
        if (SelectedAdminUser is null) return;
        // Validation runs outside RunAdminAsync, so this local catch is what turns a policy
        // failure into an error notice.
        try { ValidateManagedPassword(AdminTemporaryPassword, SelectedAdminUser.Login); }
        catch (Exception ex) { ShowAdminNotice(ex.Message, true); return; }
        // Exact ordinal comparison, so a difference in letter case counts as a mismatch.
        if (AdminTemporaryPassword != AdminConfirmPassword)
        {
            ShowAdminNotice("Пароли не совпадают", true);
            return;
        }
        // The display name is captured before the await so the notice names the user the reset was
        // sent for.
        var userName = SelectedAdminUser.DisplayName;
        await RunAdminAsync(async () =>
        {
            // The success text branches on AdminMustChangePassword as it stands after the call
            // returns.
            await _api.AdminActionAsync(SelectedAdminUser.Id, "reset-password", new ResetPasswordRequest(AdminTemporaryPassword, AdminMustChangePassword));
            AdminTemporaryPassword = AdminConfirmPassword = "";
            IsAdminPasswordResetOpen = false;
            ShowAdminNotice(AdminMustChangePassword
                ? $"Пароль пользователя «{userName}» сброшен — при входе потребуется его сменить"
                : $"Новый пароль пользователя «{userName}» сохранён");
        });
    }

    /// <summary>
    /// Requires at least 10 characters with an uppercase letter, a lowercase letter, a digit and a
    /// character that is neither letter nor digit. "Abcdefgh1!" passes, while "Abcdefgh12" fails
    /// for lack of a special character. With login "abc", "xABCdefg1!" is rejected because the
    /// login check ignores case.
    /// </summary>
    private static void ValidateManagedPassword(string password, string login)
    {
        if (password.Length < 10 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit) || !password.Any(ch => !char.IsLetterOrDigit(ch)))
            throw new ArgumentException("Пароль: минимум 10 символов, большая и маленькая буквы, цифра и специальный символ.");
        if (password.Contains(login, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Пароль не должен содержать логин.");
    }

    [RelayCommand]
    private async Task SelectedAdminActionAsync(string action)
    {
        // A blank action name is ignored, like a missing selection or a non-admin caller.
        if (!IsAdministrator || SelectedAdminUser is null || string.IsNullOrWhiteSpace(action)) return;
        if (SelectedAdminUser.IsDeleted)
        {
            ShowAdminNotice("Удалённая учётная запись недоступна для операций", true);
            return;
        }
        // The id is captured so the request targets this user even if the selection changes during
        // the call.
        var selectedId = SelectedAdminUser.Id;
        await RunAdminAsync(async () =>
        {
            await _api.AdminActionAsync(selectedId, action);
            // Known action names map to status words for the notice, and any other action is shown
            // as its raw name.
            var value = action switch
            {
                "activate" => "активен",
                "deactivate" => "отключён",
                "block" => "заблокирован",
                "unblock" => "разблокирован",
                "revoke-sessions" => "сеансы завершены",
                _ => action,
            };
            // "delete" gets its own wording instead of the status form.
            if (action == "delete") ShowAdminNotice("Пользователь удалён из системы");
            else ShowAdminNotice($"Статус пользователя обновлён: {value}");
            await SearchAdminUsersAsync(true);
        });
    }

    [RelayCommand(IncludeCancelCommand = true)]
    private async Task DeleteAdminUserAsync(CancellationToken ct)
    {
        // The pattern copies the selection into a local, and the confirmation dialog receives the
        // cancel token; a declined dialog does nothing.
        if (!CanDeleteSelectedAdmin || SelectedAdminUser is not { } selected) return;
        if (!await _confirmation.ConfirmUserDeletionAsync(selected.DisplayName, ct)) return;
        await RunAdminAsync(async () =>
        {
            await _api.DeleteUserAsync(selected.Id);
            ShowAdminNotice("Пользователь удалён из системы");
            // The selection is cleared before the refresh so the removed account is not left
            // selected.
            SelectedAdminUser = null;
            await SearchAdminUsersAsync(true);
        });
    }

    [RelayCommand]
    private void CloseAdminNotice()
    {
        // Cancelling stops the pending auto-hide. Disposing and nulling the source means a later
        // show or close finds nothing to cancel.
        _adminNoticeCts?.Cancel();
        _adminNoticeCts?.Dispose();
        _adminNoticeCts = null;
        IsAdminNoticeVisible = false;
    }

    private void ShowAdminNotice(string message, bool isError = false)
    {
        // Besides the popup, the text is also written to Status. Each call cancels the previous
        // timer, so an older five-second delay cannot hide this newer notice early.
        Status = message;
        _adminNoticeCts?.Cancel();
        _adminNoticeCts?.Dispose();
        _adminNoticeCts = new CancellationTokenSource();
        AdminNoticeText = message;
        // The isError flag picks the icon and the colour strings used by the notice.
        AdminNoticeIcon = isError ? "!" : "✓";
        AdminNoticeBackground = isError ? "#FDECEC" : "#EBF8EF";
        AdminNoticeBorder = isError ? "#F5B7B1" : "#B8DFC5";
        AdminNoticeForeground = isError ? "#B42318" : "#167A3E";
        IsAdminNoticeVisible = true;
        // Fire-and-forget; cancellation is caught inside HideAdminNoticeAsync, so no exception
        // escapes.
        _ = HideAdminNoticeAsync(_adminNoticeCts.Token);
    }

    [RelayCommand]
    private void CloseAttachmentNotice()
    {
        _attachmentNoticeCts?.Cancel();
        _attachmentNoticeCts?.Dispose();
        _attachmentNoticeCts = null;
        IsAttachmentNoticeVisible = false;
    }

    private void ShowAttachmentNotice(string fileName, string reason)
    {
        _attachmentNoticeCts?.Cancel();
        _attachmentNoticeCts?.Dispose();
        _attachmentNoticeCts = new CancellationTokenSource();
        // The notice text combines the rejected file name with the reason supplied by the caller.
        AttachmentNoticeText = $"Файл «{fileName}» не добавлен: {reason}";
        IsAttachmentNoticeVisible = true;
        _ = HideAttachmentNoticeAsync(_attachmentNoticeCts.Token);
    }

    private async Task HideAttachmentNoticeAsync(CancellationToken ct)
    {
        // Hides the notice after five seconds unless cancelled. Cancellation is the normal outcome
        // when a newer notice or a close replaces this one.
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); IsAttachmentNoticeVisible = false; }
        catch (OperationCanceledException) { }
    }

    private async Task HideAdminNoticeAsync(CancellationToken ct)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(5), ct); IsAdminNoticeVisible = false; }
        catch (OperationCanceledException) { }
    }

    private async Task RunAdminAsync(Func<Task> action)
    {
        // Re-entry guard: an admin action started while another runs is dropped, not queued. Any
        // exception becomes an error notice with its message, and finally always resets IsBusy.
        if (IsBusy) return;
        IsBusy = true;
        try { await action(); }
        catch (Exception ex) { ShowAdminNotice(ex.Message, true); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Blank or whitespace-only input gives null, and anything else is trimmed, so "  x " becomes
    /// "x".
    /// </summary>
    private static string? EmptyToNull(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    [RelayCommand]
    private async Task LogoutAsync()
    {
        // After confirmation, history sync stops, then the realtime connection, then the auth
        // logout, and only then is LoggedOut raised with null.
        if (!await _confirmation.ConfirmLogoutAsync()) return;
        StopHistorySynchronization();
        await _realtime.StopAsync();
        await _auth.LogoutAsync();
        LoggedOut?.Invoke(null);
    }

    /// <summary>
    /// Stores the count per chat and updates every conference-invitation message in the current
    /// Messages list for that chat.
    /// </summary>
    public void ApplyConferenceParticipantCount(Guid chatId, int count)
    {
        _conferenceParticipantCounts[chatId] = count;
        foreach (var message in Messages.Where(x => x.ChatId == chatId && x.IsConferenceInvitation))
            message.ConferenceParticipantCount = count;
    }

    /// <summary>
    /// BeginInvoke queues the body on the WPF dispatcher, so the UI-bound collections below are
    /// changed there. Each event is handled by the first type test that matches it.
    /// </summary>
    private void OnRealtime(object? _, object value) => System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
    {
        if (value is MessageCreatedEvent created)
        {
            var message = created.Message;
            // A new message takes its chat out of the draft and hidden-empty sets.
            _draftChatIds.Remove(message.ChatId);
            _hiddenEmptyChatIds.Remove(message.ChatId);
            // For a chat missing from the list, a parked ChatCreatedEvent chat is inserted at the
            // top. Otherwise the message is buffered under its chat id and recovery starts in the
            // background.
            if (Chats.All(p => p.Id != message.ChatId))
            {
                if (_pendingRealtimeChats.Remove(message.ChatId, out var pendingChat))
                    Chats.Insert(0, ToChatItem(pendingChat));
                else
                {
                    if (!_pendingMessagesForMissingChats.TryGetValue(message.ChatId, out var pendingMessages))
                        _pendingMessagesForMissingChats[message.ChatId] = pendingMessages = [];
                    pendingMessages.Add(message);
                    _ = RecoverMissingChatAsync(message.ChatId);
                }
            }
            // The message is upserted only when InvalidateDeltaHistory returns false for its chat;
            // the sidebar preview is updated either way.
            if (!InvalidateDeltaHistory(message.ChatId))
                Upsert(message, true);
            UpdateChatPreview(message);
            // Only messages from other users send a delivery receipt, raise unread state and show
            // a notification.
            if (message.SenderId != _auth.CurrentUser?.Id)
            {
                _ = _api.MarkDeliveredAsync(message.Id);
                var chat = Chats.FirstOrDefault(x => x.Id == message.ChatId);
                if (SelectedChat?.Id == message.ChatId)
                {
                    // In the open chat the mention flag is cleared and the chat is marked read,
                    // with no unread increment.
                    if (chat is not null) chat.HasUnreadMention = false;
                    _ = _api.MarkReadAsync(message.ChatId);
                }
                else if (chat is not null)
                {
                    // In any other listed chat the unread count rises, the mention flag is set
                    // when the current user is mentioned, and the total is recalculated.
                    chat.UnreadCount++;
                    if (message.Mentions?.Any(x => x.UserId == _auth.CurrentUser?.Id) == true) chat.HasUnreadMention = true;
                    RecalculateUnreadCount();
                }
                var attachment = message.Attachments?.FirstOrDefault();
                var audioMessage = string.Equals(message.MessageType, "Voice", StringComparison.OrdinalIgnoreCase) || attachment?.IsAudio == true;
                var sidebarPreviewGlyph = "";
                // Non-blank message text is used as it is. Otherwise audio gets the voice label,
                // no attachment gets the file label, and the first attachment otherwise goes
                // through BuildSidebarPreview, which may set the glyph. An audio message then
                // always uses the fixed glyph.
                var sidebarText = string.IsNullOrWhiteSpace(message.Text) ? audioMessage ? "Голосовое сообщение" : attachment is null ? "Файл" : BuildSidebarPreview(null, message.MessageType, attachment.FileName, attachment.ContentType, attachment.IsImage, attachment.IsAudio, out sidebarPreviewGlyph) : message.Text;
                if (audioMessage) sidebarPreviewGlyph = "\ue720";
                if (message.Mentions?.Any(x => x.UserId == _auth.CurrentUser?.Id) == true) sidebarText = $"Вас упомянули: {sidebarText}";
                // System messages are titled with the chat title. Other messages use the sender
                // name, then the chat title, then a generic fallback.
                var notificationTitle = string.Equals(message.MessageType, "System", StringComparison.OrdinalIgnoreCase)
                    ? chat?.Title ?? "Talvelio"
                    : message.SenderDisplayName ?? chat?.Title ?? "Новое сообщение";
                _ = ShowMessageNotificationAsync(message.SenderId, notificationTitle, sidebarText, sidebarPreviewGlyph);
            }
        }
        else if (value is MessageChangedEvent changed)
        {
            if (!InvalidateDeltaHistory(changed.Message.ChatId))
                Upsert(changed.Message, false);
            // A deleted message makes the preview rebuild from the latest available message. An
            // edit updates the preview only if it is the chat's last message.
            if (changed.Message.IsDeleted)
                UpdateChatPreviewFromLatestAvailable(changed.Message.ChatId);
            else if (Chats.FirstOrDefault(x => x.Id == changed.Message.ChatId)?.LastMessageId == changed.Message.Id)
                UpdateChatPreview(changed.Message);
        }
        else if (value is MessageReactionsChangedEvent reactions)
        {
            if (!InvalidateDeltaHistory(reactions.ChatId))
                ApplyReactions(reactions.MessageId, reactions.Reactions, reactions.ChatId);
        }
        else if (value is MessageDeletedEvent deleted)
        {
            // When InvalidateDeltaHistory returns true the event is skipped entirely. Otherwise
            // the message leaves the cache and the visible list in one batch and the preview is
            // recomputed.
            if (InvalidateDeltaHistory(deleted.ChatId)) return;
            UpdateMessageBatch(deleted.ChatId, () =>
            {
                RemoveCachedMessage(deleted.ChatId, deleted.MessageId);
                if (Messages.FirstOrDefault(x => x.Id == deleted.MessageId) is { } m) Messages.Remove(m);
            }, false);
            UpdateChatPreviewFromLatestAvailable(deleted.ChatId);
        }
        else if (value is MessageDeliveredEvent delivered) ApplyReceipt(delivered.Receipt, false);
        else if (value is MessageReadEvent read) ApplyReceipt(read.Receipt, true);
        else if (value is PresenceChangedEvent presence) ApplyPresence(presence);
        else if (value is PresenceSnapshotEvent snapshot) ApplyPresenceSnapshot(snapshot);
        else if (value is ConferenceAvailableEvent conference)
        {
            // HashSet.Add returns false for an id already seen, so each conference chat is
            // announced once. Later events for that chat do not update the count here.
            if (_announcedConferenceIds.Add(conference.ChatId))
            {
                var chat = Chats.FirstOrDefault(x => x.Id == conference.ChatId);
                ApplyConferenceParticipantCount(conference.ChatId, conference.Count);
                // The unread count rises only when the chat is not currently open.
                if (chat is not null && SelectedChat?.Id != conference.ChatId) { chat.UnreadCount++; RecalculateUnreadCount(); }
                _notifications.ShowMessage(chat?.Title ?? "Видеоконференция", "В группе началась видеоконференция. Откройте чат и нажмите «Присоединиться».", null, null);
            }
        }
        else if (value is UserAvatarChangedEvent avatar) _ = RefreshAvatarAsync(avatar.UserId);
        else if (value is GroupAvatarChangedEvent groupAvatar) _ = RefreshGroupAvatarAsync(groupAvatar.ChatId);
        else if (value is CallHistoryChangedEvent) _ = LoadCallsAsync();
        else if (value is UserTypingChangedEvent typing) ApplyTyping(typing);
        else if (value is ChatCreatedEvent chatCreated)
        {
            var chat = chatCreated.Chat;
            if (chat.IsCurrentUserMember) _ = _realtime.JoinChatAsync(chat.Id);
            // Only group chats or chats that already have a message are listed. Others are parked
            // in _pendingRealtimeChats until their first message arrives.
            if (string.Equals(chat.Type, "Group", StringComparison.OrdinalIgnoreCase) || chat.LastMessageAt is not null)
            {
                var existing = Chats.FirstOrDefault(x => x.Id == chat.Id);
                var updated = ToChatItem(chat);
                if (existing is null)
                {
                    Chats.Insert(0, updated);
                    return;
                }
                // The replacement item keeps the existing sidebar preview. The suppression flag
                // stops the swap and reselection from being handled as a user selection change,
                // and finally clears it.
                PreserveSidebarPreview(existing, updated);
                RestoreSidebarPreviewFromCache(updated);
                var index = Chats.IndexOf(existing);
                var wasSelected = SelectedChat?.Id == chat.Id;
                _suppressChatSelectionChange = true;
                try
                {
                    Chats[index] = updated;
                    // SelectedChat is pointed at the new instance because the old one is no longer
                    // in the list.
                    if (wasSelected) SelectedChat = updated;
                }
                finally { _suppressChatSelectionChange = false; }
            }
            else _pendingRealtimeChats[chat.Id] = chat;
        }
        else if (value is ChatRemovedEvent chatRemoved)
        {
            var chat = Chats.FirstOrDefault(x => x.Id == chatRemoved.ChatId);
            // The removal notice uses the name from the event, then the local chat title, then a
            // generic word.
            var chatName = chatRemoved.ChatName ?? chat?.Title ?? "группы";
            _notifications.ShowMessage("Talvelio", $"Вы были удалены из группы «{chatName}»", null, null);
            if (chat is not null)
            {
                // The local preview and unread count change at once, while LoadChatsAsync reloads
                // the list in the background.
                chat.LastMessagePreview = $"{chatRemoved.RemovedByDisplayName ?? "Администратор"} исключил(а) вас из группы";
                chat.UnreadCount++;
            }
            _ = LoadChatsAsync();
            RecalculateUnreadCount();
        }
        else if (value is UserDeletedEvent userDeleted) HandleUserDeleted(userDeleted);
        else if (value is UserStateEvent state && state.UserId == _auth.CurrentUser?.Id)
            _ = EndSessionAsync(state.Reason == "UserDeleted" ? "Ваша учётная запись была удалена администратором." : "Ваша сессия была завершена администратором.");
    });

    private async Task ShowMessageNotificationAsync(Guid senderId, string title, string text, string? previewGlyph = null)
    {
        byte[]? avatarBytes = null;
        // A failed avatar lookup is ignored, and the notification is shown without an avatar.
        try { avatarBytes = await _avatars.GetAsync(senderId); } catch { }
        _notifications.ShowMessage(title, text, avatarBytes, previewGlyph);
    }

    private void ReplaceCachedMessages(Guid chatId, IReadOnlyList<MessageDto> messages, bool hasMore)
    {
        // A missing cache entry is created. Null messages are dropped, and items are ordered by
        // CreatedAt then Id so equal timestamps keep a stable order. The entry is marked loaded
        // and disk-checked, then trimmed.
        var cache = _messageCache.GetValueOrDefault(chatId) ?? (_messageCache[chatId] = new());
        cache.Items.Clear();
        cache.Items.AddRange(messages.Where(x => x is not null).OrderBy(x => x.CreatedAt).ThenBy(x => x.Id));
        cache.HasMore = hasMore;
        cache.IsLoaded = true;
        cache.DiskChecked = true;
        TrimCachedMessages(cache);
    }
}
