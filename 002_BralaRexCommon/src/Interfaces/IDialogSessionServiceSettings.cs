namespace BralaRex.Common.Interfaces;

/// <summary>
/// Настройки для <see cref="IDialogSessionService"/>
/// </summary>
public interface IDialogSessionServiceSettings
{
    /// <summary>
    /// DNS сервера коммуникатора
    /// </summary>
    string ServerCallBackPath { get; }

    /// <summary>
    /// Конечная точка до диалогов
    /// </summary>
    string FlowUri { get; }
}
