/*
 * Lets the user switch the AI execution mode between API and CLI and stores the choice in the
 * saved provider config for "IAOF". The constructor localizes the text, pre-selects the radio
 * matching the stored provider type, probes whether the CLI is configured, and either locks the
 * CLI option for ineligible plans or warns when it is missing. Ok writes the provider string only
 * when it differs and reports that through ConfigChanged; both buttons set DialogResult and close.
 */
using System.Windows;
using InsightAiOffice.App.Helpers;
using InsightCommon.AI;
using InsightCommon.AI.Providers;

namespace InsightAiOffice.App.Views;

/// <summary>
/// AI 実行モード設定ダイアログ。
/// API ⇔ CLI（Claude Code CLI）の切り替え。CLI はENT・ENT試用限定。
/// </summary>
public partial class AiModeDialog : Window
{
    private readonly bool _isEntOrTrial;
    private readonly bool _cliAvailable;

    /// <summary>設定が変更されたかどうか</summary>
    public bool ConfigChanged { get; private set; }

    /// <summary>
    /// English only when CurrentLanguage is exactly "en"; any other value yields the Japanese text.
    /// </summary>
    private static string Tr(string ja, string en) =>
        LanguageManager.CurrentLanguage == "en" ? en : ja;

    public AiModeDialog(bool isEntOrTrial)
    {
        InitializeComponent();
        _isEntOrTrial = isEntOrTrial;

        // Runs right after InitializeComponent, because the named text blocks it fills exist only
        // from then on.
        ApplyLocalization();

        // 現在の設定を反映
        var config = AiProviderConfig.Load("IAOF");
        // Any stored provider type other than Cli selects the API radio.
        if (config.ProviderType == AiProviderType.Cli)
        {
            CliRadio.IsChecked = true;
        }
        else
        {
            ApiRadio.IsChecked = true;
        }

        // CLI の利用可否を検出
        _cliAvailable = new CliProvider().IsConfigured;

        // ENT・ENT試用以外は CLI を選択不可にする。
        // 利用可能なプランで CLI が未検出の場合は案内を表示する。
        if (!_isEntOrTrial)
        {
            // Disabling the radio does not uncheck it, so a stored CLI choice can still show as
            // selected; Ok_Click guards that case.
            CliRadio.IsEnabled = false;
            CliBorder.Opacity = 0.6;
            CliLockText.Visibility = Visibility.Visible;
            // Returning here skips the missing-CLI warning, so ineligible users see only the lock
            // notice.
            return;
        }

        // Detection only drives this message; the CLI radio stays selectable even when the CLI is
        // not found.
        if (!_cliAvailable)
        {
            StatusText.Text = Tr("⚠ claude CLI が見つかりません。インストールおよび PATH 設定後に利用可能になります。",
                "⚠ The claude CLI was not found. It becomes available after installation and adding it to PATH.");
        }
    }

    /// <summary>UI テキストを現在言語に合わせて反映する。</summary>
    private void ApplyLocalization()
    {
        Title = Tr("AI 実行モード", "AI Execution Mode");
        TitleText.Text = Tr("AI 実行モード", "AI Execution Mode");
        SubtitleText.Text = Tr("AI の呼び出し方法を選択します。CLI モードは ENT プラン限定機能です。",
            "Choose how AI is invoked. CLI mode is an ENT-plan-only feature.");
        ApiTitleText.Text = Tr("🔌 Claude API（BYOK）", "🔌 Claude API (BYOK)");
        ApiDescText.Text = Tr("自社の Anthropic API キーで利用。従量課金。リアルタイム応答が高速。Tool Use（ファイル操作など）対応。",
            "Uses your own Anthropic API key. Pay-as-you-go. Fast real-time responses. Supports Tool Use (file operations, etc.).");
        CliTitleText.Text = Tr("💻 Claude Code CLI（定額・ENT 限定）", "💻 Claude Code CLI (flat-rate · ENT only)");
        CliDescText.Text = Tr("Claude Max プランの定額枠を使用。料金心配なし。CLI 起動オーバーヘッド ~2-5秒。テキスト応答のみ（Tool Use 非対応）。",
            "Uses the Claude Max plan's flat-rate quota. No billing worries. CLI startup overhead ~2-5s. Text responses only (no Tool Use).");
        CliRequirementText.Text = Tr("必要: claude CLI が PATH に通っていること、Max プランでログイン済み",
            "Requires: the claude CLI on PATH, and signed in with a Max plan");
        CliLockText.Text = Tr("🔒 ENT プラン限定 — このオプションは ENT プランで利用できます",
            "🔒 ENT plan only — this option is available on the ENT plan");
        CancelButton.Content = Tr("キャンセル", "Cancel");
        OkButton.Content = Tr("保存", "Save");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        var config = AiProviderConfig.Load("IAOF");

        // Requiring _isEntOrTrial means a checked but disabled CLI radio still saves "claude" for
        // ineligible plans.
        bool useCli = CliRadio.IsChecked == true && _isEntOrTrial;
        string newProvider = useCli ? "cli" : "claude";

        // Saves only on a real change: stored "claude" with API chosen writes nothing and leaves
        // ConfigChanged false.
        if (config.Provider != newProvider)
        {
            config.Provider = newProvider;
            config.Save("IAOF");
            ConfigChanged = true;
        }

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Cancel leaves the saved config untouched and ConfigChanged false.
        DialogResult = false;
        Close();
    }
}
