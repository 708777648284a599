// Part of the stand-in for the chat server, which cannot be had here.
using System.Security.Cryptography;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>Sign-in, tokens, the own profile and people search.</summary>
public static class AuthEndpoints
{
    public static void Map(WebApplication app)
    {
        var accessLifetime = TimeSpan.FromMinutes(app.Configuration.GetValue("Tokens:AccessMinutes", 30.0));
        var refreshLifetime = TimeSpan.FromDays(app.Configuration.GetValue("Tokens:RefreshDays", 30.0));

        LoginResponse Issue(Store store, User user, Session session)
        {
            session.AccessToken = NewToken();
            session.RefreshToken = NewToken();
            session.AccessExpiresAt = DateTimeOffset.UtcNow + accessLifetime;
            session.RefreshExpiresAt = DateTimeOffset.UtcNow + refreshLifetime;
            return new LoginResponse(session.AccessToken, session.RefreshToken, session.AccessExpiresAt,
                session.RefreshExpiresAt, user.MustChangePassword, store.ToDto(user));
        }

        app.MapPost("api/auth/login", (LoginRequest request, Store store) =>
        {
            lock (store.Sync)
            {
                var user = store.Users.FirstOrDefault(u => !u.IsDeleted && string.Equals(u.Login, request.Login?.Trim(), StringComparison.OrdinalIgnoreCase));
                if (user is null || user.Password != request.Password)
                    throw new ApiProblem(401, "Неверный логин или пароль.", "invalid_credentials");
                if (user.IsLocked) throw new ApiProblem(403, "Учётная запись заблокирована. Обратитесь к администратору.", "user_locked");
                if (!user.IsActive) throw new ApiProblem(403, "Учётная запись отключена. Обратитесь к администратору.", "user_inactive");
                var session = new Session { UserId = user.Id, AccessToken = "", RefreshToken = "", DeviceName = request.DeviceName ?? "" };
                store.Sessions.Add(session);
                return Issue(store, user, session);
            }
        });

        app.MapPost("api/auth/refresh", (RefreshRequest request, Store store) =>
        {
            lock (store.Sync)
            {
                var session = store.Sessions.FirstOrDefault(s => s.RefreshToken == request.RefreshToken);
                if (session is null || session.RefreshExpiresAt <= DateTimeOffset.UtcNow)
                    throw new ApiProblem(401, "Сессия истекла. Войдите повторно.", "refresh_expired");
                var user = store.Users.First(u => u.Id == session.UserId);
                if (!user.CanSignIn) throw new ApiProblem(401, "Учётная запись недоступна. Войдите повторно.", "user_disabled");
                return Issue(store, user, session);
            }
        });

        app.MapPost("api/auth/logout", (RefreshRequest request, Store store) =>
        {
            lock (store.Sync) store.Sessions.RemoveAll(s => s.RefreshToken == request.RefreshToken);
            return Results.NoContent();
        });

        var api = app.MapGroup("api").RequireAuthorization();

        api.MapPost("auth/change-password", (ChangePasswordRequest request, System.Security.Claims.ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
            {
                var user = store.UserById(principal.UserId());
                if (user.Password != request.CurrentPassword)
                    throw new ApiProblem(400, "Текущий пароль указан неверно.", "invalid_password");
                CheckPasswordRules(request.NewPassword ?? "", user.Login);
                if (request.NewPassword == request.CurrentPassword)
                    throw new ApiProblem(400, "Новый пароль должен отличаться от текущего.", "same_password");
                user.Password = request.NewPassword!;
                user.MustChangePassword = false;
                return Results.NoContent();
            }
        });

        api.MapGet("auth/me", (System.Security.Claims.ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync) return store.ToDto(store.UserById(principal.UserId()));
        });

        api.MapGet("users/search", (string? query, int? page, int? pageSize, Guid? excludeChatId, System.Security.Claims.ClaimsPrincipal principal, Store store) =>
        {
            lock (store.Sync)
            {
                var me = principal.UserId();
                var excluded = excludeChatId is { } chatId ? store.MemberChat(chatId, me).Members.Select(m => m.UserId).ToHashSet() : [me];
                var text = query?.Trim() ?? "";
                var found = store.Users
                    .Where(u => !u.IsDeleted && u.IsActive && !excluded.Contains(u.Id))
                    .Where(u => text.Length == 0 || u.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || u.Login.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || (u.Department?.Contains(text, StringComparison.OrdinalIgnoreCase) ?? false))
                    .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                return Page(found.Select(store.ToDto), page, pageSize, 30);
            }
        });

        api.MapPut("users/me", (UpdateOwnProfileRequest request, System.Security.Claims.ClaimsPrincipal principal, Store store) =>
        {
            UserDto dto;
            lock (store.Sync)
            {
                var user = store.UserById(principal.UserId());
                // A service account sends no names and keeps its display name.
                if (user.AccountType != "DutyService")
                {
                    if (string.IsNullOrWhiteSpace(request.LastName) || string.IsNullOrWhiteSpace(request.FirstName))
                        throw new ApiProblem(400, "Укажите фамилию и имя.", "name_required");
                    (user.LastName, user.FirstName, user.MiddleName) = (request.LastName.Trim(), request.FirstName.Trim(), request.MiddleName?.Trim());
                    user.DisplayName = string.Join(' ', new[] { user.LastName, user.FirstName, user.MiddleName }.Where(x => !string.IsNullOrEmpty(x)));
                }
                (user.Phone, user.About) = (request.Phone?.Trim(), request.About?.Trim());
                dto = store.ToDto(user);
            }
            return dto;
        });
    }

    public static PagedResult<T> Page<T>(IEnumerable<T> items, int? page, int? pageSize, int defaultSize)
    {
        var all = items.ToList();
        var size = Math.Clamp(pageSize ?? defaultSize, 1, 200);
        var number = Math.Max(1, page ?? 1);
        return new PagedResult<T>(all.Skip((number - 1) * size).Take(size).ToList(), number, size, all.Count);
    }

    /// <summary>The same rules the login and admin forms show to the user.</summary>
    public static void CheckPasswordRules(string password, string login)
    {
        if (password.Length < 10 || !password.Any(char.IsUpper) || !password.Any(char.IsLower) || !password.Any(char.IsDigit) || password.All(char.IsLetterOrDigit))
            throw new ApiProblem(400, "Пароль должен содержать минимум 10 символов, большую и маленькую буквы, цифру и специальный символ.", "weak_password");
        if (password.Contains(login, StringComparison.OrdinalIgnoreCase))
            throw new ApiProblem(400, "Пароль не должен содержать логин.", "password_contains_login");
    }

    private static string NewToken() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
