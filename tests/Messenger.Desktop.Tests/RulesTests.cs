/*
 * Checks, without any server, the rules the client relies on: input validation, release version
 * order, delivery status, the bounded status cache, server address normalization, turning HTTP
 * error answers into ApiException, service registration and reading the latest stored history. The
 * file tests work on temporary files and one bundled test file. The HTTP tests use in-memory
 * response messages, and the history test uses a small IChatHistoryStore whose load returns a
 * fixed history.
 */
using System.Net;
using System.Text;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Desktop.Tests;

/// <summary>The rules the client's jobs rest on, without a server.</summary>
public sealed class RulesTests
{
    [Fact]
    public void ValidateFile_EnforcesSizeLimitAtTheBoundary_BlockedTypes_AndPasswordArchives()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var exact = Path.Combine(folder, "exact.bin");
        // The file is sized to exactly MaxFileSize and passes, then is grown by one byte and
        // refused, so the limit is inclusive.
        using (var file = File.Create(exact)) file.SetLength(InputValidation.MaxFileSize);
        InputValidation.ValidateFile(exact);
        using (var file = File.OpenWrite(exact)) file.SetLength(InputValidation.MaxFileSize + 1);
        Assert.Throws<ArgumentException>(() => InputValidation.ValidateFile(exact));

        // Only the last extension counts, and case is ignored: ".EXE" is blocked while
        // "script.exe.txt" is allowed.
        var blocked = Path.Combine(folder, "report.pdf.EXE");
        File.WriteAllText(blocked, "x");
        Assert.Equal("Файлы этого типа запрещены.", Assert.Throws<ArgumentException>(() => InputValidation.ValidateFile(blocked)).Message);
        var allowed = Path.Combine(folder, "script.exe.txt");
        File.WriteAllText(allowed, "x");
        InputValidation.ValidateFile(allowed);

