/*
 * Tests DialogSessionService against the dialog flow endpoint started by StubsFixture. One test
 * runs a whole session in order (reinit, window event, device event, close) and checks that each
 * answer reflects what was sent. The other points the service at a port with no listener and
 * expects null rather than an exception.
 */
using BralaRex.Common.Constants;
using BralaRex.Common.Interfaces;
using BralaRex.Common.Models.Requests;
using BralaRex.Common.Services;
using Microsoft.Extensions.DependencyInjection;

namespace BralaRex.Tests;

/// <summary>
/// DialogSessionService against the dialog flow stand-in
/// </summary>
[Collection("Stubs")]
public class DialogSessionServiceTests
{
    /// <summary>
    /// ServerCallBackPath defaults to empty, so the tests only pass FlowUri.
    /// </summary>
    private record Settings(string FlowUri, string ServerCallBackPath = "") : IDialogSessionServiceSettings;

    /// <summary>
    /// Provider with logging registered, shared by every test and passed to each service
    /// constructor.
    /// </summary>
    private static readonly IServiceProvider Provider = new ServiceCollection().AddLogging().BuildServiceProvider();

    [Fact]
    public async Task Requests_GetAnswersComputedFromWhatWasSent()
    {
        var sessionId = Guid.NewGuid();
        var dialog = new DialogSessionService(sessionId, new Settings(StubsFixture.DialogFlow), Provider);

        // The cast gives access to DialogRequest members, and later answers are compared against
        // this reply's DialogId.
        var reinit = (DialogRequest)(await dialog.SessionReinit())!;
        Assert.Equal(sessionId, reinit.SessionId);
        Assert.NotEqual(Guid.Empty, reinit.AssistantSessionId);
        // The assistant session id is the GUID echoed back in the "phone" output entry, parsed the
        // same way CommonTests checks.
        Assert.Equal(reinit.Output!["phone"], reinit.AssistantSessionId.ToString());

        var window = await dialog.SendWindowEvent(new WindowEventParameters
        {
            WindowName = "AuthWindow",
            EventSenderId = "loginButton",
            Elements = new() { ["loginInput"] = "operator" },
        });
        var command = window!.Commands.Single();
        Assert.Equal(reinit.DialogId, window.DialogId);
        Assert.Equal(("ShowWindow", "AuthWindow", "loginButton"), (command.Type, command.Parameters["WindowName"].ToString(), command.Parameters["Sender"].ToString()));
        Assert.Equal("operator", window.Output["loginInput"]);

        var device = await dialog.SendDeviceEvent(new DeviceEventParameters { Event = "scan", Parameters = "{\"code\":1}" });
        Assert.Equal(("scan", "{\"code\":1}"), (device!.Output["Event"], device.Output["Parameters"]));

        var closed = await dialog.CloseSessionRequest();
        Assert.Equal((true, DialogSessionResults.SUCCESS), (closed!.Finished, closed.DialogResult));
    }

    [Fact]
    public async Task FlowUriWhereNothingListens_GivesNull()
    {
        var dialog = new DialogSessionService(Guid.NewGuid(), new Settings("http://127.0.0.1:1"), Provider);

        Assert.Null(await dialog.SessionReinit());
    }
}
