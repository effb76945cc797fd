/*
 * Holds the outcome of a macro scan: the result aggregates modules, and each module carries its
 * procedures, referenced names and raw code.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public class MacroModule
{
    public string ModuleName { get; set; } = "";
    /// <summary>
    /// An unassigned Type reads as Standard, the enum's zero value.
    /// </summary>
    public MacroModuleType Type { get; set; }
    public List<MacroProcedure> Procedures { get; set; } = [];
    public List<string> References { get; set; } = [];
    public string RawCode { get; set; } = "";
    public int LineCount { get; set; }
}

public class MacroAnalysisResult
{
    public bool HasMacros { get; set; }
    public List<MacroModule> Modules { get; set; } = [];
    public List<string> ExternalDependencies { get; set; } = [];
    /// <summary>
    /// These totals are stored values, not computed from Modules, so whatever fills the result has
    /// to keep them consistent.
    /// </summary>
    public int TotalProcedureCount { get; set; }
    public int TotalLineCount { get; set; }
    public RiskLevel OverallRisk { get; set; }
}

public enum MacroModuleType
{
    Standard,
    Class,
    UserForm,
    ThisWorkbook,
    Sheet
}

public enum ProcedureType
{
    Sub,
    Function,
    Property
}
