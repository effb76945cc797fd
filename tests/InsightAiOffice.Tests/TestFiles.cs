using System.IO.Compression;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace InsightAiOffice.Tests;

/// <summary>Makes the input files the tests feed to the program.</summary>
internal static class TestFiles
{
    public static string NewDir()
    {
        // Each call gets a new GUID folder, so tests never share files. The folders are not
        // deleted here.
        var dir = Path.Combine(Path.GetTempPath(), "iaof-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string Docx(string dir, string name, string[] paragraphs, string[][] table)
    {
        var path = Path.Combine(dir, name);
        using var doc = WordprocessingDocument.Create(path, DocumentFormat.OpenXml.WordprocessingDocumentType.Document);
        var body = new W.Body();
        foreach (var p in paragraphs) body.Append(Para(p));
        // The table always follows the paragraphs; an empty array gives an empty table.
        body.Append(new W.Table(table.Select(r => new W.TableRow(r.Select(c => new W.TableCell(Para(c)))))));
        doc.AddMainDocumentPart().Document = new W.Document(body);
        return path;
    }

    private static W.Paragraph Para(string text) => new(new W.Run(new W.Text(text)));

    /// <summary>A package holding only slide XML, which is all PptxDiffService reads.</summary>
    public static string Pptx(string dir, string name, params (string Shape, string Text)[][] slides)
    {
        var path = Path.Combine(dir, name);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        for (int i = 0; i < slides.Length; i++)
        {
            // Shape names and text go into the XML unescaped, so they must not contain <, & or
            // quotes. Every shape gets id 1.
            var shapes = string.Concat(slides[i].Select(s =>
                $"<p:sp><p:nvSpPr><p:cNvPr id=\"1\" name=\"{s.Shape}\"/></p:nvSpPr><p:txBody><a:p><a:r><a:t>{s.Text}</a:t></a:r></a:p></p:txBody></p:sp>"));
            // The writer is disposed at the end of each iteration. In Create mode only one entry
            // may be open at a time.
            using var w = new StreamWriter(zip.CreateEntry($"ppt/slides/slide{i + 1}.xml").Open(), Encoding.UTF8);
            w.Write("<p:sld xmlns:p=\"http://schemas.openxmlformats.org/presentationml/2006/main\" " +
                    "xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><p:cSld><p:spTree>" + shapes + "</p:spTree></p:cSld></p:sld>");
        }
        return path;
    }

    public static string Pdf(string dir, string name, params string[][] pages)
    {
        var builder = new PdfDocumentBuilder();
        var font = builder.AddStandard14Font(Standard14Font.Helvetica);
        foreach (var lines in pages)
        {
            var page = builder.AddPage(UglyToad.PdfPig.Content.PageSize.A4);
            for (int i = 0; i < lines.Length; i++)
                page.AddText(lines[i], 12, new PdfPoint(40, 780 - i * 20), font);
        }
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }
}
