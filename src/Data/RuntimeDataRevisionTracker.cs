using System.Globalization;

namespace VelbeTec.Sdk.Data;

/// <summary>
/// Verdict of offering a revisioned (namespaced managed data) stream item to
/// the tracker.
/// </summary>
internal enum RevisionAdmission
{
	/// <summary>Newer than the known revision under the active epoch -- deliver.</summary>
	Deliver,
	/// <summary>Not newer under the same run epoch -- drop.</summary>
	Stale,
	/// <summary>Accepted on an epoch switch; the previous epoch's knowledge was retired.</summary>
	OverflowGap,
}

/// <summary>A revisioned entity stream's positional replay point: the
/// still-active run epoch plus the highest delivered-through position under
/// it.</summary>
internal readonly record struct RuntimeDataCursor(string Epoch, long Through)
{
	/// <summary>Decimal form of <see cref="Through"/>, ready for the wire cursor map.</summary>
	public string ThroughText => Through.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Per (namespace, collection) revision tracker for namespaced managed data,
/// the revisioned-payload counterpart of <see cref="RuntimeDataVersionLedger"/>.
/// It remembers the accepted revision per id under the active run epoch: an
/// older or repeated revision under the same epoch is stale, and a different epoch retires
/// the old epoch's knowledge and yields <c>OverflowGap</c>.
/// </summary>
internal sealed class RuntimeDataRevisionTracker
{
	/// <summary>The current run epoch plus the delivered-revision map and
	/// high-water delivered-through for exactly that epoch.</summary>
	private sealed class Route
	{
		/// <summary>
		/// Empty means no epoch yet; the first epoch offered is adopted without retiring anything.
		/// </summary>
		public string Epoch = "";
		public readonly Dictionary<string, long> Revisions = new(StringComparer.Ordinal);
		public long Through;
	}

	private readonly object _gate = new();
	private readonly Dictionary<(string Namespace, string Entity), Route>
		_routes = [];

	/// <summary>Parses a decimal revision number, or null when malformed.</summary>
	public static long? Parse(string revision)
	{
		// NumberStyles.None accepts digits only: "-1", "+5", " 5" and values above long.MaxValue
		// give null.
		return long.TryParse(
			revision,
			NumberStyles.None,
			CultureInfo.InvariantCulture,
			out var n) ? n : null;
	}

	/// <summary>
	/// Offers one item's epoch+revision+id triple and advances the tracker.
	/// A different epoch on a route that already had one retires the old
	/// epoch's knowledge, reports its ids in <paramref name="idsBeforeReset"/>
	/// and yields <c>OverflowGap</c>; otherwise a revision not newer than the
	/// known one is <c>Stale</c> and anything else is delivered.
	/// </summary>
	public RevisionAdmission Admit(
		string clientKey,
		string entity,
		string id,
		string epoch,
		long revision,
		out IReadOnlyList<string> idsBeforeReset,
		long? through = null)
	{
		idsBeforeReset = [];
		lock (_gate)
		{
			var route = RouteOf(clientKey, entity);
			// The switch runs before Advance; the other order would lose the new through to the
			// switch's reset to zero.
			var switched = SwitchEpoch(route, epoch, out idsBeforeReset);
			Advance(route, through);
			// After a switch the map is empty, so the item is accepted regardless of revision.
			if (!switched && route.Revisions.TryGetValue(id, out var known)
				&& revision <= known)
			{
				return RevisionAdmission.Stale;
			}
			// A duplicate is stale too, so within one epoch the stored revision only increases.
			route.Revisions[id] = revision;
			return switched ? RevisionAdmission.OverflowGap : RevisionAdmission.Deliver;
		}
	}

	/// <summary>
	/// Offers an epoch without a revision. Returns <c>true</c> when it switched
	/// the route away from a different epoch (retiring its ids), <c>false</c>
	/// when the epoch was already active or the route had none yet.
	/// </summary>
	public bool AdmitEpoch(
		string clientKey,
		string entity,
		string epoch,
		out IReadOnlyList<string> idsBeforeReset,
		long? through = null)
	{
		lock (_gate)
		{
			var route = RouteOf(clientKey, entity);
			var switched = SwitchEpoch(route, epoch, out idsBeforeReset);
			Advance(route, through);
			return switched;
		}
	}

	/// <summary>Admission for one id after a reread. Returns false -- caller
	/// drops -- when the route's epoch differs or a higher revision than
	/// <paramref name="lowerBound"/> is already known for the id; otherwise
	/// records the bound and returns true.</summary>
	public bool AdmitReread(string clientKey, string entity, string id, string epoch, long lowerBound)
	{
		lock (_gate)
		{
			var route = RouteOf(clientKey, entity);
			// A route with no epoch also refuses here; a reread never adopts or switches an epoch.
			if (route.Epoch != epoch)
			{
				return false;
			}
			// An equal bound is accepted: with 7 known, a bound of 7 passes and 6 drops.
			if (route.Revisions.TryGetValue(id, out var known) && known > lowerBound)
			{
				return false;
			}
			route.Revisions[id] = lowerBound;
			return true;
		}
	}

	/// <summary>Remembers a read's epoch and delivered-through: a route without an
	/// epoch adopts the named one, and the high-water advances only when the
	/// named epoch is the route's current one.</summary>
	public void Seed(string clientKey, string entity, string epoch, long through)
	{
		if (epoch.Length == 0)
		{
			return;
		}
		lock (_gate)
		{
			var route = RouteOf(clientKey, entity);
			if (route.Epoch.Length == 0)
			{
				route.Epoch = epoch;
			}
			// A seed naming another epoch is ignored rather than switching the route.
			if (route.Epoch == epoch)
			{
				Advance(route, through);
			}
		}
	}

	/// <summary>Current accepted revision for an id under the active epoch.</summary>
	public long? Known(string clientKey, string entity, string id)
	{
		lock (_gate)
		{
			return _routes.TryGetValue((clientKey, entity), out var route)
				&& route.Revisions.TryGetValue(id, out var v) ? v : null;
		}
	}

	/// <summary>The route's positional cursor: <c>null</c> before any epoch is
	/// known, otherwise the still-active epoch plus its delivered-through.</summary>
	public RuntimeDataCursor? Cursor(string clientKey, string entity)
	{
		lock (_gate)
		{
			// A route can exist with an empty epoch, for instance after AdmitReread, and still
			// gives null.
			return _routes.TryGetValue((clientKey, entity), out var route)
				&& route.Epoch.Length > 0
				? new RuntimeDataCursor(route.Epoch, route.Through)
				: null;
		}
	}

	/// <summary>
	/// Starts a full re-seed: retires the route's knowledge and advances it to
	/// <paramref name="epoch"/>, returning the retired ids.
	/// </summary>
	public IReadOnlyList<string> BeginFull(string clientKey, string entity, string epoch)
	{
		lock (_gate)
		{
			var route = RouteOf(clientKey, entity);
			// Keys are copied before Clear, since the key collection is a live view.
			var retired = route.Revisions.Keys.ToList();
			route.Revisions.Clear();
			route.Epoch = epoch;
			// Unlike SwitchEpoch, this retires ids and zeroes the high-water even when the epoch
			// is unchanged.
			route.Through = 0L;
			return retired;
		}
	}

	/// <summary>Clears all tracker memory at teardown.</summary>
	public void Reset()
	{
		lock (_gate)
		{
			_routes.Clear();
		}
	}

	private Route RouteOf(string clientKey, string entity)
	{
		if (!_routes.TryGetValue((clientKey, entity), out var route))
		{
			_routes[(clientKey, entity)] = route = new Route();
		}
		return route;
	}

	/// <summary>Advances the route's delivered-through high-water monotonically.</summary>
	private static void Advance(Route route, long? through)
	{
		// With Through at 40, a through of 35 is ignored and 50 raises it to 50.
		if (through is { } t && t > route.Through)
		{
			route.Through = t;
		}
	}

	/// <summary>Moves the route to <paramref name="epoch"/>. A route without an
	/// epoch adopts it without retiring anything; a route on a different epoch
	/// retires its ids (returned in <paramref name="idsBeforeReset"/>), resets
	/// its high-water and reports the switch.</summary>
	private static bool SwitchEpoch(
		Route route,
		string epoch,
		out IReadOnlyList<string> idsBeforeReset)
	{
		idsBeforeReset = [];
		if (route.Epoch == epoch)
		{
			return false;
		}
		// Adopting the first epoch returns false, so the route's first items come back as Deliver,
		// not OverflowGap.
		if (route.Epoch.Length == 0)
		{
			route.Epoch = epoch;
			return false;
		}
		// The ids are copied before Clear, which would otherwise empty the reported list.
		idsBeforeReset = [.. route.Revisions.Keys];
		route.Revisions.Clear();
		route.Epoch = epoch;
		route.Through = 0L;
		return true;
	}
}
