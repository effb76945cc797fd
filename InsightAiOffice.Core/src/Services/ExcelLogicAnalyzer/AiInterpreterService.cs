/*
 * Turns an already built Excel logic report into prompts, sends them through a caller-supplied
 * delegate, and converts the replies into typed results. Each public method pairs a prompt builder
 * with a fixed Japanese system instruction that spells out the JSON shape expected back. The
 * builders share the Append helpers, which render parts of the report as markdown sections. JSON
 * replies pass through ExtractJson and are then deserialized with one shared options object. The
 * summary method returns the reply text as is, and the class keeps no per-call state, so the
 * methods can be called independently and in any order.
 */
using System.Text.Json;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// Excel ロジック解析結果を LLM に送信し、
/// ビジネスルール抽出・処理フロー生成・データモデル提案を行う。
/// </summary>
public class AiInterpreterService
{
    /// <summary>
    /// Takes the user prompt, an optional system instruction and a cancellation token, and returns
    /// the model's reply text; every public method calls it exactly once.
    /// </summary>
    private readonly Func<string, string?, CancellationToken, Task<string>> _sendMessage;

    public AiInterpreterService(Func<string, string?, CancellationToken, Task<string>> sendMessage)
    {
        _sendMessage = sendMessage;
    }

    /// <summary>
    /// 数式群からビジネスルールを抽出する
    /// </summary>
    public async Task<List<BusinessRule>> ExtractBusinessRulesAsync(ExcelLogicReport report, CancellationToken ct = default)
    {
        var prompt = BuildBusinessRulePrompt(report);
        // The JSON sample here sets the property names the parser expects; changing a key here
        // without changing BusinessRule would leave that field unset on deserialization.
        var system = "あなたは Excel ファイルに埋め込まれたビジネスロジックを解析するエキスパートです。\r\n" +
                     "与えられた Excel 構造データを分析し、ビジネスルールを JSON 配列で出力してください。\r\n" +
                     "各ルールは以下の形式です:\r\n" +
                     "[{\"id\":1,\"name\":\"ルール名\",\"condition\":\"条件\",\"action\":\"アクション\",\"sourceLocation\":\"元セル\",\"notes\":\"備考\"}]\r\n" +
                     "JSON のみを出力し、他のテキストは含めないでください。";

        var response = await _sendMessage(prompt, system, ct);
        // Parsing runs after the await, so a cancelled or failed send surfaces before any JSON
        // handling.
        return ParseBusinessRules(response);
    }

    /// <summary>
    /// 依存グラフから処理フローを生成する
    /// </summary>
    public async Task<ProcessFlow> GenerateProcessFlowAsync(ExcelLogicReport report, CancellationToken ct = default)
    {
        var prompt = BuildProcessFlowPrompt(report);
        // The allowed step types are listed as names, and the converter in JsonOpts reads them as
        // enum names; a value outside the enum makes deserialization throw.
        var system = "あなたは Excel のデータフローを処理フロー図に変換するエキスパートです。\r\n" +
                     "与えられた Excel 構造データから処理フローを分析し、以下の JSON 形式で出力してください:\r\n" +
                     "{\r\n" +
                     "  \"name\": \"フロー名\",\r\n" +
                     "  \"description\": \"概要\",\r\n" +
                     "  \"steps\": [{\"order\":1,\"action\":\"説明\",\"type\":\"Input|Transform|Decision|Output|Loop|Lookup|Aggregation\",\"inputs\":[\"入力\"],\"outputs\":[\"出力\"],\"sourceFormula\":\"元数式\",\"equivalentCode\":\"疑似コード\"}],\r\n" +
                     "  \"mermaidDiagram\": \"graph TD\\n  A[開始] --> B[処理]\\n  ...\"\r\n" +
                     "}\r\n" +
                     "JSON のみを出力してください。";

        var response = await _sendMessage(prompt, system, ct);
        return ParseProcessFlow(response);
    }

