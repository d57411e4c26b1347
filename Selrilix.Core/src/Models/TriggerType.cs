namespace Selrilix.Core.Models;

/// <summary>
/// Tells whether a scheduled task fires once or repeats.
/// </summary>
public enum TriggerType
{
    /// <summary>Fire once at the specified time, then disable</summary>
    OneShot,
    /// <summary>Fire repeatedly at the interval defined by CronExpression (minutes)</summary>
    Recurring
}
