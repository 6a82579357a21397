using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>A bounded query page with the cursor for the next one.</summary>
public sealed record RecordPage<T>(
    [property: JsonPropertyName("items")] IReadOnlyList<Record<T>> Items,
    [property: JsonPropertyName("next_cursor")] string? NextCursor);
