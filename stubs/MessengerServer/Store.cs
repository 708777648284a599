// Part of the stand-in for the chat server, which cannot be had here.
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>A failed request: the status and the Russian message the client shows.</summary>
public sealed class ApiProblem(int status, string message, string code = "error") : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public sealed class User
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Login { get; set; }
    public string Password { get; set; } = "";
    public required string DisplayName { get; set; }
    public string? Department { get; set; }
    public string? Position { get; set; }
    public string Role { get; set; } = "User";
    public bool IsActive { get; set; } = true;
    public bool IsLocked { get; set; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public bool MustChangePassword { get; set; }
    public DateTimeOffset? LastSeenAt { get; set; }
    public string? LastName { get; set; }
    public string? FirstName { get; set; }
    public string? MiddleName { get; set; }
    public string? Phone { get; set; }
    public string? About { get; set; }
    public string AccountType { get; set; } = "Person";
    public string? ServiceName { get; set; }
    public StoredFile? Avatar { get; set; }
    public DateTimeOffset? AvatarUpdatedAt { get; set; }

    public bool CanSignIn => IsActive && !IsLocked && !IsDeleted;
}

public sealed record StoredFile(string FileName, string ContentType, byte[] Data);

public sealed class Session
{
    public required Guid UserId { get; init; }
    public required string AccessToken { get; set; }
    public required string RefreshToken { get; set; }
    public DateTimeOffset AccessExpiresAt { get; set; }
    public DateTimeOffset RefreshExpiresAt { get; set; }
    public string DeviceName { get; set; } = "";
}

public sealed class Member
{
    public required Guid UserId { get; init; }
    public bool IsAdmin { get; set; }
    public bool CanSendMessages { get; set; } = true;
}

public sealed class Chat
{
    public Guid Id { get; } = Guid.NewGuid();
    public required string Type { get; init; }
    public string Name { get; set; } = "";
    public Guid OwnerId { get; set; }
    public DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    public List<Member> Members { get; } = [];
    /// <summary>Users removed by an admin keep the chat, read-only, with who removed them.</summary>
    public Dictionary<Guid, string> Removed { get; } = [];
    public bool OnlyAdminsCanSend { get; set; }
    public StoredFile? Avatar { get; set; }
    public DateTimeOffset? AvatarUpdatedAt { get; set; }
    public Dictionary<Guid, DateTimeOffset> ClearedAt { get; } = [];
    public Dictionary<Guid, DateTimeOffset> ReadAt { get; } = [];
    public HashSet<Guid> ClosedBy { get; } = [];
    public List<Message> Messages { get; } = [];

    public bool IsGroup => Type == "Group";
    public Member? MemberOf(Guid userId) => Members.FirstOrDefault(m => m.UserId == userId);
    public bool IsAdmin(Guid userId) => userId == OwnerId || MemberOf(userId)?.IsAdmin == true;
    public bool CanSend(Guid userId) => MemberOf(userId) is { } member &&
        (!IsGroup || IsAdmin(userId) || (!OnlyAdminsCanSend && member.CanSendMessages));
    public IEnumerable<Message> VisibleTo(Guid userId) =>
        Messages.Where(m => !ClearedAt.TryGetValue(userId, out var cleared) || m.CreatedAt > cleared);
}

public sealed class Message
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ChatId { get; init; }
    public required Guid SenderId { get; init; }
    public string Text { get; set; } = "";
    public DateTimeOffset CreatedAt { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? UpdatedAt { get; set; }
    public string Type { get; init; } = "Text";
    public Guid? ReplyToId { get; init; }
    public List<Attachment> Attachments { get; init; } = [];
    public string? ForwardedFromSenderName { get; init; }
    public Guid? ForwardedFromMessageId { get; init; }
    public bool IsDeleted { get; set; }
    public DateTimeOffset? DeletedAt { get; set; }
    public List<Guid> Mentions { get; init; } = [];
    public List<(Guid UserId, string Emoji, DateTimeOffset At)> Reactions { get; } = [];
    public Dictionary<Guid, DateTimeOffset> DeliveredAt { get; } = [];
    /// <summary>The store's change number of this message's last change; the sync cursor counts it.</summary>
    public long Version { get; set; }
}

public sealed class Attachment
{
    public Guid Id { get; } = Guid.NewGuid();
    public required Guid ChatId { get; init; }
    public required StoredFile File { get; init; }
    public AttachmentDto ToDto() => new(Id, File.FileName, File.Data.LongLength, File.ContentType);
}

