/*
 * Carries only a request id for an error display.
 */
namespace Models.Dto;

public class PortalError
{
    public string RequestId { get; set; }
}
