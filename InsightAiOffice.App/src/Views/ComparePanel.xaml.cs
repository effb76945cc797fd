using System.Windows.Controls;
using System.Windows.Input;
using InsightAiOffice.App.Helpers;
using InsightAiOffice.App.Models;
using InsightAiOffice.App.ViewModels;

namespace InsightAiOffice.App.Views;

/// <summary>
/// 比較結果パネル（CompareViewModel を表示）。メイン画面にも、別ウィンドウにも置ける。
/// </summary>
public partial class ComparePanel : UserControl
{
    public ComparePanel()
    {
        InitializeComponent();
        bool en = LanguageManager.CurrentLanguage == "en";
        SelectAllBtn.Content = en ? "Select all" : "すべて選択";
        SelectNoneBtn.Content = en ? "Select none" : "選択解除";
        ExportBtn.Content = en ? "Export differences" : "差分を書き出す";
        PopOutBtn.Content = en ? "Pop out" : "別ウィンドウ";
        CloseBtn.Content = en ? "Close" : "閉じる";
        ModifiedOnlyBox.Content = en ? "Changes only" : "変更のみ";
        CheckedOnlyBox.Content = en ? "Checked only" : "選択のみ";
        // Headers are set by column position, and column 0 gets none. Reordering the columns in
        // XAML shifts these headers.
        ChangesGrid.Columns[1].Header = LanguageManager.Get("Compare_ColLocation");
        ChangesGrid.Columns[2].Header = LanguageManager.Get("Compare_ColCategory");
        ChangesGrid.Columns[3].Header = LanguageManager.Get("Compare_ColBefore");
        ChangesGrid.Columns[4].Header = LanguageManager.Get("Compare_ColAfter");
        ChangesGrid.Columns[5].Header = LanguageManager.Get("Compare_ColType");
        // Applied last, after every label above has been set.
        EnglishUiOverlay.Apply(this);
    }

    private void ChangesGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // A double-click with no selected row, or without a CompareViewModel, does nothing.
        if (ChangesGrid.SelectedItem is CompareItem item && DataContext is CompareViewModel vm)
            vm.JumpToSourceCommand.Execute(item);
    }
}
