using Newtonsoft.Json;
using BralaRex.Common.Dto;

namespace BralaRex.Common.Interfaces;

/// <summary>
/// Параметры для создания сервиса разговора
/// </summary>
[JsonObject(MemberSerialization.OptIn)]
public interface ICallCreationOptions
{
    /// <summary>
    /// Сервис-провайдер текущего DI-контейнера
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    IServiceProvider ScopedServiceProvider { get; }
    
    /// <summary>
    /// Идентификатор звонка
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    [JsonProperty]
    Guid CallId { get; }
    
    /// <summary>
    /// Информация о сотруднике
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    [JsonProperty]
    EmployeeDto User { get; }
    
    /// <summary>
    /// Номер ассистента, куда отправляются запросы диалогам
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    string AssistantNumber { get; }
}
