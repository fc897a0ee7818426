/*
 * Runs SQL Server commands and turns their result sets into plain lists of dictionaries. The
 * public methods check their arguments and forward to InternalExecuteRequest, choosing a stored
 * procedure or a text command, and either a connection string or an existing SqlConnection. A
 * method given a connection string opens, closes and disposes its own connection. A method given a
 * SqlConnection opens it if it is closed but leaves closing and disposal to the caller.
 * GetConnectionString builds a SQL-login connection string for the string overloads.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using BralaRex.Common.Extensions;

namespace BralaRex.Common.Utils;

public class DatabaseUtils
{
    /// <summary>
    /// Defaults to the no-op logger, so an instance built with the parameterless constructor never
    /// holds null.
    /// </summary>
    private readonly ILogger<DatabaseUtils> _logger = NullLogger<DatabaseUtils>.Instance;

    public DatabaseUtils()
    {
        
    }

    public DatabaseUtils(ILogger<DatabaseUtils> logger)
    {
        _logger = logger;
    }

    private async Task InternalExecuteRequestNonQuery(
        string query,
        CommandType queryType,
        IReadOnlyDictionary<string, object>? queryParams = null,
        string? connectionString = null,
        SqlConnection? connection = null,
        int executionTimeout = 30,
        CancellationToken token = default
    )
    {
        // Records ownership before the null-coalescing assignment replaces connection; true means
        // the caller supplied it and the finally block must leave it alone.
        var disposedByCaller = connection is not null;
        
        connection ??= new SqlConnection(connectionString);

        try
        {
            // Only a Closed connection is opened; any other state that is not Open afterwards,
            // such as Broken, ends in the exception below.
            if (connection.State == ConnectionState.Closed)
                await connection.OpenAsync(token);

            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Не удалось открыть соединение с БД");

            await using var cmd = new SqlCommand(query, connection);
            {
                cmd.CommandType = queryType;
                cmd.CommandTimeout = executionTimeout;

                if (queryParams is not null)
                {
                    // Each entry becomes a parameter named by its key, and a null value is sent as
                    // DBNull.Value, that is SQL NULL.
                    cmd.Parameters.AddRange(queryParams.Select(p => new SqlParameter(p.Key, p.Value ?? DBNull.Value)).ToArray());
                }

                await cmd.ExecuteNonQueryAsync(token);
            }
        }
        finally
        {
            // Runs whether the command succeeds or throws, so a connection this method created is
            // closed and disposed either way.
            if (!disposedByCaller)
            {
                if (connection.State != ConnectionState.Closed)
                    await connection.CloseAsync();

                await connection.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Returns one list per result set, in the order the command produced them, with each row a
    /// dictionary from column name to value and SQL NULL as DBNull.Value. Example: a procedure
    /// selecting one row with column Result = 'x' gives [[{Result: 'x'}]], and a command returning
    /// no result sets gives an empty outer list.
    /// </summary>
    private async Task<List<List<Dictionary<string, object>>>> InternalExecuteRequest(
        string query,
        CommandType queryType,
        IReadOnlyDictionary<string, object>? queryParams = null,
        string? connectionString = null,
        SqlConnection? connection = null,
        int executionTimeout = 30,
        CancellationToken token = default
    )
    {
        var disposedByCaller = connection is not null;
        
        connection ??= new SqlConnection(connectionString);

        try
        {
            if (connection.State == ConnectionState.Closed)
                await connection.OpenAsync(token);

            if (connection.State != ConnectionState.Open)
                throw new InvalidOperationException("Не удалось открыть соединение с БД");

            await using var cmd = new SqlCommand(query, connection);
            {
                cmd.CommandType = queryType;
                cmd.CommandTimeout = executionTimeout;

                if (queryParams is not null)
                {
                    cmd.Parameters.AddRange(queryParams.Select(p => new SqlParameter(p.Key, p.Value ?? DBNull.Value)).ToArray());
                }
                
                using (var adapter = new SqlDataAdapter(cmd))
                using (var dataSet = new DataSet())
                {
                    // Fill reads every result set synchronously into the DataSet, and the
                    // cancellation token reaches only OpenAsync. The connection is already open,
                    // so Fill leaves it open.
                    adapter.Fill(dataSet);
                    
                    // Column names are captured per table and reused for every row. Everything is
                    // materialized with ToList before the DataSet is disposed, so the result stays
                    // usable after the using blocks end.
                    return dataSet.Tables
                        .Cast<DataTable>()
                        .Select(table => new
                        {
                            Headers = table.Columns.Cast<DataColumn>().Select(column => column.ColumnName),
                            Table = table
                        })
                        .Select(arg => arg.Table.Rows
                            .Cast<DataRow>()
                            .Select(row => arg.Headers.ToDictionary(header => header, header => row[header]))
                            .ToList())
                        .ToList();
                }
            }
        }
        finally
        {
            if (!disposedByCaller) 
            {
                if (connection.State != ConnectionState.Closed)
                    await connection.CloseAsync();

                await connection.DisposeAsync();
            }
        }
    }

    public Task<List<List<Dictionary<string, object>>>> ExecuteStoredProcedureAsync(
        string connectionString,
        string storedProcedureName,
        Dictionary<string, object>? queryParams = null,
        int timeout = 30,
        CancellationToken token = default
    )
    {
        // Null and empty strings both raise ArgumentNullException, before any connection is
        // created.
        if (string.IsNullOrEmpty(connectionString))
            throw new ArgumentNullException(nameof(connectionString));
        if (string.IsNullOrEmpty(storedProcedureName))
            throw new ArgumentNullException(nameof(storedProcedureName));

        // The default timeout is 30 seconds, the CommandTimeout unit; 0 lets the command run
        // without a limit.
        return InternalExecuteRequest(
            query: storedProcedureName,
            queryType: CommandType.StoredProcedure,
            queryParams: queryParams,
            connectionString: connectionString,
            executionTimeout: timeout,
            token: token
        );
    }
    
    public Task<List<List<Dictionary<string, object>>>> ExecuteStoredProcedureAsync(
        SqlConnection connection,
        string storedProcedureName,
        Dictionary<string, object>? queryParams = null,
        int timeout = 30,
        CancellationToken token = default
    )
    {
        // The caller keeps ownership of this connection: it is opened here if closed and is left
        // open afterwards.
        if (connection is null)
            throw new ArgumentNullException(nameof(connection));
        if (string.IsNullOrEmpty(storedProcedureName))
            throw new ArgumentNullException(nameof(storedProcedureName));

        return InternalExecuteRequest(
            query: storedProcedureName,
            queryType: CommandType.StoredProcedure,
            queryParams: queryParams,
            connection: connection,
            executionTimeout: timeout,
            token: token
        );
    }

    public Task<List<List<Dictionary<string, object>>>> ExecuteQueryAsync(
        string connectionString,
        string query,
        Dictionary<string, object>? queryParams = null,
        int timeout = 30,
        CancellationToken token = default
    )
    {
        // Runs the text as CommandType.Text, with queryParams keys bound as named parameters.
        if (string.IsNullOrEmpty(connectionString))
            throw new ArgumentNullException(nameof(connectionString));
        if (string.IsNullOrEmpty(query))
            throw new ArgumentNullException(nameof(query));

        return InternalExecuteRequest(
            query: query,
            queryType: CommandType.Text,
            queryParams: queryParams,
            connectionString: connectionString,
            executionTimeout: timeout,
            token: token
        );
    }
    
    public Task<List<List<Dictionary<string, object>>>> ExecuteQueryAsync(
        SqlConnection connection,
        string query,
        Dictionary<string, object>? queryParams = null,
        int timeout = 30,
        CancellationToken token = default
    )
    {
        if (connection is null)
            throw new ArgumentNullException(nameof(connection));
        if (string.IsNullOrEmpty(query))
            throw new ArgumentNullException(nameof(query));

        return InternalExecuteRequest(
            query: query,
            queryType: CommandType.Text,
            queryParams: queryParams,
            connection: connection,
            executionTimeout: timeout,
            token: token
        );
    }

    /// <summary>
    /// Both Application Name and User Id take login, Integrated Security=False selects SQL
    /// authentication, and Encrypt=true requests an encrypted link. Example: ("u","p","Db","srv")
    /// gives "Data Source=srv;Initial Catalog=Db;Integrated Security=False;Application Name=u;User
    /// Id=u;Password=p;Encrypt=true;".
    /// </summary>
    public static string GetConnectionString(string login, string password, string catalog, string server)
        => $"Data Source={server};" +
           $"Initial Catalog={catalog};" +
           $"Integrated Security=False;" +
           $"Application Name={login};" +
           $"User Id={login};" +
           $"Password={password};" +
           $"Encrypt=true;";
}
