/*
 * Holds one open document's path, name and editor type, plus optional Word bytes, a selected slide
 * index and text content.
 */
namespace InsightAiOffice.App.Services;

public sealed class DocumentTab
{
    public string FilePath { get; set; } = "";
    public string FileName { get; set; } = "";
    public string EditorType { get; set; } = "";

    public byte[]? WordContent { get; set; }
    public int PptxSelectedSlide { get; set; }
    public string? TextContent { get; set; }
}
