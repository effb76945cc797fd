using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using Syncfusion.XlsIO;

namespace InsightAiOffice.Core.Services;

/// <summary>
/// Files Excel tạo bởi NPOI/COM có thể chứa drawing rỗng (không có anchor)
/// khiến Syncfusion crash khi load với "Не установлено значение ссылки на объект".
/// Normalizer mở file bằng Syncfusion, save lại → Syncfusion tự tạo lại package sạch.
/// </summary>
public static class ExcelNormalizer
{
    /// <summary>
    /// Trả về path của file normalized. Caller chịu trách nhiệm delete sau khi dùng xong.
    /// </summary>
    public static string Normalize(string filePath)
    {
        var tempPath = Path.Combine(Path.GetTempPath(), $"insight_{Path.GetFileNameWithoutExtension(filePath)}_{DateTime.Now:HHmmss}_{Guid.NewGuid():N}.xlsx");
        using (var engine = new ExcelEngine())
        {
            var app = engine.Excel;
            app.DefaultVersion = ExcelVersion.Xlsx;
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var wb = app.Workbooks.Open(fs);
            using var outFs = File.Create(tempPath);
            wb.SaveAs(outFs);
            wb.Close();
        }

        // Post-fix: Syncfusion SaveAs đôi khi vẫn inherit drawing rỗng từ input
        // → escape lại bằng manual repair.
        RemoveEmptyDrawings(tempPath);
        return tempPath;
    }

    /// <summary>
    /// Mở xlsx package, xóa <c>xl/drawings/drawing*.xml</c> nào không có
    /// twoCellAnchor/oneCellAnchor + xóa relationship reference tới chúng.
    /// </summary>
    private static void RemoveEmptyDrawings(string xlsxPath)
    {
        var entries = new Dictionary<string, byte[]>();
        using (var inFs = File.OpenRead(xlsxPath))
        using (var inZip = new ZipArchive(inFs, ZipArchiveMode.Read))
        {
            foreach (var e in inZip.Entries)
            {
                using var ms = new MemoryStream();
                using var s = e.Open();
                s.CopyTo(ms);
                entries[e.FullName] = ms.ToArray();
            }
        }

        var hasEmptyDrawing = false;
        var removedDrawings = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in new List<string>(entries.Keys))
        {
            if (kv.StartsWith("xl/drawings/drawing") && kv.EndsWith(".xml"))
            {
                var content = Encoding.UTF8.GetString(entries[kv]);
                if (!content.Contains("<xdr:twoCellAnchor") && !content.Contains("<xdr:oneCellAnchor"))
                {
                    entries.Remove(kv);
                    removedDrawings.Add(Path.GetFileName(kv));
                    hasEmptyDrawing = true;
                }
            }
        }

        if (!hasEmptyDrawing) return; // No fix needed

        // Remove drawing references from sheets + rels, only those that lead to a removed drawing
        bool TargetsRemoved(string rel) => removedDrawings.Contains(Path.GetFileName(
            Regex.Match(rel, "Target=\"([^\"]*)\"").Groups[1].Value));
        foreach (var kv in new List<string>(entries.Keys))
        {
            if (kv.StartsWith("xl/worksheets/sheet") && kv.EndsWith(".xml"))
            {
                var content = Encoding.UTF8.GetString(entries[kv]);
                var rels = entries.TryGetValue($"xl/worksheets/_rels/{Path.GetFileName(kv)}.rels", out var relsBytes)
                    ? Encoding.UTF8.GetString(relsBytes) : "";
                var removedIds = Regex.Matches(rels, "<Relationship[^>]*/?>")
                    .Where(r => TargetsRemoved(r.Value))
                    .Select(r => Regex.Match(r.Value, "\\bId=\"([^\"]*)\"").Groups[1].Value)
                    .ToHashSet();
                var modified = Regex.Replace(content, "<drawing\\s+r:id=\"([^\"]*)\"\\s*/>",
                    m => removedIds.Contains(m.Groups[1].Value) ? "" : m.Value);
                if (modified != content) entries[kv] = Encoding.UTF8.GetBytes(modified);
            }
        }
        foreach (var kv in new List<string>(entries.Keys))
        {
            if (kv.StartsWith("xl/worksheets/_rels/") && kv.EndsWith(".rels"))
            {
                var content = Encoding.UTF8.GetString(entries[kv]);
                var modified = Regex.Replace(
                    content, "<Relationship[^>]*Target=\"[^\"]*drawing\\d+\\.xml\"[^>]*/?>", m => TargetsRemoved(m.Value) ? "" : m.Value);
                if (modified != content) entries[kv] = Encoding.UTF8.GetBytes(modified);
            }
        }

        // Rewrite ZIP
        File.Delete(xlsxPath);
        using var outFs = File.Create(xlsxPath);
        using var outZip = new ZipArchive(outFs, ZipArchiveMode.Create);
        foreach (var (path, content) in entries)
        {
            var entry = outZip.CreateEntry(path, CompressionLevel.Fastest);
            using var es = entry.Open();
            es.Write(content, 0, content.Length);
        }
    }
}
