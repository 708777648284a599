// Part of the stand-in for the chat server, which cannot be had here.
using Microsoft.AspNetCore.SignalR;

namespace MessengerServer;

/// <summary>
/// Realtime: presence, typing, 1:1 call signalling and conference presence. Events reach users
/// through every one of their connections (the user id is the SignalR user).
/// </summary>
public sealed class ChatHub(Store store, Events events) : Hub
{
    private Guid Me => Context.User!.UserId();

    public override async Task OnConnectedAsync()
    {
        bool first;
        lock (store.Sync)
        {
            store.Connections[Me] = store.Connections.GetValueOrDefault(Me) + 1;
            first = store.Connections[Me] == 1;
        }
        if (first) await events.ToAll("UserPresenceChanged", new { userId = Me, isOnline = true, lastSeenAt = (DateTimeOffset?)null });
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        var me = Me;
        bool last;
        var at = DateTimeOffset.UtcNow;
        lock (store.Sync)
        {
            store.Connections[me] = Math.Max(0, store.Connections.GetValueOrDefault(me) - 1);
            last = store.Connections[me] == 0;
            if (last && store.Users.FirstOrDefault(u => u.Id == me) is { } user) user.LastSeenAt = at;
        }
        if (last) await events.ToAll("UserPresenceChanged", new { userId = me, isOnline = false, lastSeenAt = at });
    }

    public async Task JoinChat(Guid chatId)
    {
        try { lock (store.Sync) store.MemberChat(chatId, Me); }
        catch (ApiProblem problem) { throw new HubException(problem.Message); }
        await Groups.AddToGroupAsync(Context.ConnectionId, "chat:" + chatId);
    }

    public async Task SetTyping(Guid chatId, bool isTyping, string? activity)
    {
        List<Guid> others;
        string name;
        lock (store.Sync)
        {
            var chat = store.Chats.FirstOrDefault(c => c.Id == chatId);
            if (chat?.MemberOf(Me) is null) return;
            others = chat.Members.Select(m => m.UserId).Where(u => u != Me).ToList();
            name = store.Name(Me);
        }
        await events.ToUsers(others, "UserTypingChanged", new { chatId, userId = Me, displayName = name, isTyping, activity });
    }

    public Task RequestPresenceSnapshot()
    {
        List<Guid> online;
        lock (store.Sync) online = store.Connections.Where(c => c.Value > 0).Select(c => c.Key).ToList();
        return Clients.Caller.SendAsync("PresenceSnapshot", new { onlineUserIds = online });
    }

    public async Task StartCall(Guid targetUserId, Guid callId, bool isVideo)
    {
        string name;
        lock (store.Sync)
        {
            var target = store.Users.FirstOrDefault(u => u.Id == targetUserId && u.CanSignIn);
            if (target is null || targetUserId == Me || store.Calls.Any(c => c.Id == callId)) return;
            store.Calls.Add(new CallRecord { Id = callId, CallerId = Me, CalleeId = targetUserId, IsVideo = isVideo });
            name = store.Name(Me);
        }
        await events.ToUser(targetUserId, "CallInvite", new { callId, callerId = Me, callerDisplayName = name, isVideo });
        await HistoryChanged(callId, targetUserId);
    }

    public Task AcceptCall(Guid targetUserId, Guid callId) => Update(targetUserId, callId, "CallAccepted", null, call =>
    {
        if (call.Status != "Ringing" || call.CalleeId != Me) return false;
        call.Status = "Connected";
        call.AcceptedAt = DateTimeOffset.UtcNow;
        return true;
    });

    public Task RejectCall(Guid targetUserId, Guid callId, string reason) => Update(targetUserId, callId, "CallRejected", reason, call =>
    {
        if (call.Status != "Ringing") return false;
        // A busy callee never saw the call: for both sides it is a missed one.
        call.Status = reason == "busy" ? "Missed" : "Rejected";
        call.EndedAt = DateTimeOffset.UtcNow;
        return true;
    });

