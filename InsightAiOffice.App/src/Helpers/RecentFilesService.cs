using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace InsightAiOffice.App.Helpers;

/// <summary>
/// 最近使ったファイル（新しい順・最大 20 件）を LocalApplicationData/JalneDor/&lt;製品コード&gt;/ の JSON に保存する。
/// </summary>
public class RecentFilesService
{
    private const int Cap = 20;
    private readonly string _path;

    public RecentFilesService(string productCode)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneDor", productCode);
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "recent-files.json");
    }

    /// <summary>Files that no longer exist are left out.</summary>
    public IReadOnlyList<string> GetRecent() => Load().Where(File.Exists).ToList();

    public void Add(string path)
    {
        var list = Load();
        // Any case-insensitive match is removed first, so reopening a file moves it to the front
        // instead of listing it twice.
        list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        list.Insert(0, path);
        // Trimming happens on write, so the file never holds more than Cap entries. A failed write
        // is ignored and this addition is lost.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(list.Take(Cap).ToList())); }
        catch (IOException) { }
    }

    private List<string> Load()
    {
        // A missing, unreadable or malformed file, or a JSON null, reads as an empty list.
        try { return File.Exists(_path) ? JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_path)) ?? new() : new(); }
        catch (Exception ex) when (ex is IOException or JsonException) { return new(); }
    }
}
