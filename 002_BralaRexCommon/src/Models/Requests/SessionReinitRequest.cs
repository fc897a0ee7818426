/*
 * Empty marker whose type name becomes the Type of the reinit TechnicalStatusRequest.
 */
namespace BralaRex.Common.Models.Requests;

public class SessionReinitRequest
{
}
