namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// Lahtrite vaheline sõltuvusgraf - mis sõltub mis eest
/// </summary>
public class DependencyGraph
{
    public List<CellDependency> Nodes { get; set; } = new();
    /// <summary>
    /// Cells that feed the graph.
    /// </summary>
    public List<CellAddress> EntryPoints { get; set; } = new();  // Allikate lahtrid
    /// <summary>
    /// Final output cells.
    /// </summary>
    public List<CellAddress> Terminals { get; set; } = new();     // Lõppu väljundlahtrid
    /// <summary>
    /// Each inner list holds the cells of one reference cycle; its count feeds CircularRefCount and
    /// the migration score.
    /// </summary>
    public List<List<CellAddress>> CircularRefs { get; set; } = new();
    /// <summary>
    /// A depth above 5 adds one point to the migration score.
    /// </summary>
    public int MaxDepth { get; set; }
    public List<CrossSheetDependency> CrossSheetDependencies { get; set; } = new();
}

/// <summary>
/// Individuaalne lahtri sõltuvus
/// </summary>
public class CellDependency
{
    public CellAddress Cell { get; set; } = new("", "");
    public string Formula { get; set; } = "";
    public List<CellAddress> Precedents { get; set; } = new();   // Mis mõjutab seda lahtrit
    public List<CellAddress> Dependents { get; set; } = new();   // Mida see lahter mõjutab
    public int Depth { get; set; }
    public bool IsCircular { get; set; }
}

/// <summary>
/// Sõltuvus üle lehte piiri
/// </summary>
public class CrossSheetDependency
{
    public string SourceSheet { get; set; } = "";
    public string TargetSheet { get; set; } = "";
    public int ReferenceCount { get; set; }
    public List<string> SampleFormulas { get; set; } = new();
}
