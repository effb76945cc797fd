/*
 * Describes one data-validation rule: the range it covers, its kind, formula or source range, and
 * user messages.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public class ValidationRuleEntry
{
    /// <summary>
    /// Starts as a CellRange built from three empty strings, so a new entry has a non-null range.
    /// </summary>
    public CellRange AppliedTo { get; set; } = new("", "", "");
    public ValidationRuleType Type { get; set; }
    public string Formula { get; set; } = "";
    public string SourceRange { get; set; } = "";
    public string InputMessage { get; set; } = "";
    public string ErrorMessage { get; set; } = "";
    public int AffectedCellCount { get; set; }
}

public enum ValidationRuleType
{
    List,
    WholeNumber,
    Decimal,
    Date,
    TextLength,
    Custom,
    Time
}
