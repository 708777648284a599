using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.Infrastructure;

/// <summary>
/// Holds the signed-in user and the tokens. It talks to the auth endpoints through its own client,
/// which has no AuthHandler, so getting a token never waits on itself.
/// </summary>
public sealed class AuthService(HttpClient http, IServerSettings settings, ISessionStore sessions) : IAuthService
{
    /// <summary>A token this close to its expiry is renewed before use.</summary>
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Only one refresh runs at a time. Callers queue here and then reuse the token the first one
    /// obtained.
    /// </summary>
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private SessionSnapshot? _session;

    public UserDto? CurrentUser => _session?.Tokens.User;
    private static string DeviceName => Environment.MachineName;

    public async Task<LoginResponse> LoginAsync(string login, string password, CancellationToken cancellationToken = default)
    {
        using var response = await http.PostAsJsonAsync(Absolute("api/auth/login"), new LoginRequest(login, password, DeviceName), cancellationToken);
        var tokens = await response.ReadRequiredAsync<LoginResponse>(cancellationToken);
        // The session records the server it was issued by, so RestoreAsync can reject it after the
        // server setting changes.
        _session = new SessionSnapshot(settings.Current!, tokens);
        await PersistAsync(cancellationToken);
        return tokens;
    }

    /// <summary>
    /// Returns false when no saved session is usable. Otherwise it checks the tokens against
    /// api/auth/me and stores the user the server returns.
    /// </summary>
    public async Task<bool> RestoreAsync(CancellationToken cancellationToken = default)
    {
        var saved = await sessions.LoadAsync(cancellationToken);
        // A session of another server, or one whose refresh token has expired, cannot be used.
        if (saved is null || saved.Server != settings.Current || saved.Tokens.RefreshTokenExpiresAt <= DateTimeOffset.UtcNow)
            return false;
        _session = saved;
        // The saved access token may have expired while the app was closed, so this can refresh it
        // before the first request.
        var token = await GetAccessTokenAsync(cancellationToken);
        using var request = new HttpRequestMessage(HttpMethod.Get, Absolute("api/auth/me"));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var response = await http.SendAsync(request, cancellationToken);
        await UpdateCurrentUserAsync(await response.ReadRequiredAsync<UserDto>(cancellationToken), cancellationToken);
        return true;
    }

    public async Task ChangePasswordAsync(string currentPassword, string newPassword, CancellationToken cancellationToken = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, Absolute("api/auth/change-password"))
        { Content = JsonContent.Create(new ChangePasswordRequest(currentPassword, newPassword)) };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync(cancellationToken));
        using var response = await http.SendAsync(request, cancellationToken);
        await response.EnsureApiSuccessAsync(cancellationToken);
        // The server accepted the new password, so the forced-change flag is dropped from both the
        // tokens and the user.
        if (CurrentUser is { } user) _session = _session! with { Tokens = _session.Tokens with { MustChangePassword = false, User = user with { MustChangePassword = false } } };
    }

    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // The session is cleared before any await, so concurrent token requests see the signed-out
        // state at once.
        var session = _session;
        _session = null;
        await sessions.ClearAsync(cancellationToken);
        // The server is only told when there was a session whose refresh token can be revoked.
        if (session is null) return;
        try
        {
            using var response = await http.PostAsJsonAsync(new Uri(session.Server, "api/auth/logout"), new RefreshRequest(session.Tokens.RefreshToken, DeviceName), cancellationToken);
        }
        // Signing out locally must not depend on the server being reachable.
        catch (HttpRequestException) { }
    }

    public async Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var session = _session ?? throw new InvalidOperationException("Вход не выполнен.");
        // Example: a token expiring at 12:00 is reused until 11:59 and renewed after that.
        if (session.Tokens.AccessTokenExpiresAt - RenewBefore > DateTimeOffset.UtcNow) return session.Tokens.AccessToken;
        return await RefreshAccessTokenAsync(session.Tokens.AccessToken, cancellationToken)
            ?? throw new ApiException(HttpStatusCode.Unauthorized, "Сессия истекла. Войдите повторно.");
    }

    /// <summary>
    /// Returns null when signed out or when the server refuses the refresh token. Callers pass the
    /// access token the server rejected.
    /// </summary>
    public async Task<string?> RefreshAccessTokenAsync(string rejectedAccessToken, CancellationToken cancellationToken = default)
    {
        await _refreshLock.WaitAsync(cancellationToken);
        try
        {
            var session = _session;
            if (session is null) return null;
            // Another caller has already replaced the rejected token: share its result.
            if (session.Tokens.AccessToken != rejectedAccessToken) return session.Tokens.AccessToken;
            // Refresh goes to the server that issued the tokens, even if the server setting has
            // changed since.
            using var response = await http.PostAsJsonAsync(new Uri(session.Server, "api/auth/refresh"), new RefreshRequest(session.Tokens.RefreshToken, DeviceName), cancellationToken);
            // These statuses mean the refresh token itself was refused. Any other status is left
            // to ReadRequiredAsync.
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.BadRequest) return null;
            var tokens = await response.ReadRequiredAsync<LoginResponse>(cancellationToken);
            _session = session with { Tokens = tokens };
            await PersistAsync(cancellationToken);
            return tokens.AccessToken;
        }
        finally { _refreshLock.Release(); }
    }

    public async Task UpdateCurrentUserAsync(UserDto user, CancellationToken cancellationToken = default)
    {
        // Signed out meanwhile: there is no session to attach the user to.
        if (_session is null) return;
        _session = _session with { Tokens = _session.Tokens with { User = user } };
        await PersistAsync(cancellationToken);
    }

    /// <summary>
    /// Keeps the session for the next start; a temporary password only lets the user change it,
    /// so such a session is not kept.
    /// </summary>
    private Task PersistAsync(CancellationToken cancellationToken) =>
        _session is { Tokens.MustChangePassword: false } session ? sessions.SaveAsync(session, cancellationToken) : Task.CompletedTask;

    private Uri Absolute(string path) => new(settings.Current ?? throw new InvalidOperationException("Адрес сервера не задан."), path);
}
