using System.Collections.Concurrent;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>Player-owned classes are mirrored in the marker class set.</summary>
/// <remarks>One player, one row: keyed by player_id, written only with that player's token.</remarks>
internal static class PlayerOwnedRows
{
    /// <summary>The field that keys each player's row.</summary>
    internal const string PlayerIdField = "player_id";

    /// <summary>The ownership a player-owned table must declare.</summary>
    internal const string PlayerOwner = "player";

    /// <summary>Whether each class seen so far is marked player-owned.</summary>
    private static readonly ConcurrentDictionary<Type, bool> Marked = new();

    /// <summary>Whether the class is marked player-owned.</summary>
    internal static bool IsMarked(Type type) => Marked.GetOrAdd(type, t => t.GetCustomAttribute<PlayerOwnedAttribute>() != null);

    /// <summary>Throws unless the class is marked player-owned.</summary>
    internal static void RequireMarked<T>()
    {
        // IsMarked caches the attribute lookup, so it runs once per type.
        if (!IsMarked(typeof(T)))
        {
            throw new InvalidOperationException($"'{typeof(T).Name}' is not a player-owned class: mark it [PlayerOwned] and declare its table " +
                $"owned_by: player with a unique, required text field '{PlayerIdField}'.");
        }
    }

    /// <summary>Refuses the records CRUD path for a player-owned class.</summary>
    internal static void RefuseDirectCreate<T>(string entitySlug)
    {
        // This is the inverse of RequireMarked: only a marked class is refused here.
        if (IsMarked(typeof(T)))
        {
            throw new InvalidOperationException($"'{entitySlug}' holds one row per player, keyed by '{PlayerIdField}', which only " +
                $"Platform.LoadPlayerOwnedAsync<{typeof(T).Name}>(playerId) writes. Get or create the player's row with it.");
        }
    }

