/*
 * Swaps hard-coded UI strings between Japanese and English in place. It walks a WPF element's
 * logical tree and rewrites string tooltips, text blocks inside tooltip objects, and string menu
 * headers. One Japanese-to-English table is the source, and a reversed copy is built from it once
 * when the type initializes. Apply picks the table, Walk recurses through logical children,
 * Translate rewrites one node and descends into its context menu, and WalkTextBlocks handles
 * tooltip content. Only exact whole-string matches are replaced, so calling Apply again after a
 * language switch turns translated text back.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Syncfusion.Windows.Tools.Controls;

namespace InsightAiOffice.App.Helpers;

/// <summary>
/// UI に散在するハードコードの日本語文字列を、英語 UI 時に置換する辞書オーバーレイ。
/// （XAML を編集しない方針で、論理ツリーを走査して ToolTip／メニュー Header を差し替える）
/// 日本語 UI 時は逆引き表で英語文字列を日本語へ戻す。言語切替時にもう一度呼んで再適用する。
/// 対象：
///  ・文字列直書きの ToolTip
///  ・ToolTip オブジェクト内の TextBlock
///  ・MenuItem／DropDownMenuItem の Header、SplitButton のドロップダウン項目
///  ・ContextMenu 配下の項目
/// </summary>
public static class EnglishUiOverlay
{
    // 日本語 → 英語の対応表。日本語 UI ではこの表の逆引きを使う。
    private static readonly Dictionary<string, string> s_jaToEn = new()
    {
        // ===== ファイル系 =====
        ["PDF ファイルを開く (.pdf)"] = "Open a PDF file (.pdf)",
        ["Word ファイルを開く (.docx)"] = "Open a Word file (.docx)",
        ["Excel ファイルを開く (.xlsx)"] = "Open an Excel file (.xlsx)",
        ["PowerPoint ファイルを開く (.pptx)"] = "Open a PowerPoint file (.pptx)",
        ["テキスト / Markdown を開く (.txt / .md)"] = "Open a text / Markdown file (.txt / .md)",
        ["ファイルを開く"] = "Open a file",
        ["ファイルを開く (Ctrl+O)"] = "Open a file (Ctrl+O)",
        ["上書き保存 (Ctrl+S)"] = "Save (Ctrl+S)",
        ["名前を付けて保存"] = "Save as",
        ["ファイル別名保存"] = "Save the file under a new name",
        ["新しいテキストファイルを作成"] = "Create a new text file",
        ["Word・Excel・PowerPoint・PDF・テキストを横断して2つのファイルの差分を表示"] = "Compare two files across Word, Excel, PowerPoint, PDF, and text",
        ["Excel のロジック（数式・依存関係）を解析"] = "Analyze Excel logic (formulas and dependencies)",
        ["Excel のロジック（数式・依存関係）を解析。Excel 未オープン時はファイルを選択"] = "Analyze Excel logic (formulas and dependencies). Choose a file if no Excel is open",
        ["Excel に埋め込まれた数式・マクロ・依存関係を解析して可視化"] = "Analyze and visualize formulas, macros, and dependencies in Excel",
        ["サンプルデータで機能を体験"] = "Try the features with sample data",

        // ===== ヘルプ・メモ・編集 =====
        ["ヘルプ"] = "Help",
        ["ヘルプ (F1)"] = "Help (F1)",
        ["メモ帳を開く（ツリー・検索・Markdown・クリップボード）"] = "Open the notepad (tree, search, Markdown, clipboard)",
        ["印刷 (Ctrl+P)"] = "Print (Ctrl+P)",
        ["元に戻す"] = "Undo",
        ["元に戻す (Ctrl+Z)"] = "Undo (Ctrl+Z)",
        ["やり直し"] = "Redo",
        ["やり直し (Ctrl+Y)"] = "Redo (Ctrl+Y)",
        ["元に戻した操作をやり直す (Ctrl+Y)"] = "Redo the undone action (Ctrl+Y)",
        ["切り取り (Ctrl+X)"] = "Cut (Ctrl+X)",
        ["コピー (Ctrl+C)"] = "Copy (Ctrl+C)",
        ["貼り付け (Ctrl+V)"] = "Paste (Ctrl+V)",

        // ===== テキスト装飾（RichText / コードエディタ） =====
        ["太字"] = "Bold",
        ["太字 (Ctrl+B)"] = "Bold (Ctrl+B)",
        ["太字 (**)"] = "Bold (**)",
        ["斜体"] = "Italic",
        ["斜体 (Ctrl+I)"] = "Italic (Ctrl+I)",
        ["下線"] = "Underline",
        ["下線 (Ctrl+U)"] = "Underline (Ctrl+U)",
        ["取り消し線"] = "Strikethrough",
        ["左揃え"] = "Align left",
        ["中央揃え"] = "Align center",
        ["右揃え"] = "Align right",
        ["箇条書き"] = "Bullet list",
        ["箇条書き (-)"] = "Bullet list (-)",
        ["見出し (#)"] = "Heading (#)",
        ["チェックリスト (- [ ])"] = "Checklist (- [ ])",
        ["リンク ([]())"] = "Link ([]())",
        ["検索と置換 (Ctrl+H)"] = "Find and replace (Ctrl+H)",
        ["拡大"] = "Zoom in",
        ["拡大 (Ctrl++)"] = "Zoom in (Ctrl++)",
        ["縮小"] = "Zoom out",
        ["縮小 (Ctrl+-)"] = "Zoom out (Ctrl+-)",
        ["削除"] = "Delete",
        ["閉じる"] = "Close",

        // ===== Excel ツールバー =====
        ["罫線 (格子)"] = "Borders (all)",
        ["折り返して全体を表示（トグル）"] = "Wrap text (toggle)",
        ["セルを結合"] = "Merge cells",
        ["パーセント表示"] = "Percent style",
        ["桁区切りスタイル"] = "Comma style",
        ["通貨表示 (¥)"] = "Currency style (¥)",
        ["小数点以下の桁を増やす"] = "Increase decimal places",
        ["小数点以下の桁を減らす"] = "Decrease decimal places",
        ["ウィンドウ枠の固定"] = "Freeze panes",
        ["オートフィルターの切替"] = "Toggle auto filter",
        ["選択列を昇順で並べ替え"] = "Sort the selected column ascending",
        ["シートを保護して編集を制限"] = "Protect the sheet to restrict editing",
        ["シートの保護を解除"] = "Unprotect the sheet",
        ["格子"] = "All borders",
        ["外枠"] = "Outline",
        ["太い外枠"] = "Thick outline",
        ["下罫線"] = "Bottom border",
        ["上罫線 + 下太罫線"] = "Top + thick bottom border",
        ["罫線なし"] = "No borders",
        ["折り返して全体を表示"] = "Wrap text",
        ["折り返し解除"] = "Unwrap text",
        ["結合を解除"] = "Unmerge cells",
        ["固定の解除"] = "Unfreeze panes",
        ["フィルター ON/OFF"] = "Filter on/off",
        ["フィルター解除（全列）"] = "Clear filter (all columns)",
        ["昇順 (A→Z)"] = "Ascending (A→Z)",
        ["降順 (Z→A)"] = "Descending (Z→A)",

        // ===== PowerPoint ツールバー =====
        ["選択スライドの後に新しいスライドを追加"] = "Add a new slide after the selected one",
        ["選択スライドを複製"] = "Duplicate the selected slide",
        ["選択スライドを削除"] = "Delete the selected slide",
        ["スライドを上に移動"] = "Move slide up",
        ["スライドを下に移動"] = "Move slide down",
        ["スライド内テキストの検索・一括置換"] = "Find and replace text across slides",
        ["選択スライドの発表者ノートを編集"] = "Edit the presenter notes of the selected slide",
        ["全スライドのテキストをクリップボードにコピー"] = "Copy the text of all slides to the clipboard",

        // ===== PDF =====
        ["PDFを開いて編集（注釈・テキスト追加・印刷プレビュー）"] = "Open and edit a PDF (annotations, text, print preview)",
        ["PDF上書き保存"] = "Save the PDF",
        ["PDF別名保存"] = "Save the PDF under a new name",
        ["PDFを印刷"] = "Print the PDF",
        ["注釈などの操作を元に戻す (Ctrl+Z)"] = "Undo annotation and other actions (Ctrl+Z)",
        ["フローティング注釈パレットの表示/非表示を切り替える"] = "Show or hide the floating annotation palette",
        ["テキストをハイライト"] = "Highlight text",
        ["テキストに下線"] = "Underline text",
        ["テキストに取り消し線"] = "Strike through text",
        ["フリーハンドで描画"] = "Draw freehand",
        ["PDF上の好きな位置にテキストを追加"] = "Add text anywhere on the PDF",
        ["選択した注釈を削除（選択ツールで注釈をクリックしてから）"] = "Delete the selected annotation (click it with the select tool first)",
        ["前のページへ"] = "Previous page",
        ["次のページへ"] = "Next page",
        ["現在のページを右に90°回転"] = "Rotate the current page 90° right",
        ["現在のページを左に90°回転"] = "Rotate the current page 90° left",
        ["現在のページを削除"] = "Delete the current page",
        ["別のPDFを結合"] = "Merge another PDF",
        ["指定ページだけを抜き出して別のPDFに保存（有料機能）"] = "Extract specific pages into a new PDF (paid feature)",
        ["全ページのテキストを抽出してクリップボードにコピー"] = "Extract the text of all pages and copy it to the clipboard",
        ["スキャンPDFの画像から文字を読み取り、テキストとして新しいタブで開く（PC内で処理・外部送信なし。有料機能）"] = "Read text from scanned PDF images and open it in a new tab (processed on your PC, nothing is sent externally; paid feature)",
        ["PDF内のテキストを検索"] = "Search text in the PDF",
        ["選択（注釈をクリックで選び、ゴミ箱で削除・ドラッグで移動）"] = "Select (click an annotation to select; delete with the trash icon or drag to move)",
        ["ハイライト"] = "Highlight",
        ["フリーハンド"] = "Freehand",
        ["テキスト追加"] = "Add text",
        ["すべての注釈を消去（選択不要）"] = "Clear all annotations (no selection needed)",
        ["追加するテキストのフォント（種類）"] = "Font family for added text",
        ["フォントサイズ（数値入力も可）"] = "Font size (you can also type a value)",
        ["注釈を削除"] = "Delete annotation",
        ["選択中の注釈（ハイライト・下線・取り消し線・フリーハンド・テキスト・スタンプ・付箋）を削除します。\n\n使い方：上のツールバーの選択ツール（矢印）で注釈をクリックして選び、このボタンを押します。"] = "Deletes the selected annotation (highlight, underline, strikethrough, freehand, text, stamp, or sticky note).\n\nHow to use: click the annotation with the select tool (arrow) in the toolbar above, then press this button.",

        // ===== メモ帳 =====
        ["新規メモ"] = "New note",
        ["新規フォルダ"] = "New folder",
        ["クリップボードの内容で新規メモ"] = "New note from the clipboard",
        ["クリップボード履歴から貼り付け（ピン留め・検索）"] = "Paste from clipboard history (pin, search)",
        ["ピン留め以外の履歴をすべて削除"] = "Delete all unpinned history items",
        ["メモを閉じる"] = "Close the notepad",

        // ===== AI・ナビ =====
        ["プロンプト管理 (BuiltInプリセット + 自作プリセット)"] = "Manage prompts (built-in and custom presets)",
        ["AI 設定"] = "AI settings",
        ["AI 生成ファイルを開く"] = "Open AI-generated files",
        ["チャット履歴をクリア"] = "Clear chat history",
        ["別ウィンドウで開く"] = "Open in a separate window",
        ["提案書＋見積＋プレゼンを一括生成（実験的機能。出力は下書きとしてご利用ください）"] = "Generate a proposal, quote, and presentation in one go (experimental; treat the output as a draft)",
        ["API（BYOK）／ Claude Code CLI（ENT 限定・定額）の切替"] = "Switch between API (BYOK) and Claude Code CLI (ENT only, flat rate)",

        // ===== コンテキストメニュー =====
        ["コピー"] = "Copy",
        ["切り取り"] = "Cut",
        ["貼り付け"] = "Paste",
        ["プロンプト編集..."] = "Edit prompt...",

        // ===== サンプルデータバナー =====
        ["行をダブルクリックすると、元ファイルの該当箇所（セル等）へ移動します"] = "Double-click a row to jump to the corresponding location (cell, etc.) in the source file",
        ["同梱のサンプル PDF を開いて、注釈・テキスト追加などの編集をすぐ体験できます"] = "Open the bundled sample PDF and immediately try annotations, text, and other editing",
        ["同梱の見積書 v1/v2（原価明細）をその場で比較。セル単位の差分が一目で分かります"] = "Compare the bundled quote v1/v2 (cost breakdown) on the spot and see cell-level differences at a glance",
        ["同梱の工事見積（4シート・VLOOKUP/SUM/比率の数式入り）でロジック解析を体験"] = "Try logic analysis with the bundled construction quote (4 sheets with VLOOKUP/SUM/ratio formulas)",
    };

    /// <summary>
    /// Inverts each pair of s_jaToEn so that an English string found on screen can be mapped back
    /// to its Japanese source; it reads s_jaToEn, so it can only run after that field has been
    /// initialized.
    /// </summary>
    private static Dictionary<string, string> BuildReverse()
    {
        var reverse = new Dictionary<string, string>();
        foreach (var (ja, en) in s_jaToEn)
        {
            // 同じ英語文言が複数ある場合は先勝ち。TryAdd で重複キーの例外を避ける。
            reverse.TryAdd(en, ja);
        }
        return reverse;
    }

    /// <summary>
    /// Static field initializers run in textual order, so s_jaToEn is already filled when
    /// BuildReverse runs here; declaring this field above s_jaToEn would make BuildReverse
    /// enumerate a null dictionary and fail during type initialization.
    /// </summary>
    private static readonly Dictionary<string, string> s_enToJa = BuildReverse();

    /// <summary>
    /// root 配下の ToolTip／メニュー Header を、現在の言語に合わせて置換する。
    /// 英語 UI では日本語→英語、日本語 UI では逆引きで英語→日本語。表に無い文字列はそのまま。
    /// </summary>
    public static void Apply(DependencyObject root)
    {
        // Only the exact string "en" selects the forward table; any other value, including an
        // empty or unknown code, uses the reverse table. Example: a tooltip "太字 (Ctrl+B)" becomes
        // "Bold (Ctrl+B)" under "en", and a later call under another language finds "Bold
        // (Ctrl+B)" as a reverse key and restores "太字 (Ctrl+B)".
        var map = LanguageManager.CurrentLanguage == "en" ? s_jaToEn : s_enToJa;
        // Strings already in the target language are not keys of the chosen table, so repeated
        // calls in the same language leave them unchanged.
        Walk(root, map);
    }

    /// <summary>
    /// Depth-first walk in which each node is translated before its children, so the recursion
    /// depth equals the depth of the logical tree below the starting node.
    /// </summary>
    private static void Walk(DependencyObject node, Dictionary<string, string> map)
    {
        // Translate also walks any ContextMenu attached to this node, separately from the logical
        // children visited below.
        Translate(node, map);

        // 論理ツリーの子要素を再帰的に走査する
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            // GetChildren can also yield plain objects such as string content, which have no
            // tooltip or header to rewrite, so only DependencyObject children are followed.
            if (child is DependencyObject d) Walk(d, map);
        }
    }

    /// <summary>
    /// Rewrites the tooltip and header of one node in place, and changes a value only when the
    /// whole current string is a key of map; text with extra spaces or different punctuation stays
    /// as it is.
    /// </summary>
    private static void Translate(DependencyObject d, Dictionary<string, string> map)
    {
        // ToolTip（文字列直書きのもの）
        if (d is FrameworkElement fe)
        {
            // The string case is tried first; a string tooltip that is missing from map never
            // reaches the else-if, because a string is never a ToolTip, so it stays untranslated.
            if (fe.ToolTip is string ttStr && map.TryGetValue(ttStr, out var enTt))
            {
                fe.ToolTip = enTt;
            }
            else if (fe.ToolTip is ToolTip tip && tip.Content is DependencyObject tipContent)
            {
                // ToolTip オブジェクトの場合は内部の TextBlock を翻訳する。
                WalkTextBlocks(tipContent, map);
            }

            // ContextMenu は LogicalTreeHelper から見えないため明示的に下りる
            if (fe.ContextMenu != null) Walk(fe.ContextMenu, map);
        }

        // MenuItem／DropDownMenuItem の Header、SplitButton のドロップダウン項目
        switch (d)
        {
            // C# takes the first matching case, so a DropDownMenuItem is handled here even if it
            // would also match a later case; both header branches apply the same lookup rule.
            case DropDownMenuItem mi:
            {
                if (mi.Header is string h && map.TryGetValue(h, out var en))
                    mi.Header = en;
                break;
            }

            // Only string headers are replaced; a header that holds any non-string object is not
            // changed by this case.
            case MenuItem mi:
            {
                if (mi.Header is string h && map.TryGetValue(h, out var en))
                    mi.Header = en;
                break;
            }

            // Only the SplitButton's direct Items are checked, and only those that are
            // DropDownMenuItem instances with a string Header; items of other types, and entries
            // nested under an item, are not visited by this loop.
            case SplitButton sb:
            {
                // ドロップダウン項目の Header を置換
                foreach (var item in sb.Items)
                {
                    if (item is DropDownMenuItem dmi && dmi.Header is string h && map.TryGetValue(h, out var en))
                        dmi.Header = en;
                }
                break;
            }
        }
    }

    /// <summary>
    /// ToolTip 内の TextBlock を置換する。
    /// 入れ子の構造からも再帰的に見つける。
    /// </summary>
    private static void WalkTextBlocks(DependencyObject node, Dictionary<string, string> map)
    {
        // TextBlock.Text is looked up as one whole string, so a block built from several inlines
        // is matched on their combined text.
        if (node is TextBlock tb && map.TryGetValue(tb.Text, out var en))
        {
            tb.Text = en;
        }

        // Recursion continues below every node, including a TextBlock that was just translated, so
        // TextBlocks nested in panels or borders inside the tooltip are also reached.
        foreach (var child in LogicalTreeHelper.GetChildren(node))
        {
            if (child is DependencyObject c) WalkTextBlocks(c, map);
        }
    }
}
