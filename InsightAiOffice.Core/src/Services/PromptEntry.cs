/*
 * Defines an immutable prompt record with value equality across all five fields.
 */
namespace InsightAiOffice.Core.Services;

public record PromptEntry(string Id, string Title, string Content, string Category, DateTime CreatedAt);
