using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;
using Microsoft.Win32;
using NAudio.Wave;
using Talvelio.Desktop.Controls;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using AdminUserEditorWindow = Talvelio.Desktop.Views.AdminUserEditorWindow;
using Forms = System.Windows.Forms;
namespace Messenger.Desktop.ViewModels;
public partial class MainViewModel : ObservableObject
{
    [RelayCommand] private async Task ToggleGroupPostingModeAsync() { if (SelectedChat?.Kind != ChatKind.Group || !IsGroupSettingsVisible || IsBusy) return; await RunBusy(async () => { var updated = await _chats.UpdatePostingModeAsync(SelectedChat.Id, !SelectedChat.OnlyAdminsCanPost); Upsert(updated); ShowDiagnostic("groups", $"Режим сообщений обновлён: {(updated.OnlyAdminsCanPost ? "только администраторы" : "все участники")}"); StatusText = "Режим сообщений обновлён"; }, "Не удалось обновить режим сообщений"); }
    /// <summary>
    /// The status text reads member.IsAdministrator from the item captured before the call, so it
    /// describes the change that was requested.
    /// </summary>
    [RelayCommand] private async Task ToggleGroupAdministratorAsync(GroupMemberItem? member) { if (SelectedChat?.Kind != ChatKind.Group || member is null || IsBusy) return; await RunBusy(async () => { GroupDetails details = member.IsAdministrator ? await _chats.RemoveAdministratorAsync(SelectedChat.Id, member.UserId) : await _chats.PromoteMemberAsync(SelectedChat.Id, member.UserId); ApplyGroupMembership(details); ShowDiagnostic("groups", $"Администратор группы обновлён: {member.DisplayName}"); StatusText = member.IsAdministrator ? "Администратор снят" : "Администратор назначен"; }, "Не удалось обновить администратора"); }
    /// <summary>
    /// Passing IsRestricted as the new value flips the permission: a restricted member gains the
    /// right to post and an unrestricted one loses it.
    /// </summary>
    [RelayCommand] private async Task ToggleGroupMemberPostingAsync(GroupMemberItem? member) { if (SelectedChat?.Kind != ChatKind.Group || member is null || IsBusy) return; await RunBusy(async () => { GroupDetails details = await _chats.SetMemberCanPostAsync(SelectedChat.Id, member.UserId, member.IsRestricted); ApplyGroupMembership(details); ShowDiagnostic("groups", $"Право публикации обновлено: {member.DisplayName}"); StatusText = member.IsRestricted ? "Право публикации выдано" : "Право публикации снято"; }, "Не удалось обновить право публикации"); }
    [RelayCommand] private async Task LeaveGroupAsync() { if (SelectedChat is not { Kind: ChatKind.Group } chat || IsBusy) return; await RunBusy(async () => { var details = await _chats.LeaveGroupAsync(chat.Id); RemoveChat(chat.Id); ShowDiagnostic("groups", $"Пользователь покинул группу: {chat.DisplayName}"); StatusText = string.IsNullOrWhiteSpace(details.Name) ? "Вы покинули группу" : $"Вы покинули группу «{details.Name}»"; }, "Не удалось покинуть группу"); }
    /// <summary>
    /// The chat is cleared on the server, its in-memory copy is dropped, then the now-empty history
    /// is saved, so a later load does not bring back the old messages. The reply target and draft
    /// are reset through their fields, and the change notifications are raised by hand.
    /// </summary>
    [RelayCommand] private async Task ClearChatAsync() { if (SelectedChat is not { } chat || IsBusy) return; await RunBusy(async () => { await _messages.ClearAsync(chat.Id); _persisted.Remove(chat.Id); _account = _historyAccount ?? _account; await SaveChatHistoryAsync(chat.Id); Messages.Clear(); _replyTarget = null; _draft = ""; OnPropertyChanged(nameof(ReplyTarget)); OnPropertyChanged(nameof(HasReply)); OnPropertyChanged(nameof(Draft)); ShowDiagnostic("chats", $"История чата очищена на этом устройстве: {chat.DisplayName}"); StatusText = "История чата очищена на этом устройстве"; }, "Не удалось очистить историю чата"); }
    /// <summary>
    /// Unsubscribes only while the realtime hub is connected; otherwise only the local open state
    /// is cleared. The chat list reload is not awaited.
    /// </summary>
    [RelayCommand] private async Task CloseChatAsync() { if (SelectedChat is not { } chat) return; if (_hub.State == Messenger.Desktop.Hosting.RealtimeState.Connected) await _hub.UnsubscribeAsync(chat.Id); SaveOpen(chat.Id, false); var wasSelected = _selectedChat == chat; SelectedChat = null; if (wasSelected) RefreshCapabilities(); _ = LoadChatsAsync(); StatusText = "Чат закрыт. Он сохранён на этом устройстве и появится после нового входящего или исходящего сообщения."; }
    /// <summary>
    /// Reads the server's avatar size limit before the file dialog opens, so an oversized file is
    /// refused locally without being uploaded. Cancelling the dialog returns without an error.
    /// </summary>
    [RelayCommand] private async Task UploadGroupAvatarAsync() { if (SelectedChat?.Kind != ChatKind.Group || IsBusy) return; await RunBusy(async () => { var details = await _chats.GetGroupDetailsAsync(SelectedChat.Id); var limit = details.Limits.MaxAvatarBytes; var dialog = new OpenFileDialog { Title = "Выбрать аватар группы", Filter = "Изображения|*.jpg;*.jpeg;*.png;*.webp|Все файлы|*.*" }; if (dialog.ShowDialog() != true) return; var file = new FileInfo(dialog.FileName); var path = file.FullName; if (file.Length > limit) throw new InvalidOperationException("Размер аватара превышает лимит сервера: " + DimensionText(limit)); var result = await _chats.UploadGroupAvatarAsync(SelectedChat.Id, path, OptionalNonNegativeValue(GroupAvatarXText), OptionalNonNegativeValue(GroupAvatarYText)); ApplyGroupMembership(result.Group); ShowDiagnostic("groups", $"Аватар группы обновлён: {SelectedChat?.DisplayName}"); StatusText = result.BackgroundSvgIgnored ? "Аватар группы обновлён. Для PNG/WebP фоновые координаты SVG не используются." : "Аватар группы обновлён"; }, "Не удалось обновить аватар группы"); }
    [RelayCommand] private async Task DeleteGroupAvatarAsync() { if (SelectedChat?.Kind != ChatKind.Group || IsBusy) return; await RunBusy(async () => { var s = await _chats.DeleteGroupAvatarAsync(SelectedChat.Id); ApplyGroupMembership(s); ShowDiagnostic("groups", $"Аватар группы удалён: {SelectedChat?.DisplayName}"); StatusText = "Аватар группы удалён"; }, "Не удалось удалить аватар группы"); }
    [RelayCommand] private void CloseProfileInfo() => ProfileInfoVisible = false;
    [RelayCommand] private void OpenMentionProfile(MentionDto? mention) { if (mention?.UserId is not { } id) { StatusText = "Пользователь временно недоступен"; return; } var candidate = MentionCandidates.FirstOrDefault(x => x.Id == id); OpenProfileInfo(new UserListItem(id, mention.Username, mention.DisplayName ?? mention.Username, "User", candidate?.AvatarUrl, candidate?.AvatarTextColor, candidate?.AvatarBorderColor, candidate?.AvatarBorderWidthPx, candidate?.Bio, candidate?.BioUpdatedAtUtc, candidate?.AvatarTransform)); }
    [RelayCommand] private void OpenAvatarPreview() { var content = SelectedAvatarContent; if (content == null) return; CloseMessageInfo(); CloseReactionDetails(); CloseForwardPicker(); AvatarImage = content; AvatarTitle = ProfileTitle; AvatarPreviewVisible = true; }
    [RelayCommand] private void CloseAvatarPreview() => AvatarPreviewVisible = false;
    /// <summary>
    /// Any previous loads are cancelled before new tokens are created, so results from an earlier
    /// message cannot fill the panel for the current one. The three loads run in parallel.
    /// </summary>
    [RelayCommand] private async Task OpenMessageInfoAsync(MessageListItem? item) { if (item is null) return; MessageInfoRecipients?.Cancel(); MessageInfoReceipts?.Cancel(); MessageInfoReactions?.Cancel(); ProfileInfoVisible = false; ReactionListVisible = false; ForwardPickerVisible = false; MessageInfoItem = item; OnPropertyChanged(nameof(MessageInfoStatus)); MessageInfoVisible = true; MessageInfoRecipients = new CancellationTokenSource(); MessageInfoReceipts = new CancellationTokenSource(); MessageInfoReactions = new CancellationTokenSource(); await Task.WhenAll(LoadMessageInfoRecipientsAsync(item, MessageInfoRecipients.Token), LoadReceiptsAsync(item, MessageInfoReceipts.Token), LoadReactionsAsync(item, MessageInfoReactions.Token)); }
    [RelayCommand] private void CloseMessageInfo() { MessageInfoRecipients?.Cancel(); MessageInfoReceipts?.Cancel(); MessageInfoReactions?.Cancel(); MessageInfoVisible = false; MessageInfoItem = null; }
    [RelayCommand] private void CloseReactionDetails() { MessageInfoReactions?.Cancel(); ReactionListVisible = false; ReactionDetails.Clear(); }
    /// <summary>
    /// async void: exceptions escape the command, and callers cannot await it. The chat list is
    /// refreshed before the candidates are filtered, and the attachment download starts without
    /// being awaited.
    /// </summary>
    [RelayCommand] private async void OpenForwardPicker(MessageListItem? item) { if (item is null) return; CloseMessageInfo(); CloseReactionDetails(); await RefreshChatsAsync(); ForwardRecord = null; ForwardMessage = item; ForwardAttachmentDownloadItem = FindForwardAttachmentDownloadSource(item); ForwardMessagePreview = ForwardPreview(item); ForwardSearchText = ""; ApplyForwardFilter(); ForwardPickerVisible = true; if (ForwardAttachmentDownloadItem is not null) _ = PrepareForwardAttachmentDownloadAsync(ForwardAttachmentDownloadItem); } [RelayCommand] private void CloseForwardPicker() { ForwardPickerVisible = false; ForwardMessage = null; ForwardRecord = null; ForwardAttachmentDownloadItem = null; ForwardCandidates.Clear(); ForwardSearchText = ""; ForwardMessagePreview = ""; }
    /// <summary>
    /// When no candidate is selected, the destination falls back to the message's own chat, and the
    /// same-chat check then stops the forward. The destination is looked up first among open
    /// dialogs, then dialogs, then groups; the chat is opened before forwarding because the forward
    /// acts on the open chat.
    /// </summary>
    [RelayCommand] private async Task ForwardSelectedAsync() { ForwardDialogItem destination = ForwardSelectedCandidates.FirstOrDefault() ?? new ForwardDialogItem((ForwardMessage ?? ForwardRecord)!.ChatId, ForwardDestinationTitle, SelectedAccountingCode()); if (destination.ChatId == (ForwardMessage ?? ForwardRecord)!.ChatId) { StatusText = "Перейдите в другую группу, чтобы пересылать сообщение"; return; } OpenDialog? dialog = OpenDialogs.FirstOrDefault(x => x.ChatId == destination.ChatId) ?? Dialogs.FirstOrDefault(x => x.ChatId == destination.ChatId)?.ToOpenDialog(); ChatListItem? groupTarget = groupChats.FirstOrDefault(x => x.Id == destination.ChatId); if (dialog is null && groupTarget is null) { StatusText = "Группа временно недоступна"; return; } if (dialog is not null) await OpenChatAsync(dialog); else await OpenChatAsync(groupTarget!); await Task.Delay(200); await ForwardAsync(); }
    [RelayCommand] private async Task LoadChatsAsync() => await RunBusy(async () => await RefreshChatsAsync(), "Не удалось обновить чаты");
    /// <summary>
    /// Needs a name and at least two selected members besides the creator. Preferences are saved
    /// only when the camera light period differs from the default of 300 seconds. The group counter
    /// is raised locally instead of being read back from the server.
    /// </summary>
    [RelayCommand] private async Task CreateGroupAsync() { if (IsBusy) return; var (name, description, selectedIds, cameraLightPeriod) = GroupSettingsWindow(); if (string.IsNullOrWhiteSpace(name) || selectedIds.Count < 2) { StatusText = "Введите название и выберите минимум два участника"; return; } await RunBusy(async () => { var group = await _chats.CreateGroupAsync(name, description, [.. selectedIds]); if (cameraLightPeriod != 300) { ViewerPreferences viewer = Preferences with {CameraLightPeriodSeconds = cameraLightPeriod}; Preferences = viewer; await _local.SavePreferencesAsync(_session!.Account, viewer); } var chat = ToChat(group); Upsert(chat); await OpenChatAsync(chat); _account = _historyAccount ?? _account; await SaveChatHistoryAsync(chat.Id); _rawGroups++; ShowDiagnostic("groups", $"Текущей учётной записи отображаются только её группы. Всего групп на этом кластере: {_rawGroups}."); StatusText = $"Группа «{chat.DisplayName}» создана"; }, "Не удалось создать группу"); }
    [RelayCommand] private async Task LoadCallsAsync() { if (SelectedChat is null || SelectedChat.Kind != ChatKind.Direct) return; IsLoadingCalls = true; try { await LoadCallHistoryAsync(SelectedChat, UseRemoteHistory(SelectedChat)); } finally { IsLoadingCalls = false; } }
    /// <summary>
    /// Any value that is not a known filter, including null, falls back to All.
    /// </summary>
    [RelayCommand] private void SetCallFilter(string? filter) { CallFilter = filter is CallHistoryFilter.Missed or CallHistoryFilter.Accepted or CallHistoryFilter.Outgoing or CallHistoryFilter.Recordings or CallHistoryFilter.Restricted ? filter : CallHistoryFilter.All; }
    [RelayCommand(AllowConcurrentExecutions = true)] private async Task LoadOlderAsync() { if (SelectedChat is null || IsLoading) return; await LoadOlderUntilAsync(SelectedChat, () => false); }
    /// <summary>
    /// The draft and pending files are copied and cleared before the network calls, so a failed
    /// send does not bring them back. A placeholder message with id -1 is shown at once and
    /// replaced once the server returns the record. A prepared send is reused only when chat, text
    /// and reply target all match the current values; after use it is cleared so it cannot be sent
    /// twice. Saved chats get only a trimmed draft, other chats the formatted text. A message with
    /// files takes its type from the first file.
    /// </summary>
    [RelayCommand] private async Task SendAsync() { if (SelectedChat is null) { StatusText = "Выберите чат перед отправкой"; return; } if (!CanSendSelectedChat) { StatusText = "Администратор группы запретил публикацию сообщений — доступен просмотр истории"; return; } string t = DestinationChat is {Kind: ChatKind.Saved} ? Draft.Trim() : FormatOutgoingText(Draft); if (t.Length == 0 && PendingFiles.Count == 0) { StatusText = "Введите текст или выберите файл"; return; } StatusText = PendingFiles.Count == 0 ? "Отправляю сообщение…" : "Отправляю сообщение и файлы…"; await RunBusy(async () => { EnsureOutgoingUploadNamesAreAscii(); var files = PendingFiles.Select(x => new PendingFileSnapshot(x.Id, x.Name, x.Path, "image/jpeg", x.Width, x.Height)).ToList(); var context = DestinationChat ?? SelectedChat!; Draft = ""; OnPropertyChanged(nameof(Draft)); ClearPendingFilesOnly(); var type = files.Count == 0 ? MessageType.Text : files[0].Type; MessageRecord provisional = new(-1, context.Id, _account!, "", "Вы", "Вы", ProvisionalSequence, type, t, ReplyTarget?.Id, null, DateTimeOffset.UtcNow, null, null, null); Messages.Add(new(provisional)); ScrollToEnd(); await _messages.OpenRealtimeChatAsync(context.Id); MessageRecord send; if (PreparedSend is { } prepared && prepared.ChatId == context.Id && prepared.Text == t && prepared.ReplyTo == ReplyTarget?.Id) { send = await _messages.SendPreparedAsync(prepared); PreparedSend = null; } else { send = await _messages.SendFilesAsync(context.Id, t, files, ReplyTarget?.Id); } ReplyTarget = null; AttachmentNoticeTitle = "Сообщение отправлено"; AttachmentNoticeMessage = files.Count == 0 ? "Текст доставлен серверу и получил идентификатор сообщения." : files.Count == 1 ? "Файл успешно передан серверу. Текст и вложения доставлены в этот чат." : $"{files.Count} вложения успешно переданы серверу. Текст и файлы доставлены в этот чат."; AttachmentNoticeVisible = true; ProvisionalSequence++; _ = Task.Delay(SendCooldownMilliseconds).ContinueWith(_ => SendCooldownMilliseconds++, TaskScheduler.FromCurrentSynchronizationContext()); await OpenChatAsync(context); await LoadChatsAsync(); if (Dialogs.Any(x => x.ChatId == context.Id) || groupChats.Any(x => x.Id == context.Id)) { await OpenChatAsync(context); return; } ReplaceProvisionalOutgoingMessage(ProvisionalSequence, send); ScrollToEnd(); StatusText = files.Count == 0 ? "Сообщение отправлено" : "Сообщение и файлы отправлены"; }, "Не отправлено (ошибка)"); }
    [RelayCommand] private void RemovePendingFile(PendingFileItem? item) {
        if (item is not null) RemovePendingFileCore(item);
    }
    [RelayCommand] private void StartReply(MessageListItem? item) { if (item is not null) _replyTarget = item; OnPropertyChanged(nameof(ReplyTarget)); OnPropertyChanged(nameof(HasReply)); FocusInput(); }
    [RelayCommand] private void CancelReply() { _replyTarget = null; _pendingPersonalReplyContext = null; _pendingReplyEntityId = 0; _pendingReplyEntityKind = null; OnPropertyChanged(nameof(ReplyTarget)); OnPropertyChanged(nameof(HasReply)); OnPropertyChanged(nameof(HasPersonalReply)); }
    [RelayCommand] private void CancelPersonalReply() => CancelReply();
    [RelayCommand] private void SelectMention(MentionCandidateItem? candidate) { if (candidate is null || _mentionStart is < 0 || _mentionEnd > Draft.Length) return; Draft = Draft[.._mentionStart] + "@" + candidate.Username + " " + Draft[_mentionEnd..]; HideMentions(); OnPropertyChanged(nameof(Draft)); FocusInput(); }
    /// <summary>
    /// Each search cancels the previous one, and a result that arrives after a newer search has
    /// started is thrown away. Blocked users are listed in the results but never offered as group
    /// or mention candidates, and the current user is left out.
    /// </summary>
    [RelayCommand] private async Task SearchAsync() { _searchCts?.Cancel(); _searchCts = new(); string q = SearchInput.Trim().ToLowerInvariant(); IReadOnlyList<UserDto> users = q.Length == 0 ? [] : await SafeLoadAsync(() => _usersClient.ListAsync(_searchCts.Token), [], "Не удалось загрузить список пользователей", false); if (_searchCts.IsCancellationRequested) return; UsersResult.Clear(); GroupCandidates.Clear(); MentionCandidates.Clear(); foreach (UserDto u in users.Where(x => x.Id != CurrentUser?.Id)) { UserListItem i = ToUserItem(u, false); CacheUser(i); UsersResult.Add(i); if (i.IsBlocked) continue; GroupCandidates.Add(i); MentionCandidates.Add(i); } }
    [RelayCommand] private async Task StartChatAsync(UserListItem? u) { if (u is not null) { SelectedUserId = u.Id; await RunBusy(async () => { ChatListItem c = await _chats.OpenDirectAsync(u.Id); Upsert(c); await OpenChatAsync(c); _account = _historyAccount ?? _account; await SaveChatHistoryAsync(c.Id); SearchInput=""; }, "Не удалось начать чат"); } }
    [RelayCommand] private async Task MessageGroupMemberAsync(GroupMemberItem? member) { if (member is null || member.IsSelf || IsBusy) return; await RunBusy(async () => { var chat = await _chats.OpenDirectAsync(member.UserId); Upsert(chat); var candidate = MentionCandidates.FirstOrDefault(x => x.Id == member.UserId); var item = chat.ToListItem() with { OtherUsername=candidate?.Username, OtherAvatarUrl=candidate?.AvatarUrl, OtherAvatarTextColor=candidate?.AvatarTextColor ?? member.AvatarTextColor, OtherAvatarBorderColor=candidate?.AvatarBorderColor ?? member.AvatarBorderColor, OtherAvatarBorderWidthPx=candidate?.AvatarBorderWidthPx, OtherBio=candidate?.Bio ?? member.Bio, OtherBioUpdatedAtUtc=candidate?.BioUpdatedAtUtc ?? member.BioUpdatedAtUtc, OtherAvatarTransform=candidate?.AvatarTransform ?? member.AvatarTransform }; ProfileInfoVisible=false; await OpenChatAsync(item); _account = _historyAccount ?? _account; await SaveChatHistoryAsync(item.Id); StatusText = $"Личный чат с {member.DisplayName} открыт"; }, "Не удалось открыть личный чат"); }
    #region admin panel
    private int _adminPage; private int _adminTotal; private int _adminPageSize = 10; private string _adminSearch = "";
    /// <summary>
    /// Returns to the first page and empties the list before the reload, so rows from the previous
    /// page do not stay visible while it loads.
    /// </summary>
    [RelayCommand] private async Task LoadAdminAsync(){_adminPage=0;AdminUsers.Clear();await RefreshAdminAsync();}
    /// <summary>
    /// The page index grows with no upper bound here; past the last page the list simply comes back
    /// empty.
    /// </summary>
    [RelayCommand] private async Task NextAdminPageAsync(){_adminPage++;AdminUsers.Clear();await RefreshAdminAsync();}
    /// <summary>
    /// The page index never goes below 0. The list is still cleared and reloaded when already on
    /// the first page.
    /// </summary>
    [RelayCommand] private async Task PreviousAdminPageAsync(){if(_adminPage>0)_adminPage--;AdminUsers.Clear();await RefreshAdminAsync();}
    /// <summary>
    /// The total is forced to 0 when the first row of the page has an empty Guid id, and the count
    /// request is then skipped; otherwise the count uses the same search filter as the page. The
    /// offset is page times page size, so page 2 at size 10 asks for rows 20 to 29. On a failed
    /// load both calls fall back to an empty list and 0.
    /// </summary>
    private async Task RefreshAdminAsync(){IReadOnlyList<UserDto> page=await SafeLoadAsync(()=>_usersClient.ListAsync(new(_adminSearch,_adminPage*_adminPageSize,_adminPageSize),default),[],"Не удалось загрузить пользователей");_adminTotal=(int)(page.FirstOrDefault()?.Id==Guid.Empty?0:await SafeLoadAsync(()=>_usersClient.CountAsync(new(_adminSearch),default),0L,"Не удалось загрузить количество"));foreach(UserDto u in page){CacheUser(u);AdminUsers.Add(u);}OnPropertyChanged(nameof(AdminPageInfo));}
    [RelayCommand] private void NewAdminUser(){AdminEditorTitle="Регистрация";AdminEditorUser=null;AdminEditorError="";AdminEditorVisible=true;}
    [RelayCommand] private void EditAdminUser(){AdminEditorTitle="Профиль";AdminEditorUser=SelectedAdminUser;AdminEditorError="";AdminEditorVisible=true;}
    [RelayCommand] private void CloseAdminEditor()=>AdminEditorVisible=false;
    /// <summary>
    /// A null editor user means registration, otherwise an update. Assigned ids are comma-split
    /// with blanks dropped, and Guid.Parse throws on a malformed id; that error, like every other,
    /// lands in the editor error text instead of escaping. Cancellation and HTTP failures are
    /// reported as the server being unavailable. The IsAdminSaving check blocks a second save while
    /// one is running, and finally always clears it.
    /// </summary>
    [RelayCommand] private async Task SaveAdminUserAsync(){if(IsAdminSaving)return;try{IsAdminSaving=true;string p=AdminEditorUser is null?_adminRequests.BuildRegister(new(AdminDisplayName,AdminUsername,AdminPassword,AdminRole,AdminAssignedUserIds?.Split(',',StringSplitOptions.TrimEntries|StringSplitOptions.RemoveEmptyEntries).Select(Guid.Parse).ToArray())):_adminRequests.BuildUpdate(new(AdminEditorUser.Id,AdminDisplayName,AdminUsername,AdminRole,AdminIsBlocked,AdminBlockReason,AdminMaximumChatStorageMegabytes));UserDto changed=await ((AdminEditorUser is null)? _usersClient.RegisterFormAsync(p,AdminRegistrationToken!): _usersClient.UpdateFormAsync(p,AdminEditorUser.GeneratedAvatar is {}?null:new()));AdminEditorVisible=false;ShowAdminSuccess("success",true,AdminEditorUser is null?"Пользователь создан":AdminEditorUser.GeneratedAvatar is {}?"Профиль обновлён; аватар используется без загрузки исходного файла.":"Изменения сохранены.");await RefreshAdminAsync();}catch(Exception x){AdminEditorError=x is TaskCanceledException or OperationCanceledException or System.Net.Http.HttpRequestException?"Сервер временно недоступен":x.Message;}finally{IsAdminSaving=false;}}
    [RelayCommand] private void OpenAdminPasswordReset(){if(SelectedAdminUser is null)return;AdminPasswordResetUser=SelectedAdminUser;AdminPasswordResetValue="";AdminPasswordResetConfirm="";AdminPasswordResetError="";AdminPasswordResetVisible=true;}
    [RelayCommand] private void CloseAdminPasswordReset()=>AdminPasswordResetVisible=false;
    /// <summary>
    /// Any InvalidOperationException, including one carrying a server error text, shows the
    /// short-password or mismatch message, so the server's own wording is not displayed for that
    /// type. Validation and the confirm comparison run before any request is sent.
    /// </summary>
    [RelayCommand] private async Task ConfirmAdminPasswordResetAsync(){if(AdminPasswordResetUser is null)return;try{QsAdminClient.ValidatePassword(AdminPasswordResetValue);if(AdminPasswordResetValue!=AdminPasswordResetConfirm)throw new InvalidOperationException();var f=await _adminRequests.SendAsync(new($"/api/admin/v1/users/{AdminPasswordResetUser.Id}/password-reset",HttpMethod.Post,Json(new{password=AdminPasswordResetValue})));if(!f.IsSuccessStatusCode)throw new InvalidOperationException(await QsAdminClient.ReadErrorAsync(f));AdminPasswordResetVisible=false;ShowAdminSuccess("success",true,"Пароль пользователя обновлён. Действующие сессии завершены.");}catch(Exception x){AdminPasswordResetError=x is InvalidOperationException?"Пароль слишком короткий или подтверждение не совпадает":x is TaskCanceledException or OperationCanceledException?"Сервер временно не отвечает":x.Message;}}
    [RelayCommand] private async Task SelectedAdminActionAsync(string? action) {
        // Only these five action names are accepted; a null or any other value does nothing.
        if (SelectedAdminUser is null || !new[]{"profile","password","quota","subscription","accountingCode"}.Contains(action)) return;
        if(action=="accountingCode") await OpenUserAccountCodeAsync(SelectedAdminUser); else { AdminActionTarget=action; AdminActionError=""; AdminValue=action=="password"?"":IsAdminBlocked.ToString(); AdminPasswordConfirm=""; AdminValueVisible=true; }
    }
    /// <summary>
    /// Errors are not caught here, unlike the other admin commands, and the list is refreshed only
    /// after a delete that succeeds.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)] private async Task DeleteAdminUserAsync(CancellationToken token){if(SelectedAdminUser is null)return;await _usersClient.DeleteAsync(SelectedAdminUser.Id,token);await RefreshAdminAsync();}
    [RelayCommand] private void CloseAdminNotice()=>AdminNoticeVisible=false;
    [RelayCommand] private void CloseAttachmentNotice()=>AttachmentNoticeVisible=false;
    [RelayCommand] private Task LogoutAsync()=>LogoutCore();
    #endregion
    /// <summary>
    /// Save failures are only logged, so a history write never fails the operation that called it.
    /// </summary>
    private async Task PersistHistorySnapshotAsync(HistoryAccount account, Guid id, LocalChatHistory snapshot) { try { await _historyStore.SaveAsync(account, id, snapshot, default).ConfigureAwait(false); } catch (Exception ex) { Serilog.Log.Warning(ex, "Local chat history could not be saved"); } }
    private bool IsNewGroupCandidate(UserDto x) => x.Id != _userContext.CurrentUser?.Id && GroupCandidates.All(y => y.Id != x.Id);
    private sealed partial class HistoryJournal
    {
        /// <summary>
        /// True when any of the three journal lists holds an entry.
        /// </summary>
        public bool HasChanges => Messages.Count > 0 || Deleted.Count > 0 || Reactions.Count > 0;
        /// <summary>
        /// Merges the journal into the given dictionary in place, in the order upsert, delete,
        /// reactions; the order decides the result when one id appears in more than one list.
        /// </summary>
        public void Apply(Dictionary<Guid, MessageDto> messages, DateTimeOffset? clearedAt = null)
        {
            // Journal entries overwrite the same id in the target dictionary, so the newest
            // journalled copy wins over stored history. When clearedAt is set, only messages
            // created strictly after it are applied; one created exactly at the clear instant
            // stays cleared.
            foreach (MessageDto e in Messages.Values.Where(m => clearedAt is null || m.CreatedAt > clearedAt)) messages[e.Id] = e;
            // Deletions run after the upserts, so a message both journalled and deleted ends up
            // removed.
            foreach (Guid id in Deleted) messages.Remove(id);
            // Reactions replace the whole reaction set of a message that is already present; a
            // reaction for an id that is absent from the dictionary, or was just removed as
            // deleted, is dropped, so it cannot bring a message back.
            foreach (var (id, reactions) in Reactions) { if (messages.TryGetValue(id, out var message)) messages[id] = message with { Reactions = reactions }; }
        }
    }
}
