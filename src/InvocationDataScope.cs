/*
 * Caches one table set per entity type, entity slug and acting player token, creating each on
 * first request under a lock and exposing a snapshot of all sets.
 */
namespace VelbeTec.Sdk;

/// <summary>
/// Invocation-scoped owner of connected table sets.
/// </summary>
internal sealed class InvocationDataScope
{
    private const string KeySeparator = "\u001f";
    private readonly Dictionary<string, Data.ITableSet> _sets = new(StringComparer.Ordinal);
    private readonly Lock _gate = new();

    public Data.ITable<T> GetOrAdd<T>(string entitySlug, string actingPlayerJwt) where T : class
    {
        // A null token produces the same key as an empty one.
        var key = string.Concat(
            typeof(T).AssemblyQualifiedName ?? typeof(T).Name,
            KeySeparator,
            entitySlug,
            KeySeparator,
            actingPlayerJwt ?? string.Empty);

        lock (_gate)
        {
            // An entry that is not an ITable<T> is overwritten with a new set.
            if (_sets.TryGetValue(key, out var existing) && existing is Data.ITable<T> table)
                return table;

            var created = new Data.TableSet<T>(entitySlug, actingPlayerJwt);
            _sets[key] = created;
            return created;
        }
    }

    public IReadOnlyCollection<Data.ITableSet> Sets
    {
        get
        {
            // Copies values so callers can enumerate while other threads add sets.
            lock (_gate)
                return _sets.Values.ToArray();
        }
    }
}
