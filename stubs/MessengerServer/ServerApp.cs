// Part of the stand-in for the chat server, which cannot be had here.
using System.Security.Claims;
using System.Text.Encodings.Web;
using Messenger.Desktop.Contracts;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Options;

namespace MessengerServer;

public static class ServerApp
{
    public const string Scheme = "Token";

    /// <summary>Builds the server; the caller runs it (Program) or starts it in-process (tests).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddSingleton<Store>();
        builder.Services.AddSingleton<Events>();
        builder.Services.AddHttpClient("LinkPreview", client => client.Timeout = TimeSpan.FromSeconds(10));
        builder.Services.AddAuthentication(Scheme).AddScheme<AuthenticationSchemeOptions, TokenAuthenticationHandler>(Scheme, null);
        builder.Services.AddAuthorization();
        builder.Services.AddSignalR();
        // Attachments may be up to 100 MiB (FileEndpoints checks it), above the default body limits.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Limits.MaxRequestBodySize = null);
        builder.Services.Configure<FormOptions>(form => form.MultipartBodyLengthLimit = long.MaxValue);
        var app = builder.Build();
        SeedAdministrator(app);

        app.Use(async (context, next) =>
        {
            try { await next(); }
            catch (ApiProblem problem) when (!context.Response.HasStarted)
            {
                context.Response.StatusCode = problem.Status;
                await context.Response.WriteAsJsonAsync(new ApiError(context.TraceIdentifier, problem.Code, problem.Message, new Dictionary<string, string[]>()));
            }
        });
        app.UseAuthentication();
        app.UseAuthorization();
        app.MapGet("health/ready", () => Results.Ok(new { status = "ready" }));
        AuthEndpoints.Map(app);
        ChatEndpoints.Map(app);
        MessageEndpoints.Map(app);
        FileEndpoints.Map(app);
        AdminEndpoints.Map(app);
        CallEndpoints.Map(app);
        app.MapHub<ChatHub>("hubs/chat").RequireAuthorization();
        return app;
    }

    public static Guid UserId(this ClaimsPrincipal principal) =>
        Guid.Parse(principal.FindFirstValue(ClaimTypes.NameIdentifier)!);

    private static void SeedAdministrator(WebApplication app)
    {
        var login = app.Configuration["Admin:Login"];
        var password = app.Configuration["Admin:Password"];
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password))
        {
            app.Logger.LogWarning("Администратор не задан: укажите Admin:Login и Admin:Password.");
            return;
        }
        var admin = new User { Login = login.Trim(), DisplayName = app.Configuration["Admin:DisplayName"] ?? "Администратор", Role = "Administrator" };
        admin.Password = password;
        app.Services.GetRequiredService<Store>().Users.Add(admin);
    }
}

/// <summary>
/// Bearer access tokens from the Authorization header, or from ?access_token= on the hub, where a
/// WebSocket cannot carry headers.
/// </summary>
public sealed class TokenAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, Store store)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var header = Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header[7..].Trim()
            : Request.Path.StartsWithSegments("/hubs/chat") ? Request.Query["access_token"].ToString() : "";
        if (token.Length == 0) return Task.FromResult(AuthenticateResult.NoResult());
        lock (store.Sync)
        {
            var session = store.Sessions.FirstOrDefault(s => s.AccessToken == token);
            if (session is null || session.AccessExpiresAt <= DateTimeOffset.UtcNow)
                return Task.FromResult(AuthenticateResult.Fail("expired"));
            var user = store.Users.FirstOrDefault(u => u.Id == session.UserId);
            if (user is null || !user.CanSignIn) return Task.FromResult(AuthenticateResult.Fail("disabled"));
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, user.Id.ToString()), new Claim(ClaimTypes.Role, user.Role)], ServerApp.Scheme);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), ServerApp.Scheme)));
        }
    }

    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.StatusCode = 401;
        await Response.WriteAsJsonAsync(new ApiError(Context.TraceIdentifier, "unauthorized", "Сессия истекла. Войдите повторно.", new Dictionary<string, string[]>()));
    }
}

/// <summary>Sends hub events to every connection of the given users.</summary>
public sealed class Events(IHubContext<ChatHub> hub)
{
    public Task ToUser(Guid userId, string name, object payload) =>
        hub.Clients.User(userId.ToString()).SendAsync(name, payload);

    public Task ToUsers(IEnumerable<Guid> userIds, string name, object payload) =>
        hub.Clients.Users(userIds.Select(id => id.ToString()).ToList()).SendAsync(name, payload);

    public Task ToAll(string name, object payload) => hub.Clients.All.SendAsync(name, payload);

    /// <summary>Payloads with per-user fields are built for each recipient.</summary>
    public Task Each(string name, IEnumerable<(Guid UserId, object Payload)> items) =>
        Task.WhenAll(items.Select(item => ToUser(item.UserId, name, item.Payload)));
}
