/*
 * Builds one asset's investment figures for binding. Load takes holdings from blockchain, exchange
 * and user-added sources, plus historic and pending orders, from a supplied snapshot or by reading
 * the database. It keeps only the entries that match the tracked asset and derives buy and sell
 * totals, averages, holdings, current value, gain and break-even into observable properties. It
 * then rebuilds the display lists and calls CalculateTarget, which compares the target coin total
 * with TotalCoinCount. RecalculateWhatIf reruns whenever a what-if input changes, and
 * LoadAssetChart packages CoinGecko prices with the averages and break-even from the most recent
 * Load.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoApp.Services.Models;
using CryptoApp.Services.Services;
using PelmeTra;

namespace CryptoApp.Core.ViewModels.ObjectViewModel;

public partial class InvestmentViewModel : BaseMvxViewModel
{
    [ObservableProperty] private CoinMarketModel coinMarketModel;
    /// <summary>
    /// Built from CoinMarketModel.Id on every read, so reading it while CoinMarketModel is null
    /// throws a NullReferenceException.
    /// </summary>
    public string CoinGeckoAssetUrl => $"https://www.coingecko.com/en/coins/{CoinMarketModel.Id}";

    /// <summary>
    /// Copied from the market model only when the source value is non-null; otherwise the previous
    /// value stays, because Load does not reset these.
    /// </summary>
    [ObservableProperty] private decimal percentChange7D;
    [ObservableProperty] private decimal percentChange24;
    [ObservableProperty] private string chartPair;
    /// <summary>
    /// Set through Tools.RoundPrice from CurrentPrice. Load does not reset it, so a null
    /// CurrentPrice keeps the last price.
    /// </summary>
    [ObservableProperty] private decimal price;
    /// <summary>
    /// Sums of the absolute UsdChange and ExecutedAmount of the selected "Buy" orders; AvgPriceIn
    /// is their ratio.
    /// </summary>
    [ObservableProperty] private decimal amountIn;
    [ObservableProperty] private decimal coinIn;
    [ObservableProperty] private decimal avgPriceIn;
    /// <summary>
    /// The same sums for "Sell" orders; AvgPriceOut is AmountOut divided by CoinOut.
    /// </summary>
    [ObservableProperty] private decimal amountOut;
    [ObservableProperty] private decimal coinOut;
    [ObservableProperty] private decimal avgPriceOut;
    /// <summary>
    /// AmountIn minus AmountOut, rounded to whole dollars; negative when sales brought in more than
    /// purchases cost.
    /// </summary>
    [ObservableProperty] private decimal netInvested;
    /// <summary>
    /// Blockchain and exchange counts and values are rounded to two decimals, while the user-added
    /// count and value below are left unrounded.
    /// </summary>
    [ObservableProperty] private decimal coinCountBlockchain;
    [ObservableProperty] private decimal coinCountBlockchainValue;
    [ObservableProperty] private decimal coinCountEchange;
    [ObservableProperty] private decimal coinCountEchangeValue;
    [ObservableProperty] private decimal coinCountOther;
    [ObservableProperty] private decimal coinCountOtherValue;
    /// <summary>
    /// Sum of the three per-source counts. The what-if defaults, break-even and target checks all
    /// depend on it.
    /// </summary>
    [ObservableProperty] private decimal totalCoinCount;
    [ObservableProperty] private decimal currentValue;
    // What-if scenario — simulate a different price / coin count. Both start at the current
    // values so the what-if outputs match the live ones on load. User edits set them
    // independently; an input left null falls back to the live value.
    [ObservableProperty] private decimal? whatIfPrice;
    [ObservableProperty] private decimal? whatIfCoinCount;
    // Value in USD at whatIfPrice / whatIfCoinCount.
    [ObservableProperty] private decimal whatIfValue;
    /// <summary>
    /// Percent by which WhatIfPrice differs from Price, rounded to one decimal; 0 when there is no
    /// what-if price or Price is zero.
    /// </summary>
    [ObservableProperty] private decimal whatIfDeltaPercent;
    [ObservableProperty] private decimal gain;
    [ObservableProperty] private decimal netGain;
    [ObservableProperty] private decimal breakEvenPrice;
    [ObservableProperty] private decimal firstTargetReachedValue;
    [ObservableProperty] private decimal allTargetsReachedValue;
    /// <summary>
    /// Lowest target price divided by the current price, so 2 means the price must double to reach
    /// the first target.
    /// </summary>
    [ObservableProperty] private decimal xFactor1stTarget;
    [ObservableProperty] private decimal percentGain;
    [ObservableProperty] private decimal totalFees;
    [ObservableProperty] private decimal percentOfTotalinUSD;
    public decimal PercentOfPortfolio { get; internal set; }
    [ObservableProperty] private bool assetChartLoading;
    [ObservableProperty] private PaginatedCollection<DbHistoricOrder> historicOrders;
    [ObservableProperty] private PaginatedCollection<DbPendingOrder> pendingOrders;
    [ObservableProperty] private DbAssetTarget selectedDbAssetTarget;
    /// <summary>
    /// Sorted by ascending price, so the first item is the lowest-priced target that
    /// CalculateTarget uses.
    /// </summary>
    [ObservableProperty] private ObservableCollection<DbAssetTarget> assetTargets;
    [ObservableProperty] private string targetMessageWarning;
    [ObservableProperty] private ObservableCollection<SimpleItemViewModel> extraDatas;
    [ObservableProperty] private ObservableCollection<SimpleItemViewModel> storageDetailList;
    [ObservableProperty] private ObservableCollection<SimpleItemViewModel> assetStorageAllocation;
    [ObservableProperty] private AssetChartData chartData;

    //tooltip on bindings
    public string NetInvestedToolTip { get; set; }
    public string GainToolTip { get; set; }
    public string BreakEvenPriceToolTip { get; set; }
    public string PercentGainToolTip { get; set; }
    /// <summary>
    /// Static, so the Load of every instance writes the same single value shared by all instances.
    /// </summary>
    public static string CurrentValueToolTip { get; set; }
    public string NetGainToolTip { get; set; }
    public string FirstTargetReachedValueTooTip { get; set; }
    public string XFactor1stTargetTooTip { get; set; }



    public DbTrackedAsset DbTrackedAsset { get; set; }

    public string ShortName { get; set; }
    private IDBContextWrapper db;
    private ICoinGeckoService coinGeckoService;
    /// <summary>
    /// When set, only orders executed at or after this time count toward the totals; holdings are
    /// never filtered by date.
    /// </summary>
    private DateTime? historyDateFrom;
    public string Name { get; set; }
    public string Logo { get; set; }

    // Re-evaluate the what-if scenario whenever the price or coin count changes. Any property
    // set to null falls back to the live value, so "what-if" modes are opt-in per input.
    partial void OnWhatIfPriceChanged(decimal? value) => RecalculateWhatIf();
    partial void OnWhatIfCoinCountChanged(decimal? value) => RecalculateWhatIf();

    /// <summary>
    /// Example: Price 2, TotalCoinCount 100 and WhatIfPrice 3 give WhatIfValue 300 and
    /// WhatIfDeltaPercent (3 - 2) / 2 * 100 = 50.0.
    /// </summary>
    internal void RecalculateWhatIf()
    {
        decimal effectivePrice = WhatIfPrice ?? Price;
        decimal effectiveCoinCount = WhatIfCoinCount ?? TotalCoinCount;
        WhatIfValue = Math.Round(effectiveCoinCount * effectivePrice, 0);

        // The Price check avoids dividing by zero when no market price has been loaded.
        if (WhatIfPrice is not null && Price != 0)
        {
            WhatIfDeltaPercent = Math.Round((WhatIfPrice.Value - Price) / Price * 100m, 1);
        }
        else
        {
            WhatIfDeltaPercent = 0;
        }
    }

    /// <summary>
    /// Leaves db, coinGeckoService and DbTrackedAsset unset, yet Load and CalculateTarget
    /// dereference them, so these must be assigned before either is called.
    /// </summary>
    public InvestmentViewModel()
    {

    }

    /// <summary>
    /// Passes a null snapshot, so Load reads every table from the database.
    /// </summary>
    public InvestmentViewModel(DbTrackedAsset trackedAsset, CoinMarketModel coinMarketModel, IDBContextWrapper db, ICoinGeckoService coinGeckoService)
        : this(trackedAsset, coinMarketModel, db, coinGeckoService, null) { }

    public InvestmentViewModel(DbTrackedAsset trackedAsset, CoinMarketModel coinMarketModel, IDBContextWrapper db, ICoinGeckoService coinGeckoService, PortfolioLoadSnapshot? snapshot, DateTime? historyDateFrom = null)
    {
        this.db = db;
        DbTrackedAsset = trackedAsset;
        this.coinGeckoService = coinGeckoService;
        this.CoinMarketModel = coinMarketModel;
        this.historyDateFrom = historyDateFrom;

        // Load contains no await, so it runs to its end before the constructor returns; any
        // exception it raises is stored in the returned Task, which is not observed here.
        Load(snapshot);
    }

    /// <summary>
    /// Reloads with a null snapshot, reading all tables fresh from db.Instance.
    /// </summary>
    internal Task Load() => Load(null);

    /// <summary>
    /// The order of steps matters: Price must be set before holdings are valued, and TotalCoinCount
    /// must be set before the what-if defaults, break-even and CalculateTarget use it.
    /// </summary>
    internal async Task Load(PortfolioLoadSnapshot? snapshot)
    {
        //reset system
        AmountIn = 0;
        // The order loop adds to these with +=, so without this reset a second Load would count
        // every order twice.
        AmountOut = 0;
        CoinIn = 0;
        CoinOut = 0;
        AvgPriceIn = 0;
        AvgPriceOut = 0;
        // BreakEvenPrice and PercentGain are assigned only under guards further down, so this
        // reset stops a stale value from surviving a reload that skips those guards.
        BreakEvenPrice = 0;
        PercentGain = 0;

        
        // only the short name [.toUpper()]
        ShortName = DbTrackedAsset.ShortName.ToUpper();
        
        //set items for binding first, check to avoid inconsitency just in case
        if(CoinMarketModel != null)
        {
            this.Name = CoinMarketModel.Name;
            if ( CoinMarketModel.PriceChangePercentage7DInCurrency != null)
                this.PercentChange7D = (decimal)CoinMarketModel.PriceChangePercentage7DInCurrency;
            if ( CoinMarketModel.PriceChangePercentage24HInCurrency != null)
                this.PercentChange24 = (decimal)CoinMarketModel.PriceChangePercentage24HInCurrency;
            if ( this.CoinMarketModel.Image != null)
            {
                this.Logo = this.CoinMarketModel.Image.ToString();
            }

            // Price changes only when the market model carries a current price.
            if ( CoinMarketModel.CurrentPrice != null)
                this.Price = Tools.RoundPrice((decimal)CoinMarketModel.CurrentPrice);
        }

        // A snapshot list is used as given; without a snapshot each table is loaded fully into
        // memory on every call.
        List<DbBlockchainAsset> bcassets = snapshot?.BlockchainAssets ?? db.Instance.BlockchainAssets.ToList();
        List<DbExchangeAsset> excassets = snapshot?.ExchangeAssets ?? db.Instance.ExchangeAssets.ToList();
        List<DbUserAddedAsset> userassets = snapshot?.UserAddedAssets ?? db.Instance.UserAddedAssets.ToList();
        List<DbHistoricOrder> horders = snapshot?.HistoricOrders ?? db.Instance.HistoricOrders.ToList();
        List<DbPendingOrder> porders = snapshot?.PendingOrders ?? db.Instance.PendingOrders.ToList();

        //set default state, we dont know value totalAsset since it get set in viewModelwhich instantiate it
        List<DbBlockchainAsset> assets = bcassets.Where(a => a.CoingeckoApiId == DbTrackedAsset.CoingeckoApiId).ToList();
        List<DbExchangeAsset> exassets = excassets.Where(a => a.CoingeckoApiId == DbTrackedAsset.CoingeckoApiId).ToList();
        List<DbUserAddedAsset> uassets = userassets.Where(a => a.CoingeckoApiId == DbTrackedAsset.CoingeckoApiId).ToList();
        // For DYDX the id-based exchange list is replaced by a case-insensitive match on
        // ShortName, skipping entries whose ShortName is null.
        if (ShortName == "DYDX")
        {
            exassets = excassets.Where(a => a.ShortName!=null && a.ShortName.ToLowerInvariant() == ShortName.ToLowerInvariant()).ToList();
        }
        //then loop it  in Here only if has type of Buy  / or sell or convert/ or deposit (usd) ?
        //do net calculation and store it in property here
        List<DbHistoricOrder> orders = new List<DbHistoricOrder>();
        // An order is kept only if IsHistoryOrderBelonging accepts it, its symbol is USD-based,
        // its Context is "Exchange" and its average executed price is non-zero.
        foreach (DbHistoricOrder order in horders)
        {
            bool goodAssetName = IsHistoryOrderBelonging(order);

            bool usdBased = Tools.IsUSDBasedSymbol(order.Symbol);
            bool isExchange = order.Context == "Exchange";// futur may be Margin position and Deposit
            bool isAveragePriceNot0 = order.AvgExecutedPrice != 0;
            if (goodAssetName
                && usdBased
                    && isExchange
                        && isAveragePriceNot0)
            {
                //if first order is sell we have a problem, would be better to have notifcation and reload all historic order
                orders.Add(order);
            }
        }

        // The filter runs after selection, so it limits both the HistoricOrders list and every
        // total computed from the orders below.
        if (historyDateFrom.HasValue)
        {
            orders = orders.Where(o => o.ExecutedTime >= historyDateFrom.Value).ToList();
        }

        HistoricOrders = new PaginatedCollection<DbHistoricOrder>(orders);

        // A deferred LINQ query: pending orders sorted by ascending price whose symbol contains
        // ShortName case-insensitively and whose Context is "Exchange".
        var pending = (from o in porders orderby o.Price select o)
            .Where(o => o.Symbol.ToLowerInvariant().Contains(ShortName.ToLowerInvariant()) && o.Context == "Exchange");

        // Directions other than exactly "Buy" or "Sell" are ignored. Math.Abs makes the stored
        // sign of amounts irrelevant.
        foreach (DbHistoricOrder o in orders)
        {
            if (o.Direction == "Buy") 
            {
                // buy to:
                AmountIn += Math.Abs(o.UsdChange);
                CoinIn += Math.Abs(o.ExecutedAmount);


            }
            if (o.Direction == "Sell")
            {
                //sell from
                AmountOut += Math.Abs(o.UsdChange);
                CoinOut += Math.Abs(o.ExecutedAmount);
            }

        }
        // Totals are rounded before division, so the averages come from the rounded figures.
        CoinIn = Tools.RoundPrice(CoinIn);
        CoinOut = Tools.RoundPrice(CoinOut);

        AmountIn = Tools.RoundPrice(AmountIn);
        AmountOut = Tools.RoundPrice(AmountOut);
        // Example: AmountIn 1000 over CoinIn 4 gives AvgPriceIn 250. Either total being zero
        // leaves the average at the 0 set by the reset.
        if (AmountIn != 0 && CoinIn != 0)
            AvgPriceIn = Tools.RoundPrice(AmountIn / CoinIn);
        if (AmountOut != 0 && CoinOut != 0)
            AvgPriceOut = Tools.RoundPrice(AmountOut / CoinOut);
        NetInvested = Math.Round(AmountIn-AmountOut,0);

        CoinCountBlockchain =  Math.Round(assets.Sum(a => a.CoinCount), 2);
        CoinCountBlockchainValue = Math.Round(CoinCountBlockchain * Price, 2);
        // Margin positions are left out of this count, although the storage detail and allocation
        // lists below still include them.
        CoinCountEchange = Math.Round(exassets.Where(a => a.Context != "MarginPosition").Sum(a => a.CoinCount), 2);
        CoinCountEchangeValue = Math.Round(CoinCountEchange * Price, 2);
        CoinCountOther = uassets.Sum(a => a.CoinCount);
        CoinCountOtherValue = CoinCountOther * Price;

        TotalCoinCount = CoinCountBlockchain + CoinCountEchange + CoinCountOther;
        CurrentValue = Math.Round(TotalCoinCount * Price, 0);

        // What-if defaults to the live values on each fresh load — so after pressing
        // refresh, "what if" numbers match "current" numbers until the user edits.
        WhatIfPrice = Price;
        WhatIfCoinCount = TotalCoinCount;
        RecalculateWhatIf();

        // Example: AmountIn 1000, AmountOut 400 and CurrentValue 900 give Gain 1300, NetGain 300
        // and PercentGain (1300 / 1000 - 1) * 100 = 30.0.
        Gain = Math.Round(AmountOut + CurrentValue, 0);
        NetGain = Math.Round(Gain - AmountIn, 0);
        // Example: NetInvested 600 and TotalCoinCount 4 give BreakEvenPrice 150. Zero in either
        // value leaves the reset 0.
        if (NetInvested != decimal.Zero && TotalCoinCount!=0)
            BreakEvenPrice = Tools.RoundPrice(NetInvested / TotalCoinCount);

        if (Gain != 0 && AmountIn != 0)
        {
            PercentGain = ((Gain / AmountIn) - 1) * 100;
            PercentGain = Math.Round(PercentGain, 1);
        }

        // Rebuilt on every load; the first row is a title styled "Title".
        ExtraDatas = new();
        ExtraDatas.Add(new() { Name = "Data: ", Style = "Title", Icon = "Calculator" });
        if (orders == null || orders.Count() == 0)
        {
            ExtraDatas.Add(new("Info: ", "No historic trade found"));
        }
        else
        {
            ExtraDatas.Add(new("Amount In: ", Tools.DecToUsd(AmountIn, false)));
            ExtraDatas.Add(new("Amount Out: ", Tools.DecToUsd(AmountOut, false)));
            ExtraDatas.Add(new("Unrealized gains: ", Tools.DecToUsd(CurrentValue, false)));
            ExtraDatas.Add(new("Realized gain: ", Tools.DecToUsd(AmountOut - AmountIn, false)));
            // Coins sold plus coins held minus coins bought. Buying 10, selling 3 and holding 7
            // gives 0; holding 8 gives 1 and adds the warning. A historyDateFrom filter or rounded
            // holdings can also make this non-zero.
            decimal coinNotMatching = CoinOut + TotalCoinCount - CoinIn;
            if (coinNotMatching != 0)
            {
                ExtraDatas.Add(new() { Name = "Warning:", FormatedValue = $"some historic orders are missing \n ( for {coinNotMatching} coins)", Style = "Warning" });
            }
            ExtraDatas.Add(new("Coin In: ", Tools.RoundPrice(CoinIn).ToString()));
            ExtraDatas.Add(new("Coin Out: ", Tools.RoundPrice(CoinOut).ToString()));
            ExtraDatas.Add(new("Avg entry: ", $"{CoinIn} {ShortName} @ {Tools.RoundPrice(AvgPriceIn)}usd for a total of {Tools.DecToUsd(AmountIn, false)}"));
            ExtraDatas.Add(new("Avg exit: ", $"{CoinOut} {ShortName} @ {Tools.RoundPrice(AvgPriceOut)}usd for a total of {Tools.DecToUsd(AmountOut, false)}"));
            
        }
        // Added whether or not orders were found, like the fees row after it.
        ExtraDatas.Add(new("Category: ", DbTrackedAsset.Category));

        //  ---- Total fees paid  ---- //
        ExtraDatas.Add(new("Total fees: ", Tools.DecToUsd(Tools.RoundPrice(orders.Sum(o => o.fees)), false)));

        //  ---- Get all your Stakes informations if its hex ---
        if (ShortName == "HEX")
        {
            // Only blockchain holdings whose Data starts with "StakedHex" are treated as stakes
            // and parsed by Tools.ConvertDataToHexStake.
            IEnumerable<DbBlockchainAsset> staked = assets.Where(ass => ass.Data != null && ass.Data.StartsWith("StakedHex"));

            if (staked.Any())
            {
                ExtraDatas.Add(new() { Name = "Actives stakes: ", Style = "Title", Icon = "StackExchange" });

                foreach (var s in staked)
                {
                    HexStake st = Tools.ConvertDataToHexStake(s.Data);
                    // Shows the date range, the length in days, the principal, and the principal
                    // plus current yield rounded to whole units; the progress percentage goes into
                    // Comment.
                    string val = $"{st.StartDate.ToString("dd.MM.yyyy")} to {st.EndDate.ToString("dd.MM.yyyy")} ({st.EndDay - st.StartDay}days)\nPrincipal: {Math.Round(st.Principal)}Hex | Current: {Math.Round(st.Principal + st.CurrentYieldInHex, 0)}Hex";
                    ExtraDatas.Add(new() { Name = "Stake: ", FormatedValue = val, Style = "StakedHex", Comment = Math.Round(st.Progress, 1).ToString() + '%' });
                }
            }
            else
            {
                ExtraDatas.Add(new("Hex stakes: ", "No stakes found"));
            }
        }

        // Formed from the upper-cased ShortName, for example "HEXUSD".
        ChartPair = $"{ShortName}USD";

        //  ---- Pending orders  ---- //
        PendingOrders = new PaginatedCollection<DbPendingOrder>(pending);

        //  ---- Storage detail  ---- //
        StorageDetailList = new();

        // Rows with a zero coin count are skipped. Only blockchain rows carry the source entity in
        // Model.
        foreach (var ass in assets)
        {
            if (ass.CoinCount != 0)
            {
                // The label needs an Address of at least eight characters, since Substring throws
                // ArgumentOutOfRangeException on anything shorter.
                var simple = new SimpleItemViewModel($"{ass.Storage} ...{ass.Address.Substring(ass.Address.Length - 8, 8)}", ass.CoinCount, ass.CoinCount.ToString("N2"), string.Empty, "Blockchain");
                simple.Model = ass;
                StorageDetailList.Add(simple);
            }
        }
        foreach (var exass in exassets)
        {
            if (exass.CoinCount != 0)
            {
                // Labelled with the exchange and context, so margin positions appear here even
                // though CoinCountEchange excludes them.
                StorageDetailList.Add(new(exass.Exchange + " " + exass.Context, exass.CoinCount, exass.CoinCount.ToString("N2"), default, "Exchange"));
            }
        }
        foreach (var uass in uassets)
        {
            if (uass.CoinCount != 0)
            {
                StorageDetailList.Add(new(uass.Storage , uass.CoinCount, uass.CoinCount.ToString("N2"), default, "UserAdded"));
            }
        }

        //  ---- AssetStorageAllocation  ---- //
        AssetStorageAllocation = new();

        
        // Exchange names and storage names share one key space, so matching names from different
        // sources merge into a single row.
        var blockchainStorage = assets.Select(a => a.Storage).Distinct();
        var exchangeStorage = exassets.Select(a => a.Exchange).Distinct();
        var userAddedStorage = uassets.Select(a => a.Storage).Distinct();
        var alls = new List<string>();
        alls.AddRange(blockchainStorage);
        alls.AddRange(exchangeStorage);
        alls.AddRange(userAddedStorage);

        // Example: a blockchain "Ledger" holding 1.5 and a user-added "Ledger" holding 0.5 produce
        // one row valued 2.00.
        foreach (var storage in alls.Distinct().ToList())
        {
            decimal blockchainCount = assets.Where(a => a.Storage == storage).Sum(a => a.CoinCount);
            decimal exchangeCount = exassets.Where(a => a.Exchange == storage).Sum(a => a.CoinCount);
            decimal userAddedCount = uassets.Where(a => a.Storage == storage).Sum(a => a.CoinCount);
            decimal val = Math.Round(blockchainCount + exchangeCount + userAddedCount, 2);
            SimpleItemViewModel ssvmLine = new SimpleItemViewModel(storage, val, val.ToString("N2"));
            // Totals that round to 0.00 are left out of the allocation.
            if (ssvmLine.ValueNumeric != 0)
                AssetStorageAllocation.Add(ssvmLine);
        }

        // --- Calculate targets ---
        CalculateTarget(snapshot);
      
        // Tooltips
        this.NetInvestedToolTip = "NetInvested = AmountIn - AmountOut";
        this.GainToolTip = "Gain = CurrentValue + AmountOut";
        this.BreakEvenPriceToolTip = "BreakEvenPrice = NetInvested / TotalCoinCount \n Under this price, your overall investment for this asset is in loss.";
        this.PercentGainToolTip = "PercentGain = ((Gain / AmountIn) - 1 )* 100";
        CurrentValueToolTip = "CurrentValue = Price * CoinCount";
        this.NetGainToolTip = "NetGain = CurrentValue + AmountOut - AmountIn";
        this.FirstTargetReachedValueTooTip = "Value of the first target once reached";
        this.XFactor1stTargetTooTip = "Represent the x factor to reach the first target set. \nA value close to 1 means that current price is approching the target. \nA value < 0 means that price is now above the target set.";

    }

    /// <summary>
    /// PLS and PLSX need exact symbol matches because the substring test would let "pls" match
    /// "plsxusd". The "hex" id matches only "hexusd" here and otherwise falls through to the
    /// substring test, while "hex-pulsechain" never matches any order.
    /// </summary>
    private bool IsHistoryOrderBelonging(DbHistoricOrder o)
    {
        //Some strange thing , as exemple the old pls have to be checked  well maybe to add to a modifier table later?
        if (ShortName.ToLowerInvariant() == "pls" || ShortName.ToLowerInvariant() == "plsx")
            if (ShortName.ToLowerInvariant() == "pls" && o.Symbol.ToLowerInvariant() == "plsusd")
                return true;
            else if (ShortName.ToLowerInvariant() == "plsx" && o.Symbol.ToLowerInvariant() == "plsxusd")
                return true;
            else
                return false;
        else if (DbTrackedAsset.CoingeckoApiId == "hex" && o.Symbol.ToLowerInvariant() == "hexusd") // last one to be added maybe a modifier with tag
            return true;
        else if (DbTrackedAsset.CoingeckoApiId == "hex-pulsechain") // may be Id is not same on pulseX
            return false;
        else
            return o.Symbol.ToLowerInvariant().Contains(ShortName.ToLowerInvariant());
    }

    /// <summary>
    /// Passes a null snapshot, so targets are read from the database.
    /// </summary>
    internal void CalculateTarget() => CalculateTarget(null);

    /// <summary>
    /// Relies on ShortName, Price and TotalCoinCount already set by Load.
    /// </summary>
    internal void CalculateTarget(PortfolioLoadSnapshot? snapshot)
    {
        // A target belongs to the asset when its symbol contains ShortName case-insensitively, so
        // any symbol holding that text is included.
        IEnumerable<DbAssetTarget> localTargets = (snapshot?.AssetTargets ?? db.Instance.AssetTargets.ToList())
            .Where(o => o.Symbol.ToLowerInvariant().Contains(ShortName.ToLowerInvariant()));

        AssetTargets = new ObservableCollection<DbAssetTarget>(localTargets.OrderBy(o => o.Price));

        if (AssetTargets.Count > 0)
        {
            // FirstTargetReachedValue is the Value of the lowest-priced target, and
            // AllTargetsReachedValue sums the Value of all targets.
            FirstTargetReachedValue = AssetTargets.FirstOrDefault().Value;
            AllTargetsReachedValue = AssetTargets.Sum(s => s.Value);
            // Example: a first target at 300 with Price 150 gives XFactor1stTarget 2. A zero price
            // on either side gives 0 instead of dividing.
            if (AssetTargets.FirstOrDefault().Price != 0 && Price != 0)
                XFactor1stTarget = AssetTargets.FirstOrDefault().Price / Price;
            else
                XFactor1stTarget = 0;
        }
        else
        {
            FirstTargetReachedValue = 0;
            AllTargetsReachedValue = 0;
            XFactor1stTarget = 0;
        }

        // With 10 coins held and targets covering 6, the warning names 4 coins. A negative rest
        // means the targets sell more than is held. An exact match, or no target at all, clears
        // the message.
        decimal restToTarget = TotalCoinCount - localTargets.Sum(a => a.CoinCount);
        if (restToTarget > 0 && AssetTargets.Count > 0)
        {
            TargetMessageWarning = $"Warning: {restToTarget} coins are without target";
        }
        if (restToTarget < 0 && AssetTargets.Count > 0)
        {
            TargetMessageWarning = $"Warning: {restToTarget} Your targets are selling more coins that you have";
        }
        if (restToTarget == 0 || AssetTargets.Count == 0)
        {
            TargetMessageWarning = string.Empty;
        }
    }

    /// <summary>
    /// To know if to add or edit
    /// </summary>
    /// <returns></returns>
    internal bool HasExistingDBTrackedItem()
    {
        // Always queries the database, ignoring any snapshot. It is true when a tracked asset with
        // the same Id is stored, which decides between adding and editing.
        return db.Instance.TrackedAssets.Where(t => t.Id == DbTrackedAsset.Id).Any();
    }

    /// <summary>
    /// Raises the loading flag immediately, then does the fetch and assignment inside the
    /// dispatched delegate.
    /// </summary>
    public async Task LoadAssetChart(string periodLenght)
    {
        AssetChartLoading = true;

        Dispatcher?.BeginInvoke(async () =>
        {
            // A null market model cannot supply a coin id, so an ErrorMessage is broadcast through
            // WeakReferenceMessenger and the loading flag is cleared.
            if (CoinMarketModel == null)
            {
                //costly warning to help on debug
                WeakReferenceMessenger.Default.Send(new ErrorMessage(null, $"Error in LoadAssetChart: this.CoinMarketModel is null!!! "));
                AssetChartLoading = false;
                return;
            }
            // periodLenght is passed through unchanged, and App.cachingTimeForDailyChart is passed
            // as the caching time.
            MarketChartById marketcharts = await coinGeckoService.GetMarketChartsByCoinId(CoinMarketModel?.Id, "usd", periodLenght, App.cachingTimeForDailyChart);
            // When nothing comes back, ChartData keeps the previous chart, but the loading flag is
            // still cleared below.
            if (marketcharts != null && marketcharts.Prices != null)
            {
                // Reads the backing fields directly, so the chart shows the averages and
                // break-even from the most recent Load.
                ChartData = new AssetChartData()
                {
                    Prices = marketcharts.Prices,
                    AvgPriceIn = this.avgPriceIn,
                    AvgPriceOut = this.avgPriceOut,
                    BreakEvenPrice = this.breakEvenPrice
                    
                };
            }
            AssetChartLoading = false;
        });
    }

}
