/*
 * Integration tests that drive GrpcClientService against the back end served by StubsFixture, in
 * the order a client window uses it. That order is: request the login form, init a session, start
 * the connection task, then send window events. The nested Client queues every raised event with
 * its name in an unbounded channel, so a test can await the next event of a given name. Other
 * tests push commands from the server side, close the session from the client, point at a port
 * with no listener, or stop a private back end while a stream is open.
 */
extern alias stubs;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using ZaraClient.Common.Models;
using ZaraClient.Common.Services;
using ZaraGrpcClient;

namespace BralaRex.Tests;

/// <summary>
/// GrpcClientService against the back end stand-in, driven as MainWindow drives it
/// </summary>
[Collection("Stubs")]
public class GrpcClientServiceTests(StubsFixture stubs)
{
    /// <summary>
    /// Subscribes to every service event in the constructor, before any call is made, so nothing
    /// raised early is lost.
    /// </summary>
    private sealed class Client : IDisposable
    {
        private readonly Channel<(string Name, object Args)> _events = Channel.CreateUnbounded<(string, object)>();

        public GrpcClientService Service { get; }

        public Client(string address)
        {
            Service = new GrpcClientService(NullLogger<GrpcClientService>.Instance, new AppConfig { ServerAddress = address });
            Service.OnMessage += (_, e) => Add(nameof(Service.OnMessage), e);
            Service.OnSessionClosed += (_, e) => Add(nameof(Service.OnSessionClosed), e);
            Service.OnDeviceCommand += (_, e) => Add(nameof(Service.OnDeviceCommand), e);
            Service.OnWindowCommand += (_, e) => Add(nameof(Service.OnWindowCommand), e);
            Service.OnStreamDisconnected += (_, e) => Add(nameof(Service.OnStreamDisconnected), e);
            Service.OnStreamFatalError += (_, e) => Add(nameof(Service.OnStreamFatalError), e);
            Service.OnOperationEvent += (_, e) => Add(nameof(Service.OnOperationEvent), e);
        }

        /// <summary>
        /// Writes to an unbounded channel that is never completed, so TryWrite succeeds and
        /// handlers never block.
        /// </summary>
        private void Add(string name, object args) => _events.Writer.TryWrite((name, args));

        public bool Any() => _events.Reader.TryPeek(out _);

        /// <summary>
        /// The next event of that name; others before it are passed over
        /// </summary>
        public async Task<T> Next<T>(string name)
        {
            // Each call allows ten seconds; if no event with that name arrives, ReadAsync throws
            // OperationCanceledException and the test fails. Skipped events are consumed and
            // cannot be read again.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            while (true)
            {
                var (eventName, args) = await _events.Reader.ReadAsync(timeout.Token);
                if (eventName == name)
                    return (T)args;
            }
        }

        /// <summary>
        /// The login form filled and submitted, as MainWindow's click on its submit button does
        /// </summary>
        public async Task<WindowCommand> LogIn()
        {
            // The form comes from the first window command after the request; its inputs are
            // filled so the submitted event carries the credentials.
            await Service.SendAuthParamsRequest();
            var form = WindowService.GetModel(await Next<WindowCommand>(nameof(Service.OnWindowCommand)));
            form.Inputs!.Single(x => x.Name == "loginInput").Value = "operator";
            form.Inputs!.Single(x => x.Name == "passwordInput").Value = "secret";

            // InitSession returns a non-empty string on success. ProcessConnectionTask is called
            // after it, then the submit event is sent with only the submit button and the filled
            // inputs.
            Assert.False(string.IsNullOrEmpty(await Service.InitSession("operator", "secret", "1001")));
            Service.ProcessConnectionTask();
            await Service.SendWindowEvent(WindowService.GetCommand(new WindowModel { Name = form.Name, Buttons = [form.Buttons.Single(x => x.IsSubmit)], Inputs = form.Inputs }));

            return await Next<WindowCommand>(nameof(Service.OnWindowCommand));
        }

        public void Dispose() => Service.Dispose();
    }

    [Fact]
    public async Task SendAuthParamsRequest_BringsLoginForm()
    {
        using var client = new Client(StubsFixture.BackEnd);

        await client.Service.SendAuthParamsRequest();
        var form = WindowService.GetModel(await client.Next<WindowCommand>("OnWindowCommand"));

        Assert.Equal("AuthWindow", form.Name);
        Assert.Equal(["loginInput", "passwordInput"], form.Inputs!.Select(x => x.Name));
        Assert.Contains(form.Buttons, x => x.IsSubmit);
        Assert.Contains(form.Buttons, x => x.Name == "exitButton");
    }

    [Fact]
    public async Task InitSession_WrongLogin_GivesEmptyResultAndNoSession()
    {
        using var client = new Client(StubsFixture.BackEnd);

        // A failed login leaves SessionClosed true, and a window event sent afterwards raises no
        // event at all.
        Assert.True(string.IsNullOrEmpty(await client.Service.InitSession("operator", "wrong", "1001")));
        Assert.True(client.Service.SessionClosed);

        await client.Service.SendWindowEvent(new WindowEvent { WindowName = "AuthWindow", ButtonName = "loginButton" });
        // Any only peeks, so it checks that the queue is empty without taking anything from it.
        Assert.False(client.Any());
    }

