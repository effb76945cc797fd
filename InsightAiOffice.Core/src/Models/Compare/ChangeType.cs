/*
 * Classifies a compared difference as modified, added or deleted content.
 */
namespace InsightAiOffice.Core.Models.Compare;

public enum ChangeType
{
    Modified,
    Added,
    Deleted
}
