namespace InsightCommon.AI;

public enum AiProviderType
{
    Claude,
    Gemini,
    Cli
}

/// <summary>
/// One AI back end (Claude API, Gemini API or the Claude Code CLI) behind a common surface.
/// </summary>
public interface IAiProvider
{
    AiProviderType ProviderType { get; }
    bool IsConfigured { get; }
    string CurrentModel { get; set; }
    IReadOnlyList<AiModelEntry> AvailableModels { get; }

    void SetApiKey(string apiKey);
    void SetModelByIndex(int index);

    Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default);
    Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default);

    /// <summary>
    /// messages are Anthropic-shaped ({role, content}); the reply is provider-neutral.
    /// </summary>
    Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages,
        List<ToolDefinition> tools,
        string? systemPrompt = null,
        string? toolChoice = null,
        CancellationToken ct = default);

    decimal CalculateCost(int inputTokens, int outputTokens);
}

public enum AiMessageRole
{
    User,
    Assistant,
    System
}

public sealed class AiMessage
{
    public AiMessageRole Role { get; set; }
    public string Content { get; set; } = "";
}
