/*
 * Carries one page of items, and System.Text.Json maps TotalCount to the JSON field "total".
 */
using System.Text.Json.Serialization;

namespace Messenger.Desktop.Contracts;

public sealed record PagedResult<T>(
    IReadOnlyList<T> Items,
    int Page,
    int PageSize,
    [property: JsonPropertyName("total")] int TotalCount);
