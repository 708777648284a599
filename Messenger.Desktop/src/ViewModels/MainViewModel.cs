/*
 * Holds the state of the main messenger view model. Fields marked [ObservableProperty] become
 * generated public properties that raise change notifications for data binding. Private
 * dictionaries and sets, mostly keyed by Guid, hold history bookkeeping, caches and typing
 * timeouts. Readonly collections, locks and token sources are created once together with the
 * instance. Nullable token sources and timers start as null, and the service fields have no
 * initializer.
 */
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// This readonly token source is created with the instance and can never be replaced. The
    /// nullable _historyConnection below can be swapped for a new source.
    /// </summary>
    private readonly CancellationTokenSource _historyLifetime = new();
    private CancellationTokenSource? _historyConnection;
    /// <summary>
    /// Each Guid key maps to at most one Task. Calling Add with an existing key throws
    /// ArgumentException, while assigning through the indexer replaces the stored task.
    /// </summary>
    private readonly Dictionary<Guid, Task> _historySyncs = new();
    private readonly Dictionary<Guid, Task> _historyReads = new();
    private readonly Dictionary<Guid, long> _historyEpochs = new();
    private readonly Dictionary<Guid, List<HistoryJournal>> _historyJournals = new();
    /// <summary>
    /// A HashSet ignores duplicates: Add returns false for an id already present, so a repeated add
    /// leaves a single entry.
    /// </summary>
    private readonly HashSet<Guid> _historyInvalidations = new();
    private readonly HashSet<Guid> _historyDirty = new();
    /// <summary>
    /// Unlike the Guid-keyed maps above, this list can hold any number of tasks, including several
    /// tasks for the same chat.
    /// </summary>
    private readonly List<Task> _historyWrites = new();
    private HistoryAccount? _historyAccount;
    private DispatcherTimer? _historyTimer;
    private DispatcherTimer? _historySaveTimer;
    private bool _warmingHistory;

    /// <summary>
    /// These service fields are not readonly and have no initializer, so they can be reassigned
    /// after construction.
    /// </summary>
    private IMessengerApi _api;
    private IAuthService _auth;
    private IRealtimeService _realtime;
    private IUserNotificationService _notifications;
    private IAvatarService _avatars;
    private IAvatarFilePicker _avatarFilePicker;
    private IConfirmationService _confirmation;
    private IChatHistoryStore? _historyStore;
    private IServerSettings _serverSettings;

    /// <summary>
    /// The toolkit generates a SelectedChat property from this field. The property raises change
    /// notifications only when the new value differs from the old one under the default equality
    /// comparer.
    /// </summary>
    [ObservableProperty] private ChatListItem? selectedChat;
    [ObservableProperty] private ChatListItem? selectedSearchChat;
    [ObservableProperty] private UserListItem? selectedSearchUser;
    [ObservableProperty] private string messageText = string.Empty;
    [ObservableProperty] private string searchText = string.Empty;
    /// <summary>
    /// Initial status text shown before any operation sets a new one.
    /// </summary>
    [ObservableProperty] private string status = "Готово";
    [ObservableProperty] private bool isBusy;

    [ObservableProperty] private UserDto? selectedAdminUser;
    [ObservableProperty] private string adminLogin = string.Empty;
    [ObservableProperty] private string adminDisplayName = string.Empty;
    [ObservableProperty] private string adminLastName = string.Empty;
    [ObservableProperty] private string adminFirstName = string.Empty;
    [ObservableProperty] private string adminMiddleName = string.Empty;
    [ObservableProperty] private string adminDepartment = string.Empty;
    [ObservableProperty] private string adminPosition = string.Empty;
    /// <summary>
    /// Role and account type default to the plain strings "User" and "Individual", so any
    /// comparison against them depends on the exact text.
    /// </summary>
    [ObservableProperty] private string adminRole = "User";
    [ObservableProperty] private string adminAccountType = "Individual";
    [ObservableProperty] private string adminServiceName = string.Empty;
    [ObservableProperty] private string adminTemporaryPassword = string.Empty;
    [ObservableProperty] private string adminConfirmPassword = string.Empty;

    private bool _refreshingAfterReconnect;
    [ObservableProperty] private int totalUnreadCount;

    [ObservableProperty] private double uploadProgress;
    [ObservableProperty] private string? uploadFileName;
    [ObservableProperty] private bool isAttachmentNoticeVisible;
    [ObservableProperty] private string attachmentNoticeText = string.Empty;
    [ObservableProperty] private bool isGroupCreatorOpen;
    [ObservableProperty] private bool isGroupInfoOpen;
    [ObservableProperty] private bool isGroupMediaLibraryOpen;
    [ObservableProperty] private string groupMediaSearch = string.Empty;
    /// <summary>
    /// The media filter starts as the string "all".
    /// </summary>
    [ObservableProperty] private string groupMediaFilter = "all";
    [ObservableProperty] private bool isProfileInfoOpen;
    [ObservableProperty] private UserDto? profileInfoOverride;
    [ObservableProperty] private System.Windows.Media.Imaging.BitmapImage? profileInfoAvatar;
    [ObservableProperty] private bool isAvatarPreviewOpen;
    [ObservableProperty] private bool isEditingGroupName;
    [ObservableProperty] private bool isAddingGroupMembers;
    [ObservableProperty] private bool isMessageInfoOpen;
    [ObservableProperty] private bool isReactionDetailsOpen;
    [ObservableProperty] private bool isForwardPickerOpen;
    [ObservableProperty] private bool isLoadingMessageInfo;
    [ObservableProperty] private bool isLoadingReactionDetails;
    [ObservableProperty] private string forwardSearch = string.Empty;
    [ObservableProperty] private MessageListItem? actionMessage;
    [ObservableProperty] private MessageListItem? replyingTo;
    [ObservableProperty] private PersonalReplyDraft? personalReply;
    [ObservableProperty] private bool isMentionPickerOpen;
    [ObservableProperty] private string mentionQuery = string.Empty;
    [ObservableProperty] private DateTimeOffset messageInfoSentAt;
    [ObservableProperty] private string groupMemberSearch = string.Empty;
    [ObservableProperty] private bool isLoadingGroupCandidates;
    [ObservableProperty] private string groupCandidateStatus = "Выберите участников";
    [ObservableProperty] private string groupName = string.Empty;

    private long _chatSelectionVersion;
    private CancellationTokenSource? _olderHistoryCts;
    /// <summary>
    /// This plain bool flag starts as false.
    /// </summary>
    private bool _suppressChatSelectionChange;
    private readonly Dictionary<Guid, PresenceChangedEvent> _presence = new();
    private readonly HashSet<Guid> _draftChatIds = new();
    private readonly HashSet<Guid> _announcedConferenceIds = new();
    private readonly Dictionary<Guid, int> _conferenceParticipantCounts = new();
    private readonly HashSet<Guid> _hiddenEmptyChatIds = new();
    private readonly Dictionary<Guid, ChatDto> _pendingRealtimeChats = new();
    private readonly Dictionary<Guid, List<MessageDto>> _pendingMessagesForMissingChats = new();
    private readonly Dictionary<Guid, CachedMessages> _messageCache = new();
    private readonly Dictionary<Guid, int> _unreadBoundaryCounts = new();
    private readonly HashSet<Guid> _recoveringMissingChats = new();
    private readonly Dictionary<Guid, UserListItem> _selectedGroupCandidates = new();
    private CancellationTokenSource? _groupCandidateSearchCts;
    private CancellationTokenSource? _adminSearchCts;
    private CancellationTokenSource? _adminNoticeCts;
    private CancellationTokenSource? _attachmentNoticeCts;
    private int _adminPage;
    private bool _hasMoreAdminUsers;
    private int _groupCandidatePage;
    private bool _hasMoreGroupCandidates;
    /// <summary>
    /// CachedMessagesPerChat is a const, so it is a compile-time value. It can be used in this
    /// field initializer even though it is declared further down. Here it passes 5,000 to the cache
    /// constructor.
    /// </summary>
    private readonly BoundedMessageStatusCache _messageStatuses = new(CachedMessagesPerChat);
    private readonly Dictionary<Guid, HashSet<Guid>> _groupDeliveredByMessage = new();
    private readonly Dictionary<Guid, Dictionary<Guid, DateTimeOffset>> _groupReadWatermarks = new();
    /// <summary>
    /// The values are nullable, so a key can be present with a null image, which is different from
    /// the key being absent. ContainsKey tells the two cases apart.
    /// </summary>
    private readonly Dictionary<Guid, System.Windows.Media.Imaging.BitmapImage?> _avatarCache = new();
    private readonly Dictionary<Guid, System.Windows.Media.Imaging.BitmapImage?> _groupAvatarCache = new();
    private readonly Dictionary<string, LinkPreviewDto?> _linkPreviewCache = new();
    private readonly HashSet<Guid> _avatarLoads = new();
    /// <summary>
    /// With an initial and maximum count of 1, only one caller can hold this semaphore at a time.
    /// Unlike a lock statement, it can be awaited with WaitAsync and held across an await.
    /// </summary>
    private readonly SemaphoreSlim _statusCacheLock = new(1, 1);
    private CancellationTokenSource? _searchDebounce;
    private CancellationTokenSource? _forwardSearchCts;
    private CancellationTokenSource? _typingDebounce;
    /// <summary>
    /// The key is a value tuple, which compares by both ids. Each (ChatId, UserId) pair therefore
    /// maps to a single cancellation source, and the same user in another chat gets its own entry.
    /// </summary>
    private readonly Dictionary<(Guid ChatId, Guid UserId), CancellationTokenSource> _remoteTypingTimeouts = new();
    private Guid? _typingChatId;
    private Guid? _voiceRecordingChatId;
    private CancellationTokenSource? _voiceRecordingPulse;
    private bool _sessionEnding;
    private bool _hasMoreMessages;
    /// <summary>
    /// The underscore is only a digit separator, so the value is 5000. The status cache above is
    /// sized with it.
    /// </summary>
    private const int CachedMessagesPerChat = 5_000;
}
