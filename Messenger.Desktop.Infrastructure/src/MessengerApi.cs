/*
 * Wraps the messenger's REST API for the desktop client. Every route is resolved against
 * settings.Current at call time, so a changed server address applies to the next request. Most
 * members only build a route and query string, then go through the private GetAsync, PostAsync or
 * PostEmptyAsync helpers, which send the request and hand the response to ReadRequiredAsync or
 * EnsureApiSuccessAsync. Uploads build multipart forms from files on disk, and downloads stream
 * into a temporary .partial file before it is moved into place; both report progress as a 0..1
 * fraction. The only mutable state is _syncProbeAfter, which stops chat-sync requests for five
 * minutes after the server answers 404.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.Infrastructure;

/// <summary>
/// The HttpClient and server settings come in through the primary constructor and are shared by
/// every call on this instance.
/// </summary>
public sealed class MessengerApi(HttpClient http, IServerSettings settings) : IMessengerApi
{
    /// <summary>
    /// Probes health/ready and returns a ConnectionCheck instead of throwing. Only a 200 counts as
    /// connected; any other status is reported as not ready.
    /// </summary>
    public async Task<ConnectionCheck> CheckConnectionAsync(CancellationToken ct = default)
    {
        try
        {
            // The linked source keeps the caller's token able to cancel and adds its own 5-second
            // limit on top of it.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            using var response = await http.GetAsync(new Uri(settings.Current, "health/ready"), timeout.Token);
            return response.StatusCode == HttpStatusCode.OK ? new ConnectionCheck(true, "Соединение установлено") : new ConnectionCheck(false, "Сервер не готов");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Reached only when the 5-second timer fired. The filter lets a cancellation requested
            // by the caller propagate as an exception instead of being reported as a timeout.
            return new ConnectionCheck(false, "Превышено время ожидания");
        }
        catch (HttpRequestException)
        {
            // Connection-level failures map to an unavailable result; other exception types still
            // propagate to the caller.
            return new ConnectionCheck(false, "Сервер недоступен");
        }
    }

    public Task<UserDto> GetOwnProfileAsync(CancellationToken ct = default) => GetAsync<UserDto>("api/auth/me", ct);
    public Task<IReadOnlyList<ChatDto>> GetChatsAsync(CancellationToken ct = default) => GetAsync<IReadOnlyList<ChatDto>>("api/chats", ct);
    /// <summary>
    /// The query is percent-encoded so spaces, ampersands and other reserved characters stay inside
    /// the query value.
    /// </summary>
    public Task<IReadOnlyList<ChatDto>> SearchClosedChatsAsync(string query, CancellationToken ct = default) => GetAsync<IReadOnlyList<ChatDto>>($"api/chats/closed?query={Uri.EscapeDataString(query)}", ct);
    /// <summary>
    /// The limit is clamped to 1..200 before sending. For example, 0 becomes 1 and 500 becomes 200.
    /// </summary>
    public Task<IReadOnlyList<CallHistoryDto>> GetCallsAsync(int limit = 100, CancellationToken ct = default) => GetAsync<IReadOnlyList<CallHistoryDto>>($"api/calls?limit={Math.Clamp(limit, 1, 200)}", ct);
    public async Task DeleteCallAsync(Guid callId, CancellationToken ct = default)
    {
        using var response = await http.DeleteAsync(Absolute($"api/calls/{callId}"), ct);
        await response.EnsureApiSuccessAsync(ct);
    }
    /// <summary>
    /// Posts with null content; the response is read as the join details.
    /// </summary>
    public Task<VideoConferenceJoinDto> JoinVideoConferenceAsync(Guid chatId, CancellationToken ct = default) => PostAsync<VideoConferenceJoinDto>($"api/video-conferences/chats/{chatId}/join", null, ct);
    public Task StartVideoConferenceAsync(Guid chatId, CancellationToken ct = default) => PostEmptyAsync($"api/video-conferences/chats/{chatId}/start", ct);
    public Task<ChatDto> GetChatAsync(Guid id, CancellationToken ct = default) => GetAsync<ChatDto>($"api/chats/{id}", ct);
    /// <summary>
    /// Returns null instead of a page in two cases: while the suppression window is open, and when
    /// the sync route answers 404. A 404 opens a 5-minute window in which no sync request is sent
    /// for any chat. Callers must treat null as "no sync page available", not as an empty page.
    /// </summary>
    public async Task<ChatSyncPage?> GetChatChangesAsync(Guid chatId, string? cursor = null, int pageSize = 100, CancellationToken cancellationToken = default)
    {
        if (DateTimeOffset.UtcNow < _syncProbeAfter) return null;
        // A null or empty cursor leaves the parameter out entirely.
        var query = string.IsNullOrEmpty(cursor) ? "" : $"&cursor={Uri.EscapeDataString(cursor)}";
        using var response = await http.GetAsync(Absolute($"api/chats/{chatId}/sync?pageSize={pageSize}{query}"), cancellationToken);
        if (response.StatusCode == HttpStatusCode.NotFound) { _syncProbeAfter = DateTimeOffset.UtcNow.AddMinutes(5); return null; }
        return await response.ReadRequiredAsync<ChatSyncPage>(cancellationToken);
    }
    /// <summary>
    /// Shared by all chats, so one 404 from any chat's sync route suppresses sync for every chat
    /// until this instant. MinValue means no suppression.
    /// </summary>
    private DateTimeOffset _syncProbeAfter = DateTimeOffset.MinValue;
    /// <summary>
    /// Builds one of three query shapes: before wins when both before and after are given, after is
    /// used alone, and neither sends only pageSize. The second MessagePage argument is values.Count
    /// == pageSize. For example, pageSize 30 with 30 returned gives true, and 12 returned gives
    /// false.
    /// </summary>
    public async Task<MessagePage> GetMessagesAsync(Guid chatId, DateTimeOffset? before = null, DateTimeOffset? after = null, int pageSize = 30, CancellationToken ct = default, Guid? beforeId = null)
    {
        // The round-trip "O" format keeps the offset and the fractional seconds. The value is
        // escaped because the '+' in an offset would otherwise be read back as a space.
        var beforeQuery = before is null ? (after is null ? "" : "&after=" + Uri.EscapeDataString(after.Value.ToString("O"))) : "&before=" + Uri.EscapeDataString(before.Value.ToString("O"));
        // beforeId is sent only together with before. When only after is set, or neither is,
        // beforeId is dropped.
        var cursorQuery = before is not null && beforeId is not null ? $"&beforeId={beforeId}" : "";
        var values = await GetAsync<IReadOnlyList<MessageDto>>($"api/chats/{chatId}/messages?pageSize={pageSize}{beforeQuery}{cursorQuery}", ct);
        return new MessagePage(values, values.Count == pageSize);
    }
    /// <summary>
    /// Returns null when the server answers 204 or 404. Any other status goes through
    /// EnsureApiSuccessAsync before the JSON body is read.
    /// </summary>
    public async Task<LinkPreviewDto?> GetLinkPreviewAsync(string url, CancellationToken ct = default)
    {
        using var response = await http.GetAsync(Absolute("api/link-previews?url=" + Uri.EscapeDataString(url)), ct);
        if (response.StatusCode is HttpStatusCode.NoContent or HttpStatusCode.NotFound) return null;
        await response.EnsureApiSuccessAsync(ct);
        return await response.Content.ReadFromJsonAsync<LinkPreviewDto>(ct);
    }
    /// <summary>
    /// The text passes through InputValidation.ValidateMessage before the request body is built, so
    /// the value it returns is what gets sent.
    /// </summary>
    public Task<MessageDto> SendMessageAsync(Guid chatId, string text, Guid? replyTo = null, IReadOnlyList<Guid>? mentionedUserIds = null, CancellationToken ct = default) => PostAsync<MessageDto>($"api/chats/{chatId}/messages", new SendMessageRequest(InputValidation.ValidateMessage(text), replyTo, mentionedUserIds), ct);
    public Task<MessageInfoDto> GetMessageInfoAsync(Guid messageId, CancellationToken ct = default) => GetAsync<MessageInfoDto>($"api/messages/{messageId}/info", ct);
    /// <summary>
    /// Clamped to 1..500, a wider range than the 1..200 used by GetCallsAsync.
    /// </summary>
    public Task<IReadOnlyList<MessageDto>> GetFavoriteMessagesAsync(int limit = 200, CancellationToken ct = default) => GetAsync<IReadOnlyList<MessageDto>>($"api/messages/favorites?limit={Math.Clamp(limit,1,500)}", ct);
    public Task AddFavoriteAsync(Guid messageId, CancellationToken ct = default) => PostEmptyAsync($"api/messages/{messageId}/favorite", ct);
    public async Task RemoveFavoriteAsync(Guid messageId, CancellationToken ct = default)
    { using var response = await http.DeleteAsync(Absolute($"api/messages/{messageId}/favorite"), ct); await response.EnsureApiSuccessAsync(ct); }
    public Task<IReadOnlyList<ReactionDto>> ToggleReactionAsync(Guid messageId, string emoji, CancellationToken ct = default) => PostAsync<IReadOnlyList<ReactionDto>>($"api/messages/{messageId}/reactions/toggle", new ToggleReactionRequest(emoji), ct);
    public Task<IReadOnlyList<ReactionDetailDto>> GetReactionDetailsAsync(Guid messageId, CancellationToken ct = default) => GetAsync<IReadOnlyList<ReactionDetailDto>>($"api/messages/{messageId}/reactions", ct);
    public Task<IReadOnlyList<MessageDto>> ForwardMessageAsync(Guid messageId, IReadOnlyList<Guid> chatIds, CancellationToken ct = default) => PostAsync<IReadOnlyList<MessageDto>>($"api/messages/{messageId}/forward", new ForwardMessageRequest(chatIds), ct);
    public async Task DeleteMessageForEveryoneAsync(Guid messageId, CancellationToken ct = default) { using var response = await http.DeleteAsync(Absolute($"api/messages/{messageId}"), ct); await response.EnsureApiSuccessAsync(ct); }
    public Task MarkDeliveredAsync(Guid messageId, CancellationToken ct = default) => PostEmptyAsync($"api/messages/{messageId}/delivered", ct);
    public Task MarkReadAsync(Guid chatId, CancellationToken ct = default) => PostEmptyAsync($"api/chats/{chatId}/read", ct);
    public Task ClearChatAsync(Guid chatId, CancellationToken ct = default) => PostEmptyAsync($"api/chats/{chatId}/clear", ct);
    public Task CloseChatAsync(Guid chatId, CancellationToken ct = default) => PostEmptyAsync($"api/chats/{chatId}/close", ct);
    public Task<PagedResult<UserDto>> SearchUsersAsync(string query, int page = 1, int pageSize = 30, CancellationToken ct = default) => GetAsync<PagedResult<UserDto>>($"api/users/search?query={Uri.EscapeDataString(query)}&page={page}&pageSize={pageSize}", ct);
    /// <summary>
    /// Uses the same route as SearchUsersAsync and only adds excludeChatId to the query string.
    /// </summary>
    public Task<PagedResult<UserDto>> SearchGroupCandidatesAsync(Guid chatId, string query, int page = 1, int pageSize = 30, CancellationToken ct = default) => GetAsync<PagedResult<UserDto>>($"api/users/search?query={Uri.EscapeDataString(query)}&page={page}&pageSize={pageSize}&excludeChatId={chatId}", ct);
    /// <summary>
    /// Sends a PUT with a JSON body and reads the updated user from the response.
    /// </summary>
    public async Task<UserDto> UpdateOwnProfileAsync(UpdateOwnProfileRequest request, CancellationToken ct = default) { using var response = await http.PutAsJsonAsync(Absolute("api/users/me"), request, ct); return await response.ReadRequiredAsync<UserDto>(ct); }
    public Task<ChatDto> CreatePrivateChatAsync(Guid userId, CancellationToken ct = default) => PostAsync<ChatDto>($"api/chats/private/{userId}", null, ct);
    public Task<ChatDto> CreateGroupChatAsync(string name, IReadOnlyList<Guid> memberIds, CancellationToken ct = default) => PostAsync<ChatDto>("api/chats/group", new CreateGroupChatRequest(name, memberIds), ct);
    /// <summary>
    /// The PATCH is sent through a hand-built HttpRequestMessage with JsonContent. The next three
    /// methods repeat this pattern with different routes and bodies.
    /// </summary>
    public async Task<ChatDto> RenameGroupAsync(Guid chatId, string name, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Patch, Absolute($"api/chats/{chatId}/group")) { Content = JsonContent.Create(new RenameGroupRequest(name)) }; using var response = await http.SendAsync(request, ct); return await response.ReadRequiredAsync<ChatDto>(ct); }
    public async Task<ChatDto> UpdateGroupSettingsAsync(Guid chatId, bool onlyAdminsCanSend, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Patch, Absolute($"api/chats/{chatId}/settings")) { Content = JsonContent.Create(new UpdateGroupSettingsRequest(onlyAdminsCanSend)) }; using var response = await http.SendAsync(request, ct); return await response.ReadRequiredAsync<ChatDto>(ct); }
    public async Task<ChatDto> UpdateGroupMemberPermissionsAsync(Guid chatId, Guid userId, bool isAdmin, bool canSendMessages, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Patch, Absolute($"api/chats/{chatId}/members/{userId}/permissions")) { Content = JsonContent.Create(new UpdateGroupMemberPermissionsRequest(isAdmin, canSendMessages)) }; using var response = await http.SendAsync(request, ct); return await response.ReadRequiredAsync<ChatDto>(ct); }
    public async Task<ChatDto> TransferGroupOwnershipAsync(Guid chatId, Guid userId, CancellationToken ct = default)
    { using var request = new HttpRequestMessage(HttpMethod.Patch, Absolute($"api/chats/{chatId}/owner")) { Content = JsonContent.Create(new TransferGroupOwnershipRequest(userId)) }; using var response = await http.SendAsync(request, ct); return await response.ReadRequiredAsync<ChatDto>(ct); }
    public Task<IReadOnlyList<AttachmentDto>> GetChatAttachmentsAsync(Guid chatId, CancellationToken ct = default) => GetAsync<IReadOnlyList<AttachmentDto>>($"api/chats/{chatId}/attachments?limit=200", ct);
    /// <summary>
    /// The v value changes every millisecond and the request asks for no-cache and no-store, so a
    /// newly uploaded avatar is fetched from the server and not from a cache. A 404 yields null.
    /// </summary>
    public async Task<byte[]?> GetGroupAvatarAsync(Guid chatId, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, Absolute($"api/chats/{chatId}/avatar?v={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}"));
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
        using var response = await http.SendAsync(request, ct);
        if (response.StatusCode == HttpStatusCode.NotFound) return null;
        await response.EnsureApiSuccessAsync(ct);
        return await response.Content.ReadAsByteArrayAsync(ct);
    }
    /// <summary>
    /// Existence and size are checked before the file is opened. For example, 0 bytes or 6 MB
    /// throws ArgumentException, while exactly 5,242,880 bytes passes.
    /// </summary>
    public async Task UploadGroupAvatarAsync(Guid chatId, string path, CancellationToken ct = default)
    {
        var file = new FileInfo(path);
        if (!file.Exists) throw new FileNotFoundException("Подготовленное изображение не найдено.", path);
        if (file.Length is <= 0 or > 5 * 1024 * 1024) throw new ArgumentException("Размер изображения должен быть не более 5 МБ.");
        await using var stream = file.OpenRead();
        using var form = new MultipartFormDataContent();
        using var content = new StreamContent(stream);
        // The MIME type is chosen from the file extension alone.
        content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(path));
        form.Add(content, "file", file.Name);
        using var response = await http.PostAsync(Absolute($"api/chats/{chatId}/avatar"), form, ct);
        await response.EnsureApiSuccessAsync(ct);
    }
    public async Task DeleteGroupAvatarAsync(Guid chatId, CancellationToken ct = default)
    { using var response = await http.DeleteAsync(Absolute($"api/chats/{chatId}/avatar"), ct); await response.EnsureApiSuccessAsync(ct); }
    /// <summary>
    /// Sends an empty JSON object, unlike the calls elsewhere that post with null content.
    /// </summary>
    public Task<ChatDto> AddGroupMemberAsync(Guid chatId, Guid userId, CancellationToken ct = default) => PostAsync<ChatDto>($"api/chats/{chatId}/members/{userId}", new { }, ct);
    public Task<ChatDto> AddGroupMembersAsync(Guid chatId, IReadOnlyList<Guid> userIds, CancellationToken ct = default) => PostAsync<ChatDto>($"api/chats/{chatId}/members", new AddGroupMembersRequest(userIds), ct);
    public async Task<ChatDto> RemoveGroupMemberAsync(Guid chatId, Guid userId, CancellationToken ct = default) { using var response = await http.DeleteAsync(Absolute($"api/chats/{chatId}/members/{userId}"), ct); return await response.ReadRequiredAsync<ChatDto>(ct); }
    public async Task LeaveGroupAsync(Guid chatId, CancellationToken ct = default) { using var response = await http.DeleteAsync(Absolute($"api/chats/{chatId}/members/me"), ct); await response.EnsureApiSuccessAsync(ct); }

    /// <summary>
    /// The file is opened only after InputValidation.ValidateFile returns. It is then wrapped in
    /// ProgressContent so progress is reported while bytes are written into the request.
    /// </summary>
    public async Task<AttachmentDto> UploadAsync(Guid chatId, string path, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        InputValidation.ValidateFile(path);
        await using var source = File.OpenRead(path);
        using var form = new MultipartFormDataContent();
        using var content = new ProgressContent(source, progress);
        content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(path));
        form.Add(content, "file", Path.GetFileName(path));
        using var response = await http.PostAsync(Absolute($"api/chats/{chatId}/attachments"), form, ct);
        return await response.ReadRequiredAsync<AttachmentDto>(ct);
    }
    /// <summary>
    /// Sends all files in one multipart request under the repeated field name "files", with
    /// optional caption and replyToMessageId fields. An empty path list returns an empty array
    /// without making a request.
    /// </summary>
    public async Task<IReadOnlyList<AttachmentDto>> UploadManyAsync(Guid chatId, IReadOnlyList<string> paths, string? caption = null, Guid? replyToMessageId = null, CancellationToken ct = default)
    {
        if (paths.Count == 0) return Array.Empty<AttachmentDto>();
        using var form = new MultipartFormDataContent();
        // Whitespace-only captions are left out; any other caption is trimmed.
        if (!string.IsNullOrWhiteSpace(caption)) form.Add(new StringContent(caption.Trim()), "caption");
        if (replyToMessageId is { } replyId) form.Add(new StringContent(replyId.ToString()), "replyToMessageId");
        // Opened streams are tracked in their own list so the finally block closes them even when
        // a later path fails validation before the form is sent.
        var streams = new List<Stream>();
        try
        {
            foreach (var path in paths)
            {
                // Validation runs per file inside the loop, so earlier files may already be open
                // when a later one throws.
                InputValidation.ValidateFile(path);
                var stream = File.OpenRead(path);
                streams.Add(stream);
                var content = new StreamContent(stream); content.Headers.ContentType = new MediaTypeHeaderValue(ContentTypeFor(path));
                form.Add(content, "files", Path.GetFileName(path));
            }
            using var response = await http.PostAsync(Absolute($"api/chats/{chatId}/attachments/batch"), form, ct);
            return await response.ReadRequiredAsync<IReadOnlyList<AttachmentDto>>(ct);
        }
        finally { foreach (var stream in streams) stream.Dispose(); }
    }
    /// <summary>
    /// The body is copied into destination + ".partial", which is moved over destination only after
    /// the whole body has been copied, so destination never holds a truncated file. On any failure,
    /// including cancellation, the partial file is deleted and the exception is rethrown.
    /// </summary>
    public async Task DownloadAsync(Guid attachmentId, string destination, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        var partial = destination + ".partial";
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the body is streamed into
            // the file and not buffered in memory first.
            using var response = await http.GetAsync(Absolute($"api/attachments/{attachmentId}"), HttpCompletionOption.ResponseHeadersRead, ct);
            await response.EnsureApiSuccessAsync(ct);
            // The scoped using blocks close both streams before File.Move, so the partial file's
            // handle is released before it is moved.
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(partial))
                await CopyAsync(input, output, response.Content.Headers.ContentLength, progress, ct);
            File.Move(partial, destination, true);
        }
        catch { if (File.Exists(partial)) File.Delete(partial); throw; }
    }
    /// <summary>
    /// Buffers the whole attachment in memory, unlike DownloadAsync, which streams it to disk.
    /// </summary>
    public async Task<byte[]> GetAttachmentBytesAsync(Guid attachmentId, CancellationToken ct = default) { using var response = await http.GetAsync(Absolute($"api/attachments/{attachmentId}"), ct); await response.EnsureApiSuccessAsync(ct); return await response.Content.ReadAsByteArrayAsync(ct); }
    /// <summary>
    /// Only Items of the paged result is returned, that is, whatever page the server sends when no
    /// paging parameters are given.
    /// </summary>
    public async Task<IReadOnlyList<UserDto>> GetAdminUsersAsync(CancellationToken ct = default) => (await GetAsync<PagedResult<UserDto>>("api/admin/users", ct)).Items;
    public Task<AdminUsersPage> SearchAdminUsersAsync(string query, string filter, int page = 1, int pageSize = 50, CancellationToken ct = default) => GetAsync<AdminUsersPage>($"api/admin/users?query={Uri.EscapeDataString(query)}&filter={Uri.EscapeDataString(filter)}&page={page}&pageSize={pageSize}", ct);
    public Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken ct = default) => PostAsync<UserDto>("api/admin/users", request, ct);
    public async Task<UserDto> UpdateUserAsync(Guid id, UpdateUserRequest request, CancellationToken ct = default) { using var response = await http.PutAsJsonAsync(Absolute($"api/admin/users/{id}"), request, ct); return await response.ReadRequiredAsync<UserDto>(ct); }
    /// <summary>
    /// The action string is inserted into the path unchanged. A non-null body is sent as JSON;
    /// otherwise the POST has no content.
    /// </summary>
    public Task AdminActionAsync(Guid id, string action, object? body = null, CancellationToken ct = default) => PostEmptyAsync($"api/admin/users/{id}/{action}", ct, body);
    public async Task DeleteUserAsync(Guid id, CancellationToken ct = default) { using var response = await http.DeleteAsync(Absolute($"api/admin/users/{id}"), ct); await response.EnsureApiSuccessAsync(ct); }

    /// <summary>
    /// Uses standard relative-URI resolution, so the last path segment of the base is kept only
    /// when the base ends with '/'.
    /// </summary>
    private Uri Absolute(string url) => new(settings.Current, url);
    private async Task<T> GetAsync<T>(string url, CancellationToken ct)
    { using var response = await http.GetAsync(Absolute(url), ct); return await response.ReadRequiredAsync<T>(ct); }
    /// <summary>
    /// A null body sends a POST with no content; any other body is serialized as JSON.
    /// </summary>
    private async Task<T> PostAsync<T>(string url, object? body, CancellationToken ct)
    {
        using var response = body is null ? await http.PostAsync(Absolute(url), null, ct) : await http.PostAsJsonAsync(Absolute(url), body, ct);
        return await response.ReadRequiredAsync<T>(ct);
    }
    /// <summary>
    /// Works like PostAsync but only checks the status through EnsureApiSuccessAsync and ignores
    /// the body. body comes last so callers can pass ct by position.
    /// </summary>
    private async Task PostEmptyAsync(string url, CancellationToken ct, object? body = null)
    {
        using var response = body is null ? await http.PostAsync(Absolute(url), null, ct) : await http.PostAsJsonAsync(Absolute(url), body, ct);
        await response.EnsureApiSuccessAsync(ct);
    }
    /// <summary>
    /// Progress is reported only when the length is known and positive. For example, total
    /// 1,000,000 after one 81,920-byte chunk reports 0.08192. Without a Content-Length, nothing is
    /// reported.
    /// </summary>
    private static async Task CopyAsync(Stream input, Stream output, long? total, IProgress<double>? progress, CancellationToken ct)
    {
        var buffer = new byte[80 * 1024]; long done = 0;
        for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
        { await output.WriteAsync(buffer.AsMemory(0, read), ct); done += read; if (total > 0) progress?.Report(done / (double)total.Value); }
    }
    /// <summary>
    /// Maps a fixed set of lower-cased image, audio, PDF, text and zip extensions. Any other
    /// extension, or none, becomes application/octet-stream.
    /// </summary>
    private static string ContentTypeFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch { ".png" => "image/png", ".jpg" or ".jpeg" => "image/jpeg", ".webp" => "image/webp", ".gif" => "image/gif", ".wav" => "audio/wav", ".mp3" => "audio/mpeg", ".m4a" => "audio/mp4", ".ogg" => "audio/ogg", ".opus" => "audio/opus", ".pdf" => "application/pdf", ".txt" => "text/plain", ".zip" => "application/zip", _ => "application/octet-stream" };
    /// <summary>
    /// HttpContent that copies the source in 80 KB chunks and reports progress after each chunk is
    /// written.
    /// </summary>
    private sealed class ProgressContent(Stream source, IProgress<double>? progress) : HttpContent
    {
        /// <summary>
        /// Reporting source.Length lets the request carry a Content-Length. This requires a source
        /// whose Length is available, such as the FileStream that UploadAsync passes.
        /// </summary>
        protected override bool TryComputeLength(out long length) { length = source.Length; return true; }
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[80 * 1024]; long done = 0;
            // Progress is done / source.Length. For example, a 160 KB file reports 0.5 and then
            // 1.0.
            for (int read; (read = await source.ReadAsync(buffer)) > 0;)
            { await stream.WriteAsync(buffer.AsMemory(0, read)); done += read; progress?.Report(done / (double)source.Length); }
        }
    }
}
