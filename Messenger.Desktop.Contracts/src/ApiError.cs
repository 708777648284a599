/*
 * Immutable error record; Errors maps each key to an array of message strings.
 */
namespace Messenger.Desktop.Contracts;

public sealed record ApiError(
    string TraceId,
    string Code,
    string Message,
    IReadOnlyDictionary<string, string[]> Errors);
