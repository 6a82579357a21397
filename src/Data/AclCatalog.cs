using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>One table of the <c>Tables()</c> catalog: its ownership, unique fields and the caller's ACL flags.</summary>
internal sealed record AclCatalogEntry(
    string Slug, string? OwnedBy, IReadOnlyList<string>? UniqueFields, bool CanRead, bool CanWrite);

/// <summary>The pre-check's verdict; <see cref="Code" /> is the ACL code a denial carries.</summary>
internal readonly record struct AclDecision(bool Denied, string Code);

/// <summary>ADR-027 §5: what the server would refuse for a missing table ACL flag.</summary>
internal static class AclPrecheck
{
    /// <summary>An entity the catalog lacks is left to the server.</summary>
    public static AclDecision Evaluate(AclCatalogEntry? entry, AclOp op) => (entry, op) switch
    {
        ({ CanRead: false }, AclOp.Read) => new AclDecision(true, "table_read_forbidden"),
        ({ CanWrite: false }, AclOp.Write) => new AclDecision(true, "table_write_forbidden"),
        _ => new AclDecision(false, "")
    };
}

/// <summary>The process's cached table ACL catalog, fetched again once stale or invalidated.</summary>
internal sealed class AclCatalog
{
    private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
    private readonly SemaphoreSlim _fetchGate = new(1, 1);
    private volatile IReadOnlyDictionary<string, AclCatalogEntry> _entries = new Dictionary<string, AclCatalogEntry>();
    private DateTime _fetchedAt;
    private volatile bool _fresh;

    /// <summary>Fetches the catalog unless a fresh one is held; a failed fetch (null) keeps the old entries and is tried again next time.</summary>
    public async Task EnsureFreshAsync(Func<CancellationToken, Task<IReadOnlyList<AclCatalogEntry>?>> fetch,
        DateTime nowUtc, CancellationToken ct)
    {
        if (_fresh && nowUtc - _fetchedAt < MaxAge)
            return;
        await _fetchGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (_fresh && nowUtc - _fetchedAt < MaxAge)
                return;
            if (await fetch(ct).ConfigureAwait(false) is not { } entries)
                return;
            _entries = entries.ToDictionary(e => e.Slug, StringComparer.Ordinal);
            _fetchedAt = nowUtc;
            _fresh = true;
        }
        finally
        {
            _fetchGate.Release();
        }
    }

    public bool TryGet(string entitySlug, out AclCatalogEntry? entry) => _entries.TryGetValue(entitySlug, out entry);

    /// <summary>The next pre-check fetches the catalog again.</summary>
    public void Invalidate() => _fresh = false;

    public void Reset()
    {
        _fresh = false;
        _entries = new Dictionary<string, AclCatalogEntry>();
    }
}

/// <summary>The <c>Tables()</c> answer.</summary>
internal sealed record AclCatalogResponseWire([property: JsonPropertyName("tables")] AclCatalogTableWire[]? Tables);

internal sealed record AclCatalogTableWire(
    [property: JsonPropertyName("slug")] string Slug,
    [property: JsonPropertyName("owned_by")] string? OwnedBy,
    [property: JsonPropertyName("unique_fields")] string[]? UniqueFields,
    [property: JsonPropertyName("read")] bool Read,
    [property: JsonPropertyName("write")] bool Write);

internal static class AclCatalogWire
{
    public static IReadOnlyList<AclCatalogEntry> ToEntries(AclCatalogResponseWire? wire) =>
        (wire?.Tables ?? []).Select(t => new AclCatalogEntry(t.Slug, t.OwnedBy, t.UniqueFields, t.Read, t.Write))
        .ToList();
}
