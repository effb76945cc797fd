/*
 * Turns an analyzed ExcelLogicReport into a plain-text migration plan in Japanese or English
 * without evaluating any formula. Sheet roles decide most of the content: Source and Input sheets
 * become candidate tables and input forms, while Calc and Output sheets become computed screens.
 * After those, the plan lists the extracted business rules, a fixed five-step sequence and caveats
 * drawn from macros and risks. BuildAdvice writes the Japanese text itself and hands English
 * requests to BuildAdviceEnglish, which repeats the same five sections and selection rules with
 * English wording and separators. A section changed in one builder needs the same change in the
 * other to keep the two outputs aligned.
 */
using System.Text;
using InsightAiOffice.Core.Models.ExcelAnalysis;

namespace InsightAiOffice.Core.Services.ExcelLogicAnalyzer;

/// <summary>
/// 解析済みの <see cref="ExcelLogicReport"/> から
/// 「Webシステム化の進め方」のたたき台を組み立てる（現場向けの段取り／データ設計・画面設計）。
///
/// 数式計算は行わない：シート分類（Input/Calc/Output/Config/Source/Scratch）と計算ルールを
/// 読んで、データ設計（候補テーブル）・画面設計（候補）・移植ロジック・段取り・注意点を出力する。
/// </summary>
public class WebMigrationAdvisor
{
    /// <summary>
    /// Returns the whole plan as one string with a line break after each line; when isEnglish is
    /// omitted, the output is Japanese.
    /// </summary>
    public string BuildAdvice(ExcelLogicReport report, bool isEnglish = false)
    {
        if (isEnglish) return BuildAdviceEnglish(report);
        var sb = new StringBuilder();
        var s = report.Summary;
        // The Names helper joins the names of all sheets with a given role using the Japanese
        // comma and gives an empty string when no sheet has that role, which the screen section
        // uses as its test for none.
        var sheets = report.SheetClassifications; // シート分類（役割付き）

        // 役割→該当シート名（読点区切り）
        string Names(SheetRole role) =>
            string.Join("、", sheets.Where(d => d.Role == role).Select(x => x.SheetName));

        sb.AppendLine($"■ Webシステム化の進め方 — {report.FileName}");
        sb.AppendLine();
        sb.AppendLine("※ 構造解析からの“たたき台”です。最終的な設計は業務要件の確認の上で決めてください。");
        sb.AppendLine();

        // 1) データ設計（テーブル候補）
        sb.AppendLine("【1. データ設計（テーブル候補）】");
        // Source and Input sheets are both table candidates; RowCount is the used-range row count
        // from classification, so it includes any header rows.
        var dataSheets = sheets
            .Where(c => c.Role == SheetRole.Source || c.Role == SheetRole.Input)
            .ToList();
        if (dataSheets.Count > 0)
        {
            foreach (var c in dataSheets)
            {
                sb.AppendLine($"  ・テーブル「{c.SheetName}」候補（約{c.RowCount}行）。列はシートの見出し行を踏襲。");
            }
        }
        else
        {
            sb.AppendLine("  ・明確な元データシートは検出されず。入力項目から逆算してテーブルを設計。");
        }
        // Calc and Output sheets are listed as derived data; sheets with any other role, such as
        // Config or Scratch, appear in neither the table list nor this line.
        var derived = sheets
            .Where(c => c.Role == SheetRole.Calc || c.Role == SheetRole.Output)
            .Select(c => c.SheetName).ToList();
        if (derived.Count > 0)
        {
            sb.AppendLine($"  ・{string.Join("、", derived)} は集計/出力。テーブル化せず、画面表示時に算出（下記3）。");
        }
        sb.AppendLine();

        // 2) 画面設計（候補）
        sb.AppendLine("【2. 画面設計（候補）】");
        // Source names and Input names form at most two entries, each already a joined list, and
        // empty entries are dropped so the form line has no stray separators.
        var inputSheets = new[] { Names(SheetRole.Source), Names(SheetRole.Input) }
            .Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (inputSheets.Count > 0)
        {
            sb.AppendLine($"  ・入力画面（フォーム）: {string.Join("、", inputSheets)}");
        }
        var outputSheets = Names(SheetRole.Output);
        if (!string.IsNullOrEmpty(outputSheets))
        {
            sb.AppendLine($"  ・出力/帳票画面: {outputSheets}");
        }
        var calcSheets = Names(SheetRole.Calc);
        if (!string.IsNullOrEmpty(calcSheets))
        {
            sb.AppendLine($"  ・集計/ダッシュボード: {calcSheets}");
        }
        // The fallback line appears only when no sheet is Source, Input, Output or Calc.
        if (inputSheets.Count == 0 && string.IsNullOrEmpty(outputSheets) && string.IsNullOrEmpty(calcSheets))
        {
            sb.AppendLine("  ・役割が明確でないため、入力→処理→表示の3画面構成を起点に。");
        }
        sb.AppendLine();

        // 3) 計算ロジック（抽出された計算ルール）
        sb.AppendLine($"【3. 移植する計算ロジック（{report.BusinessRules.Count}）】");
        // The header shows the full rule count, even though at most 12 rules are listed below.
        if (report.BusinessRules.Count == 0)
        {
            sb.AppendLine("  ・抽出された計算ルールなし（数式が少ない or 単純）。");
        }
        foreach (var rule in report.BusinessRules.Take(12))
        {
            // The condition prefix is left out when the condition is empty or equals
            // BusinessRuleExtractor.NoCondition(false); the English builder compares against
            // NoCondition(true) instead.
            var cond = string.IsNullOrEmpty(rule.Condition) || rule.Condition == BusinessRuleExtractor.NoCondition(false)
                ? "" : $"{rule.Condition} → ";
            sb.AppendLine($"  ・{rule.Name}: {cond}{rule.Action}（{rule.SourceLocation}）");
        }
        // With 15 rules, 12 lines are printed and this line reports the remaining 3.
        if (report.BusinessRules.Count > 12)
            sb.AppendLine($"  …ほか {report.BusinessRules.Count - 12} 件");
        sb.AppendLine();

        // 4) 移行の段取り
        sb.AppendLine("【4. 移行の段取り】");
        sb.AppendLine("  1) テーブル作成（データ設計）");
        sb.AppendLine("  2) 入力画面 → 既存データの取り込み");
        sb.AppendLine("  3) 計算ロジックをサーバー側で実装（上記3）");
        sb.AppendLine("  4) 出力/帳票・ダッシュボード画面");
        sb.AppendLine("  5) Excel と計算結果を突き合わせて検証");
        sb.AppendLine();

        // 5) 注意点（段取りを止める／難しくする要素）
        sb.AppendLine("【5. 注意点（移行を難しくする要素）】");
        // The macro line is gated by MacroAnalysis.HasMacros but prints the procedure count taken
        // from the summary.
        if (report.MacroAnalysis.HasMacros)
            sb.AppendLine($"  ・マクロあり（{s.MacroProcedureCount} プロシージャ）: VBA の自動処理は別途要件化が必要。");
        // Every risk is listed with no cap, unlike the business rules.
        foreach (var r in report.Risks)
            sb.AppendLine($"  ・{r.Category}: {r.Message}");
        // The no-obstacles line appears only when there are no macros and no risks at all.
        if (!report.MacroAnalysis.HasMacros && report.Risks.Count == 0)
            sb.AppendLine("  ・大きな障害は検出されず。比較的素直に移行できる見込み。");
        // The estimated difficulty is printed in every case, even when nothing else was flagged.
        sb.AppendLine($"  ・移行難易度（推定）: {s.MigrationComplexity}");

        return sb.ToString();
    }