    /// <summary>
    /// 解析結果からデータモデル（テーブル設計）を提案する
    /// </summary>
    public async Task<DataModelProposal> ProposeDataModelAsync(ExcelLogicReport report, CancellationToken ct = default)
    {
        var prompt = BuildDataModelPrompt(report);
        // Complexity is requested as one of four names, which are read through the string enum
        // converter like the step types.
        var system = "あなたはExcelファイルからリレーショナルデータモデルを設計するエキスパートです。\r\n" +
                     "与えられた Excel 構造データから正規化されたテーブル設計を提案し、以下の JSON 形式で出力してください:\r\n" +
                     "{\r\n" +
                     "  \"tables\": [{\"name\":\"テーブル名\",\"sourceSheet\":\"元シート\",\"columns\":[{\"name\":\"列名\",\"sourceColumn\":\"A\",\"dataType\":\"string\",\"isNullable\":false,\"isComputed\":false,\"computeExpression\":\"\"}],\"primaryKeyColumns\":[\"id\"]}],\r\n" +
                     "  \"relationships\": [{\"fromTable\":\"\",\"fromColumn\":\"\",\"toTable\":\"\",\"toColumn\":\"\",\"relationType\":\"ManyToOne\"}],\r\n" +
                     "  \"erDiagram\": \"erDiagram\\n  TABLE1 ||--o{ TABLE2 : has\\n  ...\",\r\n" +
                     "  \"complexity\": \"Low|Medium|High|VeryHigh\",\r\n" +
                     "  \"migrationNotes\": \"移行に関する注記\"\r\n" +
                     "}\r\n" +
                     "JSON のみを出力してください。";

        var response = await _sendMessage(prompt, system, ct);
        return ParseDataModel(response);
    }

    /// <summary>
    /// Excel 解析結果のサマリ（日本語）を生成する
    /// </summary>
    public async Task<string> GenerateSummaryAsync(ExcelLogicReport report, CancellationToken ct = default)
    {
        var prompt = BuildSummaryPrompt(report);
        var system = "あなたは Excel ファイルの構造とロジックを分析するエキスパートです。\r\n" +
                     "与えられた解析結果を元に、日本語で以下を含む簡潔なサマリ（500文字以内）を作成してください:\r\n" +
                     "1. ファイルの目的と構成\r\n2. 主要なビジネスロジック\r\n3. 移行における注意点\r\n4. 推奨アーキテクチャ";

        // The reply is free text, so it is returned without ExtractJson or deserialization.
        return await _sendMessage(prompt, system, ct);
    }

    // ========== プロンプト生成 ==========

    private string BuildBusinessRulePrompt(ExcelLogicReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Excel ロジック解析データ");
        sb.AppendLine();

        // Rules are drawn from sheets, formulas and macros; dependency data is left out of this
        // prompt.
        AppendSheetSummary(sb, report);
        AppendFormulaSummary(sb, report);
        AppendMacroSummary(sb, report);

        sb.AppendLine();
        sb.AppendLine("上記データから、このExcelに埋め込まれたビジネスルールを全て抽出してください。");
        return sb.ToString();
    }

    private string BuildProcessFlowPrompt(ExcelLogicReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Excel ロジック解析データ");
        sb.AppendLine();

        // Dependencies come before formulas so the model sees entry points and terminals before
        // the formula list.
        AppendSheetSummary(sb, report);
        AppendDependencySummary(sb, report);
        AppendFormulaSummary(sb, report);

        sb.AppendLine();
        sb.AppendLine("上記データから、データの入力から最終出力までの処理フローを生成してください。");
        sb.AppendLine("Mermaid graph TD 形式のフロー図も含めてください。");
        return sb.ToString();
    }

    private string BuildDataModelPrompt(ExcelLogicReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("# Excel ロジック解析データ");
        sb.AppendLine();

        AppendSheetSummary(sb, report);
        AppendFormulaSummary(sb, report);
        // Named ranges are added only for the data model, where they can suggest table or column
        // names.
        AppendNamedRangeSummary(sb, report);

        sb.AppendLine();
        sb.AppendLine("上記データから、正規化されたリレーショナルデータモデルを提案してください。");
        sb.AppendLine("Source シートをベースにテーブルを設計し、Calc シートの数式はビューまたはアプリロジックに変換してください。");
        return sb.ToString();
    }

