using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Opens a chat with the user, creating it when there is none.
    /// </summary>
    public async Task StartChatWithAsync(UserDto user)
    {
        try
        {
            // Look for an existing private chat.
            var existing = Chats.FirstOrDefault(c =>
                string.Equals(c.Chat.Type, "Private", StringComparison.OrdinalIgnoreCase) &&
                c.Chat.Participants?.Any(p => p.Id == user.Id) == true);
            // A matching private chat is only selected; no server call is made.
            if (existing is not null)
            {
                SelectedChat = existing;
                return;
            }

            ChatListItem? selected;
            try
            {
                // Create the chat through the API.
                var createdChat = await _api.CreatePrivateChatAsync(user.Id);
                // Only one message is fetched so the new chat's sidebar preview can show the
                // latest message; with none, the chat is used as returned.
                var created = await _api.GetMessagesAsync(createdChat.Id, pageSize: 1);
                var latest = created.Items.FirstOrDefault();
                var chat = latest is null
                    ? createdChat
                    : createdChat with
                    {
                        LastMessageText = latest.Text,
                        LastMessageSenderName = latest.SenderDisplayName,
                        LastMessageAt = latest.CreatedAt,
                        LastMessageId = latest.Id,
                        LastMessageSenderId = latest.SenderId,
                        LastMessageType = latest.MessageType,
                        LastMessageAttachmentName = latest.Attachments?.FirstOrDefault()?.FileName,
                        LastMessageAttachmentMimeType = latest.Attachments?.FirstOrDefault()?.ContentType,
                        LastMessageStatus = latest.Status
                    };

                var chatItem = ToChatItem(chat);

                // Add the chat locally unless it is already listed.
                selected = Chats.FirstOrDefault(x => x.Id == chat.Id);
                // The created chat may already be in the list, in which case that item is reused
                // instead of inserted twice.
                if (selected is null)
                {
                    // Reopening a chat clears its hidden-while-empty mark so it is listed again,
                    // and it is then tracked as a draft.
                    _hiddenEmptyChatIds.Remove(chatItem.Id);
                    Chats.Insert(0, chatItem);
                    _draftChatIds.Add(chatItem.Id);
                    selected = chatItem;
                }
            }
            catch (Exception)
            {
                // The chat may already exist on the server: the chat list is read again and
                // searched for the private chat with this user.
                var rawChats = await _api.GetChatsAsync(CancellationToken.None);
                // Group chats are always kept; other chats the user hid while empty stay hidden,
                // except the one with this user, which is being reopened. Sorting newest first puts
                // chats with no last message (MinValue) at the end.
                var refreshed = rawChats
                    .Where(x =>
                        string.Equals(x.Type, "Group", StringComparison.OrdinalIgnoreCase) ||
                        !_hiddenEmptyChatIds.Contains(x.Id) ||
                        x.Participants?.Any(p => p.Id == user.Id) == true)
                    .Select(ToChatItem)
                    .OrderByDescending(x => x.LastMessageAt ?? DateTimeOffset.MinValue)
                    .ToList();
                // Previews received in real time are carried into the reloaded items before the
                // list is replaced.
                PreserveRealtimeSidebarPreviews(refreshed);
                Replace(Chats, refreshed);

                selected = Chats.FirstOrDefault(c =>
                    string.Equals(c.Chat.Type, "Private", StringComparison.OrdinalIgnoreCase) &&
                    c.Chat.Participants?.Any(p => p.Id == user.Id) == true);
                // With no private chat found after the reload, the creation failure is rethrown to
                // the outer handler and only logged, so nothing is selected.
                if (selected is null)
                    throw;
                _hiddenEmptyChatIds.Remove(selected.Id);
            }

            // Select the chat.
            SelectedChat = selected;
        }
        catch (Exception ex)
        {
            LogClientError(ex, "StartChatWithAsync");
        }
    }

    private async Task LoadGroupAvatarAsync(Guid chatId)
    {
        try
        {
            // Errors here are swallowed and leave a null cache entry, so a failed load never
            // reaches the caller.
            var data = await _api.GetGroupAvatarAsync(chatId);
            var bitmap = data is not null ? ToBitmap(data, 256) : null;
            // Caching null records a failed or missing avatar for this chat.
            _groupAvatarCache[chatId] = bitmap;

            // Update the avatar in the chat lists.
            foreach (var chat in Chats.Concat(ChatSearchResults).Where(x => x.Id == chatId))
                chat.Avatar = bitmap;

            // Update it in the header of the open group.
            if (SelectedChat?.Id == chatId)
                SelectedChat.Avatar = bitmap;
        }
        catch { _groupAvatarCache[chatId] = null; }
    }

    /// <summary>
    /// While a chat opens, its latest window is being laid out and the window does not follow new
    /// messages to the bottom by itself.
    /// </summary>
    public ChatMessageLoadMode MessageLoadMode => IsOpeningChat ? ChatMessageLoadMode.LatestWindow : ChatMessageLoadMode.Incremental;

    private static void LogClientError(Exception exception, string operation) =>
        Serilog.Log.Warning(exception, "Ошибка клиента: {Operation}", operation);
}
