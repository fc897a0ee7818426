/*
 * Records the lifecycle of a session in the database through one stored procedure, reached via
 * DatabaseUtils with the connection string taken from options. Each method passes an action word
 * ("auth", "open", "update" or "close") and a JSON string of named values as the two procedure
 * parameters. The two update methods differ only in which identifier they add. AuthorizeUser,
 * CreateSession and CloseSession catch and log every exception, so callers see null or plain
 * completion. CallConnected and DialogConnected let exceptions from DatabaseUtils reach the
 * caller.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using BralaRex.Common.Constants;
using BralaRex.Common.Dto;
using BralaRex.Common.Extensions;
using BralaRex.Common.Interfaces;
using BralaRex.Common.Models;
using BralaRex.Common.Utils;

namespace BralaRex.Common.Services;

public class DatabaseSessionService : IDatabaseSessionService
{
    private readonly ILogger<DatabaseSessionService> _logger;
    private readonly DatabaseUtils _databaseUtils;
    private readonly IDatabaseConnection _connection;

    public DatabaseSessionService(
        ILogger<DatabaseSessionService> logger,
        DatabaseUtils databaseUtils,
        IOptions<IDatabaseConnection> databaseConnection
    )
    {
        _logger = logger;
        _databaseUtils = databaseUtils;
        
        // The options value is captured once, and every call reuses this connection string.
        _connection = databaseConnection.Value;
    }

    public async Task<EmployeeDto?> AuthorizeUser(string userName, string password, string ipAddress)
    {
        try
        {
            // Takes the first row of the first result set; if there is no result set or no row,
            // FirstOrDefault gives null.
            var result = (await _databaseUtils.ExecuteStoredProcedureAsync(
                connectionString: _connection.ZenritorDatabaseConnection,
                storedProcedureName: StoredProcedures.ZenritorSessionCrud,
                queryParams: new()
                {
                    ["action"] = "auth",
                    ["parameters"] = JsonConvert.SerializeObject(new
                    {
                        UserName = userName,
                        Password = password,
                        ClientServerAddress = ipAddress
                    })
                }
            ))?.FirstOrDefault()?.FirstOrDefault();

            // The row must have a Result column with a non-null value; otherwise null is returned,
            // the same outcome as a faulted call.
            if (result?.TryGetValue("Result", out var value) is not true || value is null)
                return null;

            // Result is expected to hold EmployeeDto JSON, e.g. {"Id":5,"Name":"A"} gives Id 5 and
            // Name A, with Host keeping its default.
            return JsonConvert.DeserializeObject<EmployeeDto>(value.ToString()!);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Возникла ошибка при создании записи в базе данных!");
        }

        return null;
    }
    public async Task CallConnected(Guid sessionId, Guid callId)
    {
        // There is no try/catch here, so a connection or procedure error propagates to the caller;
        // the returned rows are discarded.
        _ = await _databaseUtils.ExecuteStoredProcedureAsync(
            connectionString: _connection.ZenritorDatabaseConnection,
            storedProcedureName: StoredProcedures.ZenritorSessionCrud,
            queryParams: new()
            {
                ["action"] = "update",
                ["parameters"] = JsonConvert.SerializeObject(new
                {
                    SessionId = sessionId.ToString(),
                    PhoneReservationId = callId.ToString()
                })
            }
        );
    }

    public async Task CloseSession(Guid sessionId)
    {
        try
        {
            // Failures are logged and swallowed, so the caller cannot tell whether the record was
            // closed.
            _ = await _databaseUtils.ExecuteStoredProcedureAsync(
                connectionString: _connection.ZenritorDatabaseConnection,
                storedProcedureName: StoredProcedures.ZenritorSessionCrud,
                queryParams: new()
                {
                    ["action"] = "close",
                    ["parameters"] = JsonConvert.SerializeObject(new
                    {
                        SessionId = sessionId.ToString(),
                    })
                }
            );
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "При утилизации SipClient произошла ошибка!");
        }
    }

    public async Task CreateSession(Guid sessionId, long employeeId, string assistantNumber)
    {
        try
        {
            // Sends the assistant number as DialogInterlocutorPhone, and Guids go in their default
            // hyphenated form, e.g. 3f2504e0-4f89-11d3-9a0c-0305e82c3301. Errors are logged, not
            // rethrown.
            _ = await _databaseUtils.ExecuteStoredProcedureAsync(
                connectionString: _connection.ZenritorDatabaseConnection,
                storedProcedureName: StoredProcedures.ZenritorSessionCrud,
                queryParams: new()
                {
                    ["action"] = "open",
                    ["parameters"] = JsonConvert.SerializeObject(new
                    {
                        SessionId = sessionId.ToString(),
                        EmployeeId = employeeId,
                        DialogInterlocutorPhone = assistantNumber
                    })
                }
            );
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Возникла ошибка при создании записи в базе данных!");
        }
    }
    
    public async Task DialogConnected(Guid sessionId, Guid dialogId)
    {
        // Uses the same update action as CallConnected but carries DialogId; exceptions propagate.
        _ = await _databaseUtils.ExecuteStoredProcedureAsync(
            connectionString: _connection.ZenritorDatabaseConnection,
            storedProcedureName: StoredProcedures.ZenritorSessionCrud,
            queryParams: new()
            {
                ["action"] = "update",
                ["parameters"] = JsonConvert.SerializeObject(new
                {
                    SessionId = sessionId.ToString(),
                    DialogId = dialogId.ToString(),
                })
            }
        );
    }
}
