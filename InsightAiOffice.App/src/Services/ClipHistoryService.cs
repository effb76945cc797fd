/*
 * Keeps a list of clip items across restarts by writing it as indented JSON to one fixed file
 * under local application data and reading it back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using InsightAiOffice.App.Models;

namespace InsightAiOffice.App.Services;

/// <summary>
/// Persists the clip items to a JSON file in local application data so a
/// restart doesn't lose them.
/// </summary>
public class ClipHistoryService
{
    public const int RecentCap = 100;

    private static readonly JsonSerializerOptions s_json = new() { WriteIndented = true };
    private readonly string _path;

    public ClipHistoryService()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalneDor", "IAOF");
        // Runs in the constructor so Save can write without checking for the folder; an existing
        // folder is left as is.
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "clip-history.json");
    }

    public List<ClipItem> Load()
    {
        try
        {
            if (!File.Exists(_path)) return new List<ClipItem>();
            // A missing file, a literal null or unreadable JSON all give an empty list, so callers
            // never receive null.
            return JsonSerializer.Deserialize<List<ClipItem>>(File.ReadAllText(_path)) ?? new List<ClipItem>();
        }
        catch { return new List<ClipItem>(); }
    }

    public void Save(IEnumerable<ClipItem> items)
    {
        // Rewrites the whole file each call; any error is swallowed, so callers get no sign a save
        // failed.
        try { File.WriteAllText(_path, JsonSerializer.Serialize(items, s_json)); }
        catch { /* best-effort */ }
    }
}
