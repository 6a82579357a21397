namespace VelbeTec.Sdk.Data;

/// <summary>
/// Like UpsertAdmission, but with NewEpoch in place of Deleted.
/// </summary>
internal enum RevisionAdmission
{
    Deliver,
    Stale,
    NewEpoch,
}
