using System.Text.Json;
using InsightAiOffice.Core.Services;

namespace InsightCommon.AI;

/// <summary>
/// Prompt presets: the product's built-in prompts followed by the user's own, which are kept as
/// JSON beside the product's other files.
/// </summary>
public sealed class PromptPresetService : IPromptService
{
    private readonly Func<IReadOnlyList<PromptEntry>> _builtIns;
    private readonly string _path;

    public PromptPresetService(string productCode, Func<IReadOnlyList<PromptEntry>> builtIns)
    {
        _builtIns = builtIns;
        _path = AppDataPaths.ProductFile(productCode, "prompts.json");
    }

    public IReadOnlyList<PromptEntry> GetPrompts() => _builtIns().Concat(LoadOwn()).ToList();

    public void AddPrompt(string title, string content, string category)
    {
        var own = LoadOwn();
        own.Add(new PromptEntry("user_" + Guid.NewGuid().ToString("N"), title, content, category, DateTime.Now));
        SaveOwn(own);
    }

    /// <summary>Only the user's own prompts can be deleted; a built-in id changes nothing.</summary>
    public void DeletePrompt(string id)
    {
        var own = LoadOwn();
        if (own.RemoveAll(p => p.Id == id) > 0) SaveOwn(own);
    }

    private List<PromptEntry> LoadOwn()
    {
        if (!File.Exists(_path)) return new List<PromptEntry>();
        try { return JsonSerializer.Deserialize<List<PromptEntry>>(File.ReadAllText(_path)) ?? new List<PromptEntry>(); }
        catch (JsonException) { return new List<PromptEntry>(); }
    }

    private void SaveOwn(List<PromptEntry> own) => File.WriteAllText(_path, JsonSerializer.Serialize(own));
}
