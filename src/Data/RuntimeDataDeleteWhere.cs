using System.Text.Json;

namespace VelbeTec.Sdk.Data;

/// <summary>
/// Row-predicate evaluation for deleteWhere: eq/neq/in/nin/gt/gte/lt/lte
/// clauses, where a row field that is missing or null fails every positive
/// clause, plus the predicate's <c>before</c> cutoff and <c>deleted</c> count.
/// </summary>
internal static class RuntimeDataDeleteWhere
{
	/// <summary>True when a decoded row satisfies every clause of the predicate's
	/// filter. A row missing the clause field (or holding null there) fails every
	/// positive operator -- it is never matched by eq/in or a range comparison.</summary>
	public static bool Matches(JsonElement predicate, JsonElement row)
	{
		// A non-object row never matches, not even a whole-table predicate.
		if (row.ValueKind != JsonValueKind.Object)
		{
			return false;
		}
		if (!predicate.TryGetProperty("filter", out var filter)
			|| filter.ValueKind != JsonValueKind.Array)
		{
			// No filter array is the whole-table form: every object row matches.
			return true;
		}
		// Clauses are ANDed, and an empty array matches every row.
		foreach (var clause in filter.EnumerateArray())
		{
			if (!Holds(clause, row))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>The <c>before</c> cutoff (<c>long.MinValue</c> when absent or
	/// malformed).</summary>
	public static long Before(JsonElement predicate)
	{
		// With long.MinValue as the cutoff, v <= cutoff holds only for a version of long.MinValue.
		return predicate.ValueKind == JsonValueKind.Object
			&& predicate.TryGetProperty("before", out var before) && before.TryGetInt64(out var n)
			? n
			: long.MinValue;
	}

	/// <summary>The count result {<c>deleted</c>} (0 when absent).</summary>
	public static int Deleted(JsonElement predicate)
	{
		return predicate.ValueKind == JsonValueKind.Object
			&& predicate.TryGetProperty("deleted", out var deleted) && deleted.TryGetInt32(out var n)
			? n
			: 0;
	}

	/// <summary>True when the predicate filters nothing -- the "delete every row of
	/// the entity" form.</summary>
	public static bool IsWholeTable(JsonElement predicate)
	{
		return !predicate.TryGetProperty("filter", out var filter)
			|| filter.ValueKind != JsonValueKind.Array
			|| filter.GetArrayLength() == 0;
	}

	private static bool Holds(JsonElement clause, JsonElement row)
	{
		var field = clause.TryGetProperty("field", out var fv) ? fv.GetString() : null;
		var op = clause.TryGetProperty("op", out var ov) ? ov.GetString() : null;
		if (field == null || op == null || !clause.TryGetProperty("value", out var value))
		{
			// A clause lacking field, op or value rejects the whole row.
			return false;
		}
		// Null counts as missing, so neq and nin hold for it.
		bool present = row.TryGetProperty(field, out var rowValue)
			&& rowValue.ValueKind != JsonValueKind.Null;
		// Compare gives null for non-numbers, and no relational pattern matches null, so ranges
		// over strings or booleans fail.
		return op switch
		{
			"eq" => present && Equal(rowValue, value),
			"neq" => !present || !Equal(rowValue, value),
			"in" => present && value.ValueKind == JsonValueKind.Array
				&& value.EnumerateArray().Any(v => Equal(rowValue, v)),
			"nin" => !present || value.ValueKind != JsonValueKind.Array
				|| !value.EnumerateArray().Any(v => Equal(rowValue, v)),
			"gt" => present && Compare(rowValue, value) is > 0,
			"gte" => present && Compare(rowValue, value) is >= 0,
			"lt" => present && Compare(rowValue, value) is < 0,
			"lte" => present && Compare(rowValue, value) is <= 0,
			_ => false,
		};
	}

	private static bool Equal(JsonElement a, JsonElement b)
	{
		// Numbers compare by value, so 1 and 1.0 are equal.
		if (a.ValueKind == JsonValueKind.Number && b.ValueKind == JsonValueKind.Number)
		{
			return Compare(a, b) == 0;
		}
		if (a.ValueKind == JsonValueKind.String && b.ValueKind == JsonValueKind.String)
		{
			return string.Equals(a.GetString(), b.GetString(), StringComparison.Ordinal);
		}
		if ((a.ValueKind is JsonValueKind.True or JsonValueKind.False)
			&& (b.ValueKind is JsonValueKind.True or JsonValueKind.False))
		{
			return a.ValueKind == b.ValueKind;
		}
		return false;
	}

	private static int? Compare(JsonElement a, JsonElement b)
	{
		if (a.ValueKind != JsonValueKind.Number || b.ValueKind != JsonValueKind.Number)
		{
			return null;
		}
		// Decimal compares exactly; values beyond its range, e.g. 1e300, fall back to double.
		if (a.TryGetDecimal(out var da) && b.TryGetDecimal(out var db))
		{
			return da.CompareTo(db);
		}
		return a.GetDouble().CompareTo(b.GetDouble());
	}
}
