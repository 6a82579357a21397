using System.Text;

namespace VelbeTec.Sdk.Data;

/// <summary>The entity slug of a type by convention: its name in snake_case (PlayerStats → player_stats).</summary>
internal static class EntityNaming
{
    public static string Resolve<T>()
    {
        var name = typeof(T).Name;
        var slug = new StringBuilder(name.Length + 4);
        for (var i = 0; i < name.Length; i++)
        {
            if (char.IsUpper(name[i]) && i > 0 && (char.IsLower(name[i - 1]) ||
                                                   (i + 1 < name.Length && char.IsLower(name[i + 1]))))
                slug.Append('_');
            slug.Append(char.ToLowerInvariant(name[i]));
        }

        return slug.ToString();
    }
}
