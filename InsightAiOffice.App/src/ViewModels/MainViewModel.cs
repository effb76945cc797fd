using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using InsightAiOffice.App.Helpers;
using InsightAiOffice.App.Licensing;
using InsightAiOffice.App.Services;
using InsightAiOffice.App.Tools;
using InsightAiOffice.App.Views;
using InsightAiOffice.Core.Models.ExcelAnalysis;
using InsightAiOffice.Core.Services.ExcelLogicAnalyzer;
using InsightCommon.AI;
using InsightCommon.AI.Providers;
using InsightCommon.License;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;

namespace InsightAiOffice.App.ViewModels;

/// <summary>
/// メインウィンドウ：各機能（比較・Excel 解析・メモ・AI モード・サンプル体験・印刷・言語・OCR）の入口と、
/// 中央の表示領域（CurrentContent）。
/// </summary>
public partial class MainViewModel : ObservableObject
{
    private readonly InsightLicenseManager _license;
    private IAiProvider _aiProvider;
    private ExcelLogicReport? _report;
    /// <summary>
    /// Only one step of history is kept. Each ShowContent overwrites it, so closing a view returns
    /// to whatever was shown just before it, never further back.
    /// </summary>
    private object? _previousContent;
    /// <summary>
    /// Set only while a compare panel is popped out. CloseCompare uses it to close that window
    /// instead of changing the main area.
    /// </summary>
    private Window? _compareWindow;

    [ObservableProperty] private object? _currentContent;
    [ObservableProperty] private string _statusText = "";
    [ObservableProperty] private bool _isBusy;

    /// <summary>The window re-applies its labels and the English overlay when this fires.</summary>
    public event Action? LanguageChanged;

    public MainViewModel(InsightLicenseManager license)
    {
        _license = license;
        // The provider is chosen once here, and again only when the AI mode dialog reports a
        // changed configuration.
        _aiProvider = CreateAiProvider();
        EntitlementGate.UpgradeRequested += OnUpgradeRequested;
    }

    private static bool En => LanguageManager.CurrentLanguage == "en";
    private static string Tr(string ja, string en) => En ? en : ja;
    private static Window? Owner => Application.Current?.MainWindow;

    public string PlanText => _license.IsPaidActive ? Tr("ライセンス: 有効", "License: active")
        : EntitlementGate.IsTrialActive ? Tr($"試用版: 残り {EntitlementGate.TrialDaysLeft} 日", $"Trial: {EntitlementGate.TrialDaysLeft} days left")
        : Tr("試用期間が終了しました", "The trial has ended");

    /// <summary>
    /// A saved Cli choice gives the CLI provider only while entitled. Without entitlement it falls
    /// through to Claude, as does any type other than Gemini.
    /// </summary>
    private static IAiProvider CreateAiProvider() => AiProviderConfig.Load("IAOF").ProviderType switch
    {
        AiProviderType.Cli when EntitlementGate.IsEntitled => new CliProvider(),
        AiProviderType.Gemini => new GeminiProvider(),
        _ => new ClaudeProvider()
    };

    private void OnUpgradeRequested(string featureKey)
        => MessageBox.Show(Tr($"この機能（{featureKey}）は有料機能です。試用期間が終了したため、ご利用にはライセンスが必要です。",
                                      $"This feature ({featureKey}) is a paid feature. The trial has ended, so a license is required to use it."),
                           Tr("アップグレード", "Upgrade"), MessageBoxButton.OK, MessageBoxImage.Information);

    private void ShowContent(object content)
    {
        // The outgoing content becomes the one-step "back" target used by the close handlers.
        _previousContent = CurrentContent;
        CurrentContent = content;
    }

    private static void ShowError(string message)
        => MessageBox.Show(message, LanguageManager.Get("Error_Title"), MessageBoxButton.OK, MessageBoxImage.Error);

