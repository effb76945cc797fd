using System.IO.Compression;
using ClosedXML.Excel;
using InsightAiOffice.App.Tools;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using InsightAiOffice.Core.Services;
using InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

namespace InsightAiOffice.Tests;

public class ExcelAnalysisTests
{
    private readonly string _dir = TestFiles.NewDir();

    private string Sample(string lang)
    {
        // Each call writes both samples again into this test's folder.
        TrySampleGenerator.Generate(_dir);
        return Path.Combine(_dir, "tutorials", "try-samples", $"analyze-sample-{lang}.xlsx");
    }

    /// <summary>A sheet with a two-cell cycle, names of both scopes and a Workbook_Open that runs Shell.</summary>
    private string MacroWorkbook()
    {
        var path = Path.Combine(_dir, "macro.xlsm");
        using (var wb = new XLWorkbook())
        {
            var ws = wb.AddWorksheet("Calc");
            ws.Cell("A1").FormulaA1 = "B1+1";
            ws.Cell("B1").FormulaA1 = "A1*2";
            ws.Cell("C1").Value = 5;
            wb.DefinedNames.Add("TaxRate", "0.08");
            wb.DefinedNames.Add("Prices", "Calc!$A$1:$C$1");
            ws.DefinedNames.Add("LocalCell", "Calc!$C$1");
            wb.SaveAs(path);
        }
        // The VBA project is added to the saved package after the workbook is disposed, so the
        // file is closed when it is rewritten.
        VbaTestProject.AddToPackage(path, "ThisWorkbook",
            "Attribute VB_Name = \"ThisWorkbook\"\r\nPrivate Sub Workbook_Open()\r\n    Shell \"cmd.exe /c echo started\"\r\n" +
            "    Range(\"A1\") = 1\r\nEnd Sub\r\n\r\nPublic Function Twice(x)\r\n    Twice = x * 2\r\nEnd Function\r\n");
        return path;
    }

    [Fact]
    public async Task Analyze_SampleWorkbook_FillsPhaseOneAndTwoSections()
    {
        var report = await new ExcelLogicAnalyzerService().AnalyzeAsync(Sample("ja"));

        Assert.Equal(["単価マスタ", "工事明細", "原価集計", "見積・粗利"], report.SheetClassifications.Select(s => s.SheetName));
        Assert.Equal(SheetRole.Source, report.SheetClassifications[0].Role);
        Assert.Equal(SheetRole.Calc, report.SheetClassifications[1].Role);
        // ReferencesTo names the sheets that this sheet's formulas read from.
        Assert.Equal(["単価マスタ"], report.SheetClassifications[1].ReferencesTo);

        var graph = report.DependencyGraph;
        // The node count equals the formula count checked below, 36.
        Assert.Equal(36, graph.Nodes.Count);
        Assert.NotEmpty(graph.EntryPoints);
        Assert.NotEmpty(graph.Terminals);
        Assert.True(graph.MaxDepth > 0);
        Assert.Equal(["工事明細->単価マスタ", "原価集計->工事明細", "見積・粗利->原価集計"],
            graph.CrossSheetDependencies.Select(d => $"{d.SourceSheet}->{d.TargetSheet}"));

        Assert.Equal(36, report.FormulaCatalog.TotalFormulaCount);
        var lookup = report.FormulaCatalog.Entries.Single(e => e.RawFormula.StartsWith("=VLOOKUP"));
        Assert.Equal(16, lookup.PatternCount);  // both VLOOKUP columns of the eight rows
        Assert.Equal(FormulaCategory.Lookup, lookup.Category);

        Assert.Contains(report.BusinessRules, r => r.Action.Contains("キーで別の表"));
        var hardcoded = Assert.Single(report.Risks, r => r.Category == "ハードコード値");
        // Count is the number of findings in that one category.
        Assert.Equal(3, hardcoded.Count);
    }