    [Fact]
    public async Task WindowEvent_BringsFormBuiltFromIt()
    {
        using var client = new Client(StubsFixture.BackEnd);

        var next = await client.LogIn();
        var texts = next.Elements.Where(x => x.ElementType == ElementTypes.Paragraph).Select(x => x.Value).ToList();
        // The back end answers with paragraphs that echo each submitted input as "name: value",
        // followed by the window and button names.
        Assert.Equal(["loginInput: operator", "passwordInput: secret", "Окно: AuthWindow", "Кнопка: loginButton"], texts);
        Assert.False(client.Service.SessionClosed);

        var form = WindowService.GetModel(next);
        var submit = form.Buttons.Single(x => x.IsSubmit);
        // The next form's submit button has a numeric name; submitting it makes that name appear
        // in the form after it.
        Assert.True(int.TryParse(submit.Name, out _));
        Assert.Contains(form.Buttons, x => x.Name == "exitButton");

        await client.Service.SendWindowEvent(WindowService.GetCommand(new WindowModel { Name = form.Name, Buttons = [submit], Inputs = form.Inputs }));
        var third = await client.Next<WindowCommand>("OnWindowCommand");
        Assert.Contains(third.Elements, x => x.Value == $"Кнопка: {submit.Name}");
    }

    [Fact]
    public async Task PushedCommands_RaiseTheirEvents()
    {
        using var client = new Client(StubsFixture.BackEnd);
        await client.LogIn();
        // The back end service is taken from the shared fixture's container so commands can be
        // pushed into the open stream.
        var backEnd = stubs.App.Services.GetRequiredService<stubs::Stubs.BackEnd>();

        backEnd.Push("click 7");
        var click = await client.Next<WindowCommand>("OnWindowCommand");
        Assert.Equal((WindowCommandTypes.ClickButton, "7"), (click.CommandType, click.Elements.Single().Name));
        // A click without a button number still gives a window command, but one with no elements.
        backEnd.Push("click");
        Assert.Empty((await client.Next<WindowCommand>("OnWindowCommand")).Elements);
        backEnd.Push("hide");
        Assert.Equal(WindowCommandTypes.HideWindow, (await client.Next<WindowCommand>("OnWindowCommand")).CommandType);
        backEnd.Push("close");
        Assert.Equal(WindowCommandTypes.CloseWindow, (await client.Next<WindowCommand>("OnWindowCommand")).CommandType);
        backEnd.Push("device scanner");
        Assert.Equal("scanner", (await client.Next<DeviceCommand>("OnDeviceCommand")).CommandType);
        backEnd.Push("log запись журнала");
        Assert.Equal("запись журнала", (await client.Next<ServerResponse>("OnMessage")).Message);
        // Push returns BackEnd.Help for a command it does not recognise.
        Assert.Equal(stubs::Stubs.BackEnd.Help, backEnd.Push("unknown"));

        backEnd.Push("end");
        // Order matters here: Next skips other events, so if OnStreamDisconnected came before
        // OnSessionClosed the second wait would time out.
        await client.Next<ServerResponse>("OnSessionClosed");
        await client.Next<string>("OnStreamDisconnected");
        Assert.True(client.Service.SessionClosed);
    }

    [Fact]
    public async Task SendSessionClose_EndsStream()
    {
        using var client = new Client(StubsFixture.BackEnd);
        await client.LogIn();

        await client.Service.SendSessionClose();

        await client.Next<string>("OnStreamDisconnected");
        Assert.True(client.Service.SessionClosed);
    }

    private sealed class CountingContext : SynchronizationContext
    {
        /// <summary>
        /// Counts each Post and runs the callback inline, so posted handlers still reach the
        /// Client's queue.
        /// </summary>
        public int Posts;

        public override void Post(SendOrPostCallback callback, object? state)
        {
            Interlocked.Increment(ref Posts);
            callback(state);
        }
    }

    [Fact]
    public async Task NoBackEnd_RaisesOperationEvent_OnContextOfCreation()
    {
        var context = new CountingContext();
        // The context is current only while the Client, and so the service, is constructed. The
        // count then shows the event was posted to the context captured at creation, not to
        // whatever context the later call runs on.
        SynchronizationContext.SetSynchronizationContext(context);
        using var client = new Client("http://127.0.0.1:1");
        SynchronizationContext.SetSynchronizationContext(null);

        await client.Service.SendAuthParamsRequest();

        Assert.Contains("форму входа", await client.Next<string>("OnOperationEvent"));
        // Exactly one Post, for the single OnOperationEvent raised by the failed request.
        Assert.Equal(1, context.Posts);
    }

    [Fact]
    public async Task BackEndStoppingUnderOpenStream_RaisesStreamFatalError()
    {
        // A private back end on ports of its own, so stopping it leaves the shared fixture running
        // for the other tests.
        await using var backEnd = StubsFixture.Build(15007, 15008, 0);
        await backEnd.StartAsync();
        using var client = new Client("http://127.0.0.1:15007");
        await client.LogIn();

        // An already cancelled token makes StopAsync skip graceful shutdown, cutting the open
        // stream.
        await backEnd.StopAsync(new CancellationToken(true));

        await client.Next<string>("OnStreamFatalError");
        Assert.True(client.Service.SessionClosed);
    }
}
