/*
 * Names the data operation kind, read or write, passed to the platform's access-control precheck.
 */
namespace VelbeTec.Sdk.Data;

internal enum AclOp
{
    Read,
    Write,
}
