/*
 * Checks the desktop client's account, chat, message and realtime jobs end to end against the
 * shared server fixture. Each test makes its users through the fixture, then drives each user's
 * Api, Auth, Realtime and local stores and compares what comes back. Live behaviour is checked
 * with NextAsync on the receiving client, which awaits the next realtime event of a given type,
 * optionally matching a predicate. Users that need no live events are made with connect: false,
 * and a test that wants one online later calls Realtime.StartAsync itself. The xUnit "server"
 * collection shares one fixture and its Store between these tests, and one test edits that Store
 * directly under its Sync lock.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;

namespace Messenger.Desktop.Tests;

/// <summary>The client's accounts, chats, messages and realtime jobs against the stand-in server.</summary>
[Collection("server")]
public sealed class ChatJobTests(ServerFixture server)
{
    [Fact]
    public async Task Connection_ReportsReadyServer_AndAnUnreachableOneAsUnavailable()
    {
        // The user is made without a realtime connection because this test starts one itself, and
        // expects it to fail once the address is changed.
        await using var client = await server.NewUserAsync("Связь", connect: false);
        Assert.True((await client.Api.CheckConnectionAsync()).Success);
        // Binding to port 0 lets the operating system pick a free port. Stopping the listener
        // straight away leaves a port number that nothing answers on.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // Once this address is saved, the same client's next connection check and realtime start
        // both use the closed port, as the assertions that follow show.
        await client.Settings.SaveAsync($"127.0.0.1:{closedPort}");
        Assert.Equal(new(false, "Сервер недоступен"), await client.Api.CheckConnectionAsync());
        // The main window's banner reads this state.
        await Assert.ThrowsAnyAsync<Exception>(() => client.Realtime.StartAsync());
        // ThrowsAnyAsync accepts any exception type from the failed start. The state must still
        // end as ServerUnavailable, not stay at an earlier value.
        Assert.Equal(ConnectionState.ServerUnavailable, client.Realtime.State);
    }

    [Fact]
    public async Task SignIn_GivesTheUser_AndWrongPasswordIsRefused()
    {
        await using var admin = await server.AdminAsync();
        Assert.Equal(ServerFixture.AdminLogin, (await admin.Api.GetOwnProfileAsync()).Login);
        // A fresh TestClient with no session makes the bad attempt, so the admin's signed-in
        // client is left untouched. Both the 401 status and the exact message are checked.
        var error = await Assert.ThrowsAsync<ApiException>(() => new TestClient(server.Url).Auth.LoginAsync(ServerFixture.AdminLogin, "wrong"));
        Assert.Equal((HttpStatusCode.Unauthorized, "Неверный логин или пароль."), (error.Status, error.Message));
    }

    [Fact]
    public async Task SavedSession_IsRestoredAfterARestart_AndSignOutEndsIt()
    {
        await using var before = await server.NewUserAsync("Запомненный", connect: false);
        // The remember flag and login are saved so that a second client over the same folder can
        // read them back.
        await before.Preferences.SaveAsync(new LoginPreferences(true, before.Auth.CurrentUser!.Login));
        // The second client gets the first one's Root folder and Sessions store, so it starts from
        // the data the first one wrote.
        await using var after = new TestClient(server.Url, before.Root, before.Sessions);
        Assert.Equal(new LoginPreferences(true, before.Auth.CurrentUser.Login), await after.Preferences.LoadAsync());
        // RestoreAsync returns true only after the stored session was accepted. The matching Id
        // and the working chat list show that the restored token authorizes calls.
        Assert.True(await after.Auth.RestoreAsync());
        Assert.Equal(before.Id, after.Id);
        Assert.NotNull(await after.Api.GetChatsAsync());

        // Signing out clears the stored session. Because both clients shared one session, the
        // first client's refresh with its own token then returns null rather than a new token.
        await after.Auth.LogoutAsync();
        Assert.Null(await after.Sessions.LoadAsync());
        Assert.Null(await before.Auth.RefreshAccessTokenAsync(await before.Auth.GetAccessTokenAsync()));
    }

    [Fact]
    public async Task OwnProfile_IsSaved_AndBecomesTheCurrentUser()
    {
        await using var user = await server.NewUserAsync("Профиль", connect: false);
        // The last name is padded with spaces and the third field is empty. The expected display
        // name shows that the last name is trimmed, that last and first names are joined by a
        // single space, and that the empty field adds nothing.
        var updated = await user.Api.UpdateOwnProfileAsync(new UpdateOwnProfileRequest(" Иванов ", "Иван", "", "12345", "Дежурю по средам"));
        // The server answer alone does not change the client. UpdateCurrentUserAsync must be
        // called so that CurrentUser and the saved session both carry the new profile, which the
        // next two assertions check.
        await user.Auth.UpdateCurrentUserAsync(updated);
        var current = user.Auth.CurrentUser!;
        Assert.Equal(("Иванов Иван", "Иванов", "Иван", "12345", "Дежурю по средам"), (current.DisplayName, current.LastName, current.FirstName, current.Phone, current.About));
        Assert.Equal("Иванов Иван", (await user.Sessions.LoadAsync())!.Tokens.User.DisplayName);
    }

    [Fact]
    public async Task ExpiredAccessToken_IsRenewedOnce_AndTheCallRetried()
    {
        await using var user = await server.NewUserAsync("Истёкший", connect: false);
        // Edits to the fixture's store are made under its Sync lock. Setting AccessExpiresAt one
        // second in the past expires every access token this user holds, without waiting.
        lock (server.Store.Sync)
            foreach (var session in server.Store.Sessions.Where(s => s.UserId == user.Id))
                session.AccessExpiresAt = DateTimeOffset.UtcNow.AddSeconds(-1);
        // The token is read before the profile call. The call still succeeds and the token read
        // afterwards differs, which shows that the call renewed the token and was sent again.
        var stale = await user.Auth.GetAccessTokenAsync();
        Assert.Equal(user.Id, (await user.Api.GetOwnProfileAsync()).Id);
        var renewed = await user.Auth.GetAccessTokenAsync();
        Assert.NotEqual(stale, renewed);
        // Two callers that saw the same rejected token share one refresh.
        var both = await Task.WhenAll(user.Auth.RefreshAccessTokenAsync(renewed), user.Auth.RefreshAccessTokenAsync(renewed));
        // Both concurrent refreshes of the same rejected token must yield the same non-null token,
        // not two different ones.
        Assert.NotNull(both[0]);
        Assert.Equal(both[0], both[1]);
        // Removing every server session for the user makes the next refresh fail, and
        // RefreshAccessTokenAsync reports that failure by returning null instead of throwing.
        lock (server.Store.Sync) server.Store.Sessions.RemoveAll(s => s.UserId == user.Id);
        Assert.Null(await user.Auth.RefreshAccessTokenAsync(both[0]!));
    }

    [Fact]
    public async Task TemporaryPassword_MustBeChanged_ThenTheNewOneSignsIn()
    {
        await using var admin = await server.AdminAsync();
        // Eight hex digits of a new GUID keep the login unique on a server that every test in the
        // collection shares.
        var login = "temp" + Guid.NewGuid().ToString("N")[..8];
        await admin.Api.CreateUserAsync(new CreateUserRequest(login, "Temp#Pass2026", "Временный", "", "", "User"));
        var client = new TestClient(server.Url);
        // The create request leaves MustChangePassword at its default, and the first sign-in
        // reports that a change is required.
        Assert.True((await client.Auth.LoginAsync(login, "Temp#Pass2026")).MustChangePassword);
        // A too-short new password is refused with ApiException. The temporary password still
        // works afterwards, so the refused attempt changed nothing.
        await Assert.ThrowsAsync<ApiException>(() => client.Auth.ChangePasswordAsync("Temp#Pass2026", "short"));
        await client.Auth.ChangePasswordAsync("Temp#Pass2026", "Fresh#Pass2026");
        // A separate client signs in with the new password, proving the change took effect on the
        // server and not only in this client.
        Assert.False((await new TestClient(server.Url).Auth.LoginAsync(login, "Fresh#Pass2026")).MustChangePassword);
    }

    [Fact]
    public async Task PeopleSearch_PagesAndExcludesChatMembers()
    {
        await using var me = await server.NewUserAsync("Искатель", connect: false);
        // The random tag makes these three users the only matches for the search.
        var tag = "Поиск" + Guid.NewGuid().ToString("N")[..6];
        var found = new List<TestClient>();
        for (var i = 0; i < 3; i++) found.Add(await server.NewUserAsync(tag, connect: false));
        // With a page size of 2, three matches give 2 items on page 1 and 1 item on page 2, while
        // both pages report a TotalCount of 3.
        var first = await me.Api.SearchUsersAsync(tag, 1, 2);
        var second = await me.Api.SearchUsersAsync(tag, 2, 2);
        Assert.Equal((3, 2, 1), (first.TotalCount, first.Items.Count, second.Items.Count));
        // found[0] joins the group, so the candidate search must leave it out. That leaves the
        // other two tagged users, and the searcher's own name does not contain the tag.
        var group = await me.Api.CreateGroupChatAsync("Поисковая", [found[0].Id]);
        var candidates = await me.Api.SearchGroupCandidatesAsync(group.Id, tag);
        Assert.DoesNotContain(candidates.Items, u => u.Id == found[0].Id);
        Assert.Equal(2, candidates.TotalCount);
    }

    [Fact]
    public async Task PrivateChat_IsCreatedOnce_AndNamedAfterTheOtherPerson()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        // Boris learns of the new chat live through ChatCreatedEvent. The predicate skips any
        // other chat events he may receive.
        var created = await boris.NextAsync<ChatCreatedEvent>(e => e.Chat.Id == chat.Id);
        // A private chat is named after the other person for each viewer: Anna sees Boris's name
        // and Boris's event carries Anna's.
        Assert.Equal(("Private", "Борис Тестов", "Анна Тестов"), (chat.Type, chat.Name, created.Chat.Name));
        // Creating the same pair from the other side returns the existing chat's Id instead of
        // making a second chat.
        Assert.Equal(chat.Id, (await boris.Api.CreatePrivateChatAsync(anna.Id)).Id);
        // A private chat with oneself is refused.
        await Assert.ThrowsAsync<ApiException>(() => anna.Api.CreatePrivateChatAsync(anna.Id));
    }

    [Fact]
    public async Task GroupChat_HasOwnerAndMembers_ForEveryMember()
    {
        await using var owner = await server.NewUserAsync("Владелец");
        await using var member = await server.NewUserAsync("Участник");
        // The padded name comes back trimmed. The participant count of 2 includes the owner, who
        // was not in the member list passed in.
        var group = await owner.Api.CreateGroupChatAsync("  Команда  ", [member.Id]);
        Assert.Equal(("Group", "Команда", owner.Id, 2), (group.Type, group.Name, group.CreatedBy, group.Participants.Count));
        // Assert.Single with a predicate requires the group to appear exactly once in the member's
        // chat list.
        var seen = Assert.Single(await member.Api.GetChatsAsync(), c => c.Id == group.Id);
        // A member added at creation is not an admin of the group.
        Assert.False(seen.MemberPermissions!.Single(p => p.UserId == member.Id).IsAdmin);
        // A name that is blank after trimming is refused.
        await Assert.ThrowsAsync<ApiException>(() => owner.Api.CreateGroupChatAsync(" ", [member.Id]));
    }

    [Fact]
    public async Task SentMessage_WithReplyAndMention_ReachesTheOtherUserLive()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreateGroupChatAsync("Обсуждение", [boris.Id]);
        await boris.Realtime.JoinChatAsync(chat.Id);
        var first = await boris.Api.SendMessageAsync(chat.Id, "Вопрос");
        // The text is sent padded, with a reply to Boris's question and a mention of Boris. The
        // live copy must carry the trimmed text, the quoted reply text and the mention's user id.
        var reply = await anna.Api.SendMessageAsync(chat.Id, " Ответ @Борис ", first.Id, [boris.Id]);
        var live = await boris.NextAsync<MessageCreatedEvent>(e => e.Message.Id == reply.Id);
        Assert.Equal(("Ответ @Борис", "Вопрос", boris.Id), (live.Message.Text, live.Message.ReplyTo!.Text, live.Message.Mentions!.Single().UserId));
        var borisChat = (await boris.Api.GetChatAsync(chat.Id));
        // The mention flag, an unread count of 1 and the last text are read back from Boris's
        // view. His own question does not count as unread.
        Assert.True(borisChat.HasUnreadMention);
        Assert.Equal((1, "Ответ @Борис"), (borisChat.UnreadCount, borisChat.LastMessageText));
    }

    [Fact]
    public async Task OlderHistory_IsPagedBackwards_WithoutGapsOrRepeats()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        // Messages m1 to m5 are sent one after another, so their CreatedAt values follow that
        // order.
        for (var i = 1; i <= 5; i++) await anna.Api.SendMessageAsync(chat.Id, "m" + i);
        // The newest page of size 2 holds m4 and m5 in ascending order, so Items[0] is the oldest
        // message shown.
        var latest = await boris.Api.GetMessagesAsync(chat.Id, pageSize: 2);
        // Each older page is requested with both the CreatedAt and the Id of the oldest message
        // already held. Traced: m4 then gives m2 and m3, m2 then gives m1 alone, and HasMore turns
        // false.
        var older = await boris.Api.GetMessagesAsync(chat.Id, latest.Items[0].CreatedAt, pageSize: 2, beforeId: latest.Items[0].Id);
        var oldest = await boris.Api.GetMessagesAsync(chat.Id, older.Items[0].CreatedAt, pageSize: 2, beforeId: older.Items[0].Id);
        Assert.Equal(["m1", "m2", "m3", "m4", "m5"], oldest.Items.Concat(older.Items).Concat(latest.Items).Select(m => m.Text));
        Assert.False(oldest.HasMore);
        // after is exclusive: starting from m3's time, the result is m4 and m5, without m3.
        var after = await boris.Api.GetMessagesAsync(chat.Id, after: older.Items[1].CreatedAt);
        Assert.Equal(["m4", "m5"], after.Items.Select(m => m.Text));
    }

    [Fact]
    public async Task Sync_GivesTheLatestPage_ThenOnlyWhatChangedSinceTheCursor()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        for (var i = 1; i <= 3; i++) await anna.Api.SendMessageAsync(chat.Id, "s" + i);
        // The first sync has no cursor, so it reports Reset and returns only the newest 2 of 3
        // messages. HasOlder tells that s1 still lies before them.
        var start = (await boris.Api.GetChatChangesAsync(chat.Id, pageSize: 2))!;
        Assert.Equal((true, true), (start.Reset, start.HasOlder));
        Assert.Equal(["s2", "s3"], start.Messages.Select(m => m.Text));
        // s4 is sent and then deleted, and s5 is sent after it. This creates two changes after the
        // cursor.
        var fresh = await anna.Api.SendMessageAsync(chat.Id, "s4");
        await anna.Api.DeleteMessageForEveryoneAsync(fresh.Id);
        await anna.Api.SendMessageAsync(chat.Id, "s5");
        // With a page size of 1, the first change returned is s4 marked as deleted, and HasMore is
        // set because s5 is still pending. Reset is false because a cursor was given.
        var next = (await boris.Api.GetChatChangesAsync(chat.Id, start.Cursor, pageSize: 1))!;
        Assert.Equal((false, true), (next.Reset, next.HasMore));
        Assert.True(Assert.Single(next.Messages).IsDeleted);
        // Continuing from the new cursor returns only s5. A sync from the cursor after that
        // returns nothing.
        var last = (await boris.Api.GetChatChangesAsync(chat.Id, next.Cursor))!;
        Assert.Equal(["s5"], last.Messages.Select(m => m.Text));
        Assert.Empty((await boris.Api.GetChatChangesAsync(chat.Id, last.Cursor))!.Messages);
    }

    [Fact]
    public async Task ReadAndDeliveredReceipts_ReachTheSenderLive()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var message = await anna.Api.SendMessageAsync(chat.Id, "Дошло?");
        // Marking the message delivered sends Anna a receipt event naming the message and Boris.
        // Her chat's last-message status becomes Delivered.
        await boris.Api.MarkDeliveredAsync(message.Id);
        var delivered = await anna.NextAsync<MessageDeliveredEvent>();
        Assert.Equal((message.Id, boris.Id), (delivered.Receipt.MessageId, delivered.Receipt.UserId));
        Assert.Equal("Delivered", (await anna.Api.GetChatAsync(chat.Id)).LastMessageStatus);
        // Reading is marked for the whole chat, not for one message. The receipt time is not
        // earlier than the message's CreatedAt.
        await boris.Api.MarkReadAsync(chat.Id);
        var read = await anna.NextAsync<MessageReadEvent>();
        Assert.Equal((chat.Id, boris.Id), (read.Receipt.ChatId, read.Receipt.UserId));
        Assert.True(read.Receipt.At >= message.CreatedAt);
        // After the read, the message status on Anna's side is Read and Boris's unread count falls
        // to 0.
        Assert.Equal(("Read", 0), ((await anna.Api.GetMessagesAsync(chat.Id)).Items[0].Status, (await boris.Api.GetChatAsync(chat.Id)).UnreadCount));
    }

    [Fact]
    public async Task Typing_ReachesTheOtherMember_WithItsActivity()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        // The activity string is passed through unchanged. Boris's event carries the chat, the
        // user, the user's display name and the activity.
        await anna.Realtime.SetTypingAsync(chat.Id, true, activity: "voice");
        var typing = await boris.NextAsync<UserTypingChangedEvent>();
        Assert.Equal((chat.Id, anna.Id, "Анна Тестов", true, "voice"), (typing.ChatId, typing.UserId, typing.DisplayName, typing.IsTyping, typing.Activity));
    }

    [Fact]
    public async Task Presence_GoesOnlineAndOffline_AndTheSnapshotListsWhoIsOn()
    {
        await using var watcher = await server.NewUserAsync("Наблюдатель");
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        // Anna connects only now, after the watcher is already online, so the watcher sees her go
        // online.
        await anna.Realtime.StartAsync();
        Assert.True((await watcher.NextAsync<PresenceChangedEvent>(e => e.UserId == anna.Id)).IsOnline);
        // The snapshot comes back as a PresenceSnapshotEvent that lists every user online at that
        // moment.
        await watcher.Realtime.RequestPresenceSnapshotAsync();
        Assert.Contains(anna.Id, (await watcher.NextAsync<PresenceSnapshotEvent>()).OnlineUserIds);
        // Stopping Anna's connection makes the watcher see her offline, with a LastSeenAt value
        // set.
        await anna.Realtime.StopAsync();
        var offline = await watcher.NextAsync<PresenceChangedEvent>(e => e.UserId == anna.Id);
        Assert.False(offline.IsOnline);
        Assert.NotNull(offline.LastSeenAt);
    }

    [Fact]
    public async Task Reactions_Toggle_WithIsMinePerMember_AndDetails()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var message = await anna.Api.SendMessageAsync(chat.Id, "Отлично");
        await anna.Api.ToggleReactionAsync(message.Id, "👍");
        // After both users toggle the same emoji on, there is one reaction with a count of 2, and
        // IsMine is true from Boris's side.
        var afterBoris = await boris.Api.ToggleReactionAsync(message.Id, "👍");
        Assert.Equal(new ReactionDto("👍", 2, true), Assert.Single(afterBoris));
        // Anna's event is awaited until the count reaches 2. IsMine is computed for each receiver,
        // so it is true for her as well.
        var annaView = await anna.NextAsync<MessageReactionsChangedEvent>(e => e.Reactions.Any(r => r.Count == 2));
        Assert.True(annaView.Reactions.Single().IsMine);
        Assert.Equal(2, (await anna.Api.GetReactionDetailsAsync(message.Id)).Count);
        // A second toggle by Boris removes his reaction: the count falls to 1 and IsMine becomes
        // false for him.
        Assert.Equal(new ReactionDto("👍", 1, false), Assert.Single(await boris.Api.ToggleReactionAsync(message.Id, "👍")));
    }

    [Fact]
    public async Task Favourites_AreKeptPerUser()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var message = await anna.Api.SendMessageAsync(chat.Id, "Сохрани");
        // Favourites are stored per user: Boris's favourite is flagged IsFavorite in his list and
        // does not appear in Anna's.
        await boris.Api.AddFavoriteAsync(message.Id);
        Assert.True(Assert.Single(await boris.Api.GetFavoriteMessagesAsync()).IsFavorite);
        Assert.Empty(await anna.Api.GetFavoriteMessagesAsync());
        await boris.Api.RemoveFavoriteAsync(message.Id);
        Assert.Empty(await boris.Api.GetFavoriteMessagesAsync());
    }

    [Fact]
    public async Task Forward_CopiesIntoEveryChosenChat_NamingTheAuthor()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        // Only Boris connects, because only he awaits a live event.
        await using var boris = await server.NewUserAsync("Борис");
        await using var vera = await server.NewUserAsync("Вера", connect: false);
        var source = await anna.Api.CreatePrivateChatAsync(vera.Id);
        var message = await vera.Api.SendMessageAsync(source.Id, "Новость");
        var toBoris = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var group = await anna.Api.CreateGroupChatAsync("Все", [boris.Id]);
        // Forwarding to two chats returns one copy for each chat, in the order the chat ids were
        // given.
        var copies = await anna.Api.ForwardMessageAsync(message.Id, [toBoris.Id, group.Id]);
        Assert.Equal([toBoris.Id, group.Id], copies.Select(c => c.ChatId));
        var live = await boris.NextAsync<MessageCreatedEvent>(e => e.Message.ChatId == group.Id);
        // The copy's sender is Anna, who forwarded it, while it keeps Vera's name and the source
        // message's Id as its origin.
        Assert.Equal(("Новость", "Вера Тестов", message.Id, anna.Id), (live.Message.Text, live.Message.ForwardedFromSenderName, live.Message.ForwardedFromMessageId, live.Message.SenderId));
    }

    [Fact]
    public async Task DeleteForEveryone_LeavesAPlaceholder_AndOnlyTheAuthorMayDoIt()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var message = await anna.Api.SendMessageAsync(chat.Id, "Ошибка");
        // Boris is not the author, so deleting for everyone answers 403 Forbidden.
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(() => boris.Api.DeleteMessageForEveryoneAsync(message.Id))).Status);
        await anna.Api.DeleteMessageForEveryoneAsync(message.Id);
        var updated = await boris.NextAsync<MessageChangedEvent>(e => e.Message.Id == message.Id);
        // The deleted message is kept as a placeholder, with IsDeleted set and its text emptied,
        // and members receive it as a MessageChangedEvent.
        Assert.Equal((true, ""), (updated.Message.IsDeleted, updated.Message.Text));
    }

    [Fact]
    public async Task MessageInfo_ListsEachRecipientsDeliveryAndReadTimes()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        await using var vera = await server.NewUserAsync("Вера", connect: false);
        var group = await anna.Api.CreateGroupChatAsync("Отчёт", [boris.Id, vera.Id]);
        var message = await anna.Api.SendMessageAsync(group.Id, "Прочтите");
        // Boris only marks the chat read and never marks the message delivered, yet the message
        // info still gives him a ReadAt.
        await boris.Api.MarkReadAsync(group.Id);
        await vera.Api.MarkDeliveredAsync(message.Id);
        var info = await anna.Api.GetMessageInfoAsync(message.Id);
        var byUser = info.Recipients.ToDictionary(r => r.UserId);
        // The recipient list has two entries, Boris and Vera, and leaves out Anna as the sender.
        Assert.Equal(2, byUser.Count);
        Assert.NotNull(byUser[boris.Id].ReadAt);
        Assert.Equal((true, false), (byUser[vera.Id].DeliveredAt is not null, byUser[vera.Id].ReadAt is not null));
        // The status stays Delivered because Vera has not read the message, even though Boris has.
        Assert.Equal("Delivered", (await anna.Api.GetMessagesAsync(group.Id)).Items[0].Status);
    }

    [Fact]
    public async Task ClearAndClose_AffectOnlyTheUserWhoAsks()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        await anna.Api.SendMessageAsync(chat.Id, "Старое");
        // Clearing hides the chat's existing messages for Boris only. Anna still sees her message.
        await boris.Api.ClearChatAsync(chat.Id);
        // The client then drops its local copy, which here was never written.
        await new ProtectedChatHistoryStore(boris.Root).RemoveAsync(new HistoryAccount(server.Url, boris.Id), chat.Id);
        Assert.Empty((await boris.Api.GetMessagesAsync(chat.Id)).Items);
        Assert.Single((await anna.Api.GetMessagesAsync(chat.Id)).Items);
        // Closing removes the chat from Boris's list, but a search of closed chats still finds it.
        // Anna's list still has it.
        await boris.Api.CloseChatAsync(chat.Id);
        Assert.DoesNotContain(await boris.Api.GetChatsAsync(), c => c.Id == chat.Id);
        Assert.Contains(await boris.Api.SearchClosedChatsAsync("Анна"), c => c.Id == chat.Id);
        Assert.Contains(await anna.Api.GetChatsAsync(), c => c.Id == chat.Id);
        // A new message from Anna brings the chat back into Boris's list. His history holds only
        // this message, because the clear still applies to the older one.
        await anna.Api.SendMessageAsync(chat.Id, "Новое");
        Assert.Contains(await boris.Api.GetChatsAsync(), c => c.Id == chat.Id);
        Assert.Equal(["Новое"], (await boris.Api.GetMessagesAsync(chat.Id)).Items.Select(m => m.Text));
    }

    [Fact]
    public async Task LinkPreview_ReadsTheOpenGraphTags_OrGivesNothing()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        // A one-off HTTP server is started on a free loopback port so the preview can fetch known
        // pages.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // The og page has attributes in both orders, an encoded ampersand and a relative image
        // path. The empty page has no Open Graph tags at all.
        var pages = new Dictionary<string, string>
        {
            ["/og"] = """<html><head><meta property="og:title" content="Заголовок &amp; ко"><meta content="Описание" property="og:description"><meta property="og:image" content="/img.png"></head></html>""",
            ["/empty"] = "<html><body>пусто</body></html>",
        };
        // The loop accepts one connection for each page, matching the two preview calls. It reads
        // only the request line, where the path is the second space-separated part.
        var serving = Task.Run(async () =>
        {
            for (var i = 0; i < pages.Count; i++)
            {
                using var socket = await listener.AcceptTcpClientAsync();
                var stream = socket.GetStream();
                var path = new StreamReader(stream).ReadLine()!.Split(' ')[1];
                var body = Encoding.UTF8.GetBytes(pages[path]);
                // Content-Length and Connection: close tell the client where the body ends, since
                // the socket is disposed at the end of each turn.
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
                await stream.WriteAsync(body);
            }
        });
        var og = await anna.Api.GetLinkPreviewAsync($"http://127.0.0.1:{port}/og");
        // The &amp; entity is decoded, and the relative image path is resolved against the page's
        // address.
        Assert.Equal(("Заголовок & ко", "Описание", $"http://127.0.0.1:{port}/img.png"), (og!.Title, og.Description, og.ImageUrl));
        // A page without the tags gives null, not an empty preview.
        Assert.Null(await anna.Api.GetLinkPreviewAsync($"http://127.0.0.1:{port}/empty"));
        // Awaiting the serving task lets any exception from the server loop fail the test.
        await serving;
        listener.Stop();
    }
}
