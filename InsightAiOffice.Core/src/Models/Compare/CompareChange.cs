namespace InsightAiOffice.Core.Models.Compare;

/// <summary>
/// One difference between the left (old) and right (new) file, as every diff service reports it.
/// </summary>
public class CompareChange
{
    public string Location { get; set; } = "";
    public string Category { get; set; } = "";
    public ChangeType Type { get; set; }
    public string? OldValue { get; set; }
    public string? NewValue { get; set; }
    public string? OldMetadata { get; set; }
    public string? NewMetadata { get; set; }
}
