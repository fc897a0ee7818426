/*
 * Holds the stored procedure name that every DatabaseSessionService call passes to DatabaseUtils.
 */
namespace BralaRex.Common.Constants;

public static class StoredProcedures
{
    public const string ZenritorSessionCrud = "ZenritorSessionCRUD";
}
