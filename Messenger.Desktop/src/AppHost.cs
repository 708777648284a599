/*
 * Starts the desktop client. It takes a named mutex to learn whether it is the first copy running,
 * sets up rolling file logging, and builds a generic host whose container supplies the stores,
 * services, view models and windows. It then tries to restore a remembered session before choosing
 * between the main window and the login window. Extra copies get their login preference, session
 * and chat history stores rooted in a per-process temp folder. The main window hides to a tray
 * icon on close unless an exit was requested, and one update check runs after the first window
 * renders.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Serilog;

namespace Messenger.Desktop;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Null until OnStartup builds it, so every method that resolves services checks it first.
    /// </summary>
    private Microsoft.Extensions.Hosting.IHost? _host;
    /// <summary>
    /// Held only by the first copy; an extra copy disposes it and sets it to null at once, so
    /// OnExit has nothing to release for that copy.
    /// </summary>
    private System.Threading.Mutex? _primaryInstanceMutex;
    /// <summary>
    /// Non-null marks an extra copy: it redirects three stores to this folder, and OnExit deletes
    /// the folder.
    /// </summary>
    private string? _testInstanceRoot;
    private System.Windows.Forms.NotifyIcon? _trayIcon;
    /// <summary>
    /// Set on every shutdown path before windows close, so MainWindow_Closing lets the window close
    /// instead of hiding it to the tray.
    /// </summary>
    private bool _exitRequested;
    /// <summary>
    /// Holds 0 or 1 and is flipped with Interlocked.Exchange, so only the first ScheduleUpdateCheck
    /// call hooks a check.
    /// </summary>
    private int _updateCheckStarted;

    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        // The out flag is true only when this call created the mutex, so a second launch in the
        // same session sees false and becomes an extra copy.
        _primaryInstanceMutex = new System.Threading.Mutex(true, @"Local\Ralnerel.Desktop.SingleInstance", out var isPrimaryInstance);
        if (!isPrimaryInstance)
        {
            _primaryInstanceMutex.Dispose();
            _primaryInstanceMutex = null;
            // Keyed by process id so concurrent extra copies never share a folder, e.g.
            // %TEMP%\Ralnerel\TestInstances\4812.
            _testInstanceRoot = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "Ralnerel", "TestInstances", System.Environment.ProcessId.ToString());
            System.IO.Directory.CreateDirectory(_testInstanceRoot);
        }

        base.OnStartup(e);
        // Registered early because exceptions escaping this async void method after an await are
        // raised on the dispatcher and reach this handler.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        System.IO.Directory.CreateDirectory(Infrastructure.AppPaths.Logs);
        // Serilog inserts the date into the file name and starts a new file each day or at 10 ×
        // 1024 × 1024 = 10,485,760 bytes, keeping the 14 newest files.
        Log.Logger = new Serilog.LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(System.IO.Path.Combine(Infrastructure.AppPaths.Logs, "client-.log"),
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                fileSizeLimitBytes: 10 * 1024 * 1024,
                rollingInterval: Serilog.RollingInterval.Day,
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: 14)
            .CreateLogger();
        _host = Microsoft.Extensions.Hosting.Host.CreateDefaultBuilder()
            .UseSerilog()
            .ConfigureServices(services =>
            {
                // Default registrations come first; the AddSingleton calls below for the same
                // interfaces are registered later, so they are the ones resolved.
                Infrastructure.ServiceRegistration.AddMessengerInfrastructure(services);
                if (_testInstanceRoot is not null)
                {
                    services.AddSingleton<Application.ILoginPreferencesStore>(
                        new Infrastructure.LoginPreferencesStore(_testInstanceRoot));
                    services.AddSingleton<Application.ISessionStore>(
                        new Infrastructure.ProtectedSessionStore(_testInstanceRoot));
                    services.AddSingleton<Application.IChatHistoryStore>(
                        new Infrastructure.ProtectedChatHistoryStore(_testInstanceRoot));
                }
                services.AddSingleton<Application.IUserNotificationService, PopupNotificationService>();
                services.AddSingleton<Application.IAvatarFilePicker, AvatarFilePicker>();
                services.AddSingleton<Application.IConfirmationService, ConfirmationService>();
                services.AddTransient<ViewModels.LoginViewModel>();
                services.AddTransient<ViewModels.MainViewModel>();
                services.AddTransient<LoginWindow>();
                services.AddTransient<MainWindow>();
            })
            .Build();

        // The host must be started before services are resolved and used.
        await _host.StartAsync();
        var serverSettings = _host.Services.GetRequiredService<Application.IServerSettings>();
        await serverSettings.LoadAsync();
        var loginPreferences = await _host.Services.GetRequiredService<Application.ILoginPreferencesStore>().LoadAsync();
        // Automatic restore is tried only when a server is configured and the user chose to
        // remember the login; otherwise startup goes straight to the login window.
        if (serverSettings.IsConfigured && loginPreferences.RememberLogin)
        {
            try
            {
                var authService = _host.Services.GetRequiredService<Application.IAuthService>();
                var restored = await authService.RestoreAsync();
                if (restored)
                {
                    // Chats are fetched and real-time started before the window shows; if either
                    // throws, the catch below logs it and startup falls through to the login
                    // window.
                    await _host.Services.GetRequiredService<Application.IMessengerApi>().GetChatsAsync();
                    await _host.Services.GetRequiredService<Application.IRealtimeService>().StartAsync();
                    ShowMainWindow();
                    Log.Information("Сессия пользователя {User} восстановлена", authService.CurrentUser?.Login);
                    // Returning here skips both the login window and the startup log line.
                    return;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось восстановить сохранённую сессию");
                // Only a 401 or 403 clears the stored session; other failures, such as network
                // errors, keep it so a later start can try again.
                if (ex is Infrastructure.ApiException { Status: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden })
                {
                    await _host.Services.GetRequiredService<Application.ISessionStore>().ClearAsync();
                }
            }
        }

        // The message appears whenever remembering was on, which covers a failed restore as well
        // as an unconfigured server.
        ShowLoginWindow(loginPreferences.RememberLogin ? "Автоматический вход недоступен. Войдите повторно." : null);
        Log.Information("Клиент запущен. Сервер {Server}", serverSettings.IsConfigured ? serverSettings.Current : null);
    }

    private void ShowLoginWindow(string? status)
    {
        if (_host is null) return;
        var login = _host.Services.GetRequiredService<LoginWindow>();
        // The status is applied only when there is text and the window's DataContext is a
        // LoginViewModel.
        if (!string.IsNullOrWhiteSpace(status) && login.DataContext is ViewModels.LoginViewModel vm)
        {
            vm.Status = status;
        }
        MainWindow = login;
        ScheduleUpdateCheck(login);
        login.Show();
    }

    private void ShowMainWindow()
    {
        if (_host is null) return;
        var main = _host.Services.GetRequiredService<MainWindow>();
        OpenMainWindow(main);
    }

    /// <summary>
    /// Public so a caller already holding a built MainWindow can go through the same setup as
    /// ShowMainWindow.
    /// </summary>
    public void OpenMainWindow(MainWindow main)
    {
        MainWindow = main;
        System.EventHandler? onContentRendered = null;
        // The handler unhooks itself first, so initialization and history sync run once, after the
        // first render; history sync starts only after InitializeAsync completes.
        onContentRendered = async (_, _) =>
        {
            main.ContentRendered -= onContentRendered;
            var vm = (ViewModels.MainViewModel)main.DataContext;
            await vm.InitializeAsync();
            vm.StartHistorySynchronization();
        };
        main.ContentRendered += onContentRendered;
        main.Closing += MainWindow_Closing;
        // The tray icon is created only here, and only the main window's Closing is hooked, so
        // closing the login window never hides to the tray.
        EnsureTrayIcon();
        ScheduleUpdateCheck(main);
        main.Show();
    }

    private void ScheduleUpdateCheck(System.Windows.Window owner)
    {
        // Exchange returns the previous value: the first caller sees 0 and continues, later
        // callers see 1 and return, so at most one check runs per process although both windows
        // call this.
        if (System.Threading.Interlocked.Exchange(ref _updateCheckStarted, 1) != 0)
        {
            return;
        }

        System.EventHandler? onContentRendered = null;
        // Deferred to the first render so the dialog has a shown owner; the handler removes itself
        // so it cannot run twice.
        onContentRendered = async (_, _) =>
        {
            owner.ContentRendered -= onContentRendered;
            try
            {
                if (_host is null) return;
                var updateService = _host.Services.GetRequiredService<Application.IUpdateService>();
                var release = await updateService.CheckAsync();
                if (release is null) return;

                // The update counts as mandatory when the release says so or when
                // ReleaseVersion.Compare of the installed version against a non-blank minimum
                // version is below zero.
                var mandatory = release.Mandatory ||
                    (!string.IsNullOrWhiteSpace(release.MinimumVersion)
                     && Application.ReleaseVersion.Compare(updateService.InstalledVersion, release.MinimumVersion) < 0);
                var notes = string.IsNullOrWhiteSpace(release.ReleaseNotes) ? "" : "\n\nЧто нового:\n" + release.ReleaseNotes.Trim();
                var prompt = mandatory
                    ? "Для продолжения работы рекомендуется обязательное обновление до версии " + release.Version + "." + notes
                    : "Доступна новая версия Qorgan " + release.Version + "." + notes;
                // Declining just returns; the prompt does not come back because
                // _updateCheckStarted stays set.
                if (!WhatsAppDialog.Confirm(owner, "Обновление Qorgan", prompt, "Обновить")) return;

                // The wait cursor covers the download, and the finally resets it even when the
                // download or launch throws.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                try
                {
                    var packagePath = await updateService.DownloadAsync(release);
                    updateService.LaunchInstaller(packagePath);
                    // Set before Shutdown so the main window's Closing handler lets it close
                    // instead of hiding it.
                    _exitRequested = true;
                    Shutdown();
                }
                finally
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось проверить или установить обновление");
                // The warning is shown only while the owner is visible, for example not hidden to
                // the tray.
                if (owner.IsVisible)
                {
                    WhatsAppDialog.Warn(owner, "Обновление Qorgan", $"Не удалось установить обновление: {ex.Message}");
                }
            }
        };
        owner.ContentRendered += onContentRendered;
    }

    private void MainWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing proceeds normally when an exit was requested, when the sender is not a Window,
        // or when it is a MainWindow with AllowCloseWithoutTray set.
        if (_exitRequested || sender is not System.Windows.Window window ||
            sender is MainWindow { AllowCloseWithoutTray: true })
        {
            return;
        }

        // Cancelling and hiding keeps the process running; the balloon tip is shown for 1500 ms.
        e.Cancel = true;
        window.Hide();
        _trayIcon?.ShowBalloonTip(
            1500,
            "Qorgan",
            "Приложение продолжает работать и получать уведомления.",
            System.Windows.Forms.ToolTipIcon.Info);
    }

    private void EnsureTrayIcon()
    {
        // One icon per process; ExitFromTray and OnExit dispose it and reset the field.
        if (_trayIcon is not null) return;
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("Открыть Qorgan", null, (_, _) => ShowFromTray());
        menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        menu.Items.Add("Выйти", null, (_, _) => ExitFromTray());
        _trayIcon = new System.Windows.Forms.NotifyIcon
        {
            Text = "Qorgan",
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Environment.ProcessPath!)!,
            Visible = true,
            ContextMenuStrip = menu
        };
        _trayIcon.DoubleClick += (_, _) => ShowFromTray();
    }

    private void ShowFromTray()
    {
        if (MainWindow is null) return;
        MainWindow.Show();
        if (MainWindow.WindowState == System.Windows.WindowState.Minimized)
        {
            MainWindow.WindowState = System.Windows.WindowState.Normal;
        }

        MainWindow.Activate();
        // Setting Topmost and clearing it again lifts the window above other applications without
        // pinning it there.
        MainWindow.Topmost = true;
        MainWindow.Topmost = false;
    }

    private void ExitFromTray()
    {
        // The flag comes first so the Close call below is not turned into a hide; disposing the
        // icon removes it from the notification area.
        _exitRequested = true;
        _trayIcon?.Dispose();
        _trayIcon = null;
        MainWindow?.Close();
        Shutdown();
    }

    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        _exitRequested = true;
        _trayIcon?.Dispose();
        _trayIcon = null;
        if (_host is not null)
        {
            // Exit waits for each step below; they run off the UI thread, so blocking it here
            // cannot deadlock their awaits.
            try
            {
                // When the user did not choose to remember the login, the stored session is
                // cleared here, so the next start asks for login; a failure is logged and does not
                // stop the rest of shutdown.
                var loginPreferences = Task.Run(() => _host.Services.GetRequiredService<Application.ILoginPreferencesStore>().LoadAsync()).GetAwaiter().GetResult();
                if (!loginPreferences.RememberLogin)
                {
                    Task.Run(() => _host.Services.GetRequiredService<Application.ISessionStore>().ClearAsync()).GetAwaiter().GetResult();
                }
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Не удалось очистить локальную сессию");
            }

            // The host is stopped before it is disposed so its hosted services can finish.
            Task.Run(() => _host.StopAsync()).GetAwaiter().GetResult();
            _host.Dispose();
        }
        // Flushed after the host stops so the host's own shutdown log lines are written.
        Log.CloseAndFlush();
        try
        {
            // ReleaseMutex throws ApplicationException when the calling thread does not own the
            // mutex; that case is ignored.
            _primaryInstanceMutex?.ReleaseMutex();
        }
        catch (ApplicationException)
        {
        }
        _primaryInstanceMutex?.Dispose();
        if (_testInstanceRoot is not null)
        {
            // Removal is best effort: on an IO or access error the folder is left behind.
            try { System.IO.Directory.Delete(_testInstanceRoot, recursive: true); }
            catch (System.IO.IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        base.OnExit(e);
    }

    /// <summary>
    /// Every unhandled dispatcher exception is logged and shown in a message box, and marking it
    /// handled keeps the application running instead of terminating.
    /// </summary>
    private static void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log.Error(e.Exception, "Необработанная ошибка UI");
        System.Windows.MessageBox.Show("Операция завершилась с ошибкой: " + e.Exception.Message, "Qorgan",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        e.Handled = true;
    }
}
