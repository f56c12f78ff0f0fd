/*
 * Collects static helpers for a crypto portfolio app: number, price, currency and time formatting,
 * trading pair parsing, logo lookup, password-based AES string encryption, HEX stake parsing and
 * sample portfolio data. ThrottledGetRequest is the network path. It can serve a cached value
 * keyed by URL; otherwise it issues GET requests, retries on two server reason phrases,
 * deserializes JSON with the shared options and caches the raw text. Progress and failures go out
 * through WeakReferenceMessenger as UserMessage, LogMessage or ErrorMessage rather than
 * exceptions, so callers of the request helpers get default values or fallback strings on failure.
 * EncryptString and DecryptString must derive the key and IV identically for a round trip to work.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.Caching;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using CryptoApp.Services.Models;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Web;

namespace CryptoApp.Services
{
    public static class Tools
    {
        /// <summary>
        /// Lowercase suffixes that IsUSDBasedSymbol tests case-insensitively; stable coins are
        /// checked before fiat codes.
        /// </summary>
        public static string[] StableCoinList = new string[] { "usdc", "usdt", "bscusd", "ust", "busd", "dai", "usdf" };
        public static string[] FiatList = new string[] { "usd", "eur", "chf", "gbp", "jpy", "aud", "nzd" };

        /// <summary>
        /// Shared by ThrottledGetRequest: JSON property names match regardless of case, and null
        /// properties are left out when serializing.
        /// </summary>
        private static JsonSerializerOptions options = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Rounds to one decimal past the first place where the price stops rounding to zero.
        /// Example 0.004567: places 0 to 2 give 0 and place 3 gives 0.005, so it returns
        /// Round(price, 4) = 0.0046. Any price that is nonzero at place 0, such as 1234.567,
        /// returns one decimal: 1234.6. decimal.Round uses banker's rounding, so 0.5 gives 0 at
        /// place 0 and is returned as Round(0.5, 2). Zero, or anything still zero at 12 places,
        /// returns 0.
        /// </summary>
        public static decimal RoundPrice(decimal price)
        {
            decimal Value = 0;
            for (int i = 0; i < 13; i++) // 13 decimal is the maximum
            {
                Value = decimal.Round(price, i);
                if (Value != 0)
                {
                    Value = decimal.Round(price, i + 1);
                    break;
                }
            }
            return Value;
        }

        /// <summary>
        /// Scales with custom-format commas: each comma just before the decimal point divides by
        /// 1000. For example, 1234567890 gives "1.235B", 2500000 gives "2.5M" and 1500 gives
        /// "1.5K". The bounds are strict, so 999999999 falls to the M branch and prints "1000M".
        /// Null yields null, and values from -999 to 999 print unscaled in the invariant culture.
        /// </summary>
        public static string? ToKMB(this decimal? num)
        {
            if (!num.HasValue)
                return null;
            if (num > 999999999 || num < -999999999)
                return num.Value.ToString("0,,,.###B", CultureInfo.InvariantCulture);
            if (num > 999999 || num < -999999)
                return num.Value.ToString("0,,.##M", CultureInfo.InvariantCulture);
            if (num > 999 || num < -999)
                return num.Value.ToString("0,.#K", CultureInfo.InvariantCulture);
            return num.Value.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Adds items one at a time, so the collection raises a separate change notification for
        /// each item.
        /// </summary>
        public static void AddRange<T>(this ObservableCollection<T> lista, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                lista.Add(item);
            }
        }

        /// <summary>
        /// Each item goes through BlockingCollection.Add, which blocks while a bounded collection
        /// is full and throws once adding has been marked complete.
        /// </summary>
        public static void AddRange<T>(this BlockingCollection<T> lista, IEnumerable<T> items)
        {
            foreach (var item in items)
            {
                lista.Add(item);
            }
        }

        /// <summary>
        /// Reorders in place with Move calls instead of replacing the collection, so observers
        /// receive Move notifications and keep the same instance. List.Sort is not stable, so equal
        /// elements may change order. Each pass copies the collection with ToList to find the
        /// current index, making the work quadratic in the count.
        /// </summary>
        public static void Sort<T>(this ObservableCollection<T> collection, Comparison<T> comparison)
        {
            var sorted = new List<T>(collection);
            sorted.Sort(comparison);

            for (int i = 0; i < sorted.Count; i++)
            {
                // The search starts at i: an equal element already placed before i must stay there.
                collection.Move(collection.ToList().IndexOf(sorted[i], i), i);
            }
        }

        /// <summary>
        /// Encrypts the UTF-16 bytes of clearText with AES and returns the ciphertext as Base64.
        /// The key and IV come from the password via Rfc2898DeriveBytes and a fixed salt. Any
        /// exception yields null instead of propagating. DecryptString reverses it only with the
        /// same password, salt and text encoding.
        /// </summary>
        public static string? EncryptString(string key, string clearText)
        {
            try
            {
                byte[] clearBytes = Encoding.Unicode.GetBytes(clearText);

                using (Aes encryptor = Aes.Create())
                {
                    // Placeholder salt
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
                    // Key and IV are read from one derivation stream, first 32 bytes and then the
                    // next 16; DecryptString must read them in the same order to get matching
                    // values.
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (var ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateEncryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(clearBytes, 0, clearBytes.Length);
                            // Closing flushes the final padded block into ms; reading ms before
                            // this would lose the last block.
                            cs.Close();
                        }
                        clearText = Convert.ToBase64String(ms.ToArray());
                    }
                }

                return clearText;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Reverses EncryptString: derives the same key and IV, decrypts, and decodes the result as
        /// UTF-16. A wrong password or damaged input makes Base64 decoding or the padding check
        /// throw, and the method then returns null.
        /// </summary>
        public static string? DecryptString(string key, string cipherText)
        {
            try
            {
                // Decrypt the base 64 string
                cipherText = cipherText.Replace(" ", "+");
                // The spaces were turned back into '+' just above, so Base64 text whose plus signs
                // became spaces, as URL form decoding does, still parses.
                byte[] cipherBytes = Convert.FromBase64String(cipherText);

                using (Aes encryptor = Aes.Create())
                {
                    // Placeholder salt
                    Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes(key, new byte[] { 0x53, 0x61, 0x6c, 0x74, 0x50, 0x6c, 0x61, 0x63, 0x65, 0x68, 0x6f, 0x6c, 0x64 });
                    encryptor.Key = pdb.GetBytes(32);
                    encryptor.IV = pdb.GetBytes(16);
                    using (var ms = new MemoryStream())
                    {
                        using (CryptoStream cs = new CryptoStream(ms, encryptor.CreateDecryptor(), CryptoStreamMode.Write))
                        {
                            cs.Write(cipherBytes, 0, cipherBytes.Length);
                            cs.Close();
                        }
                        // Must match the Encoding.Unicode used in EncryptString, or the text comes
                        // out garbled.
                        cipherText = Encoding.Unicode.GetString(ms.ToArray());
                    }
                }

                return cipherText;
            }
            catch (Exception ex)
            {
                return null;
            }
        }

        /// <summary>
        /// Matches the exact, case-sensitive strings "Buy" and "Sell"; any other value, null
        /// included, gives 0.
        /// </summary>
        internal static decimal ConvertOrderDirectionToInt(string direction)
        {
            if (direction == "Buy")
                return -1;
            else if (direction == "Sell")
                return 1;
            return 0;
        }

        /// <summary>
        /// Turns an exchange symbol into BASE/QUOTE. A symbol longer than six characters that
        /// starts with lowercase 't' or 'f' loses that first character. A colon becomes the
        /// separator; otherwise the last three characters are taken as the quote. For example,
        /// "tBTCUSD" becomes "BTCUSD" and then "BTC/USD", "tTESTBTC:TESTUSD" becomes
        /// "TESTBTC/TESTUSD", and "ETHUSD" is not stripped and gives "ETH/USD". Null or empty input
        /// and strings of three or fewer characters come back unchanged.
        /// </summary>
        public static string FormatPairSymbol(string symbol)
        {
            if (string.IsNullOrEmpty(symbol))
                return symbol;

            string s = symbol;
            if (s.Length > 6)
            {
                // Bitfinex pair
                if (s[0] == 't' || s[0] == 'f')
                    s = s.Substring(1);
            }

            if (s.Contains(':'))
                return s.Replace(':', '/');

            if (s.Length > 3)
                return s.Substring(0, s.Length - 3) + '/' + s.Substring(s.Length - 3);
            return s;
        }

        /// <summary>
        /// Zero gives "$0" with no sign. Negatives get "-", and positives get "+" only when
        /// withShortApend is true. Amounts of 1 or more use the culture-dependent N format with two
        /// decimals, e.g. 1234.5 as "$1,234.50" in an English culture. Smaller ones show up to 16
        /// decimals with no grouping, e.g. -0.000123 as "-$0.000123".
        /// </summary>
        public static string DecToUsd(this decimal value, bool withShortApend = false)
        {
            if (value == 0)
                return "$0";
            string sign = value > 0 ? withShortApend ? "+" : "" : "-";
            value = Math.Abs(value);
            if (value >= 1)
                return sign + $"${value:N}";
            return sign + "$" + value.ToString("0.################");
        }

        /// <summary>
        /// Builds "N days, N hours, N minutes", leaving out zero parts and ignoring seconds. For
        /// example, 1 day, 2 hours and 0 minutes gives "1 day, 2 hours" once the trailing separator
        /// is trimmed. Parts are tested on Duration() but printed from the signed fields.
        /// </summary>
        public static string ToReadableString(this TimeSpan span)
        {
            string formatted = string.Format("{0}{1}{2}",
                span.Duration().Days > 0 ? string.Format("{0:0} day{1}, ", span.Days, span.Days == 1 ? String.Empty : "s") : string.Empty,
                span.Duration().Hours > 0 ? string.Format("{0:0} hour{1}, ", span.Hours, span.Hours == 1 ? String.Empty : "s") : string.Empty,
                span.Duration().Minutes > 0 ? string.Format("{0:0} minute{1}", span.Minutes, span.Minutes == 1 ? String.Empty : "s") : string.Empty);

            // Replaces everything built above for spans of one minute or less; any negative span
            // has TotalMinutes at most 1 and so also becomes "Just now".
            if (span.TotalMinutes <= 1)
            {
                formatted = "Just now";
            }
            // Needed when the minutes part is empty, because the day and hour parts end with ", ".
            if (formatted.EndsWith(", ")) formatted = formatted.Substring(0, formatted.Length - 2);

            if (string.IsNullOrEmpty(formatted)) formatted = "0 seconds";

            return formatted;
        }

        /// <summary>
        /// Case-insensitive suffix test: "BTCUSDT" and "ethEUR" are true, "BTCETH" is false. symbol
        /// must not be null, since ToUpper is called on it.
        /// </summary>
        public static bool IsUSDBasedSymbol(string symbol)
        {
            foreach (var u in StableCoinList)
            {
                if (symbol.ToUpper().EndsWith(u.ToUpper()))
                    return true;
            }
            foreach (var u in FiatList)
            {
                if (symbol.ToUpper().EndsWith(u.ToUpper()))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Keys compare case-insensitively. Exchange and blockchain entries point to WPF pack
        /// resources; coin entries point to remote image URLs.
        /// </summary>
        private static readonly Dictionary<string, string> _logos = new(StringComparer.OrdinalIgnoreCase)
        {
            // Exchanges
            ["binance"] = "pack://application:,,,/Resources/Pictures/BinanceLogo.png",
            ["kraken"] = "pack://application:,,,/Resources/Pictures/KrakenLogo.png",
            ["kraken futur"] = "pack://application:,,,/Resources/Pictures/KrakenLogo.png",
            ["bitfinex"] = "pack://application:,,,/Resources/Pictures/BitfinexLogo.png",
            ["mexc"] = "pack://application:,,,/Resources/Pictures/MexcLogo.png",

            // Blockchains
            ["polygon"] = "pack://application:,,,/Resources/BlockchainLogo/PolygonLogo.png",
            ["arbitrum"] = "pack://application:,,,/Resources/BlockchainLogo/ArbitrumLogo.png",

            // Coins
            ["bitcoin"] = "https://coin-images.coingecko.com/coins/images/1/large/bitcoin.png?1696501400",
            ["ethereum"] = "https://coin-images.coingecko.com/coins/images/279/large/ethereum.png?1696501628",
            ["bitcoin-cash"] = "https://coin-images.coingecko.com/coins/images/780/large/bitcoin-cash-circle.png?1696501932",
            ["litecoin"] = "https://coin-images.coingecko.com/coins/images/2/large/litecoin.png?1696501400",
            ["neo"] = "https://coin-images.coingecko.com/coins/images/480/large/NEO_512_512.png?1696501735",
            ["qtum"] = "https://coin-images.coingecko.com/coins/images/684/large/Qtum_Logo_blue_CG.png?1696501874",
            ["stellar"] = "https://coin-images.coingecko.com/coins/images/100/large/Stellar_symbol_black_RGB.png?1696501482",
            ["bnb"] = "https://coin-images.coingecko.com/coins/images/825/large/bnb-icon2_2x.png?1696501970",
            ["pulsechain"] = "https://coin-images.coingecko.com/coins/images/25666/large/PLS-LogoTransparent_1.png?1712339803",
            ["tether"] = "https://coin-images.coingecko.com/coins/images/325/large/Tether.png?1696501661",
            ["ust"] = "https://coin-images.coingecko.com/coins/images/325/large/Tether.png?1696501661", // Reuse USDt logo
            ["usd-coin"] = "https://coin-images.coingecko.com/coins/images/6319/large/usdc.png?1696506694",
            ["dai"] = "https://coin-images.coingecko.com/coins/images/9956/large/Badge_Dai.png?1696509996",
        };

        /// <summary>
        /// Null or empty names and names not found in _logos both return defaultLogo.
        /// </summary>
        public static string GetLogo(string name, string defaultLogo = "pack://application:,,,/Resources/BlockchainLogo/QuestionMark.png")
        {
            if (string.IsNullOrEmpty(name))
                return defaultLogo;

            return _logos.GetValueOrDefault(name, defaultLogo);
        }

        #region HEX

        /// <summary>
        /// Parses a query-string style payload of key=value pairs joined by '&amp;' into a
        /// HexStake. Each field is read with TryParse, so a missing or malformed field leaves 0
        /// rather than throwing. Number parsing uses the current culture.
        /// </summary>
        public static HexStake ConvertDataToHexStake(string data)
        {
            var hs = new HexStake();

            var timestamp = HttpUtility.ParseQueryString(data).Get("timestamp");
            long unixSeconds = 0;
            long.TryParse(timestamp, out unixSeconds);

            // timestamp is in Unix seconds; a missing one gives the epoch itself, converted to
            // local time. EndDate then adds stakedDays to it.
            hs.StartDate = DateTime.UnixEpoch.AddSeconds(unixSeconds).ToLocalTime();
            int days = 0;
            int.TryParse(HttpUtility.ParseQueryString(data).Get("stakedDays"), out days);
            hs.EndDate = hs.StartDate.AddDays(days);

            decimal val = 0;
            decimal.TryParse(HttpUtility.ParseQueryString(data).Get("stakedHearts"), out val);
            hs.Principal = val / 100000000;

            val = 0;
            decimal.TryParse(HttpUtility.ParseQueryString(data).Get("stakeTShares"), out val);
            hs.StakeTShare = val;

            // Progress below treats StartDay and EndDay as day counts from this date.
            DateTime referenceDate = new DateTime(2019, 12, 2);
            int startDayi = 0;
            int.TryParse(HttpUtility.ParseQueryString(data).Get("startDay"), out startDayi);
            hs.StartDay = startDayi;
            int endDayi = 0;
            int.TryParse(HttpUtility.ParseQueryString(data).Get("endDay"), out endDayi);
            hs.EndDay = endDayi;

            val = 0;
            decimal.TryParse(HttpUtility.ParseQueryString(data).Get("tshareHexRate"), out val);
            hs.tshareHexRate = val;

            val = 0;
            decimal.TryParse(HttpUtility.ParseQueryString(data).Get("currentYieldInHex"), out val);
            hs.CurrentYieldInHex = val;

            // Compute progress as a percentage of days passed since the StartDate
            double totalDays = DateTime.Today.Subtract(referenceDate).TotalDays;
            double stakeDays = endDayi - startDayi;
            double elapsedDays = totalDays - startDayi;

            // Example: startDay 100, endDay 200 and today 150 days after referenceDate give 50 /
            // 100 * 100 = 50. The result is not clamped, so it is negative before startDay and
            // above 100 after endDay.
            double progress = elapsedDays / stakeDays * 100;
            hs.Progress = (decimal)progress;

            return hs;
        }

        #endregion HEX

        /// <summary>
        /// HttpClient extension method to make GET requests with automatic retry logic in case of receiving
        /// HTTP status codes "Too Many Requests" or "Internal Server Error"
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="httpClient"></param>
        /// <param name="url"></param>
        /// <param name="maxRetryCount"></param>
        /// <param name="retryDelay"></param>
        /// <param name="loadedFromRemoteMessage">Message to send to user when data is loaded from remote</param>
        /// <param name="loadedFromCacheMessage">Message to send to user when data is loaded from cache</param>
        /// <returns></returns>
        public static async Task<T> ThrottledGetRequest<T>(HttpClient httpClient, string url, int maxRetryCount, TimeSpan retryDelay,
            TimeSpan? cachingTime = null, string message = null, string retryMessage = null,
            string loadedFromRemoteMessage = null, string loadedFromCacheMessage = null)
        {
            // The URL alone is the cache key, so requesting the same URL as a different T uses the
            // same cache entry.
            string cacheKey = url;

            if (cachingTime is not null)
            {
                // The cache is consulted only when cachingTime is given. loadedFromCacheMessage is
                // sent on a hit even if the value then turns out to be null.
                if (Cache.TryGet<T>(cacheKey, out var cachedValue))
                {
                    if (loadedFromCacheMessage != null)
                        WeakReferenceMessenger.Default.Send(new UserMessage(loadedFromCacheMessage));

                    // Check if the cached value is deserialized properly
                    if (cachedValue is not null)
                        return cachedValue;

                    // If not log the error and remove it from the cache and let the code continue to fetch the data from the remote
                    WeakReferenceMessenger.Default.Send(new LogMessage("Error in ThrottledGetRequest: value deserialized from cache is null. URL: " + url));
                    Cache.Remove(url);
                }
            }

            // Counts retries, not requests: with maxRetryCount 3 there are up to four GETs, and a
            // fourth throttled reply makes currentRetry 4 > 3 and stops the loop.
            int currentRetry = 0;

            while (true)
            {
                try
                {
                    // message is sent before every attempt, retries included.
                    if (message != null)
                        WeakReferenceMessenger.Default.Send(new UserMessage(message));

                    HttpResponseMessage response = await httpClient.GetAsync(url);

                    if (response.IsSuccessStatusCode)
                    {
                        string json = await response.Content.ReadAsStringAsync();
                        // Deserialization happens before caching, so a JSON error jumps to the
                        // catch below and nothing is cached. The raw text, not the object, is what
                        // goes into Cache.
                        var result = JsonSerializer.Deserialize<T>(json, options);

                        if (cachingTime is not null)
                            Cache.Set(cacheKey, json, cachingTime.Value);

                        if (loadedFromRemoteMessage != null)
                            WeakReferenceMessenger.Default.Send(new UserMessage(loadedFromRemoteMessage));

                        return result;
                    }
                    else if (response.ReasonPhrase == "Too Many Requests" || response.ReasonPhrase == "Internal Server Error")
                    {
                        // Retries only when the reason phrase is exactly one of the two texts
                        // above; the status code itself is not compared.
                        currentRetry++;

                        if (currentRetry > maxRetryCount)
                        {
                            WeakReferenceMessenger.Default.Send(new UserMessage($"Retry limit exceeded in ThrottledGetRequest for URL: {url}"));
                            WeakReferenceMessenger.Default.Send(new LogMessage($"Retry limit exceeded in ThrottledGetRequest for URL: {url}"));
                            break;
                        }

                        var retryText = retryMessage + $"  {response.ReasonPhrase}, retrying in {retryDelay.TotalSeconds} seconds. Attempt {currentRetry} of {maxRetryCount}. URL = {url}";
                        WeakReferenceMessenger.Default.Send(new UserMessage(retryText));
                        WeakReferenceMessenger.Default.Send(new LogMessage(retryText));

                        // The delay between attempts is fixed and does not grow.
                        await Task.Delay(retryDelay);
                        continue;
                    }
                    else
                    {
                        // Any other non-success status ends the loop at once, without retrying.
                        WeakReferenceMessenger.Default.Send(new UserMessage($"Non-success status code: {response.StatusCode} in ThrottledGetRequest for URL: {url}"));
                        WeakReferenceMessenger.Default.Send(new LogMessage($"Non-success status code: {response.StatusCode} in ThrottledGetRequest for URL: {url}"));

                        break;
                    }
                }
                catch (Exception ex)
                {
                    // Network errors, timeouts and deserialization errors all end here, without
                    // retry.
                    WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Exception in ThrottledGetRequest for URL: {url}: {ex.Message}"));

                    break;
                }
            }
            // Every failure path returns default(T), which is null for reference types, so callers
            // must handle a missing result.
            return default;
        }

        /// <summary>
        /// Zero gives "0". Amounts of 1 or more keep at most two decimals and group thousands with
        /// a narrow no-break space (U+202F), e.g. 12345.678 as "12 345.68". Anything below 1,
        /// negatives included, prints up to 16 decimals in the current culture, e.g. 0.000123.
        /// </summary>
        public static string FormatCoinAmount(decimal amount)
        {
            if (amount == 0)
                return "0";

            if (amount >= 1)
                return amount.ToString("#,0.##", CultureInfo.InvariantCulture).Replace(",", "\u202F");

            return amount.ToString("0.################");
        }

        /// <summary>
        /// Builds fixed sample data: 13 investments and 4 storage entries, each given a
        /// PercentOfPortfolio rounded to one decimal.
        /// </summary>
        public static PortfolioData CreatePortfolioData()
        {
            PortfolioData portfolioData = new() { PortfolioName = "Test Portfolio", CashPercent = 5.0m, CryptoPercent = 95.0m };

            portfolioData.InvestmentDatas = new List<InvestmentData>
        {
            new InvestmentData { CoinName = "Bitcoin", CointCount = 1.5m, CoinPrice = 30000m},
            new InvestmentData { CoinName = "Ethereum", CointCount = 10.0m, CoinPrice = 2000m},
            new InvestmentData { CoinName = "Tether", CointCount = 5000.0m, CoinPrice = 1m},
            new InvestmentData { CoinName = "Bitcoin Cash", CointCount = 20.0m, CoinPrice = 300m},
            new InvestmentData { CoinName = "Cardano", CointCount = 5000.0m, CoinPrice = 0.5m},
            new InvestmentData { CoinName = "Dogecoin", CointCount = 10000.0m, CoinPrice = 0.08m},
            new InvestmentData { CoinName = "Polkadot", CointCount = 1000.0m, CoinPrice = 10m},
            new InvestmentData { CoinName = "Solana", CointCount = 300.0m, CoinPrice = 40m},
            new InvestmentData { CoinName = "Litecoin", CointCount = 50.0m, CoinPrice = 100m},
            new InvestmentData { CoinName = "Chainlink", CointCount = 700.0m, CoinPrice = 7m},
            new InvestmentData { CoinName = "Uniswap", CointCount = 500.0m, CoinPrice = 20m},
            new InvestmentData { CoinName = "Stellar", CointCount = 20000.0m, CoinPrice = 0.1m},
            new InvestmentData { CoinName = "Monero", CointCount = 80.0m, CoinPrice = 150m}
        };
            // Calculate total value of investments
            decimal total = portfolioData.InvestmentDatas.Sum(x => x.CointCount * x.CoinPrice);

            // With these values the total is 135200, so Bitcoin's 1.5 * 30000 = 45000 gives 33.3.
            // Rounded shares need not sum to exactly 100.
            foreach (var item in portfolioData.InvestmentDatas)
            {
                item.PercentOfPortfolio = Math.Round(item.CoinPrice * item.CointCount / total * 100, 1);
            }
            // Storage
            portfolioData.Storage = new List<Storage>
        {
            new Storage { Value = 60000m, StorageType = "Ledger", Name = "Ledger Nano S" },
            new Storage { Value = 90000m, StorageType = "Exchange", Name = "Binance" },
            new Storage { Value = 120000m, StorageType = "Exchange", Name = "Kraken" },
            new Storage { Value = 30000m, StorageType = "Text File", Name = "Backup Text File" }
        };

            // Storage shares use their own total of 300000, independent of the investment total,
            // giving 20, 30, 40 and 10.
            decimal totalStorage = portfolioData.Storage.Sum(s => s.Value);
            foreach (var item in portfolioData.Storage)
            {
                item.PercentOfPortfolio = Math.Round(item.Value / totalStorage * 100, 1);
            }

            return portfolioData;
        }

        /// <summary>
        /// Gives the week of the current local date in the current culture's calendar. Weeks start
        /// on Monday, and week 1 is the first week with at least four days in the new year.
        /// </summary>
        public static int GetWeekNumber()
        {
            CultureInfo ciCurr = CultureInfo.CurrentCulture;
            return ciCurr.Calendar.GetWeekOfYear(DateTime.Now, CalendarWeekRule.FirstFourDayWeek,
                                                        DayOfWeek.Monday);
        }

        /// <summary>
        /// Fetches a remote IP-check page and returns the text between "Address: " and the last
        /// "&lt;/body&gt;". Any failure is reported as an ErrorMessage and yields "No ip found"
        /// instead of throwing.
        /// </summary>
        public static async Task<string> GetInternetIp(HttpClient httpClient)
        {
            string ip;
            try
            {
                string page = await httpClient.GetStringAsync("http://checkip.dyndns.org/");
                // 9 is the length of "Address: ", so start points just past it.
                int start = page.IndexOf("Address: ") + 9;
                int end = page.LastIndexOf("</body>");
                ip = page.Substring(start, end - start);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in GetInternetIp {ex.Message}"));

                ip = "No ip found";
            }
            return ip;
        }
    }
}
