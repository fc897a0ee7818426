/*
 * Sends session-level events to the dialog flow endpoint and returns its parsed answer. Each
 * public method wraps its payload in a TechnicalStatusRequest tagged with SessionId, whose Type is
 * the payload's class name. The request is POSTed as JSON to FlowUri with Flurl, and the body is
 * read back as DialogRequest. Any exception is logged and turned into a null result, including
 * those Flurl raises by default for non-success statuses, so callers must handle null.
 */
using Flurl.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using BralaRex.Common.Constants;
using BralaRex.Common.Dto;
using BralaRex.Common.Interfaces;
using BralaRex.Common.Interfaces.Dialogs;
using BralaRex.Common.Models.Requests;

namespace BralaRex.Common.Services;

public class DialogSessionService : IDialogSessionService
{
    private readonly ILogger<DialogSessionService> _logger;
    private readonly IDialogSessionServiceSettings _settings;
    
    /// <summary>
    /// The setter is internal, so code in this assembly can point later requests at another
    /// session.
    /// </summary>
    public Guid SessionId { get; internal set; }

    public DialogSessionService(Guid sessionId, IDialogSessionServiceSettings settings, IServiceProvider provider)
    {
        SessionId = sessionId;
        _settings = settings;

        // Only the logger comes from the provider; GetRequiredService throws if none is
        // registered.
        _logger = provider.GetRequiredService<ILogger<DialogSessionService>>();
    }

    public async Task<IDialogFlowResponse?> CloseSessionRequest()
    {
        try
        {
            // The payload is an empty SessionCloseRequest, so its Type name alone tells the flow
            // what is asked.
            return await _settings.FlowUri.PostJsonAsync(new TechnicalStatusRequest<SessionCloseRequest>(SessionId, new()))
                .ReceiveJson<DialogRequest>()
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка при запросе окончания сессии в диалоги");
        }

        return default;
    }

    public async Task<IDialogFlowResponse?> SendDeviceEvent(DeviceEventParameters value)
    {
        try
        {
            return await _settings.FlowUri.PostJsonAsync(new TechnicalStatusRequest<DeviceEventParameters>(SessionId, value))
                .ReceiveJson<DialogRequest>()
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            // The payload is serialized again only to appear in the log entry.
            _logger.LogError(exception, "Ошибка при запросе команды устройства в диалоги {command}", JsonConvert.SerializeObject(value));
        }
        
        return default;
    }

    public async Task<IDialogFlowResponse?> SendWindowEvent(WindowEventParameters value)
    {
        try
        {
            return await _settings.FlowUri.PostJsonAsync(new TechnicalStatusRequest<WindowEventParameters>(SessionId, value))
                .ReceiveJson<DialogRequest>()
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка при запросе команды окна в диалоги {command}", JsonConvert.SerializeObject(value));
        }

        return default;
    }

    public async Task<IDialogFlowResponse?> SessionReinit()
    {
        try
        {
            return await _settings.FlowUri.PostJsonAsync(new TechnicalStatusRequest<SessionReinitRequest>(SessionId, new()))
                .ReceiveJson<DialogRequest>()
                .ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Ошибка при запросе возобновления сессии в диалоги");
        }

        return default;
    }
}
