/*
 * Groups the report's formula entries by a normalized shape, where cell references become □,
 * free-standing numbers become N and the text is upper-cased. It drops shapes that are only a bare
 * reference or empty, ranks the rest by summed PatternCount and turns the top 40 into rules
 * labelled by Describe. Row and column headers from each group refine the display name and fill an
 * empty condition. Validation rules are then appended until the list holds 55 rules, with ids
 * continuing from the formula rules.
 */
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// 計算式の正規形から「条件→処理」単位の業務ルールを機械的に抽出する。
/// LLM は使わず決定論的（同じ入力→同じルール、hallucination ゼロ）。
/// </summary>
public class BusinessRuleExtractor
{
    /// <summary>
    /// Matches A1-style references with optional $ anchors, an optional :range part and an optional
    /// sheet prefix, quoted or not, so 'Sales 2'!$B$3:C10 and B3 each collapse to a single □.
    /// </summary>
    private static readonly Regex CellRefRegex = new(
        @"('[^']+'|[^\s!(),+\-*/=<>]+)!\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?|\$?[A-Z]{1,3}\$?\d+(:\$?[A-Z]{1,3}\$?\d+)?",
        RegexOptions.Compiled);
    /// <summary>
    /// Runs after reference replacement, so row numbers are already gone; the lookbehind leaves
    /// digits that follow a letter, digit or underscore untouched, e.g. =□*1.08 becomes =□*N.
    /// </summary>
    private static readonly Regex NumRegex = new(@"(?<![A-Za-z0-9_])\d+(\.\d+)?", RegexOptions.Compiled);

    /// <summary>
    /// Describe tests these lists in a fixed priority: CondFns, then LookupFns, CondAggFns,
    /// GETPIVOTDATA, AggFns, DateFns, TextFns and RoundFns. A formula using both IF and SUM is
    /// therefore labelled a conditional branch.
    /// </summary>
    private static readonly string[] LookupFns = { "VLOOKUP", "HLOOKUP", "XLOOKUP", "LOOKUP", "INDEX", "MATCH" };
    private static readonly string[] CondAggFns = { "SUMIF", "SUMIFS", "COUNTIF", "COUNTIFS", "AVERAGEIF", "AVERAGEIFS" };
    private static readonly string[] AggFns = { "SUM", "SUBTOTAL", "AVERAGE", "COUNT", "COUNTA", "MAX", "MIN", "PRODUCT" };
    private static readonly string[] DateFns = { "TODAY", "NOW", "DATE", "EDATE", "EOMONTH", "DATEDIF", "YEAR", "MONTH", "DAY", "WORKDAY" };
    private static readonly string[] TextFns = { "CONCATENATE", "CONCAT", "TEXT", "LEFT", "RIGHT", "MID", "SUBSTITUTE", "TRIM" };
    private static readonly string[] RoundFns = { "ROUND", "ROUNDUP", "ROUNDDOWN", "INT", "TRUNC", "CEILING", "FLOOR" };
    private static readonly string[] CondFns = { "IF", "IFS", "IFERROR", "SWITCH" };

