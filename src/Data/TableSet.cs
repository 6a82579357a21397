/*
 * Implements ITable<T> with change tracking over the platform's record calls. Each record read,
 * created or returned by a query is stored by Id together with a JSON snapshot of its Fields.
 * HasPendingChanges and SaveChangesAsync serialize the current Fields and diff them against that
 * snapshot. SaveChangesAsync sends each non-empty diff as a PATCH and then moves the snapshot
 * forward. Every platform call carries the acting player JWT, and _gate guards the tracked map and
 * its entries while network awaits happen outside the lock.
 */
#pragma warning disable CS1591

using System.Linq.Expressions;
using System.Net.Http.Json;
using System.Text.Json;
using VelbeTec.Sdk.Client;

namespace VelbeTec.Sdk.Data;

internal sealed partial class TableSet<T> : ITable<T> where T : class
{
    /// <summary>
    /// Forwarded with every platform call this table makes.
    /// </summary>
    private string _actingPlayerJwt;

    /// <summary>
    /// Keyed by record Id with ordinal comparison. Tracking the same Id again replaces the entry,
    /// so re-reading a record drops the edits on the old instance.
    /// </summary>
    private readonly Dictionary<string, TrackedEntry> _tracked =
        new(StringComparer.Ordinal);

    private readonly Lock _gate = new();

    public TableSet(string entitySlug, string actingPlayerJwt)
    {
        EntitySlug = entitySlug;
        _actingPlayerJwt = actingPlayerJwt;
    }

    public string EntitySlug { get; }

    public bool HasPendingChanges
    {
        get
        {
            // Serializes and diffs each entry in turn, stopping at the first entry with a
            // non-empty diff.
            lock (_gate)
            {
                foreach (var entry in _tracked.Values)
                {
                    var diff = ComputeDiff(entry);
                    if (diff is not null && diff.Count > 0) return true;
                }
            }

            return false;
        }
    }

    public ITable<T> AsPlayer(string playerJwt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(playerJwt);
        return Platform.ResolveTable<T>(EntitySlug, playerJwt);
    }

    public async Task<Record<T>> GetAsync(
        string recordId,
        CancellationToken ct = default)
    {
        var (existing, pePayload) =
            await Platform.Records.GetReportingNotFound<T>(EntitySlug, recordId, ct, _actingPlayerJwt);
        if (existing is not null)
        {
            Track(existing);
            return existing;
        }

        var route = PlatformRoutes.RecordGet(EntitySlug, recordId);
        // When TryReadCode finds a code in the server payload, that payload is kept as the problem
        // body; otherwise a not_found body is built locally.
        var problem = ApiException.TryReadCode(pePayload ?? string.Empty) is not null
            ? pePayload!
            : SynthesizedNotFoundProblem(recordId);
        throw new RecordNotFoundException(route.Path, problem, EntitySlug, recordId);
    }

    /// <summary>
    /// The record Id is escaped with JsonEncodedText so quotes or backslashes in it stay inside the
    /// JSON string.
    /// </summary>
    private string SynthesizedNotFoundProblem(string recordId) =>
        "{\"code\":\"not_found\",\"detail\":" +
        "\"Record '" + JsonEncodedText.Encode(recordId) + "' does not exist in table '" + EntitySlug +
        "', or is not visible to this caller.\"}";

    public async Task<Record<T>?> FindAsync(string recordId, CancellationToken ct = default)
    {
        var record = await Platform.Records.Get<T>(EntitySlug, recordId, ct, _actingPlayerJwt);
        if (record is not null) Track(record);
        return record;
    }

    public async Task<Record<T>?> FindByAsync(
        Expression<Func<T, object?>> naturalKey,
        string value,
        CancellationToken ct = default)
    {
        var field = ExpressionQueryTranslator.FieldOf(naturalKey);
        var record = await Platform.Records.GetByNaturalKey<T>(EntitySlug, field, value, ct, _actingPlayerJwt);
        if (record is not null) Track(record);
        return record;
    }

    /// <summary>
    /// Same as FindByAsync, but it takes the field name already resolved instead of an expression.
    /// </summary>
    internal async Task<Record<T>?> FindByFieldAsync(
        string field,
        string value,
        CancellationToken ct)
    {
        var record = await Platform.Records.GetByNaturalKey<T>(EntitySlug, field, value, ct, _actingPlayerJwt);
        if (record is not null) Track(record);
        return record;
    }

    public Task<NaturalKeyWrite> UpsertByAsync(
        Expression<Func<T, object?>> naturalKey,
        string value,
        UpsertMode mode,
        T fields,
        CancellationToken ct = default)
    {
        // Checked before any request is made, as in CreateAsync. The upsert result is not a
        // record, so nothing is tracked here.
        PlayerOwnedRows.RefuseDirectCreate<T>(EntitySlug);
        var field = ExpressionQueryTranslator.FieldOf(naturalKey);
        return Platform.Records.UpsertByNaturalKey<T>(
            EntitySlug, field, value, mode, fields, ct, _actingPlayerJwt);
    }

