using System.Text.Json;

namespace VelbeTec.Sdk.Data;

/// <summary>The entity slug of a type by convention: its name in snake_case (PlayerStats → player_stats).</summary>
internal static class EntityNaming
{
    public static string Resolve<T>() => JsonNamingPolicy.SnakeCaseLower.ConvertName(typeof(T).Name);
}
