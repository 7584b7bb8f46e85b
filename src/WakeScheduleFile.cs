using System.Text.Json.Serialization;

namespace SignageWatchdog;

/// <summary>
/// Parsed shape of the wake-schedule file: a task name prefix and one task per configured daily wake time.
/// </summary>
internal sealed record WakeScheduleFile(
    [property: JsonPropertyName("taskNamePrefix")] string TaskNamePrefix,
    [property: JsonPropertyName("tasks")] List<WakeTaskRequest> Tasks);

/// <summary>
/// Name is appended to the file's prefix to form the task name. Time is "HH:mm" text, parsed only
/// when a task is built.
/// </summary>
internal sealed record WakeTaskRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("time")] string Time);
