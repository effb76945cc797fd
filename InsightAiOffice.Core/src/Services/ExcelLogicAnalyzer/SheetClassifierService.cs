/*
 * Classifies each worksheet of a Syncfusion workbook into a role with a confidence score, based on
 * sampled structural metrics. Classify first fills in per-sheet metrics: size, non-empty and
 * formula cells, merged regions, print area, styles and locked cells. A workbook-wide pass then
 * links sheets through the sheet names their formulas mention, and only after that are role and
 * confidence assigned. The order matters: roles read inbound reference counts, which exist only
 * once every sheet's outbound references are known, and confidence reads the role. Failures on a
 * single cell or a whole sheet are swallowed, so the affected metrics keep their defaults.
 */
using System.Linq;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

public class SheetClassifierService
{
    /// <summary>
    /// Returns one entry per worksheet in workbook order; an empty workbook gives an empty list.
    /// </summary>
    public List<SheetClassification> Classify(IWorkbook workbook)
    {
        var results = new List<SheetClassification>();

        foreach (var sheet in workbook.Worksheets)
        {
            // Any visibility other than Visible counts as hidden, and DetermineRole treats a
            // hidden sheet with no inbound references as Scratch.
            var classification = new SheetClassification
            {
                SheetName = sheet.Name,
                IsHidden = sheet.Visibility != WorksheetVisibility.Visible
            };

            AnalyzeBasicMetrics(sheet, classification);
            AnalyzeValidations(sheet, classification);
            AnalyzeFormatting(sheet, classification);

            results.Add(classification);
        }

        // Must run after every sheet has its entry, because inbound counts are built from the
        // outbound lists of all sheets.
        AnalyzeCrossReferences(workbook, results);

        // ロール推定
        foreach (var sc in results)
        {
            sc.Role = DetermineRole(sc);
            // Reads the Role set on the line above, so these two assignments cannot swap.
            sc.Confidence = CalculateConfidence(sc);
        }

        return results;
    }

    private void AnalyzeBasicMetrics(IWorksheet ws, SheetClassification sc)
    {
        try
        {
            var range = ws.UsedRange;
            // An empty used range returns early and leaves every metric at its default.
            if (range == null || range.LastRow < range.Row) return;

            sc.RowCount = range.LastRow - range.Row + 1;
            sc.ColumnCount = range.LastColumn - range.Column + 1;

            // 大規模シートは先頭1000行に制限して走査
            int scanMaxRow = Math.Min(range.Row + 999, range.LastRow);
            int scanMaxCol = range.LastColumn;

            int count = 0;
            int formulaCount = 0;
            int totalScanned = 0;

            for (int r = range.Row; r <= scanMaxRow; r++)
            {
                for (int c = range.Column; c <= scanMaxCol; c++)
                {
                    try
                    {
                        var cell = ws.Range[r, c];
                        // A cell counts as non-empty only if its value exists and does not render
                        // as an empty string; formula cells are counted separately, so a formula
                        // cell with a value adds to both counts.
                        if (cell.Value != null && cell.Value.ToString() != "")
                            count++;
                        if (cell.HasFormula)
                            formulaCount++;
                        totalScanned++;
                    }
                    catch { /* セル単位でスキップ */ }
                }
            }

            // 全体に外挿
            double ratio = sc.RowCount > 0 && (scanMaxRow - range.Row + 1) > 0
                ? (double)sc.RowCount / (scanMaxRow - range.Row + 1)
                : 1.0;
            // Counts come from at most the first 1000 rows and are scaled by total rows over
            // scanned rows: a used range of rows 1 to 5000 scans rows 1 to 1000, giving ratio 5,
            // so 300 non-empty cells become a CellCount of 1500, while a sheet of 1000 rows or
            // fewer gets ratio 1.
            sc.CellCount = (int)(count * ratio);
            sc.FormulaCount = (int)(formulaCount * ratio);

            // Merged regions are counted over the whole sheet, not only the sampled rows, and a
            // null collection gives 0.
            sc.MergedRegionCount = ws.MergedCells?.Length ?? 0;

            try
            {
                // Any non-empty print area string sets the flag, and a null PageSetup reads as no
                // print area.
                sc.HasPrintArea = !string.IsNullOrEmpty(ws.PageSetup?.PrintArea);
            }
            catch
            {
                sc.HasPrintArea = false; // 一部のファイルでプリントエリア取得失敗
            }
        }
        catch
        {
            // シート全体の解析失敗時はデフォルト値で継続
        }
    }