    [Fact]
    public async Task Analyze_FindsCyclesNamedRangesAndMacros()
    {
        using var stream = File.OpenRead(MacroWorkbook());
        var report = await new ExcelLogicAnalyzerService().AnalyzeAsync(stream, "macro.xlsm");

        // A1 and B1 refer to each other, which makes one cycle of two cells; C1 stays out of it.
        Assert.Single(report.DependencyGraph.CircularRefs);
        // The cells are sorted because the order within the cycle is not fixed.
        Assert.Equal(["Calc!A1", "Calc!B1"], report.DependencyGraph.CircularRefs[0].Select(c => c.FullAddress).Order());
        Assert.Contains(report.Risks, r => r.Category == "循環参照" && r.Level == RiskLevel.High);

        var names = report.NamedRanges.ToDictionary(n => n.Name);
        // "0.08" is a constant, a cell range is a data range, and a name defined on a sheet takes
        // that sheet's name as its scope.
        Assert.Equal(NamedRangeUsage.Constant, names["TaxRate"].Usage);
        Assert.Equal(NamedRangeUsage.DataRange, names["Prices"].Usage);
        Assert.Equal("Calc", names["LocalCell"].Scope);

        Assert.True(report.Summary.HasMacros);
        var module = Assert.Single(report.MacroAnalysis.Modules);
        Assert.Equal(MacroModuleType.ThisWorkbook, module.Type);
        // Attribute lines are stripped from the code that is kept.
        Assert.DoesNotContain("Attribute VB_Name", module.RawCode);
        Assert.Equal(["Workbook_Open", "Twice"], module.Procedures.Select(p => p.Name));
        var open = module.Procedures[0];
        // Workbook_Open is reported with the trigger "Auto_Open".
        Assert.Equal("Auto_Open", open.Trigger);
        // The Shell call raises the procedure to High risk, and with it the whole project.
        Assert.Equal(RiskLevel.High, open.SecurityRisk);
        Assert.Contains("Shell", open.ExternalCalls);
        // A plain assignment to Range("A1") counts as a write.
        Assert.Equal(["A1"], open.CellsWritten);
        Assert.Equal(ProcedureType.Function, module.Procedures[1].Type);
        Assert.Equal(RiskLevel.High, report.MacroAnalysis.OverallRisk);
        Assert.Equal(2, report.Summary.MacroProcedureCount);

        // A proposal without a complexity leaves the estimate: macros 3 + cycle 2 = High.
        report.DataModel = new DataModelProposal();
        Assert.Equal(MigrationComplexity.High, report.Summary.MigrationComplexity);
    }

    /// <summary>Unquoted and absolute cross-sheet references, a lookup copied over five rows, and a macro that calls another.</summary>
    private string OrderWorkbook()
    {
        var path = Path.Combine(_dir, "order.xlsm");
        using (var wb = new XLWorkbook())
        {
            var prices = wb.AddWorksheet("Prices");
            var order = wb.AddWorksheet("Order");
            var calc = wb.AddWorksheet("Calc");
            for (int r = 2; r <= 6; r++)
            {
                // Product P{r} has price r*100, so P2 costs 200 and P6 costs 600.
                prices.Cell(r, 1).Value = $"P{r}"; prices.Cell(r, 2).Value = r * 100;
                order.Cell(r, 1).Value = $"P{r}"; order.Cell(r, 2).Value = r;
                calc.Cell(r, 1).FormulaA1 = $"Order!A{r}";
                calc.Cell(r, 2).FormulaA1 = $"VLOOKUP(A{r},Prices!$A$2:$B$6,2,FALSE)";
                calc.Cell(r, 3).FormulaA1 = $"B{r}*Order!B{r}";
                // $C$8 is absolute, so all five rows divide by the same total.
                calc.Cell(r, 4).FormulaA1 = $"C{r}/$C$8";
            }
            order.Cell("B8").FormulaA1 = "SUM(B2:B6)";
            calc.Cell("C8").FormulaA1 = "SUM(C2:C6)";
            var output = wb.AddWorksheet("Output");
            output.Cell("B2").FormulaA1 = "SUM(Calc!$D$2:$D$6)";
            output.Cell("B3").FormulaA1 = "B2*1.1";
            order.Cell("D1").Value = "Extra"; order.Cell("D2").Value = 4;
            // The table lets Output!B4 use a structured reference, which must not be taken for an
            // external link.
            order.Range("D1:D2").CreateTable("Extras");
            output.Cell("B4").FormulaA1 = "SUM(Extras[Extra])";
            wb.SaveAs(path);
        }
        // The macro writes through Range(...)=, [C3]= and Range(...).Value=, reads through
        // Cells(2, 3), and calls one procedure with Call and one without.
        VbaTestProject.AddToPackage(path, "Module1",
            "Attribute VB_Name = \"Module1\"\r\nSub UpdatePrices()\r\n    Range(\"B2\") = 100\r\n    [C3] = 5\r\n    x = Cells(2, 3)\r\n" +
            "    Range(\"D4\").Value = 7\r\n    Call RecalcTotals\r\n    LogChange \"B2\"\r\nEnd Sub\r\n\r\nSub RecalcTotals()\r\n    Calculate\r\nEnd Sub\r\n");
        return path;
    }

