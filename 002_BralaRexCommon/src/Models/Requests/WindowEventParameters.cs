namespace BralaRex.Common.Models.Requests;

/// <summary>
/// Данные для отправки события окна
/// </summary>
public class WindowEventParameters
{
    public int EventType { get; set; }
    
    /// <summary>
    /// Название интерфейса
    /// </summary>
    public required string EventSenderId { get; set; }

    public Dictionary<string, string>? Elements { get; set; }
    
    public required string WindowName { get; set; }
}
