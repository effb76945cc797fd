using ClosedXML.Excel;
using InsightAiOffice.App.Models;
using InsightAiOffice.App.Services;
using InsightAiOffice.App.Tools;

namespace InsightAiOffice.Tests;

/// <summary>The App's classes that need no WPF, compiled in from its sources.</summary>
public class AppServiceTests
{
    [Fact]
    public void Notes_CreateTreeFilterRenameMoveAndDelete()
    {
        var notes = new MemoService();
        var folder = notes.CreateFolder(notes.RootPath, "Projects");
        var other = notes.CreateFolder(notes.RootPath, "Archive");
        // A folder name that already exists gets " (2)" appended instead of reusing the existing
        // folder.
        Assert.EndsWith("Projects (2)", notes.CreateFolder(notes.RootPath, "Projects"));
        var memo = notes.CreateMemo(notes.RootPath, "## - Site visit plan\nbring the drawings");

        var tree = notes.BuildTree();
        // The memo is listed by its first line, with the leading "## - " dropped, and the four
        // names come back in this order.
        Assert.Equal(["Archive", "Projects", "Projects (2)", "Site visit plan"], tree.Select(n => n.Name));
        Assert.True(tree[0].IsFolder);
        // The filter matches memo body text, not only names, and folders with no match drop out.
        Assert.Equal(["Site visit plan"], notes.BuildTree("drawings").Select(n => n.Name));

        Assert.Equal(folder, notes.RenameFolder(folder, "Archive"));      // name taken: unchanged
        folder = notes.RenameFolder(folder, "Work");
        Assert.EndsWith("Work", folder);

        var moved = notes.Move(memo, folder, isFolder: false)!;
        Assert.Equal(Path.Combine(folder, Path.GetFileName(memo)), moved);
        Assert.Equal("bring the drawings", notes.ReadMemo(moved).Split('\n')[1]);
        Assert.Null(notes.Move(folder, folder, isFolder: true));                    // into itself
        var sub = notes.CreateFolder(folder, "Sub");
        Assert.Null(notes.Move(folder, sub, isFolder: true));                       // into its own subfolder
        // A folder can be moved into a sibling folder; only itself and its own subfolders are
        // refused.
        Assert.NotNull(notes.Move(other, folder, isFolder: true));

        notes.Delete(folder, isFolder: true);
        Assert.DoesNotContain(notes.BuildTree(), n => n.Name == "Work");
    }

    [Fact]
    public void ClipHistory_SavedAndLoaded_BrokenFileLoadsEmpty()
    {
        var history = new ClipHistoryService();
        history.Save([new ClipItem { Text = "first line\nsecond", Pinned = true }, new ClipItem { Text = "plain" }]);

        // A fresh instance has to read from disk, so this checks what was saved rather than what
        // is held in memory.
        var loaded = new ClipHistoryService().Load();
        Assert.Equal(["first line\nsecond", "plain"], loaded.Select(c => c.Text));
        Assert.True(loaded[0].Pinned);
        // The preview joins the text's lines with spaces.
        Assert.Equal("first line second", loaded[0].Preview);

        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneDor", "IAOF", "clip-history.json");
        // The file at the service's path is overwritten with bad JSON, so Load must give an empty
        // list rather than throw.
        File.WriteAllText(file, "{ not json");
        Assert.Empty(new ClipHistoryService().Load());
    }

    [Fact]
    public void TrySamples_WriteBothWorkbooksWithTheDocumentedTotals()
    {
        var dir = TestFiles.NewDir();
        TrySampleGenerator.Generate(dir);
        var samples = Path.Combine(dir, "tutorials", "try-samples");

        using var ja = new XLWorkbook(Path.Combine(samples, "analyze-sample-ja.xlsx"));
        // These totals come from the generated sample data and move if that data changes; the
        // doubles are compared to six decimals.
        Assert.Equal(15_041_000, ja.Worksheet("工事明細").Cell("E11").GetDouble());
        Assert.Equal(19_878_185.6, ja.Worksheet("原価集計").Cell("B7").GetDouble(), 6);
        using var en = new XLWorkbook(Path.Combine(samples, "analyze-sample-en.xlsx"));
        Assert.Equal(["UnitPrices", "WorkItems", "CostSummary", "Quote_Margin"], en.Worksheets.Select(w => w.Name));
        Assert.Equal(27_332_505.2, en.Worksheet("Quote_Margin").Cell("B9").GetDouble(), 6);
    }
}
