/*
 * Defines the data shapes the desktop client passes around for sessions, connection checks and
 * published releases, plus small helpers for comparing release versions and resolving message
 * delivery status. Status is ranked Sent 0, Delivered 1, Read 2. Resolution takes the higher of
 * the server's rank and a locally observed rank, which the bounded cache keeps per message id.
 * Group delivery counts receipts from every member except the sender.
 */
using Messenger.Desktop.Contracts;

namespace Messenger.Desktop.Application;

public sealed record SessionSnapshot(Uri Server, LoginResponse Tokens);

public sealed record ConnectionCheck(bool Success, string Message);

public sealed record AppReleaseInfo(
    string Version,
    string FileName,
    long Size,
    DateTimeOffset PublishedAt,
    string Sha256,
    string? ReleaseNotes = null,
    bool Mandatory = false,
    string? MinimumVersion = null);

public static class ReleaseVersion
{
    /// <summary>
    /// Returns negative, zero or positive: the numeric core decides first, then pre-release
    /// identifiers. For example, "1.2.0-beta.2" against "1.2.0-beta.10" ties on "beta", then
    /// compares 2 with 10 as numbers and returns negative.
    /// </summary>
    public static int Compare(string? left, string? right)
    {
        var leftParts = Parse(left);
        var rightParts = Parse(right);
        var core = leftParts.Version.CompareTo(rightParts.Version);
        if (core != 0)
            return core;
        // Without a pre-release suffix the version is stable, and a stable version ranks above
        // every pre-release of the same core number.
        if (leftParts.Pre.Length == 0)
            return rightParts.Pre.Length == 0 ? 0 : 1;
        if (rightParts.Pre.Length == 0)
            return -1;
        // When all shared identifiers match, the shorter pre-release list ranks lower, so "rc" is
        // below "rc.1".
        var count = Math.Max(leftParts.Pre.Length, rightParts.Pre.Length);
        for (var index = 0; index < count; index++)
        {
            if (index >= leftParts.Pre.Length)
                return -1;
            if (index >= rightParts.Pre.Length)
                return 1;

            var leftIdentifier = leftParts.Pre[index];
            var rightIdentifier = rightParts.Pre[index];
            var leftNumeric = int.TryParse(leftIdentifier, out var leftNumber);
            var rightNumeric = int.TryParse(rightIdentifier, out var rightNumber);
            // A numeric identifier ranks below an alphanumeric one; two text identifiers compare
            // ordinally, ignoring case.
            var comparison = leftNumeric && rightNumeric
                ? leftNumber.CompareTo(rightNumber)
                : leftNumeric
                    ? -1
                    : rightNumeric
                        ? 1
                        : string.Compare(
                            leftIdentifier,
                            rightIdentifier,
                            StringComparison.OrdinalIgnoreCase);
            if (comparison != 0)
                return comparison;
        }

        return 0;
    }

    /// <summary>
    /// Drops build metadata after '+', splits the pre-release at the first '-', and pads the core
    /// to four parts, so "1.2" becomes 1.2.0.0. A null value reads as zero, and a core with more
    /// than four parts or that fails to parse becomes 0.0.0.0.
    /// </summary>
    private static (Version Version, string[] Pre) Parse(string? value)
    {
        var text = (value ?? "0.0.0").Trim();
        var metaIndex = text.IndexOf('+');
        if (metaIndex >= 0)
            text = text[..metaIndex];
        var preIndex = text.IndexOf('-');
        var core = preIndex >= 0 ? text[..preIndex] : text;
        var pre = preIndex >= 0
            ? text[(preIndex + 1)..].Split('.', StringSplitOptions.RemoveEmptyEntries)
            : Array.Empty<string>();
        var parts = core.Split('.', StringSplitOptions.RemoveEmptyEntries);
        while (parts.Length < 4)
            parts = [.. parts, "0"];
        var normalized = string.Join('.', parts);
        var version = parts.Length <= 4 && Version.TryParse(normalized, out var parsed)
            ? parsed
            : new Version(0, 0, 0, 0);
        return (version, pre);
    }
}

public static class MessageDeliveryStatus
{
    /// <summary>
    /// Trimmed and case-insensitive; null or any unknown text ranks 0, the same as sent.
    /// </summary>
    public static int Rank(string? status) => status?.Trim().ToLowerInvariant() switch
    {
        "read" => 2,
        "delivered" => 1,
        _ => 0
    };

    public static string FromRank(int rank) => rank switch
    {
        >= 2 => "Read",
        1 => "Delivered",
        _ => "Sent"
    };

    /// <summary>
    /// Status never moves backwards: a server "delivered" with a local rank of 2 still resolves to
    /// "Read".
    /// </summary>
    public static string Resolve(string? serverStatus, int locallyObservedRank) =>
        FromRank(Math.Max(Rank(serverStatus), locallyObservedRank));
}

/// <summary>
/// Holds the highest rank seen per message and evicts the oldest inserted ids once over capacity.
/// Raising an existing entry keeps its original queue position.
/// </summary>
public sealed class BoundedMessageStatusCache
{
    private readonly int _capacity;
    private readonly Dictionary<Guid, int> _items;
    private readonly Queue<Guid> _insertionOrder;

    public BoundedMessageStatusCache(int capacity = 5000)
    {
        _capacity = Math.Max(1, capacity);
        _items = [];
        _insertionOrder = [];
    }

    public int Count => _items.Count;

    public int GetRank(Guid messageId) => _items.GetValueOrDefault(messageId);

    public void Remember(Guid messageId, int rank)
    {
        // Rank 0 is never stored because GetRank already returns 0 for an absent id.
        if (rank <= 0)
            return;
        if (_items.TryGetValue(messageId, out var current))
        {
            _items[messageId] = Math.Max(current, rank);
            return;
        }

        _items[messageId] = rank;
        _insertionOrder.Enqueue(messageId);
        while (_items.Count > _capacity && _insertionOrder.Count > 0)
            _items.Remove(_insertionOrder.Dequeue());
    }

    public void Load(IEnumerable<KeyValuePair<Guid, int>> statuses)
    {
        _items.Clear();
        _insertionOrder.Clear();
        // Keeps only the last capacity positive entries in enumeration order; duplicate ids merge
        // to their highest rank.
        foreach (var item in statuses.Where(x => x.Value > 0)
                     .TakeLast(_capacity))
            Remember(item.Key, item.Value);
    }

    public IReadOnlyDictionary<Guid, int> Snapshot() => new Dictionary<Guid, int>(_items);
}

/// <summary>
/// How many receipts from the other members make a group message count as delivered to all; the
/// sender is not counted.
/// </summary>
public static class GroupDeliveryStatus
{
    /// <summary>
    /// For example, three participants need two receipts; one or zero participants still need one.
    /// </summary>
    public static int RequiredReceipts(int participantCount) =>
        Math.Max(1, participantCount - 1);

    public static bool IsComplete(int participantCount, int receiptCount) =>
        receiptCount >= RequiredReceipts(participantCount);
}

/// <summary>
/// What the login form remembers; the password is never part of it.
/// </summary>
public sealed record LoginPreferences(bool RememberLogin, string Login);
