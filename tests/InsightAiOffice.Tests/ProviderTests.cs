using System.Text.Json;
using InsightCommon.AI;
using InsightCommon.AI.Providers;

namespace InsightAiOffice.Tests;

/// <summary>
/// These tests talk to the local AI server and the stub CLI that TestEnvironment sets up. Expected
/// replies follow that server's echo format, "[model] You said: "text"".
/// </summary>
public class ProviderTests
{
    /// <summary>
    /// These tools are shared by every provider test. The city property in get_weather's schema is
    /// what the tool-use assertions read back.
    /// </summary>
    private static readonly List<ToolDefinition> Tools =
    [
        new() { Name = "get_weather", Description = "Weather of a city", InputSchema = new { type = "object", properties = new { city = new { type = "string" } } } },
        new() { Name = "get_time", Description = "Local time", InputSchema = new { type = "object" } }
    ];

    /// <summary>
    /// Builds a chat history from role/text pairs. Roles pass through as given, System included.
    /// </summary>
    private static List<AiMessage> History(params (AiMessageRole Role, string Text)[] items)
        => items.Select(i => new AiMessage { Role = i.Role, Content = i.Text }).ToList();

    [Fact]
    public async Task Claude_MessageChatToolRoundAndCost()
    {
        using var claude = new ClaudeProvider();
        Assert.True(claude.IsConfigured);

        Assert.Equal("[claude-sonnet-4-6] You said: \"hello\" (system: be brief) (1 messages)", await claude.SendMessageAsync("hello", "be brief"));
        // The System entry is not sent, so hi, hello and next count as 3 messages.
        Assert.Equal("[claude-sonnet-4-6] You said: \"next\" (3 messages)", await claude.SendChatAsync(
            History((AiMessageRole.User, "hi"), (AiMessageRole.System, "ignored"), (AiMessageRole.Assistant, "hello")), "next"));

        var messages = new List<object> { new { role = "user", content = "Tokyo" } };
        // toolChoice forces get_weather, so the reply must stop for tool use with exactly one
        // content block.
        var call = await claude.SendWithToolsAsync(messages, Tools, toolChoice: "get_weather");
        Assert.Equal("tool_use", call.StopReason);
        var use = Assert.Single(call.Content);
        Assert.Equal("get_weather", use.Name);
        Assert.Equal("Tokyo", use.Input!.Value.GetProperty("city").GetString());
        Assert.True(call.InputTokens > 0 && call.OutputTokens > 0);

        // The assistant turn is replayed exactly as returned. The tool_result must cite use.Id so
        // the server can pair it with the call.
        messages.Add(new { role = "assistant", content = call.Content });
        messages.Add(new { role = "user", content = new object[] { new { type = "tool_result", tool_use_id = use.Id, content = "sunny" } } });
        var answer = await claude.SendWithToolsAsync(messages, Tools);
        Assert.Equal("end_turn", answer.StopReason);
        Assert.Equal("[claude-sonnet-4-6] You said: \"sunny\" (3 messages)", answer.Content[0].Text);

        Assert.Equal(18m, claude.CalculateCost(1_000_000, 1_000_000));       // registry: $3 + $15
        claude.CurrentModel = "claude-3-opus-legacy";
        Assert.Equal(90m, claude.CalculateCost(1_000_000, 1_000_000));       // client table: $15 + $75
    }

    [Fact]
    public async Task Claude_ApiErrorsCarryTheApiMessage()
    {
        using var claude = new ClaudeProvider();
        // An empty key overrides ANTHROPIC_API_KEY from the environment. The server's 401 text
        // must appear unchanged after the status code.
        claude.SetApiKey("");
        var noKey = await Assert.ThrowsAsync<HttpRequestException>(() => claude.SendMessageAsync("hello"));
        Assert.Equal("Claude API エラー (401): x-api-key header is required", noKey.Message);
    }

