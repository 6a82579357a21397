/*
 * Fluent builder for one read over a table. Every method changes this same instance and returns
 * it, so filters and sort terms from repeated calls accumulate in order. Where and OrderBy turn
 * expressions into field terms through ExpressionQueryTranslator, and WithFilters and WithSort
 * take terms directly. The terminal methods pack the state into a RecordQuerySpec and hand it to
 * the owning TableSet.ExecuteAsync, which runs the query and tracks every returned record for
 * later saving.
 */
#pragma warning disable CS1591

using System.Linq.Expressions;

namespace VelbeTec.Sdk.Data;

public sealed class RecordQuery<T> where T : class
{
    private readonly TableSet<T> _owner;
    private readonly List<RecordFilterTerm> _filters = new();
    private readonly List<RecordSortTerm> _sort = new();
    private string? _search;
    /// <summary>
    /// Page size used by ToPageAsync and ToListAsync when Take is not called; FirstOrDefaultAsync
    /// always asks for 1.
    /// </summary>
    private int _limit = 50;
    private string? _cursor;
    /// <summary>
    /// When set, this is passed to ExecuteAsync beside the spec rather than as a filter term.
    /// </summary>
    private string? _ownerPlayerId;

    internal RecordQuery(TableSet<T> owner)
    {
        _owner = owner;
    }

    public RecordQuery<T> Where(Expression<Func<T, bool>> predicate)
    {
        // Appends the translated terms, so calling Where twice keeps the terms from both calls.
        _filters.AddRange(ExpressionQueryTranslator.Translate(predicate));
        return this;
    }

    public RecordQuery<T> OrderBy(Expression<Func<T, object?>> selector)
    {
        _sort.Add(new RecordSortTerm(ExpressionQueryTranslator.FieldOf(selector), "asc"));
        return this;
    }

    public RecordQuery<T> OrderByDescending(Expression<Func<T, object?>> selector)
    {
        _sort.Add(new RecordSortTerm(ExpressionQueryTranslator.FieldOf(selector), "desc"));
        return this;
    }

    public RecordQuery<T> WithFilters(params RecordFilterTerm[] filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        _filters.AddRange(filters);
        return this;
    }

    public RecordQuery<T> WithSort(string field, string dir)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(field);
        ArgumentException.ThrowIfNullOrWhiteSpace(dir);
        _sort.Add(new RecordSortTerm(field, dir));
        return this;
    }

    public RecordQuery<T> Search(string q)
    {
        // A later call replaces the earlier text; null leaves the spec's Q unset.
        _search = q;
        return this;
    }

    public RecordQuery<T> OwnedBy(string playerId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerId);
        _ownerPlayerId = playerId;
        return this;
    }

    public RecordQuery<T> Take(int limit)
    {
        _limit = limit;
        return this;
    }

    public RecordQuery<T> WithCursor(string? cursor)
    {
        _cursor = cursor;
        return this;
    }

    public Task<RecordPage<T>> ToPageAsync(CancellationToken ct = default) =>
        _owner.ExecuteAsync(Build(_limit), _ownerPlayerId, ct);

    /// <summary>
    /// Returns only the first page, up to _limit items; use ToPageAsync and WithCursor to read
    /// further.
    /// </summary>
    public async Task<IReadOnlyList<Record<T>>> ToListAsync(CancellationToken ct = default)
    {
        var page = await ToPageAsync(ct);
        return page.Items;
    }

    /// <summary>
    /// Keeps the filters, sort, search, cursor and owner but overrides the limit to 1, so a Take
    /// value is ignored here.
    /// </summary>
    public async Task<Record<T>?> FirstOrDefaultAsync(CancellationToken ct = default)
    {
        var page = await _owner.ExecuteAsync(Build(1), _ownerPlayerId, ct);
        return page.Items.Count > 0 ? page.Items[0] : null;
    }

    /// <summary>
    /// Empty lists become null so the spec carries no filter or sort section. Non-empty ones are
    /// this builder's own list instances, not copies.
    /// </summary>
    private RecordQuerySpec Build(int limit) => new()
    {
        Q = _search,
        Filters = _filters.Count > 0 ? _filters : null,
        Sort = _sort.Count > 0 ? _sort : null,
        Cursor = _cursor,
        Limit = limit,
    };
}
