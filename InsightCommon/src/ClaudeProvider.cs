/*
 * Implements the provider interface for Claude by forwarding every call to one ClaudeApiClient,
 * either created here or passed in by the caller. Key, model and configuration state all live in
 * that client, so CurrentModel reads and writes go straight through to it. Tool replies are
 * converted with AiToolResponse.FromClaudeToolResponse. Dispose disposes the client, including one
 * supplied from outside.
 */
using System.Text.Json;

namespace InsightCommon.AI.Providers;

/// <summary>
/// Anthropic Claude APIプロバイダー。既存ClaudeApiClientをラップしてIAiProviderを実装。
/// </summary>
public sealed class ClaudeProvider : IAiProvider, IDisposable
{
    private readonly ClaudeApiClient _client;

    public ClaudeProvider()
    {
        _client = new ClaudeApiClient();
    }

    public ClaudeProvider(ClaudeApiClient client)
    {
        // An injected client is owned from here on: Dispose below disposes it, so the caller must
        // not keep using it afterwards.
        _client = client;
    }

    public AiProviderType ProviderType => AiProviderType.Claude;
    public bool IsConfigured => _client.IsConfigured;
    public string CurrentModel { get => _client.CurrentModel; set => _client.CurrentModel = value; }

    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.Claude);

    public void SetApiKey(string apiKey) => _client.SetApiKey(apiKey);

    public void SetModelByIndex(int index) => _client.SetModelByIndex(index);

    public Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
        => _client.SendMessageAsync(userMessage, systemPrompt, ct);

    public Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
        => _client.SendChatAsync(chatHistory, userMessage, systemPrompt, ct);

    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages,
        List<ToolDefinition> tools,
        string? systemPrompt = null,
        string? toolChoice = null,
        CancellationToken ct = default)
    {
        var claudeResponse = await _client.SendMessageWithToolsAsync(messages, tools, systemPrompt, toolChoice, ct);
        return AiToolResponse.FromClaudeToolResponse(claudeResponse);
    }

    public decimal CalculateCost(int inputTokens, int outputTokens)
    {
        // A model known to the registry is priced by its entry; any other model id falls back to
        // the client's own static price table.
        var entry = AiModelRegistry.GetModel(_client.CurrentModel);
        if (entry != null)
            return entry.CalculateCost(inputTokens, outputTokens);
        return ClaudeApiClient.CalculateCost(inputTokens, outputTokens, _client.CurrentModel);
    }

    public void Dispose() => _client.Dispose();
}
