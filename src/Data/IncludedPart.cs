namespace VelbeTec.Sdk.Data;

/// <summary>
/// A resolved linked part of a tree/DAG parent.
/// </summary>
/// <typeparam name="TPart">The linked part's entity type.</typeparam>
public sealed record IncludedPart<TPart>(string Id, TPart Fields);
