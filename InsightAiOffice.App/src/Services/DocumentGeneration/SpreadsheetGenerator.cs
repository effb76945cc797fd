/*
 * Data shapes for a titled workbook read from JSON with the keys title, sheets, name, headers and
 * rows; each sheet holds header strings and rows of string cells, and its name defaults to Sheet1.
 */
using ClosedXML.Excel;
using Syncfusion.XlsIO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace InsightAiOffice.App.Services.DocumentGeneration;

public class SpreadsheetStructure
{
    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;
    [JsonPropertyName("sheets")]
    public List<SimpleSheetData> Sheets { get; set; } = new();
}

public class SimpleSheetData
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = "Sheet1";
    [JsonPropertyName("headers")]
    public List<string> Headers { get; set; } = new();
    [JsonPropertyName("rows")]
    public List<List<string>> Rows { get; set; } = new();
}
