/*
 * Display row for one audit event, with its timestamp held as a string.
 */
namespace Models.Dto;

public class AuditLogDto
{
    public int Id { get; set; }
    public string EventName { get; set; }
    public string LogDateTime { get; set; }
    public string Message { get; set; }
    public string User { get; set; }
}
