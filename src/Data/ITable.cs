/*
 * Declares the table contract used for data records. ITableSet is the non-generic view: it exposes
 * the table slug, a pending-changes check and a save. ITable<T> adds single-record reads,
 * natural-key lookup and upsert, create, delete, clear, query builders, and a switch to another
 * player's identity. In TableSet, records returned by reads, creates and queries are tracked, so
 * SaveChangesAsync can send edits made to their Fields.
 */
#pragma warning disable CS1591

using System.Linq.Expressions;

namespace VelbeTec.Sdk.Data;

public interface ITableSet
{
    string EntitySlug { get; }

    bool HasPendingChanges { get; }

    Task SaveChangesAsync(CancellationToken ct = default);
}

public interface ITable<T> : ITableSet where T : class
{
    /// <summary>
    /// In TableSet this throws RecordNotFoundException when the record is missing or not visible;
    /// FindAsync returns null instead.
    /// </summary>
    Task<Record<T>> GetAsync(string recordId, CancellationToken ct = default);

    Task<Record<T>?> FindAsync(string recordId, CancellationToken ct = default);

    Task<Record<T>?> FindByAsync(
        Expression<Func<T, object?>> naturalKey,
        string value,
        CancellationToken ct = default);

    Task<NaturalKeyWrite> UpsertByAsync(
        Expression<Func<T, object?>> naturalKey,
        string value,
        UpsertMode mode,
        T fields,
        CancellationToken ct = default);

    Task<Record<T>> CreateAsync(T fields, CancellationToken ct = default);

    Task DeleteAsync(string recordId, CancellationToken ct = default);

    Task<int> ClearAsync(CancellationToken ct = default);

    RecordQuery<T> Query();

    RecordQuery<T> Where(Expression<Func<T, bool>> predicate);

    /// <summary>
    /// Returns a table resolved for the given player JWT; a blank JWT throws.
    /// </summary>
    ITable<T> AsPlayer(string playerJwt);
}
