/*
 * Payload that SendDeviceEvent wraps in a TechnicalStatusRequest and posts to the dialog flow.
 */
namespace BralaRex.Common.Models.Requests;

public class DeviceEventParameters
{
    public int EventType { get; set; }
    
    public required string Event { get; set; }
    
    public required string Parameters { get; set; }
}
