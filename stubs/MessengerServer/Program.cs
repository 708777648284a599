// Stand-in for the chat server the desktop client talks to (the real one cannot be had here):
// ASP.NET Core minimal API plus the SignalR hub at hubs/chat, all data in memory. It does the work
// the client expects of each endpoint and hub method.
// The first administrator comes from settings: --Admin:Login=... --Admin:Password=...
// (or the environment variables Admin__Login and Admin__Password).
MessengerServer.ServerApp.Build(args).Run();
