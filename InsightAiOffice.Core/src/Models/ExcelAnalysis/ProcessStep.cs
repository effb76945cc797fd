/*
 * Models one step of a calculation flow, with its inputs, outputs, originating formula and
 * equivalent code.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public class ProcessStep
{
    /// <summary>
    /// Order sequences the steps; nothing here enforces that values are unique.
    /// </summary>
    public int Order { get; set; }
    public StepType Type { get; set; }
    public string Action { get; set; } = "";
    public List<string> Inputs { get; set; } = [];
    public List<string> Outputs { get; set; } = [];
    public string SourceFormula { get; set; } = "";
    public string EquivalentCode { get; set; } = "";
}

public enum StepType
{
    Input,
    Transform,
    Decision,
    Output,
    Loop,
    Lookup,
    Aggregation
}
