// Replacement for Syncfusion.XlsIO (the vendor's package is not served here): only the members
// that Core calls. Workbooks are held as ClosedXML workbooks; .xls and .csv are read with
// ExcelDataReader and copied into one, so every format answers through the same code.
using System.IO.Compression;
using System.Text;
using ClosedXML.Excel;
using ExcelDataReader;
using Syncfusion.Office;

namespace Syncfusion.XlsIO;

public enum ExcelVersion { Xlsx }

public enum WorksheetVisibility { Visible, Hidden, StrongHidden }

public enum ExcelHAlign { HAlignGeneral, HAlignLeft, HAlignCenter, HAlignRight, HAlignFill, HAlignJustify, HAlignCenterAcrossSelection, HAlignDistributed }

/// <summary>Palette colours; a fill that is none of these reads back as its ARGB value.</summary>
public enum ExcelKnownColors { None = -1, Grey_25_percent = 22 }

public sealed class ExcelEngine : IDisposable
{
    public IApplication Excel { get; } = new ExcelApplication();
    /// <summary>
    /// Disposing does nothing in this stub, so each workbook is released only by its own Close.
    /// Syncfusion's engine releases its resources here.
    /// </summary>
    public void Dispose() { }
}

public interface IApplication
{
    ExcelVersion DefaultVersion { get; set; }
    IWorkbooks Workbooks { get; }
}

public interface IWorkbooks
{
    IWorkbook Open(Stream stream);
    IWorkbook Open(string path);
    IWorkbook Create(int sheetCount);
}

public interface IWorkbook
{
    IWorksheets Worksheets { get; }
    INames Names { get; }
    bool HasMacros { get; }
    IVbaProject? VbaProject { get; }
    void SaveAs(Stream stream);
    void SaveAs(string path);
    void Close();
}

public interface IWorksheets : IEnumerable<IWorksheet>
{
    IWorksheet this[int index] { get; }
    IWorksheet? this[string name] { get; }
    IWorksheet Create(string name);
}

public interface IWorksheet
{
    string Name { get; set; }
    IRange? UsedRange { get; }
    IRange Range { get; }
    IRange this[int row, int column] { get; }
    WorksheetVisibility Visibility { get; }
    IRange[] MergedCells { get; }
    IPageSetup PageSetup { get; }
    INames Names { get; }
}

public interface IPageSetup
{
    string? PrintArea { get; }
}

public interface INames
{
    int Count { get; }
    IName this[int index] { get; }
}

public interface IName
{
    string Name { get; }
    /// <summary>The refers-to text, e.g. "Sheet1!$A$1:$B$3" or "0.08".</summary>
    string Value { get; }
}

public interface IRange
{
    int Row { get; }
    int Column { get; }
    int LastRow { get; }
    int LastColumn { get; }
    IRange this[int row, int column] { get; }
    IRange[] Cells { get; }
    string DisplayText { get; }
    /// <summary>The formula with its leading '=', or "" when the cell holds none.</summary>
    string Formula { get; }
    bool HasFormula { get; }
    string AddressLocal { get; }
    string Value { get; }
    string Text { set; }
    double Number { set; }
    IStyle CellStyle { get; }
    bool HasDataValidation { get; }
    void AutofitColumns();
}

public interface IStyle
{
    IFont Font { get; }
    ExcelKnownColors ColorIndex { get; set; }
    ExcelHAlign HorizontalAlignment { get; }
    bool Locked { get; }
}

public interface IFont
{
    double Size { get; set; }
    bool Bold { get; set; }
    string FontName { get; }
}

internal sealed class ExcelApplication : IApplication, IWorkbooks
{
    static ExcelApplication() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    public ExcelVersion DefaultVersion { get; set; } = ExcelVersion.Xlsx;
    public IWorkbooks Workbooks => this;

    public IWorkbook Open(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return Open(fs);
    }

    public IWorkbook Open(Stream stream)
    {
        using var ms = new MemoryStream();
        stream.CopyTo(ms);
        var bytes = ms.ToArray();
        ms.Position = 0;

        // The format is told from the content: a zip package, an OLE compound file (.xls), else CSV.
        if (bytes.Length > 1 && bytes[0] == (byte)'P' && bytes[1] == (byte)'K')
            return new Workbook(new XLWorkbook(new MemoryStream(bytes)), ReadVbaProject(bytes)); // ClosedXML reads it again on save
        var isXls = bytes.Length > 3 && bytes[0] == 0xD0 && bytes[1] == 0xCF && bytes[2] == 0x11 && bytes[3] == 0xE0;
        using var reader = isXls ? ExcelReaderFactory.CreateBinaryReader(ms) : ExcelReaderFactory.CreateCsvReader(ms);
        return new Workbook(CopyToWorkbook(reader, isXls), null);
    }