    public List<BusinessRule> Extract(ExcelLogicReport report, bool isEnglish = false)
    {
        var rules = new List<BusinessRule>();
        int id = 1;

        // =A1*B1 and =C5*D5 both normalize to =□*□ and land in one group; groups are then ordered
        // by their total PatternCount, largest first.
        var groups = report.FormulaCatalog.Entries
            .Where(e => !string.IsNullOrWhiteSpace(e.RawFormula))
            .GroupBy(e => Normalize(e.RawFormula))
            .Where(g => !IsPassthrough(g.Key))
            .OrderByDescending(g => g.Sum(e => e.PatternCount))
            .ToList();

        foreach (var g in groups.Take(40))
        {
            // The first entry stands for the whole group, supplying the formula text, example
            // address, column header and function list.
            var rep = g.First();
            int cnt = g.Sum(e => e.PatternCount);
            var (name, cond, action) = Describe(rep, isEnglish);
            // The row header is the first non-empty cleaned header across all entries in the
            // group, while the column header comes only from the representative.
            var rowHeader = g.Select(e => Clean(e.RowHeader)).FirstOrDefault(s => !string.IsNullOrEmpty(s)) ?? "";
            string colHeader = Clean(rep.ColHeader);
            string dispName = string.IsNullOrEmpty(rowHeader) ? name : (isEnglish ? $"{rowHeader} ({name})" : $"{rowHeader}（{name}）");
            // The column header replaces the condition only when Describe returned the
            // no-condition text, so parsed IF conditions and lookup or aggregation conditions are
            // kept.
            if (!string.IsNullOrEmpty(colHeader) && cond == NoCondition(isEnglish)) cond = isEnglish ? $"For \"{colHeader}\"" : $"「{colHeader}」について";

            // At most three distinct sheet names are shown, but cnt still sums patterns from every
            // sheet in the group.
            var sheets = g.Select(e => e.Location.SheetName).Where(s => !string.IsNullOrEmpty(s)).Distinct().Take(3).ToList();
            string loc = sheets.Count > 0
                ? (isEnglish ? $"{string.Join(" / ", sheets)} — {cnt} cells (e.g. {rep.Location.Address})" : $"{string.Join(" / ", sheets)} の {cnt} セル（例: {rep.Location.Address}）")
                : (isEnglish ? $"{cnt} cells (e.g. {rep.Location.Address})" : $"{cnt} セル（例: {rep.Location.Address}）");

            rules.Add(new BusinessRule
            {
                Id = id++, Name = dispName, Condition = cond, Action = action,
                SourceLocation = loc, Notes = Trunc(rep.RawFormula, 140),
            });
        }

        foreach (var v in report.ValidationRules)
        {
            // The 55 cap counts formula rules too, so after 40 formula rules at most 15 validation
            // rules fit.
            if (rules.Count >= 55) break;
            string? applied = v.AppliedTo?.ToString();
            // When AppliedTo is null or renders blank, SourceRange is used instead; the ?? ""
            // below covers a null SourceRange.
            if (string.IsNullOrWhiteSpace(applied)) applied = v.SourceRange;
            rules.Add(new BusinessRule
            {
                Id = id++,
                Name = isEnglish ? "Input rule" : "入力規則",
                Condition = string.IsNullOrEmpty(v.SourceRange)
                    ? (isEnglish ? $"Must satisfy the {v.Type} constraint" : $"{v.Type} 制約を満たすこと")
                    : (isEnglish ? "Select from the list in " + v.SourceRange : v.SourceRange + " のリストから選択"),
                Action = string.IsNullOrEmpty(v.ErrorMessage)
                    ? (isEnglish ? "Disallow values outside the rule" : "規定外の入力を禁止する") : v.ErrorMessage,
                SourceLocation = applied ?? "",
                Notes = v.Formula,
            });
        }
        return rules;
    }

    private static string Normalize(string formula)
    {
        // References must be replaced before numbers, otherwise their row digits would turn into
        // N.
        var s = CellRefRegex.Replace(formula, "□");
        s = NumRegex.Replace(s, "N");
        return s.ToUpperInvariant();
    }

    private static bool IsPassthrough(string normalized)
    {
        // A formula such as =Sheet2!B4 normalizes to =□ and only copies another cell, so it is not
        // treated as a rule.
        var t = normalized.TrimStart('=').Trim();
        return t == "□" || t.Length == 0;
    }

    public static string NoCondition(bool isEnglish) => isEnglish ? "(no condition)" : "（無条件）";

