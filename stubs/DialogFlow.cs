// Stand-in for the dialog flow service (HTTP): takes the TechnicalStatusRequest JSON that DialogSessionService
// posts and answers a DialogRequest computed from it. Each session gets a dialog id and an assistant session id.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace Stubs;

public static class DialogFlow
{
    public record Request(Guid SessionId, string Type, JsonObject? Value);

    private static readonly ConcurrentDictionary<Guid, (int DialogId, Guid AssistantSessionId)> Sessions = new();
    private static int _dialogs;

    public static IResult Answer(Request request)
    {
        var session = Sessions.GetOrAdd(request.SessionId, _ => (Interlocked.Increment(ref _dialogs), Guid.NewGuid()));
        var value = request.Value ?? [];
        var answer = new JsonObject { ["SessionId"] = request.SessionId, ["DialogId"] = session.DialogId };

        switch (request.Type)
        {
            case "SessionReinitRequest":
                answer["Output"] = new JsonObject { ["phone"] = session.AssistantSessionId.ToString() };
                break;
            case "WindowEventParameters":
                answer["Commands"] = new JsonArray(new JsonObject
                {
                    ["Type"] = "ShowWindow",
                    ["Id"] = 1,
                    ["Parameters"] = new JsonObject
                    {
                        ["WindowName"] = value["WindowName"]?.DeepClone(),
                        ["Sender"] = value["EventSenderId"]?.DeepClone(),
                        ["Elements"] = value["Elements"]?.DeepClone(),
                    },
                });
                answer["Output"] = value["Elements"]?.DeepClone();
                break;
            case "DeviceEventParameters":
                answer["Output"] = new JsonObject { ["Event"] = value["Event"]?.DeepClone(), ["Parameters"] = value["Parameters"]?.DeepClone() };
                break;
            case "SessionCloseRequest":
                Sessions.TryRemove(request.SessionId, out _);
                answer["Finished"] = true;
                answer["DialogResult"] = "SUCCESS";
                break;
            default:
                return Results.BadRequest($"Неизвестный запрос {request.Type}");
        }

        return Results.Text(answer.ToJsonString(), "application/json");
    }
}
