/*
 * Employee record that AuthorizeUser deserializes from JSON; Host falls back to the loopback
 * address when it is not supplied.
 */
namespace BralaRex.Common.Dto;

public class EmployeeDto
{
    public long Id { get; set; }
    public required string Name { get; set; }
    public string? SecondName { get; set; }
    public string? MiddleName { get; set; }

    public string Host { get; set; } = "127.0.0.1";
}
