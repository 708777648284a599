/*
 * Keeps one SignalR connection to the server's chat hub. Named hub events are turned into typed
 * event objects and raised through EventReceived, and typing, presence, call and conference
 * commands are sent back over the same connection. StartAsync builds and wires the hub once, then
 * starts it, and State and StateChanged report every connection change. SignalR's automatic
 * reconnect handles drops first. When it gives up and the hub closes without StopAsync, a
 * background loop keeps calling StartAsync with growing delays until it connects or is stopped.
 * _connectionLock serializes starting and stopping, and _stopping tells the Closed handler and
 * that loop whether the close was requested.
 */
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Microsoft.AspNetCore.SignalR.Client;
using System.Text.Json;

namespace Messenger.Desktop.Infrastructure;

public sealed class RealtimeService(IAuthService auth, IServerSettings settings) : IRealtimeService, IAsyncDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and case-insensitive matching, so server payloads bind to
    /// the contract types' PascalCase members.
    /// </summary>
    private static readonly JsonSerializerOptions RealtimeJson = new(JsonSerializerDefaults.Web);
    private HubConnection? _hub;
    private readonly SemaphoreSlim _connectionLock = new(1, 1);
    /// <summary>
    /// Token of the current background reconnect loop. It is replaced each time a loop starts and
    /// cleared by StopAsync.
    /// </summary>
    private CancellationTokenSource? _reconnectCts;
    /// <summary>
    /// Set by StopAsync so that a Closed event after a requested stop does not start reconnecting.
    /// Each StartAsync clears it again.
    /// </summary>
    private bool _stopping;
    public ConnectionState State { get; private set; } = ConnectionState.Disconnected;
    public event EventHandler<object>? EventReceived;
    public event EventHandler<ConnectionState>? StateChanged;

    public async Task StartAsync(CancellationToken ct = default)
    {
        // The lock is held for the whole method, so a concurrent StartAsync or StopAsync cannot
        // build, start or dispose the hub at the same moment.
        await _connectionLock.WaitAsync(ct);
        try
        {
            _stopping = false;
            if (_hub is null)
            {
                // SignalR calls the token provider on every connect and reconnect, so a refreshed
                // token is picked up. Automatic reconnect retries immediately, then after 2, 5, 10
                // and 30 seconds, and after those five attempts fail the hub closes.
                _hub = new HubConnectionBuilder()
                    .WithUrl(new Uri(settings.Current, "hubs/chat"), o => o.AccessTokenProvider =
                        () => auth.GetAccessTokenAsync())
                    .WithAutomaticReconnect(
                        [TimeSpan.Zero, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
                         TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30)])
                    .Build();
                // The registered names must match the cases in ParseEvent. A name missing here is
                // never received, and a name missing from the switch parses to null and is
                // dropped.
                Register("MessageCreated"); Register("MessageUpdated"); Register("MessageReactionsChanged"); Register("MessageDeleted"); Register("MessageDelivered");
                Register("MessageRead"); Register("UserPresenceChanged"); Register("PresenceSnapshot");
                Register("UserAvatarChanged"); Register("GroupAvatarChanged"); Register("UserTypingChanged"); Register("ChatCreated"); Register("ChatRemoved");
                Register("UserDeactivated"); Register("UserDeleted"); Register("SessionRevoked");
                Register("CallInvite"); Register("CallAccepted"); Register("CallRejected");
                Register("CallEnded"); Register("CallSignal"); Register("CallHistoryChanged");
                Register("ConferenceModeration");
                Register("ConferencePresenceChanged"); Register("ConferenceAvailable");
                _hub.Reconnecting += _ => { SetState(ConnectionState.Reconnecting); return Task.CompletedTask; };
                _hub.Reconnected += _ => { SetState(ConnectionState.Connected); return Task.CompletedTask; };
                // Unless StopAsync asked for the close, the state becomes ConnectionLost and the
                // background loop takes over from SignalR's own retries.
                _hub.Closed += _ =>
                {
                    if (!_stopping)
                    {
                        SetState(ConnectionState.ConnectionLost);
                        BeginBackgroundReconnect();
                    }
                    return Task.CompletedTask;
                };
            }
            // A hub that is connected, connecting or reconnecting is left alone, so a repeated
            // call returns without touching State.
            if (_hub.State != HubConnectionState.Disconnected) return;
            SetState(ConnectionState.Connecting);
            try
            {
                await _hub.StartAsync(ct);
                SetState(ConnectionState.Connected);
            }
            catch
            {
                // The failure is reported as ServerUnavailable and rethrown, so both the caller
                // and the reconnect loop see it.
                SetState(ConnectionState.ServerUnavailable);
                throw;
            }
        }
        finally
        {
            _connectionLock.Release();
        }
    }

    private void BeginBackgroundReconnect()
    {
        // Cancels any earlier loop before starting a new one, so an older loop ends at its next
        // delay or start.
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = new CancellationTokenSource();
        // Not awaited, so the Closed handler returns at once while the loop runs in the
        // background.
        _ = ReconnectUntilAvailableAsync(_reconnectCts.Token);
    }

    private async Task ReconnectUntilAvailableAsync(CancellationToken ct)
    {
        // Seconds to wait before each attempt: 2, 5, 10, 30, then 60 for every later attempt. For
        // example, attempt 7 uses index Math.Min(7, 4) = 4, which is 60 s.
        var delays = new[] { 2, 5, 10, 30, 60 };
        var attempt = 0;
        while (!ct.IsCancellationRequested && !_stopping)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(delays[Math.Min(attempt, delays.Length - 1)]), ct);
                await StartAsync(ct);
                // StartAsync also returns quietly when the hub is already connecting, so the loop
                // ends only once State is Connected; otherwise it waits and tries again.
                if (State == ConnectionState.Connected) break;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only cancellation of this loop's own token ends it. Any other failure is
                // reported as ServerUnavailable and is followed by the next, longer delay.
                break;
            }
            catch
            {
                SetState(ConnectionState.ServerUnavailable);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Each event arrives as a raw JsonElement and is parsed by its name. Events that parse to null
    /// are not raised.
    /// </summary>
    private void Register(string name) => _hub!.On<JsonElement>(name, payload =>
    {
        var message = ParseEvent(name, payload);
        if (message is not null)
            EventReceived?.Invoke(this, message);
    });

    /// <summary>
    /// Message, chat and receipt events may arrive wrapped in an object with a "message", "chat" or
    /// "receipt" property. The inner element is used when that property is present, otherwise the
    /// whole payload is. For example, {"message":{…}} under MessageCreated yields the inner object,
    /// which is deserialized to MessageDto and wrapped in MessageCreatedEvent.
    /// </summary>
    private static object? ParseEvent(string name, JsonElement payload)
    {
        var body = payload;
        if (name is "MessageCreated" or "MessageUpdated" && payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("message", out var messageElement)) body = messageElement;
        if (name == "ChatCreated" && payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("chat", out var chatElement)) body = chatElement;
        if (name is "MessageDelivered" or "MessageRead" && payload.ValueKind == JsonValueKind.Object &&
            payload.TryGetProperty("receipt", out var receiptElement)) body = receiptElement;
        // Unknown names give null. For the wrapped cases, a body that deserializes to null also
        // gives null, and SessionRevoked and UserDeactivated share one UserStateEvent type.
        return name switch
        {
            "MessageCreated" => JsonSerializer.Deserialize<MessageDto>(body, RealtimeJson) is { } message ? new MessageCreatedEvent(message) : null,
            "MessageUpdated" => JsonSerializer.Deserialize<MessageDto>(body, RealtimeJson) is { } message ? new MessageChangedEvent(message) : null,
            "MessageReactionsChanged" => JsonSerializer.Deserialize<MessageReactionsChangedEvent>(body, RealtimeJson),
            "MessageDeleted" => JsonSerializer.Deserialize<MessageDeletedEvent>(body, RealtimeJson),
            "MessageDelivered" => new MessageDeliveredEvent(ParseReceipt(body, "deliveredAt")),
            "MessageRead" => new MessageReadEvent(ParseReceipt(body, "readAt")),
            "UserPresenceChanged" => JsonSerializer.Deserialize<PresenceChangedEvent>(body, RealtimeJson),
            "PresenceSnapshot" => JsonSerializer.Deserialize<PresenceSnapshotEvent>(body, RealtimeJson),
            "UserAvatarChanged" => JsonSerializer.Deserialize<UserAvatarChangedEvent>(body, RealtimeJson),
            "GroupAvatarChanged" => JsonSerializer.Deserialize<GroupAvatarChangedEvent>(body, RealtimeJson),
            "UserTypingChanged" => JsonSerializer.Deserialize<UserTypingChangedEvent>(body, RealtimeJson),
            "ChatCreated" => JsonSerializer.Deserialize<ChatDto>(body, RealtimeJson) is { } chat ? new ChatCreatedEvent(chat) : null,
            "ChatRemoved" => JsonSerializer.Deserialize<ChatRemovedEvent>(body, RealtimeJson),
            "SessionRevoked" or "UserDeactivated" => JsonSerializer.Deserialize<UserStateEvent>(body, RealtimeJson),
            "UserDeleted" => JsonSerializer.Deserialize<UserDeletedEvent>(body, RealtimeJson),
            "CallInvite" => JsonSerializer.Deserialize<CallInviteEvent>(body, RealtimeJson),
            "CallAccepted" => JsonSerializer.Deserialize<CallAcceptedEvent>(body, RealtimeJson),
            "CallRejected" => JsonSerializer.Deserialize<CallRejectedEvent>(body, RealtimeJson),
            "CallEnded" => JsonSerializer.Deserialize<CallEndedEvent>(body, RealtimeJson),
            "CallSignal" => JsonSerializer.Deserialize<CallSignalEvent>(body, RealtimeJson),
            "CallHistoryChanged" => JsonSerializer.Deserialize<CallHistoryChangedEvent>(body, RealtimeJson),
            "ConferenceModeration" => JsonSerializer.Deserialize<ConferenceModerationEvent>(body, RealtimeJson),
            "ConferencePresenceChanged" => JsonSerializer.Deserialize<ConferencePresenceEvent>(body, RealtimeJson),
            "ConferenceAvailable" => JsonSerializer.Deserialize<ConferenceAvailableEvent>(body, RealtimeJson),
            _ => null,
        };
    }

    /// <summary>
    /// Tries each name in order and returns the first property holding a GUID string that parses,
    /// or Guid.Empty if none does. A JSON null value yields a null string, which fails to parse, so
    /// the next name is tried.
    /// </summary>
    internal static Guid GetGuid(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            if (element.TryGetProperty(name, out var value) &&
                Guid.TryParse(value.GetString(), out var id)) return id;
        }
        return Guid.Empty;
    }

    internal static DateTimeOffset GetTimestamp(JsonElement element, params string[] names)
    {
        foreach (var name in names)
        {
            // Returns the first value that parses as a timestamp; if none does, the result is
            // default(DateTimeOffset).
            // A null or non-string value does not parse, so the next name is tried.
            if (element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String &&
                value.TryGetDateTimeOffset(out var timestamp))
                return timestamp;
        }
        return default;
    }

    /// <summary>
    /// Accepts both field spellings a receipt may use. A read receipt carrying lastReadMessageId
    /// and readByUserId but no messageId or userId still fills both fields. The time is taken from
    /// "at", or else from readAt or deliveredAt.
    /// </summary>
    private static MessageReceiptEvent ParseReceipt(JsonElement body, string timeProperty) => new(
        GetGuid(body, "chatId"), GetGuid(body, "messageId", "lastReadMessageId"),
        GetGuid(body, "userId", "readByUserId", "deliveredToUserId"),
        GetTimestamp(body, "at", timeProperty));

    public async Task StopAsync(CancellationToken ct = default)
    {
        // Set before cancelling, so the Closed handler and a running loop see the stop straight
        // away.
        _stopping = true;
        _reconnectCts?.Cancel();
        _reconnectCts?.Dispose();
        _reconnectCts = null;
        // The lock waits out a StartAsync of the reconnect loop, which the cancel above ends; that
        // start may have cleared the flag, so it is set again before the hub is stopped.
        await _connectionLock.WaitAsync(ct);
        try
        {
            _stopping = true;
            if (_hub is not null)
            {
                // Stopping raises Closed, which sees _stopping and does not reconnect. The hub is
                // then disposed and dropped, so the next StartAsync builds a fresh one with its
                // handlers wired again.
                await _hub.StopAsync(ct);
                await _hub.DisposeAsync();
                _hub = null;
            }
        }
        finally
        {
            _connectionLock.Release();
        }
        // Raised after the lock is released, and also when no hub existed.
        SetState(ConnectionState.Disconnected);
    }
    /// <summary>
    /// Skipped without error unless the hub is Connected, so typing updates made while reconnecting
    /// are lost.
    /// </summary>
    public Task SetTypingAsync(Guid chatId, bool isTyping, CancellationToken ct = default,
        string? activity = null) =>
        _hub?.State == HubConnectionState.Connected
            ? _hub.SendCoreAsync("SetTyping", [chatId, isTyping, activity], ct)
            : Task.CompletedTask;
    /// <summary>
    /// Unlike the other commands, this uses InvokeAsync, so the task completes only after the hub
    /// method returns and it carries any server error.
    /// </summary>
    public Task JoinChatAsync(Guid chatId, CancellationToken ct = default) =>
        _hub?.State == HubConnectionState.Connected
            ? _hub.InvokeAsync("JoinChat", chatId, ct)
            : Task.CompletedTask;

    public Task RequestPresenceSnapshotAsync(CancellationToken ct = default) =>
        _hub?.State == HubConnectionState.Connected
            ? _hub.SendCoreAsync("RequestPresenceSnapshot", [], ct)
            : Task.CompletedTask;

    public Task RequestActiveConferencesAsync(CancellationToken ct = default) =>
        _hub?.State == HubConnectionState.Connected
            ? _hub.SendCoreAsync("RequestActiveConferences", [], ct)
            : Task.CompletedTask;
    public Task StartCallAsync(Guid targetUserId, Guid callId, bool isVideo,
        CancellationToken ct = default) => Send("StartCall", [targetUserId, callId, isVideo], ct);
    public Task AcceptCallAsync(Guid targetUserId, Guid callId, CancellationToken ct = default) =>
        Send("AcceptCall", [targetUserId, callId], ct);
    public Task RejectCallAsync(Guid targetUserId, Guid callId, string reason,
        CancellationToken ct = default) => Send("RejectCall", [targetUserId, callId, reason], ct);
    public Task EndCallAsync(Guid targetUserId, Guid callId, CancellationToken ct = default) =>
        Send("EndCall", [targetUserId, callId], ct);
    public Task RelayCallSignalAsync(Guid targetUserId, Guid callId, string kind, string payload,
        CancellationToken ct = default) => Send("RelayCallSignal",
        [targetUserId, callId, kind, payload], ct);

    public Task ModerateConferenceAsync(Guid chatId, Guid targetUserId, string action,
        CancellationToken ct = default) => Send("ModerateConference",
        [chatId, targetUserId, action], ct);

    public Task EndConferenceAsync(Guid chatId, CancellationToken ct = default) =>
        Send("EndConference", [chatId], ct);

    public Task SetConferencePresenceAsync(Guid chatId, Guid sessionId, bool joined,
        CancellationToken ct = default) =>
        Send("SetConferencePresence", [chatId, sessionId, joined], ct);

    /// <summary>
    /// Shared by the call and conference commands. It sends without waiting for a server result and
    /// does nothing unless the hub is Connected.
    /// </summary>
    private Task Send(string method, object?[] args, CancellationToken ct) =>
        _hub?.State == HubConnectionState.Connected
            ? _hub.SendCoreAsync(method, args, ct)
            : Task.CompletedTask;
    /// <summary>
    /// Handlers run synchronously on the thread that changed the state, which may be the background
    /// reconnect loop or a hub callback.
    /// </summary>
    private void SetState(ConnectionState value) { State = value; StateChanged?.Invoke(this, value); }

    /// <summary>
    /// Stops first so that no start or stop still holds the lock when it is disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _connectionLock.Dispose();
    }
}