    [Fact]
    public async Task Analyze_LinksUnquotedAndAbsoluteReferences_CountsRuleCells_AndReadsMacroCalls()
    {
        var report = await new ExcelLogicAnalyzerService().AnalyzeAsync(OrderWorkbook());
        var graph = report.DependencyGraph;

        var lookup = graph.Nodes.Single(n => n.Cell.FullAddress == "Calc!B2");
        // The absolute range Prices!$A$2:$B$6 gives its two corner cells, with the $ removed.
        Assert.Equal(["Calc!A2", "Prices!A2", "Prices!B6"], lookup.Precedents.Select(p => p.FullAddress));
        Assert.Equal(["Calc->Order", "Calc->Prices", "Output->Calc"],
            graph.CrossSheetDependencies.Select(d => $"{d.SourceSheet}->{d.TargetSheet}").Order());
        var refs = report.SheetClassifications.ToDictionary(s => s.SheetName, s => s.ReferencesTo.Order().ToList());
        Assert.Equal(["Order", "Prices"], refs["Calc"]);
        Assert.Equal(["Calc"], refs["Output"]);
        Assert.Equal(["Prices"], report.FormulaCatalog.Entries.Single(e => e.RawFormula.StartsWith("=VLOOKUP")).InputCells.Select(c => c.SheetName));

        // Calc!A2 -> B2 -> C2 -> C8 -> D2 -> Output!B2 -> B3, through $C$8 and Calc!$D$2
        Assert.Equal(6, graph.MaxDepth);
        // Entry points are stored without the $ of absolute references.
        Assert.DoesNotContain(graph.EntryPoints, e => e.Address.Contains('$'));
        Assert.Contains(graph.Terminals, t => t.FullAddress == "Output!B3");
        // Cells in the middle of the chain are not terminals; only the end of the chain is.
        Assert.DoesNotContain(graph.Terminals, t => t.FullAddress is "Calc!A2" or "Calc!C8" or "Output!B2");

        // The rule's location gives the sheet, the number of cells that hold the copied formula
        // (five rows), and the first of them.
        Assert.Equal("Calc の 5 セル（例: B2）", report.BusinessRules[0].SourceLocation);
        Assert.DoesNotContain(report.Risks, r => r.Category == "外部リンク");  // Extras[Extra] is a table of this file

        var update = report.MacroAnalysis.Modules.Single().Procedures.Single(p => p.Name == "UpdatePrices");
        // Calls are listed in source order, whether written with Call or as a bare name.
        Assert.Equal(["RecalcTotals", "LogChange"], update.CalledProcedures);
        Assert.Equal(["B2", "C3", "D4"], update.CellsWritten);
        // Cells(2, 3) is row 2, column 3, which is read as C2.
        Assert.Equal(["C2"], update.CellsRead);
    }

    /// <summary>
    /// The canned replies are a fenced JSON block, bare JSON, and JSON after leading prose, so each
    /// of these forms has to be parsed.
    /// </summary>
    private const string RulesJson = "```json\n[{\"id\":1,\"name\":\"諸経費\",\"condition\":\"常に\",\"action\":\"直接工事費×8%\",\"sourceLocation\":\"原価集計!B4\",\"notes\":\"\"}]\n```";
    private const string FlowJson = "{\"name\":\"見積\",\"description\":\"原価から見積へ\",\"steps\":[{\"order\":1,\"action\":\"単価参照\",\"type\":\"Lookup\",\"inputs\":[\"コード\"],\"outputs\":[\"単価\"]}],\"mermaidDiagram\":\"graph TD\\n A-->B\"}";
    private const string ModelJson = "Here it is: {\"tables\":[{\"name\":\"unit_prices\",\"sourceSheet\":\"単価マスタ\",\"columns\":[{\"name\":\"code\",\"dataType\":\"string\"}],\"primaryKeyColumns\":[\"code\"]}],\"relationships\":[{\"fromTable\":\"work_items\",\"fromColumn\":\"code\",\"toTable\":\"unit_prices\",\"toColumn\":\"code\"}],\"erDiagram\":\"erDiagram\",\"complexity\":\"High\",\"migrationNotes\":\"n\"}";

