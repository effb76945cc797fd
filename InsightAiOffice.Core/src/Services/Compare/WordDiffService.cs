/*
 * Compares two Word documents (.docx or .doc) and returns a flat list of changes for body
 * paragraphs and tables. CalculateChanges opens both files and collects the non-empty top-level
 * paragraph texts and the top-level tables of every section. It pairs them strictly by position,
 * with index i on the left meeting index i on the right and no alignment for insertions. Paired
 * tables go to CompareTables, which repeats the same positional pairing for rows and then for
 * cells.
 */
using Syncfusion.DocIO;
using Syncfusion.DocIO.DLS;
using InsightAiOffice.Core.Models.Compare;

namespace InsightAiOffice.Core.Services.Compare;

/// <summary>
/// Word Document mõttede dokumendi erinevuste võrdlemiseks Syncfusion.DocIO kasutades.
/// Toetab .docx ja .doc failformaate.
/// </summary>
public class WordDiffService : IDocumentDiffService
{
    public IReadOnlyList<string> SupportedExtensions { get; } = [".docx", ".doc"];

    /// <summary>
    /// Because pairing is by index, inserting one paragraph near the start of the right document
    /// makes every following pair differ, so it shows up as a run of Modified entries plus one
    /// Added at the end.
    /// </summary>
    public List<CompareChange> CalculateChanges(string leftFilePath, string rightFilePath)
    {
        // Both documents stay open until the method returns, since the WTable objects gathered
        // below are read from them during the table pass.
        using var left = OpenDocument(leftFilePath);
        using var right = OpenDocument(rightFilePath);

        var changes = new List<CompareChange>();

        // 1. Võrdleme paragrahve
        var leftParagraphs = GetAllParagraphs(left);
        var rightParagraphs = GetAllParagraphs(right);

        // Iterating to the longer count makes the shorter side yield null past its end; for
        // example, 5 left and 7 right paragraphs give indexes 5 and 6, reported as Paragraph 6 and
        // 7, Added.
        int maxP = Math.Max(leftParagraphs.Count, rightParagraphs.Count);
        for (int i = 0; i < maxP; i++)
        {
            string leftPara = i < leftParagraphs.Count ? leftParagraphs[i] : null;
            string rightPara = i < rightParagraphs.Count ? rightParagraphs[i] : null;

            if (leftPara == null && rightPara != null)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Paragraph {i + 1}",
                    Category = "Body",
                    Type = ChangeType.Added,
                    NewValue = Truncate(rightPara, 200)
                });
            }
            else if (leftPara != null && rightPara == null)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Paragraph {i + 1}",
                    Category = "Body",
                    Type = ChangeType.Deleted,
                    OldValue = Truncate(leftPara, 200)
                });
            }
            else if (leftPara != null && rightPara != null && leftPara != rightPara)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Paragraph {i + 1}",
                    Category = "Body",
                    Type = ChangeType.Modified,
                    OldValue = Truncate(leftPara, 200),
                    NewValue = Truncate(rightPara, 200)
                });
            }
        }

        // 2. Võrdleme tabeleid
        var leftTables = GetAllTables(left);
        var rightTables = GetAllTables(right);

        int maxT = Math.Max(leftTables.Count, rightTables.Count);
        for (int t = 0; t < maxT; t++)
        {
            var leftTable = t < leftTables.Count ? leftTables[t] : null;
            var rightTable = t < rightTables.Count ? rightTables[t] : null;

            if (leftTable == null && rightTable != null)
            {
                // An added or deleted table is summarised by its row count and the cell count of
                // its first row, with 0 columns when it has no rows.
                changes.Add(new CompareChange
                {
                    Location = $"Table {t + 1}",
                    Category = "Table",
                    Type = ChangeType.Added,
                    NewValue = $"{rightTable.Rows.Count} rows × {(rightTable.Rows.Count > 0 ? rightTable.Rows[0].Cells.Count : 0)} cols"
                });
            }
            else if (leftTable != null && rightTable == null)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Table {t + 1}",
                    Category = "Table",
                    Type = ChangeType.Deleted,
                    OldValue = $"{leftTable.Rows.Count} rows × {(leftTable.Rows.Count > 0 ? leftTable.Rows[0].Cells.Count : 0)} cols"
                });
            }
            else if (leftTable != null && rightTable != null)
            {
                CompareTables(leftTable, rightTable, t, changes);
            }
        }

        return changes;
    }

    private static WordDocument OpenDocument(string path)
    {
        // The file stream is closed when this method returns; the returned document is owned and
        // disposed by the caller.
        using var stream = System.IO.File.OpenRead(path);
        var doc = new WordDocument();
        // Only a .doc extension selects the binary format; any other extension is opened as Docx.
        var format = System.IO.Path.GetExtension(path).ToLowerInvariant() == ".doc"
            ? FormatType.Doc
            : FormatType.Docx;
        doc.Open(stream, format);
        return doc;
    }

    private static List<string> GetAllParagraphs(WordDocument doc)
    {
        var paragraphs = new List<string>();
        foreach (WSection section in doc.Sections)
        {
            // Only direct children of each section body are read, so paragraphs inside tables
            // never enter this list; table text is compared separately.
            foreach (var item in section.Body.ChildEntities)
            {
                if (item is WParagraph p)
                {
                    var text = p.Text?.Trim();
                    // Blank or whitespace-only paragraphs are dropped, so Location numbers count
                    // only non-empty paragraphs and can differ from the paragraph number shown in
                    // Word.
                    if (!string.IsNullOrEmpty(text))
                        paragraphs.Add(text);
                }
            }
        }
        return paragraphs;
    }

    private static List<WTable> GetAllTables(WordDocument doc)
    {
        var tables = new List<WTable>();
        foreach (WSection section in doc.Sections)
        {
            foreach (var item in section.Body.ChildEntities)
            {
                if (item is WTable t)
                    tables.Add(t);
            }
        }
        return tables;
    }

    private static void CompareTables(WTable leftTable, WTable rightTable, int tableIndex, List<CompareChange> changes)
    {
        // Rows are paired by index like paragraphs; a row beyond the shorter table is reported
        // whole, and paired rows are compared cell by cell.
        int maxRows = Math.Max(leftTable.Rows.Count, rightTable.Rows.Count);
        for (int r = 0; r < maxRows; r++)
        {
            var leftRow = r < leftTable.Rows.Count ? leftTable.Rows[r] : null;
            var rightRow = r < rightTable.Rows.Count ? rightTable.Rows[r] : null;

            if (leftRow == null && rightRow != null)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Table {tableIndex + 1} Row {r + 1}",
                    Category = "Table",
                    Type = ChangeType.Added,
                    NewValue = GetRowText(rightRow)
                });
            }
            else if (leftRow != null && rightRow == null)
            {
                changes.Add(new CompareChange
                {
                    Location = $"Table {tableIndex + 1} Row {r + 1}",
                    Category = "Table",
                    Type = ChangeType.Deleted,
                    OldValue = GetRowText(leftRow)
                });
            }
            else if (leftRow != null && rightRow != null)
            {
                int maxCols = Math.Max(leftRow.Cells.Count, rightRow.Cells.Count);
                for (int c = 0; c < maxCols; c++)
                {
                    // A cell missing on one side reads as an empty string, so a row that gained a
                    // column reports that cell as Added.
                    var leftCell = c < leftRow.Cells.Count ? GetCellText(leftRow.Cells[c]) : "";
                    var rightCell = c < rightRow.Cells.Count ? GetCellText(rightRow.Cells[c]) : "";

                    if (leftCell != rightCell)
                    {
                        // The type is derived from emptiness: an empty left cell means Added, an
                        // empty right cell means Deleted, and anything else is Modified. A cell
                        // emptied in place therefore reports Deleted even though it still exists.
                        changes.Add(new CompareChange
                        {
                            Location = $"Table {tableIndex + 1} Row {r + 1} Col {c + 1}",
                            Category = "Table",
                            Type = string.IsNullOrEmpty(leftCell) ? ChangeType.Added
                                 : string.IsNullOrEmpty(rightCell) ? ChangeType.Deleted
                                 : ChangeType.Modified,
                            OldValue = Truncate(leftCell, 100),
                            NewValue = Truncate(rightCell, 100)
                        });
                    }
                }
            }
        }
    }

    private static string GetRowText(WTableRow row)
    {
        // Joins every cell's text with " | " for whole-row Added or Deleted entries; this text is
        // not truncated.
        return string.Join(" | ", Enumerable.Range(0, row.Cells.Count)
            .Select(i => GetCellText(row.Cells[i])));
    }

    private static string GetCellText(WTableCell cell)
    {
        var texts = new List<string>();
        // Only paragraphs directly inside the cell contribute; their trimmed, non-empty texts are
        // joined with single spaces.
        foreach (var item in cell.ChildEntities)
        {
            if (item is WParagraph p)
            {
                var t = p.Text?.Trim();
                if (!string.IsNullOrEmpty(t))
                    texts.Add(t);
            }
        }
        return string.Join(" ", texts);
    }

    private static string Truncate(string text, int max)
    {
        if (string.IsNullOrEmpty(text)) return "";
        // The cut keeps max characters and appends "...", so a stored value can be up to max + 3
        // long; null or empty input becomes an empty string.
        return text.Length > max ? text.Substring(0, max) + "..." : text;
    }
}
