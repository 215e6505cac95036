/*
 * Writes audit entries to the WsmLogs table and serves log entries back as pages. AddAudit stores
 * one Info-severity entry stamped with local time. GetFilteredOrderedAuditLogList reads Info
 * entries, and GetFilteredOrderedErrorLogList reads Error, Warning and Critical ones. Both apply
 * the same date range, search, user and sort steps before counting and paging. Each call opens and
 * disposes its own context.
 */
using Microsoft.EntityFrameworkCore;
using Models;
using Models.Context;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Threading.Tasks;

namespace Services
{
    public class AuditService : IAuditService
    {
        private IDbContextFactory<WsmContext> _contextFactory { get; set; }
        public AuditService(IDbContextFactory<WsmContext> dbContextFactory)
        {
            _contextFactory = dbContextFactory;
        }
        /// <summary>
        /// The entry is saved at once with SaveChanges, in a context created for this single call.
        /// </summary>
        public void AddAudit(string eventName, string message, string workSpace, string username)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var audit = new WsmLog()
                {
                    LogDateTime = DateTime.Now,
                    User = username,
                    Message = message,
                    WorkSpace = workSpace,
                    Severity = LoggingSeverity.Info
                };
                db.WsmLogs.Add(audit);
                db.SaveChanges();
            }
        }



        /// <summary>
        /// Returns one page of entries together with the total number of matches.
        /// </summary>
        public async Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedAuditLogList(AuditLogDataRequest request)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var result = new WsmPaginatedResponse<WsmLogDto>();

                // The range compares calendar dates only and includes both ends, so a FromDate and
                // ToDate on the same day return all of that day's entries.
                var audits = db.WsmLogs.Where(x => x.Severity == LoggingSeverity.Info && x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);

                if (!string.IsNullOrEmpty(request?.Filter?.Search))
                {
                    // The search text matches as a substring of User, EventBy, EventName or
                    // Message, and a match in any one of them is enough.
                    audits = audits.Where(x => x.User.Contains(request.Filter.Search) || x.EventBy.Contains(request.Filter.Search) || x.EventName.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
                }

                if (!string.IsNullOrEmpty(request.Filter.Username))
                {
                    // The user filter requires an exact match on User.
                    audits = audits.Where(x => x.User == request.Filter.Username);
                }

                // An empty Sort adds no ordering. "Username" sorts ascending only when SortDir is
                // "asc" and descending otherwise. Any other Sort value sorts newest first.
                if (!string.IsNullOrEmpty(request.Filter.Sort))
                {
                    if (request.Filter.Sort == "Username")
                        audits = request.Filter.SortDir == "asc" ? audits.OrderBy(x => x.User) : audits.OrderByDescending(x => x.User);
                    else
                        audits = audits.OrderByDescending(x => x.LogDateTime);
                }

                // The count is taken after filtering and before paging, so TotalRecords is the
                // full number of matches.
                result.TotalRecords = audits.Count();
                result.RecordsDisplayed = request.RecordsDisplayed;
                result.PageNumber = request.PageNumber;
                // PageNumber counts from 1, so page 3 with 10 records shown skips 20 and takes 10.
                // LogDateTime is formatted as day/month/year with a 24-hour time.
                var entries = await audits.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed)
                           .Select(x => new WsmLogDto
                           {
                               EventBy = x.EventBy,
                               EventName = x.EventName,
                               WorkSpace = x.WorkSpace,
                               User = x.User,
                               Severity = x.Severity.ToString(),
                               Method = x.Method,
                               Id = x.Id,
                               Location = x.Location,
                               LogSource = x.LogSource,
                               LogDateTime = x.LogDateTime.ToString("dd/MM/yyyy HH:mm:ss"),
                               Message = x.Message
                           })
                           .ToListAsync();

                result.Result = entries;

                return result;
            }
        }


        /// <summary>
        /// Works like the audit list, but it selects only Error, Warning and Critical entries and
        /// adds an Exception column.
        /// </summary>
        public async Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedErrorLogList(AuditLogDataRequest request)
        {
            using (WsmContext db = _contextFactory.CreateDbContext())
            {
                var result = new WsmPaginatedResponse<WsmLogDto>();

                var audits = db.WsmLogs.Where(x => ((x.Severity == LoggingSeverity.Error) || (x.Severity == LoggingSeverity.Warning) || (x.Severity == LoggingSeverity.Critical)) && x.LogDateTime.Date >= request.Filter.FromDate.Date && x.LogDateTime.Date <= request.Filter.ToDate.Date);

                if (!string.IsNullOrEmpty(request?.Filter?.Search))
                {
                    audits = audits.Where(x => x.User.Contains(request.Filter.Search) || x.EventBy.Contains(request.Filter.Search) || x.EventName.Contains(request.Filter.Search) || x.Message.Contains(request.Filter.Search));
                }

                if (!string.IsNullOrEmpty(request.Filter.Username))
                {
                    audits = audits.Where(x => x.User == request.Filter.Username);
                }

                if (!string.IsNullOrEmpty(request.Filter.Sort))
                {
                    if (request.Filter.Sort == "Username")
                        audits = request.Filter.SortDir == "asc" ? audits.OrderBy(x => x.User) : audits.OrderByDescending(x => x.User);
                    else
                        audits = audits.OrderByDescending(x => x.LogDateTime);
                }

                result.TotalRecords = audits.Count();
                result.RecordsDisplayed = request.RecordsDisplayed;
                result.PageNumber = request.PageNumber;
                // Exception is built as an HTML link whose data-exception attribute carries the
                // HTML-encoded exception text, for a client-side ExceptionViewer function to show.
                var entries = await audits.Skip((request.PageNumber - 1) * request.RecordsDisplayed).Take(request.RecordsDisplayed)
                           .Select(x => new WsmLogDto
                           {
                               EventBy = x.EventBy,
                               EventName = x.EventName,
                               WorkSpace = x.WorkSpace,
                               User = x.User,
                               Severity = x.Severity.ToString(),
                               Method = x.Method,
                               Id = x.Id,
                               Location = x.Location,
                               LogSource = x.LogSource,
                               LogDateTime = x.LogDateTime.ToString("dd/MM/yyyy HH:mm:ss"),
                               Message = x.Message,
                               Exception = "<a href=\"#\" class=\"exception-viewer\" data-exception=\"" + WebUtility.HtmlEncode(x.Exception) + "\" onclick=\"ExceptionViewer(this)\">Exception</a>"
                           })
                           .ToListAsync();

                result.Result = entries;

                return result;
            }
        }
    }
}
