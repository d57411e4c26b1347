/*
 * Five notification categories: Info, Success, Warning, Error and Reminder.
 */
namespace Selrilix.Core.Models;

public enum NotificationType
{
    Info,
    Success,
    Warning,
    Error,
    Reminder
}
