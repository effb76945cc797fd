/*
 * Contract for comparing two files by path and returning the changes found.
 */
using InsightAiOffice.Core.Models.Compare;

namespace InsightAiOffice.Core.Services.Compare;

public interface IDocumentDiffService
{
    IReadOnlyList<string> SupportedExtensions { get; }

    List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath);
}
