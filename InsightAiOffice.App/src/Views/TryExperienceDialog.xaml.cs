using System.Windows;
using System.Windows.Input;
using InsightAiOffice.App.Helpers;

namespace InsightAiOffice.App.Views {
    /// <summary>
    /// "Try it with samples" choice dialog — pick a feature to experience immediately.
    /// 「試用體驗」選擇窗 — 挑一個功能馬上體驗。
    /// </summary>
    public partial class TryExperienceDialog : Window {
        /// <summary>Selected feature: "pdf" / "compare" / "analyze" / null (cancelled). 選中的功能。</summary>
        public string? Selected { get; private set; }

        public TryExperienceDialog() {
            InitializeComponent();
            // English UI swaps card text (cards are static XAML, can't bind easily). 英文介面換卡片文字。
            if (LanguageManager.CurrentLanguage == "en") {
                TitleText.Text = "Try it with samples";
                SubText.Text = "Try a feature with built-in samples — no API key needed.";
                PdfLabel.Text = "Try PDF editing"; PdfDesc.Text = "Open a sample PDF to annotate & edit";
                CompareLabel.Text = "Try Compare"; CompareDesc.Text = "Cell-level diff of estimate v1 / v2";
                AnalyzeLabel.Text = "Try Excel analysis"; AnalyzeDesc.Text = "Analyze an estimate full of formulas";
            }
        }

        /// <summary>
        /// Each card's Tag ("pdf", "compare", "analyze") becomes Selected, so the XAML tags and any
        /// code reading Selected must change together.
        /// </summary>
        private void Card_Click(object sender, MouseButtonEventArgs e) {
            Selected = (sender as FrameworkElement)?.Tag as string;
            // Setting DialogResult only works when the dialog was opened with ShowDialog; it
            // throws on a modeless window.
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Cancel path: Selected stays null and ShowDialog returns false.
        /// </summary>
        private void Close_Click(object sender, MouseButtonEventArgs e) => Close();
    }
}
