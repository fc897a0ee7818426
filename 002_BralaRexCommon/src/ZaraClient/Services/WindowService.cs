using ZaraClient.Common.Models;
using ZaraGrpcClient;

namespace ZaraClient.Common.Services;

/// <summary>
/// Переводит команды окна в модель формы и модель формы в событие окна
/// </summary>
public static class WindowService
{
    /// <summary>
    /// Модель формы: кнопки и поля ввода из всех вложенных блоков, имена как пришли
    /// </summary>
    public static WindowModel GetModel(WindowCommand command)
    {
        var model = new WindowModel { Name = command.Name, Inputs = [] };

        Collect(command.Elements, model);

        return model;
    }

    /// <summary>
    /// Событие окна: имя окна, нажатая кнопка и значения полей ввода
    /// </summary>
    public static WindowEvent GetCommand(WindowModel model)
    {
        var windowEvent = new WindowEvent
        {
            WindowName = model.Name,
            ButtonName = model.Buttons.FirstOrDefault()?.Name ?? string.Empty,
        };

        foreach (var input in model.Inputs ?? [])
            windowEvent.Values[input.Name] = input.Value;

        return windowEvent;
    }

    private static void Collect(IEnumerable<WindowElement> elements, WindowModel model)
    {
        foreach (var element in elements)
        {
            switch (element.ElementType)
            {
                case ElementTypes.Division:
                    Collect(element.Elements, model);
                    break;
                case ElementTypes.Button:
                    model.Buttons.Add(new ButtonModel { Name = element.Name, IsSubmit = element.IsSubmit });
                    break;
                case ElementTypes.Input:
                    model.Inputs!.Add(new InputModel { Name = element.Name, Value = element.Value });
                    break;
            }
        }
    }
}
