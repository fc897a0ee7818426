/*
 * Carries a raw byte buffer of audio data for an event.
 */
namespace BralaRex.Common.Models;

public class AudioDataEventArgs
{
    public required byte[] Data { get; set; }
}