    /// <summary>
    /// Replies are chosen by phrases in the system prompt, and every other prompt gets its own
    /// first line echoed back as the summary. A system prompt must be passed, or the '!' fails.
    /// </summary>
    private static Task<string> Answer(string prompt, string? system, CancellationToken ct) => Task.FromResult(
        system!.Contains("ビジネスルールを JSON") ? RulesJson
        : system.Contains("処理フロー図") ? FlowJson
        : system.Contains("リレーショナルデータモデル") ? ModelJson
        : "サマリ: " + prompt.Split('\n')[0]);

    [Fact]
    public async Task PhaseThree_FillsRulesFlowModelAndSummaryFromTheAiReplies()
    {
        var report = await new ExcelLogicAnalyzerService(Answer).AnalyzeAsync(Sample("ja"));

        Assert.Equal("直接工事費×8%", Assert.Single(report.BusinessRules).Action);
        Assert.Equal(StepType.Lookup, Assert.Single(report.ProcessFlow!.Steps).Type);
        Assert.StartsWith("graph TD", report.ProcessFlow.MermaidDiagram);
        Assert.Equal("unit_prices", Assert.Single(report.DataModel!.Tables).Name);
        Assert.Single(report.DataModel.Relationships);
        // The complexity comes from the "High" in the data-model reply.
        Assert.Equal(MigrationComplexity.High, report.Summary.MigrationComplexity);
        // The summary prompt starts with the Markdown heading that names the file.
        Assert.Equal("サマリ: # analyze-sample-ja.xlsx 解析結果サマリ", report.AiSummary);
    }

    [Fact]
    public async Task PhaseThree_UnreadableRepliesAndProviderErrorsGoToTheSummary()
    {
        var plain = await new ExcelLogicAnalyzerService((_, _, _) => Task.FromResult("no idea")).AnalyzeAsync(Sample("en"));
        // A reply that is not JSON ends up as an error in the summary instead of throwing.
        Assert.StartsWith("AI 解析中にエラーが発生しました: ", plain.AiSummary);
        Assert.NotEmpty(plain.BusinessRules);

        var failing = await new ExcelLogicAnalyzerService((_, _, _) => throw new HttpRequestException("quota exceeded")).AnalyzeAsync(Sample("en"));
        // The exception message is appended to the same prefix.
        Assert.Equal("AI 解析中にエラーが発生しました: quota exceeded", failing.AiSummary);
        Assert.NotEmpty(failing.BusinessRules);  // the rule-based list from phase 2 stays
    }

    [Fact]
    public async Task Exporter_WritesSheetsMarkdownAndJson()
    {
        var report = await new ExcelLogicAnalyzerService().AnalyzeAsync(MacroWorkbook());
        var path = Path.Combine(_dir, "report.xlsx");
        var exporter = new ReportExporter();

        exporter.ExportToExcel(report, path);

        using (var wb = new XLWorkbook(path))
        {
            // Sheets are written in this order; the data-model and flow sheets are absent because
            // no AI replies were given.
            Assert.Equal(["サマリ", "シート分類", "数式カタログ", "依存関係", "マクロ解析", "ビジネスルール"], wb.Worksheets.Select(w => w.Name));
            Assert.Equal("Excel ロジック解析レポート", wb.Worksheet("サマリ").Cell("A1").GetString());
            Assert.Equal("Calc", wb.Worksheet("シート分類").Cell("A2").GetString());
            Assert.Equal("Workbook_Open", wb.Worksheet("マクロ解析").Cell("C2").GetString());
            Assert.Equal("High", wb.Worksheet("マクロ解析").Cell("F2").GetString());
            // The cycle is written as its cells joined by arrows in row 5.
            Assert.Equal("Calc!A1 → Calc!B1", wb.Worksheet("依存関係").Cell("A5").GetString());
            // One header row plus one row per rule.
            Assert.Equal(report.BusinessRules.Count + 1, wb.Worksheet("ビジネスルール").LastRowUsed()!.RowNumber());
        }

        var md = exporter.ExportToMarkdown(report);
        Assert.Contains("| マクロ | あり (2プロシージャ) |", md);
        Assert.Contains("| 循環参照 | 1箇所 |", md);

        using var json = System.Text.Json.JsonDocument.Parse(exporter.ExportToJson(report));
        var summary = json.RootElement.GetProperty("summary");
        Assert.True(summary.GetProperty("hasMacros").GetBoolean());
        // The JSON uses camelCase property names, and its formula total matches the catalog's.
        Assert.Equal(report.FormulaCatalog.TotalFormulaCount, summary.GetProperty("totalFormulas").GetInt32());
    }