    private void AnalyzeValidations(IWorksheet ws, SheetClassification sc)
    {
        // 入力規則カウント（安全側で0に寄せて誤検出を避ける）
        sc.ValidationCount = 0;
    }

    /// <summary>
    /// Counts cells with data validation over the whole used range with no row cap, skipping cells
    /// that throw, and sets the count to 0 on any sheet-level failure.
    /// </summary>
    private void AnalyzeValidations_Legacy(IWorksheet ws, SheetClassification sc)
    {
        try
        {
            var range = ws.UsedRange;
            if (range == null) return;

            int vCount = 0;
            foreach (IRange r in range.Cells)
            {
                try
                {
                    if (r.HasDataValidation) vCount++;
                }
                catch { /* 個別セル失敗はスキップ */ }
            }
            sc.ValidationCount = vCount;
        }
        catch
        {
            sc.ValidationCount = 0;
        }
    }

    private void AnalyzeFormatting(IWorksheet ws, SheetClassification sc)
    {
        try
        {
            var range = ws.UsedRange;
            if (range == null) return;

            var styles = new HashSet<string>();
            int lockedCount = 0;

            // Styles and locked cells are sampled from the first 200 rows only and are not
            // extrapolated, unlike the counts in AnalyzeBasicMetrics.
            int scanMaxRow = Math.Min(range.Row + 199, range.LastRow);

            for (int r = range.Row; r <= scanMaxRow; r++)
            {
                for (int c = range.Column; c <= range.LastColumn; c++)
                {
                    try
                    {
                        var cell = ws.Range[r, c];
                        // Two cells share a style here when font name, size, bold flag, color
                        // index and horizontal alignment all match; any other formatting
                        // difference is not part of the key.
                        var styleKey =
                            $"{cell.CellStyle.Font.FontName}|{cell.CellStyle.Font.Size}|{cell.CellStyle.Font.Bold}|{cell.CellStyle.ColorIndex}|{cell.CellStyle.HorizontalAlignment}";
                        styles.Add(styleKey);

                        // The style's Locked flag is counted without checking whether the sheet is
                        // protected.
                        if (cell.CellStyle.Locked)
                            lockedCount++;
                    }
                    catch { /* セル単位でスキップ */ }
                }
            }

            sc.UniqueStyleCount = styles.Count;
            sc.ProtectedCellCount = lockedCount;
        }
        catch
        {
            // シート単位で失敗していてもデフォルト値で継続
        }
    }

