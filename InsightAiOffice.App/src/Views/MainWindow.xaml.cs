using System.Windows;
using InsightAiOffice.App.Helpers;
using InsightAiOffice.App.ViewModels;

namespace InsightAiOffice.App.Views;

/// <summary>
/// メインウィンドウ。ボタン表示は言語ごとにここで設定し、ToolTip は EnglishUiOverlay が切り替える。
/// </summary>
public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // The view model arrives through DataContext after construction, so the language event is
        // hooked when it is set.
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is MainViewModel vm) vm.LanguageChanged += ApplyLanguage;
        };
        // Applies the current language once at startup. Later switches come through
        // LanguageChanged.
        ApplyLanguage();
    }

    private static string Tr(string ja, string en) => LanguageManager.CurrentLanguage == "en" ? en : ja;

    private void ApplyLanguage()
    {
        CompareBtn.Content = Tr("ファイル比較", "Compare files");
        AnalyzeBtn.Content = Tr("Excel 解析", "Analyze Excel");
        ExportReportBtn.Content = Tr("解析レポートを保存", "Save analysis report");
        NotesBtn.Content = Tr("メモ", "Notes");
        OcrBtn.Content = Tr("PDF の OCR", "OCR a PDF");
        TryBtn.Content = Tr("サンプルで試す", "Try with samples");
        PrintBtn.Content = Tr("印刷", "Print");
        AiModeBtn.Content = Tr("AI 実行モード", "AI mode");
        // The button shows the language it switches to.
        LanguageBtn.Content = Tr("English", "日本語");
        WelcomeText.Text = Tr("上のボタンから機能を選んでください", "Choose a feature from the buttons above");
        EnglishUiOverlay.Apply(this);
    }
}
