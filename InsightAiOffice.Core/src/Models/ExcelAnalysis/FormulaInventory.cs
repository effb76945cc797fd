/*
 * Enums that grade formula complexity in four steps and sort formulas into thirteen functional
 * categories.
 */
namespace InsightAiOffice.Core.Models.ExcelAnalysis;

public enum ComplexityLevel
{
    Simple,
    Medium,
    Complex,
    VeryComplex
}

public enum FormulaCategory
{
    Lookup,
    Aggregate,
    Conditional,
    Text,
    Date,
    Financial,
    Array,
    Reference,
    ErrorHandle,
    Custom,
    Math,
    Logical,
    Mixed
}
