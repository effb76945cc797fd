/*
 * Represents one row of a two-sided comparison with a location, category, left and right values,
 * and a status, all exposed through the toolkit's generated observable properties. LocationDisplay
 * shortens the location for the list. StatusText turns the status into a symbol plus a localized
 * label, and its change is announced whenever Status changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using InsightAiOffice.App.Helpers;

namespace InsightAiOffice.App.Models;

public partial class CompareItem : ObservableObject
{
    [ObservableProperty] private string _location = "";
    [ObservableProperty] private string _category = "";
    [ObservableProperty] private string _leftValue = "";
    [ObservableProperty] private string _rightValue = "";
    [ObservableProperty] private CompareStatus _status = CompareStatus.Same;
    [ObservableProperty] private bool _isSelected = false;

    // 比較一覧に出す位置表示
    // Excel等の "シート!セル" / PDF・Word等の "分類 / その他の位置情報" のどちらの場合も、直観的な位置情報のみを短く表示する
    public string LocationDisplay
    {
        get
        {
            string loc = Location;
            // Text after the last '!' is used when any follows it, so 'Sheet1!B3' gives 'B3'; a
            // trailing '!' as in 'A!' falls through to the next check.
            int idx = loc.LastIndexOf('!');
            if (idx >= 0 && idx < loc.Length - 1)
            {
                return loc[(idx + 1)..];
            }
            // Otherwise a 'Category / ' prefix is stripped, so category 'Table' with 'Table / row
            // 2' gives 'row 2'.
            if (!string.IsNullOrEmpty(Category) && loc.StartsWith(Category + " / "))
            {
                return loc[(Category.Length + 3)..];
            }
            return loc;
        }
    }

    public string? LeftMetadata { get; set; }
    public string? RightMetadata { get; set; }

    public string StatusText
    {
        get
        {
            return Status switch
            {
                CompareStatus.Same => "━ " + LanguageManager.Get("Compare_StatusSame"),
                CompareStatus.Modified => "✎ " + LanguageManager.Get("Compare_StatusModified"),
                CompareStatus.OnlyInLeft => "➖ " + LanguageManager.Get("Compare_StatusOnlyInLeft"),
                CompareStatus.OnlyInRight => "➕ " + LanguageManager.Get("Compare_StatusOnlyInRight"),
                _ => ""
            };
        }
    }

    /// <summary>
    /// StatusText is computed, so the hook on the generated Status setter raises its change here.
    /// </summary>
    partial void OnStatusChanged(CompareStatus value) => OnPropertyChanged(nameof(StatusText));
}
