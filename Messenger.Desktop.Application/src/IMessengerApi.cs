/*
 * Declares the client's whole request surface to the messenger server: connection check, own
 * profile, chats, message history and sync, reactions and favorites, calls and conferences, group
 * administration, attachment transfer and user administration. Every member is asynchronous and
 * accepts an optional CancellationToken. Reads return contract DTOs, lists or pages, and most
 * group edits return the updated ChatDto. File transfers work on local paths and can report
 * progress through IProgress<double>.
 */
using Messenger.Desktop.Contracts;
namespace Messenger.Desktop.Application;
public interface IMessengerApi {
    Task<ConnectionCheck> CheckConnectionAsync(CancellationToken cancellationToken = default);
    Task<UserDto> GetOwnProfileAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatDto>> GetChatsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ChatDto>> SearchClosedChatsAsync(string query, CancellationToken cancellationToken = default);
    /// <summary>
    /// The limit defaults to 100 here, while favorites default to 200 and searches to a page size
    /// of 30, so each caller gets a different amount unless it passes its own value.
    /// </summary>
    Task<IReadOnlyList<CallHistoryDto>> GetCallsAsync(int limit = 100, CancellationToken cancellationToken = default);
    Task DeleteCallAsync(Guid callId, CancellationToken cancellationToken = default);
    Task<VideoConferenceJoinDto> JoinVideoConferenceAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task StartVideoConferenceAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task<ChatDto> GetChatAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both the before and after bounds are optional. beforeId comes after the cancellation token,
    /// so a caller that sets it while keeping the default token has to pass it by name.
    /// </summary>
    Task<MessagePage> GetMessagesAsync(Guid chatId, DateTimeOffset? before = null, DateTimeOffset? after = null, int pageSize = 30, CancellationToken cancellationToken = default, Guid? beforeId = null);
    Task<LinkPreviewDto> GetLinkPreviewAsync(string url, CancellationToken cancellationToken = default);
    /// <summary>
    /// The default body returns a completed task whose result is null, not a faulted task. Any
    /// implementation that does not override this member therefore yields a null ChatSyncPage, and
    /// callers must handle that case.
    /// </summary>
    Task<ChatSyncPage> GetChatChangesAsync(Guid chatId, string? cursor = null, int pageSize = 100, CancellationToken cancellationToken = default)
        => Task.FromResult<ChatSyncPage>(null!);
    Task<MessageDto> SendMessageAsync(Guid chatId, string text, Guid? replyTo = null, IReadOnlyList<Guid>? mentionedUserIds = null, CancellationToken cancellationToken = default);
    Task<MessageInfoDto> GetMessageInfoAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<MessageDto>> GetFavoriteMessagesAsync(int limit = 200, CancellationToken cancellationToken = default);
    Task AddFavoriteAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task RemoveFavoriteAsync(Guid messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// A single call both adds and removes the given emoji, and it returns a list of ReactionDto
    /// instead of a flag.
    /// </summary>
    Task<IReadOnlyList<ReactionDto>> ToggleReactionAsync(Guid messageId, string emoji, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<ReactionDetailDto>> GetReactionDetailsAsync(Guid messageId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Forwards one message to any number of chats and returns a list of MessageDto instead of a
    /// single message.
    /// </summary>
    Task<IReadOnlyList<MessageDto>> ForwardMessageAsync(Guid messageId, IReadOnlyList<Guid> chatIds, CancellationToken cancellationToken = default);
    Task DeleteMessageForEveryoneAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task MarkDeliveredAsync(Guid messageId, CancellationToken cancellationToken = default);
    Task MarkReadAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task ClearChatAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task CloseChatAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task<PagedResult<UserDto>> SearchUsersAsync(string query, int page = 1, int pageSize = 30, CancellationToken cancellationToken = default);
    Task<PagedResult<UserDto>> SearchGroupCandidatesAsync(Guid chatId, string query, int page = 1, int pageSize = 30, CancellationToken cancellationToken = default);
    Task<UserDto> UpdateOwnProfileAsync(UpdateOwnProfileRequest request, CancellationToken cancellationToken = default);
    Task<ChatDto> CreatePrivateChatAsync(Guid userId, CancellationToken cancellationToken = default);
    Task<ChatDto> CreateGroupChatAsync(string name, IReadOnlyList<Guid> memberIds, CancellationToken cancellationToken = default);
    Task<ChatDto> RenameGroupAsync(Guid chatId, string name, CancellationToken cancellationToken = default);
    Task<ChatDto> TransferGroupOwnershipAsync(Guid chatId, Guid userId, CancellationToken cancellationToken = default);
    Task<ChatDto> UpdateGroupSettingsAsync(Guid chatId, bool onlyAdminsCanSend, CancellationToken cancellationToken = default);
    Task<ChatDto> UpdateGroupMemberPermissionsAsync(Guid chatId, Guid userId, bool isAdmin, bool canSendMessages, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<AttachmentDto>> GetChatAttachmentsAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task<byte[]?> GetGroupAvatarAsync(Guid chatId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a local file path. InputValidation.ValidateFile is the check in this document that
    /// works on such paths.
    /// </summary>
    Task UploadGroupAvatarAsync(Guid chatId, string path, CancellationToken cancellationToken = default);
    Task DeleteGroupAvatarAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task<ChatDto> AddGroupMemberAsync(Guid chatId, Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Batch form of AddGroupMemberAsync. Both forms return the resulting ChatDto.
    /// </summary>
    Task<ChatDto> AddGroupMembersAsync(Guid chatId, IReadOnlyList<Guid> userIds, CancellationToken cancellationToken = default);
    Task<ChatDto> RemoveGroupMemberAsync(Guid chatId, Guid userId, CancellationToken cancellationToken = default);
    Task LeaveGroupAsync(Guid chatId, CancellationToken cancellationToken = default);
    Task<AttachmentDto> UploadAsync(Guid chatId, string path, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sends several paths together with an optional caption and an optional reply target. It has
    /// no progress parameter, unlike UploadAsync.
    /// </summary>
    Task<IReadOnlyList<AttachmentDto>> UploadManyAsync(Guid chatId, IReadOnlyList<string> paths, string? caption = null, Guid? replyToMessageId = null, CancellationToken cancellationToken = default);
    Task DownloadAsync(Guid attachmentId, string destination, IProgress<double>? progress = null, CancellationToken cancellationToken = default);
    Task<byte[]> GetAttachmentBytesAsync(Guid attachmentId, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserDto>> GetAdminUsersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The filter is passed as a free string, and the page size defaults to 50 instead of 30.
    /// </summary>
    Task<AdminUsersPage> SearchAdminUsersAsync(string query, string filter, int page = 1, int pageSize = 50, CancellationToken cancellationToken = default);
    Task<UserDto> CreateUserAsync(CreateUserRequest request, CancellationToken cancellationToken = default);
    Task<UserDto> UpdateUserAsync(Guid id, UpdateUserRequest request, CancellationToken cancellationToken = default);
    /// <summary>
    /// A generic admin operation keyed by an action string, with an optional untyped body. The
    /// result carries no data.
    /// </summary>
    Task AdminActionAsync(Guid id, string action, object? body = null, CancellationToken cancellationToken = default);
    Task DeleteUserAsync(Guid id, CancellationToken cancellationToken = default);
}
