/*
 * Turns an ExcelLogicReport into one of three outputs: an .xlsx workbook built with Syncfusion
 * XlsIO, a Markdown document, or indented camelCase JSON. ExportToExcel creates one workbook and
 * reuses its first sheet as the summary. It always adds classification, formula catalog and
 * dependency sheets, and adds the macro and business-rule sheets only when the report has content
 * for them. Each list sheet starts with a shared bold grey header row from WriteHeaders, writes
 * data from row 2 and autofits its columns at the end. The Markdown path reads the same report
 * fields but caps the formula table at 20 entries and shortens long formulas.
 */
using System.Text;
using System.Text.Json;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// Export analysis report to various formats (Excel, Markdown, JSON).
/// </summary>
public class ReportExporter
{
    /// <summary>Export full report to Excel workbook.</summary>
    public void ExportToExcel(ExcelLogicReport report, string outputPath)
    {
        // The engine is disposed when the method returns, because of `using`, so the workbook has
        // to be saved before then; SaveAs is therefore the last step.
        using var engine = new ExcelEngine();
        var app = engine.Excel;
        app.DefaultVersion = ExcelVersion.Xlsx;

        // Create(1) gives a workbook with one sheet, which CreateSummarySheet renames; every later
        // Create call adds another sheet to the same workbook.
        var wb = app.Workbooks.Create(1);

        // Summary sheet
        var summarySheet = wb.Worksheets[0];
        CreateSummarySheet(summarySheet, report);

        // Classification sheet
        var classSheet = wb.Worksheets.Create("シート分類");
        CreateClassificationSheet(classSheet, report);

        // Formula catalog sheet
        var catalogSheet = wb.Worksheets.Create("数式カタログ");
        CreateFormulaCatalogSheet(catalogSheet, report);

        // Dependencies sheet
        var depSheet = wb.Worksheets.Create("依存関係");
        CreateDependencySheet(depSheet, report);

        // Macro sheet (if applicable)
        if (report.MacroAnalysis.HasMacros)
        {
            // The macro sheet is created only when HasMacros is true, so a report without macros
            // produces no empty macro tab.
            var macroSheet = wb.Worksheets.Create("マクロ解析");
            CreateMacroSheet(macroSheet, report);
        }

        // Business rules sheet
        if (report.BusinessRules.Count > 0)
        {
            // As with macros, the business-rule tab is left out entirely when the rule list is
            // empty.
            var bizSheet = wb.Worksheets.Create("ビジネスルール");
            CreateBusinessRuleSheet(bizSheet, report);
        }

        wb.SaveAs(outputPath);
    }

