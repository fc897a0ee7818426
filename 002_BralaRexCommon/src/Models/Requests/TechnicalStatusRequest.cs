using BralaRex.Common.Interfaces.Dialogs;

namespace BralaRex.Common.Models.Requests;

/// <summary>
/// Технический запрос в диалоги
/// </summary>
public class TechnicalStatusRequest<T>(Guid sessionId, T value) : ITechnicalStatusRequest where T : class
{
    /// <summary>
    /// Идентификатор сессии
    /// </summary>
    /// <remarks><inheritdoc/></remarks>
    public Guid SessionId { get; init; } = sessionId;
    
    public string Source { get; } = nameof(BralaRex);

    public string Type { get; } = typeof(T).Name;

    /// <summary>
    /// Значение запроса
    /// </summary>
    public object Value { get; } = value;
    
    /// <summary>
    /// Ссылка для отправки результата
    /// </summary>
    /// <value>Возможные значения: <code>TechnicalCommandResultRequest</code> = /api/v1/session/technical-command-result, <code>GetWindowCommandRequest</code> = /api/v1/session/get-window-data, <code>ValueRequest</code> = /api/v1/session/command-result </value>
    /// <remarks>Опциональное поле</remarks>
    public string? CallbackUrl { get; } = null;
}
