namespace VelbeTec.Sdk.Data;

/// <summary>Outcome of a natural-key upsert.</summary>
public sealed record NaturalKeyWrite(string Id, bool Created);

/// <summary>
/// Seed is the first member, so default(UpsertMode) is Seed.
/// </summary>
public enum UpsertMode
{
    Seed,
    Managed,
}
