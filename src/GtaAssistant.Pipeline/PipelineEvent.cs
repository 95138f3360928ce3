using System.Text.Json;
using System.Text.Json.Serialization;

namespace GtaAssistant.Pipeline;

/// <summary>
/// Progress report with a stable JSON schema.
/// </summary>
public sealed record PipelineEvent(
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("done")] int Done = 0,
    [property: JsonPropertyName("total")] int Total = 0);
