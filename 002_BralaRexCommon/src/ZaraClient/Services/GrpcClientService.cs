/*
 * Wraps a ZaraService gRPC client for one user session. The caller asks for the login form, opens
 * a session with InitSession, then calls ProcessConnectionTask to read the session's server stream
 * in the background, and sends window events or a close request while it runs. Unary calls go
 * through Call, which turns any exception into a log entry, an OnOperationEvent and a null result.
 * The session id is the shared state: InitSession sets it, and the stream reader clears it when
 * the stream ends, fails, or brings SessionClosed. Methods that need a session do nothing while it
 * is null.
 */
using Grpc.Core;
using Grpc.Net.Client;
using Microsoft.Extensions.Logging;
using ZaraClient.Common.Models;
using ZaraGrpcClient;

namespace ZaraClient.Common.Services;

/// <summary>
/// Клиент бэкенда: форма входа, сессия, её поток команд и события окон.
/// События поднимаются в контексте синхронизации, в котором сервис создан (если он есть).
/// </summary>
public class GrpcClientService : IDisposable
{
    private readonly ILogger<GrpcClientService> _logger;
    private readonly GrpcChannel _channel;
    private readonly ZaraService.ZaraServiceClient _client;
    /// <summary>
    /// Captured when the constructor runs; in a process with no context it is null, so handlers run
    /// on whichever thread raises them, including the stream reader's pool thread.
    /// </summary>
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    /// <summary>
    /// One token for every call and for the stream; once Dispose cancels it, any later call fails
    /// and comes back as null through Call.
    /// </summary>
    private readonly CancellationTokenSource _cancellation = new();
    private string? _sessionId;

    public event EventHandler<ServerResponse>? OnMessage;
    public event EventHandler<ServerResponse>? OnSessionClosed;
    public event EventHandler<DeviceCommand>? OnDeviceCommand;
    public event EventHandler<WindowCommand>? OnWindowCommand;
    public event EventHandler<string>? OnLoggingStarted;
    public event EventHandler<string>? OnStreamConnected;
    public event EventHandler<string>? OnStreamDisconnecting;
    public event EventHandler<string>? OnStreamDisconnected;
    public event EventHandler<string>? OnStreamFatalError;
    public event EventHandler<string>? OnOperationEvent;

    /// <summary>
    /// true, пока сессия не открыта
    /// </summary>
    public bool SessionClosed => _sessionId is null;

    public GrpcClientService(ILogger<GrpcClientService> logger, AppConfig config)
    {
        _logger = logger;
        _channel = GrpcChannel.ForAddress(config.ServerAddress);
        _client = new ZaraService.ZaraServiceClient(_channel);
    }

    /// <summary>
    /// Запрос формы входа; она приходит в OnWindowCommand
    /// </summary>
    public async Task SendAuthParamsRequest()
    {
        // The call is started inside the lambda, so Call also catches an exception thrown while
        // starting it, not only while awaiting the response.
        var command = await Call(() => _client.GetAuthParamsAsync(new AuthParamsRequest(), cancellationToken: _cancellation.Token).ResponseAsync,
            "Не удалось получить форму входа");

        if (command is not null)
            Raise(() => OnWindowCommand, command);
    }

    /// <summary>
    /// Открывает сессию; идентификатор сессии или null при неверном логине
    /// </summary>
    public async Task<string?> InitSession(string login, string password, string assistantNumber)
    {
        var response = await Call(() => _client.InitSessionAsync(new InitSessionRequest
        {
            Login = login,
            Password = password,
            AssistantNumber = assistantNumber,
        }, cancellationToken: _cancellation.Token).ResponseAsync, "Не удалось открыть сессию");

        // A failed call and a refused login (empty SessionId) both give null here, and any earlier
        // session id is left as it was.
        if (string.IsNullOrEmpty(response?.SessionId))
            return null;

        _sessionId = response.SessionId;
        Raise(() => OnLoggingStarted, $"Открыта сессия {_sessionId}");

        return _sessionId;
    }

