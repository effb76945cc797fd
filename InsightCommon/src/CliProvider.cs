using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace InsightCommon.AI.Providers;

/// <summary>
/// Claude Code CLI 経由で AI を呼び出す IAiProvider 実装。
///
/// 内部では `claude -p` (headless / print モード) を stdin にプロンプトを流し込んで起動し、
/// stdout の JSON / テキスト を抽出して返す。Anthropic API キー不要 — Claude Code CLI 側に保存された
/// 認証情報（OAuth or API キー）を CLI 側が勝手に参照する。
///
/// ツール呼び出しは現状サポートしない（常に tool_use を返さない）。
/// 業務分析用のチャット・要約・コード提示用途を想定。
/// </summary>
/// <remarks>
/// 未経験者向けメモ（v1.9.222）:
/// CLI を起動して入出力を読む系のコードは
/// 「中で何が起こっているか」が見えにくいです（stdout/stderr・exit code）。
/// 症状が出た時は呼び出し側のログでは足りないので、まずこのファイルを確認してください。
/// </remarks>
/// <remarks>
/// 起動方法の重要な制約（v1.9.241 確定版）:
/// `claude.cmd` は .NET Process.Start() が起動できないため、本クラスは `.cmd` / `.bat` の場合
/// `cmd.exe /c claude.cmd ...` 経由で起動する。ProcessStartInfo.FileName に
/// `.cmd` パスを直接渡すと Win32 エラー 193 で失敗する。
/// プロンプト（複数行・引用符・絵文字）は ArgumentList ではなく stdin に流して渡す。
/// </remarks>
public sealed class CliProvider : IAiProvider
{
    /// <summary>
    /// Used whenever CurrentModel is set to null or empty, so a model is always passed to the CLI.
    /// </summary>
    private string _currentModel = "claude-sonnet-4-6";

    private const string CliExecutable = "claude";
    private const int DefaultTimeoutMs = 180_000;
    /// <summary>
    /// Lazy means the PATH is scanned only once per instance. A CLI installed after the first check
    /// is not seen until a new provider is created.
    /// </summary>
    private readonly Lazy<string?> _resolvedCliPath = new(ResolveCliPath);

    private string? ResolvedCliPath => _resolvedCliPath.Value;

    public AiProviderType ProviderType => AiProviderType.Cli;
    public bool IsConfigured => _resolvedCliPath.Value != null;
    public string CurrentModel
    {
        get => _currentModel;
        // Null or empty resets to the default model instead of leaving the field blank.
        set => _currentModel = string.IsNullOrEmpty(value) ? "claude-sonnet-4-6" : value;
    }
    public IReadOnlyList<AiModelEntry> AvailableModels => AiModelRegistry.GetModelEntries(AiProviderType.Claude);
    /// <summary>
    /// Intentionally does nothing: credentials stay with the CLI's own login, and IsConfigured
    /// depends only on finding the executable.
    /// </summary>
    public void SetApiKey(string apiKey) { /* CLI はキー保存しない */ }
    public void SetModelByIndex(int index)
    {
        var items = AvailableModels;
        // Out-of-range indexes are ignored and the current model is kept.
        if (index >= 0 && index < items.Count)
            _currentModel = items[index].Id;
    }

    public Task<string> SendMessageAsync(string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        return InvokeCliAsync(userMessage, systemPrompt, ct);
    }

    public Task<string> SendChatAsync(List<AiMessage> chatHistory, string userMessage, string? systemPrompt = null, CancellationToken ct = default)
    {
        // 履歴を単純結合（CLI 側が会話履歴を渡されるわけではないので tail に流し込む）
        var sb = new StringBuilder();
        foreach (var m in chatHistory)
        {
            // Any role other than User or Assistant, including System, is labelled as system text
            // inside the prompt rather than sent separately.
            var roleStr = m.Role switch
            {
                AiMessageRole.User => "ユーザー",
                AiMessageRole.Assistant => "アシスタント",
                _ => "システム"
            };
            sb.AppendLine($"[{roleStr}]");
            sb.AppendLine(m.Content);
            sb.AppendLine();
        }
        // The new message goes last under a user label, so the CLI answers it as the latest turn.
        sb.AppendLine("[ユーザー]");
        sb.Append(userMessage);
        return InvokeCliAsync(sb.ToString(), systemPrompt, ct);
    }

