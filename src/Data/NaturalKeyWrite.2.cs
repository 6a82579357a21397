#pragma warning disable CS1591

namespace VelbeTec.Sdk.Data;

internal enum UpsertAdmission
{
    Deliver,
    Stale,
    Deleted,
}

/// <summary>
/// Seed is the first member, so default(UpsertMode) is Seed.
/// </summary>
public enum UpsertMode
{
    Seed,
    Managed,
}