    private (string name, string condition, string action) Describe(FormulaEntry e, bool isEnglish)
    {
        // Upper-casing makes the list checks below case-insensitive.
        var fns = new HashSet<string>(e.FunctionsUsed.Select(x => x.ToUpperInvariant()));
        string formula = e.RawFormula;
        string none = NoCondition(isEnglish);

        if (fns.Overlaps(CondFns))
        {
            // ParseIf looks for the first "IF(" substring only; when it finds none, the generic
            // branch texts below are used.
            var (cond, then, els) = ParseIf(formula);
            if (isEnglish)
                return ("Conditional branch",
                        cond ?? "Branches by condition",
                        then != null ? "If true → " + Trunc(then, 36) + " / if false → " + Trunc(els ?? "(empty)", 36)
                                     : "Switches the value depending on the condition");
            return ("条件分岐",
                    cond ?? "条件により分岐",
                    then != null ? "成立時→" + Trunc(then, 36) + "／不成立時→" + Trunc(els ?? "(空)", 36)
                                 : "条件に応じて値を切り替える");
        }
        if (fns.Overlaps(LookupFns))
            return isEnglish
                ? ("Master lookup", "When the key value exists in another table", "Retrieves the matching data from another table by key")
                : ("マスタ参照", "キー値が別表に存在するとき", "キーで別の表から該当データを取得する");
        if (fns.Overlaps(CondAggFns))
            return isEnglish
                ? ("Conditional aggregation", "Only rows matching the given condition", "Aggregates matching data by sum, count, etc.")
                : ("条件付き集計", "指定条件に一致する行のみ", "条件に合うデータを合計・件数などで集計する");
        if (fns.Contains("GETPIVOTDATA"))
            return isEnglish
                ? ("Pivot reference", none, "Retrieves the matching value from a pivot table")
                : ("ピボット参照", none, "ピボットテーブルから該当値を取得する");
        if (fns.Overlaps(AggFns))
            return isEnglish
                ? ("Aggregation", none, "Aggregates the range by sum, average, max, etc.")
                : ("集計", none, "範囲の値を合計・平均・最大などで集計する");
        if (fns.Overlaps(DateFns))
            return isEnglish
                ? ("Date calculation", none, "Calculates dates and periods")
                : ("日付計算", none, "日付・期間を計算する");
        if (fns.Overlaps(TextFns) || formula.Contains('&'))
            return isEnglish
                ? ("Text processing", none, "Concatenates and formats text")
                : ("文字列処理", none, "文字列を結合・整形する");
        if (fns.Overlaps(RoundFns))
            return isEnglish
                ? ("Rounding", none, "Rounds, rounds up, or rounds down the result")
                : ("端数処理", none, "結果を四捨五入・切り上げ／切り捨てする");

        // Formulas without functions are classified by operator shape on the normalized text.
        if (e.FunctionsUsed.Count == 0)
        {
            // =A1*B1 becomes □*□ here, but spaces are kept, so A1 * B1 does not match the Contains
            // checks below.
            string t = Normalize(formula.TrimStart('='));
            // The ratio check runs before the multiplication check, so =A1*B1/C1 (□*□/□) is
            // reported as a ratio.
            if (Regex.IsMatch(t, @"\(\s*□\s*-\s*□\s*\)\s*/\s*□") || Regex.IsMatch(t, @"□\s*/\s*□"))
                return isEnglish
                    ? ("Ratio calculation", none, "Calculates a difference or ratio (e.g. gross margin, achievement rate)")
                    : ("比率計算", none, "差分や割合（率）を計算する（例: 粗利率・達成率）");
            if (t.Contains("□*□"))
                return isEnglish
                    ? ("Amount calculation", none, "Computes an amount by multiplication, e.g. quantity × unit price")
                    : ("金額計算", none, "数量×単価などの掛け算で金額を求める");
            if (t.Contains("□+□") || t.Contains("□-□"))
                return isEnglish
                    ? ("Add/subtract", none, "Adds or subtracts values")
                    : ("加減算", none, "値の加算・減算を行う");
            return isEnglish
                ? ("Formula", none, "Calculates using cell values")
                : ("計算", none, "セルの値を使って計算する");
        }
        // Functions are present but belong to none of the lists; up to three names are listed in
        // their original order.
        return isEnglish
            ? ("Calculation logic", none, "Calculation using " + string.Join(" / ", e.FunctionsUsed.Take(3)))
            : ("計算ロジック", none, string.Join("／", e.FunctionsUsed.Take(3)) + " を使った計算");
    }

    private static (string? cond, string? then, string? els) ParseIf(string formula)
    {
        int i = formula.IndexOf("IF(", StringComparison.OrdinalIgnoreCase);
        if (i < 0) return (null, null, null);
        // Tracing =IF(A1>0,B1,C1): i is 1, scanning starts at 4, and parts ends as A1>0, B1, C1.
        int start = i + 3, depth = 1;
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        for (int k = start; k < formula.Length; k++)
        {
            char c = formula[k];
            if (c == '(') depth++;
            else if (c == ')')
            {
                depth--;
                // The closing parenthesis that ends the IF is not appended. If the formula ends
                // before it, the last part is never added.
                if (depth == 0) { parts.Add(cur.ToString()); break; }
            }
            // Commas at deeper nesting, such as inside MAX(a,b), stay in the current part instead
            // of splitting it.
            if (depth == 1 && c == ',') { parts.Add(cur.ToString()); cur.Clear(); }
            else cur.Append(c);
        }
        string? cond = parts.Count > 0 ? Trunc(parts[0].Trim(), 56) : null;
        string? then = parts.Count > 1 ? Trunc(parts[1].Trim(), 56) : null;
        string? els = parts.Count > 2 ? Trunc(parts[2].Trim(), 56) : null;
        return (cond, then, els);
    }

    /// <summary>
    /// Null or empty input yields ""; a 40-character string with n=36 becomes its first 36
    /// characters plus "…".
    /// </summary>
    private static string Trunc(string s, int n) => string.IsNullOrEmpty(s) ? "" : (s.Length <= n ? s : s.Substring(0, n) + "…");

    private static string Clean(string header)
    {
        if (string.IsNullOrWhiteSpace(header)) return "";
        // Strips trailing ASCII colons, full-width colons and ideographic spaces, which often end
        // header labels.
        string t = header.Trim().TrimEnd(':', '：', '　').Trim();
        // An empty result here means no usable header: text that is over 20 characters, numeric,
        // or free of letters and digits is rejected.
        if (t.Length == 0 || t.Length > 20) return "";
        if (double.TryParse(t, out _)) return "";
        if (!t.Any(char.IsLetterOrDigit)) return "";
        return t;
    }
}
