using ClosedXML.Excel;
using System;
using System.IO;

namespace InsightAiOffice.App.Tools;

/// <summary>
/// The “Try” playground needs Excel files to run the Analyze + Chat flow.
/// This generates two small but realistic ones:
///
///   analyze-sample-ja.xlsx  Japanese headers and item names
///       UnitPrices   — unit-price master (code → item → unit → unit price)
///       WorkItems    — a civil/building estimate sheet: quantity × unit price
///                      (a VLOOKUP into the master) → amount, with a total row
///       CostSummary  — derived cost build-up: direct cost + 8% temp works,
///                      10% site management, 12% general admin = total cost
///       Quote_Margin — target-margin quote pricing: quote from a margin %,
///                      gross profit, actual margin rate, 10% consumption tax
///
///   analyze-sample-en.xlsx  the same data, English headers
///       (same sheet roles, so prompts that reference roles work against
///       either file)
///
/// The sheets are deliberately connected and derived: the work items look up
/// the master, the cost summary builds on the work-item subtotal and the
/// quote builds on the total cost.
///
/// The two variants share the same sheets and the same monetary values; only
/// the sheet names, headers and item names follow the language.
/// </summary>
public static class TrySampleGenerator
{
    /// <summary>Writes both variants into <c>tutorials/try-samples/</c> under the given assets folder.</summary>
    public static void Generate(string assetsDir)
    {
        // CreateDirectory does nothing when the folder already exists, so repeated runs don't fail
        // here.
        var dir = Path.Combine(assetsDir, "tutorials", "try-samples");
        Directory.CreateDirectory(dir);

        Build(ja: true).SaveAs(Path.Combine(dir, "analyze-sample-ja.xlsx"));
        Build(ja: false).SaveAs(Path.Combine(dir, "analyze-sample-en.xlsx"));

        Console.WriteLine("  [OK] analyze-sample-ja.xlsx / analyze-sample-en.xlsx");
        Console.WriteLine("出力先: " + dir);
    }

