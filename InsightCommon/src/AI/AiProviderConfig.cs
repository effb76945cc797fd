using System.Text.Json;
using System.Text.Json.Serialization;

namespace InsightCommon.AI;

/// <summary>
/// Which AI provider a product uses ("claude", "cli" or "gemini"), kept as JSON beside the
/// product's other files.
/// </summary>
public sealed class AiProviderConfig
{
    public string Provider { get; set; } = "claude";

    [JsonIgnore]
    public AiProviderType ProviderType => Provider switch
    {
        "cli" => AiProviderType.Cli,
        "gemini" => AiProviderType.Gemini,
        _ => AiProviderType.Claude
    };

    /// <summary>A missing or unreadable file gives the default (Claude API).</summary>
    public static AiProviderConfig Load(string productCode)
    {
        try
        {
            var path = AppDataPaths.ProductFile(productCode, "ai-provider.json");
            if (File.Exists(path))
                return JsonSerializer.Deserialize<AiProviderConfig>(File.ReadAllText(path)) ?? new AiProviderConfig();
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new AiProviderConfig();
    }

    public void Save(string productCode)
        => File.WriteAllText(AppDataPaths.ProductFile(productCode, "ai-provider.json"), JsonSerializer.Serialize(this));
}
