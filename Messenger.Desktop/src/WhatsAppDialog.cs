/*
 * Shows a modal message window whose text, confirm label and cancel visibility come from the
 * constructor, with the warning flag recoloring the icon and confirm button. The static helpers
 * set the owner and block on ShowDialog until it closes.
 */
using System.Windows;
using System.Windows.Media;

namespace Messenger.Desktop;

public partial class WhatsAppDialog : Window
{
    public WhatsAppDialog(string title, string message, string confirmText, bool showCancel, bool warning)
    {
        InitializeComponent();
        DialogTitle.Text = title;
        DialogMessage.Text = message;
        ConfirmButton.Content = confirmText;
        // Collapsed rather than Hidden, so the cancel button takes up no layout space.
        CancelButton.Visibility = showCancel ? Visibility.Visible : Visibility.Collapsed;
        if (warning)
        {
            IconCircle.Background = new SolidColorBrush(Color.FromRgb(253, 236, 236));
            IconText.Foreground = new SolidColorBrush(Color.FromRgb(180, 35, 24));
            IconText.Text = "!";
            ConfirmButton.Background = new SolidColorBrush(Color.FromRgb(0, 168, 132));
        }
    }

    /// <summary>
    /// ShowDialog returns a nullable bool, and comparing it to true turns null or false into false.
    /// </summary>
    public static bool Confirm(Window owner, string title, string message, string confirmText) => new WhatsAppDialog(title, message, confirmText, true, false) { Owner = owner }.ShowDialog() == true;
    public static void Warn(Window owner, string title, string message) => new WhatsAppDialog(title, message, "Понятно", false, true) { Owner = owner }.ShowDialog();
    /// <summary>
    /// Setting DialogResult closes the modal window, and ShowDialog then returns true.
    /// </summary>
    private void Confirm_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
