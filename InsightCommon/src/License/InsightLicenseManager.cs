namespace InsightCommon.License;

/// <summary>
/// The product's licence. A paid licence counts only once the licence server has confirmed it;
/// this build holds no licence-server client and no activation, so it is never paid here.
/// </summary>
public sealed class InsightLicenseManager
{
    public InsightLicenseManager(string productCode, string productName)
    {
        ProductCode = productCode;
        ProductName = productName;
    }

    public string ProductCode { get; }
    public string ProductName { get; }

    public bool IsPaidActive => false;
}
