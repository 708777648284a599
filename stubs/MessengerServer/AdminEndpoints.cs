// Part of the stand-in for the chat server, which cannot be had here.
using System.Security.Claims;
using System.Text.Json;
using Messenger.Desktop.Contracts;

namespace MessengerServer;

/// <summary>User administration: administrators only.</summary>
public static class AdminEndpoints
{
    public static void Map(WebApplication app)
    {
        var api = app.MapGroup("api/admin/users").RequireAuthorization(policy => policy.RequireRole("Administrator"));

        // The same path answers the plain list (PagedResult, "total") and the admin screen's search
        // (AdminUsersPage, "totalCount" and "filteredCount"), so the answer carries both.
        api.MapGet("", (string? query, string? filter, int? page, int? pageSize, Store store) =>
        {
            lock (store.Sync)
            {
                var text = query?.Trim() ?? "";
                var filtered = store.Users.Where(u => Matches(u, filter))
                    .Where(u => text.Length == 0 || u.DisplayName.Contains(text, StringComparison.OrdinalIgnoreCase)
                        || u.Login.Contains(text, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(store.ToDto);
                var result = AuthEndpoints.Page(filtered, page, pageSize, 50);
                return new { items = result.Items, page = result.Page, pageSize = result.PageSize, total = result.TotalCount, totalCount = store.Users.Count(u => !u.IsDeleted), filteredCount = result.TotalCount };
            }
        });

        api.MapPost("", (CreateUserRequest request, Store store) =>
        {
            lock (store.Sync)
            {
                var login = request.Login?.Trim() ?? "";
                if (login.Length == 0) throw new ApiProblem(400, "Укажите логин.", "login_required");
                if (store.Users.Any(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase)))
                    throw new ApiProblem(409, "Пользователь с таким логином уже существует.", "login_taken");
                AuthEndpoints.CheckPasswordRules(request.TemporaryPassword ?? "", login);
                var user = new User { Login = login, DisplayName = "", MustChangePassword = request.MustChangePassword };
                Apply(user, request.DisplayName, request.Department, request.Position, request.Role, request.LastName, request.FirstName, request.MiddleName, request.AccountType, request.ServiceName);
                user.Password = request.TemporaryPassword!;
                store.Users.Add(user);
                return store.ToDto(user);
            }
        });

        api.MapPut("{id:guid}", (Guid id, UpdateUserRequest request, Store store) =>
        {
            lock (store.Sync)
            {
                var user = store.UserById(id);
                Apply(user, request.DisplayName, request.Department, request.Position, request.Role, request.LastName, request.FirstName, request.MiddleName, request.AccountType, request.ServiceName);
                return store.ToDto(user);
            }
        });

        api.MapPost("{id:guid}/{action}", async (Guid id, string action, HttpRequest http, ClaimsPrincipal principal, Store store, Events events) =>
        {
            if (action == "delete") return await Delete(id, principal, store, events);
            ResetPasswordRequest? reset = null;
            if (action == "reset-password")
                reset = await http.ReadFromJsonAsync<ResetPasswordRequest>() ?? throw new ApiProblem(400, "Укажите временный пароль.", "password_required");
            string? reason;
            UserDto dto;
            lock (store.Sync)
            {
                var user = store.UserById(id);
                if (user.Id == principal.UserId() && action is "deactivate" or "block")
                    throw new ApiProblem(400, "Нельзя отключить собственную учётную запись.", "self_action");
                reason = action switch
                {
                    "activate" => Set(() => user.IsActive = true),
                    "deactivate" => Set(() => user.IsActive = false, "UserDeactivated"),
                    "block" => Set(() => user.IsLocked = true, "UserBlocked"),
                    "unblock" => Set(() => user.IsLocked = false),
                    "revoke-sessions" => "SessionsRevoked",
                    "reset-password" => Set(() =>
                    {
                        AuthEndpoints.CheckPasswordRules(reset!.TemporaryPassword ?? "", user.Login);
                        user.Password = reset.TemporaryPassword!;
                        user.MustChangePassword = reset.MustChangePassword;
                    }, "PasswordReset"),
                    _ => throw new ApiProblem(404, "Неизвестное действие.", "unknown_action"),
                };
                if (reason is not null) store.Sessions.RemoveAll(s => s.UserId == id);
                dto = store.ToDto(user);
            }
            if (reason is not null)
                await events.ToUser(id, reason == "UserDeactivated" ? "UserDeactivated" : "SessionRevoked", new { userId = id, reason });
            return Results.Ok(dto);
        });

        api.MapDelete("{id:guid}", (Guid id, ClaimsPrincipal principal, Store store, Events events) => Delete(id, principal, store, events));

        api.MapDelete("{id:guid}/avatar", async (Guid id, Store store, Events events) =>
        {
            await FileEndpoints.RemoveUserAvatar(store, events, id);
            return Results.NoContent();
        });
    }

    private static string? Set(Action change, string? reason = null)
    {
        change();
        return reason;
    }

    private static async Task<IResult> Delete(Guid id, ClaimsPrincipal principal, Store store, Events events)
    {
        var at = DateTimeOffset.UtcNow;
        lock (store.Sync)
        {
            var user = store.UserById(id);
            if (user.Id == principal.UserId()) throw new ApiProblem(400, "Нельзя удалить собственную учётную запись.", "self_action");
            (user.IsDeleted, user.DeletedAt, user.IsActive) = (true, at, false);
            store.Sessions.RemoveAll(s => s.UserId == id);
        }
        await events.ToUser(id, "UserDeactivated", new { userId = id, reason = "UserDeleted" });
        await events.ToAll("UserDeleted", new { userId = id, deletedAt = at });
        return Results.NoContent();
    }

    private static bool Matches(User user, string? filter) => filter switch
    {
        "Активные" => !user.IsDeleted && user.IsActive && !user.IsLocked,
        "Отключённые" => !user.IsDeleted && !user.IsActive,
        "Заблокированные" => !user.IsDeleted && user.IsLocked,
        "Удалённые" => user.IsDeleted,
        _ => !user.IsDeleted,
    };

    private static void Apply(User user, string? displayName, string? department, string? position, string? role,
        string? lastName, string? firstName, string? middleName, string? accountType, string? serviceName)
    {
        if (role is not ("User" or "Administrator" or "Auditor")) throw new ApiProblem(400, "Неизвестная роль.", "bad_role");
        var name = displayName?.Trim();
        if (string.IsNullOrEmpty(name))
            name = string.Join(' ', new[] { lastName, firstName, middleName }.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x!.Trim()));
        if (name.Length == 0) throw new ApiProblem(400, "Укажите имя пользователя.", "name_required");
        (user.DisplayName, user.Department, user.Position, user.Role) = (name, department?.Trim(), position?.Trim(), role);
        (user.LastName, user.FirstName, user.MiddleName) = (lastName?.Trim(), firstName?.Trim(), middleName?.Trim());
        (user.AccountType, user.ServiceName) = (string.IsNullOrWhiteSpace(accountType) ? "Person" : accountType, serviceName?.Trim());
    }
}
