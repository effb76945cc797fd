namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// AI genereeritud puhas andmemudel Excel loogika põhjal
/// </summary>
public class DataModelProposal
{
    public List<TableDefinition> Tables { get; set; } = new();
    public List<TableRelationship> Relationships { get; set; } = new();
    public List<BusinessRule> ExtractedRules { get; set; } = new();
    public string ERDiagram { get; set; } = "";
    public string MigrationNotes { get; set; } = "";
    /// <summary>
    /// When set on a report's DataModel, this value replaces the estimate in AnalysisSummary; left
    /// null, the estimate is used.
    /// </summary>
    public MigrationComplexity? Complexity { get; set; }
}

/// <summary>
/// Tabeli definitsioon andmemudelis
/// </summary>
public class TableDefinition
{
    public string Name { get; set; } = "";
    public string SourceSheet { get; set; } = "";
    public List<ColumnDefinition> Columns { get; set; } = new();
    public List<string> PrimaryKeyColumns { get; set; } = new();
}

/// <summary>
/// Tulba definitsioon
/// </summary>
public class ColumnDefinition
{
    public string Name { get; set; } = "";
    public string SourceColumn { get; set; } = "";
    /// <summary>
    /// Defaults to "string" when no type is inferred.
    /// </summary>
    public string DataType { get; set; } = "string";
    public bool IsNullable { get; set; }
    public string ComputeExpression { get; set; } = "";
    public bool IsComputed { get; set; }
}

/// <summary>
/// Andmemudeli suhe
/// </summary>
public class TableRelationship
{
    public string FromTable { get; set; } = "";
    public string FromColumn { get; set; } = "";
    public string ToTable { get; set; } = "";
    public string ToColumn { get; set; } = "";
    /// <summary>
    /// Defaults to "ManyToOne" when no relation type is given.
    /// </summary>
    public string RelationType { get; set; } = "ManyToOne";
}

/// <summary>
/// Äriloogika reegel
/// </summary>
public class BusinessRule
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Condition { get; set; } = "";
    public string Action { get; set; } = "";
    public string SourceLocation { get; set; } = "";
    public string Notes { get; set; } = "";
}
