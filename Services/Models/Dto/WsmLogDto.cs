/*
 * Display row for one log entry: source, severity, event name and message, exception text, method
 * and location, user and workspace, and a preformatted timestamp.
 */
namespace Models.Dto;

public class WsmLogDto
{
    public int Id { get; set; }
    public string EventBy { get; set; }
    public string EventName { get; set; }
    public string Exception { get; set; }
    public string Location { get; set; }
    public string LogDateTime { get; set; }
    public LogSource LogSource { get; set; }
    public string Message { get; set; }
    public string Method { get; set; }
    public string Severity { get; set; }
    public string User { get; set; }
    public string WorkSpace { get; set; }
}
