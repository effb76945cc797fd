using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace InsightCommon.AI;

/// <summary>
/// Anthropic Messages API クライアント（POST {base}/v1/messages）。
/// キーは ANTHROPIC_API_KEY、接続先は ANTHROPIC_BASE_URL（未設定時は Anthropic の公開アドレス）から読む。
/// </summary>
public sealed class ClaudeApiClient : IDisposable
{
    private const string DefaultBaseUrl = "https://api.anthropic.com";
    private const string ApiVersion = "2023-06-01";

    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(3) };
    private readonly string _baseUrl;
    private string? _apiKey;

    public ClaudeApiClient()
    {
        _apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY");
        var baseUrl = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
        // A trailing slash in ANTHROPIC_BASE_URL is removed, so appending "/v1/messages" never
        // produces a double slash.
        _baseUrl = (string.IsNullOrWhiteSpace(baseUrl) ? DefaultBaseUrl : baseUrl).TrimEnd('/');
    }

    /// <summary>
    /// Only the key is checked. A custom base URL without a key still reports false.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);
    public string CurrentModel { get; set; } = "claude-sonnet-4-6";

    public void SetApiKey(string apiKey) => _apiKey = apiKey;

    public void SetModelByIndex(int index)
    {
        var models = AiModelRegistry.GetModelEntries(AiProviderType.Claude);
        // An out-of-range index is ignored and CurrentModel keeps its value.
        if (index >= 0 && index < models.Count)
            CurrentModel = models[index].Id;
    }

    public async Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        var messages = new List<object> { new { role = "user", content = userMessage } };
        return TextOf(await PostAsync(messages, systemPrompt, null, null, ct));
    }

    /// <summary>System entries of the history are left out; the system prompt is sent on its own.</summary>
    public async Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        var messages = chatHistory
            .Where(m => m.Role != AiMessageRole.System)
            .Select(m => (object)new { role = m.Role == AiMessageRole.User ? "user" : "assistant", content = m.Content })
            .Append(new { role = "user", content = userMessage })
            .ToList();
        return TextOf(await PostAsync(messages, systemPrompt, null, null, ct));
    }

    /// <summary>
    /// toolChoice: null lets the model decide; "auto", "any" or "none" are sent as that type; any
    /// other value names the tool that must be called.
    /// </summary>
    public Task<ClaudeToolResponse> SendMessageWithToolsAsync(List<object> messages, List<ToolDefinition> tools,
        string? systemPrompt = null, string? toolChoice = null, CancellationToken ct = default)
    {
        // An empty string is treated like null, so no tool_choice is sent.
        object? choice = toolChoice switch
        {
            null or "" => null,
            "auto" or "any" or "none" => new { type = toolChoice },
            _ => new { type = "tool", name = toolChoice }
        };
        return PostAsync(messages, systemPrompt, tools, choice, ct);
    }

    /// <summary>Own price table (USD per million tokens) by model family, for ids the registry lacks.</summary>
    public static decimal CalculateCost(int inputTokens, int outputTokens, string model)
    {
        var (input, output) = model.Contains("opus", StringComparison.OrdinalIgnoreCase) ? (15m, 75m)
            : model.Contains("haiku", StringComparison.OrdinalIgnoreCase) ? (0.80m, 4m)
            : (3m, 15m);
        // Example: 1,000 input and 500 output tokens on a sonnet id cost (1,000×3 + 500×15) /
        // 1,000,000 = 0.0105 USD. Opus is tested before haiku, and an id matching neither gets the
        // sonnet-family rates.
        return (inputTokens * input + outputTokens * output) / 1_000_000m;
    }

    private async Task<ClaudeToolResponse> PostAsync(List<object> messages, string? systemPrompt,
        List<ToolDefinition>? tools, object? toolChoice, CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["model"] = CurrentModel,
            ["max_tokens"] = AiModelRegistry.GetModel(CurrentModel)?.MaxOutputTokens ?? 8192,
            ["system"] = string.IsNullOrEmpty(systemPrompt) ? null : systemPrompt,
            ["messages"] = messages,
            ["tools"] = tools is { Count: > 0 } ? tools : null,
            ["tool_choice"] = tools is { Count: > 0 } ? toolChoice : null
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/messages")
        {
            Content = new StringContent(JsonSerializer.Serialize(body.Where(p => p.Value != null).ToDictionary(), JsonOptions.IgnoreNull), Encoding.UTF8, "application/json")
        };
        // Without a key the request is still sent without the header, and the API's own error is
        // reported.
        if (!string.IsNullOrEmpty(_apiKey)) request.Headers.Add("x-api-key", _apiKey);
        request.Headers.Add("anthropic-version", ApiVersion);

        using var response = await _http.SendAsync(request, ct);
        // The body is read before the status check so that a failure can quote the API's error
        // text.
        var responseBody = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
        {
            var errorMsg = $"Claude API エラー ({(int)response.StatusCode})";
            try
            {
                using var errDoc = JsonDocument.Parse(responseBody);
                if (errDoc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var msg))
                    errorMsg += ": " + msg.GetString();
            }
            catch (JsonException) { }
            // If the error body is not JSON or has no error.message, the message holds only the
            // numeric status.
            throw new HttpRequestException(errorMsg);
        }
        // A body that deserializes to null gives an empty response, whose text is then empty.
        return JsonSerializer.Deserialize<ClaudeToolResponse>(responseBody) ?? new ClaudeToolResponse();
    }

    /// <summary>
    /// Text blocks are joined with "\n" and tool_use blocks are ignored. A reply with no text gives
    /// "".
    /// </summary>
    private static string TextOf(ClaudeToolResponse response)
        => string.Join("\n", response.Content.Where(b => b.Type == "text").Select(b => b.Text));

    public void Dispose() => _http.Dispose();
}
