/*
 * Static helpers that turn one formula string into its function names, a category, a complexity
 * level, referenced sheet names, the deepest parenthesis nesting and a normalized pattern key.
 * Function names come from a regex that matches an identifier followed by "(", and both
 * ClassifyFormula and ClassifyComplexity build on ExtractFunctions. Categories come from a
 * case-insensitive lookup table in which any unlisted name counts as Custom. NormalizePattern
 * replaces cell references and then numbers, so formulas that differ only in addresses or
 * constants share one key, which FormulaCatalogService uses to count and deduplicate entries.
 */
using System.Text.RegularExpressions;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// Parses Excel formulas and classifies them by category using regex-based function extraction.
/// No AST required — lightweight keyword + pattern matching.
/// </summary>
public static partial class FormulaParser
{
    // ── category map ──────────────────────────────────────────────────────
    private static readonly Dictionary<string, FormulaCategory> FunctionCategoryMap
        = new(StringComparer.OrdinalIgnoreCase)
        {
            // Lookup
            ["VLOOKUP"] = FormulaCategory.Lookup, ["HLOOKUP"] = FormulaCategory.Lookup,
            ["INDEX"]   = FormulaCategory.Lookup, ["MATCH"]   = FormulaCategory.Lookup,
            ["XLOOKUP"] = FormulaCategory.Lookup, ["CHOOSE"]  = FormulaCategory.Lookup,
            ["LOOKUP"]  = FormulaCategory.Lookup,

            // Aggregate
            ["SUM"]     = FormulaCategory.Aggregate, ["SUMIF"]    = FormulaCategory.Aggregate,
            ["SUMIFS"]  = FormulaCategory.Aggregate, ["SUMPRODUCT"] = FormulaCategory.Aggregate,
            ["AVERAGE"] = FormulaCategory.Aggregate, ["AVERAGEIF"] = FormulaCategory.Aggregate,
            ["AVERAGEIFS"] = FormulaCategory.Aggregate,
            ["COUNT"]   = FormulaCategory.Aggregate, ["COUNTA"]  = FormulaCategory.Aggregate,
            ["COUNTIF"] = FormulaCategory.Aggregate, ["COUNTIFS"] = FormulaCategory.Aggregate,
            ["MAX"]     = FormulaCategory.Aggregate, ["MIN"]     = FormulaCategory.Aggregate,
            ["LARGE"]   = FormulaCategory.Aggregate, ["SMALL"]   = FormulaCategory.Aggregate,
            ["SUBTOTAL"] = FormulaCategory.Aggregate, ["AGGREGATE"] = FormulaCategory.Aggregate,

            // Conditional
            ["IF"]    = FormulaCategory.Conditional, ["IFS"]   = FormulaCategory.Conditional,
            ["SWITCH"] = FormulaCategory.Conditional, ["AND"]  = FormulaCategory.Conditional,
            ["OR"]    = FormulaCategory.Conditional, ["NOT"]   = FormulaCategory.Conditional,

            // Text
            ["CONCATENATE"] = FormulaCategory.Text, ["CONCAT"] = FormulaCategory.Text,
            ["TEXTJOIN"]    = FormulaCategory.Text, ["LEFT"]   = FormulaCategory.Text,
            ["RIGHT"]       = FormulaCategory.Text, ["MID"]    = FormulaCategory.Text,
            ["LEN"]         = FormulaCategory.Text, ["FIND"]   = FormulaCategory.Text,
            ["SEARCH"]      = FormulaCategory.Text, ["SUBSTITUTE"] = FormulaCategory.Text,
            ["REPLACE"]     = FormulaCategory.Text, ["TRIM"]   = FormulaCategory.Text,
            ["CLEAN"]       = FormulaCategory.Text, ["UPPER"]  = FormulaCategory.Text,
            ["LOWER"]       = FormulaCategory.Text, ["PROPER"] = FormulaCategory.Text,
            ["TEXT"]        = FormulaCategory.Text, ["VALUE"]  = FormulaCategory.Text,

            // Date
            ["DATE"]     = FormulaCategory.Date, ["DATEDIF"]  = FormulaCategory.Date,
            ["DATEVALUE"] = FormulaCategory.Date, ["TODAY"]   = FormulaCategory.Date,
            ["NOW"]      = FormulaCategory.Date, ["YEAR"]     = FormulaCategory.Date,
            ["MONTH"]    = FormulaCategory.Date, ["DAY"]      = FormulaCategory.Date,
            ["HOUR"]     = FormulaCategory.Date, ["MINUTE"]   = FormulaCategory.Date,
            ["SECOND"]   = FormulaCategory.Date, ["WORKDAY"]  = FormulaCategory.Date,
            ["NETWORKDAYS"] = FormulaCategory.Date, ["EOMONTH"] = FormulaCategory.Date,
            ["EDATE"]    = FormulaCategory.Date, ["WEEKDAY"]  = FormulaCategory.Date,
            ["WEEKNUM"]  = FormulaCategory.Date,

            // Financial
            ["PMT"]   = FormulaCategory.Financial, ["PPMT"]  = FormulaCategory.Financial,
            ["IPMT"]  = FormulaCategory.Financial, ["NPV"]   = FormulaCategory.Financial,
            ["IRR"]   = FormulaCategory.Financial, ["FV"]    = FormulaCategory.Financial,
            ["PV"]    = FormulaCategory.Financial, ["RATE"]  = FormulaCategory.Financial,
            ["NPER"]  = FormulaCategory.Financial,

            // Array
            ["FILTER"]    = FormulaCategory.Array, ["SORT"]  = FormulaCategory.Array,
            ["SORTBY"]    = FormulaCategory.Array, ["UNIQUE"] = FormulaCategory.Array,
            ["SEQUENCE"]  = FormulaCategory.Array, ["RANDARRAY"] = FormulaCategory.Array,

            // Reference / Context
            ["INDIRECT"]  = FormulaCategory.Reference, ["OFFSET"] = FormulaCategory.Reference,
            ["ADDRESS"]   = FormulaCategory.Reference, ["ROW"]    = FormulaCategory.Reference,
            ["COLUMN"]    = FormulaCategory.Reference, ["ROWS"]    = FormulaCategory.Reference,
            ["COLUMNS"]   = FormulaCategory.Reference,

            // Error handling
            ["IFERROR"]  = FormulaCategory.ErrorHandle, ["IFNA"]  = FormulaCategory.ErrorHandle,
            ["ISERROR"]  = FormulaCategory.ErrorHandle, ["ISNA"]  = FormulaCategory.ErrorHandle,
            ["ISBLANK"]  = FormulaCategory.ErrorHandle, ["ISERR"] = FormulaCategory.ErrorHandle,
            ["ERROR.TYPE"] = FormulaCategory.ErrorHandle,

            // Math
            ["ROUND"]    = FormulaCategory.Math, ["ROUNDUP"]  = FormulaCategory.Math,
            ["ROUNDDOWN"] = FormulaCategory.Math, ["INT"]     = FormulaCategory.Math,
            ["ABS"]      = FormulaCategory.Math, ["MOD"]      = FormulaCategory.Math,
            ["CEILING"]  = FormulaCategory.Math, ["FLOOR"]    = FormulaCategory.Math,
            ["POWER"]    = FormulaCategory.Math, ["SQRT"]     = FormulaCategory.Math,
        };