    [Fact]
    public async Task Advisor_BuildsJapaneseAndEnglishAdvice()
    {
        var report = await new ExcelLogicAnalyzerService { IsEnglish = true }.AnalyzeAsync(Sample("en"));
        var en = new WebMigrationAdvisor().BuildAdvice(report, isEnglish: true);
        var ja = new WebMigrationAdvisor().BuildAdvice(report);

        Assert.Contains("Candidate table \"UnitPrices\"", en);
        Assert.Contains("Input screens (forms): UnitPrices", en);
        Assert.Contains("(Master lookup): When the key value exists in another table", en);
        Assert.Contains("Hardcoded values:", en);
        Assert.Contains("テーブル「UnitPrices」候補", ja);
        // The Japanese advice keeps its numbered section headings.
        Assert.Contains("【5. 注意点", ja);
    }

    [Fact]
    public void Normalizer_DropsEmptyDrawingsAndTheirRelationships()
    {
        var path = Path.Combine(_dir, "drawing.xlsx");
        using (var wb = new XLWorkbook())
        {
            wb.AddWorksheet("Data").Cell("A1").Value = "kept";
            wb.SaveAs(path);
        }
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        {
            // An update-mode archive can't overwrite an entry in place, so the entry is deleted
            // and created again.
            void Write(string name, string text) { zip.GetEntry(name)?.Delete(); using var w = new StreamWriter(zip.CreateEntry(name).Open()); w.Write(text); }
            string Read(string name) { using var r = new StreamReader(zip.GetEntry(name)!.Open()); return r.ReadToEnd(); }
            // A drawing part with no shapes, linked from the sheet below.
            Write("xl/drawings/drawing1.xml", "<xdr:wsDr xmlns:xdr=\"http://schemas.openxmlformats.org/drawingml/2006/spreadsheetDrawing\"/>");
            Write("xl/worksheets/_rels/sheet1.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
                "<Relationship Id=\"rIdD1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/drawing\" Target=\"../drawings/drawing1.xml\"/></Relationships>");
            Write("xl/worksheets/sheet1.xml", Read("xl/worksheets/sheet1.xml").Replace("</worksheet>", "<drawing r:id=\"rIdD1\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"/></worksheet>"));
            // The content-type override keeps the package valid, so the normalizer sees a real
            // drawing part.
            Write("[Content_Types].xml", Read("[Content_Types].xml").Replace("</Types>",
                "<Override PartName=\"/xl/drawings/drawing1.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.drawing+xml\"/></Types>"));
        }

        // The normalized copy is written to a new path, which is deleted in the finally block.
        var normalized = ExcelNormalizer.Normalize(path);
        try
        {
            using (var zip = ZipFile.OpenRead(normalized))
            {
                // Both the drawing part and every relationship that pointed to it must be gone.
                Assert.DoesNotContain(zip.Entries, e => e.FullName.Contains("drawing"));
                foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".rels")))
                    using (var r = new StreamReader(e.Open())) Assert.DoesNotContain("drawing1.xml", r.ReadToEnd());
            }
            using var copy = new XLWorkbook(normalized);
            // The cell data has to survive normalization.
            Assert.Equal("kept", copy.Worksheet("Data").Cell("A1").GetString());
        }
        finally { File.Delete(normalized); }
    }
}
