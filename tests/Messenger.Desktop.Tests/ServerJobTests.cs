/*
 * Checks attachments, avatars, group and user administration, calls, conferences and updates end
 * to end against the shared server fixture. Each test makes its users through the fixture and then
 * drives their Api, Avatars, Realtime and Updates members. Live effects are awaited with NextAsync
 * on the client that should receive them. TempFile writes each input file into its own new
 * temporary folder, and ReportedProgress records every upload progress report. The update test
 * writes installers into the fixture's shared UpdatesFolder and deletes its installer at the end.
 */
using System.Net;
using System.Security.Cryptography;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;

namespace Messenger.Desktop.Tests;

/// <summary>Files, group and user administration, calls, conferences and updates against the stand-in server.</summary>
[Collection("server")]
public sealed class ServerJobTests(ServerFixture server)
{
    private static string TempFile(string name, byte[] content)
    {
        // Each call makes a new temporary folder, so the same file name can be used in many tests
        // without clashing, and the name is kept exactly as the client and server will see it.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, name);
        File.WriteAllBytes(path, content);
        return path;
    }

    /// <summary>Keeps each report as it is made, so the last one is known when the upload returns.</summary>
    private sealed class ReportedProgress : List<double>, IProgress<double>
    {
        public void Report(double value) => Add(value);
    }

