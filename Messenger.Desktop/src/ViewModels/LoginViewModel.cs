/*
 * Runs the login screen through three commands: saving and checking the server address, signing
 * in, and changing a temporary password. Each command goes through RunAsync, which sets IsBusy,
 * turns any exception into Status text and ignores new runs while one is active. Sign-in saves the
 * address, authenticates, stores the remember-me choice and clears Password. If the server demands
 * a password change, the entered password is kept as CurrentPassword and the change form is shown;
 * otherwise the realtime service is started and SignedIn is raised. The generated change hooks
 * refresh SignInCommand and the derived availability and password-rule properties on every edit.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop.ViewModels;

/// <summary>
/// The start screen: server address, change of a temporary password, or sign-in.
/// </summary>
public partial class LoginViewModel : ObservableObject
{
    private readonly IServerSettings settings;
    private readonly ILoginPreferencesStore preferences;
    private readonly IMessengerApi api;
    private readonly IAuthService auth;
    /// <summary>
    /// Used only to resolve IRealtimeService after a sign-in that needs no password change.
    /// </summary>
    private readonly IServiceProvider services;

    [ObservableProperty]
    private string serverUrl;

    [ObservableProperty]
    private string login;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    private string currentPassword;

    [ObservableProperty]
    private string newPassword;

    [ObservableProperty]
    private string confirmNewPassword;

    [ObservableProperty]
    private string status;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool mustChangePassword;

    [ObservableProperty]
    private bool rememberLogin;

    public LoginViewModel(
        IServerSettings settings,
        ILoginPreferencesStore preferences,
        IMessengerApi api,
        IAuthService auth,
        IServiceProvider services)
    {
        this.settings = settings;
        this.preferences = preferences;
        this.api = api;
        this.auth = auth;
        this.services = services;
        // An unconfigured server leaves the field empty, and CanSignIn then keeps sign-in
        // disabled.
        this.serverUrl = this.settings.IsConfigured ? ToDisplayAddress(this.settings.Current) : string.Empty;
        this.login = string.Empty;
        this.password = string.Empty;
        this.currentPassword = string.Empty;
        this.newPassword = string.Empty;
        this.confirmNewPassword = string.Empty;
        this.status = string.Empty;
        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        this.VersionText = "Qorgan " + (version?.ToString(3) ?? "1.0.0");
    }

    /// <summary>The app's name and version for the login screen.</summary>
    public string VersionText { get; }

    public event EventHandler? SignedIn;

    /// <summary>Loads the saved login and the remember-me choice.</summary>
    public async Task InitializeAsync()
    {
        var loginPreferences = await this.preferences.LoadAsync();
        // RememberLogin is set first, so a saved login is applied only when the stored choice was
        // on; otherwise Login stays empty.
        this.RememberLogin = loginPreferences.RememberLogin;

        if (this.RememberLogin)
        {
            this.Login = loginPreferences.Login;
        }
    }

    /// <summary>
    /// IncludeCancelCommand adds a cancel command whose token reaches both SaveAsync and
    /// CheckConnectionAsync.
    /// </summary>
    [RelayCommand(IncludeCancelCommand = true)]
    private async Task CheckAsync(CancellationToken ct) => await this.RunAsync(async () =>
    {
        await this.settings.SaveAsync(this.ServerUrl, ct);
        // Replaces the typed text with the display form of the address that settings now holds.
        this.ServerUrl = ToDisplayAddress(this.settings.Current);

        var check = await this.api.CheckConnectionAsync(ct);
        this.Status = check.Message;
    });

    /// <summary>
    /// Password uses IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password of spaces still
    /// counts; settings must already be configured, for example after a check.
    /// </summary>
    private bool CanSignIn() =>
        !this.IsBusy &&
        this.settings.IsConfigured &&
        !string.IsNullOrWhiteSpace(this.ServerUrl) &&
        !string.IsNullOrWhiteSpace(this.Login) &&
        !string.IsNullOrEmpty(this.Password);

    /// <summary>Whether sign-in is available, for the button's binding and the hint.</summary>
    public bool IsSignInAvailable => this.CanSignIn();

    [RelayCommand(IncludeCancelCommand = true, CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync(CancellationToken ct) => await this.RunAsync(async () =>
    {
        // Saves the typed address before authenticating, as CheckAsync does.
        await this.settings.SaveAsync(this.ServerUrl, ct);

        // The trimmed login goes to both the auth call and the stored preference, while the
        // password is sent exactly as typed.
        var normalizedLogin = this.Login.Trim();
        var enteredPassword = this.Password;

        var result = await this.auth.LoginAsync(normalizedLogin, enteredPassword, ct);

        // Preferences are saved before the password-change branch, so the remember-me choice
        // persists even when a change is still required; with remember-me off, an empty login is
        // stored.
        await this.preferences.SaveAsync(
            new LoginPreferences(this.RememberLogin, this.RememberLogin ? normalizedLogin : string.Empty),
            ct);

        // Runs only after LoginAsync returns; if it throws, RunAsync skips the rest and the
        // password stays in the field.
        this.Password = string.Empty;

        if (result.MustChangePassword)
        {
            // Becomes the temporary password that ChangePasswordAsync sends as the current one and
            // that NewPasswordDiffersFromTemporary compares against.
            this.CurrentPassword = enteredPassword;
            this.MustChangePassword = true;
            this.Status = string.Empty;
            return;
        }

        // If StartAsync throws, RunAsync shows its message and SignedIn is not raised.
        var realtime = this.services.GetRequiredService<IRealtimeService>();
        await realtime.StartAsync(ct);
        this.SignedIn?.Invoke(this, EventArgs.Empty);
    });

    /// <summary>
    /// Has no CanExecute and no cancellation; the checks in the body repeat the CanChangePassword
    /// rules and report the first failing rule through Status.
    /// </summary>
    [RelayCommand]
    private async Task ChangePasswordAsync() => await this.RunAsync(async () =>
    {
        // CurrentPassword is set only by a sign-in that required a change and is cleared after
        // success, so an empty value means no such sign-in came first.
        if (string.IsNullOrEmpty(this.CurrentPassword))
        {
            throw new ArgumentException("Временный пароль отсутствует. Выполните вход повторно.");
        }

        ValidatePassword(this.NewPassword, this.Login);

        if (this.NewPassword != this.ConfirmNewPassword)
        {
            throw new ArgumentException("Новые пароли не совпадают.");
        }

        if (this.CurrentPassword == this.NewPassword)
        {
            throw new ArgumentException("Новый пароль должен отличаться от временного.");
        }

        await this.auth.ChangePasswordAsync(this.CurrentPassword, this.NewPassword);
        this.MustChangePassword = false;
        this.Status = "Пароль изменён. Войдите повторно.";
        // Clearing CurrentPassword means the user has to sign in again with the new password
        // before any further change.
        this.CurrentPassword = this.NewPassword = this.ConfirmNewPassword = string.Empty;
    });

    /// <summary>
    /// The IsBusy check guards against reentry: a call made while another runs returns at once
    /// without running its action. Every exception, cancellation included, ends up as Status text.
    /// </summary>
    private async Task RunAsync(Func<Task> action)
    {
        if (this.IsBusy)
        {
            return;
        }

        this.IsBusy = true;

        try
        {
            await action();
        }
        catch (Exception ex)
        {
            this.Status = ex.Message;
        }
        finally
        {
            this.IsBusy = false;
        }
    }

    /// <summary>Refreshes the hints on the new password's rules.</summary>
    private void NotifyNewPasswordState()
    {
        OnPropertyChanged(nameof(NewPasswordHasMinLength));
        OnPropertyChanged(nameof(NewPasswordHasUppercase));
        OnPropertyChanged(nameof(NewPasswordHasLowercase));
        OnPropertyChanged(nameof(NewPasswordHasDigit));
        OnPropertyChanged(nameof(NewPasswordHasSpecial));
        OnPropertyChanged(nameof(NewPasswordsMatch));
        OnPropertyChanged(nameof(NewPasswordDiffersFromTemporary));
        OnPropertyChanged(nameof(CanChangePassword));
    }

    /// <summary>Whether the change-password button is available.</summary>
    public bool CanChangePassword =>
        !this.IsBusy &&
        this.NewPasswordHasMinLength &&
        this.NewPasswordHasUppercase &&
        this.NewPasswordHasLowercase &&
        this.NewPasswordHasDigit &&
        this.NewPasswordHasSpecial &&
        this.NewPasswordsMatch &&
        this.NewPasswordDiffersFromTemporary;

    /// <summary>Whether the new password has the minimum length.</summary>
    public bool NewPasswordHasMinLength => this.NewPassword.Length >= 10;

    /// <summary>Whether the new password has an uppercase letter.</summary>
    public bool NewPasswordHasUppercase => this.NewPassword.Any(char.IsUpper);

    /// <summary>Whether the new password has a lowercase letter.</summary>
    public bool NewPasswordHasLowercase => this.NewPassword.Any(char.IsLower);

    /// <summary>Whether the new password has a digit.</summary>
    public bool NewPasswordHasDigit => this.NewPassword.Any(char.IsDigit);

    /// <summary>Whether the new password has a special character.</summary>
    public bool NewPasswordHasSpecial => this.NewPassword.Any(ch => !char.IsLetterOrDigit(ch));

    /// <summary>Whether the new password and its confirmation match.</summary>
    public bool NewPasswordsMatch =>
        this.NewPassword.Length > 0 && this.NewPassword == this.ConfirmNewPassword;

    /// <summary>Whether the new password differs from the temporary one.</summary>
    public bool NewPasswordDiffersFromTemporary =>
        this.NewPassword.Length > 0 && this.NewPassword != this.CurrentPassword;

    /// <summary>
    /// ServerUrl, Login and Password all feed CanSignIn, so each change queries the command again
    /// and refreshes the IsSignInAvailable binding.
    /// </summary>
    partial void OnServerUrlChanged(string value)
    {
        this.SignInCommand.NotifyCanExecuteChanged();
        this.OnPropertyChanged(nameof(this.IsSignInAvailable));
    }

    partial void OnLoginChanged(string value)
    {
        this.SignInCommand.NotifyCanExecuteChanged();
        this.OnPropertyChanged(nameof(this.IsSignInAvailable));
    }

    partial void OnPasswordChanged(string value)
    {
        this.SignInCommand.NotifyCanExecuteChanged();
        this.OnPropertyChanged(nameof(this.IsSignInAvailable));
    }

    partial void OnCurrentPasswordChanged(string value) => this.NotifyNewPasswordState();

    partial void OnNewPasswordChanged(string value) => this.NotifyNewPasswordState();

    partial void OnConfirmNewPasswordChanged(string value) => this.NotifyNewPasswordState();

    /// <summary>
    /// IsBusy is part of both CanSignIn and CanChangePassword, so RunAsync's toggling enables and
    /// disables both buttons.
    /// </summary>
    partial void OnIsBusyChanged(bool value)
    {
        this.SignInCommand.NotifyCanExecuteChanged();
        this.OnPropertyChanged(nameof(this.IsSignInAvailable));
        this.OnPropertyChanged(nameof(this.CanChangePassword));
    }

    /// <summary>
    /// The server address as the UI shows it: an http:// prefix is dropped, other schemes are
    /// kept.
    /// </summary>
    private static string ToDisplayAddress(Uri address)
    {
        // Authority keeps the scheme, host and port and drops path and query: an http address with
        // port 8080 and path /api becomes host:8080 after the slice, while an https address keeps
        // its scheme.
        var text = address.GetLeftPart(UriPartial.Authority);

        return address.Scheme == Uri.UriSchemeHttp
            ? text["http://".Length..]
            : text;
    }

    /// <summary>
    /// Repeats the NewPasswordHas rules and adds one they lack: the login must not appear in the
    /// password, ignoring case, so login user rejects Xuser#99abc.
    /// </summary>
    private static void ValidatePassword(string password, string login)
    {
        // A space or any other non-letter, non-digit character satisfies the special-character
        // rule.
        if (password.Length < 10 ||
            !password.Any(char.IsUpper) ||
            !password.Any(char.IsLower) ||
            !password.Any(char.IsDigit) ||
            !password.Any(ch => !char.IsLetterOrDigit(ch)))
        {
            throw new ArgumentException(
                "Пароль должен содержать минимум 10 символов, большую и маленькую буквы, цифру и специальный символ.");
        }

        // A blank login skips the check, because every string contains the empty string.
        if (!string.IsNullOrWhiteSpace(login) &&
            password.Contains(login, StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException("Пароль не должен содержать логин.");
        }
    }
}
