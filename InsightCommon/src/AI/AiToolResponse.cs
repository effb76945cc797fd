using System.Text.Json;
using System.Text.Json.Serialization;

namespace InsightCommon.AI;

public static class JsonOptions
{
    /// <summary>Leaves null properties of objects out of request bodies; a dictionary's null entries are still written.</summary>
    public static readonly JsonSerializerOptions IgnoreNull = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
}

public sealed class ToolDefinition
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("description")] public string Description { get; set; } = "";
    /// <summary>A JSON schema object for the tool's input.</summary>
    [JsonPropertyName("input_schema")] public object InputSchema { get; set; } = new { type = "object" };
}

/// <summary>
/// A content block in Anthropic's shape ("text" or "tool_use"), so it can be sent back as an
/// assistant message as it is.
/// </summary>
public sealed class ContentBlock
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("text")] public string? Text { get; set; }
    [JsonPropertyName("id")] public string? Id { get; set; }
    [JsonPropertyName("name")] public string? Name { get; set; }
    [JsonPropertyName("input")] public JsonElement? Input { get; set; }
}

/// <summary>The body of an Anthropic Messages API reply.</summary>
public sealed class ClaudeToolResponse
{
    [JsonPropertyName("content")] public List<ContentBlock> Content { get; set; } = new();
    [JsonPropertyName("stop_reason")] public string? StopReason { get; set; }
    [JsonPropertyName("usage")] public ClaudeUsage Usage { get; set; } = new();
}

public sealed class ClaudeUsage
{
    [JsonPropertyName("input_tokens")] public int InputTokens { get; set; }
    [JsonPropertyName("output_tokens")] public int OutputTokens { get; set; }
}

/// <summary>A provider-neutral reply to a request that offered tools.</summary>
public sealed class AiToolResponse
{
    public List<ContentBlock> Content { get; set; } = new();
    public string StopReason { get; set; } = "";
    public int InputTokens { get; set; }
    public int OutputTokens { get; set; }

    public static AiToolResponse FromClaudeToolResponse(ClaudeToolResponse response) => new()
    {
        Content = response.Content,
        StopReason = response.StopReason ?? "",
        InputTokens = response.Usage.InputTokens,
        OutputTokens = response.Usage.OutputTokens
    };
}