    [Fact]
    public async Task Attachment_UploadsWithProgress_AndDownloadsIntact()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        // 300,000 random bytes make a byte-for-byte comparison meaningful.
        var content = RandomNumberGenerator.GetBytes(300_000);
        var progress = new ReportedProgress();
        var uploaded = await anna.Api.UploadAsync(chat.Id, TempFile("отчёт.pdf", content), progress);
        // Progress is reported as a fraction, and the last value reported is 1.
        Assert.Equal(1, progress[^1]);
        // The name, including Cyrillic letters, is kept, and the content type follows the .pdf
        // extension.
        Assert.Equal(("отчёт.pdf", 300_000L, "application/pdf"), (uploaded.FileName, uploaded.Size, uploaded.ContentType));
        var target = Path.Combine(Directory.CreateTempSubdirectory().FullName, "copy.pdf");
        // Downloading to a file and fetching the bytes in memory must both give back the exact
        // upload.
        await boris.Api.DownloadAsync(uploaded.Id, target);
        Assert.Equal(content, File.ReadAllBytes(target));
        Assert.Equal(content, await boris.Api.GetAttachmentBytesAsync(uploaded.Id));
    }

    [Fact]
    public async Task BatchUpload_MakesOneMessageWithTheCaption_AndAudioAloneIsAVoiceMessage()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        var question = await boris.Api.SendMessageAsync(chat.Id, "Пришли фото");
        // Two files with a padded caption and a reply make a single message. It has the trimmed
        // caption, the type Text, the reply id and two attachments, and the .png file is flagged
        // as an image.
        await anna.Api.UploadManyAsync(chat.Id, [TempFile("a.png", [1, 2, 3]), TempFile("b.txt", [4])], "  Вот  ", question.Id);
        var files = await boris.NextAsync<MessageCreatedEvent>(e => e.Message.SenderId == anna.Id);
        Assert.Equal(("Вот", "Text", question.Id, 2), (files.Message.Text, files.Message.MessageType, files.Message.ReplyToMessageId, files.Message.Attachments.Count));
        Assert.True(files.Message.Attachments[0].IsImage);
        // Order() is applied to both sides so that only the set of ids is compared, not their
        // order.
        Assert.Equal(files.Message.Attachments.Select(a => a.Id).Order(), (await boris.Api.GetChatAttachmentsAsync(chat.Id)).Select(a => a.Id).Order());
        // A lone audio file with no caption becomes a Voice message with empty text.
        await anna.Api.UploadManyAsync(chat.Id, [TempFile("voice.wav", [5, 6])]);
        var voice = await boris.NextAsync<MessageCreatedEvent>(e => e.Message.SenderId == anna.Id);
        Assert.Equal(("Voice", ""), (voice.Message.MessageType, voice.Message.Text));
    }

    [Fact]
    public async Task BlockedFileType_IsRefusedBeforeAnythingIsSent()
    {
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await using var boris = await server.NewUserAsync("Борис", connect: false);
        var chat = await anna.Api.CreatePrivateChatAsync(boris.Id);
        // One blocked file in the batch fails the whole call with ArgumentException, and the chat
        // then holds no message, so nothing was sent.
        await Assert.ThrowsAsync<ArgumentException>(() => anna.Api.UploadManyAsync(chat.Id, [TempFile("ok.txt", [1]), TempFile("setup.exe", [2])], "x"));
        Assert.Empty((await boris.Api.GetMessagesAsync(chat.Id)).Items);
    }

    [Fact]
    public async Task OwnAvatar_IsSetReadBackAndDeleted_AndOthersAreTold()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var image = RandomNumberGenerator.GetBytes(1000);
        // An upper-case .PNG extension is accepted as image/png. Sha256 is the lower-case hex
        // SHA-256 of the uploaded bytes.
        var response = await anna.Avatars.UploadOwnAsync(TempFile("me.PNG", image));
        Assert.Equal(("image/png", Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant()), (response!.MimeType, response.Sha256));
        // Other users are told through UserAvatarChangedEvent, whose timestamp equals the
        // UpdatedAt of the upload answer.
        Assert.Equal(response.UpdatedAt, (await boris.NextAsync<UserAvatarChangedEvent>(e => e.UserId == anna.Id)).AvatarUpdatedAt);
        Assert.Equal(image, await boris.Avatars.GetAsync(anna.Id));
        // A .gif file is refused on the client with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => anna.Avatars.UploadOwnAsync(TempFile("me.gif", image)));
        await anna.Avatars.DeleteOwnAsync();
        // After deletion, fetching the avatar returns null instead of throwing.
        Assert.Null(await boris.Avatars.GetAsync(anna.Id));
    }

    [Fact]
    public async Task Administrator_DeletesAnotherUsersAvatar()
    {
        await using var admin = await server.AdminAsync();
        await using var anna = await server.NewUserAsync("Анна", connect: false);
        await anna.Avatars.UploadOwnAsync(TempFile("me.png", [1, 2, 3]));
        // An administrator can delete another user's avatar, and the owner then finds it gone.
        await admin.Avatars.DeleteForAdminAsync(anna.Id);
        Assert.Null(await anna.Avatars.GetAsync(anna.Id));
    }

    [Fact]
    public async Task GroupAvatar_OnlyGroupAdminsChangeIt_AndMembersAreTold()
    {
        await using var owner = await server.NewUserAsync("Владелец");
        await using var member = await server.NewUserAsync("Участник");
        var group = await owner.Api.CreateGroupChatAsync("С аватаром", [member.Id]);
        var image = RandomNumberGenerator.GetBytes(500);
        // Members are told of the new group avatar by event. They can fetch its bytes, and the
        // chat reports HasAvatar.
        await owner.Api.UploadGroupAvatarAsync(group.Id, TempFile("g.jpg", image));
        Assert.NotNull((await member.NextAsync<GroupAvatarChangedEvent>(e => e.ChatId == group.Id)).AvatarUpdatedAt);
        Assert.Equal(image, await member.Api.GetGroupAvatarAsync(group.Id));
        Assert.True((await member.Api.GetChatAsync(group.Id)).HasAvatar);
        // A plain member is refused with 403, while the owner's delete succeeds and leaves no
        // avatar.
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(() => member.Api.DeleteGroupAvatarAsync(group.Id))).Status);
        await owner.Api.DeleteGroupAvatarAsync(group.Id);
        Assert.Null(await member.Api.GetGroupAvatarAsync(group.Id));
    }

    [Fact]
    public async Task GroupSettings_RenamePermissionsAndOwnership_FollowTheGroupRules()
    {
        await using var owner = await server.NewUserAsync("Владелец");
        await using var member = await server.NewUserAsync("Участник");
        var group = await owner.Api.CreateGroupChatAsync("Было", [member.Id]);
        // A rename reaches members as a ChatCreatedEvent carrying the new name, so the predicate
        // waits for that name. A plain member may not rename.
        await owner.Api.RenameGroupAsync(group.Id, "Стало");
        Assert.Equal("Стало", (await member.NextAsync<ChatCreatedEvent>(e => e.Chat.Name == "Стало")).Chat.Name);
        await Assert.ThrowsAsync<ApiException>(() => member.Api.RenameGroupAsync(group.Id, "Моё"));

        // With OnlyAdminsCanSend set, the member's CanCurrentUserSend is false and a send answers
        // 403.
        var onlyAdmins = await owner.Api.UpdateGroupSettingsAsync(group.Id, true);
        Assert.True(onlyAdmins.OnlyAdminsCanSend);
        Assert.False((await member.Api.GetChatAsync(group.Id)).CanCurrentUserSend);
        Assert.Equal(HttpStatusCode.Forbidden, (await Assert.ThrowsAsync<ApiException>(() => member.Api.SendMessageAsync(group.Id, "Можно?"))).Status);
        // Granting the member both permission flags lets them send again while the restriction
        // stays on.
        await owner.Api.UpdateGroupMemberPermissionsAsync(group.Id, member.Id, true, true);
        await member.Api.SendMessageAsync(group.Id, "Теперь можно");

        // After ownership passes to the member, CreatedBy names the member. The former owner can
        // still change the send setting but may no longer change the new owner's permissions.
        var transferred = await owner.Api.TransferGroupOwnershipAsync(group.Id, member.Id);
        Assert.Equal(member.Id, transferred.CreatedBy);
        await owner.Api.UpdateGroupSettingsAsync(group.Id, false);
        await Assert.ThrowsAsync<ApiException>(() => owner.Api.UpdateGroupMemberPermissionsAsync(group.Id, member.Id, false, false));
    }

    [Fact]
    public async Task GroupMembers_AreAddedRemovedAndLeave_WithTheEventsOthersReceive()
    {
        await using var owner = await server.NewUserAsync("Владелец");
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        await using var vera = await server.NewUserAsync("Вера");
        // The group starts with the owner alone.
        var group = await owner.Api.CreateGroupChatAsync("Состав", []);
        await owner.Api.AddGroupMemberAsync(group.Id, anna.Id);
        // Anna is already a member, so adding her again does not duplicate her: the count is 4,
        // namely the owner, Anna, Boris and Vera.
        var many = await owner.Api.AddGroupMembersAsync(group.Id, [boris.Id, vera.Id, anna.Id]);
        Assert.Equal(4, many.Participants.Count);
        Assert.Equal(group.Id, (await vera.NextAsync<ChatCreatedEvent>(e => e.Chat.Id == group.Id)).Chat.Id);

        // The removed member gets ChatRemovedEvent naming who removed him. He can still read the
        // chat but is no longer a member and cannot send.
        await owner.Api.RemoveGroupMemberAsync(group.Id, boris.Id);
        var removed = await boris.NextAsync<ChatRemovedEvent>();
        Assert.Equal((group.Id, "Владелец Тестов"), (removed.ChatId, removed.RemovedByDisplayName));
        var borisView = await boris.Api.GetChatAsync(group.Id);
        Assert.Equal((false, false), (borisView.IsCurrentUserMember, borisView.CanCurrentUserSend));
        // The remaining members receive the updated chat as a ChatCreatedEvent, awaited here by
        // its participant count.
        Assert.Equal(3, (await anna.NextAsync<ChatCreatedEvent>(e => e.Chat.Participants.Count == 3)).Chat.Participants.Count);

        // A member who leaves drops out of everyone else's participant list and out of their own
        // chat list.
        await anna.Api.LeaveGroupAsync(group.Id);
        Assert.Equal(2, (await vera.NextAsync<ChatCreatedEvent>(e => e.Chat.Participants.Count == 2)).Chat.Participants.Count);
        Assert.DoesNotContain(await anna.Api.GetChatsAsync(), c => c.Id == group.Id);
        // When the owner leaves, ownership passes to Vera, the only member left.
        await owner.Api.LeaveGroupAsync(group.Id);
        Assert.Equal(vera.Id, (await vera.Api.GetChatAsync(group.Id)).CreatedBy);
    }

    [Fact]
    public async Task Administrator_ManagesAnAccountFromCreationToDeletion()
    {
        await using var admin = await server.AdminAsync();
        await using var watcher = await server.NewUserAsync("Наблюдатель");
        var login = "staff" + Guid.NewGuid().ToString("N")[..8];
        // The display name is built from the last and first names, even though the third field is
        // empty.
        var created = await admin.Api.CreateUserAsync(new CreateUserRequest(login, "First#Pass2026", "", "ИТ", "Админ", "User", "Петров", "Пётр", MustChangePassword: false));
        Assert.Equal("Петров Пётр", created.DisplayName);
        // A second account with the same login is refused.
        await Assert.ThrowsAsync<ApiException>(() => admin.Api.CreateUserAsync(new CreateUserRequest(login, "First#Pass2026", "Дубль", "", "", "User")));
        var edited = await admin.Api.UpdateUserAsync(created.Id, new UpdateUserRequest("Петров П.", "Бухгалтерия", "Главный", "Auditor"));
        Assert.Equal(("Петров П.", "Auditor"), (edited.DisplayName, edited.Role));
        // The filter named by the second argument gives a FilteredCount of 1 for this login, while
        // TotalCount still counts every user.
        var page = await admin.Api.SearchAdminUsersAsync(login, "Все пользователи");
        Assert.Equal(1, page.FilteredCount);
        Assert.True(page.TotalCount > 1);

        // The staff user signs in and connects so that the admin actions can be observed live.
        await using var staff = await TestClient.SignInAsync(server.Url, login, "First#Pass2026");
        await staff.Realtime.StartAsync();
        // A password reset tells the signed-in user through UserStateEvent with the reason
        // PasswordReset. The new password then requires a change at sign-in.
        await admin.Api.AdminActionAsync(created.Id, "reset-password", new ResetPasswordRequest("Reset#Pass2026"));
        Assert.Equal("PasswordReset", (await staff.NextAsync<UserStateEvent>()).Reason);
        Assert.True((await new TestClient(server.Url).Auth.LoginAsync(login, "Reset#Pass2026")).MustChangePassword);

        // A deactivated account appears under the disabled filter, and signing in is refused with
        // 403.
        await admin.Api.AdminActionAsync(created.Id, "deactivate");
        Assert.Single((await admin.Api.SearchAdminUsersAsync(login, "Отключённые")).Items);
        var refused = await Assert.ThrowsAsync<ApiException>(() => new TestClient(server.Url).Auth.LoginAsync(login, "Reset#Pass2026"));
        Assert.Equal(HttpStatusCode.Forbidden, refused.Status);

        // Deletion is announced to other users with a deletion time. The account then appears only
        // under the deleted filter and is gone from the all-users filter.
        await admin.Api.DeleteUserAsync(created.Id);
        Assert.True((await watcher.NextAsync<UserDeletedEvent>(e => e.UserId == created.Id)).DeletedAt > DateTimeOffset.MinValue);
        Assert.Single((await admin.Api.SearchAdminUsersAsync(login, "Удалённые")).Items);
        Assert.Empty((await admin.Api.SearchAdminUsersAsync(login, "Все пользователи")).Items);
    }

    [Fact]
    public async Task Call_GoesFromInviteToEnd_RelaysSignals_AndIsRecordedForBoth()
    {
        await using var anna = await server.NewUserAsync("Анна");
        await using var boris = await server.NewUserAsync("Борис");
        var callId = Guid.NewGuid();
        // The caller chooses the call id. true asks for video, as the invite's IsVideo shows.
        await anna.Realtime.StartCallAsync(boris.Id, callId, true);
        var invite = await boris.NextAsync<CallInviteEvent>();
        Assert.Equal((callId, anna.Id, "Анна Тестов", true), (invite.CallId, invite.CallerId, invite.CallerDisplayName, invite.IsVideo));
        await boris.Realtime.AcceptCallAsync(anna.Id, callId);
        Assert.Equal(boris.Id, (await anna.NextAsync<CallAcceptedEvent>()).UserId);
        // The signal's kind and payload reach the other side unchanged, together with the sender's
        // id.
        await anna.Realtime.RelayCallSignalAsync(boris.Id, callId, "offer", "{\"sdp\":\"v=0\"}");
        var signal = await boris.NextAsync<CallSignalEvent>();
        Assert.Equal((anna.Id, "offer", "{\"sdp\":\"v=0\"}"), (signal.SenderId, signal.Kind, signal.Payload));
        await boris.Realtime.EndCallAsync(anna.Id, callId);
        Assert.Equal(callId, (await anna.NextAsync<CallEndedEvent>()).CallId);
        // Waiting for CallHistoryChangedEvent makes sure the call record is written before the
        // histories are read.
        await anna.NextAsync<CallHistoryChangedEvent>();
        var annaCall = Assert.Single(await anna.Api.GetCallsAsync());
        var borisCall = Assert.Single(await boris.Api.GetCallsAsync());
        // One call is recorded from each side: outgoing for Anna and incoming for Boris, both
        // completed with a duration.
        Assert.Equal(("Outgoing", "Video", "Completed", boris.Id), (annaCall.Direction, annaCall.Type, annaCall.Status, annaCall.OtherUserId));
        Assert.Equal(("Incoming", anna.Id), (borisCall.Direction, borisCall.OtherUserId));
        Assert.NotNull(annaCall.DurationSeconds);

        var missed = Guid.NewGuid();
        await boris.Realtime.StartCallAsync(anna.Id, missed, false);
        await anna.NextAsync<CallInviteEvent>();
        // The reject reason is passed to the caller as given. The newest call comes first in
        // Anna's history, so [0] is the rejected audio call.
        await anna.Realtime.RejectCallAsync(boris.Id, missed, "rejected");
        Assert.Equal("rejected", (await boris.NextAsync<CallRejectedEvent>()).Reason);
        var rejected = (await anna.Api.GetCallsAsync())[0];
        Assert.Equal(("Rejected", "Audio", "Incoming"), (rejected.Status, rejected.Type, rejected.Direction));
        // Deleting a call removes it only from Anna's history, while Boris keeps both of his
        // calls.
        await anna.Api.DeleteCallAsync(missed);
        Assert.Single(await anna.Api.GetCallsAsync());
        Assert.Equal(2, (await boris.Api.GetCallsAsync()).Count);
    }

    [Fact]
    public async Task Conference_StartsWithAnInvitation_AndJoinGivesARoomToken()
    {
        await using var owner = await server.NewUserAsync("Ведущий");
        await using var member = await server.NewUserAsync("Гость");
        var group = await owner.Api.CreateGroupChatAsync("Планёрка", [member.Id]);
        // The group owner is a moderator even when joining before the conference is started.
        Assert.True((await owner.Api.JoinVideoConferenceAsync(group.Id)).IsModerator);
        // Starting posts a system message in the group and sends members a
        // ConferenceAvailableEvent.
        await owner.Api.StartVideoConferenceAsync(group.Id);
        var invitation = await member.NextAsync<MessageCreatedEvent>(e => e.Message.ChatId == group.Id);
        Assert.Equal(("System", "Ведущий Тестов начал видеоконференцию"), (invitation.Message.MessageType, invitation.Message.Text));
        Assert.Equal(group.Id, (await member.NextAsync<ConferenceAvailableEvent>()).ChatId);

        var join = await member.Api.JoinVideoConferenceAsync(group.Id);
        // A member's join returns the room address, the member's user id as participant identity,
        // and no moderator right.
        Assert.Equal(("ws://localhost:7880", member.Id.ToString(), false), (join.Url, join.ParticipantIdentity, join.IsModerator));

        // Reporting the member's presence tells the owner, whose event counts one participant. A
        // request for active conferences reports one as well.
        await member.Realtime.SetConferencePresenceAsync(group.Id, Guid.NewGuid(), true);
        Assert.Equal(1, (await owner.NextAsync<ConferencePresenceEvent>()).Count);
        await member.Realtime.RequestActiveConferencesAsync();
        Assert.Equal(1, (await member.NextAsync<ConferenceAvailableEvent>()).Count);
        // Moderation actions reach the member named as the target. Ending the conference reaches
        // members as an "end" action.
        await owner.Realtime.ModerateConferenceAsync(group.Id, member.Id, "mute");
        var muted = await member.NextAsync<ConferenceModerationEvent>();
        Assert.Equal((group.Id, "mute"), (muted.ChatId, muted.Action));
        await owner.Realtime.EndConferenceAsync(group.Id);
        Assert.Equal("end", (await member.NextAsync<ConferenceModerationEvent>()).Action);
    }

    [Fact]
    public async Task Update_IsOfferedOnlyWhenNewer_AndTheDownloadIsVerified()
    {
        var client = new TestClient(server.Url);
        // No update is offered before a newer installer exists, and one with a very low version is
        // not offered either.
        Assert.Null(await client.Updates.CheckAsync());
        File.WriteAllBytes(Path.Combine(server.UpdatesFolder, "Setup-0.0.1.exe"), [1]);
        Assert.Null(await client.Updates.CheckAsync());
        var installer = RandomNumberGenerator.GetBytes(50_000);
        var path = Path.Combine(server.UpdatesFolder, "Setup-99.1.0.exe");
        File.WriteAllBytes(path, installer);
        // The release notes are read from a .txt file with the same name beside the installer.
        File.WriteAllText(Path.ChangeExtension(path, ".txt"), "Исправления");
        var release = await client.Updates.CheckAsync();
        Assert.Equal(("99.1.0", "Setup-99.1.0.exe", "Исправления"), (release!.Version, release.FileName, release.ReleaseNotes));
        // The download returns a path whose file matches the installer bytes.
        Assert.Equal(installer, File.ReadAllBytes((await client.Updates.DownloadAsync(release))!));
        // Replacing the installer after the check makes the download fail with
        // InvalidDataException, so downloads are checked against the release the check returned.
        File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(50_000));
        await Assert.ThrowsAsync<InvalidDataException>(() => client.Updates.DownloadAsync(release));
        // The installer is removed so that later update checks on the shared folder see no newer
        // release.
        File.Delete(path);
    }
}
