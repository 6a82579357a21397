using System.Text.Json;

namespace VelbeTec.Sdk.Data;

/// <summary>Verdict of offering a peer `put` to the version ledger: deliver it,
/// drop it as stale, or drop it as shadowed by a recent deleteWhere.</summary>
internal enum UpsertAdmission
{
	/// <summary>Unversioned or not older than the known version -- deliver.</summary>
	Deliver,
	/// <summary>A newer version is already known -- drop.</summary>
	Stale,
	/// <summary>A recent deleteWhere whose cutoff reaches v and that matches it -- drop.</summary>
	Deleted,
}

/// <summary>
/// Per (client, entity) last-delivered version ledger for peer events. A put
/// older than the known version of its id is dropped, and so is a put that a
/// recent matching deleteWhere covers within a short tombstone window.
/// </summary>
internal sealed class RuntimeDataVersionLedger
{
	/// <summary>
	/// One lock guards both maps, so the stale check and the tombstone check see the same state.
	/// </summary>
	private readonly object _gate = new();
	private readonly Dictionary<(string Namespace, string Entity),
		Dictionary<string, long>> _versions = [];
	private readonly Dictionary<(string Namespace, string Entity),
		List<(DateTime At, JsonElement Predicate)>> _recent = [];

	/// <summary>How long a recorded deleteWhere keeps shadowing later puts.</summary>
	private static readonly TimeSpan PredicateWindow = TimeSpan.FromMinutes(1);

	/// <summary>Offers a peer put to the ledger and advances it on admission.</summary>
	public UpsertAdmission AdmitUpsert(
		string clientKey, string entity, string id, long? version, JsonElement data)
	{
		// Unversioned puts bypass both checks and are not recorded.
		if (version is not { } v)
		{
			return UpsertAdmission.Deliver; // no ordering evidence
		}
		var route = (clientKey, entity);
		lock (_gate)
		{
			if (!_versions.TryGetValue(route, out var map))
			{
				_versions[route] = map = new(StringComparer.Ordinal);
			}
			// Only a strictly newer known version drops the put; a redelivered equal version
			// passes.
			if (map.TryGetValue(id, out var known) && known > v)
			{
				return UpsertAdmission.Stale;
			}
			// tombstone shadow: a recent covering delete drops this put
			if (_recent.TryGetValue(route, out var window))
			{
				var now = DateTime.UtcNow;
				// Expired entries are pruned only here, when a versioned put reaches the route.
				window.RemoveAll(p => now - p.At > PredicateWindow);
				foreach (var (_, predicate) in window)
				{
					// the delete's cutoff reaches this version and the row matches
					if (v <= RuntimeDataDeleteWhere.Before(predicate)
						&& RuntimeDataDeleteWhere.Matches(predicate, data))
					{
						// Forget the id so a later put is judged without the deleted row's
						// version.
						map.Remove(id);
						return UpsertAdmission.Deleted;
					}
				}
			}
			// The version is recorded only on delivery.
			map[id] = v;
			return UpsertAdmission.Deliver;
		}
	}

	/// <summary>Offers a peer delete to the ledger: false when a newer version of
	/// the id is known, otherwise clears the known id.</summary>
	public bool AdmitDelete(string clientKey, string entity, string id, long? version)
	{
		lock (_gate)
		{
			if (!_versions.TryGetValue((clientKey, entity), out var map))
			{
				return true;
			}
			// An unversioned delete is always admitted and clears the id.
			if (version is { } v && map.TryGetValue(id, out var known) && known > v)
			{
				return false; // a newer put already re-landed this id -- stale delete
			}
			map.Remove(id);
			return true;
		}
	}

	/// <summary>Records a deleteWhere in the route's tombstone window. A
	/// whole-table predicate additionally drops every ledgered id whose version
	/// is at or below its cutoff.</summary>
	public void RecordDeleteWhere(string clientKey, string entity, JsonElement predicate)
	{
		var route = (clientKey, entity);
		// Clone detaches the element from its document, so it stays readable after the caller's
		// document is disposed.
		var clone = predicate.Clone();
		lock (_gate)
		{
			if (!_recent.TryGetValue(route, out var window))
			{
				_recent[route] = window = [];
			}
			window.Add((DateTime.UtcNow, clone));
			// Only a whole-table delete can prune ids here, since the ledger keeps versions, not
			// row data to test a filter against.
			if (RuntimeDataDeleteWhere.IsWholeTable(clone)
				&& _versions.TryGetValue(route, out var ids))
			{
				var before = RuntimeDataDeleteWhere.Before(clone);
				// ToList snapshots the keys, because the dictionary cannot change while being
				// enumerated.
				foreach (var gone in ids.Where(kv => kv.Value <= before).Select(kv => kv.Key).ToList())
				{
					ids.Remove(gone);
				}
			}
		}
	}

	/// <summary>Last ledgered version for an id.</summary>
	public long? KnownVersion(string clientKey, string entity, string id)
	{
		lock (_gate)
		{
			return _versions.TryGetValue((clientKey, entity), out var map)
				&& map.TryGetValue(id, out var v) ? v : null;
		}
	}

	/// <summary>Clears all peer ordering memory at teardown.</summary>
	public void Reset()
	{
		lock (_gate)
		{
			_versions.Clear();
			_recent.Clear();
		}
	}
}
