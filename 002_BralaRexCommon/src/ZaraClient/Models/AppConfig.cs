namespace ZaraClient.Common.Models;

/// <summary>
/// Настройки клиента из секции AppSettings
/// </summary>
public class AppConfig
{
    /// <summary>
    /// Адрес бэкенда (gRPC)
    /// </summary>
    public required string ServerAddress { get; set; }

    public Assistant[] Assistants { get; set; } = [];

    /// <summary>
    /// Номер выбранного ассистента
    /// </summary>
    public string AssistantNumber { get; set; } = string.Empty;
}
