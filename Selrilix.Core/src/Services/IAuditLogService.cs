/*
 * Appends audit entries and reads back recent ones, 100 by default.
 */
using Selrilix.Core.Models;

namespace Selrilix.Core.Services;

public interface IAuditLogService
{
    Task LogAsync(AuditEntry entry);
    Task<List<AuditEntry>> GetRecentAsync(int count = 100);
}
