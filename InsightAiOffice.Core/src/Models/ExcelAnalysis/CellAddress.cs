namespace InsightAiOffice.Core.Models.ExcelAnalysis;

/// <summary>
/// Viitab Excel lehti ja lahtrile/vahemikule
/// </summary>
public record CellAddress(string SheetName, string Address)
{
    /// <summary>
    /// Täielik aadress: "Leht1!A1"
    /// </summary>
    public string FullAddress => $"{SheetName}!{Address}";

    public override string ToString() => FullAddress;

    /// <summary>
    /// Splits on the first '!' only; without '!' the sheet name is "" and the whole input becomes
    /// the address.
    /// </summary>
    public static CellAddress Parse(string fullAddress)
    {
        var idx = fullAddress.IndexOf('!');
        if (idx < 0)
            return new CellAddress("", fullAddress);

        // Surrounding single quotes are trimmed from the sheet name, so "'My Sheet'!A1" gives
        // sheet "My Sheet".
        var sheet = fullAddress.Substring(0, idx).Trim('\'');
        var addr = fullAddress[(idx + 1)..];
        return new CellAddress(sheet, addr);
    }
}

/// <summary>
/// Viitab Excel lehti ja vahemikule (nt Leht1!A1:B10)
/// </summary>
public record CellRange(string SheetName, string StartAddress, string EndAddress)
{
    /// <summary>
    /// Always formats as "Sheet!Start:End" with no quoting, so sheet names containing spaces are
    /// not re-quoted.
    /// </summary>
    public string FullRange => $"{SheetName}!{StartAddress}:{EndAddress}";
    public override string ToString() => FullRange;
}
