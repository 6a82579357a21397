using System.Text.Json.Serialization;

namespace VelbeTec.Sdk.Data;

/// <summary>Read result for <c>links/{field}</c> collection membership.</summary>
public sealed record LinkSet([property: JsonPropertyName("child_ids")] IReadOnlyList<string> ChildIds);