    private string BuildSummaryPrompt(ExcelLogicReport report)
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"# {report.FileName} 解析結果サマリ");
        sb.AppendLine();

        var s = report.Summary;
        // Each counter is printed as is; for example 5 sheets split 2/2/1/0 print as "シート数: 5
        // (Source:2, Calc:2, Input:1, Output:0)".
        sb.AppendLine($"- シート数: {s.TotalSheets} (Source:{s.SourceSheets}, Calc:{s.CalcSheets}, Input:{s.InputSheets}, Output:{s.OutputSheets})");
        sb.AppendLine($"- 数式: {s.TotalFormulas}個 (ユニークパターン:{s.UniquePatterns})");
        // When HasMacros is false, the procedure count is not printed at all.
        sb.AppendLine($"- マクロ: {(s.HasMacros ? $"あり ({s.MacroProcedureCount}プロシージャ)" : "なし")}");
        sb.AppendLine($"- 循環参照: {s.CircularRefCount}箇所");
        sb.AppendLine($"- 依存チェーン最大深度: {s.MaxDependencyDepth}");
        sb.AppendLine($"- 名前定義: {s.NamedRangeCount}");
        sb.AppendLine($"- 入力規則: {s.ValidationRuleCount}");
        sb.AppendLine();

        AppendFormulaSummary(sb, report);
        AppendMacroSummary(sb, report);
        return sb.ToString();
    }

    private void AppendSheetSummary(System.Text.StringBuilder sb, ExcelLogicReport report)
    {
        sb.AppendLine("## シート構成");
        foreach (var sc in report.SheetClassifications)
        {
            // F0 rounds the formula rate to a whole number, e.g. 37.6 prints as 38; a sheet with
            // no references ends with an empty list after the colon.
            sb.AppendLine($"- [{sc.Role}] {sc.SheetName}: {sc.RowCount}行×{sc.ColumnCount}列, 数式率{sc.FormulaRate:F0}%, 参照先:{string.Join(",", sc.ReferencesTo)}");
        }
    }

    private void AppendFormulaSummary(System.Text.StringBuilder sb, ExcelLogicReport report)
    {
        sb.AppendLine("## 数式カタログ（複雑度 Medium 以上）");
        // Only Medium or higher complexity entries are kept, and at most the first 30 in catalog
        // order, which keeps the prompt size bounded.
        foreach (var f in report.FormulaCatalog.Entries.Where(e => e.Complexity >= Models.ExcelAnalysis.ComplexityLevel.Medium).Take(30))
        {
            sb.AppendLine($"- {f.Location}: {f.RawFormula} [{f.Category}] (×{f.PatternCount})");
        }
        // The leading \n adds a blank line before the ranking, and only the first 10 TopFunctions
        // entries in their stored order are listed.
        sb.AppendLine($"\n関数使用ランキング: {string.Join(", ", report.FormulaCatalog.TopFunctions.Take(10).Select(f => $"{f.FunctionName}({f.Count})"))}");
    }

    private void AppendDependencySummary(System.Text.StringBuilder sb, ExcelLogicReport report)
    {
        var dg = report.DependencyGraph;
        sb.AppendLine("## 依存関係");
        sb.AppendLine($"- 入力起点: {string.Join(", ", dg.EntryPoints.Take(10))}");
        sb.AppendLine($"- 最終出力: {string.Join(", ", dg.Terminals.Take(10))}");
        sb.AppendLine($"- 最大深度: {dg.MaxDepth}");

        // The cross-sheet block is written only when such dependencies exist, and then capped at
        // 10 lines.
        if (dg.CrossSheetDependencies.Count > 0)
        {
            sb.AppendLine("- シート間依存:");
            foreach (var cd in dg.CrossSheetDependencies.Take(10))
                sb.AppendLine($"  {cd.SourceSheet} → {cd.TargetSheet} ({cd.ReferenceCount}参照)");
        }
    }

    private void AppendMacroSummary(System.Text.StringBuilder sb, ExcelLogicReport report)
    {
        // A workbook without macros adds no macro section at all rather than an empty heading.
        if (!report.MacroAnalysis.HasMacros) return;
        sb.AppendLine("## マクロ");
        foreach (var mod in report.MacroAnalysis.Modules)
        {
            sb.AppendLine($"- Module: {mod.ModuleName} ({mod.Type}, {mod.LineCount}行)");
            foreach (var p in mod.Procedures.Take(10))
            {
                // An empty Trigger drops the bracketed part, so a procedure prints as "Sub Name
                // Risk:Low" without an empty trigger tag.
                sb.AppendLine($"  - {p.Type} {p.Name}{(p.Trigger != "" ? " [Trigger: " + p.Trigger + "]" : "")} Risk:{p.SecurityRisk}");
            }
        }
    }

    private void AppendNamedRangeSummary(System.Text.StringBuilder sb, ExcelLogicReport report)
    {
        // An empty named-range list adds no section; otherwise at most 20 entries are listed.
        if (report.NamedRanges.Count == 0) return;
        sb.AppendLine("## 名前定義");
        foreach (var nr in report.NamedRanges.Take(20))
        {
            sb.AppendLine($"- {nr.Name} = {nr.RefersTo} [{nr.Usage}] (使用箇所:{nr.UsedIn.Count})");
        }
    }

    // ========== パースヘルパー ==========

    private List<BusinessRule> ParseBusinessRules(string response)
    {
        // Malformed JSON or a wrong shape throws, so the caller can tell a failed parse from a
        // reply that held no rules; a null result becomes an empty list.
        return JsonSerializer.Deserialize<List<BusinessRule>>(ExtractJson(response), JsonOpts) ?? new();
    }

    private ProcessFlow ParseProcessFlow(string response)
    {
        // A parse failure throws rather than passing for an empty flow.
        return JsonSerializer.Deserialize<ProcessFlow>(ExtractJson(response), JsonOpts) ?? new();
    }

    private DataModelProposal ParseDataModel(string response)
    {
        // A parse failure throws rather than passing for an empty proposal.
        return JsonSerializer.Deserialize<DataModelProposal>(ExtractJson(response), JsonOpts) ?? new();
    }

    /// <summary>
    /// Tries a fenced ```json block first, then the widest span between the first opening bracket
    /// and the last matching closing bracket, and finally falls back to the raw reply.
    /// </summary>
    private static string ExtractJson(string response)
    {
        // ```json ... ``` を抽出
        var start = response.IndexOf("```json", StringComparison.OrdinalIgnoreCase);
        if (start >= 0)
        {
            // Moves past the end of the fence line, so the "json" tag is not included in the
            // extracted text.
            start = response.IndexOf('\n', start) + 1;
            var end = response.IndexOf("```", start);
            // If no closing fence follows, control falls through to the bracket search below.
            if (end > start) return response.Substring(start, end - start).Trim();
        }
        // [ ... ] or { ... } を抽出
        var arrayStart = response.IndexOfAny(new[] { '[', '{' });
        if (arrayStart >= 0)
        {
            // The first '[' or '{' decides the kind: a reply like "結果: [{...}]" is treated as an
            // array and closed at its last ']'.
            var isArray = response[arrayStart] == '[';
            var closing = isArray ? ']' : '}';
            // LastIndexOf takes the outermost closing bracket, so nested objects and arrays stay
            // inside the slice.
            var arrayEnd = response.LastIndexOf(closing);
            if (arrayEnd > arrayStart) return response.Substring(arrayStart, arrayEnd - arrayStart + 1);
        }
        // Text with no brackets is returned unchanged, and deserializing it then throws a
        // JsonException.
        return response;
    }

    /// <summary>
    /// Shared by all three parsers; camelCase matches the keys written in the system prompts, and
    /// case-insensitive matching also accepts replies that capitalize them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        // The prompts ask for enum values as names ("Lookup", "High"), so they are read as strings.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };
}
