/*
 * Starts one stubs web application on fixed ports before the "Stubs" collection's tests run, and
 * disposes it after them. The constants give the tests the matching endpoints and connection
 * string.
 */
extern alias stubs;
using BralaRex.Common.Utils;
using Microsoft.AspNetCore.Builder;

namespace BralaRex.Tests;

/// <summary>
/// Starts the stand-ins of stubs/ on ports of their own for the tests
/// </summary>
public sealed class StubsFixture : IAsyncLifetime
{
    public const string BackEnd = "http://127.0.0.1:15005";
    public const string DialogFlow = "http://127.0.0.1:15006";
    /// <summary>
    /// The ServerCertificate file name pairs with the certificate name Build passes for the same
    /// SQL port, 14331.
    /// </summary>
    public static readonly string Database = DatabaseUtils.GetConnectionString("zenritor", "zenritor", "Zenritor", "127.0.0.1,14331")
        + $"ServerCertificate={Path.Combine(Path.GetTempPath(), "stubs-tests-14331.cer")};";

    public WebApplication App { get; } = Build(15005, 15006, 14331);

    /// <summary>
    /// Ports are parameters so a test can start a second instance without clashing with the shared
    /// one.
    /// </summary>
    public static WebApplication Build(int backEnd, int dialogFlow, int sqlServer) => stubs::Stubs.Program.Build(
    [
        $"--Kestrel:Endpoints:BackEnd:Url=http://127.0.0.1:{backEnd}",
        $"--Kestrel:Endpoints:DialogFlow:Url=http://127.0.0.1:{dialogFlow}",
        $"--SqlServer:Port={sqlServer}",
        $"--SqlServer:Certificate=stubs-tests-{sqlServer}.cer",
    ]);

    public Task InitializeAsync() => App.StartAsync();

    public async Task DisposeAsync() => await App.DisposeAsync();
}

[CollectionDefinition("Stubs")]
public class StubsCollection : ICollectionFixture<StubsFixture>;
