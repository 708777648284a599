/*
 * Builds the list items the main window shows for messages, chats, users, mention candidates and
 * group members from server DTOs, and fills in their slower parts (link previews, image
 * thumbnails, audio waveforms, avatars) through fire-and-forget loads. It also keeps own-message
 * delivery status as a per-message rank that only goes up: RememberStatus merges new ranks into
 * _messageStatuses and the per-chat message caches, and SaveStatusCacheAsync and
 * LoadStatusCacheAsync write that map to and read it from a per-user JSON file. Avatars go through
 * _avatarCache and _avatarLoads, so a user's image is fetched once and then copied into every
 * visible collection that shows that user.
 */
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using Serilog;
using Messenger.Desktop.Contracts;
using NAudio.Wave;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private void ApplyGroupReceiptIfComplete(
        ChatListItem chat,
        Guid messageId,
        DateTimeOffset createdAt)
    {
        // A chat whose participant list is null counts as one participant here.
        var participantCount = chat.Chat.Participants?.Count ?? 1;
        // Each reader's read watermark counts for this message when it is at or after the
        // message's creation time, so one watermark covers every earlier message as well.
        var readCount = _groupReadWatermarks.TryGetValue(chat.Id, out var readers)
            ? readers.Count(x => x.Value >= createdAt)
            : 0;
        // Read is tested before delivered because it is the higher rank; the delivered branch is
        // reached only when the read count is not yet complete.
        if (GroupDeliveryStatus.IsComplete(participantCount, readCount))
        {
            RememberStatus(messageId, read: true);
            ApplyVisibleReceipt(messageId, read: true);
            ApplySidebarReceipt(messageId);
            _ = SaveStatusCacheAsync();
            return;
        }

        var deliveredCount = _groupDeliveredByMessage.TryGetValue(messageId, out var set) ? set.Count : 0;
        if (GroupDeliveryStatus.IsComplete(participantCount, deliveredCount))
        {
            RememberStatus(messageId, read: false);
            ApplyVisibleReceipt(messageId, read: false);
            ApplySidebarReceipt(messageId);
            _ = SaveStatusCacheAsync();
        }
    }

    private MessageListItem ToMessageItem(MessageDto message)
    {
        // The reply target is looked up only among the messages already loaded in Messages; a
        // server-sent ReplyTo takes precedence, and with neither the preview stays null.
        var replied = message.ReplyToMessageId is { } replyId
            ? Messages.FirstOrDefault(x => x.Id == replyId)
            : null;
        var replyPreview = message.ReplyTo ?? (replied is null ? null : new ReplyPreviewDto(
            replied.Id,
            replied.IsForwarded ? replied.ForwardedSourceName : replied.SenderDisplayName ?? "",
            replied.Message.Text,
            replied.Attachments.Any(x => x.IsAudio) ? "Voice" : replied.Message.MessageType ?? "Text",
            replied.Attachments.FirstOrDefault()?.FileName,
            replied.IsDeleted));
        var item = new MessageListItem(message, message.SenderId == _auth.CurrentUser?.Id, replyPreview);
        if (item.IsOwn)
        {
            // The server status is merged first, so ResolveOwnMessageStatus sees a rank that is
            // never below what the server just sent.
            RememberStatus(item.Id, message.Status);
            var ownStatus = ResolveOwnMessageStatus(item.Id, message.Status);
            // Rank 0 means no known status, and then no receipt mark is applied.
            if (StatusRank(ownStatus) > 0)
            {
                item.ApplyReceipt(string.Equals(ownStatus, "Read", StringComparison.OrdinalIgnoreCase));
            }
        }
        if (item.IsOwn)
        {
            var owningChat = Chats.FirstOrDefault(x => x.Id == item.ChatId);
            if (owningChat is { IsGroup: true })
            {
                // For group chats, the per-member read and delivered counts can raise the status
                // beyond what the server reported.
                ApplyGroupReceiptIfComplete(owningChat, item.Id, item.CreatedAt);
            }
        }
        // Both loads run unawaited and update the item's properties after it has been returned.
        _ = LoadAttachmentPreviewsAsync(item);
        _ = LoadLinkPreviewAsync(item);
        return item;
    }

    private async Task LoadLinkPreviewAsync(MessageListItem message)
    {
        // Only the first http or https URL in the text is used; the match stops at whitespace,
        // angle brackets and parentheses.
        var urlMatch = System.Text.RegularExpressions.Regex.Match(
            message.Text,
            @"https?://[^\s<>()]+",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!urlMatch.Success)
        {
            return;
        }

        var url = urlMatch.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']');
        try
        {
            if (!_linkPreviewCache.TryGetValue(url, out var preview))
            {
                preview = await _api.GetLinkPreviewAsync(url);
                _linkPreviewCache[url] = preview;
            }
            message.LinkPreview = preview;
        }
        catch
        {
            // A failed fetch is stored as null, so later messages with the same URL hit the cache
            // and get no preview rather than making a new request.
            _linkPreviewCache[url] = null;
        }
    }

    private async Task LoadAttachmentPreviewsAsync(MessageListItem message)
    {
        // Images are fetched only when they lack a preview, and audio only when its duration is at
        // most one second, which is treated as not yet measured.
        foreach (var attachment in message.Attachments.Where(x =>
            (x.IsImage && x.Preview is null) ||
            (x.IsAudio && x.AudioDurationSeconds <= 1)))
        {
            try
            {
                var bytes = await _api.GetAttachmentBytesAsync(attachment.Id);
                if (attachment.IsImage)
                {
                    // Decoding uses a size of 520, larger than the 256 used for avatars.
                    attachment.Preview = ToBitmap(bytes, 520);
                    attachment.HasPreviewError = false;
                }
                else if (attachment.IsAudio)
                {
                    using var bytesStream = new MemoryStream(bytes, writable: false);
                    using var reader = new NAudio.Wave.WaveFileReader(bytesStream);
                    // The duration is floored at one second, so a shorter clip still meets the
                    // filter above and is fetched again on the next call.
                    attachment.AudioDurationSeconds = Math.Max(1, reader.TotalTime.TotalSeconds);
                    attachment.WaveformSamples = BuildWaveform(reader, 42);
                }
            }
            catch (Exception ex)
            {
                if (attachment.IsImage)
                {
                    // Only images record the error flag, so RetryAttachmentPreviewAsync can find
                    // failed image previews but never failed audio.
                    attachment.HasPreviewError = true;
                }

                Log.Warning(ex, "Не удалось загрузить превью вложения {AttachmentId}", attachment.Id);
            }
        }
    }

    public async Task<bool> RetryAttachmentPreviewAsync(Guid attachmentId)
    {
        // Only the first message holding a failed attachment is retried; reloading covers every
        // attachment of that message that still meets the filter, not only this one.
        var message = Messages.FirstOrDefault(x => x.Attachments.Any(a => a.Id == attachmentId && a.HasPreviewError));
        if (message is null)
        {
            return false;
        }

        await LoadAttachmentPreviewsAsync(message);
        return true;
    }

    private static double[] BuildWaveform(NAudio.Wave.WaveFileReader reader, int barCount)
    {
        // The reader was already used to read TotalTime, so it is rewound before samples are
        // taken.
        reader.Position = 0;
        var sampleProvider = reader.ToSampleProvider();
        var waveFormat = sampleProvider.WaveFormat;
        // The count covers interleaved samples across all channels: 2 seconds at 44100 Hz stereo
        // gives 176400, and with 42 bars a stride of 4200.
        var totalSamples = Math.Max(1L, (long)(reader.TotalTime.TotalSeconds * waveFormat.SampleRate * waveFormat.Channels));
        var sampleStride = Math.Max(1L, totalSamples / barCount);
        var bars = new double[barCount];
        var buffer = new float[4096];
        long sampleIndex = 0;
        int read;
        while ((read = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var i = 0; i < read; i++, sampleIndex++)
            {
                // The index is capped at the last bar, because totalSamples comes from a rounded
                // duration and extra samples would otherwise index past the array; with stride
                // 4200, sample 176399 lands in bar 41.
                var index = (int)Math.Min(barCount - 1, sampleIndex / sampleStride);
                // Each bar keeps the peak absolute amplitude of its slice.
                bars[index] = Math.Max(bars[index], Math.Abs(buffer[i]));
            }
        }

        var maxValue = bars.Max();
        // Near-silent audio gets a flat row of minimum-height bars instead of dividing by a value
        // close to zero.
        if (maxValue <= 0.0001)
        {
            return Enumerable.Repeat(0.08, barCount).ToArray();
        }

        for (var i = 0; i < bars.Length; i++)
        {
            // The square root lifts quiet bars: a peak of 0.25 of the maximum becomes 0.5, and
            // 0.001 gives about 0.03, which is clamped up to the 0.08 floor.
            bars[i] = Math.Clamp(Math.Sqrt(bars[i] / maxValue), 0.08, 1);
        }

        return bars;
    }

    private static int StatusRank(string? status) => MessageDeliveryStatus.Rank(status);

    private static string StatusFromRank(int rank) => MessageDeliveryStatus.FromRank(rank);

    private string ResolveOwnMessageStatus(Guid messageId, string? sourceStatus)
        => MessageDeliveryStatus.Resolve(sourceStatus, _messageStatuses.GetRank(messageId));

    /// <summary>
    /// Read maps to rank 2 and delivered to rank 1.
    /// </summary>
    private void RememberStatus(Guid messageId, bool read) =>
        RememberStatus(messageId, read ? 2 : 1);

    private void RememberStatus(Guid messageId, string? status)
        => RememberStatus(messageId, StatusRank(status));

    private void RememberStatus(Guid messageId, int status)
    {
        // Unknown or empty statuses rank 0 or less and leave the stored state unchanged.
        if (status <= 0)
        {
            return;
        }

        // The stored rank never drops: if a message is remembered as read (2) and a delivered (1)
        // arrives later, 2 stays.
        var effective = Math.Max(_messageStatuses.GetRank(messageId), status);
        _messageStatuses.Remember(messageId, effective);
        // Cached message DTOs are rewritten with the merged status so that reopening a chat from
        // its cache shows the same receipt; entries already at or above the rank are left alone.
        foreach (var cache in _messageCache.Values)
        {
            var index = cache.Items.FindIndex(x => x.Id == messageId);
            if (index >= 0 && StatusRank(cache.Items[index].Status) < effective)
            {
                cache.Items[index] = cache.Items[index] with { Status = StatusFromRank(effective) };
            }
        }
    }

    private string StatusCachePath
    {
        get
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var dir = Path.Combine(root, "Ralnerel");
            // The file name carries the current user's id, so each account on the machine keeps
            // its own status map.
            return Path.Combine(dir, $"message-statuses-{_auth.CurrentUser?.Id:N}.json");
        }
    }

    private async Task LoadStatusCacheAsync()
    {
        try
        {
            var path = StatusCachePath;
            if (!File.Exists(path))
            {
                return;
            }

            await using var stream = File.OpenRead(path);
            // The JSON holds message ids mapped to integer ranks, as written by
            // SaveStatusCacheAsync from _messageStatuses.Snapshot().
            var decoded = await JsonSerializer.DeserializeAsync<Dictionary<Guid, int>>(stream);
            if (decoded is not null)
            {
                _messageStatuses.Load(decoded);
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            // The statuses can be rebuilt from the account's current sync.
        }
    }

    private async Task SaveStatusCacheAsync()
    {
        // Saves are started unawaited from several places; the lock keeps two of them from writing
        // the same file at once.
        await _statusCacheLock.WaitAsync();
        try
        {
            var path = StatusCachePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // File.Create truncates the existing file, so each save replaces the whole map.
            await using var stream = File.Create(path);
            await JsonSerializer.SerializeAsync(stream, _messageStatuses.Snapshot());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
        finally
        {
            _statusCacheLock.Release();
        }
    }

    private ChatListItem ToChatItem(ChatDto chat)
    {
        var title = chat.Name;
        // When the chat has no name, the title falls back to the first other participant's display
        // name, then to a fixed label.
        if (string.IsNullOrWhiteSpace(title))
        {
            title = chat.Participants?.FirstOrDefault(x => x.Id != _auth.CurrentUser?.Id)?.DisplayName;
        }

        if (string.IsNullOrWhiteSpace(title))
        {
            title = "Диалог";
        }

        var item = new ChatListItem(chat, title);
        item.UnreadCount = chat.UnreadCount;
        item.HasUnreadMention = chat.HasUnreadMention;
        if (chat.LastMessageAt is not null)
        {
            item.UpdatedAt = chat.LastMessageAt.Value.ToLocalTime();
        }

        if (chat.LastMessageId is not null)
        {
            // A message without a sender id also counts as own when the sender name equals the
            // current user's display name.
            var own = chat.LastMessageSenderId == _auth.CurrentUser?.Id
                || chat.LastMessageSenderId is null && string.Equals(chat.LastMessageSenderName, _auth.CurrentUser?.DisplayName, StringComparison.Ordinal);
            var mediaText = BuildSidebarPreview(chat.LastMessageText, chat.LastMessageType, chat.LastMessageAttachmentName,
                chat.LastMessageAttachmentMimeType, IsImageAttachment(chat.LastMessageAttachmentName, chat.LastMessageAttachmentMimeType),
                IsAudioAttachment(chat.LastMessageAttachmentName, chat.LastMessageAttachmentMimeType), out var mediaGlyph);
            // In groups, messages from others are prefixed with the sender's name; own messages
            // and messages with no sender name are shown as they are.
            item.LastMessagePreview = item.IsGroup && !own && !string.IsNullOrWhiteSpace(chat.LastMessageSenderName)
                ? $"{chat.LastMessageSenderName}: {mediaText}"
                : mediaText;
            item.SidebarAttachmentGlyph = mediaGlyph;
            item.LastMessageId = chat.LastMessageId;
            item.IsLastMessageOwn = own;
            // A status is shown only for own last messages; for others the empty string clears it.
            if (own && chat.LastMessageId is { } sidebarMessageId)
            {
                RememberStatus(sidebarMessageId, chat.LastMessageStatus);
                item.LastMessageStatus = ResolveOwnMessageStatus(sidebarMessageId, chat.LastMessageStatus);
            }
            else
            {
                item.LastMessageStatus = "";
            }
        }

        if (item.IsGroup)
        {
            // A group's subtitle lists up to three other members, or the participant count when
            // nobody else is listed.
            var preview = (chat.Participants ?? [])
                .Where(x => x.Id != _auth.CurrentUser?.Id)
                .Select(x => x.DisplayName)
                .Take(3)
                .ToList();
            item.PresenceText = preview.Count > 0
                ? string.Join(", ", preview)
                : $"{chat.Participants?.Count ?? 0} участников";
            ApplyOrLoadGroupAvatar(item, chat.HasAvatar);
            return item;
        }

        var other = chat.Participants?.FirstOrDefault(x => x.Id != _auth.CurrentUser?.Id);
        // Live presence from _presence wins over the LastSeenAt sent with the chat; with neither,
        // the presence fields stay as the item was created.
        if (other is not null && _presence.TryGetValue(other.Id, out var id))
        {
            item.IsOnline = id.IsOnline;
            item.PresenceText = PresenceText(id.IsOnline, id.LastSeenAt);
        }
        else if (other?.LastSeenAt is not null)
        {
            item.IsOnline = false;
            item.PresenceText = PresenceText(false, other.LastSeenAt);
        }

        if (other is not null)
        {
            item.IsDeleted = other.IsDeleted;
            if (other.IsDeleted)
            {
                // A deleted peer's label replaces any presence text set above.
                item.PresenceText = "Пользователь удалён";
            }

            ApplyOrLoadAvatar(other.Id, image => item.Avatar = image, other.HasAvatar);
        }

        return item;
    }

    private UserListItem ToUserItem(UserDto user)
    {
        var item = new UserListItem(user);
        if (_presence.TryGetValue(user.Id, out var presence))
        {
            item.IsOnline = presence.IsOnline;
            item.PresenceText = PresenceText(presence.IsOnline, presence.LastSeenAt);
        }
        else
        {
            item.IsOnline = false;
            item.PresenceText = PresenceText(false, user.LastSeenAt);
        }

        ApplyOrLoadAvatar(user.Id, image => item.Avatar = image, user.HasAvatar);
        return item;
    }

    private MentionCandidateItem CreateMentionCandidate(UserDto user)
    {
        var item = new MentionCandidateItem(user);
        ApplyOrLoadAvatar(user.Id, image => item.Avatar = image, user.HasAvatar);
        return item;
    }

    private void ApplyOrLoadAvatar(
        Guid userId,
        Action<System.Windows.Media.Imaging.BitmapImage?> apply,
        bool mayHaveAvatar = true)
    {
        // A cached null counts as a hit, so a user whose avatar failed or is missing is not
        // fetched again until RefreshAvatarAsync removes the entry.
        if (_avatarCache.TryGetValue(userId, out var cached))
        {
            apply(cached);
            return;
        }

        // _avatarLoads marks loads in progress; a second request during a load returns here
        // without its callback and gets the image only where the update loops in
        // LoadUserAvatarAsync reach its item.
        if (!mayHaveAvatar || !_avatarLoads.Add(userId))
        {
            return;
        }

        _ = LoadUserAvatarAsync(userId, apply);
    }

    private async Task LoadUserAvatarAsync(
        Guid userId,
        Action<System.Windows.Media.Imaging.BitmapImage?>? apply = null)
    {
        try
        {
            var bytes = await _avatars.GetAsync(userId);
            var image = bytes is null ? null : ToBitmap(bytes, 256);
            // The image is cached before it is shown, so items built while the updates below run
            // get it from the cache.
            _avatarCache[userId] = image;
            apply?.Invoke(image);

            // Private chats are matched through IsPrivatePeer, that is by their other participant,
            // since a chat's id is not the user's id.
            foreach (var chat in Chats.Concat(ChatSearchResults)
                         .Where(x => IsPrivatePeer(x, userId)))
            {
                chat.Avatar = image;
            }

            foreach (var result in SearchResults.Concat(GroupCandidates).Where(x => x.Id == userId))
            {
                result.Avatar = image;
            }

            foreach (var member in GroupMemberItems.Where(x => x.Id == userId))
            {
                member.Avatar = image;
            }

            foreach (var call in Calls.Where(x => x.OtherUserId == userId))
            {
                call.Avatar = image;
            }

            foreach (var candidate in MentionCandidates.Where(x => x.Id == userId))
            {
                candidate.Avatar = image;
            }
        }
        catch
        {
            _avatarCache[userId] = null;
        }
        finally
        {
            // The in-progress mark is cleared whether the load worked or not, so a later refresh
            // can start a new one.
            _avatarLoads.Remove(userId);
        }
    }

    private async Task RefreshAvatarAsync(Guid userId)
    {
        // Removing the cache entry first makes the reload below fetch again instead of reusing the
        // old image.
        _avatarCache.Remove(userId);
        if (userId == _auth.CurrentUser?.Id)
        {
            await LoadOwnAvatarAsync();
        }

        await LoadUserAvatarAsync(userId);
    }

    private void RefreshGroupMemberItems()
    {
        GroupMemberItems.Clear();
        // The group creator sorts first, then members by display name.
        foreach (var user in SelectedGroupMembers
                     .OrderByDescending(x => x.Id == SelectedChat?.Chat.CreatedBy)
                     .ThenBy(x => x.DisplayName))
        {
            var permissions = SelectedChat?.Chat.MemberPermissions?
                .FirstOrDefault(x => x.UserId == user.Id);
            // Members with no permissions entry default to not admin and allowed to send messages.
            var item = new GroupMemberItem(
                user,
                user.Id == SelectedChat?.Chat.CreatedBy,
                user.Id == _auth.CurrentUser?.Id,
                permissions?.IsAdmin ?? false,
                permissions?.CanSendMessages ?? true);
            if (_presence.TryGetValue(user.Id, out var presence))
            {
                item.IsOnline = presence.IsOnline;
                item.PresenceText = PresenceText(presence.IsOnline, presence.LastSeenAt);
            }
            else
            {
                item.IsOnline = false;
                item.PresenceText = PresenceText(false, user.LastSeenAt);
            }

            ApplyOrLoadAvatar(user.Id, image => item.Avatar = image, user.HasAvatar);
            GroupMemberItems.Add(item);
        }
    }

    private void ApplyOrLoadGroupAvatar(ChatListItem chat, bool mayHaveAvatar)
    {
        // Unlike user avatars, group avatars have no in-progress guard, so each call that misses
        // the cache starts a new load.
        if (_groupAvatarCache.TryGetValue(chat.Id, out var cached))
        {
            chat.Avatar = cached;
            return;
        }

        if (mayHaveAvatar)
        {
            _ = LoadGroupAvatarAsync(chat.Id);
        }
    }

    private async Task RefreshGroupAvatarAsync(Guid chatId)
    {
        _groupAvatarCache.Remove(chatId);
        await LoadGroupAvatarAsync(chatId);
    }

    /// <summary>
    /// True only for a private chat whose first participant other than the current user has the
    /// given id.
    /// </summary>
    private bool IsPrivatePeer(ChatListItem chat, Guid userId) =>
        chat.IsPrivate &&
        chat.Chat.Participants?.FirstOrDefault(x => x.Id != _auth.CurrentUser?.Id)?.Id == userId;
}
