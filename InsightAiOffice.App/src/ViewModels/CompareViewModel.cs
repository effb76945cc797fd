/*
 * Compares two files and holds the result for a WPF compare panel. LoadFileComparison picks a diff
 * service by the left file's extension and records both paths. BuildCompareItems then turns the
 * raw changes into CompareItem rows, puts a filterable default view over them and rebuilds the
 * change story: a headline plus one breakdown row per category. The filter toggles, the selection
 * commands and the export commands all work on the same CompareItems collection, and after
 * changing it they raise CompareSummary by hand. Jump, pop-out, close and export results go to the
 * host through events.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ClosedXML.Excel;
using InsightAiOffice.App.Models;
using InsightAiOffice.App.Helpers;
using Microsoft.Win32;
using System.IO;
using InsightAiOffice.Core.Models.Compare;
using InsightAiOffice.Core.Services.Compare;

namespace InsightAiOffice.App.ViewModels;

public partial class CompareViewModel : ObservableObject
{
    // --- 前回→現在の変化ストーリ：差分から決定的に組み立て（AI・ネット不要）---
    public sealed record ChangeStoryRow(string Sheet, string Counts, string Delta, bool HasDelta, bool DeltaPositive);
    private readonly DiffServiceResolver _resolver;

    public ObservableCollection<CompareItem> CompareItems { get; } = new();
    [ObservableProperty] private int _modifiedCount;
    [ObservableProperty] private int _addedCount;
    [ObservableProperty] private int _deletedCount;
    [ObservableProperty] private bool _isCompareLoaded;
    [ObservableProperty] private bool _isComparePoppedOut;
    /// <summary>
    /// Both filter flags notify CompareSummary, and their change hooks refresh the filtered view
    /// after a short delay.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CompareSummary))] private bool _compareFilterModifiedOnly;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CompareSummary))] private bool _compareFilterCheckedOnly;
    [ObservableProperty] private string _changeStoryHeadline = "";
    [ObservableProperty] private bool _hasChangeStory;
    public ObservableCollection<ChangeStoryRow> ChangeStoryRows { get; } = new();
    /// <summary>
    /// The WPF default view of CompareItems. It is assigned again on every rebuild, so its Filter
    /// always points at ApplyCompareFilter.
    /// </summary>
    private System.ComponentModel.ICollectionView? _compareFilteredView;
    public System.ComponentModel.ICollectionView? CompareFilteredView
    {
        get => _compareFilteredView;
        private set => SetProperty(ref _compareFilteredView, value);
    }

    [ObservableProperty] private bool _isFilterTransitioning;
    /// <summary>
    /// Counted on every read rather than stored. Code that changes CompareItems or IsSelected must
    /// raise this property itself, because the collection does not notify it.
    /// </summary>
    public string CompareSummary
    {
        get
        {
            int total = CompareItems.Count;
            int changes = CompareItems.Count(i => i.Status != CompareStatus.Same);
            int selected = CompareItems.Count(i => i.IsSelected);
            return LanguageManager.Format("Compare_SummaryFormat", total, changes, selected);
        }
    }

    /// <summary>
    /// Kept by LoadFileComparison so that JumpToSource can open the matching side later. Both are
    /// empty until the first successful load.
    /// </summary>
    private string _leftPath = "";
    private string _rightPath = "";
    public event Action<CompareItem, string>? JumpToSourceRequested;
    [ObservableProperty] private string _compareTitle = "";
    [ObservableProperty] private string _leftFileName = "";
    [ObservableProperty] private string _rightFileName = "";

    public CompareViewModel(DiffServiceResolver resolver)
    {
        _resolver = resolver;
    }

    partial void OnCompareFilterModifiedOnlyChanged(bool value) => TriggerFilterRefresh();

    partial void OnCompareFilterCheckedOnlyChanged(bool value) => TriggerFilterRefresh();

    /// <summary>
    /// 指定のファイルパス同士で差分計算。該当形式に対応した IDocumentDiffService がなければ false。
    /// DiffServiceResolver が拡張子から適切なサービスを選ぶ。
    /// </summary>
    public bool LoadFileComparison(string leftPath, string rightPath)
    {
        // Only the left path's extension chooses the service, so the right file is assumed to be
        // of the same format. If no service matches, nothing here changes and the previous
        // comparison stays shown.
        string ext = Path.GetExtension(leftPath);
        var svc = _resolver.Resolve(ext);
        if (svc is null) return false;

        // The paths are stored before CalculateChanges runs, so if that call throws they already
        // point at the new files while the items still show the old result.
        _leftPath = leftPath;
        _rightPath = rightPath;
        var changes = svc.CalculateChanges(leftPath, rightPath);
        ModifiedCount = changes.Count(c => c.Type == ChangeType.Modified);
        AddedCount = changes.Count(c => c.Type == ChangeType.Added);
        DeletedCount = changes.Count(c => c.Type == ChangeType.Deleted);

        BuildCompareItems(changes);

        string lName = Path.GetFileName(leftPath);
        string rName = Path.GetFileName(rightPath);
        CompareTitle = $"{lName} ↔ {rName}";
        LeftFileName = lName;
        RightFileName = rName;
        IsCompareLoaded = true;
        return true;
    }

    /// <summary>
    /// 差分リスト（CompareChange）から CompareItem コレクションを構築。
    /// 形式非依存。変更のある行は初期状態で選択済みにする。
    /// </summary>
    private void BuildCompareItems(List<CompareChange> changes)
    {
        CompareItems.Clear();
        foreach (var ch in changes)
        {
            // Added maps to OnlyInRight, the newer side, and Deleted maps to OnlyInLeft. Any other
            // type becomes Same, which starts unselected and is left out of the story and the
            // exports.
            CompareStatus status = ch.Type switch
            {
                ChangeType.Modified => CompareStatus.Modified,
                ChangeType.Added => CompareStatus.OnlyInRight,
                ChangeType.Deleted => CompareStatus.OnlyInLeft,
                _ => CompareStatus.Same,
            };
            CompareItems.Add(new CompareItem
            {
                Location = ch.Location,
                Category = ch.Category,
                LeftValue = ch.OldValue ?? "",
                RightValue = ch.NewValue ?? "",
                LeftMetadata = ch.OldMetadata,
                RightMetadata = ch.NewMetadata,
                Status = status,
                IsSelected = status != CompareStatus.Same,
            });
        }
        // GetDefaultView returns the same view object for the same collection. Setting Filter each
        // time is therefore harmless, and the view keeps tracking the refilled collection.
        CompareFilteredView = System.Windows.Data.CollectionViewSource.GetDefaultView(CompareItems);
        CompareFilteredView.Filter = ApplyCompareFilter;
        // The collection does not raise CompareSummary on its own, so it is raised here and the
        // story is rebuilt from the same items.
        OnPropertyChanged(nameof(CompareSummary));
        BuildChangeStory();
    }

    /// <summary>差分件の1文ストーリと、シート/スライド別の内訳行を組み立てる（純加工・顧客データはログ送信なし）。</summary>
    private void BuildChangeStory()
    {
        ChangeStoryRows.Clear();
        var changed = CompareItems.Where(i => i.Status != CompareStatus.Same).ToList();
        if (changed.Count == 0)
        {
            ChangeStoryHeadline = "";
            HasChangeStory = false;
            return;
        }
        // Every text in the story is picked by the current language when the story is built.
        // Changing language later does not redo it until the next build.
        bool en = LanguageManager.CurrentLanguage == "en";
        string T(string ja, string enText) => en ? enText : ja;
        string sep = T("・", ", ");

        // シート／スライド別に集計（Category ごと）
        var groups = changed.GroupBy(i => string.IsNullOrWhiteSpace(i.Category) ? T("（その他）", "(Other)") : i.Category)
            .Select(g =>
            {
                int mod = g.Count(i => i.Status == CompareStatus.Modified);
                int add = g.Count(i => i.Status == CompareStatus.OnlyInRight);
                int del = g.Count(i => i.Status == CompareStatus.OnlyInLeft);
                // 数値の増減（変更＋追加−削除）。数値として解釈できた値だけを数える
                double delta = 0;
                bool hasDelta = false;
                foreach (var item in g)
                {
                    switch (item.Status)
                    {
                        case CompareStatus.Modified:
                            if (TryNum(item.LeftValue, out var before) && TryNum(item.RightValue, out var after))
                            {
                                delta += after - before;
                                hasDelta = true;
                            }
                            break;
                        case CompareStatus.OnlyInRight:
                            if (TryNum(item.RightValue, out var added))
                            {
                                delta += added;
                                hasDelta = true;
                            }
                            break;
                        case CompareStatus.OnlyInLeft:
                            if (TryNum(item.LeftValue, out var removed))
                            {
                                delta -= removed;
                                hasDelta = true;
                            }
                            break;
                    }
                }
                // Total equals mod + add + del, because the changed list has already dropped Same items.
                // Groups are then ordered by Total, largest first.
                return new
                {
                    Sheet = g.Key,
                    Total = g.Count(),
                    mod,
                    add,
                    del,
                    Delta = delta,
                    HasDelta = hasDelta,
                };
            })
            .OrderByDescending(x => x.Total)
            .ToList();

        foreach (var g in groups)
        {
            var parts = new List<string>();
            if (g.mod > 0) parts.Add(T($"変更{g.mod}", $"{g.mod} changed"));
            if (g.add > 0) parts.Add(T($"追加{g.add}", $"{g.add} added"));
            if (g.del > 0) parts.Add(T($"削除{g.del}", $"{g.del} deleted"));
            // The parts list holds only nonzero kinds, so a group with 3 modified items reads "3
            // items (3 changed)".
            string counts = T($"計{g.Total}件（{string.Join(sep, parts)}）", $"{g.Total} items ({string.Join(sep, parts)})");
            string delta = "";
            bool pos = g.Delta >= 0;
            // A delta with magnitude below 1e-7 counts as no change, so a group whose numbers
            // cancel out gets empty delta text. N0 rounds to whole numbers with group separators,
            // for example 1234.6 becomes "1,235".
            if (g.HasDelta && Math.Abs(g.Delta) >= 1e-7) delta = T($"数値の増減 {(pos ? "＋" : "－")}{Math.Abs(g.Delta):N0}", $"net change {(pos ? "+" : "−")}{Math.Abs(g.Delta):N0}");
            ChangeStoryRows.Add(new ChangeStoryRow(g.Sheet, counts, delta, !string.IsNullOrEmpty(delta), pos));
        }

        // 見出し（1文サマリ）
        int sheets = groups.Count;
        // If any changed item's category starts with "Slide", the whole headline says slides, even
        // when other categories are present.
        string rangeUnit = changed.Any(i => i.Category.StartsWith("Slide", StringComparison.OrdinalIgnoreCase)) ? T("スライド", "slides") : T("シート", "sheets");
        // One group gives the short headline. Two or more add "across N sheets/slides", where N is
        // the number of groups.
        ChangeStoryHeadline = sheets <= 1
            ? T($"前回からの変更：全 {changed.Count} 件", $"Changes since last version: {changed.Count} total")
            : T($"前回からの変更：全 {changed.Count} 件 ・ {sheets} {rangeUnit}にまたがります", $"Changes since last version: {changed.Count} total, across {sheets} {rangeUnit}");
        HasChangeStory = true;
    }

    /// <summary>文字列を数値として解釈する（▲・△・括弧・先頭のマイナスは負）。解釈できないと false。</summary>
    private static bool TryNum(string s, out double v)
    {
        v = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // A value counts as negative if it contains ▲ or △, contains both parentheses anywhere, or
        // starts with '-'. For example "▲1,200" gives -1200 and "(30)" gives -30.
        bool neg = s.Contains('▲') || s.Contains('△') || (s.Contains('(') && s.Contains(')')) || s.TrimStart().StartsWith('-');
        // Keeping only digits and dots drops separators, currency signs and units, so "¥1,234円"
        // parses as 1234. A value with two dots such as "1.2.3" fails to parse and returns false.
        string digits = new string(s.Where(c => char.IsDigit(c) || c == '.').ToArray());
        if (digits.Length == 0 || !double.TryParse(digits, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v)) return false;
        if (neg) v = -Math.Abs(v);
        return true;
    }

    private bool ApplyCompareFilter(object obj)
    {
        if (obj is not CompareItem item) return false;
        // "Modified only" hides only Same items, so added and deleted rows still show under that
        // filter.
        if (CompareFilterModifiedOnly && item.Status == CompareStatus.Same) return false;
        if (CompareFilterCheckedOnly && !item.IsSelected) return false;
        return true;
    }

    /// <summary>
    /// Called from the two filter change hooks. IsFilterTransitioning stays true for about 80 ms,
    /// then the view is refiltered and the summary is raised. The finally block clears the flag
    /// even if the refresh throws.
    /// </summary>
    private async void TriggerFilterRefresh()
    {
        try
        {
            IsFilterTransitioning = true;
         await System.Threading.Tasks.Task.Delay(80);
            CompareFilteredView?.Refresh();
            OnPropertyChanged(nameof(CompareSummary));
        }
        finally
        {
            IsFilterTransitioning = false;
        }
    }

    [RelayCommand]
    private void JumpToSource(CompareItem item)
    {
        if (item is null) return;
        // 比較は右側（新しい方）を開く。削除（OnlyInLeft）は左を開く。
        string target = item.Status == CompareStatus.OnlyInLeft ? _leftPath : _rightPath;
        // Falls back to the right path when the left one is empty. No event is raised when neither
        // path is set.
        if (string.IsNullOrEmpty(target)) target = _rightPath;
        if (!string.IsNullOrEmpty(target))
        {
            JumpToSourceRequested?.Invoke(item, target);
        }
    }

    [RelayCommand]
    private void SelectAllCompare()
    {
        // Setting IsSelected does not refilter the view, so a "checked only" filter shows the new
        // state only after its next refresh.
        foreach (var item in CompareItems)
            item.IsSelected = true;
        OnPropertyChanged(nameof(CompareSummary));
    }

    [RelayCommand]
    private void DeselectAllCompare()
    {
        foreach (var item in CompareItems)
            item.IsSelected = false;
        OnPropertyChanged(nameof(CompareSummary));
    }

    [RelayCommand]
    private void ExportDiff()
    {
        // Stops when there are no items at all, and also stops when the entitlement check fails.
        if (CompareItems.Count == 0) return;
        // 有料機能ゲート（比較差分の Excel 出力）
        if (!InsightAiOffice.App.Licensing.EntitlementGate.RequireEntitled("compare_export")) return;

        var dlg = new SaveFileDialog
        {
            Filter = "Excel (*.xlsx)|*.xlsx|CSV (*.csv)|*.csv",
            Title = LanguageManager.Get("Compare_ExportDiffTitle"),
            FileName = $"diff_{LeftFileName}_{RightFileName}",
            DefaultExt = ".xlsx"
        };
        if (dlg.ShowDialog() != true) return;

        try
        {
            // Only an .xlsx extension, compared without regard to case, produces a workbook. Any
            // other name chosen in the dialog is written as CSV.
            if (Path.GetExtension(dlg.FileName).ToLowerInvariant() == ".xlsx")
                ExportDiffAsExcel(dlg.FileName);
            else
                ExportDiffAsCsv(dlg.FileName);

            // ExportDiffCompleted is raised only when the write succeeds. Any exception is shown
            // in an error message box and not thrown further.
            ExportDiffCompleted?.Invoke(Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(ex.Message, LanguageManager.Get("Error_Title"), System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    private void ExportDiffAsCsv(string filePath)
    {
        var sb = new System.Text.StringBuilder();
        // Only this header row is localized. The status column always uses the English labels from
        // GetStatusLabel.
        sb.AppendLine(LanguageManager.CurrentLanguage == "en" ? "Location,Sheet,Status,Before,After" : "場所,シート,状態,変更前,変更後");
        foreach (var item in CompareItems.Where(i => i.Status != CompareStatus.Same))
        {
            string status = GetStatusLabel(item.Status);
            // Every field is quoted and inner quotes are doubled, so commas and line breaks stay
            // inside their field. Encoding.UTF8 makes WriteAllText start the file with a byte
            // order mark.
            sb.AppendLine(System.Globalization.CultureInfo.InvariantCulture,
                $"\"{Escape(item.Location)}\",\"{Escape(item.Category)}\",\"{status}\",\"{Escape(item.LeftValue)}\",\"{Escape(item.RightValue)}\"");
        }
        File.WriteAllText(filePath, sb.ToString(), System.Text.Encoding.UTF8);
    }

    private void ExportDiffAsExcel(string filePath)
    {
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Diff");
        var headers = new[] { LanguageManager.Get("Compare_ColLocation"), LanguageManager.Get("Compare_ColCategory"), LanguageManager.Get("Compare_ColType"), LanguageManager.Get("Compare_ColBefore"), LanguageManager.Get("Compare_ColAfter") };
        for (int c = 0; c < headers.Length; c++)
        {
            var cell = ws.Cell(1, c + 1);
            cell.Value = headers[c];
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = XLColor.FromHtml("#F3F0EB");
        }
        // Row 1 holds the bold headers, so the data starts at row 2. Each data row is tinted
        // across its five columns by status.
        int row = 2;
        foreach (var item in CompareItems.Where(i => i.Status != CompareStatus.Same))
        {
            ws.Cell(row, 1).Value = item.Location;
            ws.Cell(row, 2).Value = item.Category;
            ws.Cell(row, 3).Value = GetStatusLabel(item.Status);
            ws.Cell(row, 4).Value = item.LeftValue;
            ws.Cell(row, 5).Value = item.RightValue;

            var bg = item.Status switch
            {
                CompareStatus.Modified => XLColor.FromHtml("#FFF8E1"),
                CompareStatus.OnlyInLeft => XLColor.FromHtml("#FFEBEE"),
                CompareStatus.OnlyInRight => XLColor.FromHtml("#E8F5E9"),
                _ => XLColor.NoColor
            };
            // Only Same would give NoColor, and Same items are already filtered out above.
            if (bg != XLColor.NoColor)
                ws.Range(row, 1, row, 5).Style.Fill.BackgroundColor = bg;
            row++;
        }
        ws.Columns().AdjustToContents();
        wb.SaveAs(filePath);
    }

    private static string GetStatusLabel(CompareStatus status) => status switch
    {
        CompareStatus.Modified => "Modified",
        CompareStatus.OnlyInLeft => "Deleted",
        CompareStatus.OnlyInRight => "Added",
        _ => "Same"
    };

    /// <summary>
    /// Doubles quotes for CSV fields. The caller adds the surrounding quotes.
    /// </summary>
    private static string Escape(string value) => value.Replace("\"", "\"\"");

    [RelayCommand]
    private void PopOutCompare()
    {
        // The pop-out request is ignored while the panel is already popped out. The host is
        // expected to set IsComparePoppedOut itself.
        if (IsComparePoppedOut) return;
        PopOutRequested?.Invoke();
    }

    [RelayCommand]
    private void CloseCompare()
    {
        // Clears the items and the story, but keeps the stored paths, the counts and the filtered
        // view. Running LoadFileComparison again replaces all of them.
        IsCompareLoaded = false;
        CompareItems.Clear();
        ChangeStoryRows.Clear();
        HasChangeStory = false;
        ChangeStoryHeadline = "";
        CloseRequested?.Invoke();
    }

    public event Action? PopOutRequested;
    public event Action? CloseRequested;
    public event Action<string>? ExportDiffCompleted;
}
