/*
 * Holds the main view model's bindable state for the admin user list and its notice banner,
 * account settings and password change, own-profile editing, avatar, message loading and call
 * history. Each private field marked ObservableProperty makes the CommunityToolkit source
 * generator add a public property of the same name in PascalCase (for example AdminSearch) to this
 * partial class. That property raises PropertyChanging and PropertyChanged only when the value
 * really changes. Code must set the generated properties rather than the fields, or bound views
 * will not refresh.
 */
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty]
    private bool adminMustChangePassword;

    /// <summary>
    /// String fields start as empty strings rather than null, so text bindings begin blank instead
    /// of null.
    /// </summary>
    [ObservableProperty]
    private string adminSearch = "";

    [ObservableProperty]
    private bool isAdminEditorOpen;

    [ObservableProperty]
    private bool isAdminPasswordResetOpen;

    [ObservableProperty]
    private int adminTotalCount;

    [ObservableProperty]
    private int adminFilteredCount;

    [ObservableProperty]
    private bool isAdminLoading;

    [ObservableProperty]
    private bool isAdminNoticeVisible;

    [ObservableProperty]
    private string adminNoticeText = "";

    [ObservableProperty]
    private string adminNoticeIcon = "";

    [ObservableProperty]
    private string adminNoticeBackground = "";

    [ObservableProperty]
    private string adminNoticeBorder = "";

    [ObservableProperty]
    private string adminNoticeForeground = "";

    /// <summary>
    /// Stays null until an avatar image is assigned, and the generated OwnAvatar property is
    /// nullable as well.
    /// </summary>
    [ObservableProperty]
    private BitmapImage? ownAvatar;

    [ObservableProperty]
    private string settingsCurrentPassword = "";

    [ObservableProperty]
    private string settingsNewPassword = "";

    [ObservableProperty]
    private string settingsConfirmPassword = "";

    [ObservableProperty]
    private string settingsStatus = "";

    [ObservableProperty]
    private string profileLastName = "";

    [ObservableProperty]
    private string profileFirstName = "";

    [ObservableProperty]
    private string profileMiddleName = "";

    [ObservableProperty]
    private string profilePhone = "";

    [ObservableProperty]
    private string profileAbout = "";

    [ObservableProperty]
    private bool profileValidationAttempted;

    [ObservableProperty]
    private bool isEditingOwnProfile;

    [ObservableProperty]
    private bool isAccountSettingsOpen;

    [ObservableProperty]
    private bool isAvatarBusy;

    [ObservableProperty]
    private string adminFilter = "not_blocked";

    [ObservableProperty]
    private bool isUploading;

    [ObservableProperty]
    private bool isLoadingMessages;

    [ObservableProperty]
    private bool isOpeningChat;

    [ObservableProperty]
    private bool isCallsLoading;

    /// <summary>
    /// Nullable, so the generated SelectedCall property can hold the state where no call history
    /// item is chosen.
    /// </summary>
    [ObservableProperty]
    private CallHistoryItem? selectedCall;

    [ObservableProperty]
    private string callSearch = "";

    [ObservableProperty]
    private string callFilter = "all";
}