    public async Task<Record<T>> CreateAsync(T fields, CancellationToken ct = default)
    {
        PlayerOwnedRows.RefuseDirectCreate<T>(EntitySlug);
        var created = await Platform.Records.Create<T>(EntitySlug, fields, ct, _actingPlayerJwt);
        Track(created);
        return created;
    }

    public async Task DeleteAsync(string recordId, CancellationToken ct = default)
    {
        await Platform.Records.Delete(EntitySlug, recordId, ct, _actingPlayerJwt);
        // Untracked only after the delete call returns; if the call throws, the entry stays and
        // can still be patched.
        lock (_gate) _tracked.Remove(recordId);
    }

    public async Task<int> ClearAsync(CancellationToken ct = default)
    {
        var removed = await Platform.Records.Clear(EntitySlug, ct, _actingPlayerJwt);
        // Drops every tracked entry, including unsaved edits, because the rows no longer exist.
        lock (_gate) _tracked.Clear();
        return removed;
    }

    public RecordQuery<T> Query() => new(this);

    public RecordQuery<T> Where(Expression<Func<T, bool>> predicate) =>
        Query().Where(predicate);

    public async Task SaveChangesAsync(CancellationToken ct = default)
    {
        // Each write pairs the patch with the serialized Fields it was computed from, captured
        // together under the lock.
        List<(string Id, TrackedEntry Entry, Dictionary<string, JsonElement?> Patch, JsonElement Sent)> writes = new();
        lock (_gate)
        {
            foreach (var (id, entry) in _tracked)
            {
                var diff = ComputeDiff(entry);
                if (diff is not null && diff.Count > 0)
                    writes.Add((id, entry, diff, SerializeFields(entry.Record.Fields)));
            }
        }

        // Patches are sent one at a time. If one throws, earlier records keep their advanced
        // snapshots and later ones stay pending.
        foreach (var (id, entry, patch, sent) in writes)
        {
            Platform.EnsureDataInitialized();
            var route = PlatformRoutes.RecordPatch(EntitySlug, id);
            // Each patch first ensures data setup and runs the Write precheck for its own route.
            await Platform.EnsureAclPrecheckAsync(EntitySlug, AclOp.Write, route.Path, ct);
            var updated = await Platform.DataInvokeAsync<Record<T>?>(
                route,
                JsonContent.Create(patch, options: Platform.DataJson),
                ct, _actingPlayerJwt);

            // For example, with snapshot {a:0}, Fields {a:1} sends {a:1}. If Fields is set to
            // {a:2} during the await, the snapshot becomes {a:1}, and the next diff yields {a:2}.
            // A null response still moves the snapshot.
            lock (_gate)
            {
                // The snapshot moves to the fields as sent, so the same edits are not sent again and
                // edits made while the patch was awaited stay pending. Local Fields are kept while
                // the other returned record values are taken.
                entry.Snapshot = sent;
                if (updated is not null)
                    entry.Record = updated with { Fields = entry.Record.Fields };
            }
        }
    }

    internal async Task<RecordPage<T>> ExecuteAsync(
        RecordQuerySpec query,
        string? ownerPlayerId,
        CancellationToken ct)
    {
        var page = await Platform.Records.Query<T>(
            EntitySlug, query, ct, ownerPlayerId, _actingPlayerJwt);
        // Every returned item is tracked, replacing any existing entry with the same Id.
        foreach (var item in page.Items) Track(item);
        return page;
    }

    private void Track(Record<T> record)
    {
        // Records without Fields cannot be diffed, so they are never tracked.
        if (record.Fields is null) return;
        lock (_gate)
        {
            var snapshot = SerializeFields(record.Fields);
            _tracked[record.Id] = new TrackedEntry(record, snapshot);
        }
    }

    private static Dictionary<string, JsonElement?>? ComputeDiff(TrackedEntry entry)
    {
        // A null result means the entry has nothing to save, the same as an empty diff.
        if (entry.Record.Fields is null) return null;
        var current = SerializeFields(entry.Record.Fields);
        // Yields a map of changed properties; it is sent as the patch body when non-empty.
        return JsonMergeDiff.Diff(entry.Snapshot, current);
    }

    /// <summary>
    /// Snapshot, diff and patch body all use Platform.DataJson, so property names and formats match
    /// on both sides of the diff.
    /// </summary>
    private static JsonElement SerializeFields(T fields) =>
        JsonSerializer.SerializeToElement(fields, Platform.DataJson);

    private sealed partial class TrackedEntry
    {
        /// <summary>
        /// Both properties change after a save: Snapshot to the sent Fields, Record to the server's
        /// copy with local Fields kept.
        /// </summary>
        public TrackedEntry(Record<T> record, JsonElement snapshot) => (Record, Snapshot) = (record, snapshot);

        public Record<T> Record { get; set; }
        public JsonElement Snapshot { get; set; }
    }
}
