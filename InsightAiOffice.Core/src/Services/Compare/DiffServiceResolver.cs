namespace InsightAiOffice.Core.Services.Compare;

/// <summary>
/// ファイル形式（拡張子）に応じた <see cref="IDocumentDiffService"/> を解決する。
///
/// Excel と Word の混在比較は意味をなさないため、
/// 「同一形式同士」のみサポートする前提で設計する。
/// </summary>
public class DiffServiceResolver
{
    private readonly IEnumerable<IDocumentDiffService> _services;

    public DiffServiceResolver(IEnumerable<IDocumentDiffService> services)
    {
        _services = services;
    }

    /// <summary>
    /// 拡張子から対応する <see cref="IDocumentDiffService"/> を返す。
    /// 見つからなければ null。
    /// </summary>
    public IDocumentDiffService? Resolve(string extension)
    {
        // The first registered service that lists the extension wins, so registration order
        // decides overlaps. The extension is matched exactly, including any leading dot.
        return _services.FirstOrDefault(s =>
            s.SupportedExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 左右のファイルが同一形式（拡張子が同じ）かを判定する。
    /// 混在比較を防ぐためのガード。
    /// </summary>
    public bool IsSameFormat(string leftPath, string rightPath)
    {
        var leftExt = Path.GetExtension(leftPath);
        var rightExt = Path.GetExtension(rightPath);
        // Paths with no extension compare equal to each other, so two files without extensions
        // count as the same format.
        return string.Equals(leftExt, rightExt, StringComparison.OrdinalIgnoreCase);
    }
}
