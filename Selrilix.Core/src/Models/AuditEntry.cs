/*
 * An immutable log record. UserId is null when it is left out.
 */
namespace Selrilix.Core.Models;

public record AuditEntry(
    DateTime Timestamp,
    string Source,
    string Action,
    string Detail,
    string? UserId = null
);
