/*
 * Keeps each chat's message history in step between an in-memory cache, a local disk store and the
 * server, and builds the visible message page from it. Disk reads and server syncs are shared per
 * chat: the running task is stored in a dictionary, so repeated triggers join it. A per-chat epoch
 * counter and a list of open journals let a pending disk read notice that the chat was forgotten,
 * or that events arrived, while it awaited. Changed chats are marked dirty and written as
 * snapshots by a 200 ms timer. Stopping cancels the lifetime token and flushes synchronously, and
 * the constructor and remaining properties set up the collections and the admin, password and
 * profile state used for binding.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using System.Diagnostics;
using System.Windows.Media.Imaging;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Used as the count of latest messages read from disk, and as the size of the visible page
    /// when that page is empty or no longer overlaps the cache.
    /// </summary>
    public const int MessagePageSize = 30;

    /// <summary>
    /// Raised only for the selected chat, just before a batch update of Messages, with the chat id
    /// and the force-follow flag; MessageBatchCompleted is its pair and fires in a finally block.
    /// </summary>
    public event Action<Guid, bool>? MessageBatchStarting;
    public event Action<Guid>? MessageBatchCompleted;
    /// <summary>
    /// Built once and stored in _historyAccount when the store, the server settings and a signed-in
    /// user all exist; a null result is not stored, so later reads try again. Only the scheme, host
    /// and port of the server URI go into the key, so two server URIs that differ only in path map
    /// to the same local history for the same user id.
    /// </summary>
    private HistoryAccount? HistoryAccount => _historyAccount ??= _historyStore is not null && _serverSettings is not null && _auth.CurrentUser is { } currentUser
        ? new HistoryAccount(_serverSettings.Current.GetLeftPart(UriPartial.Authority), currentUser.Id)
        : null;

    /// <summary>
    /// Gets or creates the chat's cache entry, so even a read-only check such as DiskChecked
    /// inserts an empty CachedMessages for a chat never seen before.
    /// </summary>
    private CachedMessages Cache(Guid chatId)
    {
        if (!_messageCache.TryGetValue(chatId, out var cache))
            _messageCache[chatId] = cache = new CachedMessages();
        return cache;
    }

    /// <summary>
    /// Opens a new journal for one in-flight disk read and adds it to the chat's list; several
    /// reads can hold journals for the same chat at once, which is why a list is kept.
    /// </summary>
    private HistoryJournal BeginHistoryRead(Guid chatId)
    {
        if (!_historyJournals.TryGetValue(chatId, out var journals))
        {
            journals = [];
            _historyJournals[chatId] = journals;
        }

        var journal = new HistoryJournal();
        journals.Add(journal);
        return journal;
    }

    /// <summary>
    /// Removes the journal by reference and drops the chat's entry once the list is empty, so
    /// Journals falls back to an empty sequence; it does nothing for a chat with no list.
    /// </summary>
    private void EndHistoryRead(Guid chatId, HistoryJournal journal)
    {
        if (!_historyJournals.TryGetValue(chatId, out var journals))
            return;

        journals.Remove(journal);
        if (journals.Count == 0)
            _historyJournals.Remove(chatId);
    }

    /// <summary>
    /// Returns the live list, not a copy, so code enumerating it must not begin or end a history
    /// read during the enumeration, or List will throw.
    /// </summary>
    private IEnumerable<HistoryJournal> Journals(Guid chatId) =>
        _historyJournals.TryGetValue(chatId, out var journals) ? journals : [];

    /// <summary>
    /// Returns a completed task once the cache reports the disk was checked, joins the pending read
    /// if one is stored in _historyReads, and otherwise starts the read and stores its task so
    /// concurrent callers share it.
    /// </summary>
    private Task EnsureLocalHistoryAsync(Guid chatId)
    {
        if (Cache(chatId).DiskChecked)
            return Task.CompletedTask;
        if (_historyReads.TryGetValue(chatId, out var pending))
            return pending;

        return _historyReads[chatId] = LoadLocalHistoryOnceAsync();

        async Task LoadLocalHistoryOnceAsync()
        {
            // Without a store or an account the read ends at once and nothing is seeded.
            if (_historyStore is null || HistoryAccount is not { } account)
                return;

            var cache = Cache(chatId);
            // The epoch is captured before awaiting; if ForgetHistoryAsync increments it during
            // the read, the check below fails and the stale snapshot is thrown away.
            var epoch = _historyEpochs.GetValueOrDefault(chatId);
            // The journal is opened before the await so it spans the whole read, and the finally
            // block closes it on every path, including the early return after a bootstrap replay.
            var journal = BeginHistoryRead(chatId);
            LocalChatHistory? local = null;
            var readStarted = Stopwatch.GetTimestamp();
            try
            {
                // Cancelling _historyLifetime makes this throw; the catch below logs it as a
                // warning and local stays null, so nothing is applied.
                local = await _historyStore.ReadLatestAsync(account, chatId, MessagePageSize, _historyLifetime.Token);
                // MISS means the store returned null for the chat; a HIT may still carry zero
                // messages.
                CacheDiagnostics.Local(chatId, local?.Messages.Count ?? 0, Stopwatch.GetElapsedTime(readStarted),
                    "latest", local is null ? "MISS" : "HIT");
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Local chat history could not be loaded");
            }

            try
            {
                // The display page drops duplicates by PersistedMessageComparer, removes messages
                // IsClear rejects by creation time, and sorts oldest first; the cache below is
                // seeded with the raw local.Messages instead.
                var loaded = (local?.Messages ?? []).Distinct(PersistedMessageComparer.Instance)
                    .Where(item => !IsClear(chatId, item.CreatedAt)).OrderBy(item => item.CreatedAt).ToArray();
                // A snapshot is applied only when the read returned one and the epoch still
                // matches the value captured before the read.
                if (local is not null && _historyEpochs.GetValueOrDefault(chatId) == epoch)
                {
                    var selected = SelectedChat?.Id == chatId;
                    // If replay reports a bootstrap, the journal has already rebuilt the cache, so
                    // only the visible page is reconciled, from that cache, and the disk snapshot
                    // is not seeded over it.
                    if (ReplayHistoryJournal(chatId, local.Messages).Contains(ReplayResult.Bootstrap))
                    {
                        ReconcileVisibleHistory(chatId);
                        return;
                    }

                    // The chat's cache entry is replaced with a freshly seeded one carrying the
                    // snapshot's messages, more-flag, sync cursor and clear time.
                    _messageCache[chatId] = new CachedMessages().Seed(local.Messages, local.HasMore,
                        local.Cursor, local.ClearedAt);
                    if (selected)
                    {
                        // Only the chat currently selected gets its visible list replaced; the
                        // batch wrapper raises the start and completed events around the swap.
                        UpdateMessageBatch(chatId, () => Messages.ReplaceAll(loaded.Select(ToMessageItem)));
                        _hasMoreMessages = local.HasMore;
                        OnPropertyChanged(nameof(HasMoreMessages));
                    }
                }
            }
            finally
            {
                // Runs on success, on the bootstrap early return and on exceptions, so no journal
                // is left registered for the chat.
                EndHistoryRead(chatId, journal);
            }
        }
    }

    /// <summary>
    /// Makes one actual network call per chat. Repeated triggers join the completion of that task,
    /// so opening the chat, SignalR and the timer never start parallel requests.
    /// </summary>
    public Task SynchronizeHistoryAsync(Guid chatId)
    {
        // After StopHistorySynchronization this returns a completed task; otherwise it joins the
        // chat's stored sync or starts SynchronizeCoreAsync and stores it, and the assignment
        // expression yields that same task.
        return _historyLifetime.IsCancellationRequested
            ? Task.CompletedTask
            : _historySyncs.TryGetValue(chatId, out var pending)
            ? pending
            : _historySyncs[chatId] = SynchronizeCoreAsync(chatId);
    }

    /// <summary>
    /// Returns the chat's server sync that is already running. Starts no new network request.
    /// </summary>
    public Task WaitForHistorySynchronizationAsync(Guid chatId) =>
        _historySyncs.GetValueOrDefault(chatId) ?? Task.CompletedTask;

    /// <summary>Starts a reconciliation of the chat's history when its cache already has a sync cursor.</summary>
    private bool InvalidateDeltaHistory(Guid chatId)
    {
        // A chat that is not cached, or has never received a sync cursor, is left alone and false
        // is returned, with no sync started.
        if (!_messageCache.TryGetValue(chatId, out var cache) || cache.SyncCursor is null)
            return false;

        // The flag is recorded before the sync call, so it is already set when a new sync starts.
        _historyInvalidations.Add(chatId);
        // Not awaited; if a sync for the chat is already running, this joins it instead of
        // starting another.
        SynchronizeHistoryAsync(chatId);
        return true;
    }

    /// <summary>
    /// Rebuilds the selected chat's visible page from the supplied list or from the cache, keeping
    /// the window that starts at the oldest message already shown.
    /// </summary>
    private void ReconcileVisibleHistory(Guid chatId, IReadOnlyList<MessageDto>? synchronized = null, bool? hasMore = null)
    {
        // Nothing happens for a chat that is not selected, while a chat is being opened, or when
        // the chat has no cache entry.
        if (SelectedChat?.Id != chatId || IsOpeningChat || !_messageCache.TryGetValue(chatId, out var cache))
            return;

        var first = Messages.Count == 0 ? DateTimeOffset.MaxValue : Messages.Min(item => item.CreatedAt);
        var source = synchronized ?? cache.Items;
        // Example: the page shows messages from 10:00 onward and the source holds 50 messages, 35
        // of them at or after 10:00; the desired page is those 35, so new messages extend the page
        // without dropping the older ones shown. An empty page takes the last 30.
        var desired = Messages.Count == 0
            ? source.TakeLast(MessagePageSize).ToArray()
            : source.Where(item => item.CreatedAt >= first).ToArray();
        // If every shown message is newer than anything in the source, nothing matches, so the
        // page falls back to the latest 30 rather than going blank.
        if (desired.Length == 0 && source.Count > 0)
            desired = source.TakeLast(MessagePageSize).ToArray();
        // Example: the source has 50 and the desired page 35, so more is true even when the server
        // says nothing older exists, because 15 cached messages are still hidden.
        var more = (hasMore ?? cache.HasMore) || source.Count > desired.Length;

        // The page is not reloaded when its content has not changed, which keeps the scroll position
        // and the selection.
        if (Messages.Count == desired.Length && Messages.Select(item => item.Message).Zip(desired).All(pair => PersistedMessageComparer.Instance.Equals(pair.First, pair.Second)))
        {
            // HasMoreMessages is raised only when its value actually changes.
            if (_hasMoreMessages != more) { _hasMoreMessages = more; OnPropertyChanged(nameof(HasMoreMessages)); }
            return;
        }

        UpdateMessageBatch(chatId, () => Messages.ReplaceAll(desired.Select(ToMessageItem)));
        _hasMoreMessages = more;
        OnPropertyChanged(nameof(HasMoreMessages));
    }

    private void UpdateMessageBatch(Guid chatId, Action update, bool forceFollow = false)
    {
        // Selection is read once, before the update, so the start and completed events stay paired
        // even if the update changes the selected chat.
        var selected = SelectedChat?.Id == chatId;
        if (selected) MessageBatchStarting?.Invoke(chatId, forceFollow);
        try
        {
            update();
            // Skipped when update throws; the completed event still fires from finally.
            if (selected) RefreshMessageLayout();
        }
        finally
        {
            if (selected) MessageBatchCompleted?.Invoke(chatId);
        }
    }

    /// <summary>Starts the fallback polling and the background warm-up of recent chats. Repeated calls are safe.</summary>
    public void StartHistorySynchronization()
    {
        // A non-null timer marks the service as started, and after StopHistorySynchronization the
        // cancelled lifetime prevents a restart.
        if (_historyTimer is not null || _historyLifetime.IsCancellationRequested)
            return;

        _historyTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Every 60 seconds only the selected chat is synced, and a sync already running for it is
        // joined.
        _historyTimer.Tick += (_, _) => { if (SelectedChat is { } chat) SynchronizeHistoryAsync(chat.Id); };
        _historyTimer.Start();
        _ = WarmHistoriesAsync(); // Последовательный прогрев истории чатов.
    }

    private async Task WarmHistoriesAsync()
    {
        // _warmingHistory is reset in finally, so a later call can warm again after this run ends
        // or throws.
        if (_warmingHistory || _historyLifetime.IsCancellationRequested)
            return;

        _warmingHistory = true;
        try
        {
            // Descending on a bool puts the selected chat first, then the rest newest last-message
            // first; the ids are copied to an array so changes to Chats during the awaits don't
            // affect the loop.
            var recent = Chats.OrderByDescending(chat => chat.Id == SelectedChat?.Id)
                .ThenByDescending(chat => chat.Chat.LastMessageAt).Select(chat => chat.Id).ToArray();
            foreach (var chatId in recent)
            {
                // Both token sources are read again before each chat, so a stop or a cancelled
                // connection ends the warm-up between syncs.
                if (_historyLifetime.IsCancellationRequested || _historyConnection.IsCancellationRequested)
                    break;
                // Chats are synced one after another, never in parallel, and each one joins any
                // sync already running for it.
                await SynchronizeHistoryAsync(chatId);
            }
        }
        finally
        {
            _warmingHistory = false;
        }
    }

    private void ScheduleHistorySave(Guid chatId)
    {
        // Chats with no account, an unloaded cache, or a stopped lifetime are not marked, so an
        // empty or partial cache is never written over a saved snapshot.
        if (HistoryAccount is null || !Cache(chatId).IsLoaded || _historyLifetime.IsCancellationRequested) return;
        _historyDirty.Add(chatId);
        // The debounce timer is created on first use; changes made before it ticks are written
        // together by one flush.
        _historySaveTimer ??= CreateSaveTimer();
        _historySaveTimer.Start();
    }

    private System.Windows.Threading.DispatcherTimer CreateSaveTimer()
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        // The timer stops itself on each tick, so it fires once per Start.
        timer.Tick += (_, _) => { timer.Stop(); _ = FlushLocalHistoryAsync(); };
        return timer;
    }

    /// <summary>Saves a snapshot of every changed chat and waits for all unfinished writes.</summary>
    public Task FlushLocalHistoryAsync()
    {
        // Finished writes are pruned first, so the list holds only writes that are still pending.
        _historyWrites.RemoveAll(task => task.IsCompleted);
        if (HistoryAccount is { } account)
        {
            foreach (var chatId in _historyDirty.ToArray())
            {
                // Each dirty chat's items are copied with ToArray into the snapshot, so later
                // cache changes don't alter a write in progress; chats removed from the cache or
                // not loaded are skipped.
                if (_messageCache.TryGetValue(chatId, out var cache) && cache.IsLoaded)
                    _historyWrites.Add(SaveLocalHistoryAsync(account, chatId, new LocalChatHistory(cache.Items.ToArray(),
                        cache.HasMore, cache.SyncCursor, cache.ClearedAt)));
            }
        }
        // The dirty set is cleared even when there is no account, so those changes are not retried
        // on a later flush.
        _historyDirty.Clear();
        // The returned task also covers writes started by earlier flushes that are still running.
        return Task.WhenAll(_historyWrites.ToArray());
    }
    private async Task ForgetHistoryAsync(Guid chatId)
    {
        // Incrementing the epoch makes any disk read already in progress for this chat discard its
        // result instead of seeding the cache again.
        _historyEpochs[chatId] = _historyEpochs.GetValueOrDefault(chatId) + 1;
        // The chat is removed from the dirty set and the cache first, so no new snapshot of it can
        // be queued.
        _historyDirty.Remove(chatId);
        _messageCache.Remove(chatId);
        // Waiting for pending writes before removal keeps a write that is still running from
        // recreating the history after it has been deleted.
        await Task.WhenAll(_historyWrites.ToArray());
        if (HistoryAccount is { } account)
        {
            // Passes no cancellation token, so the removal is not abandoned when the lifetime is
            // cancelled.
            try { await _historyStore!.RemoveAsync(account, chatId, default); }
            catch (Exception ex) { Serilog.Log.Warning(ex, "Local chat history could not be removed"); }
        }
    }

    public void StopHistorySynchronization()
    {
        // The lifetime is cancelled first, so SynchronizeHistoryAsync, the warm-up and
        // ScheduleHistorySave all refuse new work from here on.
        _historyLifetime.Cancel();
        _historyTimer?.Stop(); _historySaveTimer?.Stop();
        _realtime.EventReceived -= OnRealtime;
        _realtime.StateChanged -= OnRealtimeStateChanged;
        // Blocks the caller until every dirty chat is written and all pending writes are done.
        FlushLocalHistoryAsync().GetAwaiter().GetResult();
    }

    private async Task ResetHistoryConnectionAsync()
    {
        var previous = _historyConnection;
        previous.Cancel();
        // In-flight syncs are captured before the token is swapped, so only syncs that may use the
        // old, cancelled token are awaited.
        var inFlight = _historySyncs.Values.ToArray();
        _historyConnection = new CancellationTokenSource();
        await Task.WhenAll(inFlight);
        // The old source is disposed only after those syncs finish, so none of them touch a
        // disposed CancellationTokenSource.
        previous.Dispose();
    }

    /// <summary>
    /// The history store and server settings are optional; without them HistoryAccount stays null,
    /// and disk reads, saves and removals are skipped.
    /// </summary>
    public MainViewModel(IMessengerApi api, IAuthService auth, IRealtimeService realtime, IUserNotificationService notifications,
        IAvatarService avatars, IAvatarFilePicker avatarFilePicker, IConfirmationService confirmation,
        IChatHistoryStore? historyStore = null, IServerSettings? serverSettings = null)
    {
        _api = api;
        _auth = auth;
        _realtime = realtime;
        _notifications = notifications;
        _avatars = avatars;
        _avatarFilePicker = avatarFilePicker;
        _confirmation = confirmation;
        _historyStore = historyStore;
        _serverSettings = serverSettings;
        _historyLifetime = new CancellationTokenSource();
        _historyConnection = new CancellationTokenSource();
        _historySyncs = new Dictionary<Guid, Task>();
        _historyReads = new Dictionary<Guid, Task>();
        _historyEpochs = new Dictionary<Guid, long>();
        _historyJournals = new Dictionary<Guid, List<HistoryJournal>>();
        _historyInvalidations = new HashSet<Guid>();
        _historyDirty = new HashSet<Guid>();
        _historyWrites = new List<Task>();
        Chats = new ObservableCollection<ChatListItem>();
        Calls = new ObservableCollection<CallHistoryItem>();
        FilteredCalls = new ObservableCollection<CallHistoryItem>();
        ChatSearchResults = new ObservableCollection<ChatListItem>();
        Messages = new BulkObservableCollection<MessageListItem>();
        FavoriteMessages = new ObservableCollection<MessageListItem>();
        SearchResults = new ObservableCollection<UserListItem>();
        GroupCandidates = new ObservableCollection<UserListItem>();
        GroupMemberItems = new ObservableCollection<GroupMemberItem>();
        GroupSharedFiles = new ObservableCollection<AttachmentDto>();
        GroupMediaItems = new ObservableCollection<GroupMediaCatalogItem>();
        AdminUsers = new ObservableCollection<UserDto>();
        PendingFiles = new ObservableCollection<PendingFileItem>();
        MessageReceiptItems = new ObservableCollection<MessageReceiptListItem>();
        ReactionDetailItems = new ObservableCollection<ReactionDetailListItem>();
        ForwardTargets = new ObservableCollection<ForwardChatTargetItem>();
        MentionCandidates = new ObservableCollection<MentionCandidateItem>();
        messageText = "";
        searchText = "";
        status = "Готово";
        adminLogin = "";
        adminDisplayName = "";
        adminLastName = "";
        adminFirstName = "";
        adminMiddleName = "";
        adminDepartment = "";
        adminPosition = "";
        adminRole = "User";
        adminAccountType = "Person";
        adminServiceName = "";
        adminTemporaryPassword = "";
        adminConfirmPassword = "";
        adminMustChangePassword = true;
        adminSearch = "";
        adminNoticeText = "";
        adminNoticeIcon = "✓";
        adminNoticeBackground = "#EBF8EF";
        adminNoticeBorder = "#B8DFC5";
        adminNoticeForeground = "#167A3E";
        settingsCurrentPassword = "";
        settingsNewPassword = "";
        settingsConfirmPassword = "";
        settingsStatus = "";
        profileLastName = "";
        profileFirstName = "";
        profileMiddleName = "";
        profilePhone = "";
        profileAbout = "";
        adminFilter = "Все пользователи";
        callSearch = "";
        callFilter = "Все";
        uploadFileName = "";
        attachmentNoticeText = "";
        groupMediaSearch = "";
        groupMediaFilter = "Все";
        forwardSearch = "";
        mentionQuery = "";
        groupMemberSearch = "";
        groupCandidateStatus = "";
        groupName = "";
        AdminFilters = ["Все пользователи", "Активные", "Отключённые", "Заблокированные", "Удалённые"];
        _presence = new Dictionary<Guid, PresenceChangedEvent>();
        _draftChatIds = new HashSet<Guid>();
        _announcedConferenceIds = new HashSet<Guid>();
        _conferenceParticipantCounts = new Dictionary<Guid, int>();
        _hiddenEmptyChatIds = new HashSet<Guid>();
        _pendingRealtimeChats = new Dictionary<Guid, ChatDto>();
        _pendingMessagesForMissingChats = new Dictionary<Guid, List<MessageDto>>();
        _messageCache = new Dictionary<Guid, CachedMessages>();
        _unreadBoundaryCounts = new Dictionary<Guid, int>();
        _recoveringMissingChats = new HashSet<Guid>();
        _selectedGroupCandidates = new Dictionary<Guid, UserListItem>();
        // Status entries are bounded by the same per-chat limit, CachedMessagesPerChat.
        _messageStatuses = new BoundedMessageStatusCache(CachedMessagesPerChat);
        _groupDeliveredByMessage = new Dictionary<Guid, HashSet<Guid>>();
        _groupReadWatermarks = new Dictionary<Guid, Dictionary<Guid, DateTimeOffset>>();
        _avatarCache = new Dictionary<Guid, BitmapImage>();
        _groupAvatarCache = new Dictionary<Guid, BitmapImage>();
        // Link preview keys compare case-insensitively, so URLs that differ only in letter case
        // share one entry.
        _linkPreviewCache = new Dictionary<string, LinkPreviewDto>(StringComparer.OrdinalIgnoreCase);
        _avatarLoads = new HashSet<Guid>();
        // An initial and maximum count of 1 makes the semaphore act as an async lock around the
        // status cache.
        _statusCacheLock = new SemaphoreSlim(1, 1);
        // Typing timeouts are keyed by chat and user, so one user typing in two chats gets two
        // independent timeouts.
        _remoteTypingTimeouts = new Dictionary<(Guid ChatId, Guid UserId), CancellationTokenSource>();
    }

    public ObservableCollection<ChatListItem> Chats { get; }
    public ObservableCollection<CallHistoryItem> Calls { get; }
    public ObservableCollection<CallHistoryItem> FilteredCalls { get; }
    public ObservableCollection<ChatListItem> ChatSearchResults { get; }
    public BulkObservableCollection<MessageListItem> Messages { get; }
    public ObservableCollection<MessageListItem> FavoriteMessages { get; }
    public ObservableCollection<UserListItem> SearchResults { get; }
    public ObservableCollection<UserListItem> GroupCandidates { get; }
    public ObservableCollection<GroupMemberItem> GroupMemberItems { get; }
    public ObservableCollection<AttachmentDto> GroupSharedFiles { get; }
    public ObservableCollection<GroupMediaCatalogItem> GroupMediaItems { get; }
    public ObservableCollection<UserDto> AdminUsers { get; }
    public ObservableCollection<PendingFileItem> PendingFiles { get; }
    public ObservableCollection<MessageReceiptListItem> MessageReceiptItems { get; }
    public ObservableCollection<ReactionDetailListItem> ReactionDetailItems { get; }
    public ObservableCollection<ForwardChatTargetItem> ForwardTargets { get; }
    public ObservableCollection<MentionCandidateItem> MentionCandidates { get; }
    public IReadOnlyList<string> AdminFilters { get; }

    public bool IsAdminEditMode => SelectedAdminUser is not null;
    public string AdminEditorTitle => IsAdminEditMode ? "Изменить пользователя" : "Новый пользователь";
    public bool IsAdminDutyService => string.Equals(AdminAccountType, "DutyService", StringComparison.OrdinalIgnoreCase);
    public bool IsCurrentUserDutyService => string.Equals(_auth.CurrentUser?.AccountType, "DutyService", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Always false, so the search prompt is never shown.
    /// </summary>
    public bool IsAdminSearchPromptVisible => false;
    public bool IsAdminNoResultsVisible => !IsAdminLoading && AdminFilteredCount == 0;
    /// <summary>
    /// Clamps the stored page to at least 1, so an unset value of 0 reads as page 1.
    /// </summary>
    public int AdminPage => Math.Max(_adminPage, 1);
    /// <summary>
    /// Pages of 25: with 51 filtered users, ceil(51 / 25) = 3 and the text reads page 1 of 3; with
    /// 0 users the total is clamped to 1.
    /// </summary>
    public string AdminPageText => $"Страница {AdminPage} из {Math.Max(1, (int)Math.Ceiling(AdminFilteredCount / 25d))}";
    public bool CanGoPreviousAdminPage => AdminPage > 1 && !IsAdminLoading;
    /// <summary>
    /// Going forward depends on the server's more-users flag, not on the page count computed above.
    /// </summary>
    public bool CanGoNextAdminPage => _hasMoreAdminUsers && !IsAdminLoading;

    public bool IsAdminSelectionEditable => SelectedAdminUser is { IsDeleted: false } && !IsBusy;

    /// <summary>
    /// Only an administrator can delete, and never a deleted account or the signed-in user's own
    /// account.
    /// </summary>
    public bool CanDeleteSelectedAdmin => IsAdministrator &&
                                          SelectedAdminUser is { IsDeleted: false } user &&
                                          user.Id != _auth.CurrentUser?.Id &&
                                          !IsBusy;

    public bool CanActivateSelectedAdmin => SelectedAdminUser is { IsDeleted: false, IsActive: false } && !IsBusy;

    public bool CanDeactivateSelectedAdmin => SelectedAdminUser is { IsDeleted: false, IsActive: true } user &&
                                              user.Id != _auth.CurrentUser?.Id &&
                                              !IsBusy;

    public bool CanBlockSelectedAdmin => SelectedAdminUser is { IsDeleted: false, IsLocked: false } user &&
                                         user.Id != _auth.CurrentUser?.Id &&
                                         !IsBusy;

    public bool CanUnblockSelectedAdmin => SelectedAdminUser is { IsDeleted: false, IsLocked: true } && !IsBusy;

    public bool CanRevokeSelectedAdminSessions => SelectedAdminUser is { IsDeleted: false } && !IsBusy;
    /// <summary>
    /// Requires at least 10 characters; the checks below use Unicode categories, so Cyrillic
    /// capitals count as uppercase and a space counts as special.
    /// </summary>
    public bool AdminPasswordHasMinLength => AdminTemporaryPassword.Length >= 10;
    public bool AdminPasswordHasUppercase => AdminTemporaryPassword.Any(char.IsUpper);
    public bool AdminPasswordHasLowercase => AdminTemporaryPassword.Any(char.IsLower);
    public bool AdminPasswordHasDigit => AdminTemporaryPassword.Any(char.IsDigit);
    public bool AdminPasswordHasSpecial => AdminTemporaryPassword.Any(ch => !char.IsLetterOrDigit(ch));
    /// <summary>
    /// An empty password never matches, even when the confirmation is also empty.
    /// </summary>
    public bool AdminPasswordsMatch => AdminTemporaryPassword.Length > 0 && AdminTemporaryPassword == AdminConfirmPassword;
    public bool AdminPasswordRequirementsMet => AdminPasswordHasMinLength &&
                                                AdminPasswordHasUppercase &&
                                                AdminPasswordHasLowercase &&
                                                AdminPasswordHasDigit &&
                                                AdminPasswordHasSpecial &&
                                                AdminPasswordsMatch;

    public bool CanConfirmAdminPasswordReset => IsAdminSelectionEditable && AdminPasswordRequirementsMet;

    /// <summary>
    /// A new user must meet every password rule, while editing skips them; a duty service needs a
    /// service name instead of last and first names.
    /// </summary>
    public bool CanSaveAdminUser => IsConnectionAvailable &&
                                    !IsBusy &&
                                    !string.IsNullOrWhiteSpace(AdminLogin) &&
                                    (IsAdminDutyService
                                        ? !string.IsNullOrWhiteSpace(AdminServiceName)
                                        : !string.IsNullOrWhiteSpace(AdminLastName) &&
                                          !string.IsNullOrWhiteSpace(AdminFirstName)) &&
                                    (IsAdminEditMode || AdminPasswordRequirementsMet);

    /// <summary>
    /// Exposes the chat selection version as the history version, so the two change together.
    /// </summary>
    public long ChatHistoryVersion => _chatSelectionVersion;
    public bool HasMoreMessages => _hasMoreMessages;
    public bool HasSelectedCall => SelectedCall is not null;
    public string CurrentUser => _auth.CurrentUser?.DisplayName ?? "";
    public string ProfilePhoneDisplay => FormatPhone(_auth.CurrentUser?.Phone);
    public string ProfileAboutDisplay => _auth.CurrentUser?.About?.Trim() ?? "";
    public bool HasProfileAbout => !string.IsNullOrWhiteSpace(_auth.CurrentUser?.About);

    /// <summary>
    /// Falls back to placeholder text when the department is missing or blank; the position below
    /// does the same.
    /// </summary>
    public string ProfileDepartmentDisplay => !string.IsNullOrWhiteSpace(_auth.CurrentUser?.Department)
        ? _auth.CurrentUser!.Department
        : "Подразделение не указано";

    public string ProfilePositionDisplay => !string.IsNullOrWhiteSpace(_auth.CurrentUser?.Position)
        ? _auth.CurrentUser!.Position
        : "Должность не указана";
}
