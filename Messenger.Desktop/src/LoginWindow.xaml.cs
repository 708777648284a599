using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Messenger.Desktop.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop;

/// <summary>
/// Sign-in and the forced change of a temporary password. Passwords travel from the boxes to the
/// view model in code, since a PasswordBox does not bind; a successful sign-in opens the main window.
/// </summary>
public partial class LoginWindow : Window
{
    private readonly LoginViewModel _viewModel;
    private readonly IServiceProvider _services;

    public LoginWindow(LoginViewModel viewModel, IServiceProvider services)
    {
        InitializeComponent();
        _viewModel = viewModel;
        _services = services;
        DataContext = viewModel;
        // Focus goes to the first empty field: server address, then login, then password.
        Loaded += async (_, _) =>
        {
            await viewModel.InitializeAsync();
            (string.IsNullOrEmpty(viewModel.ServerUrl) ? (Control)ServerUrlBox : string.IsNullOrEmpty(viewModel.Login) ? LoginBox : PasswordBox).Focus();
        };
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        // The main window is opened through App before this window closes.
        viewModel.SignedIn += (_, _) =>
        {
            ((App)System.Windows.Application.Current).OpenMainWindow(_services.GetRequiredService<MainWindow>());
            Close();
        };
    }

    /// <summary>The view model clears the passwords it is done with; the boxes follow.</summary>
    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Only clearing is copied to the box. Typed text already reaches the view model
            // through PasswordChanged.
            case nameof(LoginViewModel.Password) when _viewModel.Password.Length == 0:
                PasswordBox.Clear();
                break;
            // The current password is copied whatever its value. The inequality check ends the box
            // → view model → box round trip.
            case nameof(LoginViewModel.CurrentPassword) when CurrentPasswordBox.Password != _viewModel.CurrentPassword:
                CurrentPasswordBox.Password = _viewModel.CurrentPassword;
                break;
            case nameof(LoginViewModel.NewPassword) when _viewModel.NewPassword.Length == 0:
                NewPasswordBox.Clear();
                break;
            case nameof(LoginViewModel.ConfirmNewPassword) when _viewModel.ConfirmNewPassword.Length == 0:
                ConfirmPasswordBox.Clear();
                break;
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.Password = PasswordBox.Password;
    private void CurrentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.CurrentPassword = CurrentPasswordBox.Password;
    private void NewPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.NewPassword = NewPasswordBox.Password;
    private void ConfirmPasswordBox_PasswordChanged(object sender, RoutedEventArgs e) => _viewModel.ConfirmNewPassword = ConfirmPasswordBox.Password;
}
