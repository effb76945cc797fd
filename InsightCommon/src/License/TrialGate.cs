using System.Text.Json;

namespace InsightCommon.License;

/// <summary>
/// 機能ゲート：有償ライセンスまたは試用期間中なら利用可。
/// 試用期間はこの PC で最初に Init した日（保存された初回利用日）から数える。
/// </summary>
public static class TrialGate
{
    private static InsightLicenseManager? _license;
    private static int _trialDays;
    private static DateTime _firstUse;

    /// <summary>Raised with the feature key when a feature is refused.</summary>
    public static event Action<string>? UpgradeRequested;

    public static void Init(InsightLicenseManager license, string productName, int trialDays)
    {
        _license = license;
        _trialDays = trialDays;
        var path = InsightCommon.AppDataPaths.ProductFile(license.ProductCode, "trial.json");
        // Only a missing file starts a trial; one that cannot be read counts as a trial that has ended.
        if (!File.Exists(path))
        {
            _firstUse = DateTime.Today;
            File.WriteAllText(path, JsonSerializer.Serialize(_firstUse));
            return;
        }
        try
        {
            _firstUse = JsonSerializer.Deserialize<DateTime>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
            _firstUse = DateTime.MinValue;
        }
    }

    public static bool IsPaidActive => _license?.IsPaidActive == true;
    public static bool IsTrialActive => TrialDaysLeft > 0;
    public static bool IsEntitled => IsPaidActive || IsTrialActive;

    /// <summary>Never more than the trial's length, so a first-use date in the future adds no days.</summary>
    public static int TrialDaysLeft => _license == null ? 0 : Math.Clamp(_trialDays - (DateTime.Today - _firstUse.Date).Days, 0, _trialDays);

    public static bool RequireEntitled(string featureKey)
    {
        if (IsEntitled) return true;
        UpgradeRequested?.Invoke(featureKey);
        return false;
    }
}