    private static void OpenWithSystem(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    // ============================================================
    // 比較
    // ============================================================
    [RelayCommand]
    private void Compare()
    {
        var recent = App.Services.GetRequiredService<RecentFilesService>();
        var dlg = new FileCompareSelectDialog { Owner = Owner };
        dlg.SetOpenFiles(recent.GetRecent().Select(p => (p, Path.GetFileName(p))).ToList());
        if (dlg.ShowDialog() != true) return;
        CompareFiles(dlg.LeftFilePath!, dlg.RightFilePath!);
    }

    private void CompareFiles(string leftPath, string rightPath)
    {
        var vm = App.Services.GetRequiredService<CompareViewModel>();
        try
        {
            // False means the format is unsupported, and the message names only the left file's
            // extension. A load that throws shows the exception message and leaves the main area
            // unchanged.
            if (!vm.LoadFileComparison(leftPath, rightPath))
            {
                ShowError(Tr($"{Path.GetExtension(leftPath)} 形式の比較には対応していません。", $"Comparing {Path.GetExtension(leftPath)} files is not supported."));
                return;
            }
        }
        catch (Exception ex) { ShowError(ex.Message); return; }

        // Files are added to the recent list only after a successful load.
        var recent = App.Services.GetRequiredService<RecentFilesService>();
        recent.Add(leftPath);
        recent.Add(rightPath);

        var panel = new ComparePanel { DataContext = vm };
        vm.JumpToSourceRequested += (_, path) => OpenWithSystem(path);
        vm.PopOutRequested += () => PopOutCompare(vm, panel);
        vm.CloseRequested += () => CloseCompare(panel);
        vm.ExportDiffCompleted += name => StatusText = Tr($"差分を書き出しました: {name}", $"Exported the differences: {name}");
        ShowContent(panel);
    }

    /// <summary>Moves the panel into its own window; closing that window puts it back.</summary>
    private void PopOutCompare(CompareViewModel vm, ComparePanel panel)
    {
        // A WPF element can have only one parent, so the panel leaves the main area before it
        // becomes the window's content.
        if (CurrentContent == panel) CurrentContent = _previousContent;
        var window = new Window { Title = vm.CompareTitle, Content = panel, Owner = Owner, Width = 1100, Height = 720 };
        vm.IsComparePoppedOut = true;
        window.Closed += (_, _) =>
        {
            // Detaching the panel from the closed window lets ShowContent place it in the main
            // area again.
            window.Content = null;
            vm.IsComparePoppedOut = false;
            _compareWindow = null;
            // A comparison that is no longer loaded is not brought back.
            if (vm.IsCompareLoaded) ShowContent(panel);
        };
        _compareWindow = window;
        window.Show();
    }

    private void CloseCompare(ComparePanel panel)
    {
        // When popped out, closing the window runs its Closed handler, which restores the panel if
        // still loaded. Otherwise the main area returns to the previous content, or to empty when
        // that previous content is this same panel.
        if (_compareWindow?.Content == panel) _compareWindow.Close();
        else if (CurrentContent == panel) CurrentContent = _previousContent == panel ? null : _previousContent;
    }

    // ============================================================
    // Excel 解析
    // ============================================================
    [RelayCommand]
    private async Task AnalyzeExcel()
    {
        var dlg = new OpenFileDialog
        {
            Filter = "Excel (*.xlsx;*.xlsm;*.xls;*.csv)|*.xlsx;*.xlsm;*.xls;*.csv",
            Title = Tr("解析する Excel ファイルを選択", "Choose an Excel file to analyze")
        };
        if (dlg.ShowDialog() != true) return;
        await AnalyzeFileAsync(dlg.FileName);
    }

    private async Task AnalyzeFileAsync(string path)
    {
        // The configured AI provider answers phase 3; without one the analysis stops after phase 2.
        Func<string, string, CancellationToken, Task<string>>? ai = null;
        // The method is bound to the current provider instance, so changing the AI mode later does
        // not affect an analysis already running.
        if (_aiProvider.IsConfigured) ai = _aiProvider.SendMessageAsync;
        var dispatcher = Application.Current.Dispatcher;
        var service = new ExcelLogicAnalyzerService(ai)
        {
            IsEnglish = En,
            OnProgress = (message, percent) => dispatcher.Invoke(() => StatusText = $"{percent}% {message}")
        };

        IsBusy = true;
        try
        {
            // Task.Run keeps any synchronous work inside AnalyzeAsync off the UI thread. The
            // continuation resumes on the UI thread, so the UI is updated directly afterwards.
            _report = await Task.Run(() => service.AnalyzeAsync(path));
            App.Services.GetRequiredService<RecentFilesService>().Add(path);
            var text = new ReportExporter().ExportToMarkdown(_report) + Environment.NewLine + new WebMigrationAdvisor().BuildAdvice(_report, En);
            ShowContent(new TextBox
            {
                Text = text,
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                FontFamily = new FontFamily("Consolas, Meiryo"),
                Padding = new Thickness(8)
            });
            // _report is a plain field, so the command's CanExecute has to be re-queried by hand.
            ExportReportCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { IsBusy = false; }
    }

    private bool CanExportReport() => _report != null;

    [RelayCommand(CanExecute = nameof(CanExportReport))]
    private void ExportReport()
    {
        // Checked again because the command can be executed without consulting CanExecute.
        if (_report == null) return;
        var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx|Markdown (*.md)|*.md|JSON (*.json)|*.json",
            FileName = Path.GetFileNameWithoutExtension(_report.FileName) + "_analysis"
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var exporter = new ReportExporter();
            switch (Path.GetExtension(dlg.FileName).ToLowerInvariant())
            {
                case ".md": File.WriteAllText(dlg.FileName, exporter.ExportToMarkdown(_report)); break;
                case ".json": File.WriteAllText(dlg.FileName, exporter.ExportToJson(_report)); break;
                // Any extension other than .md and .json, including .xlsx, is written as Excel.
                default: exporter.ExportToExcel(_report, dlg.FileName); break;
            }
            StatusText = Tr("書き出しました: ", "Exported: ") + Path.GetFileName(dlg.FileName);
        }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    // ============================================================
    // メモ
    // ============================================================
    [RelayCommand]
    private void OpenNotes()
    {
        // Only one memo view is shown at a time.
        if (CurrentContent is MemoView) return;
        var memo = new MemoView();
        // Falls back to empty rather than returning to another memo view.
        memo.CloseRequested += (_, _) => CurrentContent = _previousContent is MemoView ? null : _previousContent;
        ShowContent(memo);
    }

    // ============================================================
    // AI モード
    // ============================================================
    [RelayCommand]
    private void AiMode()
    {
        var dlg = new AiModeDialog(EntitlementGate.IsEntitled) { Owner = Owner };
        // Cancel, or OK with no change, keeps the existing provider.
        if (dlg.ShowDialog() != true || !dlg.ConfigChanged) return;
        (_aiProvider as IDisposable)?.Dispose();
        _aiProvider = CreateAiProvider();
        StatusText = Tr("AI 実行モードを変更しました: ", "AI execution mode changed: ") + _aiProvider.ProviderType;
    }

    // ============================================================
    // サンプルで試す
    // ============================================================
    [RelayCommand]
    private async Task TrySamples()
    {
        var dlg = new TryExperienceDialog { Owner = Owner };
        if (dlg.ShowDialog() != true) return;
        var assets = Path.Combine(AppContext.BaseDirectory, "assets");
        // Any other selection does nothing.
        switch (dlg.Selected)
        {
            case "analyze":
                // Generate runs with the assets folder before the analysis reads the sample file
                // from under it.
                TrySampleGenerator.Generate(assets);
                await AnalyzeFileAsync(Path.Combine(assets, "tutorials", "try-samples", En ? "analyze-sample-en.xlsx" : "analyze-sample-ja.xlsx"));
                break;
            case "compare":
                CompareFiles(Path.Combine(assets, "samples", "quote-v1.csv"), Path.Combine(assets, "samples", "quote-v2.csv"));
                break;
            case "pdf":
                OpenWithSystem(Path.Combine(assets, "samples", "sample.pdf"));
                break;
        }
    }

    // ============================================================
    // 印刷
    // ============================================================
    [RelayCommand]
    private void Print()
    {
        // Only a memo or the analysis report text box gives printable text. Any other content,
        // such as the compare panel, prints nothing.
        string? text = CurrentContent switch
        {
            MemoView memo => memo.MemoEditor.Text,
            TextBox report => report.Text,
            _ => null
        };
        if (string.IsNullOrEmpty(text))
        {
            StatusText = Tr("印刷する内容がありません（レポートかメモを表示してください）", "Nothing to print (show a report or a note)");
            return;
        }
        var doc = new FlowDocument(new Paragraph(new Run(text)))
        {
            FontFamily = new FontFamily("Consolas, Meiryo"),
            FontSize = 11,
            PagePadding = new Thickness(48)
        };
        new PrintPreviewWindow(doc) { Owner = Owner }.ShowDialog();
    }

    // ============================================================
    // 表示言語
    // ============================================================
    [RelayCommand]
    private void ToggleLanguage()
    {
        // Any language other than "en" switches to "en".
        LanguageManager.CurrentLanguage = En ? "ja" : "en";
        LanguageChanged?.Invoke();
        if (CurrentContent is MemoView memo) memo.RefreshLocalization();
        // PlanText is computed, so its change has to be raised explicitly.
        OnPropertyChanged(nameof(PlanText));
    }

    // ============================================================
    // スキャン PDF の OCR（有料機能）
    // ============================================================
    [RelayCommand]
    private async Task OcrPdf()
    {
        // Without entitlement nothing further happens here.
        if (!EntitlementGate.RequireEntitled("pdf_ocr")) return;
        if (!PdfOcrService.IsSupported)
        {
            ShowError(Tr("この PC には OCR の認識エンジンがありません。", "No OCR recognizer is installed on this PC."));
            return;
        }
        var dlg = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf" };
        if (dlg.ShowDialog() != true) return;
        var engine = PdfOcrService.CreateEngine();
        if (engine == null)
        {
            ShowError(Tr("OCR エンジンを作成できませんでした。", "The OCR engine could not be created."));
            return;
        }

        IsBusy = true;
        try
        {
            var file = await Windows.Storage.StorageFile.GetFileFromPathAsync(dlg.FileName);
            var pdf = await Windows.Data.Pdf.PdfDocument.LoadFromFileAsync(file);
            var pages = new List<string>();
            // Pages are recognized one at a time. After each await the code is back on the UI
            // thread, so StatusText is set directly.
            for (uint i = 0; i < pdf.PageCount; i++)
            {
                StatusText = $"OCR {i + 1}/{pdf.PageCount}";
                using var page = pdf.GetPage(i);
                using var png = new Windows.Storage.Streams.InMemoryRandomAccessStream();
                // Rendered at twice the page size, which reads small print better.
                await page.RenderToStreamAsync(png, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)(page.Size.Width * 2) });
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                // With OnLoad the whole stream is read at EndInit, so the bitmap stays usable
                // after png is disposed at the end of this iteration. Freeze lets it cross
                // threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = png.AsStream();
                bitmap.EndInit();
                bitmap.Freeze();
                pages.Add(await PdfOcrService.RecognizeAsync(bitmap, engine));
            }

            var memos = new MemoService();
            memos.CreateMemo(memos.RootPath, $"# {Path.GetFileNameWithoutExtension(dlg.FileName)} (OCR)\n\n" + string.Join("\n\n", pages));
            // Clearing first gets past OpenNotes' guard against an existing memo view. A fresh
            // view then shows the new note in its tree, and its "back" target is empty.
            CurrentContent = null;
            OpenNotes();
            StatusText = Tr("OCR の結果を新しいメモに保存しました", "The OCR text was saved as a new note");
        }
        catch (Exception ex) { ShowError(ex.Message); }
        finally { IsBusy = false; }
    }
}