    /// <summary>Export to Markdown string.</summary>
    public string ExportToMarkdown(ExcelLogicReport report)
    {
        var sb = new StringBuilder();
        var s = report.Summary;

        sb.AppendLine($"# Excel ロジック解析レポート: {report.FileName}");
        // AnalyzedAt is shown to the minute; seconds are dropped.
        sb.AppendLine($"> 解析日時: {report.AnalyzedAt:yyyy-MM-dd HH:mm}");
        sb.AppendLine();

        sb.AppendLine("## 概要");
        sb.AppendLine("| 項目 | 値 |");
        sb.AppendLine("|------|-----|");
        sb.AppendLine($"| シート数 | {s.TotalSheets} (Source:{s.SourceSheets}, Calc:{s.CalcSheets}, Input:{s.InputSheets}, Output:{s.OutputSheets}) |");
        sb.AppendLine($"| 数式数 | {s.TotalFormulas} (ユニーク: {s.UniquePatterns}) |");
        sb.AppendLine($"| マクロ | {(s.HasMacros ? $"あり ({s.MacroProcedureCount}プロシージャ)" : "なし")} |");
        sb.AppendLine($"| 循環参照 | {s.CircularRefCount}箇所 |");
        sb.AppendLine($"| 依存最大深度 | {s.MaxDependencyDepth} |");
        sb.AppendLine($"| 移行難易度 | {s.MigrationComplexity} |");
        sb.AppendLine();

        // The AI section is omitted when the summary is null or empty; otherwise the text is
        // appended verbatim, so any Markdown inside it renders as written.
        if (!string.IsNullOrEmpty(report.AiSummary))
        {
            sb.AppendLine("## AI 分析サマリ");
            sb.AppendLine(report.AiSummary);
            sb.AppendLine();
        }

        sb.AppendLine("## シート分類");
        sb.AppendLine("| シート名 | 役割 | 信頼度 | 行数 | 数式率 | 参照先 |");
        sb.AppendLine("|----------|------|--------|------|--------|--------|");
        foreach (var sc in report.SheetClassifications)
        {
            // P0 multiplies Confidence by 100 and formats it in the current culture, so 0.85 shows
            // as about 85%. FormulaRate gets F0 plus a literal % and is therefore read as already
            // being on a 0–100 scale: 42.6 prints as "43%".
            sb.AppendLine($"| {sc.SheetName} | {sc.Role} | {sc.Confidence:P0} | {sc.RowCount} | {sc.FormulaRate:F0}% | {string.Join(", ", sc.ReferencesTo)} |");
        }
        sb.AppendLine();

        sb.AppendLine("## 主要な数式パターン");
        sb.AppendLine("| セル | 数式 | カテゴリ | 複雑度 | パターン数 |");
        sb.AppendLine("|------|------|----------|--------|-----------|");
        // Only the first 20 catalog entries are listed, in catalog order; the Excel catalog sheet
        // writes all of them.
        foreach (var f in report.FormulaCatalog.Entries.Take(20))
        {
            // Formulas longer than 60 characters keep their first 60 and gain "...", so a
            // 75-character formula shows as 63 characters inside the inline-code backticks.
            var formula = f.RawFormula.Length > 60 ? f.RawFormula[..60] + "..." : f.RawFormula;
            sb.AppendLine($"| {f.Location} | `{formula}` | {f.Category} | {f.Complexity} | ×{f.PatternCount} |");
        }
        sb.AppendLine();

        // The section needs both a non-null ProcessFlow and a non-empty diagram; the diagram text
        // goes into a fenced mermaid block unchanged.
        if (report.ProcessFlow != null && !string.IsNullOrEmpty(report.ProcessFlow.MermaidDiagram))
        {
            sb.AppendLine("## 処理フロー");
            sb.AppendLine("```mermaid");
            sb.AppendLine(report.ProcessFlow.MermaidDiagram);
            sb.AppendLine("```");
            sb.AppendLine();
        }

        // Same rule as the process flow: the ER diagram section appears only when DataModel exists
        // and its diagram text is non-empty.
        if (report.DataModel != null && !string.IsNullOrEmpty(report.DataModel.ERDiagram))
        {
            sb.AppendLine("## データモデル提案");
            sb.AppendLine("```mermaid");
            sb.AppendLine(report.DataModel.ERDiagram);
            sb.AppendLine("```");
            sb.AppendLine();
        }

        if (report.BusinessRules.Count > 0)
        {
            sb.AppendLine("## ビジネスルール");
            sb.AppendLine("| # | ルール名 | 条件 | アクション | 元セル |");
            sb.AppendLine("|---|----------|------|------------|--------|");
            foreach (var rule in report.BusinessRules)
            {
                sb.AppendLine($"| {rule.Id} | {rule.Name} | {rule.Condition} | {rule.Action} | {rule.SourceLocation} |");
            }
        }

        return sb.ToString();
    }