    public IWorkbook Create(int sheetCount)
    {
        var wb = new XLWorkbook();
        for (int i = 1; i <= sheetCount; i++) wb.AddWorksheet($"Sheet{i}");
        return new Workbook(wb, null);
    }

    private static XLWorkbook CopyToWorkbook(IExcelDataReader reader, bool isXls)
    {
        var wb = new XLWorkbook();
        int index = 0;
        do
        {
            index++;
            var name = isXls && !string.IsNullOrEmpty(reader.Name) ? reader.Name : $"Sheet{index}";
            var ws = wb.AddWorksheet(name);
            int row = 0;
            while (reader.Read())
            {
                row++;
                for (int c = 0; c < reader.FieldCount; c++)
                {
                    var cell = ws.Cell(row, c + 1);
                    switch (reader.GetValue(c))
                    {
                        case null: break;
                        case double d: cell.Value = d; break;
                        case int n: cell.Value = n; break;
                        case bool b: cell.Value = b; break;
                        case DateTime dt: cell.Value = dt; break;
                        case var v: cell.Value = v.ToString(); break;
                    }
                }
            }
        } while (reader.NextResult());
        return wb;
    }

    private static VbaProject? ReadVbaProject(byte[] package)
    {
        using var zip = new ZipArchive(new MemoryStream(package), ZipArchiveMode.Read);
        var entry = zip.GetEntry("xl/vbaProject.bin");
        if (entry == null) return null;
        using var s = entry.Open();
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return new VbaProject(ms.ToArray());
    }
}

internal sealed class Workbook : IWorkbook, IWorksheets
{
    private readonly XLWorkbook _wb;
    private readonly VbaProject? _vba;

    public Workbook(XLWorkbook wb, VbaProject? vba) { _wb = wb; _vba = vba; }

    public IWorksheets Worksheets => this;
    public INames Names => new Names(_wb.DefinedNames);
    public bool HasMacros => _vba != null;
    public IVbaProject? VbaProject => _vba;

    public IWorksheet this[int index] => new Worksheet(_wb.Worksheet(index + 1));
    public IWorksheet? this[string name] => _wb.TryGetWorksheet(name, out var ws) ? new Worksheet(ws) : null;
    public IWorksheet Create(string name) => new Worksheet(_wb.AddWorksheet(name));

    public IEnumerator<IWorksheet> GetEnumerator() => _wb.Worksheets.Select(ws => (IWorksheet)new Worksheet(ws)).GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    public void SaveAs(Stream stream) => _wb.SaveAs(stream);
    public void SaveAs(string path) => _wb.SaveAs(path);
    public void Close() => _wb.Dispose();
}

internal sealed class Names(IXLDefinedNames names) : INames
{
    private readonly List<IXLDefinedName> _items = names.ToList();
    public int Count => _items.Count;
    public IName this[int index] => new DefinedName(_items[index]);
}

internal sealed class DefinedName(IXLDefinedName name) : IName
{
    public string Name => name.Name;
    public string Value => name.RefersTo;
}

internal sealed class Worksheet(IXLWorksheet ws) : IWorksheet, IPageSetup
{
    public string Name { get => ws.Name; set => ws.Name = value; }

    public IRange? UsedRange
    {
        get
        {
            var used = ws.RangeUsed();
            if (used == null) return null;
            var a = used.RangeAddress;
            return new CellRange(ws, a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber);
        }
    }

    public IRange Range => new CellRange(ws, 1, 1, XLHelper.MaxRowNumber, XLHelper.MaxColumnNumber);
    public IRange this[int row, int column] => new CellRange(ws, row, column, row, column);

    public WorksheetVisibility Visibility => ws.Visibility switch
    {
        XLWorksheetVisibility.Hidden => WorksheetVisibility.Hidden,
        XLWorksheetVisibility.VeryHidden => WorksheetVisibility.StrongHidden,
        _ => WorksheetVisibility.Visible
    };