    // ── Function extraction ───────────────────────────────────────────────
    [GeneratedRegex(@"([A-Z_][A-Z0-9_.]*)\s*\(", RegexOptions.IgnoreCase)]
    private static partial Regex FunctionNameRegex();

    /// <summary>
    /// Each identifier followed by optional whitespace and "(" counts, including dotted names such
    /// as ERROR.TYPE; names are uppercased and then deduplicated in order of first appearance, so
    /// "=IF(SUM(A1)&gt;0,sum(B1),0)" yields ["IF","SUM"].
    /// </summary>
    public static List<string> ExtractFunctions(string formula)
    {
        return FunctionNameRegex()
            .Matches(formula)
            .Select(m => m.Groups[1].Value.ToUpperInvariant())
            .Distinct()
            .ToList();
    }

    /// <summary>Classify a formula by its dominant function category.</summary>
    public static FormulaCategory ClassifyFormula(string formula)
    {
        var functions = ExtractFunctions(formula);
        // With no function call the formula is plain arithmetic such as "=A1*B1+2", which is filed
        // as Math.
        if (functions.Count == 0) return FormulaCategory.Math; // pure arithmetic

        // Names missing from the table map to Custom, so a user-defined function forms its own
        // category; Distinct collapses repeated categories.
        var categories = functions
            .Select(f => FunctionCategoryMap.GetValueOrDefault(f, FormulaCategory.Custom))
            .Distinct()
            .ToList();

        // A single category is returned as is; three or more distinct categories are reported as
        // Mixed.
        if (categories.Count == 1) return categories[0];
        if (categories.Count > 2) return FormulaCategory.Mixed;

        // 2 distinct: if one is ErrorHandle wrapping, use the other
        var nonError = categories.Where(c => c != FormulaCategory.ErrorHandle).ToList();
        // With exactly two categories, an ErrorHandle wrapper gives way to the other, so
        // "=IFERROR(VLOOKUP(A1,T,2,0),0)" is Lookup, while SUM with IF leaves two non-error
        // categories and gives Mixed.
        return nonError.Count == 1 ? nonError[0] : FormulaCategory.Mixed;
    }

