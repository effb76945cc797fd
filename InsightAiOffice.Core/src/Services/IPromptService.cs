/*
 * Contract for listing, adding and deleting prompts, with deletion by id.
 */
namespace InsightAiOffice.Core.Services;

public interface IPromptService
{
    IReadOnlyList<PromptEntry> GetPrompts();
    void AddPrompt(string title, string content, string category);
    void DeletePrompt(string id);
}
