// Replacement for Syncfusion.DocIO (the vendor's package is not served here): only the members
// that WordDiffService calls, read with DocumentFormat.OpenXml. The whole body is loaded in Open,
// because callers close the stream right after it.
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Syncfusion.DocIO.DLS;

namespace Syncfusion.DocIO
{
    public enum FormatType { Doc, Docx }
}

namespace Syncfusion.DocIO.DLS
{
    public sealed class WordDocument : IDisposable
    {
        public List<WSection> Sections { get; } = new();

        public void Open(Stream stream, Syncfusion.DocIO.FormatType formatType)
        {
            // No served package reads the binary Word 97-2003 format.
            if (formatType == Syncfusion.DocIO.FormatType.Doc)
                throw new NotSupportedException("The binary Word 97-2003 format (.doc) is not supported; save the file as .docx.");
            using var doc = WordprocessingDocument.Open(stream, false);
            var section = new WSection();
            var body = doc.MainDocumentPart?.Document?.Body;
            if (body != null) section.Body.ChildEntities.AddRange(ReadBlocks(body));
            Sections.Add(section);
        }

        internal static IEnumerable<object> ReadBlocks(DocumentFormat.OpenXml.OpenXmlElement parent)
        {
            foreach (var element in parent.ChildElements)
            {
                if (element is W.Paragraph p)
                    yield return new WParagraph(string.Concat(p.Descendants<W.Text>().Select(t => t.Text)));
                else if (element is W.Table t)
                    yield return new WTable(t.Elements<W.TableRow>().Select(r =>
                        new WTableRow(r.Elements<W.TableCell>().Select(c => new WTableCell(ReadBlocks(c).ToList())).ToList())).ToList());
            }
        }

        public void Dispose() { }
    }

    public sealed class WSection
    {
        public WTextBody Body { get; } = new();
    }

    public sealed class WTextBody
    {
        /// <summary>Paragraphs and tables in body order.</summary>
        public List<object> ChildEntities { get; } = new();
    }

    public sealed class WParagraph(string text)
    {
        public string Text { get; } = text;
    }

    public sealed class WTable(List<WTableRow> rows)
    {
        public List<WTableRow> Rows { get; } = rows;
    }

    public sealed class WTableRow(List<WTableCell> cells)
    {
        public List<WTableCell> Cells { get; } = cells;
    }

    public sealed class WTableCell(List<object> childEntities)
    {
        public List<object> ChildEntities { get; } = childEntities;
    }
}
