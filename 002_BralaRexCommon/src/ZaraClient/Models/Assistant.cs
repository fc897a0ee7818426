/*
 * Holds an assistant's number and name; both must be set at creation.
 */
namespace ZaraClient.Common.Models;

public class Assistant
{
    public required string Number { get; set; }

    public required string Name { get; set; }
}
