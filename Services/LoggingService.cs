/*
 * Persists log and audit entries as WsmLog rows, creating a fresh context from the factory for
 * every call, and pages audit rows back out. Audit rows are told apart from other logs by Info
 * severity: the string-based CreateAudit sets it, and the paged query filters on it. When building
 * or saving a log row fails, CreateLog falls back to appending the message to a daily text file
 * under a Logs folder. Access to that file is serialised through a static lock shared by all
 * instances.
 */
using Directory = System.IO.Directory;
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System.Diagnostics;

namespace Services
{
  public class LoggingService : ILoggingService
  {
    private IDbContextFactory<WsmContext> _contextFactory { get; set; }
    /// <summary>
    /// Static, so every instance in the process takes the same lock when writing the fallback file.
    /// </summary>
    internal static readonly object _fileLock = new object();

    public LoggingService(IDbContextFactory<WsmContext> contextFactory)
    {
      _contextFactory = contextFactory;
    }
    /// <summary>
    /// Any exception while building or saving the row is swallowed here; only the message text
    /// reaches the fallback file, while file, function, severity and exception details are dropped.
    /// </summary>
    public void CreateLog(string message, string file, string function, LoggingSeverity severity, Exception exception = null, LogSource logSource = LogSource.Server)
    {
      try
      {
        using (var db = _contextFactory.CreateDbContext())
        {
          var log = new WsmLog()
          {
            Message = message,
            Location = file,
            Method = function,
            Severity = severity,
            LogDateTime = DateTime.Now,
            LogSource = logSource
          };

          if (exception != null)
          {
            // Frame 0 is the frame where the exception was thrown; GetFileLineNumber returns 0
            // when no line information is available.
            int lineNumber = new StackTrace(exception, true).GetFrame(0).GetFileLineNumber();
            log.LineNumber = lineNumber;
            log.Exception = exception.ToString();
          }

          db.WsmLogs.Add(log);
          db.SaveChanges();
        }
      }
      catch
      {
        string baseDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
        if (!Directory.Exists(baseDir))
        {
          Directory.CreateDirectory(baseDir);
        }
        // The name is built from the current culture's short date with slashes turned into
        // underscores, giving one file per day inside the folder ensured above.
        string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ServiceLog_" + DateTime.Now.Date.ToShortDateString().Replace('/', '_') + ".txt");

        // The lock covers both the exists check and the write, so two threads cannot both create
        // the same file.
        lock (_fileLock)
        if (!File.Exists(filePath))
        {
          using (StreamWriter sw = File.CreateText(filePath))
          {
            sw.WriteLine(message);
          }
        }
        else
        {
          using (StreamWriter sw = File.AppendText(filePath))
          {
            sw.WriteLine(message);
          }
        }
      }
    }

    /// <summary>
    /// Fills an Info-severity row so that GetFilteredOrderedAuditList lists it; unlike CreateLog,
    /// database errors propagate to the caller.
    /// </summary>
    public void CreateAudit(string eventName, string message, string workSpace, string username, string? location = null, string? method = null)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        var log = new WsmLog()
        {
          LogDateTime = DateTime.Now,
          EventName = eventName,
          User = username,
          Message = message,
          WorkSpace = workSpace,
          Severity = LoggingSeverity.Info,
          Location = location,
          Method = method
        };

        db.WsmLogs.Add(log);
        db.SaveChanges();
      }
    }

    /// <summary>
    /// Saves the entity as supplied, so its own Severity decides whether the audit listing picks it
    /// up.
    /// </summary>
    public void CreateAudit(WsmLog auditEvent)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        db.WsmLogs.Add(auditEvent);
        db.SaveChanges();
      }
    }

    public WsmPaginatedResponse<AuditLogDto> GetFilteredOrderedAuditList(WorkspaceDataRequest request)
    {
      using (var db = _contextFactory.CreateDbContext())
      {
        var response = new WsmPaginatedResponse<AuditLogDto>();
        var filteredData = db.WsmLogs.Where(x => x.Severity == LoggingSeverity.Info);
        if (!string.IsNullOrEmpty(request?.Filter?.Search))
        {
          // A row matches when the search text appears as a substring in any of the three columns.
          filteredData = filteredData.Where(x => x.EventName.Contains(request.Filter.Search) || x.User.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
        }
        if (!string.IsNullOrEmpty(request.Filter?.Sort))
        {
          // Any other non-empty sort name orders by date; when Sort is empty, no ordering is
          // applied at all.
          if (request.Filter.Sort == "Event Name")
          {
            filteredData = request.Filter.SortDir == "asc" ? filteredData.OrderBy(x => x.EventName) : filteredData.OrderByDescending(x => x.EventName);
          }
          else
          {
            filteredData = request.Filter.SortDir == "asc" ? filteredData.OrderBy(x => x.LogDateTime) : filteredData.OrderByDescending(x => x.LogDateTime);
          }
        }

        // Counted after filtering but before paging, so the total covers every matching row.
        response.TotalRecords = filteredData.Count();
        response.RecordsDisplayed = request.RecordsDisplayed;
        response.PageNumber = request.PageNumber;

        // Page numbers start at 1, e.g. PageNumber 3 with RecordsDisplayed 10 skips 20 rows and
        // takes the next 10.
        List<WsmLog> logs = filteredData.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed).ToList();

        // Dates are formatted in memory after loading, as day/month/year with a 24-hour time.
        response.Result = logs.Select(x => new AuditLogDto
        {
          Id = x.Id,
          LogDateTime = x.LogDateTime.ToString("dd/MM/yyyy HH:mm"),
          EventName = x.EventName,
          User = x.User,
          Message = x.Message
        }).ToList();
        return response;
      }
    }
  }
}
