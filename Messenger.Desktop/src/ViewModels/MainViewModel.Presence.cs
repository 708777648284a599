/*
 * Applies realtime events for user deletion, typing, presence changes and presence snapshots to
 * the view model's observable collections, and holds shared helpers for ending the session,
 * busy-guarded actions and replacing collection contents. Presence is cached in _presence by user
 * id. Single events update that cache one entry at a time, while a snapshot clears it and rebuilds
 * it from the loaded chats, search results and group members. When a remote user starts typing, a
 * cancellable four-second clear timer is stored in _remoteTypingTimeouts, keyed by chat and user.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private void HandleUserDeleted(UserDeletedEvent deleted)
    {
        // Drops the deleted user's cached avatar; the avatars on matching chat items are nulled
        // below as well.
        _avatarCache.Remove(deleted.UserId);

        // Covers both the chat list and the chat search results, but only items that IsPrivatePeer
        // matches to this user.
        foreach (var item in Chats.Concat(ChatSearchResults).Where(x => IsPrivatePeer(x, deleted.UserId)))
        {
            item.Avatar = null;
            item.IsDeleted = true;
            item.IsOnline = false;
            item.PresenceText = "Пользователь удалён";
        }

        // ToList takes a copy of the matches first, because removing items while enumerating the
        // live Where query over the same collection would throw.
        foreach (var result in SearchResults.Where(x => x.Id == deleted.UserId).ToList())
            SearchResults.Remove(result);
        foreach (var result in GroupCandidates.Where(x => x.Id == deleted.UserId).ToList())
            GroupCandidates.Remove(result);

        var admin = AdminUsers.FirstOrDefault(x => x.Id == deleted.UserId);
        if (admin is not null)
        {
            var index = AdminUsers.IndexOf(admin);
            // The entry is replaced through a with expression and written back by index, so bound
            // views get a single replace notification.
            AdminUsers[index] = admin with
            {
                IsActive = false,
                IsDeleted = true,
                DeletedAt = deleted.DeletedAt,
                HasAvatar = false
            };
        }

        QueueAdminSearch();

        // Deleting the signed-in user ends the session without awaiting it; EndSessionAsync itself
        // ignores repeat calls.
        if (deleted.UserId == _auth.CurrentUser?.Id)
            _ = EndSessionAsync("Ваша учётная запись была удалена администратором.");
    }

    private void ApplyTyping(UserTypingChangedEvent typing)
    {
        // Echoes of the current user's own typing are ignored.
        if (typing.UserId == _auth.CurrentUser?.Id)
            return;

        var chat = Chats.Concat(ChatSearchResults).FirstOrDefault(x => x.Id == typing.ChatId);
        if (chat is null)
            return;

        // Only one clear timer per remote user and chat is kept; a newer typing event cancels and
        // disposes the previous one so its delayed clear cannot wipe the fresh indicator.
        if (_remoteTypingTimeouts.Remove((typing.ChatId, typing.UserId), out var previous))
        {
            previous.Cancel();
            previous.Dispose();
        }

        chat.IsTyping = typing.IsTyping;
        // A stop event only clears the text, and no new timer is started because any previous one
        // was cancelled above.
        if (!typing.IsTyping)
        {
            chat.TypingText = "";
        }
        else
        {
            // The activity is compared case-insensitively, and any other value, including null,
            // falls back to the plain typing text.
            var activityText = string.Equals(typing.Activity, "recording-voice", StringComparison.OrdinalIgnoreCase)
                ? "записывает голосовое сообщение…"
                : "печатает…";
            // Group chats prefix the typist's display name, for example "Anna печатает…", while
            // private chats show the activity alone.
            chat.TypingText = chat.IsGroup
                ? $"{typing.DisplayName} {activityText}"
                : activityText;
        }
        if (!typing.IsTyping)
            return;

        var cancellation = new CancellationTokenSource();
        _remoteTypingTimeouts[(typing.ChatId, typing.UserId)] = cancellation;
        // Started without awaiting, so the indicator clears itself if no stop event arrives within
        // four seconds.
        _ = ClearRemoteTypingAfterDelayAsync(chat, typing.UserId, cancellation.Token);
    }

    private async Task ClearRemoteTypingAfterDelayAsync(ChatListItem chat, Guid userId, CancellationToken ct)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(4), ct);
            chat.IsTyping = false;
            chat.TypingText = "";
            // Reached only when the delay was not cancelled by a newer event for the same chat and
            // user.
            _remoteTypingTimeouts.Remove((chat.Id, userId));
        }
        catch (OperationCanceledException)
        {
            // A newer typing event replaced the timer.
        }
    }

    private static (string Last, string First, string Middle) SplitName(UserDto user)
    {
        // Explicit name fields win whenever a last or first name is present. Otherwise the display
        // name is split on spaces, so "A B C D" gives ("A", "B", "C D").
        if (!string.IsNullOrWhiteSpace(user.LastName) || !string.IsNullOrWhiteSpace(user.FirstName))
            return (user.LastName ?? "", user.FirstName ?? "", user.MiddleName ?? "");

        var parts = user.DisplayName.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return (parts.ElementAtOrDefault(0) ?? "", parts.ElementAtOrDefault(1) ?? "",
            parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : "");
    }

    private async Task EndSessionAsync(string message)
    {
        // The flag is never reset in this code, so teardown runs at most once per instance.
        if (_sessionEnding)
            return;

        _sessionEnding = true;
        Status = message;
        StopHistorySynchronization();
        // Failures while stopping realtime or logging out are swallowed, so LoggedOut is still
        // raised.
        try
        {
            await _realtime.StopAsync();
            await _auth.LogoutAsync();
        }
        catch
        {
        }

        LoggedOut?.Invoke(message);
    }

    private void ApplyPresence(PresenceChangedEvent presence)
    {
        // The cache is updated even when no visible item matches the user.
        _presence[presence.UserId] = presence;
        foreach (var result in SearchResults.Where(x => x.Id == presence.UserId))
        {
            result.IsOnline = presence.IsOnline;
            result.PresenceText = PresenceText(presence.IsOnline, presence.LastSeenAt);
        }
        foreach (var member in GroupMemberItems.Where(x => x.Id == presence.UserId))
        {
            member.IsOnline = presence.IsOnline;
            member.PresenceText = PresenceText(presence.IsOnline, presence.LastSeenAt);
        }

        // Only Chats is updated here; chat search results are left unchanged.
        foreach (var chat in Chats.Where(x => IsPrivatePeer(x, presence.UserId)))
        {
            chat.IsOnline = presence.IsOnline;
            chat.PresenceText = PresenceText(presence.IsOnline, presence.LastSeenAt);
        }
    }

    private void ApplyPresenceSnapshot(PresenceSnapshotEvent snapshot)
    {
        // The snapshot lists only online ids, so every other user is marked offline, with
        // last-seen times taken from the locally loaded user data.
        var online = snapshot.OnlineUserIds.ToHashSet();
        // Cleared first, so users missing from the loaded data drop out of the cache.
        _presence.Clear();

        foreach (var privateChat in Chats.Where(x => x.IsPrivate))
        {
            var peer = privateChat.Chat.Participants.FirstOrDefault(x => x.Id != _auth.CurrentUser?.Id);
            if (peer is null)
                continue;

            privateChat.IsOnline = online.Contains(peer.Id);
            privateChat.PresenceText = PresenceText(privateChat.IsOnline, peer.LastSeenAt);
            _presence[peer.Id] = new PresenceChangedEvent(peer.Id, privateChat.IsOnline, peer.LastSeenAt);
        }

        foreach (var result in SearchResults)
        {
            result.IsOnline = online.Contains(result.Id);
            result.PresenceText = PresenceText(result.IsOnline, result.User.LastSeenAt);
            _presence[result.Id] = new PresenceChangedEvent(result.Id, result.IsOnline, result.User.LastSeenAt);
        }

        // GroupBy removes duplicate participants across groups, keeping the first occurrence's
        // LastSeenAt. Only the cache is filled here; no list items are changed.
        foreach (var groupParticipant in Chats.Where(x => x.IsGroup)
            .SelectMany(x => x.Chat.Participants)
            .GroupBy(x => x.Id)
            .Select(x => x.First()))
        {
            _presence[groupParticipant.Id] = new PresenceChangedEvent(
                groupParticipant.Id,
                online.Contains(groupParticipant.Id),
                groupParticipant.LastSeenAt);
        }

        foreach (var member in GroupMemberItems)
        {
            member.IsOnline = online.Contains(member.Id);
            member.PresenceText = PresenceText(member.IsOnline, member.User.LastSeenAt);
            // Written last, so these entries overwrite any earlier ones for the same id.
            _presence[member.Id] = new PresenceChangedEvent(member.Id, member.IsOnline, member.User.LastSeenAt);
        }
    }

    private static string PresenceText(bool online, DateTimeOffset? lastSeen) =>
        PresenceFormatter.Format(online, lastSeen);

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while another action runs is dropped rather than queued.
        if (IsBusy)
            return;
        IsBusy = true;
        // Exceptions are shown in Status instead of being propagated, and IsBusy is always reset.
        try { await action(); }
        catch (Exception ex) { Status = ex.Message; }
        finally { IsBusy = false; }
    }

    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        // Bulk collections swap their contents in one operation; other collections fall back to
        // clearing and adding items one by one.
        if (target is BulkObservableCollection<T> bulk)
        {
            bulk.ReplaceAll(items);
            return;
        }

        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    /// <summary>
    /// Recomputed from scratch as the sum of every chat's unread count.
    /// </summary>
    private void RecalculateUnreadCount() =>
        TotalUnreadCount = Chats.Sum(x => x.UnreadCount);

}