    /// <summary>Throws unless the deployed table holds one row per player.</summary>
    internal static void RequirePlayerOwnedTable(string entitySlug, AclCatalogEntry entry)
    {
        // With no catalog entry, nothing can be checked, so the table is accepted as it is.
        if (entry is null)
        {
            return;
        }

        // This is an ordinal, case-sensitive match, so "Player" is refused.
        if (!string.Equals(entry.OwnedBy, PlayerOwner, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The '{entitySlug}' table is not declared owned_by: player, so it cannot hold a row per player.");
        }

        // A null UniqueFields list skips this check; only a list present without player_id throws.
        if (entry.UniqueFields is { } uniqueFields && !uniqueFields.Contains(PlayerIdField, StringComparer.Ordinal))
        {
            throw new InvalidOperationException($"The '{entitySlug}' table holds player-owned rows, so it needs a unique, required text field named '{PlayerIdField}'.");
        }
    }

    /// <summary>Throws if the found row is owned by another player than the one asked for.</summary>
    internal static void RefuseOtherOwner<T>(Record<T> record, string entitySlug, string playerId)
    {
        // A null or empty owner passes; only a non-empty owner that differs from playerId refuses
        // the row.
        if (record.Owner is { Length: > 0 } owner && !string.Equals(owner, playerId, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The '{entitySlug}' row {record.Id} is keyed to {playerId} but owned by another player, so it was not loaded.");
        }
    }

    /// <summary>Throws if the player's JWT proves another player than the one asked for.</summary>
    /// <remarks>The token is only decoded for this check; its signature is not verified here.</remarks>
    internal static void RefuseTokenOfAnotherPlayer(string playerId, string playerJwt)
    {
        var subject = SubjectOf(playerJwt);
        // A null subject never throws; only a readable sub that differs from playerId does.
        if (subject is not null && !string.Equals(subject, playerId, StringComparison.Ordinal))
        {
            // The exception names playerJwt as the faulty argument, not playerId.
            throw new ArgumentException($"The player session token belongs to {subject}, not {playerId}; a row is loaded for the player the token proves.", nameof(playerJwt));
        }
    }

    /// <summary>The default fields of a new row: every field of T's own serialization, plus the player_id key.</summary>
    internal static Dictionary<string, object?> SeedFields<T>(string playerId) where T : class, new()
    {
        var fields = new Dictionary<string, object?>(StringComparer.Ordinal);
        var seed = JsonSerializer.SerializeToElement(new T(), Platform.DataJson);
        // A default instance that does not serialize to an object contributes no fields, and the
        // row gets only the key.
        if (seed.ValueKind is JsonValueKind.Object)
        {
            foreach (var property in seed.EnumerateObject())
            {
                // Values stay as JsonElement, and names are the ones Platform.DataJson's naming
                // produces.
                fields[property.Name] = property.Value;
            }
        }

        // This also overwrites any player_id that came from new T()'s defaults.
        fields[PlayerIdField] = playerId; // The key is the point of the row: it is bound last.
        return fields;
    }

    /// <summary>The sub claim of the token's payload, or null when the token is not readable.</summary>
    private static string? SubjectOf(string jwt)
    {
        var segments = jwt.Split('.');
        // A value that is not three dot-separated segments is treated as unreadable, not as a
        // mismatch.
        if (segments.Length != 3)
        {
            return null;
        }
        try
        {
            var payload = segments[1].Replace('-', '+').Replace('_', '/'); // base64url drops padding and the +/ alphabet.
            // base64 needs a length that is a multiple of 4; for a 10-character segment, 10 % 4 =
            // 2 and (4 - 2) % 4 = 2, so two '=' are added to make 12. A length of 8 gives (4 - 0)
            // % 4 = 0, so nothing is added.
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            // Bad base64 throws FormatException and a payload that is not JSON throws
            // JsonException; both are caught below and count as an unreadable token.
            using var claims = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            // Only a string sub counts; a numeric or missing sub gives null, and the caller then
            // skips its check.
            return claims.RootElement.ValueKind is JsonValueKind.Object &&
                claims.RootElement.TryGetProperty("sub", out var subject) && subject.ValueKind is JsonValueKind.String
                ? subject.GetString()
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>One field condition of a records query.</summary>
/// <param name="Field">The field checked.</param>
/// <param name="Op">The operator, such as eq.</param>
/// <param name="Value">The literal the operator compares to.</param>
/// <param name="Value2">The second literal, for an operator that takes two.</param>
public sealed record RecordFilterTerm(
    [property: JsonPropertyName("field")] string Field,
    [property: JsonPropertyName("op")] string Op,
    [property: JsonPropertyName("value")] object? Value = null,
    [property: JsonPropertyName("value2")] object? Value2 = null);

/// <summary>One term of a sort.</summary>
/// <param name="Field">The field to sort on.</param>
/// <param name="Dir">The direction: asc or desc.</param>
public sealed record RecordSortTerm([property: JsonPropertyName("field")] string Field, [property: JsonPropertyName("dir")] string Dir);

/// <summary>The whole parameter set of a records:query request.</summary>
/// <remarks>Unlike the GET listing, the request carries no view_id: express a view's filters explicitly.</remarks>
internal sealed class RecordQuerySpec
{
    /// <summary>The free-text search query.</summary>
    [JsonPropertyName("q")]
    public string? Q { get; init; }

    /// <summary>The ordering: one term, or several compared left to right.</summary>
    [JsonPropertyName("sort")]
    public IReadOnlyList<RecordSortTerm>? Sort { get; init; }

    /// <summary>The conditions the rows are checked against, all required.</summary>
    [JsonPropertyName("filters")]
    public IReadOnlyList<RecordFilterTerm>? Filters { get; init; }

    /// <summary>The cursor from an earlier query's NextCursor; present means continuing that query.</summary>
    [JsonPropertyName("cursor")]
    public string? Cursor { get; init; }

    /// <summary>The page size.</summary>
    [JsonPropertyName("limit")]
    public int Limit { get; init; } = 50;

    /// <summary>A spec with only a limit.</summary>
    public static RecordQuerySpec All(int limit = 50) => new() { Limit = limit };

    /// <summary>Sorts by a sort expression ("-modified_at", a comma-separated list).</summary>
    public RecordQuerySpec WithSort(string sort) => Clone(s => s.Sort = ParseSortString(sort));

    /// <summary>Sorts by explicit terms.</summary>
    public RecordQuerySpec WithSort(IReadOnlyList<RecordSortTerm> sort) => Clone(s => s.Sort = sort);

    /// <summary>Caps the listing to a page size.</summary>
    public RecordQuerySpec WithLimit(int limit) => Clone(s => s.Limit = limit);

    /// <summary>Continues from a cursor.</summary>
    public RecordQuerySpec WithCursor(string? cursor) => Clone(s => s.Cursor = cursor);

    /// <summary>Sets a free-text search query.</summary>
    public RecordQuerySpec WithSearch(string? q) => Clone(s => s.Q = q);

    /// <summary>The view kwarg of the record listing, refused loudly rather than silently ignored.</summary>
    public RecordQuerySpec WithView(string viewId) => throw new NotSupportedException("records:query does not resolve saved views; view_id is only honored by the GET records listing. Express the view's filters explicitly via WithFilters/WithWhere instead.");

    /// <summary>Narrows the listing to rows whose fields equal the given values.</summary>
    public RecordQuerySpec WithWhere(IReadOnlyDictionary<string, object?> where) =>
        Clone(s => s.Filters = Append(s.Filters, where.Select(kv => new RecordFilterTerm(kv.Key, "eq", kv.Value))));

    /// <summary>Narrows the listing by explicit terms, all required.</summary>
    public RecordQuerySpec WithFilters(params RecordFilterTerm[] filters) => Clone(s => s.Filters = Append(s.Filters, filters));

    private static IReadOnlyList<RecordFilterTerm>? Append(IReadOnlyList<RecordFilterTerm>? existing, IEnumerable<RecordFilterTerm> added)
    {
        // The earlier spec's list is copied, not added to, so the spec a With call started from is
        // left unchanged.
        var combined = existing is null ? new List<RecordFilterTerm>() : existing.ToList();
        // Terms are not merged: a field given twice yields two terms, and both are required.
        combined.AddRange(added);
        return combined;
    }

    /// <summary>Parses a GET-style sort expression: a comma-separated list, a leading '-' meaning descending.</summary>
    internal static IReadOnlyList<RecordSortTerm> ParseSortString(string sort) =>
        sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(term => term.StartsWith('-') ? new RecordSortTerm(term[1..], "desc") : new RecordSortTerm(term.TrimStart('+'), "asc"))
            .ToList();

    private RecordQuerySpec Clone(Action<Builder> mutate)
    {
        // Every property must be copied here and back below, or each With call silently drops it.
        var builder = new Builder { Q = Q, Sort = Sort, Cursor = Cursor, Limit = Limit, Filters = Filters };
        mutate(builder);
        return new RecordQuerySpec { Q = builder.Q, Sort = builder.Sort, Cursor = builder.Cursor, Limit = builder.Limit, Filters = builder.Filters };
    }

    /// <summary>
    /// This mutable copy exists because the spec's properties are init-only and cannot be set
    /// inside a lambda.
    /// </summary>
    private sealed class Builder
    {
        public string? Q;
        public IReadOnlyList<RecordSortTerm>? Sort;
        public IReadOnlyList<RecordFilterTerm>? Filters;
        public string? Cursor;
        public int Limit;
    }
}

/// <summary>One stored record with its typed fields.</summary>
/// <typeparam name="T">The fields, declared like a table row.</typeparam>
/// <param name="Id">The record id.</param>
/// <param name="EntityId">The record set it belongs to.</param>
/// <param name="Fields">The field values.</param>
/// <param name="CreatedAt">When the record was created.</param>
/// <param name="UpdatedAt">When the record last changed.</param>
public sealed record Record<T>(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("entity_id")] string EntityId,
    [property: JsonPropertyName("fields")] T Fields,
    [property: JsonPropertyName("created_at")] DateTime CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTime UpdatedAt)
{
    /// <summary>The owning player's id, if any.</summary>
    [JsonPropertyName("owner")]
    public string? Owner { get; init; }
}
