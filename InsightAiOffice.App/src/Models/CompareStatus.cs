namespace InsightAiOffice.App.Models;

/// <summary>
/// OnlyInLeft is a deletion and OnlyInRight an addition, seen from the left (old) file.
/// </summary>
public enum CompareStatus
{
    Same,
    Modified,
    OnlyInLeft,
    OnlyInRight
}