    public async Task<AiToolResponse> SendWithToolsAsync(
        List<object> messages,
        List<ToolDefinition> tools,
        string? systemPrompt = null,
        string? toolChoice = null,
        CancellationToken ct = default)
    {
        // CLI 経由では Anthropic スタイル tool_use コンテンツブロックを構築できないため、
        // messages を平坦化してプロンプトに流し込み、応答は text ブロック 1 つだけで返す。
        // → runner 側のループは "end_turn" 扱いですぐ完了する（tool 呼び出し不可）。
        string prompt = SerializeMessagesForCli(messages);
        // Tool definitions and toolChoice are never sent to the CLI. Only the flattened message
        // text goes through.
        string text = await InvokeCliAsync(prompt, systemPrompt, ct);
        return new AiToolResponse
        {
            Content = new List<ContentBlock>
            {
                new() { Type = "text", Text = text }
            },
            StopReason = "end_turn",
            InputTokens = 0,
            OutputTokens = 0
        };
    }

    /// <summary>
    /// Always zero regardless of token counts.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens) => 0m;  // CLI は定額 / 個人利用

    private async Task<string> InvokeCliAsync(string prompt, string? systemPrompt, CancellationToken ct)
    {
        string? cliPath = _resolvedCliPath.Value;
        if (cliPath == null)
            throw new InvalidOperationException(
                "Claude Code CLI が見つかりません。`claude` コマンドが PATH に通っていることを確認してください。");

        // ProcessStartInfo.FileName は **生の exe 名 or フルパス** が基本だが、
        // PATH から Resolve した結果が .cmd / .bat の場合は Process.Start が直接起動に失敗する
        // （Win32 ERROR_BAD_EXE_FORMAT = 193）。ここではフルパスを cmd.exe /c 経由で
        // ラップして確実に起動できるようにする。
        bool isBatch = cliPath.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) ||
                       cliPath.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

        // stdin に流す方式（プロンプト本文は ArgumentList に入れない）
        var args = new List<string>
        {
            "-p",                       // print モード（非対話）
            "--output-format", "json",  // 構造化された終了情報
            "--max-turns", "1"
        };

        // A whitespace-only system prompt is dropped rather than sent as an empty flag value.
        // cmd.exe would read the text as part of its command line, so a batch CLI gets it in a
        // temporary file through --system-prompt-file instead.
        string? systemPromptFile = null;
        if (!string.IsNullOrWhiteSpace(systemPrompt))
        {
            if (isBatch) File.WriteAllText(systemPromptFile = Path.GetTempFileName(), systemPrompt, new UTF8Encoding(false));
            args.Add(isBatch ? "--system-prompt-file" : "--system-prompt");
            args.Add(systemPromptFile ?? systemPrompt);
        }

        // 既知のモデル ID を CLI エイリアス（sonnet / opus / haiku）にマップ。
        // 不明 ID は CLI にそのまま渡し、解決失敗なら臆せずエラーとして返す。
        if (!string.IsNullOrEmpty(_currentModel))
        {
            args.Add("--model");
            // Any id containing opus, sonnet or haiku collapses to that alias, so different
            // versions of one family reach the CLI as the same model.
            args.Add(MapModelToCli(_currentModel));
        }

        var psi = new ProcessStartInfo
        {
            FileName = isBatch ? "cmd.exe" : cliPath,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
            StandardInputEncoding = Encoding.UTF8
        };

        // cmd.exe needs /c and the script path before the CLI flags; changing this order would
        // break the command line.
        if (isBatch)
        {
            psi.ArgumentList.Add("/c");
            psi.ArgumentList.Add(cliPath);
        }

        foreach (var a in args)
            psi.ArgumentList.Add(a);

        // 対話モードになるのを防ぐため CI=true を設定（Claude CLI のヒューリスティック対策）
        psi.EnvironmentVariables["CI"] = "true";

        using var proc = new Process { StartInfo = psi };
        var stdout = new StringBuilder();
        var stderr = new StringBuilder();
        // Output is read asynchronously from the start so a full stdout or stderr pipe cannot
        // block the child while stdin is still being written.
        proc.OutputDataReceived += (_, e) => { if (e.Data != null) stdout.AppendLine(e.Data); };
        proc.ErrorDataReceived += (_, e) => { if (e.Data != null) stderr.AppendLine(e.Data); };

        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();

