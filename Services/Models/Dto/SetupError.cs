/*
 * Records which setup test failed and the error it gave.
 */
namespace Models.Dto;

public class SetupError
{
    public string Error { get; set; }
    public string Test { get; set; }
}