    /// <summary>
    /// Scans formulas in the first 500 rows of each sheet, records which other sheets of this
    /// workbook they name, and then derives each sheet's inbound references from those lists.
    /// </summary>
    private void AnalyzeCrossReferences(IWorkbook workbook, List<SheetClassification> results)
    {
        // シート名リストを準備（大文字小文字無視）
        var sheetNames = results.Select(r => r.SheetName)
                                .ToHashSet(StringComparer.OrdinalIgnoreCase);

        foreach (var sc in results)
        {
            try
            {
                // Looks the worksheet up again by name, because the classification holds only the
                // name.
                var worksheet = workbook.Worksheets[sc.SheetName];
                if (worksheet == null) continue;
                
                var range = worksheet.UsedRange;
                if (range == null) continue;

                var referencedSheetsOfThis = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int scanMaxRow = Math.Min(range.Row + 499, range.LastRow);

                for (int r = range.Row; r <= scanMaxRow; r++)
                {
                    for (int c = range.Column; c <= range.LastColumn; c++)
                    {
                        try
                        {
                            var cell = worksheet.Range[r, c];
                            if (!cell.HasFormula) continue;
                            
                            var formula = cell.Formula;
                            if (string.IsNullOrEmpty(formula)) continue;

                            var refs = FormulaParser.ExtractSheetReferences(formula);
                            foreach (var refSheetName in refs)
                            {
                                // Only names of sheets in this workbook count, compared ignoring
                                // case; references from a sheet to itself and names matching no
                                // sheet are dropped.
                                if (sheetNames.Contains(refSheetName) && !refSheetName.Equals(sc.SheetName, StringComparison.OrdinalIgnoreCase))
                                {
                                    referencedSheetsOfThis.Add(refSheetName);
                                }
                            }
                        }
                        catch { /* セル単位で失敗時はスキップ */ }
                    }
                }
                
                sc.ReferencesTo = referencedSheetsOfThis.ToList();
                sc.ExternalRefCount = referencedSheetsOfThis.Count; // 重複除いたシート数

            }
            catch
            {
                // シート単位で失敗時はデフォルト
            }
        }

        // InboundRefCount（ReferencedBy）の計算
        foreach (var sc in results)
        {
            // Inbound references are the sheets whose outbound list contains this name: if A and B
            // both reference C, C gets ReferencedBy [A, B] and an InboundRefCount of 2.
            sc.ReferencedBy = results
                .Where(r => r.ReferencesTo.Contains(sc.SheetName, StringComparer.OrdinalIgnoreCase))
                .Select(r => r.SheetName)
                .ToList();

            sc.InboundRefCount = sc.ReferencedBy.Count;
        }
    }

    /// <summary>
    /// Rules are checked in order and the first match wins: a hidden sheet nobody references is
    /// Scratch even if it is full of formulas, and a sheet of 30 rows or fewer read by two or more
    /// sheets is Config before any formula-rate rule is reached.
    /// </summary>
    private SheetRole DetermineRole(SheetClassification sc)
    {
        if (sc.IsHidden && sc.InboundRefCount == 0)
            return SheetRole.Scratch;

        if (sc.RowCount <= 30 && sc.InboundRefCount >= 2 && sc.FormulaRate < 20)
            return SheetRole.Config;

        if (sc.ValidationCount >= 3 || (sc.ValidationCount > 0 && sc.ProtectedCellCount > sc.CellCount * 0.3))
            return SheetRole.Input;

        if (sc.FormulaRate > 30)
            return SheetRole.Calc;

        if (sc.HasPrintArea && sc.UniqueStyleCount > 10 && sc.MergedRegionCount > 3)
            return SheetRole.Output;

        if (sc.FormulaRate < 5 && sc.RowCount > 10)
            return SheetRole.Source;

        // Reached only when no earlier rule matched; an empty sheet is Scratch here, while a
        // non-empty one falls through to the Calc and Source checks below.
        if (sc.CellCount == 0)
            return SheetRole.Scratch;

        if (sc.FormulaRate > 15)
            return SheetRole.Calc;

        return SheetRole.Source; // default fallback as Source
    }

    private double CalculateConfidence(SheetClassification sc)
    {
        // Switch arms are tried top to bottom, so each guarded arm must come before the unguarded
        // arm for the same role: a Calc sheet with FormulaRate 60 gets 0.95 and one with 40 gets
        // 0.7, while any role not listed gets 0.5.
        return sc.Role switch
        {
            SheetRole.Source when sc.FormulaRate < 2 && sc.RowCount > 50 => 0.95,
            SheetRole.Source => 0.7,
            SheetRole.Calc when sc.FormulaRate > 50 => 0.95,
            SheetRole.Calc => 0.7,
            SheetRole.Input when sc.ValidationCount >= 5 => 0.9,
            SheetRole.Input => 0.7,
            SheetRole.Output when sc.HasPrintArea => 0.85,
            SheetRole.Output => 0.65,
            SheetRole.Config when sc.InboundRefCount >= 3 => 0.9,
            SheetRole.Config => 0.7,
            SheetRole.Scratch when sc.IsHidden => 0.9,
            SheetRole.Scratch => 0.6,
            _ => 0.5
        };
    }
}