    public IRange[] MergedCells => ws.MergedRanges.Select(r => (IRange)new CellRange(ws,
        r.RangeAddress.FirstAddress.RowNumber, r.RangeAddress.FirstAddress.ColumnNumber,
        r.RangeAddress.LastAddress.RowNumber, r.RangeAddress.LastAddress.ColumnNumber)).ToArray();

    public IPageSetup PageSetup => this;
    public string? PrintArea => ws.PageSetup.PrintAreas.Any()
        ? string.Join(",", ws.PageSetup.PrintAreas.Select(r => r.RangeAddress.ToStringFixed(XLReferenceStyle.A1, true)))
        : null;

    public INames Names => new Names(ws.DefinedNames);
}

internal sealed class CellRange(IXLWorksheet ws, int row, int column, int lastRow, int lastColumn) : IRange, IStyle, IFont
{
    /// <summary>
    /// Every getter and setter below reads or writes only the range's first cell, while Syncfusion
    /// applies a range's value and style setters to each of its cells.
    /// </summary>
    private IXLCell Cell => ws.Cell(row, column);

    public int Row => row;
    public int Column => column;
    public int LastRow => lastRow;
    public int LastColumn => lastColumn;
    public IRange this[int r, int c] => new CellRange(ws, r, c, r, c);

    public IRange[] Cells
    {
        get
        {
            var cells = new List<IRange>();
            for (int r = row; r <= lastRow; r++)
                for (int c = column; c <= lastColumn; c++)
                    cells.Add(new CellRange(ws, r, c, r, c));
            return cells.ToArray();
        }
    }

    public string DisplayText
    {
        get
        {
            var cell = Cell;
            // A formula ClosedXML can't evaluate shows the value Excel saved with it.
            try { return cell.GetFormattedString(); }
            catch { return cell.CachedValue.ToString(); }
        }
    }

    public bool HasFormula => Cell.HasFormula;
    public string Formula => Cell.HasFormula ? "=" + Cell.FormulaA1 : "";
    public string AddressLocal => Cell.Address.ToStringRelative();
    public string Value => Cell.HasFormula ? Formula : Cell.Value.ToString();
    public string Text { set => Cell.Value = value; }
    public double Number { set => Cell.Value = value; }
    public bool HasDataValidation => Cell.HasDataValidation;

    public void AutofitColumns() => ws.Columns(column, lastColumn).AdjustToContents();

    public IStyle CellStyle => this;
    public IFont Font => this;

    public ExcelKnownColors ColorIndex
    {
        get
        {
            var fill = Cell.Style.Fill;
            if (fill.PatternType == XLFillPatternValues.None) return ExcelKnownColors.None;
            var color = fill.BackgroundColor;
            if (color == XLColor.Silver) return ExcelKnownColors.Grey_25_percent;
            return color.ColorType == XLColorType.Color ? (ExcelKnownColors)color.Color.ToArgb() : ExcelKnownColors.None;
        }
        // Any value but Grey_25_percent clears the fill colour in this stub, while Syncfusion
        // applies the palette colour that is set.
        set => Cell.Style.Fill.BackgroundColor = value == ExcelKnownColors.Grey_25_percent ? XLColor.Silver : XLColor.NoColor;
    }

    public ExcelHAlign HorizontalAlignment => Cell.Style.Alignment.Horizontal switch
    {
        XLAlignmentHorizontalValues.Left => ExcelHAlign.HAlignLeft,
        XLAlignmentHorizontalValues.Center => ExcelHAlign.HAlignCenter,
        XLAlignmentHorizontalValues.Right => ExcelHAlign.HAlignRight,
        XLAlignmentHorizontalValues.Fill => ExcelHAlign.HAlignFill,
        XLAlignmentHorizontalValues.Justify => ExcelHAlign.HAlignJustify,
        XLAlignmentHorizontalValues.CenterContinuous => ExcelHAlign.HAlignCenterAcrossSelection,
        XLAlignmentHorizontalValues.Distributed => ExcelHAlign.HAlignDistributed,
        _ => ExcelHAlign.HAlignGeneral
    };

    public bool Locked => Cell.Style.Protection.Locked;

    public double Size { get => Cell.Style.Font.FontSize; set => Cell.Style.Font.FontSize = value; }
    public bool Bold { get => Cell.Style.Font.Bold; set => Cell.Style.Font.Bold = value; }
    public string FontName => Cell.Style.Font.FontName;
}
