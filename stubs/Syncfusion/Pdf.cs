// Replacement for Syncfusion.Pdf / Syncfusion.Pdf.Parsing (the vendor's package is not served
// here): only the text extraction that PdfDiffService calls, read with PdfPig. Words are grouped
// into lines by their baseline, so each text line of the page comes back as one line.
using UglyToad.PdfPig;

namespace Syncfusion.Pdf
{
    public sealed class PdfLoadedPage(UglyToad.PdfPig.Content.Page page)
    {
        public string ExtractText()
        {
            var lines = page.GetWords()
                .GroupBy(w => Math.Round(w.BoundingBox.Bottom))
                .OrderByDescending(g => g.Key)
                .Select(g => string.Join(" ", g.OrderBy(w => w.BoundingBox.Left).Select(w => w.Text)));
            return string.Join("\n", lines);
        }
    }

    public sealed class PdfLoadedPageCollection(PdfDocument doc)
    {
        public int Count => doc.NumberOfPages;
        public PdfLoadedPage this[int index] => new(doc.GetPage(index + 1));
    }
}

namespace Syncfusion.Pdf.Parsing
{
    public sealed class PdfLoadedDocument : IDisposable
    {
        private readonly PdfDocument _doc;

        public PdfLoadedDocument(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            _doc = PdfDocument.Open(ms.ToArray());
            Pages = new Syncfusion.Pdf.PdfLoadedPageCollection(_doc);
        }

        public Syncfusion.Pdf.PdfLoadedPageCollection Pages { get; }

        public void Dispose() => _doc.Dispose();
    }
}
