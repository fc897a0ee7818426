// Starts the stand-ins on 127.0.0.1, at the addresses in appsettings.json: the back end that the client talks
// to (gRPC), the dialog flow service (HTTP) and SQL Server (TDS). Lines typed on the console are commands that
// the back end stand-in pushes to its open sessions.
namespace Stubs;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.StartAsync();

        var backEnd = app.Services.GetRequiredService<BackEnd>();
        while (Console.ReadLine() is { } line)
            Console.WriteLine(backEnd.Push(line));

        await app.WaitForShutdownAsync();
    }

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });

        builder.Services.AddGrpc();
        builder.Services.AddSingleton<BackEnd>();
        builder.Services.AddHostedService<SqlServer>();

        var app = builder.Build();
        app.MapGrpcService<BackEnd>();
        app.MapPost("/", DialogFlow.Answer);

        return app;
    }
}
