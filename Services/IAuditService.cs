/*
 * Declares audit writing, with an optional workspace, plus paged, filtered and ordered retrieval
 * of audit logs and error logs through the same request type.
 */
using Models;
using Models.Dto;
using Models.Filtering;
using Models.Pagination;

namespace Services
{
    public interface IAuditService
    {
        void AddAudit(string eventName, string message, string? workSpace, string username);
        Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedAuditLogList(AuditLogDataRequest request);
        Task<WsmPaginatedResponse<WsmLogDto>> GetFilteredOrderedErrorLogList(AuditLogDataRequest request);
    }
}