    /// <summary>Export to JSON string.</summary>
    public string ExportToJson(ExcelLogicReport report)
    {
        // A new options object is built on each call; the whole report object graph is serialized
        // with camelCase property names and indentation.
        return JsonSerializer.Serialize(report, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    private void CreateSummarySheet(IWorksheet ws, ExcelLogicReport report)
    {
        // The default first sheet is renamed here, so this must run on the sheet created by
        // Create(1).
        ws.Name = "サマリ";
        var s = report.Summary;

        int r = 1;
        ws.Range[r, 1].Text = "Excel ロジック解析レポート";
        ws.Range[r, 1].CellStyle.Font.Size = 16;
        ws.Range[r, 1].CellStyle.Font.Bold = true;
        // The title sits in row 1 and row 2 stays blank, so the label/value pairs start at row 3.
        r += 2;

        // The file size is whole kilobytes with group separators, for example 2,560,000 bytes
        // gives "2,500 KB".
        var pairs = new[]
        {
            ("ファイル名", report.FileName),
            ("ファイルサイズ", $"{report.FileSizeBytes / 1024:N0} KB"),
            ("解析日時", report.AnalyzedAt.ToString("yyyy-MM-dd HH:mm")),
            ("シート数", $"{s.TotalSheets} (Source:{s.SourceSheets}, Calc:{s.CalcSheets}, Input:{s.InputSheets}, Output:{s.OutputSheets})"),
            ("総数式数", $"{s.TotalFormulas}"),
            ("ユニークパターン", $"{s.UniquePatterns}"),
            ("マクロ", s.HasMacros ? $"あり ({s.MacroProcedureCount}プロシージャ)" : "なし"),
            ("循環参照", $"{s.CircularRefCount}箇所"),
            ("依存最大深度", $"{s.MaxDependencyDepth}"),
            ("名前定義", $"{s.NamedRangeCount}"),
            ("入力規則", $"{s.ValidationRuleCount}"),
            ("移行難易度", $"{s.MigrationComplexity}"),
            ("ビジネスルール", $"{s.BusinessRuleCount}件"),
        };

        // Labels go in bold in column A and values in column B. The 13 pairs fill rows 3 to 15,
        // leaving r at 16.
        foreach (var (key, value) in pairs)
        {
            ws.Range[r, 1].Text = key;
            ws.Range[r, 1].CellStyle.Font.Bold = true;
            ws.Range[r, 2].Text = value;
            r++;
        }

        if (!string.IsNullOrEmpty(report.AiSummary))
        {
            // Skipping two rows from 16 leaves rows 16 and 17 blank, puts the heading at 18 and
            // the summary text at 19.
            r += 2;
            ws.Range[r, 1].Text = "AI 分析サマリ";
            ws.Range[r, 1].CellStyle.Font.Bold = true;
            r++;
            ws.Range[r, 1].Text = report.AiSummary;
        }

        // Autofit runs after all writes, so the column widths reflect the final content.
        ws.UsedRange.AutofitColumns();
    }

    private void CreateClassificationSheet(IWorksheet ws, ExcelLogicReport report)
    {
        // The 14 headers match, in order, the 14 columns written for each sheet below.
        var headers = new[] { "シート名", "役割", "信頼度", "行数", "列数", "セル数", "数式数", "数式率%", "外部参照", "被参照", "入力規則", "結合セル", "非表示", "参照先" };
        WriteHeaders(ws, headers);

        int r = 2;
        foreach (var sc in report.SheetClassifications)
        {
            ws.Range[r, 1].Text = sc.SheetName;
            ws.Range[r, 2].Text = sc.Role.ToString();
            // Confidence is written as a raw number here, not formatted as a percentage as in the
            // Markdown export.
            ws.Range[r, 3].Number = sc.Confidence;
            ws.Range[r, 4].Number = sc.RowCount;
            ws.Range[r, 5].Number = sc.ColumnCount;
            ws.Range[r, 6].Number = sc.CellCount;
            ws.Range[r, 7].Number = sc.FormulaCount;
            ws.Range[r, 8].Number = sc.FormulaRate;
            ws.Range[r, 9].Number = sc.ExternalRefCount;
            ws.Range[r, 10].Number = sc.InboundRefCount;
            ws.Range[r, 11].Number = sc.ValidationCount;
            ws.Range[r, 12].Number = sc.MergedRegionCount;
            // Hidden sheets are marked "Yes"; visible ones leave the cell blank.
            ws.Range[r, 13].Text = sc.IsHidden ? "Yes" : "";
            ws.Range[r, 14].Text = string.Join(", ", sc.ReferencesTo);
            r++;
        }

        ws.UsedRange.AutofitColumns();
    }

    private void CreateFormulaCatalogSheet(IWorksheet ws, ExcelLogicReport report)
    {
        var headers = new[] { "セル", "数式", "カテゴリ", "関数", "複雑度", "パターン数" };
        WriteHeaders(ws, headers);

        int r = 2;
        foreach (var f in report.FormulaCatalog.Entries)
        {
            // Uses FullAddress, while the Markdown table interpolates Location directly.
            ws.Range[r, 1].Text = f.Location.FullAddress;
            ws.Range[r, 2].Text = f.RawFormula;
            ws.Range[r, 3].Text = f.Category.ToString();
            ws.Range[r, 4].Text = string.Join(", ", f.FunctionsUsed);
            ws.Range[r, 5].Text = f.Complexity.ToString();
            ws.Range[r, 6].Number = f.PatternCount;
            r++;
        }

        ws.UsedRange.AutofitColumns();
    }

    private void CreateDependencySheet(IWorksheet ws, ExcelLogicReport report)
    {
        var headers = new[] { "元シート", "先シート", "参照数", "サンプル数式" };
        WriteHeaders(ws, headers);

        int r = 2;
        foreach (var dep in report.DependencyGraph.CrossSheetDependencies)
        {
            ws.Range[r, 1].Text = dep.SourceSheet;
            ws.Range[r, 2].Text = dep.TargetSheet;
            ws.Range[r, 3].Number = dep.ReferenceCount;
            // Sample formulas share one cell, separated by semicolons.
            ws.Range[r, 4].Text = string.Join("; ", dep.SampleFormulas);
            r++;
        }

        // Circular refs
        if (report.DependencyGraph.CircularRefs.Count > 0)
        {
            // Two blank rows separate the last dependency row from the cycle list. Each cycle then
            // takes one row, with its cell addresses joined by arrows in cycle order.
            r += 2;
            ws.Range[r, 1].Text = "循環参照";
            ws.Range[r, 1].CellStyle.Font.Bold = true;
            r++;

            foreach (var cycle in report.DependencyGraph.CircularRefs)
            {
                ws.Range[r, 1].Text = string.Join(" → ", cycle.Select(c => c.FullAddress));
                r++;
            }
        }

        ws.UsedRange.AutofitColumns();
    }

    private void CreateMacroSheet(IWorksheet ws, ExcelLogicReport report)
    {
        var headers = new[] { "モジュール", "タイプ", "プロシージャ", "種別", "トリガー", "リスク", "行数", "外部呼出" };
        WriteHeaders(ws, headers);

        int r = 2;
        foreach (var mod in report.MacroAnalysis.Modules)
        {
            // One row is written per procedure, and the module name and type repeat on each one; a
            // module with no procedures produces no row.
            foreach (var proc in mod.Procedures)
            {
                ws.Range[r, 1].Text = mod.ModuleName;
                ws.Range[r, 2].Text = mod.Type.ToString();
                ws.Range[r, 3].Text = proc.Name;
                ws.Range[r, 4].Text = proc.Type.ToString();
                ws.Range[r, 5].Text = proc.Trigger;
                ws.Range[r, 6].Text = proc.SecurityRisk.ToString();
                ws.Range[r, 7].Number = proc.LineCount;
                ws.Range[r, 8].Text = string.Join(", ", proc.ExternalCalls);
                r++;
            }
        }

        ws.UsedRange.AutofitColumns();
    }

    private void CreateBusinessRuleSheet(IWorksheet ws, ExcelLogicReport report)
    {
        var headers = new[] { "#", "ルール名", "条件", "アクション", "元セル", "備考" };
        WriteHeaders(ws, headers);

        int r = 2;
        foreach (var rule in report.BusinessRules)
        {
            // The rule Id is written as a number, so it can be sorted in Excel.
            ws.Range[r, 1].Number = rule.Id;
            ws.Range[r, 2].Text = rule.Name;
            ws.Range[r, 3].Text = rule.Condition;
            ws.Range[r, 4].Text = rule.Action;
            ws.Range[r, 5].Text = rule.SourceLocation;
            // Notes has a column here but is not part of the Markdown rule table.
            ws.Range[r, 6].Text = rule.Notes;
            r++;
        }

        ws.UsedRange.AutofitColumns();
    }

    /// <summary>
    /// Writes row 1 with 1-based columns (i + 1), bold and with a 25% grey fill; callers start
    /// their data at row 2 so it does not overwrite these cells.
    /// </summary>
    private static void WriteHeaders(IWorksheet ws, string[] headers)
    {
        for (int i = 0; i < headers.Length; i++)
        {
            ws.Range[1, i + 1].Text = headers[i];
            ws.Range[1, i + 1].CellStyle.Font.Bold = true;
            ws.Range[1, i + 1].CellStyle.ColorIndex = ExcelKnownColors.Grey_25_percent;
        }
    }
}
