/*
 * Starts one in-process messenger server on a loopback port per test collection and builds desktop
 * clients against it. ServerFixture configures the server with admin credentials and an updates
 * folder, starts it and reads back the address it actually bound. NewUserAsync signs in as admin,
 * creates a user with a unique login, then signs that user in on a client of its own. TestClient
 * wires the app's infrastructure services with folder- and memory-backed stores and queues every
 * realtime event so that NextAsync can wait for one. Passing an earlier client's folder and
 * session store to a new TestClient acts as a restart.
 */
using System.Collections.Concurrent;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;
using MessengerServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop.Tests;

/// <summary>The stand-in server, started once in the test process on a free loopback port.</summary>
public sealed class ServerFixture : IAsyncLifetime
{
    /// <summary>
    /// InitializeAsync passes the admin credentials to the server as configuration, and AdminAsync
    /// reuses them; every user that NewUserAsync creates gets UserPassword.
    /// </summary>
    public const string AdminLogin = "root";
    public const string AdminPassword = "Root#Start2026";
    public const string UserPassword = "Secret#Pass2026";
    public WebApplication App { get; private set; } = null!;
    public string Url { get; private set; } = "";
    /// <summary>
    /// A fresh temporary folder made when the fixture is constructed, then handed to the server as
    /// Updates:Folder.
    /// </summary>
    public string UpdatesFolder { get; } = Directory.CreateTempSubdirectory("updates").FullName;

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system pick a free port, so the real address is known only
        // after the server starts.
        App = ServerApp.Build([
            "--urls=http://127.0.0.1:0", $"--Admin:Login={AdminLogin}", $"--Admin:Password={AdminPassword}",
            $"--Updates:Folder={UpdatesFolder}", "--Conference:Url=ws://localhost:7880", "--Conference:ApiSecret=test-secret"]);
        await App.StartAsync();
        Url = App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First() + "/";
    }

    public async Task DisposeAsync() => await App.DisposeAsync();

    public Store Store => App.Services.GetRequiredService<Store>();

    public Task<TestClient> AdminAsync() => TestClient.SignInAsync(Url, AdminLogin, AdminPassword);

    /// <summary>A new user made through the admin API, signed in on a client of its own.</summary>
    public async Task<TestClient> NewUserAsync(string name, bool connect = true)
    {
        // The admin client is disposed when the method returns, so only the new user's client
        // stays alive.
        await using var admin = await AdminAsync();
        // For example "Anna" becomes "anna" plus the first eight hex digits of a GUID, such as
        // "anna3f9c1a2b", so tests that reuse a name do not collide.
        var login = name.ToLowerInvariant() + Guid.NewGuid().ToString("N")[..8];
        await admin.Api.CreateUserAsync(new CreateUserRequest(login, UserPassword, name + " Тестов", "Отдел", "Инженер", "User", MustChangePassword: false));
        var client = await TestClient.SignInAsync(Url, login, UserPassword);
        // With connect false, realtime stays stopped and the test can start it itself.
        if (connect) await client.Realtime.StartAsync();
        return client;
    }
}

/// <summary>
/// Test classes marked with the "server" collection share a single ServerFixture instance.
/// </summary>
[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture>;

/// <summary>One desktop client: its services built by AddMessengerInfrastructure, as the app does.</summary>
public sealed class TestClient : IAsyncDisposable
{
    private readonly ServiceProvider _services;
    private readonly ConcurrentQueue<object> _events = new();
    /// <summary>
    /// Its count matches the number of queued events, so NextAsync can wait without polling.
    /// </summary>
    private readonly SemaphoreSlim _arrived = new(0);

    /// <summary>Given the folder and session store of an earlier client, this is that client after a restart.</summary>
    public TestClient(string url, string? root = null, ISessionStore? sessions = null)
    {
        Root = root ?? Directory.CreateTempSubdirectory("client").FullName;
        var services = new ServiceCollection();
        services.AddMessengerInfrastructure();
        // DPAPI and the per-user folder exist only on Windows; these take the stores' place.
        services.AddSingleton<IServerSettings>(new ServerSettings(Root));
        services.AddSingleton<ILoginPreferencesStore>(new LoginPreferencesStore(Root));
        // A shared session store lets this client load the session that an earlier client saved.
        services.AddSingleton(sessions ?? new MemorySessionStore());
        _services = services.BuildServiceProvider();
        // Constructors cannot await, so the server URL is saved synchronously before any API call
        // needs it.
        Settings.SaveAsync(url).GetAwaiter().GetResult();
        // The event is enqueued before the release, so a woken waiter finds an item to dequeue.
        Realtime.EventReceived += (_, value) => { _events.Enqueue(value); _arrived.Release(); };
    }

    public string Root { get; }
    public IServerSettings Settings => _services.GetRequiredService<IServerSettings>();
    public ISessionStore Sessions => _services.GetRequiredService<ISessionStore>();
    public ILoginPreferencesStore Preferences => _services.GetRequiredService<ILoginPreferencesStore>();
    public IMessengerApi Api => _services.GetRequiredService<IMessengerApi>();
    public IAuthService Auth => _services.GetRequiredService<IAuthService>();
    public IRealtimeService Realtime => _services.GetRequiredService<IRealtimeService>();
    public IAvatarService Avatars => _services.GetRequiredService<IAvatarService>();
    public IUpdateService Updates => _services.GetRequiredService<IUpdateService>();
    /// <summary>
    /// This requires a signed-in client.
    /// </summary>
    public Guid Id => Auth.CurrentUser!.Id;

    public static async Task<TestClient> SignInAsync(string url, string login, string password)
    {
        var client = new TestClient(url);
        await client.Auth.LoginAsync(login, password);
        return client;
    }

    /// <summary>Waits for the first realtime event of type T that matches; earlier others are skipped.</summary>
    public async Task<T> NextAsync<T>(Func<T, bool>? match = null, int seconds = 10)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(seconds));
        while (true)
        {
            // One timeout covers the whole wait, not each event, and an OperationCanceledException
            // is thrown when it runs out.
            await _arrived.WaitAsync(timeout.Token);
            // Events that do not match are dequeued and dropped, so later NextAsync calls will not
            // see them.
            if (_events.TryDequeue(out var value) && value is T typed && (match?.Invoke(typed) ?? true)) return typed;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Realtime is stopped before its provider is disposed.
        await Realtime.StopAsync();
        await _services.DisposeAsync();
    }
}

public sealed class MemorySessionStore : ISessionStore
{
    /// <summary>
    /// Holds one snapshot only for the lifetime of the instance. Saving replaces it and clearing
    /// sets it to null.
    /// </summary>
    private SessionSnapshot? _session;
    public Task<SessionSnapshot?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_session);
    public Task SaveAsync(SessionSnapshot session, CancellationToken cancellationToken = default) { _session = session; return Task.CompletedTask; }
    public Task ClearAsync(CancellationToken cancellationToken = default) { _session = null; return Task.CompletedTask; }
}
