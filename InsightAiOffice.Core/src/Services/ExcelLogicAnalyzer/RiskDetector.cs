using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.ExcelAnalysis;
namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>Detect risky spots (missed-fix risk, broken references, fragile configs).</summary>
public class RiskDetector
{
    /// <summary>Regex matching cell/range references, optionally prefixed with a sheet name.</summary>
    private static readonly Regex CellRefRegex = new(
        @"('[^']+'|[^\s!(),+\-*/=<>]+)!\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?|\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?",
        RegexOptions.Compiled);
    /// <summary>Numeric literals (not preceded by letters, digits, '_', '$' or a decimal point).</summary>
    private static readonly Regex NumRegex = new(
        @"(?<![A-Za-z0-9_$.])\d+(\.\d+)?(?![\w.])", RegexOptions.Compiled);
    /// <summary>Split a cell address into its column letters and row digits.</summary>
    private static readonly Regex AddrRegex = new(@"^\$?([A-Z]{1,3})\$?(\d+)$", RegexOptions.Compiled);
    /// <summary>Error tokens that mean the formula is broken: #REF!, #DIV/0!, #N/A, #VALUE!, #NAME?, #NUM!, #NULL!.</summary>
    private static readonly Regex ErrorRegex = new(
        @"#(REF|DIV/0|N/A|VALUE|NAME\?|NUM|NULL)!?", RegexOptions.Compiled);
    /// <summary>A workbook in brackets before a sheet name and "!": [Book.xlsx]Sheet1!, '[Book.xlsx]My Sheet'!, [1]Sheet1!.</summary>
    private static readonly Regex ExternalRefRegex = new(
        @"\[[^\[\]]+\][^\[\]!'""(),+\-*/&=<>^;:]*'?!", RegexOptions.Compiled);
    /// <summary>Volatile or dynamic-reference functions.</summary>
    private static readonly string[] VolatileFns = { "INDIRECT", "OFFSET", "RAND", "RANDBETWEEN", "NOW", "TODAY" };

