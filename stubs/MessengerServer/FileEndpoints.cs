// Part of the stand-in for the chat server, which cannot be had here.
using System.Security.Claims;
using System.Security.Cryptography;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>Attachments, voice messages, user and group avatars.</summary>
public static class FileEndpoints
{
    private const long MaxAvatarBytes = 5 * 1024 * 1024;
    private static readonly Dictionary<string, string> AvatarTypes = new(StringComparer.OrdinalIgnoreCase)
    { [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".webp"] = "image/webp" };

    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("api").RequireAuthorization();

        api.MapPost("chats/{id:guid}/attachments", async (Guid id, IFormFile file, ClaimsPrincipal principal, Store store) =>
        {
            var stored = await Read(file);
            lock (store.Sync)
            {
                var chat = store.MemberChat(id, principal.UserId());
                if (!chat.CanSend(principal.UserId())) throw new ApiProblem(403, "Вы не можете отправлять файлы в этот чат.", "send_forbidden");
                var attachment = new Attachment { ChatId = chat.Id, File = stored };
                store.Attachments.Add(attachment);
                return attachment.ToDto();
            }
        }).DisableAntiforgery();

        api.MapPost("chats/{id:guid}/attachments/batch", async (Guid id, HttpRequest request, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var form = await request.ReadFormAsync();
            var files = form.Files.GetFiles("files");
            if (files.Count == 0) throw new ApiProblem(400, "Выберите файлы для отправки.", "files_required");
            var stored = new List<StoredFile>();
            foreach (var file in files) stored.Add(await Read(file));
            Guid? replyTo = Guid.TryParse(form["replyToMessageId"], out var replyId) ? replyId : null;
            Message message;
            lock (store.Sync)
            {
                var chat = store.MemberChat(id, me);
                if (!chat.CanSend(me)) throw new ApiProblem(403, "Вы не можете отправлять файлы в этот чат.", "send_forbidden");
                var attachments = stored.Select(f => new Attachment { ChatId = chat.Id, File = f }).ToList();
                store.Attachments.AddRange(attachments);
                // A batch of audio files alone is a voice message.
                var voice = attachments.All(a => a.ToDto().IsAudio);
                message = store.AddMessage(chat, me, form["caption"].ToString().Trim(), voice ? "Voice" : "Text",
                    replyTo is { } r && chat.Messages.Any(m => m.Id == r) ? r : null, attachments);
            }
            await MessageEndpoints.Publish(store, events, message);
            return message.Attachments.Select(a => a.ToDto()).ToList();
        }).DisableAntiforgery();

        api.MapGet("attachments/{id:guid}", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
            {
                var attachment = store.Attachments.FirstOrDefault(a => a.Id == id) ?? throw new ApiProblem(404, "Файл не найден.", "attachment_not_found");
                store.ChatFor(attachment.ChatId, principal.UserId());
                return Results.File(attachment.File.Data, attachment.File.ContentType, attachment.File.FileName);
            }
        });

        api.MapGet("chats/{id:guid}/attachments", (Guid id, int? limit, ClaimsPrincipal principal, Store store) =>
        {
            var me = principal.UserId();
            lock (store.Sync)
                return store.ChatFor(id, me).VisibleTo(me).Where(m => !m.IsDeleted).Reverse()
                    .SelectMany(m => m.Attachments).Take(Math.Clamp(limit ?? 200, 1, 500)).Select(a => a.ToDto()).ToList();
        });

        api.MapGet("users/{id:guid}/avatar", (Guid id, Store store) =>
        {
            lock (store.Sync)
                return store.Users.FirstOrDefault(u => u.Id == id)?.Avatar is { } avatar
                    ? Results.File(avatar.Data, avatar.ContentType)
                    : Results.NotFound();
        });

        api.MapPost("users/me/avatar", async (IFormFile file, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var me = principal.UserId();
            var stored = await ReadAvatar(file);
            DateTimeOffset at = DateTimeOffset.UtcNow;
            lock (store.Sync)
            {
                var user = store.UserById(me);
                (user.Avatar, user.AvatarUpdatedAt) = (stored, at);
            }
            await events.ToAll("UserAvatarChanged", new { userId = me, avatarUpdatedAt = at });
            return new AvatarResponse(me, stored.ContentType, stored.Data.LongLength, Convert.ToHexString(SHA256.HashData(stored.Data)).ToLowerInvariant(), at);
        }).DisableAntiforgery();

        api.MapDelete("users/me/avatar", async (ClaimsPrincipal principal, Store store, Events events) =>
        {
            await RemoveUserAvatar(store, events, principal.UserId());
            return Results.NoContent();
        });

        api.MapGet("chats/{id:guid}/avatar", (Guid id, ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
                return store.ChatFor(id, principal.UserId()).Avatar is { } avatar
                    ? Results.File(avatar.Data, avatar.ContentType)
                    : Results.NotFound();
        });

        api.MapPost("chats/{id:guid}/avatar", async (Guid id, IFormFile file, ClaimsPrincipal principal, Store store, Events events) =>
        {
            var stored = await ReadAvatar(file);
            await SetGroupAvatar(id, principal, store, events, stored);
            return Results.NoContent();
        }).DisableAntiforgery();

        api.MapDelete("chats/{id:guid}/avatar", async (Guid id, ClaimsPrincipal principal, Store store, Events events) =>
        {
            await SetGroupAvatar(id, principal, store, events, null);
            return Results.NoContent();
        });
    }

    public static async Task RemoveUserAvatar(Store store, Events events, Guid userId)
    {
        lock (store.Sync)
        {
            var user = store.UserById(userId);
            (user.Avatar, user.AvatarUpdatedAt) = (null, null);
        }
        await events.ToAll("UserAvatarChanged", new { userId, avatarUpdatedAt = (DateTimeOffset?)null });
    }

    private static async Task SetGroupAvatar(Guid id, ClaimsPrincipal principal, Store store, Events events, StoredFile? avatar)
    {
        List<Guid> members;
        DateTimeOffset? at = avatar is null ? null : DateTimeOffset.UtcNow;
        lock (store.Sync)
        {
            var chat = store.AdminChat(id, principal.UserId());
            (chat.Avatar, chat.AvatarUpdatedAt) = (avatar, at);
            members = chat.Members.Select(m => m.UserId).ToList();
        }
        await events.ToUsers(members, "GroupAvatarChanged", new { chatId = id, avatarUpdatedAt = at });
    }

    private static async Task<StoredFile> Read(IFormFile file)
    {
        if (file.Length > InputValidation.MaxFileSize) throw new ApiProblem(413, "Размер файла превышает 100 МБ.", "file_too_large");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var name = Path.GetFileName(file.FileName);
        return new StoredFile(name, string.IsNullOrEmpty(file.ContentType) ? "application/octet-stream" : file.ContentType, buffer.ToArray());
    }

    private static async Task<StoredFile> ReadAvatar(IFormFile file)
    {
        if (!AvatarTypes.TryGetValue(Path.GetExtension(file.FileName), out var type))
            throw new ApiProblem(400, "Разрешены только JPEG, PNG и WebP.", "avatar_type");
        if (file.Length is 0 or > MaxAvatarBytes) throw new ApiProblem(400, "Размер изображения должен быть не более 5 МБ.", "avatar_size");
        var stored = await Read(file);
        return stored with { ContentType = type };
    }
}