    public Task EndCall(Guid targetUserId, Guid callId) => Update(targetUserId, callId, "CallEnded", null, call =>
    {
        if (call.EndedAt is not null) return false;
        call.Status = call.Status == "Connected" ? "Completed" : "Missed";
        call.EndedAt = DateTimeOffset.UtcNow;
        return true;
    });

    public Task RelayCallSignal(Guid targetUserId, Guid callId, string kind, string payload)
    {
        lock (store.Sync)
            if (!store.Calls.Any(c => c.Id == callId && Parties(c, targetUserId))) return Task.CompletedTask;
        return events.ToUser(targetUserId, "CallSignal", new { callId, senderId = Me, kind, payload });
    }

    public Task RequestActiveConferences()
    {
        List<object> running;
        lock (store.Sync)
            running = store.Conferences.Values
                .Where(c => store.Chats.FirstOrDefault(chat => chat.Id == c.ChatId)?.MemberOf(Me) is not null)
                .Select(c => CallEndpoints.Available(store, c)).ToList();
        return Task.WhenAll(running.Select(payload => Clients.Caller.SendAsync("ConferenceAvailable", payload)));
    }

    public async Task SetConferencePresence(Guid chatId, Guid sessionId, bool joined)
    {
        List<Guid> members;
        int count;
        lock (store.Sync)
        {
            var chat = store.Chats.FirstOrDefault(c => c.Id == chatId);
            if (chat?.MemberOf(Me) is null || !store.Conferences.TryGetValue(chatId, out var conference)) return;
            if (joined) conference.Sessions[sessionId] = Me;
            else conference.Sessions.Remove(sessionId);
            members = chat.Members.Select(m => m.UserId).ToList();
            count = conference.Sessions.Count;
        }
        await events.ToUsers(members, "ConferencePresenceChanged", new { chatId, count });
    }

    public Task ModerateConference(Guid chatId, Guid targetUserId, string action)
    {
        lock (store.Sync)
            if (!CanModerate(chatId, out var conference) || !conference.Sessions.ContainsValue(targetUserId)) return Task.CompletedTask;
        return events.ToUser(targetUserId, "ConferenceModeration", new { chatId, action });
    }

    public async Task EndConference(Guid chatId)
    {
        List<Guid> participants, members;
        lock (store.Sync)
        {
            if (!CanModerate(chatId, out var conference)) return;
            participants = conference.Sessions.Values.Distinct().ToList();
            members = store.Chats.First(c => c.Id == chatId).Members.Select(m => m.UserId).ToList();
            store.Conferences.Remove(chatId);
        }
        await events.ToUsers(participants, "ConferenceModeration", new { chatId, action = "end" });
        // Members who did not join learn the end through the count they already read.
        await events.ToUsers(members, "ConferencePresenceChanged", new { chatId, count = 0 });
    }

    private bool CanModerate(Guid chatId, out Conference conference)
    {
        conference = store.Conferences.GetValueOrDefault(chatId)!;
        var chat = store.Chats.FirstOrDefault(c => c.Id == chatId);
        return conference is not null && chat is not null && CallEndpoints.IsModerator(chat, conference, Me);
    }

    private bool Parties(CallRecord call, Guid other) =>
        (call.CallerId == Me && call.CalleeId == other) || (call.CalleeId == Me && call.CallerId == other);

    private async Task Update(Guid targetUserId, Guid callId, string name, string? reason, Func<CallRecord, bool> change)
    {
        lock (store.Sync)
        {
            var call = store.Calls.FirstOrDefault(c => c.Id == callId && Parties(c, targetUserId));
            if (call is null || !change(call)) return;
        }
        await events.ToUser(targetUserId, name, reason is null ? (object)new { callId, userId = Me } : new { callId, userId = Me, reason });
        await HistoryChanged(callId, targetUserId);
    }

    private Task HistoryChanged(Guid callId, Guid other) =>
        events.ToUsers([Me, other], "CallHistoryChanged", new { callId });
}
