namespace ZaraClient.Common.Models;

/// <summary>
/// Модель формы: её имя, кнопки и поля ввода
/// </summary>
public class WindowModel
{
    public required string Name { get; set; }

    public List<ButtonModel> Buttons { get; set; } = [];

    public List<InputModel>? Inputs { get; set; }
}

public class ButtonModel
{
    public required string Name { get; set; }

    public bool IsSubmit { get; set; }
}

public class InputModel
{
    public required string Name { get; set; }

    public string Value { get; set; } = string.Empty;
}