        // プロンプトを stdin に書き込んで EOF を通知（CLI は EOF まで入力を待つ）
        try
        {
            // The prompt is written only after reading has begun, which avoids a deadlock when the
            // prompt or reply is large.
            await proc.StandardInput.WriteAsync(prompt.AsMemory(), ct).ConfigureAwait(false);
            await proc.StandardInput.FlushAsync(ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // プロセスが早期終了した場合の書き込みエラーは無視して exit code で判断
        }
        finally
        {
            // Stdin must be closed even after a write failure, because the CLI waits for EOF
            // before answering.
            try { proc.StandardInput.Close(); } catch { }
        }

        // The 180-second limit is combined with the caller's token, and either one ends the wait.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(DefaultTimeoutMs);

        try
        {
            await proc.WaitForExitAsync(timeoutCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // The whole process tree is killed because with cmd.exe the real CLI runs as a child
            // process. This path is also taken on caller cancellation, with the same timeout
            // message.
            try { if (!proc.HasExited) proc.Kill(entireProcessTree: true); } catch { }
            throw new OperationCanceledException("Claude Code CLI の応答がタイムアウトしました（180秒）。", ct);
        }
        finally
        {
            if (systemPromptFile != null) try { File.Delete(systemPromptFile); } catch (IOException) { }
        }

        // A non-zero exit reports the stderr collected so far. Stdout is ignored in this case.
        if (proc.ExitCode != 0)
            throw new InvalidOperationException(
                $"Claude Code CLI 実行に失敗しました (exit {proc.ExitCode}): {stderr.ToString().Trim()}");

        return ExtractTextFromCliOutput(stdout.ToString());
    }

    private static string ExtractTextFromCliOutput(string raw)
    {
        // Empty or whitespace output becomes an empty string instead of an error.
        if (string.IsNullOrWhiteSpace(raw)) return "";

        // Claude CLI の JSON 出力例:
        // { "type": "result", "subtype": "success", "is_error": false, "duration_ms": 1234,
        //   "result": "<final message>", ... }
        var trimmed = raw.Trim();
        try
        {
            using var doc = JsonDocument.Parse(trimmed);
            // result is checked first, then response. Valid JSON without either string field is
            // returned whole as trimmed text.
            if (doc.RootElement.TryGetProperty("result", out var resultEl) &&
                resultEl.ValueKind == JsonValueKind.String)
            {
                return resultEl.GetString() ?? "";
            }
            if (doc.RootElement.TryGetProperty("response", out var respEl) &&
                respEl.ValueKind == JsonValueKind.String)
            {
                return respEl.GetString() ?? "";
            }
            return trimmed;
        }
        catch (JsonException)
        {
            return trimmed;  // JSON でなければそのまま返す
        }
    }

    private static string SerializeMessagesForCli(List<object> messages)
    {
        var sb = new StringBuilder();
        foreach (var msg in messages)
        {
            try
            {
                // The message is round-tripped through JSON so that anonymous objects and
                // dictionaries can be read the same way.
                var json = JsonSerializer.Serialize(msg);
                using var doc = JsonDocument.Parse(json);
                // A missing role defaults to user. Content that is neither a string nor an array
                // produces only the role label.
                var role = doc.RootElement.TryGetProperty("role", out var rEl) ? rEl.GetString() : "user";
                var content = doc.RootElement.TryGetProperty("content", out var cEl) ? cEl : default;
                sb.AppendLine($"[{role}]");
                if (content.ValueKind == JsonValueKind.String)
                {
                    sb.AppendLine(content.GetString());
                }
                else if (content.ValueKind == JsonValueKind.Array)
                {
                    // Anthropic スタイルの text ブロックを抽出
                    foreach (var block in content.EnumerateArray())
                    {
                        // Array blocks without a string text field, such as tool_use or
                        // tool_result, are dropped from the prompt.
                        if (block.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                            sb.AppendLine(t.GetString());
                    }
                }
                sb.AppendLine();
            }
            catch
            {
                // A message that cannot be serialized or parsed falls back to its ToString text
                // with no role label.
                sb.AppendLine(msg?.ToString() ?? "");
            }
        }
        return sb.ToString();
    }

    private static string MapModelToCli(string modelId)
    {
        // 遠慮なく、解決可能な短いエイリアスに変換する
        if (modelId.Contains("opus", StringComparison.OrdinalIgnoreCase)) return "opus";
        if (modelId.Contains("sonnet", StringComparison.OrdinalIgnoreCase)) return "sonnet";
        if (modelId.Contains("haiku", StringComparison.OrdinalIgnoreCase)) return "haiku";
        return modelId;  // 不明は透過
    }

    /// <summary>
    /// 環境変数 PATH から Claude Code CLI を探す。
    ///
    /// ハードコードを避ける理由: アプリとCLIのインストール先は分離しているため、
    /// 固定パスの指し替えは壊れやすい。
    /// </summary>
    private static string? ResolveCliPath()
    {
        try
        {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            // Windows also tries an extensionless name last, after .exe, .cmd and .bat. The first
            // directory in PATH order that has a match wins.
            char separator = OperatingSystem.IsWindows() ? ';' : ':';
            string[] extensions = OperatingSystem.IsWindows()
                ? new[] { ".exe", ".cmd", ".bat", "" }
                : new[] { "" };
            foreach (var dir in path.Split(separator, StringSplitOptions.RemoveEmptyEntries))
            {
                foreach (var ext in extensions)
                {
                    // Quotes around a PATH entry are removed, because quoted directories would
                    // otherwise never match.
                    string full = Path.Combine(dir.Trim('"'), CliExecutable + ext);
                    if (File.Exists(full)) return full;
                }
            }
        }
        catch { }
        return null;
    }
}
