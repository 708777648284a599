// Part of the stand-in for the chat server, which cannot be had here.
using System.Net;
using System.Security.Claims;
using System.Text.RegularExpressions;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>History, sync, sending and everything done to one message.</summary>
public static partial class MessageEndpoints
{
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("api").RequireAuthorization();

        api.MapGet("chats/{id:guid}/messages", (Guid id, int? pageSize, DateTimeOffset? before, Guid? beforeId, DateTimeOffset? after, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            var size = Math.Clamp(pageSize ?? 30, 1, 200);
            lock (store.Sync)
            {
                var visible = store.ChatFor(id, me).VisibleTo(me).OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).ToList();
                // before wins over after; beforeId breaks ties between messages of the same time.
                var page = before is { } b
                    ? visible.Where(m => m.CreatedAt < b || (beforeId is { } bid && m.CreatedAt == b && m.Id.CompareTo(bid) < 0)).TakeLast(size)
                    : after is { } a ? visible.Where(m => m.CreatedAt > a).Take(size) : visible.TakeLast(size);
                return page.Select(m => store.ToDto(m, me)).ToList();
            }
        });

        api.MapGet("chats/{id:guid}/sync", (Guid id, int? pageSize, string? cursor, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            var size = Math.Clamp(pageSize ?? 100, 1, 500);
            lock (store.Sync)
            {
                var chat = store.ChatFor(id, me);
                var visible = chat.VisibleTo(me).ToList();
                var clearedAt = chat.ClearedAt.TryGetValue(me, out var cleared) ? cleared : (DateTimeOffset?)null;
                // Without a usable cursor the client starts over from the newest page.
                if (!long.TryParse(cursor, out var since) || since > store.CurrentVersion)
                {
                    var latest = visible.OrderBy(m => m.CreatedAt).ThenBy(m => m.Id).TakeLast(size).ToList();
                    return new ChatSyncPage(store.CurrentVersion.ToString(), true, false, latest.Count < visible.Count,
                        latest.Select(m => store.ToDto(m, me)).ToList(), [], clearedAt);
                }
                var changed = visible.Where(m => m.Version > since).OrderBy(m => m.Version).ToList();
                var taken = changed.Take(size).ToList();
                var next = taken.Count < changed.Count ? taken[^1].Version : store.CurrentVersion;
                return new ChatSyncPage(next.ToString(), false, taken.Count < changed.Count, false,
                    taken.Select(m => store.ToDto(m, me)).ToList(), [], clearedAt);
            }
        });

        api.MapPost("chats/{id:guid}/messages", async (Guid id, SendMessageRequest request, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var text = request.Text?.Trim() ?? "";
            if (text.Length == 0) throw new ApiProblem(400, "Введите текст сообщения.", "text_required");
            if (text.Length > 4000) throw new ApiProblem(400, "Сообщение не должно превышать 4000 символов.", "text_too_long");
            Message message;
            lock (store.Sync)
            {
                var chat = store.MemberChat(id, me);
                if (!chat.CanSend(me)) throw new ApiProblem(403, "Вы не можете писать в этот чат.", "send_forbidden");
                if (request.ReplyToMessageId is { } replyId && chat.Messages.All(m => m.Id != replyId))
                    throw new ApiProblem(400, "Сообщение для ответа не найдено.", "reply_not_found");
                var mentions = (request.MentionedUserIds ?? []).Distinct().Where(u => chat.MemberOf(u) is not null && u != me).ToList();
                message = store.AddMessage(chat, me, text, replyTo: request.ReplyToMessageId, mentions: mentions);
            }
            await Publish(store, events, message);
            lock (store.Sync) return store.ToDto(message, me);
        });

        api.MapGet("messages/{id:guid}/info", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            lock (store.Sync)
            {
                var (chat, message) = store.MessageFor(id, me);
                var recipients = chat.Members.Where(m => m.UserId != message.SenderId).Select(m =>
                {
                    var user = store.Users.First(u => u.Id == m.UserId);
                    DateTimeOffset? readAt = chat.ReadAt.TryGetValue(m.UserId, out var r) && r >= message.CreatedAt ? r : null;
                    DateTimeOffset? deliveredAt = message.DeliveredAt.TryGetValue(m.UserId, out var d) ? d : readAt;
                    return new MessageReceiptDetailDto(user.Id, user.DisplayName, user.Avatar is not null, deliveredAt, readAt);
                }).ToList();
                return new MessageInfoDto(message.Id, chat.Id, message.CreatedAt, recipients);
            }
        });

        api.MapGet("messages/favorites", (int? limit, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            lock (store.Sync)
                return store.Chats.Where(c => c.MemberOf(me) is not null || c.Removed.ContainsKey(me))
                    .SelectMany(c => c.VisibleTo(me)).Where(m => !m.IsDeleted && store.Favorites.Contains((me, m.Id)))
                    .OrderByDescending(m => m.CreatedAt).Take(Math.Clamp(limit ?? 200, 1, 500))
                    .Select(m => store.ToDto(m, me)).ToList();
        });

        api.MapPost("messages/{id:guid}/favorite", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync) store.Favorites.Add((principal.UserId(), store.MessageFor(id, principal.UserId()).Message.Id));
            return Results.NoContent();
        });

        api.MapDelete("messages/{id:guid}/favorite", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync) store.Favorites.Remove((principal.UserId(), id));
            return Results.NoContent();
        });

        api.MapPost("messages/{id:guid}/reactions/toggle", async (Guid id, ToggleReactionRequest request, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            if (string.IsNullOrWhiteSpace(request.Emoji)) throw new ApiProblem(400, "Не выбрана реакция.", "emoji_required");
            List<(Guid, object)> payloads;
            List<ReactionDto> mine;
            lock (store.Sync)
            {
                var (chat, message) = store.MessageFor(id, me);
                if (chat.MemberOf(me) is null || message.IsDeleted) throw new ApiProblem(403, "На это сообщение нельзя отреагировать.", "reaction_forbidden");
                if (message.Reactions.RemoveAll(r => r.UserId == me && r.Emoji == request.Emoji) == 0)
                    message.Reactions.Add((me, request.Emoji, DateTimeOffset.UtcNow));
                store.Touch(message);
                payloads = chat.Members.Select(m => (m.UserId, (object)new { chatId = chat.Id, messageId = message.Id, reactions = store.Reactions(message, m.UserId) })).ToList();
                mine = store.Reactions(message, me);
            }
            await events.Each("MessageReactionsChanged", payloads);
            return mine;
        });

        api.MapGet("messages/{id:guid}/reactions", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
            {
                var message = store.MessageFor(id, principal.UserId()).Message;
                return message.Reactions.Select(r =>
                {
                    var user = store.Users.First(u => u.Id == r.UserId);
                    return new ReactionDetailDto(user.Id, user.DisplayName, user.Avatar is not null, r.Emoji, r.At);
                }).ToList();
            }
        });

        api.MapPost("messages/{id:guid}/forward", async (Guid id, ForwardMessageRequest request, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var copies = new List<Message>();
            lock (store.Sync)
            {
                var (_, original) = store.MessageFor(id, me);
                if (original.IsDeleted) throw new ApiProblem(400, "Удалённое сообщение переслать нельзя.", "message_deleted");
                var targets = (request.ChatIds ?? []).Distinct().Select(chatId => store.MemberChat(chatId, me)).ToList();
                if (targets.Count == 0) throw new ApiProblem(400, "Выберите чаты для пересылки.", "no_targets");
                if (targets.FirstOrDefault(c => !c.CanSend(me)) is { } closed)
                    throw new ApiProblem(403, "Вы не можете писать в чат «" + store.ToDto(closed, me).Name + "».", "send_forbidden");
                foreach (var target in targets)
                {
                    var files = original.Attachments.Select(a => new Attachment { ChatId = target.Id, File = a.File }).ToList();
                    store.Attachments.AddRange(files);
                    copies.Add(store.AddMessage(target, me, original.Text, original.Type, attachments: files, forwardOf: original));
                }
            }
            foreach (var copy in copies) await Publish(store, events, copy);
            lock (store.Sync) return copies.Select(m => store.ToDto(m, me)).ToList();
        });

        api.MapDelete("messages/{id:guid}", async (Guid id, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            Message message;
            lock (store.Sync)
            {
                (var chat, message) = store.MessageFor(id, me);
                if (message.SenderId != me && !(chat.IsGroup && chat.IsAdmin(me)))
                    throw new ApiProblem(403, "Удалить для всех можно только своё сообщение.", "delete_forbidden");
                message.IsDeleted = true;
                message.DeletedAt = message.UpdatedAt = DateTimeOffset.UtcNow;
                store.Favorites.RemoveWhere(f => f.MessageId == id);
                store.Touch(message);
            }
            await Publish(store, events, message, "MessageUpdated");
            return Results.NoContent();
        });

        api.MapPost("messages/{id:guid}/delivered", async (Guid id, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            Message message;
            var at = DateTimeOffset.UtcNow;
            lock (store.Sync)
            {
                message = store.MessageFor(id, me).Message;
                if (message.SenderId == me || !message.DeliveredAt.TryAdd(me, at)) return Results.NoContent();
            }
            await events.ToUser(message.SenderId, "MessageDelivered", new { chatId = message.ChatId, messageId = id, userId = me, deliveredAt = at });
            return Results.NoContent();
        });

        api.MapGet("link-previews", async (string url, IHttpClientFactory clients) =>
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
                throw new ApiProblem(400, "Некорректная ссылка.", "bad_url");
            string html;
            try
            {
                using var response = await clients.CreateClient("LinkPreview").GetAsync(uri);
                if (!response.IsSuccessStatusCode || response.Content.Headers.ContentType?.MediaType != "text/html") return Results.NoContent();
                html = await response.Content.ReadAsStringAsync();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return Results.NoContent(); }
            var title = Meta(html, "og:title") ?? WebUtility.HtmlDecode(TitleTag().Match(html).Groups[1].Value).Trim();
            var description = Meta(html, "og:description") ?? Meta(html, "description") ?? "";
            var image = Meta(html, "og:image") ?? "";
            if (title.Length == 0 && description.Length == 0 && image.Length == 0) return Results.NoContent();
            if (image.Length > 0 && Uri.TryCreate(uri, image, out var imageUri)) image = imageUri.ToString();
            return Results.Ok(new LinkPreviewDto(uri.ToString(), uri.Host, title, description, image));
        });
    }

    /// <summary>MessageCreated (or another message event) to every member, each with their own view.</summary>
    public static Task Publish(Store store, Events events, Message message, string name = "MessageCreated")
    {
        List<(Guid, object)> payloads;
        lock (store.Sync)
        {
            var chat = store.Chats.First(c => c.Id == message.ChatId);
            payloads = chat.Members.Select(m => (m.UserId, (object)store.ToDto(message, m.UserId))).ToList();
        }
        return events.Each(name, payloads);
    }

    private static string? Meta(string html, string name)
    {
        foreach (Match tag in MetaTag().Matches(html))
        {
            var attributes = Attribute().Matches(tag.Value).ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(), a => a.Groups[3].Value, StringComparer.Ordinal);
            if ((attributes.GetValueOrDefault("property") ?? attributes.GetValueOrDefault("name")) == name && attributes.TryGetValue("content", out var content))
                return WebUtility.HtmlDecode(content).Trim();
        }
        return null;
    }

    [GeneratedRegex(@"<meta\b[^>]*>", RegexOptions.IgnoreCase)]
    private static partial Regex MetaTag();
    [GeneratedRegex(@"([\w:-]+)\s*=\s*([""'])(.*?)\2", RegexOptions.Singleline)]
    private static partial Regex Attribute();
    [GeneratedRegex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex TitleTag();
}
