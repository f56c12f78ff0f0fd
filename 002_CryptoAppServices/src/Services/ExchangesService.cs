/*
 * Pulls balances, open orders and trade history from Binance, Kraken (spot and futures), Bitfinex
 * and Mexc through their CryptoExchange.Net REST clients and turns them into the app's asset,
 * pending order, historic order and margin position objects. Each public loader builds its own
 * client from the given key and secret, posts progress as UserMessage and failures as ErrorMessage
 * over WeakReferenceMessenger, and disposes the client when done. The loaders that return Error
 * give null on success, the library's Error from a failed call, or an UnknownError wrapping a
 * caught exception. Their results collect in the shared lists behind the read-only properties. The
 * Binance, Kraken and Mexc loaders only append, so a reload without ClearData adds a second copy,
 * while the Bitfinex loader first removes its own entries.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoExchange.Net.Objects;
using CryptoApp.Services.Message;

namespace CryptoApp.Services.Services;

public class ExchangesService : Interfaces.IExchangesService
{
    
    #region fields and properties
    /// <summary>
    /// Holds balances from every exchange, each tagged with Exchange and Context. A loader adds an
    /// entry only when its CurrentUSDValue is at least 1, so dust such as 0.40 USD is left out.
    /// </summary>
    private List<DataObjects.DbExchangeAsset> _assets = new List<DataObjects.DbExchangeAsset>();
    public IReadOnlyList<DataObjects.DbExchangeAsset> Assets => _assets;
    /// <summary>
    /// Lower bound of the trade history requested from Kraken and Bitfinex; the upper bound is
    /// DateTime.Now at the moment of the call.
    /// </summary>
    private DateTime historyStartDate = new DateTime(2000, 5, 1);
    /// <summary>
    /// Filled orders from every exchange; Bitfinex entries are one per order id, built by adding up
    /// that order's trades.
    /// </summary>
    private List<DataObjects.DbHistoricOrder> _historicOrders = new List<DataObjects.DbHistoricOrder>();
    public IReadOnlyList<DataObjects.DbHistoricOrder> HistoricOrders => _historicOrders;
    /// <summary>
    /// Open and partly filled orders; Bitfinex entries are replaced on each Bitfinex load, while
    /// the others accumulate.
    /// </summary>
    private List<DataObjects.DbPendingOrder> _pendingOrders = new List<DataObjects.DbPendingOrder>();
    public IReadOnlyList<DataObjects.DbPendingOrder> PendingOrders => _pendingOrders;
    /// <summary>
    /// Replaced as a whole by each Bitfinex load that gets through its positions request; ClearData
    /// leaves it untouched.
    /// </summary>
    private List<DataObjects.DbMarginPosition> _bitfinexMarginPositions = new List<DataObjects.DbMarginPosition>();
    public IReadOnlyList<DataObjects.DbMarginPosition> BitfinexMarginPositions => _bitfinexMarginPositions;
    /// <summary>
    /// Maps a Kraken pair symbol to the ticker's open price. A price is stored only after a
    /// successful ticker call, so a failed lookup is retried on the next request for that symbol,
    /// while a stored one is reused until ClearData.
    /// </summary>
    private ConcurrentDictionary<string, decimal> symbolValueCache = new ConcurrentDictionary<string, decimal>();
    #endregion

    /// <summary>
    /// Empties assets, orders and the Kraken price cache before a full reload; the Bitfinex margin
    /// positions stay until a Bitfinex load clears them.
    /// </summary>
    public void ClearData()
    {
        _assets.Clear();
        _historicOrders.Clear();
        _pendingOrders.Clear();
        symbolValueCache.Clear();
    }

    #region Binance
    /// <summary>
    /// Flow: account info, then all spot prices, then for each balance a USD value and the orders
    /// of every matching quote pair. A failed account or price request returns at once, before
    /// anything is added.
    /// </summary>
    public async Task<Error> LoadBinanceAssets(string key, string secret)
    {
        try
        {
            using (var client = new Binance.Net.Clients.BinanceRestClient(options =>
            {
                // Keeps the raw response text on each result; in this class only the Bitfinex
                // margin stats read it, and the other loaders set it the same way.
                options.OutputOriginalData = true;
                options.Environment = Binance.Net.BinanceEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Binance: Get account info"));
                var result = await client.SpotApi.Account.GetAccountInfoAsync();
                if (result.Error != null)
                {
                    return result.Error;
                }

                // Lazy filter, enumerated once by the loop below; balances with a Total of zero
                // never reach the asset list or the order lookups.
                var myBalances = result.Data.Balances.Where(b => b.Total > 0);

                WeakReferenceMessenger.Default.Send(new UserMessage("Binance: get prices"));
                var allPrices = await client.SpotApi.ExchangeData.GetPricesAsync();
                if (allPrices.Error != null)
                {
                    return allPrices.Error;
                }

                Error ordersError = null;
                foreach (var balance in myBalances)
                {
                    var availableExchangeAsset = new DataObjects.DbExchangeAsset
                    {
                        Exchange = "Binance",
                        CoinCount = balance.Total,
                        Context = "Exchange",
                        ShortName = balance.Asset
                    };

                    // USD and stablecoins count one to one, so 250 of a listed stablecoin gives
                    // 250. The asset is lowercased before the lookup, so the list has to hold
                    // lowercase names, as the added "usd" below does.
                    if (balance.Asset == "USD" || Tools.StableCoinList.Contains(balance.Asset.ToLower()))
                    {
                        availableExchangeAsset.CurrentUSDValue = balance.Total;
                    }

                    // Candidate quote currencies: each stablecoin plus "usd". They are upper-cased
                    // and appended to the asset, so for asset "BTC" a listed "usdt" is tried as
                    // the pair "BTCUSDT".
                    var stablesCoins = new List<string>(Tools.StableCoinList);
                    stablesCoins.Add("usd");
                    foreach (var stable in stablesCoins)
                    {
                        // Only the ticker symbol is upper-cased; the asset name is used exactly as
                        // Binance returned it.
                        var symbol = allPrices.Data.Where(d => d.Symbol.ToUpper() == balance.Asset + stable.ToUpper()).FirstOrDefault();
                        if (symbol != null)
                        {
                            // Every matching pair overwrites the value, so the last match in list
                            // order sets it, and this also replaces the one-to-one value of a
                            // stablecoin that has a pair of its own. Orders are loaded for every
                            // matching pair, e.g. both BTCUSDT and BTCUSDC when both are
                            // candidates and exist.
                            availableExchangeAsset.CurrentUSDValue = availableExchangeAsset.CoinCount * symbol.Price;
                            // ?? keeps the newest error: a later null result doesn't erase an
                            // earlier failure, and a later error replaces it.
                            ordersError = await LoadBinanceOrders(client, symbol) ?? ordersError;
                        }
                    }

                    // A balance of 0.002 at a price of 300 is 0.60 USD and is skipped here.
                    if (availableExchangeAsset.CurrentUSDValue >= 1)
                    {
                        _assets.Add(availableExchangeAsset);
                    }

                }
                // An orders error is returned once every balance is added, so the assets stay complete.
                if (ordersError != null)
                {
                    return ordersError;
                }
            }

        }
        catch (Exception ex)
        {
            // Entries added before the exception stay in the shared lists; the caller gets the
            // message wrapped in an UnknownError.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadBinanceAssets " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        // Reached only when no error was returned, so this message means every request of this
        // load succeeded.
        WeakReferenceMessenger.Default.Send(new UserMessage("Loading Binance assets: Success"));
        return null;
    }

    /// <summary>
    /// Sorts every order of one Binance pair. Open or partially filled orders go to PendingOrders,
    /// and filled orders, or expired ones with a fill, go to HistoricOrders with their filled
    /// quantity. Failures are returned as errors.
    /// </summary>
    private async Task<Error> LoadBinanceOrders(Binance.Net.Clients.BinanceRestClient client, Binance.Net.Objects.Models.Spot.BinancePrice pair)
    {
        try
        {
            // One request per pair; the status checks below decide where each order goes, and
            // orders in any other state are skipped.
            var result = await client.SpotApi.Trading.GetOrdersAsync(pair.Symbol);
            if (result.Error != null)
            {
                return result.Error;
            }

            if (result.Data != null)
            {
                foreach (var order in result.Data)
                {

                    // Pending orders are built with the pair's current price from the price list.
                    if (order.Status == Binance.Net.Enums.OrderStatus.New || order.Status == Binance.Net.Enums.OrderStatus.PartiallyFilled)
                    {
                        var pendingOrder = new DataObjects.DbPendingOrder(order, pair.Price);
                        _pendingOrders.Add(pendingOrder);
                    }
                    // && binds tighter than ||, so this reads Filled || (Expired && QuantityFilled
                    // > 0). An expired order with nothing filled is skipped, and a partly filled
                    // open order appears only as pending.
                    if (order.Status == Binance.Net.Enums.OrderStatus.Filled
                        || order.Status == Binance.Net.Enums.OrderStatus.Expired && order.QuantityFilled > 0)
                    {
                        // AvgExecutedPrice comes from the order's Price field. ExecutedTime reads
                        // UpdateTime.Value, so a null UpdateTime throws, ends in the catch below
                        // and stops the rest of this pair.
                        var historyOrder = new DataObjects.DbHistoricOrder()
                        {
                            AvgExecutedPrice = Tools.RoundPrice(order.Price),
                            ExecutedAmount = Tools.RoundPrice(order.QuantityFilled),
                            Symbol = order.Symbol,
                            ExecutedTime = order.UpdateTime.Value,
                            Context = "Exchange",
                            OrderType = order.Type.ToString(),
                            Exchange = "Binance"
                        };
                        // Only Sell and Buy set Direction, and the sign of UsdChange below is
                        // taken from it.
                        switch (order.Side)
                        {
                            case Binance.Net.Enums.OrderSide.Sell:
                                historyOrder.Direction = "Sell";
                                break;
                            case Binance.Net.Enums.OrderSide.Buy:
                                historyOrder.Direction = "Buy";
                                break;
                        }
                        // The product is made positive and the sign comes from Direction: price
                        // 2.5 and amount 40 give 100, signed by Tools.ConvertOrderDirectionToInt.
                        // The amount is in the pair's quote currency, a stablecoin or USD by how
                        // the pair was chosen.
                        historyOrder.UsdChange = Math.Abs(historyOrder.AvgExecutedPrice * historyOrder.ExecutedAmount) * Tools.ConvertOrderDirectionToInt(historyOrder.Direction);

                        _historicOrders.Add(historyOrder);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadBinanceOrders " + ex.Message));
            // Orders of this pair added before the exception stay; the caller keeps this error and
            // carries on with the next pair.
            return new UnknownError(ex.Message, ex);
        }
        return null;
    }
    #endregion

    #region Kraken
    /// <summary>
    /// Reads only the futures multi-collateral margin account: each currency with a nonzero value
    /// becomes an asset whose USD value is the value Kraken reports, with no price lookup of its
    /// own. Nothing is added when the balance request fails.
    /// </summary>
    public async Task<Error> LoadKrakenFuturAssets(string key, string secret)
    {
        try
        {
            using (var client = new Kraken.Net.Clients.KrakenRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Kraken.Net.KrakenEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {
                //Balance
                var balances = await client.FuturesApi.Account.GetBalancesAsync();
                if (balances.Error != null)
                {
                    return balances.Error;
                }
                foreach (var info in balances.Data.MultiCollateralMarginAccount.Currencies)
                {
                    if (info.Value.Value != 0)
                    {
                        var availableExchangeAsset = new DataObjects.DbExchangeAsset
                        {
                            Exchange = "Kraken Futur",
                            CoinCount = Math.Abs(info.Value.Quantity),
                            ShortName = info.Key,
                            Context = "Exchange Futur",
                            CurrentUSDValue = info.Value.Value,
                        };
                        // CoinCount is made positive but the value is not, so a currency with a
                        // value of -20 fails this check and is dropped.
                        if (availableExchangeAsset.CurrentUSDValue >= 1)
                        {
                            _assets.Add(availableExchangeAsset);
                        }
                    }
                }
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadKrakenAssetsFutur " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        WeakReferenceMessenger.Default.Send(new UserMessage("Loading Kraken futur assets: Success"));
        return null;
    }
    /// <summary>
    /// Flow: balances, asset metadata and open orders, then one asset per nonzero wallet, the
    /// pending orders, and last the trade history. A failed balance, metadata or trade request
    /// returns its Error, but by the trade step the assets and pending orders are already in the
    /// shared lists.
    /// </summary>
    public async Task<Error> LoadKrakenAssets(string key, string secret)
    {
        try
        {
            using (var client = new Kraken.Net.Clients.KrakenRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Kraken.Net.KrakenEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {

                //Balance
                WeakReferenceMessenger.Default.Send(new UserMessage("Kraken: get balances"));
                var balances = await client.SpotApi.Account.GetBalancesAsync();
                if (balances.Error != null)
                {
                    return balances.Error;
                }

                WeakReferenceMessenger.Default.Send(new UserMessage("Kraken: Get assets"));
                var krakenAssets = await client.SpotApi.ExchangeData.GetAssetsAsync();
                if (krakenAssets.Error != null)
                {
                    return krakenAssets.Error;
                }

                WeakReferenceMessenger.Default.Send(new UserMessage("Kraken: Get open orders "));
                // This result's Error is not checked; the pending-order step below runs only when
                // its Data isn't null.
                var openOrders = await client.SpotApi.Trading.GetOpenOrdersAsync();

                foreach (var wallet in balances.Data)
                {

                    // Zero balances are skipped; the count is made positive.
                    if (wallet.Value != 0)
                    {
                        var availableExchangeAsset = new DataObjects.DbExchangeAsset
                        {
                            Exchange = "Kraken",
                            CoinCount = Math.Abs(wallet.Value),
                            Context = "Exchange",
                        };

                        var symbol = "";
                        // Where on the asset dictionary yields key/value pairs, and FirstOrDefault
                        // gives a default pair with a null Value when the wallet key is unknown.
                        // The check below catches that, and such a wallet gets no symbol and is
                        // not added.
                        var krakenInfo = krakenAssets.Data.Where(s => s.Key == wallet.Key).FirstOrDefault();
                        if (krakenAssets.Success && krakenInfo.Value != null)
                        {
                            // The symbol only marks that metadata was found; the price lookup
                            // below works from ShortName, the asset's alternate name.
                            symbol = krakenInfo.Value.AlternateName + "USD";
                            availableExchangeAsset.ShortName = krakenInfo.Value.AlternateName;
                        }

                        if (!string.IsNullOrEmpty(symbol))
                        {
                            // Converts through the alternate name, so 0.5 of "ETH" uses the ETHUSD
                            // ticker. For a USD-quoted pair a failed lookup gives 0, and the
                            // wallet is then dropped by the 1 USD check.
                            availableExchangeAsset.CurrentUSDValue = await ConvertToUsdValue(client, availableExchangeAsset.ShortName, availableExchangeAsset.CoinCount);

                            // Renamed only after the conversion, so the ticker lookup above still
                            // uses the XBT name.
                            if (availableExchangeAsset.ShortName == "XBT")
                            {
                                availableExchangeAsset.ShortName = "BTC";
                            }

                            if (availableExchangeAsset.CurrentUSDValue >= 1)
                            {
                                _assets.Add(availableExchangeAsset);
                            }
                        }

                    }
                }

                // Check pending orders
                if (openOrders.Data != null)
                {
                    foreach (var order in openOrders.Data.Open)
                    {
                        // Current price of the order's own pair, from the cache or one ticker
                        // call; 0 when the lookup fails.
                        decimal currentPrice = await GetSymbolPrice(client, order.Value.OrderDetails.Symbol);
                        // Takes the last three characters as the quote currency, so "ETHEUR" gives
                        // "EUR". fromUsd is then the USD value of one unit of it, rounded to
                        // cents.
                        var quoteCurrency = order.Value.OrderDetails.Symbol.Substring(order.Value.OrderDetails.Symbol.Length - 3);
                        var fromUsd = await ConvertToUsdValue(client, quoteCurrency, 1);
                        var pendingOrder = new DataObjects.DbPendingOrder(order.Value, currentPrice, fromUsd);
                        _pendingOrders.Add(pendingOrder);
                    }
                }

                // Historic History
                WeakReferenceMessenger.Default.Send(new UserMessage("Kraken: get user trades"));
                // History from historyStartDate to now.
                var userTrades = await client.SpotApi.Trading.GetUserTradesAsync(historyStartDate, DateTime.Now);
                if (userTrades.Error != null)
                {
                    return userTrades.Error;
                }
                // Stablecoins come before fiat, and the loop below stops at the first suffix
                // match. If both "usdt" and "usd" are listed, a symbol ending in USDT therefore
                // matches USDT rather than USD.
                var stableFiatList = new List<string>();
                stableFiatList.AddRange(Tools.StableCoinList.ToList());
                stableFiatList.AddRange(Tools.FiatList.ToList());
                foreach (var order in userTrades.Data.Trades)
                {
                    var historyOrder = new DataObjects.DbHistoricOrder
                    {
                        AvgExecutedPrice = Tools.RoundPrice(order.Value.Price),
                        ExecutedAmount = order.Value.Quantity,
                        SubTradeCount = order.Value.Trades.Count(),
                        Symbol = order.Value.Symbol,
                        ExecutedTime = order.Value.Timestamp,
                        Context = "Exchange",
                        OrderType = order.Value.Type.ToString(),
                        Exchange = "Kraken"
                    };
                    var quoteCurrency = string.Empty;
                    foreach (var symbol in stableFiatList)
                    {
                        if (order.Value.Symbol.ToUpper().EndsWith(symbol.ToUpper()))
                        {
                            quoteCurrency = symbol.ToUpper();
                            break;
                        }
                    }
                    // No matching quote leaves fromUsd at 0, which turns UsdChange into 0 for that
                    // trade.
                    var fromUsd = 0m;
                    if (quoteCurrency != string.Empty)
                    {
                        // Converts one unit of the quote, so fromUsd is a rate rounded to two
                        // decimals, e.g. 1.08 for EUR when EURUSD opens at 1.0834.
                        fromUsd = await ConvertToUsdValue(client, quoteCurrency, 1);
                    }

                    switch (order.Value.Side)
                    {
                        case Kraken.Net.Enums.OrderSide.Sell:
                            historyOrder.Direction = "Sell";
                            break;
                        case Kraken.Net.Enums.OrderSide.Buy:
                            historyOrder.Direction = "Buy";
                            break;
                    }
                    // Worked example: price 2000, amount 0.5 and fromUsd 1.08 give 1000 * 1.08 =
                    // 1080, signed by Direction.
                    historyOrder.UsdChange = Math.Abs(historyOrder.AvgExecutedPrice * historyOrder.ExecutedAmount) * fromUsd * Tools.ConvertOrderDirectionToInt(historyOrder.Direction);
                    // Fees are stored as a negative amount and are not multiplied by fromUsd.
                    historyOrder.fees = -Math.Abs(order.Value.Fee);
                    _historicOrders.Add(historyOrder);
                }
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadKrakenAssets " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        WeakReferenceMessenger.Default.Send(new UserMessage("Loading Kraken assets: Success"));
        return null;
    }

    /// <summary>
    /// Converts an amount of the currency to USD with cached Kraken ticker prices, rounded to
    /// cents. USD passes through unchanged. Other names become currency + "USD", except CHF and
    /// JPY, whose pairs are quoted the other way round.
    /// </summary>
    private async Task<decimal> ConvertToUsdValue(Kraken.Net.Clients.KrakenRestClient client, string currency, decimal value)
    {
        if (currency.ToUpperInvariant() == "USD")
        {
            return value;
        }
        var price = 1m;
        var symbol = currency + "USD";
        if (symbol == "CHFUSD")
        {
            symbol = "USDCHF";
        }
        if (symbol == "JPYUSD")
        {
            symbol = "USDJPY";
        }

        price = await GetSymbolPrice(client, symbol);

        // Only the swapped pairs end in a currency other than USD, so their price is inverted:
        // USDCHF at 0.8 gives 1.25, and 100 CHF gives 125.00.
        if (symbol.Substring(symbol.Length - 3) != "USD")
        {
            price = 1 / price;
        }

        // Rounding also applies when value is 1, so a rate handed back for quote conversion keeps
        // only two decimals.
        return Math.Round(value * price, 2);
    }

    /// <summary>
    /// Returns the open price of the first ticker Kraken returns for the symbol, taken from the
    /// cache when present. A failed call, an empty result or an exception gives 0, which is not
    /// cached; exceptions are reported but not rethrown.
    /// </summary>
    private async Task<decimal> GetSymbolPrice(Kraken.Net.Clients.KrakenRestClient client, string symbol)
    {
        var output = 0m;
        try
        {
            if (symbolValueCache.ContainsKey(symbol))
            {
                output = symbolValueCache[symbol];
            }
            else
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Kraken: get ticker for " + symbol));
                var asset = await client.SpotApi.ExchangeData.GetTickerAsync(symbol);
                if (asset.Success && asset.Data.Count > 0 && asset.Data.FirstOrDefault().Value != null)
                {
                    output = asset.Data.FirstOrDefault().Value.OpenPrice;
                    // TryAdd leaves an existing entry in place if another lookup stored this
                    // symbol in the meantime.
                    symbolValueCache.TryAdd(symbol, output);
                }
            }
            return output;
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadKrakenAssets " + ex.Message));
        }

        return output;
    }
    #endregion

    #region Bitfinex
    /// <summary>
    /// Flow: tickers, open orders, balances, then positions and trades, each feeding one shared
    /// list. Unlike the other loaders, it removes its own Bitfinex entries just before adding new
    /// ones. Each removal happens only once the request feeding it succeeded, so a failed step
    /// leaves that list's previous data.
    /// </summary>
    public async Task<Error> LoadBitfinexAssets(string key, string secret)
    {
        try
        {
            using (var client = new Bitfinex.Net.Clients.BitfinexRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Bitfinex.Net.BitfinexEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: get tickers"));
                // This result's Error is not checked; every later price lookup reads
                // tickersList.Data directly, so a null Data ends in the catch below.
                var tickersList = await client.SpotApi.ExchangeData.GetTickersAsync();
                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: Get open orders"));
                // The common client returns generic balances and orders; their SourceObject holds
                // the Bitfinex model, which the wallet type check and DbPendingOrder below read.
                var pendingOrders = await client.SpotApi.CommonSpotClient.GetOpenOrdersAsync();
                if (pendingOrders.Error != null)
                {
                    return pendingOrders.Error;
                }

                // The BTC/USD last price, used to turn the profit of BTC-quoted positions into
                // USD; a missing "tBTCUSD" ticker makes .LastPrice throw and ends the whole load
                // in the catch.
                var bitcoinPrice = tickersList.Data.Where(t => t.Symbol == "tBTCUSD").FirstOrDefault().LastPrice;

                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: get balances"));
                var balances = await client.SpotApi.CommonSpotClient.GetBalancesAsync();
                if (balances.Error != null)
                {
                    return balances.Error;
                }
                _assets.RemoveAll(a => a.Exchange == "Bitfinex");
                foreach (var wallet in balances.Data)
                {
                    var availableExchangeAsset = new DataObjects.DbExchangeAsset
                    {
                        Exchange = "Bitfinex",
                        ShortName = wallet.Asset,
                    };

                    // Both renames only change the name shown: the price lookup below uses
                    // wallet.Asset, so "OPX" and "BCHN" are priced under their Bitfinex names.
                    if (availableExchangeAsset.ShortName == "OPX")
                    {
                        availableExchangeAsset.ShortName = "OP";
                    }
                    // A null Total counts as 0.
                    availableExchangeAsset.CoinCount = Math.Abs(wallet.Total ?? 0);
                    // When SourceObject isn't a BitfinexWallet, or its type is none of the three
                    // below, Context stays an empty string.
                    var info = (wallet.SourceObject as Bitfinex.Net.Objects.Models.BitfinexWallet);
                    var walletContext = string.Empty;
                    if (info != null)
                    {
                        if (info.Type == Bitfinex.Net.Enums.WalletType.Margin)
                        {
                            walletContext = "Margin";
                        }
                        if (info.Type == Bitfinex.Net.Enums.WalletType.Exchange)
                        {
                            walletContext = "Exchange";
                        }
                        if (info.Type == Bitfinex.Net.Enums.WalletType.Funding)
                        {
                            walletContext = "Funding";
                        }
                    }
                    availableExchangeAsset.Context = walletContext;
                    // USD prices at 1. Any other asset takes the last price of its first USD pair
                    // in the ticker list, or 0 when none exists, which the 1 USD check then drops.
                    var assetPrice = GetAssetUsdPrice(tickersList, wallet.Asset);
                    availableExchangeAsset.CurrentUSDValue = assetPrice * availableExchangeAsset.CoinCount;
                    if (availableExchangeAsset.ShortName == "BCHN")
                    {
                        availableExchangeAsset.ShortName = "BCH";
                    }
                    if (availableExchangeAsset.CurrentUSDValue >= 1)
                    {
                        _assets.Add(availableExchangeAsset);
                    }

                }

                _pendingOrders.RemoveAll(o => o.Exchange == "Bitfinex");
                foreach (var order in pendingOrders.Data)
                {
                    // Last price of the order's exact symbol from the tickers already loaded; 0 if
                    // it is missing.
                    var currentPrice = GetSymbolPrice(tickersList, order.Symbol);
                    var pendingOrder = new DataObjects.DbPendingOrder(order.SourceObject as Bitfinex.Net.Objects.Models.BitfinexOrder, currentPrice);
                    _pendingOrders.Add(pendingOrder);
                }

                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: Get active positions"));
                var active = await client.SpotApi.Trading.GetPositionsAsync();
                if (active.Error != null)
                {
                    return active.Error;
                }

                // Cleared only after the positions request succeeded.
                _bitfinexMarginPositions.Clear();
                foreach (var item in active.Data)
                {
                    // The USD fields start as the raw values, which fits USD-quoted pairs;
                    // CurrentPrice is 0 when the symbol has no ticker.
                    var pos = new DataObjects.DbMarginPosition()
                    {
                        Symbol = item.Symbol,
                        ProfitLoss = item.ProfitLoss,
                        ProfitLossInUsd = item.ProfitLoss,
                        ProfitLossPercentage = item.ProfitLossPercentage,
                        BasePrice = item.BasePrice,
                        LiquidationPrice = item.LiquidationPrice,
                        Quantity = item.Quantity,
                        MarginFunding = item.MarginFunding,
                        MarginFundingInUsd = item.MarginFunding,
                        Leverage = item.Leverage,
                        Volume = item.BasePrice * item.Quantity,
                        CreateTime = item.CreateTime,
                        MarginFundingTypeName = item.MarginFundingType.ToString(),
                        Collateral = item.Collateral ?? 0m,
                        MinCollateral = item.MinCollateral ?? 0m,
                        CurrentPrice = tickersList.Data.Where(t => t.Symbol == (item.Symbol)).FirstOrDefault()?.LastPrice ?? 0,
                    };
                    // BTC-quoted positions report profit in BTC, so 0.01 BTC at a bitcoin price of
                    // 60000 gives 600 USD. Funding is priced through the USD pair of the same
                    // base, found by swapping "btc" for "usd" in the lowercase symbol: "tETHBTC"
                    // becomes "tethusd" and matches "tETHUSD" case-insensitively.
                    if (pos.Symbol.EndsWith("btc", StringComparison.OrdinalIgnoreCase))
                    {
                        pos.ProfitLossInUsd = pos.ProfitLoss * bitcoinPrice;

                        var symboleBase = pos.Symbol.ToLowerInvariant().Replace("btc", "usd");
                        var usdPrice = tickersList.Data.Where(t => t.Symbol.ToLowerInvariant() == (symboleBase)).FirstOrDefault().LastPrice;
                        pos.MarginFundingInUsd = item.MarginFunding * usdPrice;
                    }

                    // Rounded to cents after any conversion.
                    pos.ProfitLossInUsd = Math.Round(pos.ProfitLossInUsd, 2);
                    pos.MarginFundingInUsd = Math.Round(pos.MarginFundingInUsd, 2);

                    _bitfinexMarginPositions.Add(pos);
                }


                // Historic History
                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: Get user trades"));
                // One request of up to 1000 trades over the whole history window.
                var userTrades = await client.SpotApi.Trading.GetUserTradesAsync(startTime: historyStartDate, endTime: DateTime.Now, limit: 1000);

                if (userTrades.Error != null)
                {
                    return userTrades.Error;
                }


                // Each distinct order id becomes one history entry built from all of its trades.
                var ordersIds = userTrades.Data.Select(t => t.OrderId).Distinct();
                _historicOrders.RemoveAll(o => o.Exchange == "Bitfinex");
                foreach (var orderId in ordersIds)
                {
                    // Per order: a plain mean of the trades' OrderPrice with null counted as 0,
                    // not weighted by quantity; the signed sum of quantities; and symbol and time
                    // from the first trade. Trades of -0.3 and -0.2 at order price 100 give price
                    // 100 and amount -0.5.
                    var historyOrder = new DataObjects.DbHistoricOrder
                    {

                        AvgExecutedPrice = Tools.RoundPrice(userTrades.Data.Where(t => t.OrderId == (orderId)).Average(t => t.OrderPrice ?? 0)),
                        ExecutedAmount = userTrades.Data.Where(t => t.OrderId == (orderId)).Sum(t => t.Quantity),
                        SubTradeCount = userTrades.Data.Where(t => t.OrderId == (orderId)).Count(),
                        Symbol = userTrades.Data.Where(t => t.OrderId == (orderId)).FirstOrDefault().Symbol,
                        ExecutedTime = userTrades.Data.Where(t => t.OrderId == (orderId)).FirstOrDefault().Timestamp,
                    };
                    // The first trade's order type sets both the context and the shown type.
                    var firstTrade = userTrades.Data.Where(t => t.OrderId == (orderId)).FirstOrDefault();
                    historyOrder.Context = ConvertBitfinexOrderTypeToContext(firstTrade.OrderType);
                    historyOrder.OrderType = ConvertBitfinexOrderTypeToString(firstTrade.OrderType);
                    historyOrder.Exchange = "Bitfinex";

                    // Direction comes from the sign of the summed quantity: below zero is a sell,
                    // zero or above is a buy, so -0.5 gives Sell.
                    if (historyOrder.ExecutedAmount < 0)
                    {
                        historyOrder.Direction = "Sell";
                    }
                    else
                    {
                        historyOrder.Direction = "Buy";
                    }

                    // Trade fees are summed per order and stored as a negative amount.
                    historyOrder.fees = -Math.Abs(userTrades.Data.Where(t => t.OrderId == (orderId)).Sum(t => t.Fee));

                    // -0.5 at 100 gives 50 before the sign, so the sign rests on Direction, not on
                    // the quantity.
                    historyOrder.UsdChange = Math.Abs(historyOrder.AvgExecutedPrice * historyOrder.ExecutedAmount) * Tools.ConvertOrderDirectionToInt(historyOrder.Direction);
                    _historicOrders.Add(historyOrder);
                }
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadBitfinexAssets " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        WeakReferenceMessenger.Default.Send(new UserMessage("Loading Bitfinex assets: Success"));
        return null;
    }

    /// <summary>
    /// Gathers margin figures from several independent Bitfinex requests. A failed request leaves
    /// its fields at their defaults, and an exception stops the rest but still returns what was
    /// filled so far. It never returns null and gives the caller no Error.
    /// </summary>
    public async Task<DataObjects.BitfinexMarginStats> LoadBitfinexMarginStats(string key, string secret, IEnumerable<string> openSymbols)
    {
        var stats = new DataObjects.BitfinexMarginStats();
        try
        {
            using (var client = new Bitfinex.Net.Clients.BitfinexRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Bitfinex.Net.BitfinexEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: get margin info"));
                var margin = await client.SpotApi.Account.GetBaseMarginInfoAsync();
                if (margin.Success)
                {
                    stats.MarginBalance = margin.Data.Data.MarginBalance;
                    stats.MarginNet = margin.Data.Data.MarginNet;
                    // MarginRequired is read from the raw response text, which is available
                    // because OutputOriginalData is set above.
                    stats.MarginRequired = ParseMarginMin(margin.OriginalData);
                }
                // Funding ticker for "fUST"; its FlashReturnRate is stored as FrrDaily.
                var frr = await client.SpotApi.ExchangeData.GetFundingTickerAsync("fUST");
                if (frr.Success)
                {
                    stats.FrrDaily = frr.Data.FlashReturnRate;
                }
                var summary = await client.SpotApi.Account.Get30DaySummaryAndFeesAsync();
                if (summary.Success && summary.Data.Fees != null)
                {
                    // A missing maker or taker fee group gives 0.
                    stats.MakerFee = summary.Data.Fees.MakerFees?.MakerFee ?? 0m;
                    stats.TakerFee = summary.Data.Fees.TakerFees?.TakerFeeCrypto ?? 0m;
                }
                // Distinct avoids repeat requests for the same symbol. Each symbol costs one
                // request, and a symbol whose request fails is simply absent from
                // TradableBalances.
                foreach (var symbol in openSymbols.Distinct())
                {
                    var symbolMargin = await client.SpotApi.Account.GetSymbolMarginInfoAsync(symbol);
                    if (symbolMargin.Success)
                    {
                        stats.TradableBalances[symbol] = symbolMargin.Data.Data.TradeableBalance;
                    }
                }

                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: get closed positions"));
                // Closed positions of the last three months in UTC, up to 50 of them.
                var closedPositions = await client.SpotApi.Trading.GetPositionHistoryAsync(DateTime.UtcNow.AddMonths(-3), DateTime.UtcNow, 50);
                if (closedPositions.Success)
                {
                    foreach (var position in closedPositions.Data)
                    {
                        stats.ClosedPositions.Add(new DataObjects.ClosedMarginPosition()
                        {
                            Symbol = position.Symbol,
                            Quantity = position.Quantity,
                            BasePrice = position.BasePrice,
                            ProfitLoss = position.ProfitLoss,
                            MarginFunding = position.MarginFunding,
                            ClosedTime = position.UpdateTime,
                        });
                    }
                }
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadBitfinexMarginStats " + ex.Message));
        }

        return stats;
    }

    /// <summary>
    /// Reads the number at index 4 of the array at index 1 of the raw JSON root, so [x, [a, b, c,
    /// d, 12.5]] gives 12.5. Empty text, a different shape, a non-number value or any parse error
    /// gives 0, since every exception is swallowed.
    /// </summary>
    private static decimal ParseMarginMin(string originalData)
    {
        try
        {
            if (string.IsNullOrEmpty(originalData))
            {
                return 0m;
            }
            using var doc = JsonDocument.Parse(originalData);

            // Indexing throws when the root isn't an array or has fewer than two elements; the
            // catch turns that into 0.
            var data = doc.RootElement[1];

            if (data.ValueKind == JsonValueKind.Array && data.GetArrayLength() >= 5)
            {
                var valueElement = data[4];


                if (valueElement.ValueKind == JsonValueKind.Number)
                {
                    return valueElement.GetDecimal();
                }
            }
        }
        catch (Exception)
        {
        }

        return 0;
    }

    /// <summary>
    /// Returns the account's movements, or null when anything throws. The request's Error isn't
    /// checked, and the success message is sent before ToList runs, so it shows even when ToList
    /// then fails.
    /// </summary>
    public async Task<List<Bitfinex.Net.Objects.Models.BitfinexMovement>> LoadBitfinexMovement(string key, string secret)
    {
        try
        {
            using (var client = new Bitfinex.Net.Clients.BitfinexRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Bitfinex.Net.BitfinexEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
            }))
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Bitfinex: get movements"));
                var result = await client.SpotApi.Account.GetMovementsAsync();

                WeakReferenceMessenger.Default.Send(new UserMessage("Loading Bitfinex movements: Success"));
                return result.Data.ToList();
            }

        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadBitfinexMovement " + ex.Message));
            return null;
        }
    }

    /// <summary>
    /// Bitfinex order types without the Exchange prefix are margin orders. Every other type,
    /// including null, maps to Exchange.
    /// </summary>
    private static string ConvertBitfinexOrderTypeToContext(Bitfinex.Net.Enums.OrderType? orderType)
    {
        switch (orderType)
        {
            case Bitfinex.Net.Enums.OrderType.Limit:
            case Bitfinex.Net.Enums.OrderType.Market:
            case Bitfinex.Net.Enums.OrderType.Stop:
            case Bitfinex.Net.Enums.OrderType.StopLimit:
            case Bitfinex.Net.Enums.OrderType.TrailingStop:
                return "Margin";
        }
        return "Exchange";
    }

    /// <summary>
    /// Maps each listed order type to its enum name, except Stop, which becomes "StopLoss"; null or
    /// any other type gives "not found".
    /// </summary>
    private static string ConvertBitfinexOrderTypeToString(Bitfinex.Net.Enums.OrderType? orderType)
    {
        switch (orderType)
        {
            case Bitfinex.Net.Enums.OrderType.Limit:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.Market:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.Stop:
                return "StopLoss";
            case Bitfinex.Net.Enums.OrderType.StopLimit:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.TrailingStop:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.FillOrKill:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ImmediateOrCancel:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ExchangeLimit:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ExchangeMarket:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ExchangeStop:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ExchangeStopLimit:
                return orderType.ToString();
            case Bitfinex.Net.Enums.OrderType.ExchangeTrailingStop:
                return orderType.ToString();
        }
        return "not found";
    }

    /// <summary>
    /// Other assets try four spellings: "ETH" gives "tETHUSD", "tETH:USD", "ETHUSD" and "ETH:USD".
    /// The first ticker in list order matching any of them wins, and no match gives 0.
    /// </summary>
    private static decimal GetAssetUsdPrice(CryptoExchange.Net.Objects.WebCallResult<IEnumerable<Bitfinex.Net.Objects.Models.BitfinexTicker>> tickersList, string assetShortName)
    {
        decimal output = 1;
        if (assetShortName != "USD")
        {
            string pairName1 = "t" + assetShortName + "USD";
            string pairName2 = "t" + assetShortName + ":USD";
            string pairName3 = assetShortName + "USD";
            string pairName4 = assetShortName + ":USD";
            var tradingPair = tickersList.Data.Where(t => t.Symbol == pairName1 || t.Symbol == pairName2 || t.Symbol == pairName3 || t.Symbol == pairName4).FirstOrDefault();
            if (tradingPair != null)
            {
                output = tradingPair.LastPrice;
            }
            else
            {
                output = 0m;
            }
        }
        return output;
    }

    /// <summary>
    /// Exact symbol match against the tickers already fetched, with 0 when the symbol is missing;
    /// unlike the Kraken overload, it makes no request.
    /// </summary>
    private static decimal GetSymbolPrice(CryptoExchange.Net.Objects.WebCallResult<IEnumerable<Bitfinex.Net.Objects.Models.BitfinexTicker>> tickersList, string symbol)
    {
        decimal output = 0m;
        var tradingPair = tickersList.Data.Where(t => t.Symbol == symbol).FirstOrDefault();
        if (tradingPair != null)
        {
            output = tradingPair.LastPrice;
        }

        return output;
    }
    #endregion

    #region Kraken Legacy
    /// <summary>
    /// Fetches withdrawal and deposit ledger entries in two requests and returns, withdrawals
    /// first, those whose asset name contains "eur" in any case. There is no try/catch, so
    /// exceptions reach the caller. A failed request is reported through both messages but not
    /// returned, and if either result has no data the answer is an empty list, even when the other
    /// one loaded.
    /// </summary>
    public async Task<List<Kraken.Net.Objects.Models.KrakenLedgerEntry>> LoadKrakenLedger(string key, string secret)
    {
        using (var client = new Kraken.Net.Clients.KrakenRestClient(options =>
        {
            options.OutputOriginalData = true;
            options.Environment = Kraken.Net.KrakenEnvironment.Live;
            options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
        }))
        {
            var withdrawal = await client.SpotApi.Account.GetLedgerInfoAsync(ledgerEntryTypes: new Kraken.Net.Enums.LedgerEntryType[] { Kraken.Net.Enums.LedgerEntryType.Withdrawal });
            var deposit = await client.SpotApi.Account.GetLedgerInfoAsync(ledgerEntryTypes: new Kraken.Net.Enums.LedgerEntryType[] { Kraken.Net.Enums.LedgerEntryType.Deposit });
            if (withdrawal.Error != null)
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("LoadKrakenLedger:  " + withdrawal.Error.Message));
                WeakReferenceMessenger.Default.Send(new ErrorMessage(null, "LoadKrakenLedger: " + withdrawal.Error.Message));
            }
            if (deposit.Error != null)
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("LoadKrakenLedger:  " + deposit.Error.Message));
                WeakReferenceMessenger.Default.Send(new ErrorMessage(null, "LoadKrakenLedger: " + deposit.Error.Message));
            }

            if (withdrawal.Data != null && deposit.Data != null)
            {
                var all = new List<Kraken.Net.Objects.Models.KrakenLedgerEntry>();
                // The ledger is keyed by entry id; only the entries are kept.
                foreach (var order in withdrawal.Data.Ledger)
                {
                    all.Add(order.Value);
                }
                foreach (var order in deposit.Data.Ledger)
                {
                    all.Add(order.Value);
                }

                return all
                    .Where(l => l.Asset.ToLower().Contains("eur")).ToList();
            }
        }
        return new List<Kraken.Net.Objects.Models.KrakenLedgerEntry>();
    }
    #endregion

    #region Mexc
    /// <summary>
    /// Same flow as the Binance loader against the Mexc spot API. It keeps balances above zero and
    /// loads all prices. For each balance it takes a USD value from every matching stable or USD
    /// pair and loads that pair's orders, and an orders error is returned only after all balances
    /// are added.
    /// </summary>
    public async Task<Error> LoadMexcAssets(string key, string secret)
    {
        try
        {
            using (var client = new Mexc.Net.Clients.MexcRestClient(options =>
            {
                options.OutputOriginalData = true;
                options.Environment = Mexc.Net.MexcEnvironment.Live;
                options.ApiCredentials = new CryptoExchange.Net.Authentication.ApiCredentials(key, secret);
                // Requests from this client time out after 30 seconds; the other clients keep the
                // library default.
                options.RequestTimeout = TimeSpan.FromSeconds(30);
            }))
            {
                WeakReferenceMessenger.Default.Send(new UserMessage("Mexc: Get account info"));
                var accountInfo = await client.SpotApi.Account.GetAccountInfoAsync();
                if (accountInfo.Error != null)
                {
                    return accountInfo.Error;
                }

                var myBalances = accountInfo.Data.Balances.Where(b => b.Total > 0);

                WeakReferenceMessenger.Default.Send(new UserMessage("Mexc: get prices"));
                var allPrices = await client.SpotApi.ExchangeData.GetPricesAsync();
                if (allPrices.Error != null)
                {
                    return allPrices.Error;
                }

                Error ordersError = null;
                foreach (var balance in myBalances)
                {
                    var availableExchangeAsset = new DataObjects.DbExchangeAsset
                    {
                        Exchange = "Mexc",
                        CoinCount = balance.Total,
                        Context = "Exchange",
                        ShortName = balance.Asset
                    };

                    if (balance.Asset == "USD" || Tools.StableCoinList.Contains(balance.Asset.ToLower()))
                    {
                        availableExchangeAsset.CurrentUSDValue = balance.Total;
                    }

                    var quoteCurrencies = new List<string>(Tools.StableCoinList);
                    quoteCurrencies.Add("usd");
                    foreach (var stable in quoteCurrencies)
                    {
                        // As with Binance, only the ticker symbol is upper-cased, and the last
                        // matching pair sets the value.
                        var pair = allPrices.Data.Where(d => d.Symbol.ToUpper() == balance.Asset + stable.ToUpper()).FirstOrDefault();
                        if (pair != null)
                        {
                            availableExchangeAsset.CurrentUSDValue = availableExchangeAsset.CoinCount * pair.Price;
                            // The newest orders error is kept, and the loop carries on with the
                            // remaining pairs and balances.
                            ordersError = await LoadMexcOrders(client, pair) ?? ordersError;
                        }
                    }

                    if (availableExchangeAsset.CurrentUSDValue >= 1)
                    {
                        _assets.Add(availableExchangeAsset);
                    }
                }
                if (ordersError != null)
                {
                    return ordersError;
                }
            }
        }
        catch (Exception ex)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadMexcAssets " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        WeakReferenceMessenger.Default.Send(new UserMessage("Loading Mexc assets: Success"));
        return null;
    }

    /// <summary>
    /// Collects the pair's orders from two sources: GetOrdersAsync, and the orders behind the
    /// account's trades, fetched one by one. Open or partly filled orders become pending at the
    /// pair's current price, and filled ones become history. A failed order lookup or orders
    /// request returns its Error before anything is added.
    /// </summary>
    private async Task<Error> LoadMexcOrders(Mexc.Net.Clients.MexcRestClient client, Mexc.Net.Objects.Models.Spot.MexcPrice pair)
    {
        try
        {
            WeakReferenceMessenger.Default.Send(new UserMessage("Mexc: Get orders for " + pair.Symbol));
            var openOrders = await client.SpotApi.Trading.GetOrdersAsync(pair.Symbol);
            // This result's Error is not checked; the loop below reads its Data directly, so a
            // null Data ends in the catch.
            var userTrades = await client.SpotApi.Trading.GetUserTradesAsync(pair.Symbol);

            var executedOrders = new List<Mexc.Net.Objects.Models.Spot.MexcOrder>();
            foreach (var trade in userTrades.Data)
            {
                // One GetOrderAsync per order id: later trades of an order already fetched are
                // skipped, so five fills of one order cost one request.
                if (executedOrders.FirstOrDefault(o => o.OrderId == trade.OrderId) == null)
                {
                    var executedOrder = await client.SpotApi.Trading.GetOrderAsync(trade.Symbol, trade.OrderId);
                    if (executedOrder.Error != null)
                    {
                        return executedOrder.Error;
                    }
                    executedOrders.Add(executedOrder.Data);
                }
            }

            // Checked only after the trade lookups, so those requests run even when this one
            // failed.
            if (openOrders.Error != null)
            {
                return openOrders.Error;
            }

            // One order can appear in both lists, because it comes from GetOrdersAsync and again
            // from the trade lookup. The trade lookup's copy is then left out.
            var allOrders = new List<Mexc.Net.Objects.Models.Spot.MexcOrder>(openOrders.Data);
            allOrders.AddRange(executedOrders.Where(e => !openOrders.Data.Any(o => o.OrderId == e.OrderId)));
            foreach (var order in allOrders)
            {
                if (order.Status == Mexc.Net.Enums.OrderStatus.New || order.Status == Mexc.Net.Enums.OrderStatus.PartiallyFilled)
                {
                    var pendingOrder = new DataObjects.DbPendingOrder(order, pair.Price);
                    _pendingOrders.Add(pendingOrder);
                }
                // Only Filled counts as history here, so an expired order with a partial fill,
                // which the Binance path keeps, is skipped.
                if (order.Status == Mexc.Net.Enums.OrderStatus.Filled)
                {
                    var historyOrder = new DataObjects.DbHistoricOrder()
                    {
                        AvgExecutedPrice = Tools.RoundPrice(order.Price),
                        ExecutedAmount = Tools.RoundPrice(order.QuantityFilled),
                        Symbol = order.Symbol,
                        ExecutedTime = order.UpdateTime.Value,
                        Context = "Exchange",
                        OrderType = order.OrderType.ToString(),
                        Exchange = "Mexc"
                    };
                    switch (order.Side)
                    {
                        case Mexc.Net.Enums.OrderSide.Sell:
                            historyOrder.Direction = "Sell";
                            break;
                        case Mexc.Net.Enums.OrderSide.Buy:
                            historyOrder.Direction = "Buy";
                            break;
                    }
                    // Same signed amount as for Binance: |price * amount| with the sign from
                    // Direction.
                    historyOrder.UsdChange = Math.Abs(historyOrder.AvgExecutedPrice * historyOrder.ExecutedAmount) * Tools.ConvertOrderDirectionToInt(historyOrder.Direction);

                    _historicOrders.Add(historyOrder);
                }
            }
        }
        catch (Exception ex)
        {
            // Orders of this pair added before the exception stay in the shared lists.
            WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in LoadMexcOrders " + ex.Message));
            return new UnknownError(ex.Message, ex);
        }
        return null;
    }
    #endregion
}
