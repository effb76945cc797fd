using ClosedXML.Excel;
using InsightAiOffice.Core.Models.Compare;
using InsightAiOffice.Core.Services.Compare;

namespace InsightAiOffice.Tests;

public class CompareTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own folder.
    /// </summary>
    private readonly string _dir = TestFiles.NewDir();

    private static string Describe(CompareChange c) => $"{c.Type} {c.Location}: {c.OldValue} -> {c.NewValue}";

    [Fact]
    public void TextDiff_ReportsModifiedDeletedAndAddedLines()
    {
        var left = Path.Combine(_dir, "a.txt");
        var right = Path.Combine(_dir, "b.txt");
        File.WriteAllLines(left, ["keep", "old", "same", "removed", "tail"]);
        File.WriteAllLines(right, ["added", "keep", "new", "same", "tail"]);

        var changes = new TextDiffService().CalculateChanges(left, right).Select(Describe).ToList();

        // Line numbers are 1-based. An added line is numbered by its place in the right file, and
        // a modified or deleted line by its place in the left. "old" and "new" fall in the same
        // gap and pair up as Modified, while "removed" has no partner and is Deleted.
        Assert.Equal(["Added Line 1:  -> added", "Modified Line 2: old -> new", "Deleted Line 4: removed -> "], changes);
    }

    [Fact]
    public void WordDiff_ReportsParagraphAndTableCellChanges()
    {
        var left = TestFiles.Docx(_dir, "a.docx", ["Intro", "Body old"], [["A", "B"], ["C", "D"]]);
        var right = TestFiles.Docx(_dir, "b.docx", ["Intro", "Body new", "Extra"], [["A", "B"], ["C", "X"]]);

        var changes = new WordDiffService().CalculateChanges(left, right).Select(Describe).ToList();

        // Unchanged paragraphs and cells give nothing. Table cells are located by table, row and
        // column, all counted from 1.
        Assert.Equal(["Modified Paragraph 2: Body old -> Body new", "Added Paragraph 3:  -> Extra",
                      "Modified Table 1 Row 2 Col 2: D -> X"], changes);
    }

    [Fact]
    public void ExcelDiff_ReportsValuesFormulaResultsAndSheetsAddedOrRemoved()
    {
        string Book(string name, double a1, string otherSheet)
        {
            using var wb = new XLWorkbook();
            var ws = wb.AddWorksheet("Data");
            ws.Cell("A1").Value = a1;
            ws.Cell("B1").FormulaA1 = "A1*2";
            wb.AddWorksheet(otherSheet).Cell("A1").Value = otherSheet + " text";
            var path = Path.Combine(_dir, name);
            wb.SaveAs(path);
            return path;
        }
        var left = Book("a.xlsx", 10, "Old");
        var right = Book("b.xlsx", 15, "New");

        var changes = new ExcelDiffService().CalculateChanges(left, right);

        // Formula cells are compared by their results (10*2=20 against 15*2=30). Cells of a sheet
        // found on only one side come after the changes to the shared sheet: first the added
        // sheet, then the deleted one.
        Assert.Equal(["Modified Data!A1: 10 -> 15", "Modified Data!B1: 20 -> 30", "Added New!A1:  -> New text",
                      "Deleted Old!A1: Old text -> "], changes.Select(Describe));
        // The formula text, with its '=', goes into the metadata next to the compared result.
        Assert.Equal("=A1*2", changes[1].NewMetadata);
    }

    [Fact]
    public void ExcelDiff_ComparesCsvFiles()
    {
        var left = Path.Combine(_dir, "v1.csv");
        var right = Path.Combine(_dir, "v2.csv");
        File.WriteAllText(left, "item,amount\nwall,100\nroof,200\n");
        File.WriteAllText(right, "item,amount\nwall,100\nroof,250\n");

        var changes = new ExcelDiffService().CalculateChanges(left, right);

        // A CSV file reads as one sheet named Sheet1. Its header is row 1, so the "roof" amount
        // sits at B3.
        Assert.Equal(["Modified Sheet1!B3: 200 -> 250"], changes.Select(Describe));
    }

    [Fact]
    public void PptxDiff_ReportsChangedAddedAndRemovedShapeText()
    {
        var left = TestFiles.Pptx(_dir, "a.pptx", [("Title", "Hello"), ("Body", "Old text"), ("Gone", "bye")]);
        var right = TestFiles.Pptx(_dir, "b.pptx", [("Title", "Hello"), ("Body", "New text"), ("Fresh", "hi")]);

        var changes = new PptxDiffService().CalculateChanges(left, right).Select(Describe).ToList();

        // Shapes on a slide are matched by name. Added shapes are listed before deleted ones.
        Assert.Equal(["Modified Slide 1 / Body: Old text -> New text", "Added Slide 1 / Fresh:  -> hi",
                      "Deleted Slide 1 / Gone: bye -> "], changes);

        var broken = Path.Combine(_dir, "broken.pptx");
        File.WriteAllText(broken, "not a package");
        // A file that is not a zip package makes the comparison throw rather than return an empty
        // list.
        Assert.Throws<InvalidDataException>(() => new PptxDiffService().CalculateChanges(broken, right));
    }

    [Fact]
    public void PdfDiff_LocatesLineChangesByPage()
    {
        var left = TestFiles.Pdf(_dir, "a.pdf", ["Alpha line", "Beta line"], ["Gamma line"]);
        var right = TestFiles.Pdf(_dir, "b.pdf", ["Alpha line", "Beta changed"], ["Gamma line", "Delta line"]);

        var changes = new PdfDiffService().CalculateChanges(left, right).Select(Describe).ToList();

        Assert.Equal(["Modified Page 1 / Line 2: Beta line -> Beta changed", "Added Page 2 / Line 2:  -> Delta line"], changes);
    }

    [Fact]
    public void Resolver_PicksServiceByExtensionIgnoringCase_AndChecksSameFormat()
    {
        IDocumentDiffService[] services = [new TextDiffService(), new WordDiffService(), new ExcelDiffService(), new PptxDiffService(), new PdfDiffService()];
        var resolver = new DiffServiceResolver(services);

        Assert.IsType<WordDiffService>(resolver.Resolve(".DOCX"));
        Assert.IsType<ExcelDiffService>(resolver.Resolve(".csv"));
        Assert.IsType<PdfDiffService>(resolver.Resolve(".pdf"));
        Assert.Null(resolver.Resolve(".xyz"));
        // Only the zip-based .pptx is matched for slides.
        Assert.Null(resolver.Resolve(".ppt"));  // the binary format is not read
        Assert.True(resolver.IsSameFormat("a.XLSX", "b.xlsx"));
        Assert.False(resolver.IsSameFormat("a.docx", "b.pdf"));
    }
}