public sealed class CallRecord
{
    public required Guid Id { get; init; }
    public required Guid CallerId { get; init; }
    public required Guid CalleeId { get; init; }
    public bool IsVideo { get; init; }
    public string Status { get; set; } = "Ringing";
    public DateTimeOffset StartedAt { get; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? AcceptedAt { get; set; }
    public DateTimeOffset? EndedAt { get; set; }
    public HashSet<Guid> HiddenFor { get; } = [];
}

public sealed class Conference
{
    public required Guid ChatId { get; init; }
    public required Guid StartedBy { get; init; }
    /// <summary>Conference page sessions (one per open window) and their users.</summary>
    public Dictionary<Guid, Guid> Sessions { get; } = [];
}

/// <summary>All server data, in memory. Every read and change happens under <see cref="Sync"/>.</summary>
public sealed class Store
{
    public object Sync { get; } = new();
    public List<User> Users { get; } = [];
    public List<Session> Sessions { get; } = [];
    public List<Chat> Chats { get; } = [];
    public List<Attachment> Attachments { get; } = [];
    public HashSet<(Guid UserId, Guid MessageId)> Favorites { get; } = [];
    public List<CallRecord> Calls { get; } = [];
    public Dictionary<Guid, Conference> Conferences { get; } = [];
    public Dictionary<Guid, int> Connections { get; } = [];
    private long _version;

    public long CurrentVersion => _version;
    public void Touch(Message message) => message.Version = ++_version;

    public User UserById(Guid id) => Users.FirstOrDefault(u => u.Id == id && !u.IsDeleted)
        ?? throw new ApiProblem(404, "Пользователь не найден.", "user_not_found");

    public Chat ChatFor(Guid chatId, Guid userId)
    {
        var chat = Chats.FirstOrDefault(c => c.Id == chatId);
        if (chat is null || (chat.MemberOf(userId) is null && !chat.Removed.ContainsKey(userId)))
            throw new ApiProblem(404, "Чат не найден.", "chat_not_found");
        return chat;
    }

    public Chat MemberChat(Guid chatId, Guid userId)
    {
        var chat = ChatFor(chatId, userId);
        if (chat.MemberOf(userId) is null) throw new ApiProblem(403, "Вы больше не участник этого чата.", "not_member");
        return chat;
    }

    public Chat AdminChat(Guid chatId, Guid userId)
    {
        var chat = MemberChat(chatId, userId);
        if (!chat.IsGroup) throw new ApiProblem(400, "Действие доступно только в группе.", "not_group");
        // An application administrator who is a member may manage the group too, as the client allows.
        if (!chat.IsAdmin(userId) && UserById(userId).Role != "Administrator")
            throw new ApiProblem(403, "Только администраторы группы могут это сделать.", "not_group_admin");
        return chat;
    }

    public (Chat Chat, Message Message) MessageFor(Guid messageId, Guid userId)
    {
        foreach (var chat in Chats)
            if (chat.Messages.FirstOrDefault(m => m.Id == messageId) is { } message)
                return (ChatFor(chat.Id, userId), message);
        throw new ApiProblem(404, "Сообщение не найдено.", "message_not_found");
    }

    public Message AddMessage(Chat chat, Guid senderId, string text, string type = "Text", Guid? replyTo = null,
        List<Attachment>? attachments = null, List<Guid>? mentions = null, Message? forwardOf = null)
    {
        var message = new Message
        {
            ChatId = chat.Id, SenderId = senderId, Text = text, Type = type, ReplyToId = replyTo,
            Attachments = attachments ?? [], Mentions = mentions ?? [],
            ForwardedFromSenderName = forwardOf is null ? null : forwardOf.ForwardedFromSenderName ?? Name(forwardOf.SenderId),
            ForwardedFromMessageId = forwardOf is null ? null : forwardOf.ForwardedFromMessageId ?? forwardOf.Id,
        };
        Touch(message);
        chat.Messages.Add(message);
        chat.UpdatedAt = message.CreatedAt;
        // A new message brings a closed chat back into everyone's list, and counts as read by its sender.
        chat.ClosedBy.Clear();
        chat.ReadAt[senderId] = message.CreatedAt;
        return message;
    }

    public string Name(Guid userId) => Users.FirstOrDefault(u => u.Id == userId)?.DisplayName ?? "Удалённый пользователь";

    public UserDto ToDto(User user) => new(user.Id, user.Login, user.DisplayName, user.Department, user.Position,
        user.Role, user.IsActive, user.MustChangePassword, IsOnline(user.Id) ? null : user.LastSeenAt,
        user.Avatar is not null, user.AvatarUpdatedAt, user.IsDeleted, user.DeletedAt, user.LastName, user.FirstName,
        user.MiddleName, user.Phone, user.About, user.IsLocked, user.AccountType, user.ServiceName);

