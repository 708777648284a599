/*
 * Declares the desktop client's service boundaries: authentication and tokens, server address,
 * persisted session and login preferences, the realtime connection, user confirmations,
 * notifications, avatars, file picking and updates. Each interface only describes calls and leaves
 * the behaviour to its implementation.
 */
using Messenger.Desktop.Contracts;
namespace Messenger.Desktop.Application;
/// <summary>
/// RefreshAccessTokenAsync takes the token that was rejected and returns a nullable string, so the
/// caller must handle a null result. CurrentUser is also nullable.
/// </summary>
public interface IAuthService { UserDto? CurrentUser { get; } Task<LoginResponse> LoginAsync(string login, string password, CancellationToken cancellationToken = default); Task<bool> RestoreAsync(CancellationToken cancellationToken = default); Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default); Task LogoutAsync(CancellationToken cancellationToken = default); Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default); Task<string?> RefreshAccessTokenAsync(string rejectedAccessToken, CancellationToken cancellationToken = default); Task UpdateCurrentUserAsync(UserDto user, CancellationToken cancellationToken = default); }
/// <summary>
/// Current is nullable, and LoadAsync returns a nullable Uri, while SaveAsync takes a raw string.
/// </summary>
public interface IServerSettings { Uri? Current { get; } bool IsConfigured { get; } Task<Uri?> LoadAsync(CancellationToken cancellationToken = default); Task SaveAsync(string value, CancellationToken cancellationToken = default); }
public interface ISessionStore { Task<SessionSnapshot?> LoadAsync(CancellationToken cancellationToken = default); Task SaveAsync(SessionSnapshot session, CancellationToken cancellationToken = default); Task ClearAsync(CancellationToken cancellationToken = default); }
public interface ILoginPreferencesStore { Task<LoginPreferences> LoadAsync(CancellationToken cancellationToken = default); Task SaveAsync(LoginPreferences preferences, CancellationToken cancellationToken = default); }
/// <summary>
/// Server pushes arrive through EventReceived typed only as object, so a subscriber has to test the
/// runtime type. In SetTypingAsync, activity follows the cancellation token and must be passed by
/// name when the token is left at its default. The service is IAsyncDisposable.
/// </summary>
public interface IRealtimeService : IAsyncDisposable { ConnectionState State { get; } event EventHandler<ConnectionState> StateChanged; event EventHandler<object> EventReceived; Task StartAsync(CancellationToken cancellationToken = default); Task StopAsync(CancellationToken cancellationToken = default); Task SetTypingAsync(Guid chatId, bool isTyping, CancellationToken cancellationToken = default, string? activity = null); Task JoinChatAsync(Guid chatId, CancellationToken cancellationToken = default); Task RequestPresenceSnapshotAsync(CancellationToken cancellationToken = default); Task RequestActiveConferencesAsync(CancellationToken cancellationToken = default); Task StartCallAsync(Guid targetUserId, Guid callId, bool isVideo, CancellationToken cancellationToken = default); Task AcceptCallAsync(Guid targetUserId, Guid callId, CancellationToken cancellationToken = default); Task RejectCallAsync(Guid targetUserId, Guid callId, string reason, CancellationToken cancellationToken = default); Task EndCallAsync(Guid targetUserId, Guid callId, CancellationToken cancellationToken = default); Task RelayCallSignalAsync(Guid targetUserId, Guid callId, string kind, string payload, CancellationToken cancellationToken = default); Task ModerateConferenceAsync(Guid chatId, Guid targetUserId, string action, CancellationToken cancellationToken = default); Task EndConferenceAsync(Guid chatId, CancellationToken cancellationToken = default); Task SetConferencePresenceAsync(Guid chatId, Guid sessionId, bool joined, CancellationToken cancellationToken = default); }
/// <summary>
/// Each method takes the display name of its subject and returns the user's yes or no.
/// </summary>
public interface IConfirmationService { Task<bool> ConfirmLogoutAsync(CancellationToken cancellationToken = default); Task<bool> ConfirmUserDeletionAsync(string displayName, CancellationToken cancellationToken = default); Task<bool> ConfirmLeaveGroupAsync(string groupName, CancellationToken cancellationToken = default); Task<bool> ConfirmRemoveGroupMemberAsync(string displayName, CancellationToken cancellationToken = default); Task<bool> ConfirmTransferGroupOwnershipAsync(string displayName, CancellationToken cancellationToken = default); Task<bool> ConfirmClearChatAsync(string chatName, CancellationToken cancellationToken = default); Task<bool> ConfirmCloseChatAsync(string chatName, CancellationToken cancellationToken = default); }
/// <summary>
/// The only synchronous member of these services. Avatar bytes and the preview glyph are optional.
/// </summary>
public interface IUserNotificationService { void ShowMessage(string sender, string text, byte[]? avatarBytes = null, string? previewGlyph = null); }
/// <summary>
/// GetAsync returns nullable bytes and UploadOwnAsync returns a nullable response, so callers must
/// check both results for null.
/// </summary>
public interface IAvatarService { Task<byte[]?> GetAsync(Guid userId, CancellationToken cancellationToken = default); Task<AvatarResponse?> UploadOwnAsync(string path, CancellationToken cancellationToken = default); Task DeleteOwnAsync(CancellationToken cancellationToken = default); Task DeleteForAdminAsync(Guid userId, CancellationToken cancellationToken = default); }
/// <summary>
/// Returns a nullable path, so a null result must be handled.
/// </summary>
public interface IAvatarFilePicker { string? PickAvatar(); }
/// <summary>
/// The declared types form a chain: CheckAsync gives a nullable release, DownloadAsync turns a
/// release into a nullable path, and LaunchInstaller needs a non-null path. A caller must check for
/// null at each step.
/// </summary>
public interface IUpdateService { string InstalledVersion { get; } Task<AppReleaseInfo?> CheckAsync(CancellationToken cancellationToken = default); Task<string?> DownloadAsync(AppReleaseInfo release, CancellationToken cancellationToken = default); void LaunchInstaller(string installerPath); }
