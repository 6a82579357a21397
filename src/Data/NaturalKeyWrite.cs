namespace VelbeTec.Sdk.Data;

/// <summary>Outcome of a natural-key upsert.</summary>
public sealed record NaturalKeyWrite(string Id, bool Created);
