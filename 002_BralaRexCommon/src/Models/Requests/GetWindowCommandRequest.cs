/*
 * Names a window command request and optionally carries string key-value pairs.
 */
namespace BralaRex.Common.Models.Requests;

public class GetWindowCommandRequest
{
    public required string Name { get; set; }
    
    public Dictionary<string, string>? Values { get; set; }
}
