namespace BralaRex.Common.Interfaces;

public interface ICallConfig
{
    /// <summary>
    /// IP sip-сервера
    /// </summary>
    string SipServerIp { get; }
    
    /// <summary>
    /// Номер ассистента, куда отправляются запросы диалогам
    /// </summary>
    string AssistantNumber { get; }
    
    /// <summary>
    /// Минимальный порт для передачи потока
    /// </summary>
    int? RtpMinPortNumber { get; }
    
    /// <summary>
    /// Максимальный порт для передачи потока
    /// </summary>
    int? RtpMaxPortNumber { get; }
}
