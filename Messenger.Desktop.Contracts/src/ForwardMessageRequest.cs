/*
 * Lists the IDs of the chats a message is forwarded to.
 */
namespace Messenger.Desktop.Contracts;

public sealed record ForwardMessageRequest(IReadOnlyList<Guid> ChatIds);
