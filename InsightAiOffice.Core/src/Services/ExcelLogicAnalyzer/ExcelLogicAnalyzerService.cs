/*
 * Orchestrates analysis of one Excel workbook, opened from a path or a stream through XlsIO, into
 * a single report. Phases 1 and 2 run each analyzer in its own try block: a failing step is logged
 * to Trace, its report property is left unset, and the next step still runs. The rule extractor
 * and risk detector read the report filled by the earlier steps, so the step order matters. Phase
 * 3 runs only when includeAi is true and an AI delegate was supplied, and it replaces the phase 2
 * business rules. Progress goes to Trace and to OnProgress.
 */
using System.Diagnostics;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// Excel設計ロジック可視化サービス — Phase1〜3を統合するオーケストレーター。
/// </summary>
public class ExcelLogicAnalyzerService
{
    private readonly SheetClassifierService _classifier = new();
    private readonly DependencyGraphBuilder _graphBuilder = new();
    private readonly FormulaCatalogService _catalogService = new();
    private readonly MacroAnalyzerService _macroAnalyzer = new();
    private readonly NamedRangeAnalyzerService _namedRangeAnalyzer = new();
    private readonly BusinessRuleExtractor _ruleExtractor = new();
    private readonly RiskDetector _riskDetector = new();
    /// <summary>
    /// Null when no delegate was passed to the constructor, which disables phase 3 regardless of
    /// includeAi.
    /// </summary>
    private readonly AiInterpreterService? _aiService;

    /// <summary>進捗レポート (message, percent)。</summary>
    public Action<string, int>? OnProgress { get; set; }

    /// <summary>英語モードで AI 自動補完を行うかどうか。</summary>
    public bool IsEnglish { get; set; }

    public ExcelLogicAnalyzerService(
        Func<string, string, CancellationToken, Task<string>>? aiSendMessage = null)
    {
        if (aiSendMessage != null)
            _aiService = new AiInterpreterService(aiSendMessage);
    }

    public async Task<ExcelLogicReport> AnalyzeAsync(
        string filePath,
        bool includeAi = true,
        CancellationToken ct = default)
    {
        // FileInfo.Length throws FileNotFoundException for a missing file, before any engine is
        // created.
        var fi = new FileInfo(filePath);
        var report = new ExcelLogicReport
        {
            FileName = fi.Name,
            FileSizeBytes = fi.Length
        };

        // The engine is disposed when the method exits, after the finally block has closed the
        // workbook.
        using var engine = new ExcelEngine();
        IApplication app = engine.Excel;
        app.DefaultVersion = ExcelVersion.Xlsx;

        Report("ファイルを読み込んでいます...", 5);

        // The open call sits outside the try, so a file that fails to open is never passed to
        // Close; the exception goes straight to the caller.
        IWorkbook workbook = app.Workbooks.Open(filePath);
        try
        {
            await RunPhase1Async(workbook, report, ct);
            await RunPhase2Async(workbook, report, ct);

            if (includeAi && _aiService != null)
                await RunPhase3Async(report, ct);
        }
        finally
        {
            workbook.Close();
        }

        // Reached only when no exception escapes, so a cancelled run never reports 100.
        Report("解析完了", 100);
        return report;
    }

    public async Task<ExcelLogicReport> AnalyzeAsync(
        Stream stream,
        string fileName,
        bool includeAi = true,
        CancellationToken ct = default)
    {
        // Stream.Length throws NotSupportedException on a stream that cannot seek.
        var report = new ExcelLogicReport
        {
            FileName = fileName,
            FileSizeBytes = stream.Length
        };

        using var engine = new ExcelEngine();
        IApplication app = engine.Excel;
        app.DefaultVersion = ExcelVersion.Xlsx;

        Report("ファイルを読み込んでいます...", 5);

        IWorkbook workbook = app.Workbooks.Open(stream);
        try
        {
            await RunPhase1Async(workbook, report, ct);
            await RunPhase2Async(workbook, report, ct);

            if (includeAi && _aiService != null)
                await RunPhase3Async(report, ct);
        }
        finally
        {
            workbook.Close();
        }

        Report("解析完了", 100);
        return report;
    }

