namespace InsightCommon;

/// <summary>Each product keeps its files under LocalApplicationData/JalneDor/&lt;product code&gt;/.</summary>
internal static class AppDataPaths
{
    public static string ProductFile(string productCode, string fileName)
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneDor", productCode);
        // CreateDirectory does nothing when the folder exists, so callers can write to the
        // returned path at once.
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }
}
