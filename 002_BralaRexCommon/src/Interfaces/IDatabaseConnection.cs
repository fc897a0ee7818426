/*
 * Supplies the connection string that DatabaseSessionService reads once from options at
 * construction.
 */
namespace BralaRex.Common.Interfaces;

public interface IDatabaseConnection
{
    string ZenritorDatabaseConnection { get; }
}
