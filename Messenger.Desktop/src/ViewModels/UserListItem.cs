/*
 * Wraps a user record as a bindable list row. Identity and text come from the record, while online
 * state, presence text, avatar and selection are observable fields. Presence changes also refresh
 * StatusText.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Contracts;
using System.Windows.Media.Imaging;

namespace Messenger.Desktop.ViewModels;

public partial class UserListItem : ObservableObject
{
    public UserListItem(UserDto user)
    {
        User = user;
        // Seeds the field directly from PresenceFormatter with false and the last-seen time, so no
        // notification fires.
        presenceText = PresenceFormatter.Format(false, user.LastSeenAt);
    }

    public UserDto User { get; }

    public Guid Id => User.Id;

    public string DisplayName => User.DisplayName;

    public string Department => User.Department;

    public string StatusText => PresenceText;

    [ObservableProperty]
    private bool isOnline;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StatusText))]
    private string presenceText;

    [ObservableProperty]
    private BitmapImage? avatar;

    [ObservableProperty]
    private bool isSelected;
}
