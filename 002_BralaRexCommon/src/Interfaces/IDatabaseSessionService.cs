/*
 * Contract that DatabaseSessionService implements: authorize a user, open a session record, update
 * it with call or dialog identifiers, and close it.
 */
using BralaRex.Common.Dto;

namespace BralaRex.Common.Interfaces;

public interface IDatabaseSessionService
{
    Task CreateSession(Guid sessionId, long employeeId, string assistantNumber);
    Task<EmployeeDto?> AuthorizeUser(string userName, string password, string ipAddress);
    Task CloseSession(Guid sessionId);
    Task CallConnected(Guid sessionId, Guid callId);
    Task DialogConnected(Guid sessionId, Guid dialogId);
}
