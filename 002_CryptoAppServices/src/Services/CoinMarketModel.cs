using System;

namespace CryptoApp.Services.Services;

public class CoinMarketModel : CoinMarkets
{
    public string MarketcapFormated
    {
        get
        {
            return Tools.ToKMB(this.MarketCap);
        }
    }

    public string VolumeFormated
    {
        get
        {
            return Tools.ToKMB(this.TotalVolume);
        }
    }

    public string ATHAgo
    {
        get
        {
            // Days is truncated, so an ATH 36 hours ago shows "1 days ago".
            if (AthDate.HasValue)
            {
                TimeSpan difference = (DateTime.Now - AthDate.Value);

                return $"{difference.Days} days ago";
            }

            return "Unknown ATH";
        }
    }
}
