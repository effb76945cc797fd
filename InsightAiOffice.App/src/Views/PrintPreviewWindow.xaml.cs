/*
 * Shows a paginated document in a DocumentViewer and prints it through the system print dialog,
 * with English labels when the current language is "en". The stored source feeds both the preview
 * and the print job, so both use the same pagination.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;

namespace InsightAiOffice.App.Views;

/// <summary>
/// 印刷プレビューウィンドウ。
/// WPF DocumentViewer でプレビュー表示 → 印刷はシステム PrintDialog 経由。
/// </summary>
public partial class PrintPreviewWindow : Window
{
    private readonly IDocumentPaginatorSource _doc;

    public PrintPreviewWindow(IDocumentPaginatorSource doc)
    {
        InitializeComponent();
        _doc = doc;
        Viewer.Document = doc;
        // Called after the document is assigned so the fit has pages to measure.
        Viewer.FitToWidth();

        // Any other language keeps the labels defined in markup.
        if (Helpers.LanguageManager.CurrentLanguage == "en")
        {
            Title = "Print Preview";
            HeaderText.Text = "Print Preview";
            PrintBtn.Content = "Print";
            CloseBtn.Content = "Close";
        }
    }

    private void Print_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new System.Windows.Controls.PrintDialog();
            // ShowDialog returns a nullable bool, so cancel or null skips printing and leaves the
            // preview open.
            if (dlg.ShowDialog() == true)
            {
                dlg.PrintDocument(_doc.DocumentPaginator, "Insight Office");
                Close();
            }
        }
        catch (Exception ex)
        {
            // A failed print shows a warning and leaves the window open for a retry.
            bool en = Helpers.LanguageManager.CurrentLanguage == "en";
            MessageBox.Show(en ? "Printing failed: " + ex.Message : "印刷に失敗しました: " + ex.Message,
                en ? "Print" : "印刷", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
