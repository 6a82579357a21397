namespace VelbeTec.Sdk.Data;

/// <summary>
/// Marks a data class whose rows are owned by the current player.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class PlayerOwnedAttribute : Attribute { }

/// <summary>
/// A player-owned row: its record, whether this read created it, and its table.
/// </summary>
public sealed class PlayerOwnedRow<T>
    where T : class
{
    /// <summary>
    /// Internal, so only the SDK builds rows. Created reports the read that produced this instance,
    /// not whether the row was created later on.
    /// </summary>
    internal PlayerOwnedRow(Record<T> record, bool created, ITable<T> table)
    {
        this.Record = record;
        this.Created = created;
        this.Table = table;
    }

    /// <summary>
    /// The player's record.</summary>
    public Record<T> Record { get; }

    /// <summary>
    /// True when this read created the row, false once it already existed.</summary>
    public bool Created { get; }

    /// <summary>
    /// The table holding the row.</summary>
    public ITable<T> Table { get; }
}
