/*
 * Four risk levels; an unset RiskLevel field reads as None, the zero value.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public enum RiskLevel
{
    None,
    Low,
    Medium,
    High
}
