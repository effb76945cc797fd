/*
 * Calls the Gemini generateContent REST endpoint and returns either plain text or a tool-call
 * response. Each public send method first checks that a key is set, then builds a "contents" list.
 * It passes that list to SendGenerateContentAsync, which adds the system instruction, tools and
 * output limit, posts the request and returns the raw body or throws HttpRequestException.
 * ExtractText or ParseToolResponse then reads the first candidate. For tool use,
 * ConvertAllMessagesToGemini first rewrites Anthropic-style dictionaries into Gemini parts. The
 * key and current model are per-instance state, while the HttpClient is shared by all instances.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace InsightCommon.AI.Providers;

/// <summary>
/// Google Gemini API プロバイダー（generateContent 形式）
/// </summary>
public sealed class GeminiProvider : IAiProvider
{
    /// <summary>
    /// Shared by every instance. When its 3-minute timeout fires, the result is a
    /// TaskCanceledException, which SendGenerateContentAsync turns into an HttpRequestException as
    /// long as the caller's token was not cancelled.
    /// </summary>
    private static readonly HttpClient SharedHttpClient = new()
    {
        Timeout = TimeSpan.FromMinutes(3)
    };

    private string? _apiKey;
    /// <summary>
    /// Read once when the type is initialized, so a later change to the variable has no effect in a
    /// running process.
    /// </summary>
    private static readonly string BaseUrl = Environment.GetEnvironmentVariable("GEMINI_BASE_URL") ?? "https://generativelanguage.googleapis.com/v1beta";

    public AiProviderType ProviderType => AiProviderType.Gemini;
    /// <summary>
    /// Only checks that a key string is present; the key itself is first tested when a request is
    /// sent.
    /// </summary>
    public bool IsConfigured => !string.IsNullOrEmpty(_apiKey);
    public string CurrentModel { get; set; } = "gemini-2.5-flash";
    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.Gemini);

    public void SetApiKey(string apiKey) => _apiKey = apiKey;
    public void SetModelByIndex(int index)
    {
        // An out-of-range index is ignored and the current model is kept.
        if (index >= 0 && index < AvailableModels.Count)
            CurrentModel = AvailableModels[index].Id;
    }

    public async Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        EnsureConfigured();
        var contents = new List<object>
        {
            new { role = "user", parts = new object[] { new { text = userMessage } } }
        };
        // The system prompt goes to systemInstruction, not into contents; with no tools, the
        // request carries no tools field.
        return ExtractText(await SendGenerateContentAsync(contents, systemPrompt, null, ct));
    }

    public async Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        EnsureConfigured();
        var contents = new List<object>();
        foreach (var msg in chatHistory)
        {
            // Every role other than User and System is sent as "model".
            if (msg.Role == AiMessageRole.System) continue; // systemはsystemInstructionに使用
            contents.Add(new
            {
                role = msg.Role == AiMessageRole.User ? "user" : "model",
                parts = new object[] { new { text = msg.Content } }
            });
        }
        // 今回のユーザーメッセージを末尾に追加
        contents.Add(new
        {
            role = "user",
            parts = new object[] { new { text = userMessage } }
        });

        return ExtractText(await SendGenerateContentAsync(contents, systemPrompt, null, ct));
    }

    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages,
        List<ToolDefinition> tools,
        string? systemPrompt = null,
        string? toolChoice = null,
        CancellationToken ct = default)
    {
        EnsureConfigured();
        var contents = ConvertAllMessagesToGemini(messages);
        // All tools go into a single tools entry as function declarations, with InputSchema passed
        // through unchanged as parameters. An empty list leaves the value null, so the body
        // carries no tools field.
        var geminiTools = tools.Count > 0
            ? new object[]
            {
                new
                {
                    functionDeclarations = tools.Select(t => new
                    {
                        name = t.Name,
                        description = t.Description,
                        parameters = t.InputSchema
                    }).ToArray()
                }
            }
            : null;
        var responseBody = await SendGenerateContentAsync(contents, systemPrompt, geminiTools, ct);
        return ParseToolResponse(responseBody);
    }

    public decimal CalculateCost(int inputTokens, int outputTokens)
    {
        var entry = AiModelRegistry.GetModel(CurrentModel);
        // A model missing from the registry costs zero rather than throwing.
        return entry?.CalculateCost(inputTokens, outputTokens) ?? 0m;
    }

    private static List<object> ConvertAllMessagesToGemini(List<object> messages)
    {
        // まず tool_use の id → name マッピングを構築
        var idToName = new Dictionary<string, string>();
        // First pass: collect tool_use id-to-name pairs over all messages, because a Gemini
        // functionResponse needs the function name while a tool_result only carries tool_use_id.
        // Example: tool_use {id "t1", name "search"} and a later tool_result {tool_use_id "t1"}
        // give a functionResponse named "search".
        foreach (var msg in messages)
        {
            // Only Dictionary messages whose content is an enumerable of objects are scanned.
            // String content is IEnumerable<char>, which does not match, so it is skipped.
            if (msg is Dictionary<string, object> dict &&
                dict.TryGetValue("content", out var contentObj) &&
                contentObj is IEnumerable<object> contentList)
            {
                foreach (var item in contentList)
                {
                    if (item is not IDictionary<string, object> obj) continue;
                    if (obj.TryGetValue("type", out var tObj) && tObj as string == "tool_use")
                    {
                        var id = obj.TryGetValue("id", out var idO) ? idO?.ToString() : null;
                        var name = obj.TryGetValue("name", out var nO) ? nO?.ToString() : null;
                        // If an id repeats, the last name seen wins.
                        if (id != null && name != null) idToName[id] = name;
                    }
                }
            }
        }

        var result = new List<object>();
        foreach (var msg in messages)
        {
            // Anything that is not a Dictionary<string, object>, such as an anonymous object, is
            // passed through to be serialized as it is.
            if (msg is not Dictionary<string, object> dict)
            {
                // 辞書以外はそのまま保持
                result.Add(msg);
                continue;
            }

            var role = dict.TryGetValue("role", out var roleObj) ? roleObj as string : null;
            // A missing or non-string role also leaves the message unchanged.
            if (role is null) { result.Add(msg); continue; }

            // Gemini 形式（parts あり）はそのまま保持
            if (dict.ContainsKey("parts"))
            {
                result.Add(msg);
                continue;
            }

            // Any role other than "assistant", including "system", is sent as "user".
            var geminiRole = role == "assistant" ? "model" : "user";

            // content が文字列なら単純テキスト
            if (dict.TryGetValue("content", out var rawContent))
            {
                if (rawContent is string textStr)
                {
                    result.Add(new Dictionary<string, object>
                    {
                        ["role"] = geminiRole,
                        ["parts"] = new List<object>
                        {
                            new Dictionary<string, object> { ["text"] = textStr }
                        }
                    });
                    continue;
                }

                // content が配列（Anthropic形式）→ Gemini parts に変換
                if (rawContent is IEnumerable<object> contentList)
                {
                    var parts = new List<object>();
                    foreach (var item in contentList)
                    {
                        // Blocks that are not dictionaries, or whose type is none of text,
                        // tool_use or tool_result, are dropped.
                        if (item is not IDictionary<string, object> itemObj) continue;

                        var itemType = itemObj.TryGetValue("type", out var tObj) ? tObj as string : null;
                        if (itemType == "text" &&
                            itemObj.TryGetValue("text", out var tO))
                        {
                            parts.Add(new Dictionary<string, object>
                            {
                                ["text"] = tO?.ToString() ?? ""
                            });
                        }
                        else if (itemType == "tool_use")
                        {
                            var fname = itemObj.TryGetValue("name", out var nO) ? nO?.ToString() : "";
                            var finput = itemObj.TryGetValue("input", out var iO) ? iO : null;
                            // Arguments are read only from a JsonElement input; input of any other
                            // type yields an empty args object.
                            var fargs = finput is JsonElement je
                                ? JsonSerializer.Deserialize<Dictionary<string, object>>(je.GetRawText()) 
                                    ?? new Dictionary<string, object>()
                                : new Dictionary<string, object>();
                            parts.Add(new Dictionary<string, object>
                            {
                                ["functionCall"] = new Dictionary<string, object>
                                {
                                    ["name"] = fname ?? "",
                                    ["args"] = fargs
                                }
                            });
                        }
                        else if (itemType == "tool_result")
                        {
                            // User ロール内の tool_result → functionResponse 部分に変換
                            // （Claude はユーザーロールに tool_result コンテンツブロックを含めるため）
                            var toolUseId = itemObj.TryGetValue("tool_use_id", out var idO) ? idO?.ToString() : "";
                            // A string or JSON element is sent as its text; other content, such as a
                            // list of content blocks, as serialized JSON.
                            var resultContent = itemObj.TryGetValue("content", out var rcO)
                                ? (rcO is null or string or JsonElement ? rcO?.ToString() : JsonSerializer.Serialize(rcO)) : "";
                            // An id with no matching tool_use falls back to the id itself as the
                            // function name, and a missing id falls back to an empty name.
                            var fnName = toolUseId != null && idToName.TryGetValue(toolUseId, out var n)
                                ? n : (toolUseId ?? "");
                            parts.Add(new Dictionary<string, object>
                            {
                                ["functionResponse"] = new Dictionary<string, object>
                                {
                                    ["name"] = fnName,
                                    ["response"] = new Dictionary<string, object>
                                    {
                                        ["result"] = resultContent ?? ""
                                    }
                                }
                            });
                        }
                    }

                    // If no block converted, the message is not dropped; it falls through and is
                    // kept in its original shape below.
                    if (parts.Count > 0)
                    {
                        result.Add(new Dictionary<string, object>
                        {
                            ["role"] = geminiRole,
                            ["parts"] = parts
                        });
                        continue;
                    }
                }
            }

            // Reached when content is missing, is neither a string nor a list, or yielded no
            // parts.
            result.Add(msg);
        }
        return result;
    }

    // ========================================
    // 共通ヘルパー（Private Methods）
    // ========================================

    private void EnsureConfigured()
    {
        // Same test as IsConfigured, run before any request is built, so a missing key fails
        // without a network call.
        if (string.IsNullOrEmpty(_apiKey))
            throw new InvalidOperationException("APIキーが設定されていません。設定画面からGemini APIキーを入力してください。");
    }

    /// <summary>
    /// Gemini generateContent API 呼び出し（生レスポンスボディを返す）。
    /// </summary>
    private async Task<string> SendGenerateContentAsync(object contents, string? systemPrompt, object? tools, CancellationToken ct)
    {
        var body = new Dictionary<string, object?> { ["contents"] = contents };
        if (!string.IsNullOrEmpty(systemPrompt))
            body["systemInstruction"] = new { parts = new object[] { new { text = systemPrompt } } };
        if (tools != null)
            body["tools"] = tools;

        // モデル固有の最大出力トークン数を生成設定に付与する（未設定時は8192にフォールバック）
        var maxOutput = AiModelRegistry.GetModel(CurrentModel)?.MaxOutputTokens ?? 0;
        // Example: a registry entry with MaxOutputTokens 65536 sends 65536, while an unknown
        // model, or an entry with 0, sends 8192.
        body["generationConfig"] = new { maxOutputTokens = maxOutput > 0 ? maxOutput : 8192 };

        var json = JsonSerializer.Serialize(body, JsonOptions.IgnoreNull);
        var content = new StringContent(json, Encoding.UTF8, "application/json");
        // The key travels as a query parameter, and the current model name is inserted into the
        // path, so changing CurrentModel changes the endpoint.
        var requestUrl = $"{BaseUrl}/models/{CurrentModel}:generateContent?key={_apiKey}";
        using var request = new HttpRequestMessage(HttpMethod.Post, requestUrl);
        request.Content = content;

        HttpResponseMessage response;
        try
        {
            response = await SharedHttpClient.SendAsync(request, ct);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            // Cancellation by the caller is not caught here and still surfaces as
            // TaskCanceledException.
            throw new HttpRequestException("Gemini API へのリクエストがタイムアウトしました。");
        }

        // The body is read before the status check so that an error reply can supply its own
        // message.
        var responseBody = await response.Content.ReadAsStringAsync(ct);

        if (!response.IsSuccessStatusCode)
        {
            // Used as the message when the error body is not JSON or has no error.message.
            var errorMsg = $"Gemini API エラー ({response.StatusCode})";
            try
            {
                using var errDoc = JsonDocument.Parse(responseBody);
                if (errDoc.RootElement.TryGetProperty("error", out var errObj) &&
                    errObj.TryGetProperty("message", out var msgObj))
                {
                    errorMsg = "Gemini API エラー: " + msgObj.GetString();
                }
            }
            catch { /* ignore parse errors */ }

            throw new HttpRequestException(errorMsg);
        }

        return responseBody;
    }

    private static string ExtractText(string responseBody)
    {
        try
        {
            using var doc = JsonDocument.Parse(responseBody);
            var candidates = doc.RootElement.GetProperty("candidates");
            // No candidates yields placeholder text rather than an exception.
            if (candidates.GetArrayLength() == 0) return "(空の応答)";

            var content = candidates[0].GetProperty("content");
            var parts = content.GetProperty("parts");
            var text = new StringBuilder();
            foreach (var part in parts.EnumerateArray())
            {
                // Parts without text, such as functionCall, are skipped, and several text parts
                // are joined with line breaks: parts "a" and "b" give "a", a newline, then "b".
                if (part.TryGetProperty("text", out var t))
                {
                    if (text.Length > 0) text.AppendLine();
                    text.Append(t.GetString());
                }
            }
            return text.Length > 0 ? text.ToString() : "(空の応答)";
        }
        catch (Exception ex)
        {
            // A reply without the expected shape, such as a blocked answer with no content, is
            // an error, not the model's text.
            throw new HttpRequestException($"(応答の解析に失敗しました): {ex.Message}", ex);
        }
    }

    private static AiToolResponse ParseToolResponse(string responseBody)
    {
        // Unlike ExtractText, errors are not wrapped; a missing candidates, content or parts field
        // throws as it is.
        using var doc = JsonDocument.Parse(responseBody);
        var root = doc.RootElement;
        var response = new AiToolResponse();

        // Token counts are set only when usageMetadata and its fields are present; otherwise they
        // keep their defaults.
        if (root.TryGetProperty("usageMetadata", out var usage))
        {
            if (usage.TryGetProperty("promptTokenCount", out var promptTokens))
                response.InputTokens = promptTokens.GetInt32();
            if (usage.TryGetProperty("candidatesTokenCount", out var candidatesTokens))
                response.OutputTokens = candidatesTokens.GetInt32();
        }

        var candidates = root.GetProperty("candidates");
        // With no candidates, the response has no content and StopReason is not set here.
        if (candidates.GetArrayLength() == 0) return response;

        var content = candidates[0].GetProperty("content");
        var parts = content.GetProperty("parts");
        bool hasToolUse = false;

        foreach (var part in parts.EnumerateArray())
        {
            if (part.TryGetProperty("text", out var textEl))
            {
                response.Content.Add(new ContentBlock
                {
                    Type = "text",
                    Text = textEl.GetString()
                });
            }
            else if (part.TryGetProperty("functionCall", out var fc))
            {
                hasToolUse = true;
                // Clone lets args outlive the disposed document; a missing args field becomes an
                // empty object.
                var args = fc.TryGetProperty("args", out var argsEl)
                    ? argsEl.Clone()
                    : JsonDocument.Parse("{}").RootElement;

                response.Content.Add(new ContentBlock
                {
                    Type = "tool_use",
                    Id = Guid.NewGuid().ToString("N")[..8],
                    Name = fc.GetProperty("name").GetString(),
                    Input = args
                });
            }
        }

        // Any functionCall part makes the stop reason "tool_use", even when text parts are present
        // too.
        response.StopReason = hasToolUse ? "tool_use" : "end_turn";
        return response;
    }
}
