/*
 * Holds one application log entry: its time, source and severity enums, message, exception text,
 * the code location by method, location and line number, the acting user and workspace, and an
 * ActionRequired flag.
 */
using System;

namespace Models;

public class WsmLog
{
    public int Id { get; set; }
    public bool ActionRequired { get; set; }
    public string EventBy { get; set; }
    public string EventName { get; set; }
    public string Exception { get; set; }
    public int LineNumber { get; set; }
    public string Location { get; set; }
    public DateTime LogDateTime { get; set; }
    public LogSource LogSource { get; set; }
    public string Message { get; set; }
    public string Method { get; set; }
    public LoggingSeverity Severity { get; set; }
    public string User { get; set; }
    public string WorkSpace { get; set; }
}
