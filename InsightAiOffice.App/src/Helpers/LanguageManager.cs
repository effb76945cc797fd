using System.Collections.Generic;

namespace InsightAiOffice.App.Helpers;

/// <summary>
/// UI 表示言語（"ja" 既定 / "en"）と、キーごとの日本語・英語テキスト。
/// </summary>
public static class LanguageManager
{
    /// <summary>
    /// Only the exact, case-sensitive value "en" selects English; "EN" or any other value gives
    /// Japanese.
    /// </summary>
    public static string CurrentLanguage { get; set; } = "ja";

    /// <summary>
    /// Keys are matched with the default case-sensitive comparer, so a miscased key falls through
    /// to the key itself.
    /// </summary>
    private static readonly Dictionary<string, (string Ja, string En)> s_texts = new()
    {
        ["Error_Title"] = ("エラー", "Error"),
        ["Compare_DialogTitle"] = ("ファイル比較", "Compare Files"),
        ["Compare_DialogDescription"] = ("比較する2つのファイルを選択するか、ドラッグ＆ドロップしてください。", "Choose or drag and drop the two files to compare."),
        ["Compare_SupportedFormats"] = ("対応形式:", "Supported formats:"),
        ["Compare_FileTypeText"] = ("Word・Excel・CSV・PowerPoint・PDF・テキスト", "Word, Excel, CSV, PowerPoint, PDF, text"),
        ["Compare_LeftFile"] = ("比較元（前回）", "Original (previous)"),
        ["Compare_RightFile"] = ("比較先（今回）", "Revised (current)"),
        ["Compare_DragDropHint"] = ("ここにファイルをドロップ", "Drop a file here"),
        ["Compare_Browse"] = ("参照...", "Browse..."),
        ["Compare_Execute"] = ("比較", "Compare"),
        ["Compare_Cancel"] = ("キャンセル", "Cancel"),
        ["Compare_OrFromOpen"] = ("または最近のファイルから:", "Or from recent files:"),
        ["Compare_SelectFile"] = ("比較するファイルを選択", "Select a file to compare"),
        ["Compare_SameFileWarning"] = ("同じファイルが選択されています。別のファイルを選んでください。", "The same file is selected on both sides. Choose a different file."),
        ["Compare_UnsupportedExtWarning"] = ("{0} 形式は比較に対応していません。", "The {0} format is not supported for comparison."),
        ["Compare_DifferentFormatWarning"] = ("異なる形式のファイルは比較できません。同じ形式のファイルを選んでください。", "Files of different formats can't be compared. Choose files of the same format."),
        ["Compare_SummaryFormat"] = ("全 {0} 件 ・ 変更 {1} 件 ・ 選択 {2} 件", "{0} items · {1} changes · {2} selected"),
        ["Compare_StatusSame"] = ("同一", "Same"),
        ["Compare_StatusModified"] = ("変更", "Modified"),
        ["Compare_StatusOnlyInLeft"] = ("削除", "Deleted"),
        ["Compare_StatusOnlyInRight"] = ("追加", "Added"),
        ["Compare_ExportDiffTitle"] = ("差分をエクスポート", "Export differences"),
        ["Compare_ColLocation"] = ("場所", "Location"),
        ["Compare_ColCategory"] = ("シート／分類", "Sheet / category"),
        ["Compare_ColType"] = ("状態", "Status"),
        ["Compare_ColBefore"] = ("変更前", "Before"),
        ["Compare_ColAfter"] = ("変更後", "After"),
    };

    /// <summary>Any language other than "en" gives the Japanese text; an unknown key comes back as itself.</summary>
    public static string Get(string key)
        => s_texts.TryGetValue(key, out var t) ? (CurrentLanguage == "en" ? t.En : t.Ja) : key;

    /// <summary>
    /// An unknown key becomes the format string. Example: Format("Compare_SummaryFormat", 12, 3, 2)
    /// in Japanese gives "全 12 件 ・ 変更 3 件 ・ 選択 2 件". A format text needing more arguments than
    /// supplied throws FormatException.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);
}
