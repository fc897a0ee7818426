// Stand-in for the back end that the WPF client talks to (gRPC, zara.proto): the login form, sessions for the
// users in its settings, each session's stream, a form built from each window event, and the commands typed on
// its console (Push).
using System.Collections.Concurrent;
using System.Threading.Channels;
using Grpc.Core;
using ZaraGrpcClient;

namespace Stubs;

public class BackEnd(IConfiguration configuration) : ZaraService.ZaraServiceBase
{
    public const string Help = "Команды: click [NAME], hide, close, device TYPE, log TEXT, end";

    private readonly ConcurrentDictionary<string, Channel<SessionEvent>> _sessions = new();
    private int _events;

    public override Task<WindowCommand> GetAuthParams(AuthParamsRequest request, ServerCallContext context)
        => Task.FromResult(new WindowCommand
        {
            CommandType = WindowCommandTypes.ShowWindow,
            Name = "AuthWindow",
            Header = "Вход",
            Elements =
            {
                Element(ElementTypes.Paragraph, "authText", "Введите логин и пароль"),
                Element(ElementTypes.Input, "loginInput"),
                Element(ElementTypes.Input, "passwordInput"),
                Element(ElementTypes.Button, "loginButton", "Войти", true),
                Element(ElementTypes.Button, "exitButton", "Выход"),
            },
        });

    public override Task<InitSessionResponse> InitSession(InitSessionRequest request, ServerCallContext context)
    {
        var known = configuration.GetSection("BackEnd:Users").GetChildren()
            .Any(user => user["Login"] == request.Login && user["Password"] == request.Password);
        var sessionId = known ? Guid.NewGuid().ToString() : string.Empty;

        if (known)
            _sessions[sessionId] = Channel.CreateUnbounded<SessionEvent>();

        return Task.FromResult(new InitSessionResponse { SessionId = sessionId });
    }

    public override async Task Connect(SessionRequest request, IServerStreamWriter<SessionEvent> responseStream, ServerCallContext context)
    {
        if (!_sessions.TryGetValue(request.SessionId, out var session))
            throw new RpcException(new Status(StatusCode.NotFound, "Сессия не найдена"));

        await foreach (var sessionEvent in session.Reader.ReadAllAsync(context.CancellationToken))
            await responseStream.WriteAsync(sessionEvent);
    }

    public override Task<ServerResponse> SendWindowEvent(WindowEvent request, ServerCallContext context)
    {
        var number = Interlocked.Increment(ref _events);
        var command = new WindowCommand { CommandType = WindowCommandTypes.ShowWindow, Name = $"Window{number}", Header = request.WindowName };

        command.Elements.AddRange(request.Values.Select(value => Element(ElementTypes.Paragraph, $"value_{value.Key}", $"{value.Key}: {value.Value}")));
        command.Elements.Add(Element(ElementTypes.Paragraph, "window", $"Окно: {request.WindowName}"));
        command.Elements.Add(Element(ElementTypes.Paragraph, "button", $"Кнопка: {request.ButtonName}"));
        var buttons = Element(ElementTypes.Division, "buttons");
        buttons.Elements.Add(Element(ElementTypes.Button, number.ToString(), "Далее", true));
        buttons.Elements.Add(Element(ElementTypes.Button, "exitButton", "Выход"));
        command.Elements.Add(buttons);

        return Task.FromResult(Send(request.SessionId, new SessionEvent { WindowCommand = command }));
    }

    public override Task<ServerResponse> CloseSession(SessionRequest request, ServerCallContext context)
        => Task.FromResult(_sessions.TryRemove(request.SessionId, out var session) && session.Writer.TryComplete()
            ? new ServerResponse { Message = "Сессия закрыта" }
            : throw new RpcException(new Status(StatusCode.NotFound, "Сессия не найдена")));

    /// <summary>
    /// Pushes a console command to every open session; returns what was done
    /// </summary>
    public string Push(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var argument = parts.ElementAtOrDefault(1) ?? string.Empty;
        SessionEvent? sessionEvent = parts.FirstOrDefault() switch
        {
            "click" => new() { WindowCommand = new() { CommandType = WindowCommandTypes.ClickButton, Elements = { parts.Length > 1 ? new[] { Element(ElementTypes.Button, argument) } : [] } } },
            "hide" => new() { WindowCommand = new() { CommandType = WindowCommandTypes.HideWindow } },
            "close" => new() { WindowCommand = new() { CommandType = WindowCommandTypes.CloseWindow } },
            "device" when parts.Length > 1 => new() { DeviceCommand = new() { CommandType = argument } },
            "log" when parts.Length > 1 => new() { Message = new() { Message = argument } },
            "end" => new() { SessionClosed = new() { Message = "Сессия завершена сервером" } },
            _ => null,
        };

        if (sessionEvent is null)
            return Help;

        var sessionIds = _sessions.Keys.ToList();
        foreach (var sessionId in sessionIds)
        {
            Send(sessionId, sessionEvent);

            if (sessionEvent.EventCase == SessionEvent.EventOneofCase.SessionClosed && _sessions.TryRemove(sessionId, out var session))
                session.Writer.TryComplete();
        }

        return $"Отправлено сессиям: {sessionIds.Count}";
    }

    private ServerResponse Send(string sessionId, SessionEvent sessionEvent)
        => _sessions.TryGetValue(sessionId, out var session) && session.Writer.TryWrite(sessionEvent)
            ? new ServerResponse { Message = "Принято" }
            : throw new RpcException(new Status(StatusCode.NotFound, "Сессия не найдена"));

    private static WindowElement Element(ElementTypes type, string name, string value = "", bool isSubmit = false)
        => new() { ElementType = type, Name = name, Value = value, IsSubmit = isSubmit };
}
