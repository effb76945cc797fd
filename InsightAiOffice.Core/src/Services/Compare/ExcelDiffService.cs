/*
 * Compares two spreadsheets cell by cell on their trimmed displayed text and reports each
 * differing cell as an added, deleted or modified change. Each workbook is opened in its own
 * engine. Each right sheet is paired with the left sheet of the same name, ignoring case, and
 * CompareSheet walks that pair. Left sheets with no right counterpart are handled afterwards, with
 * every non-empty cell reported as deleted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Syncfusion.XlsIO;
using InsightAiOffice.Core.Models.Compare;

namespace InsightAiOffice.Core.Services.Compare
{
    public class ExcelDiffService : IDocumentDiffService
    {
        public IReadOnlyList<string> SupportedExtensions { get; } = new[] { ".xlsx", ".xls", ".csv" };

        public List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath)
        {
            // The engines are disposed when this method returns, so the workbooks they open are
            // used only inside it.
            using var leftEngine = new ExcelEngine();
            using var rightEngine = new ExcelEngine();
            
            var leftWorkbook = OpenWorkbook(leftEngine, leftFilePath);
            var rightWorkbook = OpenWorkbook(rightEngine, rightFilePath);

            var changes = new List<CompareChange>();

            // Keys ignore case to match the later lookups; if two left sheets share a name
            // ignoring case, the later one wins.
            var leftSheetsDict = new Dictionary<string, IWorksheet>(StringComparer.OrdinalIgnoreCase);
            foreach (var sheet in leftWorkbook.Worksheets)
            {
                leftSheetsDict[sheet.Name] = sheet;
            }

            foreach (var rightSheet in rightWorkbook.Worksheets)
            {
                // A missing match leaves leftSheet null, which CompareSheet treats as an empty
                // sheet, so every non-empty right cell is reported as added.
                leftSheetsDict.TryGetValue(rightSheet.Name, out var leftSheet);
                CompareSheet(leftSheet, rightSheet, changes);
            }

            foreach (var leftSheet in leftWorkbook.Worksheets)
            {
                if (!rightWorkbook.Worksheets.Any(s => string.Equals(s.Name, leftSheet.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    var range = leftSheet.UsedRange;
                    if (range != null)
                    {
                        for (int r = range.Row; r <= range.LastRow; r++)
                        {
                            for (int c = range.Column; c <= range.LastColumn; c++)
                            {
                                var text = leftSheet[r, c].DisplayText?.Trim();
                                if (!string.IsNullOrEmpty(text))
                                {
                                    changes.Add(new CompareChange
                                    {
                                        Location = leftSheet.Name + "!" + GetCellAddress(r, c),
                                        Category = leftSheet.Name,
                                        Type = ChangeType.Deleted,
                                        OldValue = text,
                                    });
                                }
                            }
                        }
                    }
                }
            }

            return changes;
        }

        private static void CompareSheet(IWorksheet? leftSheet, IWorksheet rightSheet, List<CompareChange> changes)
        {
            var rightRange = rightSheet.UsedRange;
            // When the right sheet has no used range, nothing is reported for this pair, including
            // any text on the left sheet.
            if (rightRange == null) return;

            var leftRange = leftSheet?.UsedRange;
            // The scanned block spans both used ranges: right rows 2..5 and left rows 1..3 give
            // rows 1..5, so cells present on only one side are still visited.
            int maxRows = Math.Max(rightRange.LastRow, leftRange?.LastRow ?? 0);
            int maxCols = Math.Max(rightRange.LastColumn, leftRange?.LastColumn ?? 0);
            int minRows = Math.Min(rightRange.Row, leftRange?.Row ?? rightRange.Row);
            int minCols = Math.Min(rightRange.Column, leftRange?.Column ?? rightRange.Column);

            for (int r = minRows; r <= maxRows; r++)
            {
                for (int c = minCols; c <= maxCols; c++)
                {
                    // Blank and missing cells both become "", so a cell that is empty on one side
                    // yields Added or Deleted rather than Modified.
                    var leftText = leftSheet?[r, c].DisplayText?.Trim() ?? "";
                    var rightText = rightSheet[r, c].DisplayText?.Trim() ?? "";

                    var leftFormula = leftSheet?[r, c].Formula ?? "";
                    var rightFormula = rightSheet[r, c].Formula ?? "";

                    // Only displayed text decides a change; formulas travel along as metadata, so
                    // a formula edit that shows the same value is not reported.
                    if (leftText != rightText)
                    {
                        var type = string.IsNullOrEmpty(leftText) ? ChangeType.Added : (string.IsNullOrEmpty(rightText) ? ChangeType.Deleted : ChangeType.Modified);
                        changes.Add(new CompareChange
                        {
                            Location = rightSheet.Name + "!" + GetCellAddress(r, c),
                            Category = rightSheet.Name,
                            Type = type,
                            OldValue = leftText,
                            NewValue = rightText,
                            OldMetadata = string.IsNullOrEmpty(leftFormula) ? null : leftFormula,
                            NewMetadata = string.IsNullOrEmpty(rightFormula) ? null : rightFormula
                        });
                    }
                }
            }
        }

        private static IWorkbook OpenWorkbook(ExcelEngine engine, string path)
        {
            var app = engine.Excel;
            app.DefaultVersion = ExcelVersion.Xlsx;
            using var stream = System.IO.File.OpenRead(path);
            return app.Workbooks.Open(stream);
        }

        private static string GetCellAddress(int row, int col)
        {
            var colLetters = "";
            // Bijective base 26 with no zero digit: the decrement before the remainder maps 1..26
            // to A..Z. For column 28, n becomes 27 giving "B", then 27/26 is 1, decremented to 0
            // giving "A", so the letters are "AB".
            for (int n = col; n > 0; n /= 26)
            {
                n--;
                char colLetter = (char)('A' + n % 26);
                colLetters = colLetter + colLetters;
            }
            return $"{colLetters}{row}";
        }
    }
}