    /// <summary>Scan the report for risky findings and return them sorted by severity.</summary>
    public List<RiskFinding> Detect(ExcelLogicReport report, bool isEnglish = false)
    {
        var found = new List<RiskFinding>();
        var entries = report.FormulaCatalog.Entries;

        // Risk: a copied cell whose formula deviates from the majority in its row/column is a likely copy/paste miss.
        found.AddRange(DetectInconsistent(entries, isEnglish));

        // Risk: formulas that evaluate to an error (#REF!, #DIV/0!, ...).
        var errorEntries = entries.Where(e => ErrorRegex.IsMatch(e.RawFormula)).ToList();
        if (errorEntries.Count > 0)
        {
            // One summary finding stands for all error formulas; Location shows only the first of
            // them.
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "Errors" : "エラー",
                Level = RiskLevel.High,
                Count = errorEntries.Count,
                Message = isEnglish
                    ? $"{errorEntries.Count} formula(s) contain broken references or calculation errors (e.g. #REF!). Need fixing."
                    : $"参照切れ・計算エラーを含む数式が {errorEntries.Count} 件あります（#REF! 等）。要修正。",
                Location = errorEntries[0].Location.ToString()
            });
        }

        // Risk: references that point to a different workbook.
        var external = entries.Where(e => ExternalRefRegex.IsMatch(e.RawFormula)).ToList();
        // A bracketed workbook name followed by a sheet counts as an external link; structured
        // table references such as Table1[Amount] do not.
        if (external.Count > 0)
        {
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "External links" : "外部リンク",
                Level = RiskLevel.Medium,
                Count = external.Count,
                Message = isEnglish
                    ? $"{external.Count} formula(s) reference other workbooks. Prone to breaking when files are moved or shared."
                    : $"他ブックを参照する数式が {external.Count} 件。ファイル移動・配布で壊れやすい。",
                Location = external[0].Location.ToString()
            });
        }

        // Risk: dynamic references built with INDIRECT/OFFSET.
        var dynamic = entries.Where(e => e.FunctionsUsed.Any(f =>
            VolatileFns.Contains(f.ToUpperInvariant()))).ToList();
        // Function names are upper-cased before the lookup, so lower- or mixed-case names still
        // match.
        if (dynamic.Count > 0)
        {
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "Fragile references" : "壊れやすい参照",
                Level = RiskLevel.Medium,
                Count = dynamic.Count,
                Message = isEnglish
                    ? $"{dynamic.Count} dynamic reference(s) such as INDIRECT/OFFSET. Easily broken by row inserts and slow to recalculate."
                    : $"INDIRECT/OFFSET 等の動的参照が {dynamic.Count} 件。行挿入で壊れやすく、再計算も重い。",
                Location = dynamic[0].Location.ToString()
            });
        }

        // Risk: numeric literals hardcoded inside formulas.
        var hardcoded = entries.Where(e => HasMagicNumber(e.RawFormula)).ToList();
        // A few literals are common, so this finding needs at least 3 formulas with hardcoded
        // numbers before it is reported.
        if (hardcoded.Count >= 3)
        {
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "Hardcoded values" : "ハードコード値",
                Level = RiskLevel.Low,
                Count = hardcoded.Count,
                Message = isEnglish
                    ? $"{hardcoded.Count} number(s) written directly in formulas (tax rates, coefficients, etc.). Risk of missed updates when values change."
                    : $"数式に直接書かれた数値（税率・係数等）が {hardcoded.Count} 件。値が変わると修正漏れの恐れ。",
                Location = hardcoded[0].Location.ToString()
            });
        }

        // Risk: circular references present.
        var circ = report.DependencyGraph.CircularRefs;
        if (circ.Count > 0)
        {
            // Location is the first cell of the first cycle, or empty when that cycle has no
            // cells.
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "Circular references" : "循環参照",
                Level = RiskLevel.High,
                Count = circ.Count,
                Message = isEnglish
                    ? $"{circ.Count} circular reference(s). Calculation results may become unstable."
                    : $"循環参照が {circ.Count} 箇所。計算結果が不安定になり得ます。",
                Location = circ[0].FirstOrDefault()?.ToString() ?? ""
            });
        }

        // Risk: chains that are too deep.
        if (report.DependencyGraph.MaxDepth >= 8)
        {
            found.Add(new RiskFinding
            {
                Category = isEnglish ? "Deep dependencies" : "深い依存",
                Level = RiskLevel.Low,
                Count = report.DependencyGraph.MaxDepth,
                Message = isEnglish
                    ? $"Dependency depth reaches {report.DependencyGraph.MaxDepth} levels. A single change ripples far and is hard to trace."
                    : $"依存の深さが最大 {report.DependencyGraph.MaxDepth} 段。1つの変更が遠くまで波及し追いにくい。",
                Location = ""
            });
        }

        // Sorting relies on the numeric order of RiskLevel, with High ahead of Low; ties are
        // broken by Count, which means depth for the deep-dependency finding.
        return found.OrderByDescending(r => r.Level).ThenByDescending(r => r.Count).ToList();
    }

    /// <summary>Find cells in the same row or column whose formula pattern deviates from the majority.</summary>
    private static IEnumerable<RiskFinding> DetectInconsistent(List<FormulaEntry> entries, bool isEnglish)
    {
        var found = new List<RiskFinding>();
        var rowLabel = isEnglish ? "row" : "行";
        var colLabel = isEnglish ? "column" : "列";
        // Rows and columns are grouped within each sheet so that cells with the same address on
        // different sheets are never compared.
        foreach (var sheet in entries.GroupBy(e => e.Location.SheetName))
        {
            // Same row in the same sheet — left-to-right patterns.
            foreach (var row in sheet.GroupBy(e => RowOf(e.Location.Address)).Where(g => g.Key > 0))
                AddIfOutlier(row.ToList(), rowLabel, found, isEnglish);
            // Same column in the same sheet — top-to-bottom patterns.
            foreach (var col in sheet.GroupBy(e => ColOf(e.Location.Address)).Where(g => g.Key.Length > 0))
                AddIfOutlier(col.ToList(), colLabel, found, isEnglish);
        }
        // Only the 8 findings with the most deviating cells are kept, so a large sheet cannot
        // flood the report with inconsistency findings.
        return found.OrderByDescending(f => f.Count).Take(8);
    }

    /// <summary>If <paramref name="cells"/> contains an outlier pattern, add a risk finding that names it.</summary>
    private static void AddIfOutlier(List<FormulaEntry> cells, string axis, List<RiskFinding> found, bool isEnglish)
    {
        // Fewer than 4 cells give no stable majority to compare against, so short rows and columns
        // are skipped.
        if (cells.Count < 4) return;
        var groups = cells.GroupBy(c => Normalize(c.RawFormula)).ToList();
        if (groups.Count < 2) return;  // all same
        var majority = groups.OrderByDescending(g => g.Count()).First();
        // The majority pattern must cover at least 60% of the cells; e.g. with 5 cells it needs 3
        // (3 >= 3.0), so a 2-2-1 split yields no finding.
        if (majority.Count() < cells.Count * 0.6) return;
        // Outliers are every cell outside the largest group, so they may span several different
        // patterns and are counted together.
        var outliers = cells.Where(c => Normalize(c.RawFormula) != majority.Key).ToList();
        // At most 34% may deviate, so one cell of 4 (25%) qualifies but 2 of 5 (40%) does not;
        // together with the 60% rule this reports only a clear majority with a few stray cells.
        if (outliers.Count == 0 || outliers.Count > cells.Count * 0.34) return;
        found.Add(new RiskFinding
        {
            Category = isEnglish ? "Formula inconsistency" : "数式の不一致",
            Level = RiskLevel.High,
            Count = outliers.Count,
            Message = isEnglish
                ? $"In the same {axis}, {majority.Count()} cells share an identical formula but {outliers.Count} cell(s) differ (likely a copy slip or overwrite mistake)."
                : $"同じ{axis}で {majority.Count()} セルが同一の式なのに、{outliers.Count} セルだけ式が違います（コピー崩れ・上書きミスの疑い）。",
            Location = outliers[0].Location.ToString()
        });
    }

    /// <summary>Abstract a formula for comparison by replacing cell addresses and numbers.</summary>
    private static string Normalize(string f)
        => NumRegex.Replace(CellRefRegex.Replace(f, "R"), "N").ToUpperInvariant();

    /// <summary>True when the formula contains rate/coefficient-shaped numbers (1 and 0 are excluded).</summary>
    private static bool HasMagicNumber(string formula)
    {
        // Cell references are removed first so the digits of an address such as B12 are not
        // counted as hardcoded numbers.
        var stripped = CellRefRegex.Replace(formula, "");
        return NumRegex.Matches(stripped).Any(m =>
            double.TryParse(m.Value, out var v) && v != 0 && v != 1);
    }

    /// <summary>Extract the row number from an A1-like address.</summary>
    private static int RowOf(string addr)
    {
        var m = AddrRegex.Match(addr);
        // Returns 0 when the address does not parse or the row overflows int; callers treat 0 as
        // "no row".
        return m.Success && int.TryParse(m.Groups[2].Value, out var r) ? r : 0;
    }

    /// <summary>Extract the column letters from an A1-like address.</summary>
    private static string ColOf(string addr)
    {
        var m = AddrRegex.Match(addr);
        return m.Success ? m.Groups[1].Value : "";
    }
}
