/*
 * Persists local chat history without letting save errors escape, picks which users can still be
 * added to a new group, and merges a journal of message upserts, deletions and reaction changes
 * into a message map.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
namespace Messenger.Desktop.ViewModels;
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// A failed save is only logged as a warning, so callers never see the exception.
    /// </summary>
    private async Task SaveLocalHistoryAsync(HistoryAccount account, Guid id, LocalChatHistory snapshot) { try { await _historyStore.SaveAsync(account, id, snapshot, default).ConfigureAwait(false); } catch (Exception ex) { Serilog.Log.Warning(ex, "Local chat history could not be saved"); } }
    private bool IsNewGroupCandidate(UserDto x) => x.Id != _auth.CurrentUser?.Id && GroupCandidates.All(y => y.Id != x.Id);
    private sealed partial class HistoryJournal
    {
        public bool HasChanges => Messages.Count > 0 || Deleted.Count > 0 || Reactions.Count > 0;
        public void Apply(Dictionary<Guid, MessageDto> messages, DateTimeOffset? clearedAt = null)
        {
            // Journal messages created at or before clearedAt are not re-added.
            foreach (MessageDto e in Messages.Values.Where(m => clearedAt is null || m.CreatedAt > clearedAt)) messages[e.Id] = e;
            // Deletions run after upserts, so a message both upserted and deleted ends up removed.
            foreach (Guid id in Deleted) messages.Remove(id);
            // Reactions are applied only to messages still present after deletions.
            foreach (var (id, reactions) in Reactions) { if (messages.TryGetValue(id, out var message)) messages[id] = message with { Reactions = reactions }; }
        }
    }
}
