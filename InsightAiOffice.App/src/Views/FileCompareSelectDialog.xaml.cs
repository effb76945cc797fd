/*
 * Lets the user pick two files to compare, one per side, by browse dialog, by drag and drop onto a
 * card, from a combo box of already open files, or through a path the caller supplies. Every route
 * ends in SetLeftFile or SetRightFile, which store the path, show the file name and an icon chosen
 * by extension, then rerun ValidateSelection. The compare button is enabled only when both paths
 * are set, differ, have extensions listed in FormatGroups and share one group. The caller can seed
 * the window with SetOpenFiles and PrefillLeft, and reads LeftFilePath and RightFilePath after it
 * closes with DialogResult true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using InsightAiOffice.App.Helpers;

namespace InsightAiOffice.App.Views;

/// <summary>
/// 2つの文書ファイルを選択するダイアログ。ドラッグ&ドロップ + ブラウズボタン対応。
/// </summary>
public partial class FileCompareSelectDialog : Window
{
    /// <summary>
    /// Filter text for the open-file dialog, written as description|pattern pairs, with the first
    /// pair combining every type; its text pattern lists no .css or .js, which FormatGroups does
    /// accept, so those only arrive by drag and drop or the open-file list.
    /// </summary>
    private static readonly string FileFilter =
        "All Supported|*.docx;*.doc;*.xlsx;*.xls;*.csv;*.pptx;*.ppt;*.pdf;*.txt;*.md;*.log;*.json;*.xml;*.html|" +
        "Word|*.docx;*.doc|" +
        "Excel|*.xlsx;*.xls;*.csv|" +
        "PowerPoint|*.pptx;*.ppt|" +
        "PDF|*.pdf|" +
        "Text|*.txt;*.md;*.log;*.json;*.xml;*.html";

    // 比較可能な拡張子グループ（同じグループ同士のみ比較可）
    private static readonly string[][] FormatGroups =
    [
        [".docx", ".doc"],
        [".xlsx", ".xls", ".csv"],
        [".pptx", ".ppt"],
        [".pdf"],
        [".txt", ".md", ".log", ".json", ".xml", ".html", ".css", ".js"],
    ];

    /// <summary>
    /// Written only by SetLeftFile and SetRightFile, and null until the user chooses that side.
    /// </summary>
    public string? LeftFilePath { get; private set; }
    public string? RightFilePath { get; private set; }

    public FileCompareSelectDialog()
    {
        // The localized texts are applied after InitializeComponent because the named controls
        // exist only once it has run.
        InitializeComponent();
        ApplyLanguage();
    }

    private void ApplyLanguage()
    {
        // Each label gets its text from a LanguageManager key; both path boxes start with the
        // drag-and-drop hint, which SetLeftFile and SetRightFile replace with the chosen file
        // name.
        Title = LanguageManager.Get("Compare_DialogTitle");
        HeaderTitle.Text = LanguageManager.Get("Compare_DialogTitle");
        DescriptionText.Text = LanguageManager.Get("Compare_DialogDescription");
        SupportedFormatsLabel.Text = LanguageManager.Get("Compare_SupportedFormats");
        TextTypeLabel.Text = LanguageManager.Get("Compare_FileTypeText");
        LeftFileLabel.Text = LanguageManager.Get("Compare_LeftFile");
        RightFileLabel.Text = LanguageManager.Get("Compare_RightFile");
        LeftFileTextBox.Text = LanguageManager.Get("Compare_DragDropHint");
        RightFileTextBox.Text = LanguageManager.Get("Compare_DragDropHint");
        LeftBrowseButton.Content = LanguageManager.Get("Compare_Browse");
        RightBrowseButton.Content = LanguageManager.Get("Compare_Browse");
        CompareButton.Content = LanguageManager.Get("Compare_Execute");
        CancelButton.Content = LanguageManager.Get("Compare_Cancel");
        LeftOpenLabel.Text = LanguageManager.Get("Compare_OrFromOpen");
        RightOpenLabel.Text = LanguageManager.Get("Compare_OrFromOpen");
    }

    /// <summary>
    /// Holds the open files in combo order, because each combo's SelectedIndex indexes straight
    /// into this list.
    /// </summary>
    private List<(string Path, string Display)> _openFiles = [];
    /// <summary>
    /// Set while ItemsSource is replaced, so that any SelectionChanged raised by the swap does not
    /// select a file.
    /// </summary>
    private bool _suppressComboEvent;

    /// <summary>Set open files to show as ComboBox options.</summary>
    public void SetOpenFiles(IReadOnlyList<(string Path, string Display)>? files)
    {
        // Null or empty input gives an empty list, and the early return below leaves the combos
        // and their labels unchanged; otherwise a copy is taken, so later changes to the caller's
        // list cannot shift the indexes.
        _openFiles = files is { Count: > 0 }
            ? files.ToList()
            : [];

        if (_openFiles.Count == 0) return;

        var items = _openFiles.Select(f => f.Display).ToList();
        _suppressComboEvent = true;
        // Each combo gets its own list instance, filled in the same order as _openFiles.
        LeftOpenCombo.ItemsSource = new List<string>(items);
        RightOpenCombo.ItemsSource = new List<string>(items);
        _suppressComboEvent = false;

        // Show the open-file selectors
        LeftOpenLabel.Visibility = Visibility.Visible;
        LeftOpenCombo.Visibility = Visibility.Visible;
        RightOpenLabel.Visibility = Visibility.Visible;
        RightOpenCombo.Visibility = Visibility.Visible;
    }

    private void LeftOpenCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvent) return;
        // The bounds check rejects -1, which the combo reports when nothing is selected, and any
        // index past the end of _openFiles.
        var idx = LeftOpenCombo.SelectedIndex;
        if (idx >= 0 && idx < _openFiles.Count)
            SetLeftFile(_openFiles[idx].Path);
    }

    private void RightOpenCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressComboEvent) return;
        var idx = RightOpenCombo.SelectedIndex;
        if (idx >= 0 && idx < _openFiles.Count)
            SetRightFile(_openFiles[idx].Path);
    }

    /// <summary>Pre-fill the left side with a file path.</summary>
    public void PrefillLeft(string path) => SetLeftFile(path);

    private void LeftBrowseButton_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog returns null and leaves the current left file untouched.
        var path = ShowOpenFileDialog();
        if (path is not null) SetLeftFile(path);
    }

    private void RightBrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var path = ShowOpenFileDialog();
        if (path is not null) SetRightFile(path);
    }

    private void SetLeftFile(string path)
    {
        // The path is stored before ValidateSelection runs, because the validation reads these
        // properties.
        LeftFilePath = path;
        LeftFileTextBox.Text = Path.GetFileName(path);
        SetFileVisual(LeftFileIcon, path);
        ValidateSelection();
    }

    private void SetRightFile(string path)
    {
        RightFilePath = path;
        RightFileTextBox.Text = Path.GetFileName(path);
        SetFileVisual(RightFileIcon, path);
        ValidateSelection();
    }

    private string? ShowOpenFileDialog()
    {
        var dialog = new OpenFileDialog
        {
            Filter = FileFilter,
            Title = LanguageManager.Get("Compare_SelectFile"),
        };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice; closing
        // or cancelling the dialog gives null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    /// <summary>ファイルアイコンと色をパスに応じて設定する。</summary>
    private static void SetFileVisual(TextBlock icon, string path)
    {
        // The extension is lower-cased, so REPORT.DOCX takes the .docx arm, and any extension not
        // listed falls to the default arm.
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var (glyph, color) = ext switch
        {
            ".doc" or ".docx" => (char.ConvertFromUtf32(0xE8A1), "#2B579A"),  // Word
            ".xls" or ".xlsx" => (char.ConvertFromUtf32(0xE9F9), "#217346"),  // Excel
            ".csv" => (char.ConvertFromUtf32(0xE9F9), "#217346"),              // CSV → Excel icon
            ".ppt" or ".pptx" => (char.ConvertFromUtf32(0xE7BC), "#D04423"),  // PowerPoint
            ".pdf" => (char.ConvertFromUtf32(0xEA90), "#B30B00"),              // PDF
            _ => (char.ConvertFromUtf32(0xE7C3), "#5A5A5A"),                   // Generic file
        };
        icon.Text = glyph;
        // The hex color text is parsed into a Color and wrapped in a new brush on each call.
        icon.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
    }

    // ===== ドラッグ＆ドロップ =====

    private void Card_DragOver(object sender, DragEventArgs e)
    {
        // Only file drops get the copy effect and anything else is refused; marking the event
        // handled keeps later handlers from changing Effects.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void Card_DragEnter(object sender, DragEventArgs e)
    {
        // The border is highlighted only for file drags, and Card_DragLeave puts back the normal
        // brush and thickness.
        if (sender is Border border && e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            border.BorderBrush = (Brush)FindResource("PrimaryBrush");
            border.BorderThickness = new Thickness(2);
        }
    }

    private void Card_DragLeave(object sender, DragEventArgs e)
    {
        if (sender is Border border)
        {
            border.BorderBrush = (Brush)FindResource("BorderBrush");
            border.BorderThickness = new Thickness(1.5);
        }
    }

    private void LeftCard_Drop(object sender, DragEventArgs e)
    {
        // The highlight is reset here by calling the leave handler directly, before the dropped
        // file is handled.
        Card_DragLeave(sender, e);
        var path = GetDroppedFile(e);
        if (path is not null) SetLeftFile(path);
    }

    private void RightCard_Drop(object sender, DragEventArgs e)
    {
        Card_DragLeave(sender, e);
        var path = GetDroppedFile(e);
        if (path is not null) SetRightFile(path);
    }

    private static string? GetDroppedFile(DragEventArgs e)
    {
        // When several files are dropped only the first is used; data that is not a file list, or
        // an empty array, gives null.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] files || files.Length == 0)
            return null;
        return files[0];
    }

    // ===== バリデーション =====

    private static bool IsSupportedExtension(string ext)
    {
        // The lookup is ordinal and ignores case across every group, so .DOCX would match even
        // without the lower-casing done by callers.
        return FormatGroups.Any(g => g.Contains(ext, StringComparer.OrdinalIgnoreCase));
    }

    private static bool IsSameFormatGroup(string ext1, string ext2)
    {
        // Returns true only when one group holds both extensions; for example .xlsx with .csv
        // passes, while .docx with .pdf fails.
        return FormatGroups.Any(g => g.Contains(ext1, StringComparer.OrdinalIgnoreCase)
                                  && g.Contains(ext2, StringComparer.OrdinalIgnoreCase));
    }

    private void ValidateSelection()
    {
        // The checks run in priority order, and each failure shows one warning, disables the
        // compare button and returns.
        bool hasBothFiles = !string.IsNullOrEmpty(LeftFilePath) && !string.IsNullOrEmpty(RightFilePath);

        // Paths are compared by plain string equality.
        if (hasBothFiles && LeftFilePath == RightFilePath)
        {
            WarningText.Text = LanguageManager.Get("Compare_SameFileWarning");
            WarningText.Visibility = Visibility.Visible;
            CompareButton.IsEnabled = false;
            return;
        }

        if (hasBothFiles)
        {
            var leftExt = Path.GetExtension(LeftFilePath!).ToLowerInvariant();
            var rightExt = Path.GetExtension(RightFilePath!).ToLowerInvariant();

            if (!IsSupportedExtension(leftExt) || !IsSupportedExtension(rightExt))
            {
                // Reports the left extension if it is unsupported, otherwise the right one; for
                // example a left .zip with a right .exe reports .zip.
                var unsupported = !IsSupportedExtension(leftExt) ? leftExt : rightExt;
                WarningText.Text = LanguageManager.Format("Compare_UnsupportedExtWarning", unsupported);
                WarningText.Visibility = Visibility.Visible;
                CompareButton.IsEnabled = false;
                return;
            }

            if (!IsSameFormatGroup(leftExt, rightExt))
            {
                WarningText.Text = LanguageManager.Get("Compare_DifferentFormatWarning");
                WarningText.Visibility = Visibility.Visible;
                CompareButton.IsEnabled = false;
                return;
            }
        }

        // Reached when no warning applies, so any earlier warning is cleared, and the button stays
        // disabled until both sides are chosen.
        WarningText.Visibility = Visibility.Collapsed;
        CompareButton.IsEnabled = hasBothFiles;
    }

    private void CompareButton_Click(object sender, RoutedEventArgs e)
    {
        // Setting DialogResult to true is what the caller checks before it reads the two paths.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // A false result tells the caller that no comparison was requested.
        DialogResult = false;
        Close();
    }
}
