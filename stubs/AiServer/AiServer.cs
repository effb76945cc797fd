// Stand-in for the Anthropic Messages API (POST /v1/messages) and the Gemini generateContent API
// (POST /v1beta/models/{model}:generateContent), listening on loopback only. Replies are computed
// from the request: text that quotes the last user message, or, when tools are offered and the
// last message is not a tool result, a call of the requested (or first) tool. A system text that
// asks for JSON output ("JSON 配列で出力", "JSON 形式で出力", "JSON のみを出力") is answered with an empty
// JSON value of the kind its example opens with: [] where its first bracket is '[', {} where it
// is '{' (the stand-in reads no workbook, so the value holds nothing). A request it cannot
// read, or whose system, tools or tool_choice has the wrong type, gets a 400 in the API's own shape.
// Start: dotnet run --project stubs/AiServer -- 8765   (then ANTHROPIC_BASE_URL=http://127.0.0.1:8765,
// GEMINI_BASE_URL=http://127.0.0.1:8765/v1beta)
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace AiServer;

public static class AiServerHost
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        Start(port);
        Console.WriteLine($"AI stand-in listening on http://127.0.0.1:{port}/ (Ctrl+C to stop)");
        Thread.Sleep(Timeout.Infinite);
    }

    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { break; }
                _ = Task.Run(() => Handle(ctx));
            }
        });
        return listener;
    }

    private static void Handle(HttpListenerContext ctx)
    {
        string body;
        using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
        var path = ctx.Request.Url!.AbsolutePath;
        int status;
        JsonNode reply;
        try
        {
            (status, reply) = ctx.Request.HttpMethod != "POST" ? (404, Error("not_found", "Unknown route"))
                : path == "/v1/messages" ? Anthropic(ctx.Request.Headers["x-api-key"], JsonNode.Parse(body)!)
                : path.StartsWith("/v1beta/models/") && path.EndsWith(":generateContent")
                    ? Gemini(ctx.Request.QueryString["key"], path["/v1beta/models/".Length..^":generateContent".Length], JsonNode.Parse(body)!)
                : (404, Error("not_found", "Unknown route " + path));
        }
        catch (Exception ex)
        {
            // A body that is not JSON or lacks what is read gets an error reply in the API's own shape.
            var message = "The request body could not be read: " + ex.Message;
            (status, reply) = (400, path.StartsWith("/v1beta/") ? GeminiError(400, "INVALID_ARGUMENT", message) : Error("invalid_request_error", message));
        }
        var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json";
        ctx.Response.OutputStream.Write(bytes);
        ctx.Response.Close();
    }

    private static JsonObject Error(string type, string message)
        => new() { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } };

    private static JsonObject GeminiError(int code, string status, string message)
        => new() { ["error"] = new JsonObject { ["code"] = code, ["status"] = status, ["message"] = message } };

    /// <summary>The types the Messages API accepts for these members when they are present.</summary>
    private static readonly (string Member, string Expected, Func<JsonNode?, bool> Valid)[] MemberTypes =
    [
        ("system", "a string or a list of blocks", n => n is JsonArray || n?.GetValueKind() == System.Text.Json.JsonValueKind.String),
        ("tools", "a list", n => n is JsonArray),
        ("tool_choice", "an object", n => n is JsonObject)
    ];

    /// <summary>A rough count: one token per four characters.</summary>
    private static int Tokens(string text) => Math.Max(1, (text.Length + 3) / 4);

    /// <summary>
    /// The reply text both APIs give: the last user text quoted, with what came with it, or an empty
    /// JSON value where the system text asks for JSON.
    /// </summary>
    private static string Reply(string model, string? system, int messageCount, string lastText)
        => JsonOnlyReply(system) ?? $"[{model}] You said: \"{lastText}\"" + (string.IsNullOrEmpty(system) ? "" : $" (system: {system})") + $" ({messageCount} messages)";

    private static readonly string[] JsonRequests = ["JSON 配列で出力", "JSON 形式で出力", "JSON のみを出力"];

    /// <summary>An empty JSON value of the example's kind when the system text asks for JSON, else null.</summary>
    private static string? JsonOnlyReply(string? system)
    {
        if (system == null || !JsonRequests.Any(system.Contains)) return null;
        var bracket = system.IndexOfAny(['[', '{']);
        return bracket < 0 ? null : system[bracket] == '[' ? "[]" : "{}";
    }

    private static (int, JsonNode) Anthropic(string? apiKey, JsonNode request)
    {
        if (string.IsNullOrEmpty(apiKey))
            return (401, Error("authentication_error", "x-api-key header is required"));
        var model = (string?)request["model"] ?? "";
        if (!model.StartsWith("claude-"))
            return (404, Error("not_found_error", "model: " + model));
        foreach (var (member, expected, valid) in MemberTypes)
            if (request.AsObject().TryGetPropertyValue(member, out var value) && !valid(value))
                return (400, Error("invalid_request_error", $"{member}: Input should be {expected}"));
        var system = ContentText(request["system"]);
        var messages = request["messages"]!.AsArray();
        var last = messages[^1]!["content"]!;
        var blocks = last is JsonArray arr ? arr : new JsonArray(new JsonObject { ["type"] = "text", ["text"] = (string?)last });
        var toolResult = blocks.FirstOrDefault(b => (string?)b!["type"] == "tool_result");
        var lastText = toolResult != null ? ContentText(toolResult["content"])
            : string.Join(" ", blocks.Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"]));
        var tools = request["tools"] as JsonArray;

        JsonArray content;
        string stopReason;
        if (tools is { Count: > 0 } && toolResult == null)
        {
            var tool = ChosenTool(tools, (string?)request["tool_choice"]?["name"]);
            content = [new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N")[..12],
                ["name"] = tool["name"]!.DeepClone(), ["input"] = ToolInput(tool["input_schema"], lastText) }];
            stopReason = "tool_use";
        }
        else
        {
            content = [new JsonObject { ["type"] = "text", ["text"] = Reply(model, system, messages.Count, lastText) }];
            stopReason = "end_turn";
        }
        return (200, new JsonObject
        {
            ["id"] = "msg_" + Guid.NewGuid().ToString("N")[..12], ["type"] = "message", ["role"] = "assistant", ["model"] = model,
            ["content"] = content, ["stop_reason"] = stopReason,
            ["usage"] = new JsonObject { ["input_tokens"] = Tokens(request.ToJsonString()), ["output_tokens"] = Tokens(content.ToJsonString()) }
        });
    }

    private static (int, JsonNode) Gemini(string? key, string model, JsonNode request)
    {
        if (string.IsNullOrEmpty(key))
            return (400, GeminiError(400, "INVALID_ARGUMENT", "Method doesn't allow unregistered callers. Please use an API key."));
        if (!model.StartsWith("gemini-"))
            return (404, GeminiError(404, "NOT_FOUND", $"models/{model} is not found for API version v1beta, or is not supported for generateContent."));
        var contents = request["contents"]!.AsArray();
        var parts = contents[^1]!["parts"]!.AsArray();
        var system = (string?)request["systemInstruction"]?["parts"]?[0]?["text"];
        var functionResponse = parts.FirstOrDefault(p => p!["functionResponse"] != null)?["functionResponse"];
        var lastText = functionResponse != null ? ContentText(functionResponse["response"]?["result"])
            : string.Join(" ", parts.Where(p => p!["text"] != null).Select(p => (string?)p!["text"]));
        var declarations = request["tools"]?[0]?["functionDeclarations"] as JsonArray;

        JsonObject part;
        if (declarations is { Count: > 0 } && functionResponse == null)
        {
            var tool = declarations[0]!;
            part = new JsonObject { ["functionCall"] = new JsonObject { ["name"] = tool["name"]!.DeepClone(), ["args"] = ToolInput(tool["parameters"], lastText) } };
        }
        else
        {
            part = new JsonObject { ["text"] = Reply(model, system, contents.Count, lastText) };
        }
        return (200, new JsonObject
        {
            ["candidates"] = new JsonArray(new JsonObject { ["content"] = new JsonObject { ["role"] = "model", ["parts"] = new JsonArray(part) }, ["finishReason"] = "STOP" }),
            ["usageMetadata"] = new JsonObject { ["promptTokenCount"] = Tokens(request.ToJsonString()), ["candidatesTokenCount"] = Tokens(part.ToJsonString()) }
        });
    }

    private static JsonNode ChosenTool(JsonArray tools, string? name)
        => tools.FirstOrDefault(t => (string?)t!["name"] == name) ?? tools[0]!;

    /// <summary>Fills the schema's first property (or "input") with the user's text.</summary>
    private static JsonObject ToolInput(JsonNode? schema, string text)
    {
        var property = (schema?["properties"] as JsonObject)?.FirstOrDefault().Key ?? "input";
        return new JsonObject { [property] = text };
    }

    private static string ContentText(JsonNode? content) => content switch
    {
        JsonArray a => string.Join(" ", a.Select(b => (string?)b!["text"])),
        JsonValue v => v.ToString(),
        _ => ""
    };
}
