namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// One Sub, Function or Property found in a VBA module.
/// </summary>
public class MacroProcedure
{
    public string Name { get; set; } = "";
    public ProcedureType Type { get; set; }
    public string RawCode { get; set; } = "";
    public int LineCount { get; set; }
    /// <summary>
    /// "" when the procedure is not an event or auto-run handler.
    /// </summary>
    public string Trigger { get; set; } = "";
    public List<string> CalledProcedures { get; set; } = [];
    public List<string> CellsRead { get; set; } = [];
    public List<string> CellsWritten { get; set; } = [];
    public List<string> ExternalCalls { get; set; } = [];
    public RiskLevel SecurityRisk { get; set; }
}
