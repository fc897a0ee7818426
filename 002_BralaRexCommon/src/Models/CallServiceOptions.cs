using BralaRex.Common.Dto;
using BralaRex.Common.Interfaces;

namespace BralaRex.Common.Models;

/// <summary>
/// Параметры для создания сервиса разговора
/// </summary>
public class CallServiceOptions : ICallCreationOptions
{
    /// <summary>
    /// Сервис-провайдер текущего DI-контейнера
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    public IServiceProvider ScopedServiceProvider { get; set; } = null!;
    /// <summary>
    /// Идентификатор звонка
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    public Guid CallId { get; set; }
    /// <summary>
    /// Информация о сотруднике
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    public EmployeeDto User { get; set; } = null!;
    /// <summary>
    /// Номер ассистента, куда отправляются запросы диалогам
    /// </summary>
    /// <remarks>Обязателен к заполнению</remarks>
    public string AssistantNumber { get; set; } = null!;
}