    // ---------------- Phase 1 ----------------
    private Task RunPhase1Async(IWorkbook workbook, ExcelLogicReport report, CancellationToken ct)
    {
        // Cancellation is checked only once, at the start of the phase; the synchronous steps
        // after it run to completion.
        ct.ThrowIfCancellationRequested();

        try { Report("Phase 1: シート分類中...", 10); report.SheetClassifications = _classifier.Classify(workbook); }
        catch (Exception ex) { Trace.WriteLine($"[Phase1] SheetClassifier failed: {ex}"); }

        try { Report("Phase 1: 依存グラフ構築中...", 20); report.DependencyGraph = _graphBuilder.Build(workbook); }
        catch (Exception ex) { Trace.WriteLine($"[Phase1] DependencyGraph failed: {ex}"); }

        try
        {
            Report("Phase 1: 名前定義・入力規則解析中...", 30);
            report.NamedRanges = _namedRangeAnalyzer.AnalyzeNamedRanges(workbook);
            report.ValidationRules = _namedRangeAnalyzer.AnalyzeValidations(workbook);
        }
        catch (Exception ex) { Trace.WriteLine($"[Phase1] NamedRange failed: {ex}"); }

        // All phase 1 work is synchronous, so an already completed task is returned.
        return Task.CompletedTask;
    }

    // ---------------- Phase 2 ----------------
    private Task RunPhase2Async(IWorkbook workbook, ExcelLogicReport report, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        try { Report("Phase 2: 数式カタログ作成中...", 40); report.FormulaCatalog = _catalogService.Build(workbook); }
        catch (Exception ex) { Trace.WriteLine($"[Phase2] FormulaCatalog failed: {ex}"); }

        try { Report("Phase 2: マクロ解析中...", 55); report.MacroAnalysis = _macroAnalyzer.Analyze(workbook); }
        catch (Exception ex) { Trace.WriteLine($"[Phase2] MacroAnalyzer failed: {ex}"); }

        // Must run after the phase 1 steps and the catalog and macro steps, because it reads their
        // results from the report; IsEnglish selects the output language.
        try { Report("Phase 2: 業務ルール抽出中...", 58); report.BusinessRules = _ruleExtractor.Extract(report, IsEnglish); }
        catch (Exception ex) { Trace.WriteLine($"[Phase2] BusinessRuleExtractor failed: {ex}"); }

        try { Report("Phase 2: リスク検出中...", 60); report.Risks = _riskDetector.Detect(report, IsEnglish); }
        catch (Exception ex) { Trace.WriteLine($"[Phase2] RiskDetector failed: {ex}"); }

        return Task.CompletedTask;
    }

    // ---------------- Phase 3 ----------------
    private async Task RunPhase3Async(ExcelLogicReport report, CancellationToken ct)
    {
        if (_aiService == null) return;
        try
        {
            Report("Phase 3: AI ビジネスルール推定中...", 65);
            // Overwrites the rule-based result from phase 2. If a later AI step fails, the values
            // already assigned here remain in the report.
            report.BusinessRules = await _aiService.ExtractBusinessRulesAsync(report, ct);

            Report("Phase 3: AI 処理フロー生成中...", 75);
            report.ProcessFlow = await _aiService.GenerateProcessFlowAsync(report, ct);

            Report("Phase 3: AI データモデル提案中...", 85);
            report.DataModel = await _aiService.ProposeDataModelAsync(report, ct);

            Report("Phase 3: AI サマリ生成中...", 92);
            report.AiSummary = await _aiService.GenerateSummaryAsync(report, ct);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Trace.WriteLine($"[ExcelLogicAnalyzer] AI analysis failed: {ex.Message}");
            report.AiSummary = "AI 解析中にエラーが発生しました: " + ex.Message;
        }
    }

    /// <summary>
    /// Percent values rise from 5 to 100 across the phases; the callback runs synchronously on the
    /// analysing thread.
    /// </summary>
    private void Report(string message, int percent)
    {
        Trace.WriteLine($"[ExcelLogicAnalyzer] {percent}% - {message}");
        OnProgress?.Invoke(message, percent);
    }
}
