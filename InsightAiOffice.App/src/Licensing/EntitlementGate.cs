/*
 * Exposes the app's feature gating as static members that forward to the shared TrialGate. Init
 * registers the license manager with the product name and a 30-day trial, and the status
 * properties and RequireEntitled then read that shared state.
 */
using InsightCommon.License;

namespace InsightAiOffice.App.Licensing;

/// <summary>
/// AI Office の機能ゲート。共通ライセンス（InsightCommon.License）の判定に委譲する。
/// </summary>
public static class EntitlementGate
{
    public const int TrialDays = 30;  // 30日トライアル

    /// <summary>
    /// Subscriptions go straight to TrialGate's event, so handlers attached here and there share
    /// one list.
    /// </summary>
    public static event Action<string>? UpgradeRequested
    {
        add => InsightCommon.License.TrialGate.UpgradeRequested += value;
        remove => InsightCommon.License.TrialGate.UpgradeRequested -= value;
    }

    public static void Init(InsightLicenseManager license)
        => TrialGate.Init(license, "Insight AI Office", TrialDays);

    public static bool IsPaidActive => TrialGate.IsPaidActive;
    public static bool IsTrialActive => TrialGate.IsTrialActive;
    public static bool IsEntitled => TrialGate.IsEntitled;
    public static int TrialDaysLeft => TrialGate.TrialDaysLeft;

    public static bool RequireEntitled(string featureKey)
        => TrialGate.RequireEntitled(featureKey);
}
