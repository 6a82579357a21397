/*
 * String operator names that can be given to filter terms built by hand, such as those passed to
 * RecordQuery.WithFilters. The values are lowercase snake_case, so callers must use them exactly
 * as written here.
 */
#pragma warning disable CS1591

namespace VelbeTec.Sdk.Data;

public static class RecordFilterOps
{
    public const string Eq = "eq";
    public const string Neq = "neq";
    public const string Contains = "contains";
    public const string StartsWith = "starts_with";
    public const string EndsWith = "ends_with";
    public const string In = "in";
    public const string Nin = "nin";
    public const string Gt = "gt";
    public const string Gte = "gte";
    public const string Lt = "lt";
    public const string Lte = "lte";
    public const string Between = "between";
    public const string IsNull = "is_null";
    public const string IsNotNull = "is_not_null";
}
