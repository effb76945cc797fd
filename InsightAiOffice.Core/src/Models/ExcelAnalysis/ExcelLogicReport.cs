/*
 * Holds the full result of analysing one Excel workbook: sheet roles, dependency graph, named
 * ranges, validation rules, formula catalog, macro analysis, optional process flow and data model,
 * business rules, AI text and risks. Summary is not stored; each read calls BuildSummary, which
 * counts sheet roles and copies totals from the nested objects, so it reflects the lists as they
 * are at that moment. Migration complexity comes from the data model when it carries one,
 * otherwise from a point score over formulas, macros, circular references, depth and very complex
 * formulas.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// Kogu Excel failide analüüsi tulemus
/// </summary>
public class ExcelLogicReport
{
    public string FileName { get; set; } = "";
    public long FileSizeBytes { get; set; }
    /// <summary>
    /// Local time captured when the report object is constructed, not when the analysis finishes.
    /// </summary>
    public DateTime AnalyzedAt { get; set; } = DateTime.Now;

    // Lehed
    public List<SheetClassification> SheetClassifications { get; set; } = new();

    // Sõltuvusgraf
    public DependencyGraph DependencyGraph { get; set; } = new();

    // Defineeritud nimed
    public List<NamedRangeEntry> NamedRanges { get; set; } = new();

    // Valideerimisreeglid
    public List<ValidationRuleEntry> ValidationRules { get; set; } = new();

    // Valemid
    public FormulaCatalog FormulaCatalog { get; set; } = new();

    // Makrod
    public MacroAnalysisResult MacroAnalysis { get; set; } = new();

    // Protsessivoog
    public ProcessFlow? ProcessFlow { get; set; }

    // Andmemudel
    public DataModelProposal? DataModel { get; set; }

    // Äriloogika reeglid
    public List<BusinessRule> BusinessRules { get; set; } = new();

    // AI kokkuvõte
    public string AiSummary { get; set; } = "";
    public List<RiskFinding> Risks { get; set; } = new();

    // Statistika
    public AnalysisSummary Summary => BuildSummary();

    private AnalysisSummary BuildSummary()
    {
        return new AnalysisSummary
        {
            TotalSheets = SheetClassifications.Count,
            SourceSheets = SheetClassifications.Count(s => s.Role == SheetRole.Source),
            CalcSheets = SheetClassifications.Count(s => s.Role == SheetRole.Calc),
            InputSheets = SheetClassifications.Count(s => s.Role == SheetRole.Input),
            OutputSheets = SheetClassifications.Count(s => s.Role == SheetRole.Output),
            TotalFormulas = FormulaCatalog.TotalFormulaCount,
            UniquePatterns = FormulaCatalog.UniquePatternCount,
            HasMacros = MacroAnalysis.HasMacros,
            MacroProcedureCount = MacroAnalysis.TotalProcedureCount,
            CircularRefCount = DependencyGraph.CircularRefs.Count,
            MaxDependencyDepth = DependencyGraph.MaxDepth,
            NamedRangeCount = NamedRanges.Count,
            ValidationRuleCount = ValidationRules.Count,
            MigrationComplexity = DataModel?.Complexity ?? EstimateMigrationComplexity(),
            BusinessRuleCount = BusinessRules.Count
        };
    }

    /// <summary>
    /// Adds points: more than 100 formulas give 2 and more than 20 give 1, macros give 3, any
    /// circular reference gives 2, depth above 5 gives 1, and any very complex formula gives 2, for
    /// a maximum of 10. Example: 50 formulas plus macros give 1 + 3 = 4, which falls in the 4–6
    /// band and returns High.
    /// </summary>
    private MigrationComplexity EstimateMigrationComplexity()
    {
        var score = 0;
        score += FormulaCatalog.TotalFormulaCount > 100 ? 2 : (FormulaCatalog.TotalFormulaCount > 20 ? 1 : 0);
        score += MacroAnalysis.HasMacros ? 3 : 0;
        score += DependencyGraph.CircularRefs.Count > 0 ? 2 : 0;
        score += DependencyGraph.MaxDepth > 5 ? 1 : 0;
        // A missing VeryComplex key reads as 0, so an empty summary adds nothing.
        score += FormulaCatalog.ComplexitySummary.GetValueOrDefault(ComplexityLevel.VeryComplex) > 0 ? 2 : 0;

        return score switch
        {
            <= 1 => MigrationComplexity.Low,
            <= 3 => MigrationComplexity.Medium,
            <= 6 => MigrationComplexity.High,
            _ => MigrationComplexity.VeryHigh
        };
    }
}

public enum MigrationComplexity
{
    /// <summary>Lihtne — otsene port C# koodiks</summary>
    Low,
    /// <summary>Mõõdukas — vajab mõne valemitega tegelemist</summary>
    Medium,
    /// <summary>Keeruline — makrod, ringviited või palju valem</summary>
    High,
    /// <summary>Väga keeruline — kompleksne, nõuab palju refaktoreerimist</summary>
    VeryHigh
}

/// <summary>
/// Analüüsi kokkuvõte statistikana
/// </summary>
public class AnalysisSummary
{
    public int TotalSheets { get; set; }
    public int SourceSheets { get; set; }
    public int CalcSheets { get; set; }
    public int InputSheets { get; set; }
    public int OutputSheets { get; set; }
    public int TotalFormulas { get; set; }
    public int UniquePatterns { get; set; }
    public bool HasMacros { get; set; }
    public int MacroProcedureCount { get; set; }
    public int CircularRefCount { get; set; }
    public int MaxDependencyDepth { get; set; }
    public int NamedRangeCount { get; set; }
    public int ValidationRuleCount { get; set; }
    public MigrationComplexity MigrationComplexity { get; set; }
    public int BusinessRuleCount { get; set; }
}
