/*
 * Describes a defined name: what it refers to, its scope, how it is used and the cells that use
 * it.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public class NamedRangeEntry
{
    public string Name { get; set; } = "";
    public string RefersTo { get; set; } = "";
    /// <summary>
    /// A new entry defaults to workbook scope.
    /// </summary>
    public string Scope { get; set; } = "Workbook";
    public NamedRangeUsage Usage { get; set; }
    public List<CellAddress> UsedIn { get; set; } = [];
}

public enum NamedRangeUsage
{
    Constant,
    DataRange,
    ValidationSource,
    FormulaHelper,
    PrintArea,
    Unknown
}
