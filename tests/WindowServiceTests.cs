/*
 * Unit tests for WindowService conversions between window commands and models. GetModel walks
 * nested divisions to collect buttons and inputs in document order. GetCommand turns a model into
 * a window event.
 */
using ZaraClient.Common.Models;
using ZaraClient.Common.Services;
using ZaraGrpcClient;

namespace BralaRex.Tests;

public class WindowServiceTests
{
    /// <summary>
    /// Children are added through Elements.AddRange after construction rather than set in the
    /// initializer.
    /// </summary>
    private static WindowElement Element(ElementTypes type, string name, string value = "", bool isSubmit = false, params WindowElement[] children)
    {
        var element = new WindowElement { ElementType = type, Name = name, Value = value, IsSubmit = isSubmit };
        element.Elements.AddRange(children);
        return element;
    }

    [Fact]
    public void GetModel_FindsButtonsAndInputsInNestedDivisions_KeepingNames()
    {
        var command = new WindowCommand { Name = "Form", Elements =
        {
            Element(ElementTypes.Paragraph, "p", "text"),
            Element(ElementTypes.Division, "d1", "", false, Element(ElementTypes.Input, "loginInput", "a"),
                Element(ElementTypes.Division, "d2", "", false, Element(ElementTypes.Button, "3", isSubmit: true), Element(ElementTypes.Input, "passwordInput"))),
            Element(ElementTypes.Button, "exitButton"),
        } };

        var model = WindowService.GetModel(command);

        Assert.Equal("Form", model.Name);
        // Buttons and inputs come out in depth-first order, with paragraphs and divisions left out
        // and names kept as given, even numeric ones.
        Assert.Equal(["3", "exitButton"], model.Buttons.Select(b => b.Name));
        Assert.Equal([true, false], model.Buttons.Select(b => b.IsSubmit));
        Assert.Equal(["loginInput:a", "passwordInput:"], model.Inputs!.Select(i => $"{i.Name}:{i.Value}"));
    }

    [Fact]
    public void GetCommand_NonSubmitButtonCarriesNoInputs()
    {
        var model = new WindowModel { Name = "Form", Buttons = [new ButtonModel { Name = "exitButton" }] };

        var windowEvent = WindowService.GetCommand(model);

        Assert.Equal("exitButton", windowEvent.ButtonName);
        // Inputs is left null here, and the event still comes back with an empty Values collection
        // rather than failing.
        Assert.Empty(windowEvent.Values);
    }
}
