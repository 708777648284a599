namespace Messenger.Desktop;

public partial class App : System.Windows.Application
{
}