        // The password-protected archive is read from the Data folder beside the test binaries.
        // Only a fragment of the refusal message is checked.
        var protectedZip = Path.Combine(AppContext.BaseDirectory, "Data", "protected.zip");
        Assert.Contains("парол", Assert.Throws<ArgumentException>(() => InputValidation.ValidateFile(protectedZip)).Message);
        // A missing file raises FileNotFoundException, not the ArgumentException used for rule
        // breaks.
        Assert.Throws<FileNotFoundException>(() => InputValidation.ValidateFile(Path.Combine(folder, "missing.txt")));
    }

    [Fact]
    public void ValidateMessage_TrimsAndLimitsText()
    {
        // Leading and trailing whitespace, including a newline, is trimmed. Text that is only
        // whitespace is refused.
        Assert.Equal("привет", InputValidation.ValidateMessage("  привет \n"));
        Assert.Throws<ArgumentException>(() => InputValidation.ValidateMessage("   "));
        // 4000 characters are accepted and 4001 are refused.
        InputValidation.ValidateMessage(new string('a', 4000));
        Assert.Throws<ArgumentException>(() => InputValidation.ValidateMessage(new string('a', 4001)));
    }

    /// <summary>
    /// Core numbers compare as numbers (2 before 10), and a release ranks above its own
    /// pre-release. Numeric pre-release parts compare as numbers, a shorter pre-release comes
    /// before a longer one with the same start, and a numeric part comes before a word. Build
    /// metadata is ignored and a missing patch equals 0. Math.Sign is used so that only the sign of
    /// Compare is checked.
    /// </summary>
    [Theory]
    [InlineData("1.2.0", "1.10.0", -1)]
    [InlineData("1.0.0", "1.0.0-rc.1", 1)]
    [InlineData("1.0.0-rc.2", "1.0.0-rc.10", -1)]
    [InlineData("1.0.0-beta", "1.0.0-beta.1", -1)]
    [InlineData("1.0.0-1", "1.0.0-alpha", -1)]
    [InlineData("1.0.0+abc", "1.0", 0)]
    public void ReleaseVersion_OrdersCoreThenPreRelease(string left, string right, int expected) =>
        Assert.Equal(expected, Math.Sign(ReleaseVersion.Compare(left, right)));

    [Fact]
    public void DeliveryStatus_NeverMovesBackwards_AndGroupsNeedEveryRecipient()
    {
        // The status never moves backwards: rank 2 lifts Delivered to Read, while rank 0 keeps
        // Delivered. The stored text is trimmed and matched regardless of case, and null with rank
        // 0 gives Sent.
        Assert.Equal("Read", MessageDeliveryStatus.Resolve("Delivered", 2));
        Assert.Equal("Delivered", MessageDeliveryStatus.Resolve(" delivered ", 0));
        Assert.Equal("Sent", MessageDeliveryStatus.Resolve(null, 0));
        // One recipient needs one receipt. For the counts 5 and 4 the group is complete, while 5
        // and 3 is not.
        Assert.Equal(1, GroupDeliveryStatus.RequiredReceipts(1));
        Assert.False(GroupDeliveryStatus.IsComplete(5, 3));
        Assert.True(GroupDeliveryStatus.IsComplete(5, 4));
    }

    [Fact]
    public void StatusCache_KeepsHighestRank_AndEvictsOldestInserted()
    {
        // Traced with capacity 2: rank 1 does not lower a's stored 2, and b at rank 0 is not kept,
        // so Count is 1.
        var cache = new BoundedMessageStatusCache(2);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        cache.Remember(a, 2);
        cache.Remember(a, 1);
        cache.Remember(b, 0);
        Assert.Equal(2, cache.GetRank(a));
        Assert.Equal(1, cache.Count);
        // Adding b and c at rank 1 makes three entries, so a, the oldest inserted, is evicted, and
        // its rank reads as 0.
        cache.Remember(b, 1);
        cache.Remember(c, 1);
        Assert.Equal(0, cache.GetRank(a));
        Assert.Equal(2, cache.Count);
        // Loading four entries into capacity 2 keeps c at rank 2 and does not keep a.
        cache.Load([new(a, 1), new(b, 0), new(c, 2), new(Guid.NewGuid(), 1)]);
        Assert.Equal(0, cache.GetRank(a));
        Assert.Equal(2, cache.GetRank(c));
    }

    /// <summary>
    /// A missing scheme becomes http, the port is kept, surrounding spaces are trimmed, and any
    /// path or query is dropped, leaving only the root.
    /// </summary>
    [Theory]
    [InlineData("chat.example.org:5000", "http://chat.example.org:5000/")]
    [InlineData(" https://chat.example.org/api/x?y=1 ", "https://chat.example.org/")]
    public void ServerUrl_GivesTheServerRoot(string input, string expected) =>
        Assert.Equal(expected, ServerUrl.Normalize(input).ToString());

    /// <summary>
    /// Empty input, a scheme other than http or https, and a missing host are each refused with
    /// ArgumentException.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("ftp://chat.example.org")]
    [InlineData("http://")]
    public void ServerUrl_RefusesUnusableInput(string input) =>
        Assert.Throws<ArgumentException>(() => ServerUrl.Normalize(input));

    [Fact]
    public async Task ErrorAnswers_BecomeApiExceptions_WithTheServersMessageOrAFallback()
    {
        // With a JSON error body, the exception's Message is the server's message field, and Error
        // exposes the per-field errors.
        using var withBody = new HttpResponseMessage(HttpStatusCode.Conflict)
        { Content = new StringContent("""{"traceId":"t","code":"login_taken","message":"Логин занят.","errors":{"login":["занят"]}}""", Encoding.UTF8, "application/json") };
        var error = await Assert.ThrowsAsync<ApiException>(() => withBody.EnsureApiSuccessAsync());
        Assert.Equal(("Логин занят.", HttpStatusCode.Conflict, "занят"), (error.Message, error.Status, error.Error!.Errors["login"][0]));

        // A body that is not JSON falls back to a fixed message for server errors.
        using var htmlBody = new HttpResponseMessage(HttpStatusCode.BadGateway) { Content = new StringContent("<html>bad gateway</html>") };
        error = await Assert.ThrowsAsync<ApiException>(() => htmlBody.ReadRequiredAsync<UserDto>());
        Assert.Equal("Ошибка сервера. Повторите позже.", error.Message);

        // A 200 answer whose JSON is null still fails ReadRequiredAsync, because the value is
        // required.
        using var nullBody = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("null", Encoding.UTF8, "application/json") };
        await Assert.ThrowsAsync<ApiException>(() => nullBody.ReadRequiredAsync<UserDto>());
    }

    [Fact]
    public async Task EveryRegisteredService_Resolves()
    {
        var services = new ServiceCollection().AddMessengerInfrastructure();
        // ValidateOnBuild checks, when the provider is built, that every registration's
        // dependencies can be resolved.
        await using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
        // Each distinct registered service type is resolved once. Open generic definitions are
        // skipped because GetService needs a closed type.
        foreach (var type in services.Where(d => !d.ServiceType.IsGenericTypeDefinition).Select(d => d.ServiceType).Distinct())
            Assert.NotNull(provider.GetService(type));
    }

    [Fact]
    public async Task ReadLatest_GivesTheNewestMessagesInOrder_AndTellsWhenMoreAreStored()
    {
        var chatId = Guid.NewGuid();
        var start = DateTimeOffset.UtcNow;
        // The messages are built newest first, m5 down to m1, and each is timed start plus i
        // minutes, so ReadLatest has to order them by time itself.
        var messages = Enumerable.Range(1, 5).Reverse()
            .Select(i => new MessageDto(Guid.NewGuid(), chatId, Guid.NewGuid(), "", "m" + i, start.AddMinutes(i), null, "Sent", null, [])).ToArray();
        // The calls go through IChatHistoryStore because StoredHistory does not declare
        // ReadLatestAsync, so the interface supplies its body.
        IChatHistoryStore store = new StoredHistory(new LocalChatHistory(messages, false, "42", start));
        var account = new HistoryAccount("http://chat.example.org/", Guid.NewGuid());
        // Asking for 2 of 5 gives m4 and m5 in ascending order and sets HasMore. The stored Cursor
        // and ClearedAt are passed through unchanged.
        var latest = await store.ReadLatestAsync(account, chatId, 2);
        Assert.Equal(["m4", "m5"], latest!.Messages.Select(m => m.Text));
        Assert.Equal((true, "42", start), (latest.HasMore, latest.Cursor, latest.ClearedAt));
        // Asking for all 5 leaves HasMore false. With no stored history the result is null.
        Assert.False((await store.ReadLatestAsync(account, chatId, 5))!.HasMore);
        Assert.Null(await ((IChatHistoryStore)new StoredHistory(null)).ReadLatestAsync(account, chatId, 2));
    }

    /// <summary>
    /// Its load returns the given history, even when that history is null. Its save and remove do
    /// nothing.
    /// </summary>
    private sealed class StoredHistory(LocalChatHistory? history) : IChatHistoryStore
    {
        public Task<LocalChatHistory> LoadAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default) => Task.FromResult(history!);
        public Task SaveAsync(HistoryAccount account, Guid chatId, LocalChatHistory history, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task RemoveAsync(HistoryAccount account, Guid chatId, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
