/*
 * Holds one scheduled job as a JSON-serializable record: what triggers it, which action it runs
 * with what payload, and its run timestamps. Properties map to snake_case JSON keys, so changing a
 * JsonPropertyName breaks round-tripping existing JSON.
 */
using System.Text.Json.Serialization;

namespace Selrilix.Core.Models;

public class ScheduledTask
{
    /// <summary>
    /// The default id is the first 12 hex characters of a new GUID's 32-character "N" form, so ids
    /// are short but not guaranteed unique.
    /// </summary>
    [JsonPropertyName("id")]
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    [JsonPropertyName("description")]
    public string Description { get; set; } = string.Empty;

    [JsonPropertyName("trigger_type")]
    public TriggerType TriggerType { get; set; }

    [JsonPropertyName("cron_expression")]
    public string? CronExpression { get; set; }

    [JsonPropertyName("delay_ms")]
    public long? DelayMs { get; set; }

    [JsonPropertyName("fire_at")]
    public DateTimeOffset? FireAt { get; set; }

    [JsonPropertyName("action_type")]
    public ScheduledActionType ActionType { get; set; }

    [JsonPropertyName("action_payload")]
    public string ActionPayload { get; set; } = string.Empty;

    [JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; set; } = true;

    [JsonPropertyName("created_at")]
    public DateTimeOffset CreatedAt { get; set; } = DateTimeOffset.UtcNow;

    [JsonPropertyName("created_by")]
    public string CreatedBy { get; set; } = "ai";

    [JsonPropertyName("last_run")]
    public DateTimeOffset? LastRun { get; set; }

    [JsonPropertyName("next_run")]
    public DateTimeOffset? NextRun { get; set; }
}