    private static XLWorkbook Build(bool ja)
    {
        // Whole-number display only; values such as 2,129,805.6 keep their fractions in the cells.
        var money = "#,##0";

        var nUnit = ja ? "単価マスタ" : "UnitPrices";
        var nItem = ja ? "工事明細" : "WorkItems";
        var nCost = ja ? "原価集計" : "CostSummary";
        var nQuote = ja ? "見積・粗利" : "Quote_Margin";

        // ---- Shared data of the civil/building estimate ---------------------
        // Both variants use the same codes, prices and quantities; only the
        // item names and units follow the language.
        string[] codes = { "W01", "W02", "W03", "W04", "W05", "W06", "W07", "W08" };
        string[] jaNames = { "仮設工事", "土工事", "基礎工事", "躯体工事", "内装工事", "外構工事", "設備工事", "電気工事" };
        string[] enNames = { "Temporary works", "Earthwork", "Foundation", "Structural frame", "Interior", "Exterior", "Mechanical", "Electrical" };
        string[] jaUnits = { "式", "m3", "m3", "m2", "m2", "式", "式", "式" };
        string[] enUnits = { "LS", "m3", "m3", "m2", "m2", "LS", "LS", "LS" };
        double[] prices = { 1850000, 40000, 32000, 285000, 185000, 560000, 240000, 320000 };
        double[] qtys = { 1, 15, 38, 21, 14, 1, 8, 1 };

        var names = ja ? jaNames : enNames;
        var units = ja ? jaUnits : enUnits;

        var wb = new XLWorkbook();

        // ---- Unit-price master ---------------------------------------------
        var um = wb.Worksheets.Add(nUnit);
        um.Cell(1, 1).Value = ja ? "単価マスタ" : "Unit Price Master";
        um.Cell(1, 1).Style.Font.Bold = true;
        um.Cell(1, 1).Style.Font.FontSize = 13;
        um.Range(1, 1, 1, 4).Merge();

        var umHead = ja
            ? new[] { "コード", "品目", "単位", "単価" }
            : new[] { "Code", "Item", "Unit", "Unit price" };
        for (var c = 0; c < umHead.Length; c++)
        {
            um.Cell(2, c + 1).Value = umHead[c];
            um.Cell(2, c + 1).Style.Font.Bold = true;
        }
        for (var i = 0; i < codes.Length; i++)
        {
            var r = 3 + i;
            um.Cell(r, 1).Value = codes[i];
            um.Cell(r, 2).Value = names[i];
            um.Cell(r, 3).Value = units[i];
            um.Cell(r, 4).Value = prices[i];
            um.Cell(r, 4).Style.NumberFormat.Format = money;
        }
        um.Columns().AdjustToContents();

        // ---- Work-items estimate (the analysis target) ----------------------
        var it = wb.Worksheets.Add(nItem);

        it.Cell(1, 1).Value = ja ? "工事明細" : "Work Items";
        it.Cell(1, 1).Style.Font.Bold = true;
        it.Cell(1, 1).Style.Font.FontSize = 13;
        it.Range(1, 1, 1, 5).Merge();

        var itHead = ja
            ? new[] { "コード", "品目", "数量", "単価", "金額" }
            : new[] { "Code", "Item", "Qty", "Unit price", "Amount" };
        for (var c = 0; c < itHead.Length; c++)
        {
            it.Cell(2, c + 1).Value = itHead[c];
            it.Cell(2, c + 1).Style.Font.Bold = true;
        }

        // Rows 3 to 10; the subtotal lands on row 11, which the cost summary reads.
        int firstRow = 3, lastRow = 3 + codes.Length - 1; // 8 work items
        for (var i = 0; i < codes.Length; i++)
        {
            var r = firstRow + i;
            it.Cell(r, 1).Value = codes[i];
            // VLOOKUP the master by code; amount = quantity × unit price.
            it.Cell(r, 2).FormulaA1 = $"VLOOKUP(A{r},'{nUnit}'!$A$3:$D$10,2,FALSE)";
            it.Cell(r, 3).Value = qtys[i];
            it.Cell(r, 4).FormulaA1 = $"VLOOKUP(A{r},'{nUnit}'!$A$3:$D$10,4,FALSE)";
            it.Cell(r, 4).Style.NumberFormat.Format = money;
            it.Cell(r, 5).FormulaA1 = $"C{r}*D{r}";
            it.Cell(r, 5).Style.NumberFormat.Format = money;
        }

        var totalRow = lastRow + 1;
        it.Cell(totalRow, 4).Value = ja ? "小計" : "Subtotal";
        it.Cell(totalRow, 4).Style.Font.Bold = true;
        // With the sample data the items sum to 15,041,000 (for example 21 × 285,000 = 5,985,000
        // for the frame).
        it.Cell(totalRow, 5).FormulaA1 = $"SUM(E{firstRow}:E{lastRow})";
        it.Cell(totalRow, 5).Style.NumberFormat.Format = money;
        it.Cell(totalRow, 5).Style.Font.Bold = true;
        it.Columns().AdjustToContents();

        // ---- Cost-summary (derived cost build-up from the work items) ------
        var cs = wb.Worksheets.Add(nCost);
        cs.Cell(1, 1).Value = ja ? "原価集計" : "Cost Summary";
        cs.Cell(1, 1).Style.Font.Bold = true;
        cs.Cell(1, 1).Style.Font.FontSize = 13;
        cs.Range(1, 1, 1, 2).Merge();

        void CsRow(int r, string label, string formula)
        {
            cs.Cell(r, 1).Value = label;
            cs.Cell(r, 2).FormulaA1 = formula;
            cs.Cell(r, 2).Style.NumberFormat.Format = money;
        }

        // Sheet names are quoted so the cross-sheet reference resolves for both the Japanese names
        // and the underscored English one.
        CsRow(3, ja ? "直接工事費" : "Direct cost", $"'{nItem}'!E{totalRow}");
        CsRow(4, ja ? "共通仮設費 (8%)" : "Common temp. (8%)", "B3*0.08");
        CsRow(5, ja ? "現場管理費 (10%)" : "Site mgmt (10%)", "B3*0.10");
        // General admin is charged on direct cost plus both overheads: (15,041,000 + 1,203,280 +
        // 1,504,100) × 0.12 = 2,129,805.6, giving a total cost of 19,878,185.6.
        CsRow(6, ja ? "一般管理費 (12%)" : "General admin (12%)", "(B3+B4+B5)*0.12");

        cs.Cell(7, 1).Value = ja ? "工事原価合計" : "Total cost";
        cs.Cell(7, 1).Style.Font.Bold = true;
        cs.Cell(7, 2).FormulaA1 = "SUM(B3:B6)";
        cs.Cell(7, 2).Style.NumberFormat.Format = money;
        cs.Cell(7, 2).Style.Font.Bold = true;
        cs.Columns().AdjustToContents();

        // ---- Quote & margin ------------------------------------------------
        // Keeps "quote from a margin" and "the margin the quote actually
        // yields" as separate computations.
        double targetMargin = 0.20;
        var qs = wb.Worksheets.Add(nQuote);
        qs.Cell(1, 1).Value = ja ? "見積・粗利" : "Quote & Margin";
        qs.Cell(1, 1).Style.Font.Bold = true;
        qs.Cell(1, 1).Style.Font.FontSize = 13;
        qs.Range(1, 1, 1, 2).Merge();

        qs.Cell(3, 1).Value = ja ? "工事原価" : "Construction cost";
        qs.Cell(3, 2).FormulaA1 = $"'{nCost}'!B7";
        qs.Cell(3, 2).Style.NumberFormat.Format = money;

        qs.Cell(4, 1).Value = ja ? "目標粗利率" : "Target margin";
        qs.Cell(4, 2).Value = targetMargin;
        qs.Cell(4, 2).Style.NumberFormat.Format = "0.0%";

        void QsRow(int r, string label, string formula, string fmt = "#,##0")
        {
            qs.Cell(r, 1).Value = label;
            qs.Cell(r, 2).FormulaA1 = formula;
            qs.Cell(r, 2).Style.NumberFormat.Format = fmt;
        }

        // Pricing divides by (1 − margin), so the margin is a share of the price, not a markup on
        // cost: 19,878,185.6 / 0.8 = 24,847,732. A margin of 100% in B4 divides by zero.
        QsRow(5, ja ? "見積金額（税抜）" : "Quote (excl. tax)", "B3/(1-B4)");
        QsRow(6, ja ? "粗利" : "Gross profit", "B5-B3");
        // Derived from the quote rather than copied from B4, so a hand-edited B5 shows the margin
        // it really yields (20.0% with the sample data).
        QsRow(7, ja ? "粗利率" : "Margin rate", "B6/B5", "0.0%");
        // Tax is taken on the pre-tax quote only: 2,484,773.2, for 27,332,505.2 including tax.
        QsRow(8, ja ? "消費税 (10%)" : "Tax (10%)", "B5*0.10");

        qs.Cell(9, 1).Value = ja ? "税込見積額" : "Quote (incl. tax)";
        qs.Cell(9, 1).Style.Font.Bold = true;
        qs.Cell(9, 2).FormulaA1 = "B5+B8";
        qs.Cell(9, 2).Style.NumberFormat.Format = money;
        qs.Cell(9, 2).Style.Font.Bold = true;
        qs.Columns().AdjustToContents();

        // Fills computed values for readers that don't recalculate; if the calculation fails, the
        // workbook is still returned with its formulas.
        try { wb.RecalculateAllFormulas(); } catch { /* best-effort */ }

        return wb;
    }
}
