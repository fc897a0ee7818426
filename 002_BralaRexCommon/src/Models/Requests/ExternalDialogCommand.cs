namespace BralaRex.Common.Models.Requests;

/// <summary>
/// Команды интерфейсу поступающие из диалогов
/// </summary>
public class ExternalDialogCommand
{
    /// <summary>
    /// Тип команды
    /// </summary>
    public required string Type { get; set; }

    /// <summary>
    /// Параметры команды
    /// </summary>
    public required Dictionary<string, object> Parameters { get; set; }
    public int Id { get; set; }
    public int ParentId { get; set; }
}
