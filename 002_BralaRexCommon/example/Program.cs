/*
 * Runs one session from start to end. It authorizes a user through DatabaseSessionService, records
 * a session under a new id and opens a dialog for that same id through DialogSessionService. It
 * then sends one window event, closes the dialog and then the session, and reads the session's row
 * straight from the database. Every service gets its logger from the one provider built here.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BralaRex.Common.Interfaces;
using BralaRex.Common.Models.Requests;
using BralaRex.Common.Services;
using BralaRex.Common.Utils;

namespace BralaRex.Common.Example;

/// <summary>
/// Пример: авторизация, сессия в БД и запросы в диалоги.
/// Аргументы: адрес SQL Server (127.0.0.1,14330), адрес диалогов (http://127.0.0.1:5006)
/// и файл сертификата SQL Server (его пишет заглушка: sqlserver-stand-in.cer во временной папке)
/// </summary>
public static class Program
{
    private record DatabaseConnection(string ZenritorDatabaseConnection) : IDatabaseConnection;

    private record DialogSettings(string FlowUri, string ServerCallBackPath) : IDialogSessionServiceSettings;

    public static async Task Main(string[] args)
    {
        // The certificate path is appended to the built connection string. In
        // Microsoft.Data.SqlClient, ServerCertificate names a file that the server's TLS
        // certificate must match.
        var connection = new DatabaseConnection(DatabaseUtils.GetConnectionString("zenritor", "zenritor", "Zenritor", args.ElementAtOrDefault(0) ?? "127.0.0.1,14330")
            + $"ServerCertificate={args.ElementAtOrDefault(2) ?? Path.Combine(Path.GetTempPath(), "sqlserver-stand-in.cer")};");
        var provider = new ServiceCollection().AddLogging(builder => builder.AddConsole()).BuildServiceProvider();
        var databaseUtils = new DatabaseUtils(provider.GetRequiredService<ILogger<DatabaseUtils>>());
        var sessions = new DatabaseSessionService(provider.GetRequiredService<ILogger<DatabaseSessionService>>(), databaseUtils, Options.Create<IDatabaseConnection>(connection));

        var employee = await sessions.AuthorizeUser("operator", "secret", "127.0.0.1");
        Console.WriteLine($"Авторизация operator: {employee?.Name} {employee?.SecondName} {employee?.MiddleName}, Id {employee?.Id}, Host {employee?.Host}");
        // A second attempt with a wrong password shows that a refusal comes back as null; the run
        // goes on either way.
        Console.WriteLine($"Авторизация с неверным паролем: {(await sessions.AuthorizeUser("operator", "wrong", "127.0.0.1") is null ? "отказано" : "допущен")}");
        // Every later step needs the employee's Id, so a failed login ends the run here.
        if (employee is null)
            return;

        // The id is made on the client and keys both the database session and the dialog, so the
        // final query can find the row by it.
        var sessionId = Guid.NewGuid();
        await sessions.CreateSession(sessionId, employee.Id, "1001");
        Console.WriteLine($"Открыта сессия {sessionId}");

        var dialog = new DialogSessionService(sessionId, new DialogSettings(args.ElementAtOrDefault(1) ?? "http://127.0.0.1:5006", string.Empty), provider);
        var reinit = await dialog.SessionReinit() as DialogRequest;
        Console.WriteLine($"SessionReinit: диалог {reinit?.DialogId}, сессия ассистента {reinit?.AssistantSessionId}");
        // If the reinit answer is not a DialogRequest, the cast gives null and Guid.Empty is
        // recorded as the assistant session.
        await sessions.DialogConnected(sessionId, reinit?.AssistantSessionId ?? Guid.Empty);

        var window = await dialog.SendWindowEvent(new WindowEventParameters
        {
            WindowName = "AuthWindow",
            EventSenderId = "loginButton",
            Elements = new() { ["loginInput"] = "operator" },
        });
        // Output may be null; the empty fallback makes the line print no values instead of
        // failing.
        Console.WriteLine($"Событие окна: команда {window?.Commands?.FirstOrDefault()?.Type}, вывод {string.Join(", ", window?.Output ?? [])}");

        var closed = await dialog.CloseSessionRequest();
        Console.WriteLine($"Закрытие диалога: завершён {closed?.Finished}, результат {closed?.DialogResult}");
        await sessions.CloseSession(sessionId);

        var rows = await databaseUtils.ExecuteQueryAsync(connection.ZenritorDatabaseConnection,
            "SELECT * FROM Session WHERE SessionId = @sessionId", new() { ["sessionId"] = sessionId.ToString() });
        // The query result holds one list of rows per result set, and each row is a set of column
        // name and value pairs; SelectMany prints the rows of every set.
        foreach (var row in rows.SelectMany(table => table))
            Console.WriteLine("Запись сессии: " + string.Join(", ", row.Select(column => $"{column.Key}={column.Value}")));
    }
}
