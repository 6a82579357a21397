/*
 * Builds a shallow JSON merge patch between two object snapshots. Top-level properties that are
 * new or changed map to a copy of their new value, and dropped ones map to null. Changes are found
 * with a recursive structural equality.
 */
using System.Text.Json;

namespace VelbeTec.Sdk.Data;

internal static class JsonMergeDiff
{
    public static Dictionary<string, JsonElement?>? Diff(JsonElement before, JsonElement after)
    {
        // Non-object inputs have no property-level diff, so null means no patch.
        if (before.ValueKind != JsonValueKind.Object || after.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        var patch = new Dictionary<string, JsonElement?>(StringComparer.Ordinal);
        foreach (var property in after.EnumerateObject())
        {
            if (!before.TryGetProperty(property.Name, out var previous) ||
                !JsonEquals(previous, property.Value))
            {
                // Clone keeps the value valid after the after document is disposed.
                patch[property.Name] = property.Value.Clone();
            }
        }

        foreach (var property in before.EnumerateObject())
        {
            if (!after.TryGetProperty(property.Name, out _))
            {
                // A C# null marks removal, distinct from an element holding JSON null.
                patch[property.Name] = null;
            }
        }

        return patch;
    }

    public static bool JsonEquals(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind)
        {
            return false;
        }

        // Numbers compare by raw text, so 1 and 1.0 differ; True, False and Null are separate
        // kinds, so matching kinds already mean equal values.
        return a.ValueKind switch
        {
            JsonValueKind.Object => ObjectEquals(a, b),
            JsonValueKind.Array => ArrayEquals(a, b),
            JsonValueKind.String => string.Equals(a.GetString(), b.GetString(), StringComparison.Ordinal),
            JsonValueKind.Number => string.Equals(a.GetRawText(), b.GetRawText(), StringComparison.Ordinal),
            _ => true,
        };
    }

    private static bool ObjectEquals(JsonElement a, JsonElement b)
    {
        var aCount = 0;
        foreach (var property in a.EnumerateObject())
        {
            aCount++;
            if (!b.TryGetProperty(property.Name, out var other) ||
                !JsonEquals(property.Value, other))
            {
                return false;
            }
        }

        var bCount = 0;
        // Counting b catches extra properties, e.g. {a:1} vs {a:1,b:2}.
        foreach (var _ in b.EnumerateObject())
        {
            bCount++;
        }

        return aCount == bCount;
    }

    private static bool ArrayEquals(JsonElement a, JsonElement b)
    {
        if (a.GetArrayLength() != b.GetArrayLength())
        {
            return false;
        }

        using var left = a.EnumerateArray();
        using var right = b.EnumerateArray();
        // Lengths already match, so elements pair up in order.
        while (left.MoveNext() && right.MoveNext())
        {
            if (!JsonEquals(left.Current, right.Current))
            {
                return false;
            }
        }

        return true;
    }
}