    /// <summary>
    /// Запускает чтение потока сессии в фоне и сразу возвращается
    /// </summary>
    public void ProcessConnectionTask()
    {
        // The id is copied for the reader, so clearing the field later does not change which
        // stream it reads; with no session nothing starts.
        if (_sessionId is { } sessionId)
            _ = Task.Run(() => ReadStream(sessionId));
    }

    public async Task SendWindowEvent(WindowEvent windowEvent)
    {
        if (_sessionId is null)
            return;

        // The caller's object is changed in place to carry the current session id.
        windowEvent.SessionId = _sessionId;
        await Call(() => _client.SendWindowEventAsync(windowEvent, cancellationToken: _cancellation.Token).ResponseAsync,
            "Не удалось отправить событие окна");
    }

    /// <summary>
    /// Запрос закрытия сессии; окончание потока придёт в OnStreamDisconnected
    /// </summary>
    public async Task SendSessionClose()
    {
        if (_sessionId is null)
            return;

        // Raised before the request goes out, so handlers see it even if the close call then
        // fails; the field is cleared only when the stream ends.
        Raise(() => OnStreamDisconnecting, $"Запрошено закрытие сессии {_sessionId}");
        await Call(() => _client.CloseSessionAsync(new SessionRequest { SessionId = _sessionId }, cancellationToken: _cancellation.Token).ResponseAsync,
            "Не удалось закрыть сессию");
    }

    public void Dispose()
    {
        // Cancelling first means the reader's catch finds IsCancellationRequested set and stays
        // silent; a read broken by the channel disposal before that would be reported as a fatal
        // error.
        _cancellation.Cancel();
        _channel.Dispose();
    }

    private async Task ReadStream(string sessionId)
    {
        try
        {
            using var call = _client.Connect(new SessionRequest { SessionId = sessionId }, cancellationToken: _cancellation.Token);
            Raise(() => OnStreamConnected, $"Подключен поток сессии {sessionId}");

            await foreach (var sessionEvent in call.ResponseStream.ReadAllAsync(_cancellation.Token))
            {
                // Any other event case, including an empty one, is skipped.
                switch (sessionEvent.EventCase)
                {
                    case SessionEvent.EventOneofCase.WindowCommand:
                        Raise(() => OnWindowCommand, sessionEvent.WindowCommand);
                        break;
                    case SessionEvent.EventOneofCase.DeviceCommand:
                        Raise(() => OnDeviceCommand, sessionEvent.DeviceCommand);
                        break;
                    case SessionEvent.EventOneofCase.Message:
                        Raise(() => OnMessage, sessionEvent.Message);
                        break;
                    case SessionEvent.EventOneofCase.SessionClosed:
                        // Cleared before raising, so handlers already see SessionClosed as true;
                        // reading goes on until the server ends the stream.
                        _sessionId = null;
                        Raise(() => OnSessionClosed, sessionEvent.SessionClosed);
                        break;
                }
            }

            _sessionId = null;
            Raise(() => OnStreamDisconnected, $"Сервер закрыл поток сессии {sessionId}");
        }
        catch (Exception exception)
        {
            _sessionId = null;

            // After Dispose a broken read is expected and is not reported.
            if (_cancellation.IsCancellationRequested)
                return;

            _logger.LogError(exception, "Поток сессии прерван");
            Raise(() => OnStreamFatalError, $"Поток сессии прерван: {exception.Message}");
        }
    }

    /// <summary>
    /// The class constraint lets null stand for failure; every exception is caught, cancellation
    /// included.
    /// </summary>
    private async Task<T?> Call<T>(Func<Task<T>> call, string error) where T : class
    {
        try
        {
            return await call();
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, error);
            Raise(() => OnOperationEvent, $"{error}: {exception.Message}");
        }

        return null;
    }

    /// <summary>
    /// Обработчик читается в момент вызова, поэтому отписанный обработчик уже не вызывается
    /// </summary>
    private void Raise<T>(Func<EventHandler<T>?> handler, T args)
    {
        // Post returns at once, so the thread raising the event does not wait for the handlers.
        if (_context is null)
            handler()?.Invoke(this, args);
        else
            _context.Post(_ => handler()?.Invoke(this, args), null);
    }
}