    [Fact]
    public async Task Gemini_MessageChatToolRoundAndErrors()
    {
        var gemini = new GeminiProvider();
        // Without a key the provider refuses before any request, with InvalidOperationException
        // rather than an HTTP error.
        await Assert.ThrowsAsync<InvalidOperationException>(() => gemini.SendMessageAsync("hello"));
        gemini.SetApiKey("test-key");

        Assert.Equal("[gemini-2.5-flash] You said: \"hello\" (system: be brief) (1 messages)", await gemini.SendMessageAsync("hello", "be brief"));
        Assert.Equal("[gemini-2.5-flash] You said: \"next\" (3 messages)", await gemini.SendChatAsync(
            History((AiMessageRole.User, "hi"), (AiMessageRole.System, "skipped"), (AiMessageRole.Assistant, "hello")), "next"));

        var messages = new List<object> { new Dictionary<string, object> { ["role"] = "user", ["content"] = "Tokyo" } };
        // There is no toolChoice here, yet the server still answers with a call to get_weather.
        var call = await gemini.SendWithToolsAsync(messages, Tools);
        Assert.Equal("tool_use", call.StopReason);
        var use = Assert.Single(call.Content);
        Assert.Equal("get_weather", use.Name);
        Assert.Equal("Tokyo", use.Input!.Value.GetProperty("city").GetString());

        // The tool_use block repeats the call's id, name and input, and the tool_result uses the
        // same id.
        messages.Add(new Dictionary<string, object> { ["role"] = "assistant", ["content"] = new List<object> {
            new Dictionary<string, object> { ["type"] = "tool_use", ["id"] = use.Id!, ["name"] = use.Name!, ["input"] = use.Input! } } });
        messages.Add(new Dictionary<string, object> { ["role"] = "user", ["content"] = new List<object> {
            new Dictionary<string, object> { ["type"] = "tool_result", ["tool_use_id"] = use.Id!, ["content"] = "sunny" } } });
        var answer = await gemini.SendWithToolsAsync(messages, Tools);
        Assert.Equal("end_turn", answer.StopReason);
        // Only the prefix is pinned; the message count after the tool round is not asserted.
        Assert.StartsWith("[gemini-2.5-flash] You said: \"sunny\"", answer.Content[0].Text);
        Assert.Equal(2.8m, gemini.CalculateCost(1_000_000, 1_000_000));

        gemini.CurrentModel = "palm-2";
        // For an unknown model, the error carries the API's text without a status code.
        var error = await Assert.ThrowsAsync<HttpRequestException>(() => gemini.SendMessageAsync("hello"));
        Assert.Equal("Gemini API エラー: models/palm-2 is not found for API version v1beta, or is not supported for generateContent.", error.Message);
    }

    [Fact]
    public async Task Cli_MessageChatToolsAsTextAndModelAlias()
    {
        var cli = new CliProvider();
        Assert.True(cli.IsConfigured);

        Assert.Equal("[sonnet] You said: \"hello\" (system: be brief) (0 labelled turns)", await cli.SendMessageAsync("hello", "be brief"));
        // A full model id is reduced to the short alias "opus" for the CLI.
        cli.CurrentModel = "claude-opus-4-6";
        // The CLI labels turns in its prompt text. Two history turns plus the new one make 3,
        // while a single message makes 0.
        Assert.Equal("[opus] You said: \"next\" (3 labelled turns)", await cli.SendChatAsync(
            History((AiMessageRole.User, "hi"), (AiMessageRole.Assistant, "hello")), "next"));

        // Tools are not offered to the CLI, so the call ends with end_turn and one text block.
        var tools = await cli.SendWithToolsAsync([new { role = "user", content = "list files" }], Tools);
        Assert.Equal("end_turn", tools.StopReason);
        Assert.Equal("[opus] You said: \"list files\" (1 labelled turns)", Assert.Single(tools.Content).Text);

        // An empty prompt makes the CLI exit with code 1. The error keeps both the exit code and
        // the CLI's own message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => cli.SendMessageAsync(""));
        Assert.Contains("exit 1", error.Message);
        Assert.Contains("Input must be provided", error.Message);
    }

    [Fact]
    public void Config_SavedThenLoaded_AndRegistryLookups()
    {
        // A fresh settings folder yields Claude as the default provider.
        Assert.Equal(AiProviderType.Claude, AiProviderConfig.Load("CFGT").ProviderType);
        var config = AiProviderConfig.Load("CFGT");
        config.Provider = "cli";
        config.Save("CFGT");
        Assert.Equal(AiProviderType.Cli, AiProviderConfig.Load("CFGT").ProviderType);

        Assert.Equal(65_536, AiModelRegistry.GetModel("gemini-2.5-flash")!.MaxOutputTokens);
        Assert.Null(AiModelRegistry.GetModel("gpt-4"));
        Assert.All(AiModelRegistry.GetModelEntries(AiProviderType.Claude), m => Assert.StartsWith("claude-", m.Id));
    }
}
