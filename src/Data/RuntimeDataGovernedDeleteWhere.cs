using System.Text.Json;

namespace VelbeTec.Sdk.Data;

/// <summary>
/// Reads the governed deleteWhere predicate's `cutoff_revision`.
/// </summary>
internal static class RuntimeDataGovernedDeleteWhere
{
	/// <summary>The predicate's `cutoff_revision` string as a decimal revision,
	/// or null when absent or malformed.</summary>
	public static long? CutoffRevision(JsonElement predicate)
	{
		// Only a JSON string of plain digits parses; a numeric cutoff such as 42 gives null.
		return predicate.ValueKind == JsonValueKind.Object
			&& predicate.TryGetProperty("cutoff_revision", out var c)
			&& c.ValueKind == JsonValueKind.String
				? RuntimeDataRevisionTracker.Parse(c.GetString())
				: null;
	}
}
