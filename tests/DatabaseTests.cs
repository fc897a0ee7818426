/*
 * Integration tests that run DatabaseSessionService and DatabaseUtils against the SQL Server
 * endpoint started by StubsFixture, shared through the "Stubs" collection. Session tests call the
 * service and then read the Session row back with a raw query to check each step's effect. Other
 * tests cover parameter round-tripping over a caller-owned SqlConnection, the encryption setting
 * of built connection strings, and the exceptions thrown for blank arguments or a missing table.
 */
using BralaRex.Common.Interfaces;
using BralaRex.Common.Services;
using BralaRex.Common.Utils;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace BralaRex.Tests;

/// <summary>
/// DatabaseSessionService and DatabaseUtils against the SQL Server stand-in
/// </summary>
[Collection("Stubs")]
public class DatabaseTests
{
    /// <summary>
    /// Minimal IDatabaseConnection that wraps the fixture's connection string so it can go through
    /// Options.Create.
    /// </summary>
    private record Connection(string ZenritorDatabaseConnection) : IDatabaseConnection;

    private readonly DatabaseUtils _utils = new();

    private DatabaseSessionService Sessions => new(NullLogger<DatabaseSessionService>.Instance, _utils, Options.Create<IDatabaseConnection>(new Connection(StubsFixture.Database)));

    /// <summary>
    /// Single().Single() fails the test unless the query yields exactly one result set holding
    /// exactly one row.
    /// </summary>
    private async Task<Dictionary<string, object>> SessionRow(Guid sessionId)
        => (await _utils.ExecuteQueryAsync(StubsFixture.Database, "SELECT * FROM Session WHERE SessionId = @sessionId",
            new() { ["sessionId"] = sessionId.ToString() })).Single().Single();

    [Fact]
    public async Task AuthorizeUser_GivesSeededEmployee_OrNullForWrongPassword()
    {
        var employee = await Sessions.AuthorizeUser("operator", "secret", "127.0.0.1");

        // The seeded employee's id comes back as a long, so the tuple needs 1L to compare equal;
        // Host echoes the host argument passed in.
        Assert.Equal((1L, "Иван", "Петров", "Сергеевич", "127.0.0.1"), (employee!.Id, employee.Name, employee.SecondName, employee.MiddleName, employee.Host));
        Assert.Null(await Sessions.AuthorizeUser("operator", "wrong", "127.0.0.1"));
    }

    [Fact]
    public async Task SessionCalls_LeaveTheirMarkOnSessionRow()
    {
        var (sessionId, callId, dialogId) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());

        await Sessions.CreateSession(sessionId, 1, "1001");
        var row = await SessionRow(sessionId);
        // Right after creation PhoneReservationId is SQL NULL, surfacing as DBNull.Value, and
        // Closed is false.
        Assert.Equal((1L, "1001", DBNull.Value, false), (row["EmployeeId"], row["DialogInterlocutorPhone"], row["PhoneReservationId"], row["Closed"]));

        await Sessions.CallConnected(sessionId, callId);
        Assert.Equal(callId.ToString(), (await SessionRow(sessionId))["PhoneReservationId"]);

        await Sessions.DialogConnected(sessionId, dialogId);
        row = await SessionRow(sessionId);
        // DialogConnected must leave the PhoneReservationId set by CallConnected untouched.
        Assert.Equal((callId.ToString(), dialogId.ToString()), (row["PhoneReservationId"], row["DialogId"]));

        await Sessions.CloseSession(sessionId);
        Assert.Equal(true, (await SessionRow(sessionId))["Closed"]);
    }

    [Fact]
    public async Task QueryAndProcedure_BySqlConnection_LeaveItOpen()
    {
        await using var connection = new SqlConnection(StubsFixture.Database);
        // At 5000 characters the text is longer than a 4000-character nvarchar, so the round trip
        // shows long text parameters are not cut short.
        var text = new string('я', 5000);

        var row = (await _utils.ExecuteQueryAsync(connection, "SELECT @text AS Text, @number AS Number, @real AS Real, @missing AS Missing",
            new() { ["text"] = text, ["number"] = 42, ["real"] = 1.5, ["missing"] = DBNull.Value })).Single().Single();
        // Integers come back as long (42L), and DBNull.Value passes through unchanged.
        Assert.Equal((text, 42L, 1.5, DBNull.Value), (row["Text"], row["Number"], row["Real"], row["Missing"]));

        var result = await _utils.ExecuteStoredProcedureAsync(connection, "ZenritorSessionCRUD",
            new() { ["action"] = "auth", ["parameters"] = """{"UserName":"operator","Password":"secret"}""" });
        Assert.Contains("\"Name\":\"Иван\"", (string)result.Single().Single()["Result"]);
        // A connection handed in by the caller is still open after both calls, so closing it stays
        // the caller's job.
        Assert.Equal(System.Data.ConnectionState.Open, connection.State);
    }

    [Fact]
    public void GetConnectionString_AsksForEncryption()
        => Assert.Equal(SqlConnectionEncryptOption.Mandatory, new SqlConnectionStringBuilder(DatabaseUtils.GetConnectionString("zenritor", "zenritor", "Zenritor", "127.0.0.1,14331")).Encrypt);

    [Fact]
    public async Task ErrorPaths_Throw()
    {
        await Assert.ThrowsAsync<ArgumentNullException>(() => _utils.ExecuteQueryAsync("", "SELECT 1"));
        await Assert.ThrowsAsync<ArgumentNullException>(() => _utils.ExecuteStoredProcedureAsync(StubsFixture.Database, ""));
        await Assert.ThrowsAsync<SqlException>(() => _utils.ExecuteQueryAsync(StubsFixture.Database, "SELECT * FROM Missing"));
    }
}
