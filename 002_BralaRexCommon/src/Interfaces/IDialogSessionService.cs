using BralaRex.Common.Interfaces.Dialogs;
using BralaRex.Common.Models.Requests;

namespace BralaRex.Common.Interfaces;

/// <summary>
/// Сервис для отправки запросов в диалоги
/// </summary>
public interface IDialogSessionService
{
    /// <summary>
    /// Идентификатор сессии
    /// </summary>
    Guid SessionId { get; }
    /// <summary>
    /// Запрос при инициализации сессии
    /// </summary>
    Task<IDialogFlowResponse?> SessionReinit();

    /// <summary>
    /// Отправить событие устройства
    /// </summary>
    /// <param name="value">Значение</param>
    Task<IDialogFlowResponse?> SendDeviceEvent(DeviceEventParameters value);
    
    /// <summary>
    /// Отправить событие от окна
    /// </summary>
    /// <param name="value">Значение</param>
    Task<IDialogFlowResponse?> SendWindowEvent(WindowEventParameters value);
    
    /// <summary>
    /// Запрос на закрытие сессии
    /// </summary>
    Task<IDialogFlowResponse?> CloseSessionRequest();
}
