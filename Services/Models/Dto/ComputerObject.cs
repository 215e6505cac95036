/*
 * Names a computer, its directory and a type, all as strings.
 */
namespace Models.Dto;

public class ComputerObject
{
    public string Computer { get; set; }
    public string Directory { get; set; }
    public string Type { get; set; }
}
