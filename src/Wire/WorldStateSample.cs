using System.Text.Json;

namespace VelbeTec.Sdk.Wire;

/// <summary>One state fact (<c>state_sample</c>) about an entity's row, sent or received on the uplink (ADR-212).</summary>
public sealed record WorldStateSample(string Entity, string Id, JsonElement Data);
