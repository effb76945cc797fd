namespace InsightCommon.AI;

/// <summary>
/// A model the providers can use, with its public per-million-token prices (USD).
/// </summary>
public sealed record AiModelEntry(string Id, AiProviderType Provider, int MaxOutputTokens,
    decimal InputPricePerMillion, decimal OutputPricePerMillion)
{
    /// <summary>
    /// Example: 1,000,000 input and 200,000 output tokens on claude-sonnet-4-6 cost (3,000,000 +
    /// 3,000,000) / 1,000,000 = 6 USD. Each int multiplied by a decimal price is computed in
    /// decimal.
    /// </summary>
    public decimal CalculateCost(int inputTokens, int outputTokens)
        => (inputTokens * InputPricePerMillion + outputTokens * OutputPricePerMillion) / 1_000_000m;
}

public static class AiModelRegistry
{
    private static readonly AiModelEntry[] Models =
    [
        new("claude-sonnet-4-6", AiProviderType.Claude, 64_000, 3m, 15m),
        new("claude-opus-4-6", AiProviderType.Claude, 32_000, 5m, 25m),
        new("claude-haiku-4-5", AiProviderType.Claude, 64_000, 1m, 5m),
        new("gemini-2.5-flash", AiProviderType.Gemini, 65_536, 0.30m, 2.50m),
        new("gemini-2.5-pro", AiProviderType.Gemini, 65_536, 1.25m, 10m),
    ];

    /// <summary>
    /// Returns a new list in registration order each call. It is empty for a provider with no
    /// entry, such as Cli.
    /// </summary>
    public static IReadOnlyList<AiModelEntry> GetModelEntries(AiProviderType provider)
        => Models.Where(m => m.Provider == provider).ToList();

    /// <summary>null when the id is not registered.</summary>
    public static AiModelEntry? GetModel(string modelId)
        => Models.FirstOrDefault(m => string.Equals(m.Id, modelId, StringComparison.OrdinalIgnoreCase));
}
