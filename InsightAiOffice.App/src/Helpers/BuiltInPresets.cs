using System;
using System.Collections.Generic;
using InsightAiOffice.Core.Services;

namespace InsightAiOffice.App.Helpers;

/// <summary>AI Office の組み込みプロンプト（PromptPresetService が利用者のプロンプトの前に並べる）。</summary>
public static class BuiltInPresets
{
    /// <summary>
    /// Each call builds a new list. Every built-in entry carries DateTime.MinValue, and every id
    /// starts with "iaof_".
    /// </summary>
    public static IReadOnlyList<PromptEntry> GetAll() =>
    [
        new("iaof_summary", "要約", "この文書の要点を3行で要約してください。", "文書", DateTime.MinValue),
        new("iaof_compare", "差分の説明", "前回版と今回版の違いを、影響の大きい順に説明してください。", "比較", DateTime.MinValue),
        new("iaof_excel_logic", "Excel ロジックの説明", "このブックの計算ロジックを、業務担当者向けに説明してください。", "Excel", DateTime.MinValue),
    ];
}
