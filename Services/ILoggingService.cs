using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    /// <summary>
    /// Audit and log writes are synchronous and return void, so callers cannot await them or
    /// observe failures. Only the audit query returns a paginated response. CreateLog defaults its
    /// source to WsmService when none is given.
    /// </summary>
    public interface ILoggingService
    {
        /// <summary>
        /// Create Audit entry
        /// </summary>
        /// <param name="message"></param>
        /// <param name="workSpace"></param>
        /// <param name="username"></param>
        void CreateAudit(string eventName, string message, string workSpace, string username, string location = null, string method = null);

        /// <summary>
        /// Create an audit object from Log
        /// </summary>
        /// <param name="auditEvent"></param>
        void CreateAudit(WsmLog auditEvent);

        /// <summary>
        /// Create a Log
        /// </summary>
        /// <param name="message"></param>
        /// <param name="file"></param>
        /// <param name="function"></param>
        /// <param name="severity"></param>
        /// <param name="exception"></param>
        void CreateLog(string message, string file, string function, LoggingSeverity severity, Exception exception = null, LogSource logSource = LogSource.WsmService);

        /// <summary>
        /// Get Audit entries
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        WsmPaginatedResponse<AuditLogDto> GetFilteredOrderedAuditList(WorkspaceDataRequest request);
    }
}
