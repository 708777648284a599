/*
 * Registers the desktop client's infrastructure services with dependency injection. Settings,
 * stores, authentication and the realtime connection are singletons, so every consumer shares one
 * instance of each. The REST API and avatar services are typed HTTP clients whose requests pass
 * through AuthHandler, while AuthService gets its own named client without that handler.
 */
using Messenger.Desktop.Application;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop.Infrastructure;

public static class ServiceRegistration
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IServiceCollection AddMessengerInfrastructure(this IServiceCollection services)
    {
        services.AddSingleton<IServerSettings, ServerSettings>();
        services.AddSingleton<ILoginPreferencesStore, LoginPreferencesStore>();
        services.AddSingleton<ISessionStore, ProtectedSessionStore>();
        services.AddSingleton<IChatHistoryStore, ProtectedChatHistoryStore>();
        services.AddHttpClient("Authentication");
        services.AddSingleton<IAuthService>(sp => new AuthService(
            sp.GetRequiredService<IHttpClientFactory>().CreateClient("Authentication"),
            sp.GetRequiredService<IServerSettings>(),
            sp.GetRequiredService<ISessionStore>()));
        services.AddTransient<AuthHandler>();
        services.AddHttpClient<IMessengerApi, MessengerApi>()
            .AddHttpMessageHandler<AuthHandler>();
        services.AddHttpClient<IAvatarService, AvatarService>()
            .AddHttpMessageHandler<AuthHandler>();
        // The update client has no AuthHandler, and its timeout is 15 minutes instead of
        // HttpClient's default of 100 seconds.
        services.AddHttpClient<IUpdateService, UpdateService>(client =>
        {
            client.Timeout = TimeSpan.FromMinutes(15);
        });
        services.AddSingleton<IRealtimeService, RealtimeService>();
        return services;
    }
}
