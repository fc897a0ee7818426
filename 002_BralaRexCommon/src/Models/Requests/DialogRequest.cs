/*
 * Response body that DialogSessionService deserializes from every dialog flow POST and returns as
 * IDialogFlowResponse. Under System.Text.Json, DialogResult is read and written as the enum member
 * name, not its number.
 */
using System.Text.Json.Serialization;
using BralaRex.Common.Constants;
using BralaRex.Common.Interfaces.Dialogs;

namespace BralaRex.Common.Models.Requests;

#pragma warning disable CS0618

public class DialogRequest : IDialogFlowResponse
{
    public int? DialogId { get; init; }

    public bool Finished { get; init; }
    public Dictionary<string, object>? CurrentContextParams { get; init; }
    
    public Dictionary<string, string>? Output { get; init; }
    
    public IEnumerable<ExternalDialogCommand>? Commands { get; init; }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public DialogSessionResults? DialogResult { get; init; }
    public Guid SessionId { get; init; }

    public Guid AssistantSessionId => GetAssistantSessionId();
    
    /// <summary>
    /// Reads Output["phone"] and parses it as a Guid; a null Output, a missing key or unparsable
    /// text yields Guid.Empty.
    /// </summary>
    private Guid GetAssistantSessionId()
        => Output?.TryGetValue("phone", out var assistantSessionIdString) is true && Guid.TryParse(assistantSessionIdString, out var assistantSessionId)
            ? assistantSessionId
            : Guid.Empty;
}