    // ────────────────────────────────────
    // 英語版
    // ────────────────────────────────────
    private static string BuildAdviceEnglish(ExcelLogicReport report)
    {
        var sb = new StringBuilder();
        var s = report.Summary;
        var sheets = report.SheetClassifications;

        // Same as the Japanese helper, but names are joined with a comma and a space.
        string Names(SheetRole role) =>
            string.Join(", ", sheets.Where(d => d.Role == role).Select(x => x.SheetName));

        sb.AppendLine($"■ How to migrate to a web system — {report.FileName}");
        sb.AppendLine();
        sb.AppendLine("* A draft derived from structural analysis. Confirm business requirements before finalizing the design.");
        sb.AppendLine();

        // 1) Data design (candidate tables)
        sb.AppendLine("[1. Data design (candidate tables)]");
        // Same selection as the Japanese data section: Source and Input sheets become tables, and
        // Calc and Output sheets are reported as derived.
        var dataSheets = sheets
            .Where(c => c.Role == SheetRole.Source || c.Role == SheetRole.Input)
            .ToList();
        if (dataSheets.Count > 0)
        {
            foreach (var c in dataSheets)
            {
                sb.AppendLine($"  - Candidate table \"{c.SheetName}\" (about {c.RowCount} rows). Use the sheet's header row for columns.");
            }
        }
        else
        {
            sb.AppendLine("  - No clear source-data sheet detected. Design tables by working back from the input fields.");
        }
        var derived = sheets
            .Where(c => c.Role == SheetRole.Calc || c.Role == SheetRole.Output)
            .Select(c => c.SheetName).ToList();
        if (derived.Count > 0)
        {
            sb.AppendLine($"  - {string.Join(", ", derived)} are aggregation/output. Do not store as tables; compute at display time (see 3 below).");
        }
        sb.AppendLine();

        // 2) Screen design (candidates)
        sb.AppendLine("[2. Screen design (candidates)]");
        // Empty role lists are dropped here too, so a workbook with only Input sheets yields a
        // single entry on the forms line.
        var inputSheets = new[] { Names(SheetRole.Source), Names(SheetRole.Input) }
            .Where(x => !string.IsNullOrEmpty(x)).ToList();
        if (inputSheets.Count > 0)
        {
            sb.AppendLine($"  - Input screens (forms): {string.Join(", ", inputSheets)}");
        }
        var outputSheets = Names(SheetRole.Output);
        if (!string.IsNullOrEmpty(outputSheets))
        {
            sb.AppendLine($"  - Output/report screens: {outputSheets}");
        }
        var calcSheets = Names(SheetRole.Calc);
        if (!string.IsNullOrEmpty(calcSheets))
        {
            sb.AppendLine($"  - Aggregation/dashboard: {calcSheets}");
        }
        if (inputSheets.Count == 0 && string.IsNullOrEmpty(outputSheets) && string.IsNullOrEmpty(calcSheets))
        {
            sb.AppendLine("  - Roles are unclear; start from a 3-screen structure: input → process → display.");
        }
        sb.AppendLine();

        // 3) Calculation logic
        sb.AppendLine($"[3. Calculation logic to port ({report.BusinessRules.Count})]");
        if (report.BusinessRules.Count == 0)
        {
            sb.AppendLine("  - No calculation rules extracted (few or simple formulas).");
        }
        // Same 12-rule cap as the Japanese version; the condition is hidden when it matches the
        // English no-condition text from NoCondition(true).
        foreach (var rule in report.BusinessRules.Take(12))
        {
            var cond = string.IsNullOrEmpty(rule.Condition) || rule.Condition == BusinessRuleExtractor.NoCondition(true)
                ? "" : $"{rule.Condition} → ";
            sb.AppendLine($"  - {rule.Name}: {cond}{rule.Action} ({rule.SourceLocation})");
        }
        // Reports how many rules beyond the first 12 were left out of the list.
        if (report.BusinessRules.Count > 12)
            sb.AppendLine($"  ...and {report.BusinessRules.Count - 12} more");
        sb.AppendLine();

        // 4) Migration sequence
        sb.AppendLine("[4. Migration sequence]");
        sb.AppendLine("  1) Create tables (data design)");
        sb.AppendLine("  2) Input screens → import existing data");
        sb.AppendLine("  3) Implement calculation logic on the server side (see 3 above)");
        sb.AppendLine("  4) Output/report and dashboard screens");
        sb.AppendLine("  5) Reconcile results against Excel for verification");
        sb.AppendLine();

        // 5) Caveats
        sb.AppendLine("[5. Caveats (factors that complicate migration)]");
        // Caveats follow the same gating as the Japanese version: macros first, then every risk,
        // then the fallback only when both are absent.
        if (report.MacroAnalysis.HasMacros)
            sb.AppendLine($"  - Macros present ({s.MacroProcedureCount} procedures): VBA automation needs to be re-specified separately.");
        foreach (var r in report.Risks)
            sb.AppendLine($"  - {r.Category}: {r.Message}");
        if (!report.MacroAnalysis.HasMacros && report.Risks.Count == 0)
            sb.AppendLine("  - No major obstacles detected. Migration is expected to be relatively straightforward.");
        // The difficulty estimate closes the plan whether or not any caveat was listed.
        sb.AppendLine($"  - Migration difficulty (estimated): {s.MigrationComplexity}");

        return sb.ToString();
    }
}
