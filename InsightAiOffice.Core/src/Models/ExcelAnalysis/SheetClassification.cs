/*
 * Collects per-sheet size, formula, validation and protection statistics, plus the names of
 * referenced and referencing sheets, alongside an assigned role and its confidence.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public class SheetClassification
{
    public string SheetName { get; set; } = "";
    /// <summary>
    /// A new classification starts as Unknown until a role is assigned.
    /// </summary>
    public SheetRole Role { get; set; } = SheetRole.Unknown;
    public double Confidence { get; set; }
    public int RowCount { get; set; }
    public int ColumnCount { get; set; }
    public int CellCount { get; set; }
    public int FormulaCount { get; set; }
    /// <summary>
    /// A percentage, not a fraction: 25 formulas in 200 cells gives 12.5, and zero cells yields 0
    /// instead of dividing by zero.
    /// </summary>
    public double FormulaRate => CellCount > 0 ? (double)FormulaCount / CellCount * 100 : 0;
    public int ExternalRefCount { get; set; }
    public int InboundRefCount { get; set; }
    public int ValidationCount { get; set; }
    public int ProtectedCellCount { get; set; }
    public bool HasPrintArea { get; set; }
    public bool IsHidden { get; set; }
    public int MergedRegionCount { get; set; }
    public int UniqueStyleCount { get; set; }
    public List<string> ReferencesTo { get; set; } = [];
    public List<string> ReferencedBy { get; set; } = [];
}

public enum SheetRole
{
    Source,
    Calc,
    Input,
    Output,
    Config,
    Scratch,
    Unknown
}