    public bool IsOnline(Guid userId) => Connections.GetValueOrDefault(userId) > 0;

    /// <summary>Delivery status as the sender sees it: every other member must have received or read it.</summary>
    public string StatusOf(Chat chat, Message message)
    {
        var others = chat.Members.Where(m => m.UserId != message.SenderId).Select(m => m.UserId).ToList();
        var read = others.Count(u => chat.ReadAt.TryGetValue(u, out var at) && at >= message.CreatedAt);
        var delivered = others.Count(u => message.DeliveredAt.ContainsKey(u) || (chat.ReadAt.TryGetValue(u, out var at) && at >= message.CreatedAt));
        var participants = others.Count + 1;
        if (others.Count > 0 && GroupDeliveryStatus.IsComplete(participants, read)) return "Read";
        if (others.Count > 0 && GroupDeliveryStatus.IsComplete(participants, delivered)) return "Delivered";
        return "Sent";
    }

    public MessageDto ToDto(Message message, Guid viewerId)
    {
        var chat = Chats.First(c => c.Id == message.ChatId);
        var reply = message.ReplyToId is { } replyId ? chat.Messages.FirstOrDefault(m => m.Id == replyId) : null;
        // A message deleted for everyone keeps only its place in the history.
        var deleted = message.IsDeleted;
        return new MessageDto(message.Id, message.ChatId, message.SenderId, Name(message.SenderId),
            deleted ? "" : message.Text, message.CreatedAt, message.UpdatedAt, StatusOf(chat, message), message.ReplyToId,
            deleted ? [] : message.Attachments.Select(a => a.ToDto()).ToList(), message.Type,
            message.ForwardedFromSenderName, message.ForwardedFromMessageId, deleted, message.DeletedAt,
            Favorites.Contains((viewerId, message.Id)),
            reply is null ? null : new ReplyPreviewDto(reply.Id, Name(reply.SenderId), reply.IsDeleted ? "" : reply.Text,
                reply.Type, reply.IsDeleted ? "" : reply.Attachments.FirstOrDefault()?.File.FileName ?? "", reply.IsDeleted),
            deleted ? [] : message.Mentions.Select(id => new MentionDto(id, Name(id))).ToList(),
            deleted ? [] : Reactions(message, viewerId));
    }

    public List<ReactionDto> Reactions(Message message, Guid viewerId) => message.Reactions
        .GroupBy(r => r.Emoji)
        .Select(g => new ReactionDto(g.Key, g.Count(), g.Any(r => r.UserId == viewerId)))
        .ToList();

    public ChatDto ToDto(Chat chat, Guid viewerId)
    {
        var visible = chat.VisibleTo(viewerId).ToList();
        var last = visible.LastOrDefault(m => !m.IsDeleted);
        var readAt = chat.ReadAt.GetValueOrDefault(viewerId, DateTimeOffset.MinValue);
        var unread = visible.Where(m => !m.IsDeleted && m.SenderId != viewerId && m.CreatedAt > readAt).ToList();
        var isMember = chat.MemberOf(viewerId) is not null;
        // A private chat is named after the other person, as each side sees it.
        var name = chat.IsGroup ? chat.Name : Name(chat.Members.FirstOrDefault(m => m.UserId != viewerId)?.UserId ?? viewerId);
        return new ChatDto(chat.Id, chat.Type, name,
            chat.Members.Select(m => Users.First(u => u.Id == m.UserId)).Select(ToDto).ToList(),
            chat.UpdatedAt, unread.Count, chat.OwnerId, last?.Text, last is null ? null : Name(last.SenderId), last?.CreatedAt,
            chat.Avatar is not null, chat.AvatarUpdatedAt, isMember, chat.Removed.GetValueOrDefault(viewerId),
            chat.OnlyAdminsCanSend, chat.CanSend(viewerId),
            chat.IsGroup ? chat.Members.Select(m => new GroupMemberPermissionsDto(m.UserId, chat.IsAdmin(m.UserId), m.CanSendMessages)).ToList() : null,
            last?.ForwardedFromMessageId is not null, last?.Id, last?.SenderId, last?.Type,
            last?.Attachments.FirstOrDefault()?.File.FileName, last?.Attachments.FirstOrDefault()?.File.ContentType,
            last is null ? null : StatusOf(chat, last),
            unread.Any(m => m.Mentions.Contains(viewerId)));
    }
}