    /// <summary>Classify formula complexity based on nesting depth, function count, and dependency count.</summary>
    public static ComplexityLevel ClassifyComplexity(string formula, int dependencyCount = 0)
    {
        // dependencyCount defaults to 0, so a caller that passes only the formula, as
        // FormulaCatalogService does, never reaches VeryComplex.
        var functions = ExtractFunctions(formula);
        int nesting   = CountNestingDepth(formula);
        int fnCount   = functions.Count;

        if (dependencyCount > 100) return ComplexityLevel.VeryComplex;

        // Four or more distinct functions, nesting depth of four or more, or the text "{=" marks a
        // formula as Complex.
        if (fnCount >= 4 || nesting >= 4 || formula.Contains("{="))
            return ComplexityLevel.Complex;

        // Names are already uppercased, so the exact string comparisons work; "=SUMIFS(C:C,A:A,1)"
        // has one function and depth 1 yet is Medium because SUMIFS is listed, and
        // "=ROUND(SUM(A1:A3),2)" is Medium through two functions and depth 2.
        if (fnCount >= 2 || nesting >= 2 ||
            functions.Any(f => f is "SUMPRODUCT" or "SUMIFS" or "INDEX"))
            return ComplexityLevel.Medium;

        return ComplexityLevel.Simple;
    }

    // ── Reference extraction ──────────────────────────────────────────────
    [GeneratedRegex(@"(?:'(?<1>[^']+)'|(?<1>[\w.]+))!", RegexOptions.None)]
    private static partial Regex SheetRefRegex();

    /// <summary>
    /// Matches A1-style references with optional "$" anchors and an optional ":" range end, using
    /// one to three uppercase letters; without IgnoreCase, lowercase references are not matched.
    /// </summary>
    [GeneratedRegex(@"(\$?[A-Z]{1,3}\$?\d+)(:\$?[A-Z]{1,3}\$?\d+)?", RegexOptions.None)]
    private static partial Regex CellRefRegex();

    /// <summary>
    /// Matches an integer or decimal that has no letter before it and no letter or digit after it,
    /// so digits that trail column letters are not taken as numbers.
    /// </summary>
    [GeneratedRegex(@"(?<![A-Z])\d+(\.\d+)?(?![A-Z\d])", RegexOptions.None)]
    private static partial Regex NumberRegex();

    /// <summary>
    /// Quoted names are captured without their quotes, the Trim removes any stray quote, and empty
    /// captures and repeats are dropped.
    /// </summary>
    public static List<string> ExtractSheetReferences(string formula)
    {
        // Captures the sheet name before each "!": the text between quotes, or else the run of word
        // characters and dots, so "=SUM(Sheet2!A1)" gives "Sheet2".
        return SheetRefRegex()
            .Matches(formula)
            .Select(m => m.Groups[1].Value.Trim('\''))
            .Where(s => !string.IsNullOrEmpty(s))
            .Distinct()
            .ToList();
    }

    /// <summary>
    /// Returns the deepest level of open parentheses, ignoring any that sit inside double-quoted
    /// text; "=IF(A1,SUM(B1:B2),0)" gives 2.
    /// </summary>
    public static int CountNestingDepth(string formula)
    {
        int max = 0, depth = 0;
        bool inString = false;
        foreach (char ch in formula)
        {
            // Each quote flips the in-string state, so an escaped quote written as two quotes
            // flips it twice and leaves it unchanged.
            if (ch == '"') { inString = !inString; continue; }
            if (inString) continue;
            // The maximum is recorded on each opening parenthesis, since depth only rises there.
            if (ch == '(') { depth++; if (depth > max) max = depth; }
            else if (ch == ')') depth--;
        }
        return max;
    }

    /// <summary>Normalize formula for pattern equivalence: replace all cell refs and numbers.</summary>
    public static string NormalizePattern(string formula)
    {
        // References are replaced before numbers, so a whole range such as "B2:B10" becomes a
        // single REF and its row digits are never seen as numbers.
        string p = CellRefRegex().Replace(formula, "REF");
        // Continuing the trace, "=SUM(B2:B10)*0.1" becomes "=SUM(REF)*0.1" and then
        // "=SUM(REF)*NUM".
        p        = NumberRegex().Replace(p, "NUM");
        return p;
    }
}
