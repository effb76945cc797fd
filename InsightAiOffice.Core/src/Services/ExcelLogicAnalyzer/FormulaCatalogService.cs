using InsightAiOffice.Core.Models.ExcelAnalysis;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// Builds a FormulaCatalog by scanning all worksheets and classifying every formula.
/// </summary>
public class FormulaCatalogService
{
    /// <summary>
    /// Scans every worksheet cell by cell. A cell that throws while being read or classified is
    /// skipped and left out of every count.
    /// </summary>
    public FormulaCatalog Build(IWorkbook workbook)
    {
        var catalog = new FormulaCatalog();
        var entries = new List<FormulaEntry>();

        // Count occurrences of each normalized pattern for PatternCount
        var patternCounterMap = new Dictionary<string, int>();
        // Function names come back upper-cased from ExtractFunctions, so case-insensitive keys
        // only add safety here.
        var funcCounter = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        foreach (IWorksheet sheet in workbook.Worksheets)
        {
            IRange? used = sheet.UsedRange;
            if (used == null) continue;

            // Scan up to 2000 rows to avoid huge sheets
            int maxRow = Math.Min(used.Row + 1999, used.LastRow);
            // Only rows are capped. Every column in the used range is still scanned, so a wide
            // sheet can reach 2000 times its column count in cells.
            int maxCol = used.LastColumn;

            for (int r = used.Row; r <= maxRow; r++)
            {
                for (int c = used.Column; c <= maxCol; c++)
                {
                    try
                    {
                        IRange cell = sheet.Range[r, c];
                        if (!cell.HasFormula) continue;
                        string formula = cell.Formula;
                        if (string.IsNullOrEmpty(formula)) continue;

                        var functions = FormulaParser.ExtractFunctions(formula);
                        var category  = FormulaParser.ClassifyFormula(formula);
                        var complexity = FormulaParser.ClassifyComplexity(formula);
                        var sheetRefs = FormulaParser.ExtractSheetReferences(formula);

                        // Pattern key
                        string pattern = FormulaParser.NormalizePattern(formula);
                        // A missing key leaves pc at 0, so the first occurrence stores 1.
                        patternCounterMap.TryGetValue(pattern, out int pc);
                        patternCounterMap[pattern] = pc + 1;

                        // Function counter
                        foreach (var fn in functions)
                        {
                            funcCounter.TryGetValue(fn, out int fc);
                            funcCounter[fn] = fc + 1;
                        }

                        // InputCells holds sheet names only, with an empty address. Headers are
                        // looked for only inside the used range, starting at its first column and
                        // first row.
                        var entry = new FormulaEntry
                        {
                            Location   = new CellAddress(sheet.Name, cell.AddressLocal),
                            RawFormula = formula,
                            Category   = category,
                            FunctionsUsed = functions,
                            InputCells = sheetRefs.Select(s => new CellAddress(s, "")).ToList(),
                            Complexity = complexity,
                            RowHeader  = FindRowHeader(sheet, r, c, used.Column),   // horizontal: left col
                            ColHeader  = FindColHeader(sheet, r, c, used.Row),   // vertical:   top row
                        };

                        entries.Add(entry);
                        // Counts every formula cell, duplicates included. UniquePatternCount
                        // counts only the distinct patterns.
                        catalog.TotalFormulaCount++;
                    }
                    catch { /* skip */ }
                }
            }
        }

        // After scan: assign PatternCount to each entry
        foreach (var entry in entries)
        {
            // The pattern is recomputed from RawFormula. It gives the same key as the scan, so the
            // fallback of 1 should never be used.
            string pat = FormulaParser.NormalizePattern(entry.RawFormula);
            entry.PatternCount = patternCounterMap.GetValueOrDefault(pat, 1);
        }

        // Deduplicate: keep one representative per unique normalized pattern
        var seen = new HashSet<string>();
        var uniqueEntries = new List<FormulaEntry>();
        foreach (var entry in entries)
        {
            string pat = FormulaParser.NormalizePattern(entry.RawFormula);
            // The first entry in scan order stands for its pattern, so the representative is the
            // top-left occurrence on the earliest sheet.
            if (seen.Add(pat))
                uniqueEntries.Add(entry);
        }

        catalog.Entries            = uniqueEntries;
        catalog.UniquePatternCount = uniqueEntries.Count;

        // The category and complexity summaries count all entries, not just the deduplicated ones.
        // Their totals therefore equal TotalFormulaCount.
        catalog.CategorySummary = entries
            .GroupBy(e => e.Category)
            .ToDictionary(g => g.Key, g => g.Count());

        catalog.ComplexitySummary = entries
            .GroupBy(e => e.Complexity)
            .ToDictionary(g => g.Key, g => g.Count());

        // Ties in count keep dictionary order after OrderByDescending, so which function takes
        // 20th place among equals is not fixed. Appending "()" makes the name parse as a function
        // call, so its own category is returned.
        catalog.TopFunctions = funcCounter
            .OrderByDescending(kv => kv.Value)
            .Take(20)
            .Select(kv => new FunctionUsage
            {
                FunctionName = kv.Key,
                Count        = kv.Value,
                Category     = FormulaParser.ClassifyFormula(kv.Key + "()")
            })
            .ToList();

        return catalog;
    }

    /// <summary>
    /// Walk LEFT to find the nearest horizontal context label for a formula cell.
    /// </summary>
    private static string FindRowHeader(IWorksheet ws, int row, int col, int firstCol)
    {
        // Walk leftward up to 30 cells, returning the first non-empty header cell
        int searchStart = Math.Max(firstCol, col - 30);
        // Looks at up to 30 cells to the left, nearest first, and stops at the first usable label.
        // For col 40 and firstCol 1 it checks columns 39 down to 10.
        for (int c = col - 1; c >= searchStart; c--)
        {
            var raw = LabelOf(ws, row, c);
            if (raw != null) return raw;
        }

        return "";
    }

    /// <summary>
    /// Walk UP to find the nearest vertical context label for a formula cell.
    /// </summary>
    private static string FindColHeader(IWorksheet ws, int row, int col, int firstRow)
    {
        // Walk upward up to 30 cells, returning the first non-empty header cell
        int searchStart = Math.Max(firstRow, row - 30);
        // Looks at up to 30 rows upward, nearest first, and never above the first row of the used
        // range.
        for (int r = row - 1; r >= searchStart; r--)
        {
            var raw = LabelOf(ws, r, col);
            if (raw != null) return raw;
        }

        return "";
    }

    /// <summary>
    /// Returns null for any cell that is not usable as a label. That covers formulas, blank text,
    /// numbers, text longer than 24 characters after trimming, and cells that throw.
    /// </summary>
    private static string? LabelOf(IWorksheet ws, int row, int col)
    {
        try
        {
            var cell = ws.Range[row, col];
            if (cell.HasFormula) return null; // formula = data, not header

            var text = cell.DisplayText;
            if (string.IsNullOrWhiteSpace(text)) return null;

            // Strips a trailing ASCII or full-width colon, so "Total:" and "Total：" both become
            // "Total".
            text = text.Trim().TrimEnd(':', '：').Trim();
            if (text.Length == 0 || text.Length > 24) return null;
            // Uses the current culture, so which strings count as numeric depends on the locale.
            if (double.TryParse(text, out _)) return null; // pure numeric = data row
            return text;
        }
        catch { return null; }
    }
}
