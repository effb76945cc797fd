namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// One risky spot found by RiskDetector.
/// </summary>
public class RiskFinding
{
    public string Category { get; set; } = "";
    public RiskLevel Level { get; set; }
    public int Count { get; set; }
    public string Message { get; set; } = "";
    public string Location { get; set; } = "";
}
