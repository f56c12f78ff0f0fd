/*
 * Holds global market totals and market-cap shares, each keyed by a string.
 */
namespace CryptoApp.Services.Services;

public class GlobalData
{
    public Global data { get; set; }
}

public class Global
{
    public Dictionary<string, decimal> total_market_cap { get; set; }

    public Dictionary<string, decimal> market_cap_percentage { get; set; }
}
