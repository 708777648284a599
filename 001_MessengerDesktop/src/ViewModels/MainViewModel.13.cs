using System;
using System.Collections.Generic;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization.Json;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Messenger.Desktop.Application;
using Messenger.Desktop.Contracts;
using Messenger.Desktop.Infrastructure;
using Serilog;

namespace Messenger.Desktop.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private sealed partial class HistoryJournal
    {
        /// <summary>
        /// Messages changed while stored history is being read, keyed by message id so a later
        /// change to the same message replaces the earlier one.
        /// </summary>
        public Dictionary<Guid, MessageDto> Messages { get; } = new();
        public HashSet<Guid> Deleted { get; } = new();
        public Dictionary<Guid, IReadOnlyList<ReactionDto>> Reactions { get; } = new();
    }

    /// <summary>
    /// Per-conversation message cache with its paging, sync and clear state.
    /// </summary>
    private sealed class CachedMessages
    {
        public List<MessageDto> Items { get; } = new();
        public bool HasMore { get; set; }
        public bool IsLoaded { get; set; }
        public bool DiskChecked { get; set; }
        public string? SyncCursor { get; set; }
        public DateTimeOffset? ClearedAt { get; set; }
        /// <summary>
        /// Deletions that arrive while stored history is read are held here by id; a repeated id is
        /// stored once.
        /// </summary>
        public HashSet<Guid> PendingDeleted { get; } = new();
        public Dictionary<Guid, IReadOnlyList<ReactionDto>> PendingReactions { get; } = new();
        public MessageListItem[]? VisibleItems { get; set; }
    }
}
