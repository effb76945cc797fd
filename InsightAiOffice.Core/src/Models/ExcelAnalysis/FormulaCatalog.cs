namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// Valemite kataloog - kõik leitud valemi üldistatud mustri ja klassifikatsiooniga
/// </summary>
public class FormulaCatalog
{
    public int UniquePatternCount { get; set; }
    /// <summary>
    /// Read directly into the summary and the migration score, so it must be set by whoever fills
    /// the catalogue rather than derived from Entries.
    /// </summary>
    public int TotalFormulaCount { get; set; }
    public List<FormulaEntry> Entries { get; set; } = new();
    public Dictionary<FormulaCategory, int> CategorySummary { get; set; } = new();
    /// <summary>
    /// Only the VeryComplex count is used by the migration score.
    /// </summary>
    public Dictionary<ComplexityLevel, int> ComplexitySummary { get; set; } = new();

    /// <summary>
    /// Valemi funktsioonid sageduse järjekorras
    /// </summary>
    public List<FunctionUsage> TopFunctions { get; set; } = new();
}

/// <summary>
/// Individuaalne valemi kirje
/// </summary>
public class FormulaEntry
{
    public CellAddress Location { get; set; } = new("", "");
    public string RawFormula { get; set; } = "";
    public List<string> FunctionsUsed { get; set; } = new();
    public List<CellAddress> InputCells { get; set; } = new();
    public string Description { get; set; } = "";
    public string EquivalentLogic { get; set; } = "";
    public FormulaCategory Category { get; set; }
    public ComplexityLevel Complexity { get; set; }

    /// <summary>
    /// Mitu lahtrit jagavad sama mustrit (korraldamise jaoks)
    /// </summary>
    public int PatternCount { get; set; } = 1;

    /// <summary>
    /// Kuvatakse vihjena / sisulise selgituse jaoks
    /// </summary>
    public string RowHeader { get; set; } = "";
    public string ColHeader { get; set; } = "";
}

/// <summary>
/// Funktsiooni kasutuse statistika
/// </summary>
public class FunctionUsage
{
    public string FunctionName { get; set; } = "";
    public int Count { get; set; }
    public FormulaCategory Category { get; set; }
}
