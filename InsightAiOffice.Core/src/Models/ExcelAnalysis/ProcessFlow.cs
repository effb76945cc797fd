namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// AI genereeritud protsessivoog (name, description, steps, mermaidDiagram).
/// </summary>
public class ProcessFlow
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<ProcessStep> Steps { get; set; } = [];
    public string MermaidDiagram { get; set; } = "";
}
