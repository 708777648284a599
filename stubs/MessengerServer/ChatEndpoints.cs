// Part of the stand-in for the chat server, which cannot be had here.
using System.Security.Claims;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>Chat lists, private and group chats, and group administration.</summary>
public static class ChatEndpoints
{
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("api/chats").RequireAuthorization();

        api.MapGet("", (ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            lock (store.Sync)
                return store.Chats.Where(c => (c.MemberOf(me) is not null || c.Removed.ContainsKey(me)) && !c.ClosedBy.Contains(me))
                    .OrderByDescending(c => c.UpdatedAt).Select(c => store.ToDto(c, me)).ToList();
        });

        api.MapGet("closed", (string? query, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            var text = query?.Trim() ?? "";
            lock (store.Sync)
                return store.Chats.Where(c => c.ClosedBy.Contains(me) && (c.MemberOf(me) is not null || c.Removed.ContainsKey(me)))
                    .Select(c => store.ToDto(c, me))
                    .Where(c => text.Length == 0 || c.Name.Contains(text, StringComparison.OrdinalIgnoreCase))
                    .ToList();
        });

        api.MapGet("{id:guid}", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync) return store.ToDto(store.ChatFor(id, principal.UserId()), principal.UserId());
        });

        api.MapPost("private/{userId:guid}", async (Guid userId, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            Chat chat;
            bool created;
            lock (store.Sync)
            {
                var other = store.UserById(userId);
                if (other.Id == me) throw new ApiProblem(400, "Нельзя начать чат с самим собой.", "self_chat");
                var existing = store.Chats.FirstOrDefault(c => !c.IsGroup && c.MemberOf(me) is not null && c.MemberOf(userId) is not null);
                created = existing is null;
                chat = existing ?? new Chat { Type = "Private", OwnerId = me };
                if (created)
                {
                    chat.Members.AddRange([new Member { UserId = me }, new Member { UserId = userId }]);
                    store.Chats.Add(chat);
                }
                // Opening it again brings a closed chat back for the one who asks.
                chat.ClosedBy.Remove(me);
            }
            if (created) await Announce(store, events, chat);
            lock (store.Sync) return store.ToDto(chat, me);
        });

        api.MapPost("group", async (CreateGroupChatRequest request, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var name = request.Name?.Trim() ?? "";
            if (name.Length == 0) throw new ApiProblem(400, "Укажите название группы.", "name_required");
            var chat = new Chat { Type = "Group", Name = name, OwnerId = me };
            lock (store.Sync)
            {
                chat.Members.Add(new Member { UserId = me, IsAdmin = true });
                foreach (var id in (request.MemberIds ?? []).Distinct().Where(id => id != me))
                    chat.Members.Add(new Member { UserId = store.UserById(id).Id });
                store.Chats.Add(chat);
            }
            await Announce(store, events, chat);
            lock (store.Sync) return store.ToDto(chat, me);
        });

        api.MapPost("{id:guid}/read", async (Guid id, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var at = DateTimeOffset.UtcNow;
            List<Guid> others;
            lock (store.Sync)
            {
                var chat = store.ChatFor(id, me);
                chat.ReadAt[me] = at;
                others = chat.Members.Select(m => m.UserId).Where(u => u != me).ToList();
            }
            await events.ToUsers(others, "MessageRead", new { chatId = id, userId = me, readAt = at });
            return Results.NoContent();
        });

        api.MapPost("{id:guid}/clear", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
            {
                var chat = store.ChatFor(id, principal.UserId());
                chat.ClearedAt[principal.UserId()] = DateTimeOffset.UtcNow;
            }
            return Results.NoContent();
        });

        api.MapPost("{id:guid}/close", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync) store.ChatFor(id, principal.UserId()).ClosedBy.Add(principal.UserId());
            return Results.NoContent();
        });

        api.MapPatch("{id:guid}/group", (Guid id, RenameGroupRequest request, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat =>
            {
                var name = request.Name?.Trim() ?? "";
                if (name.Length == 0) throw new ApiProblem(400, "Укажите название группы.", "name_required");
                chat.Name = name;
            }));

        api.MapPatch("{id:guid}/settings", (Guid id, UpdateGroupSettingsRequest request, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat => chat.OnlyAdminsCanSend = request.OnlyAdminsCanSend));

        api.MapPatch("{id:guid}/members/{userId:guid}/permissions", (Guid id, Guid userId, UpdateGroupMemberPermissionsRequest request, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat =>
            {
                var member = chat.MemberOf(userId) ?? throw new ApiProblem(404, "Участник не найден.", "member_not_found");
                if (userId == chat.OwnerId) throw new ApiProblem(400, "Права владельца группы изменить нельзя.", "owner_permissions");
                member.IsAdmin = request.IsAdmin;
                member.CanSendMessages = request.CanSendMessages;
            }));

        api.MapPatch("{id:guid}/owner", (Guid id, TransferGroupOwnershipRequest request, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat =>
            {
                var member = chat.MemberOf(request.UserId) ?? throw new ApiProblem(404, "Участник не найден.", "member_not_found");
                member.IsAdmin = true;
                chat.MemberOf(chat.OwnerId)!.IsAdmin = true;
                chat.OwnerId = member.UserId;
            }));

        api.MapPost("{id:guid}/members/{userId:guid}", (Guid id, Guid userId, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat => AddMembers(store, chat, [userId])));

        api.MapPost("{id:guid}/members", (Guid id, AddGroupMembersRequest request, ClaimsPrincipal principal, Store store, Events events) =>
            Change(id, principal, store, events, chat => AddMembers(store, chat, request.UserIds ?? [])));

        api.MapDelete("{id:guid}/members/me", async (Guid id, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            Chat chat;
            lock (store.Sync)
            {
                chat = store.MemberChat(id, me);
                if (!chat.IsGroup) throw new ApiProblem(400, "Покинуть можно только группу.", "not_group");
                chat.Members.RemoveAll(m => m.UserId == me);
                // The group keeps an owner: the next admin, else the longest-standing member.
                if (chat.OwnerId == me && chat.Members.Count > 0)
                {
                    var next = chat.Members.FirstOrDefault(m => m.IsAdmin) ?? chat.Members[0];
                    next.IsAdmin = true;
                    chat.OwnerId = next.UserId;
                }
            }
            await Announce(store, events, chat);
            return Results.NoContent();
        });

        api.MapDelete("{id:guid}/members/{userId:guid}", async (Guid id, Guid userId, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            Chat chat;
            object removed;
            lock (store.Sync)
            {
                chat = store.AdminChat(id, me);
                if (userId == chat.OwnerId) throw new ApiProblem(400, "Владельца группы исключить нельзя.", "owner_remove");
                if (chat.MemberOf(userId) is null) throw new ApiProblem(404, "Участник не найден.", "member_not_found");
                if (chat.IsAdmin(userId) && chat.OwnerId != me) throw new ApiProblem(403, "Администратора может исключить только владелец.", "admin_remove");
                chat.Members.RemoveAll(m => m.UserId == userId);
                chat.Removed[userId] = store.Name(me);
                chat.UpdatedAt = DateTimeOffset.UtcNow;
                removed = new { chatId = chat.Id, chatName = chat.Name, removedByDisplayName = store.Name(me) };
            }
            await events.ToUser(userId, "ChatRemoved", removed);
            await Announce(store, events, chat);
            lock (store.Sync) return store.ToDto(chat, me);
        });
    }

    private static void AddMembers(Store store, Chat chat, IEnumerable<Guid> userIds)
    {
        // Every id is resolved before any is added, so an unknown one leaves the group unchanged.
        var users = userIds.Distinct().Select(userId => store.UserById(userId).Id).ToList();
        foreach (var userId in users)
        {
            if (chat.MemberOf(userId) is not null) continue;
            chat.Members.Add(new Member { UserId = userId });
            chat.Removed.Remove(userId);
        }
    }

    /// <summary>Applies an admin's change to a group and tells every member, each with their own view.</summary>
    private static async Task<ChatDto> Change(Guid id, ClaimsPrincipal principal, Store store, Events events, Action<Chat> change)
    {
        var me = principal.UserId();
        Chat chat;
        lock (store.Sync)
        {
            chat = store.AdminChat(id, me);
            change(chat);
            chat.UpdatedAt = DateTimeOffset.UtcNow;
        }
        await Announce(store, events, chat);
        lock (store.Sync) return store.ToDto(chat, me);
    }

    /// <summary>ChatCreated to each member, built for that member.</summary>
    public static Task Announce(Store store, Events events, Chat chat)
    {
        List<(Guid, object)> payloads;
        lock (store.Sync) payloads = chat.Members.Select(m => (m.UserId, (object)store.ToDto(chat, m.UserId))).ToList();
        return events.Each("ChatCreated", payloads);
    }
}
