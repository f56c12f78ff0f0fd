/*
 * Drives the portfolio screen: it turns tracked assets, live market prices from CoinGecko and the
 * local database into investment rows, cash rows, allocation breakdowns, daily value snapshots,
 * performance figures, order lists and a what-if simulation. Load is the main path. It fetches
 * prices, rebuilds the investment list, updates stored asset prices, derives totals and
 * percentages, writes today's snapshot and coin history, and then reselects an investment, whose
 * setter loads that investment's orders and chart. Every database read or write goes through
 * db.RunExclusiveAsync or db.RunExclusive, and loadLock keeps two Load calls from running at once.
 * Filter and preset setters re-run LoadOrderList or Load, so changing any of them refreshes the
 * view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.LocalDatabase;
using CryptoApp.Services.Services;
using CryptoApp.Services.Services.BlockchainService;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using CryptoApp.Services.Helper;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class PortfolioViewModel : BaseMvxViewModel
    {
        #region Properties

        /// <summary>
        /// Static, so it is shared by every instance, and each constructor call replaces its
        /// contents with the stable-coin and fiat names from Tools. Callers compare lower-cased
        /// short names against it.
        /// </summary>
        public static List<string> StableCoinAndFiatList;
        private readonly ICoinGeckoService coinGeckoService;
        private readonly BTCService btcService;
        private readonly IDBContextWrapper db;
        /// <summary>Loads run one at a time, so two refills of Investments never interleave.</summary>
        private readonly SemaphoreSlim loadLock = new(1, 1);
        /// <summary>
        /// Filled by Load and used only to build the symbol filter choices.
        /// </summary>
        private IEnumerable<DbHistoricOrder> allHistoricOrders;
        private IEnumerable<DbPendingOrder> allPendingOrders;

        public MainPopupViewModel MainPopupViewModel { get; protected set; }

        [ObservableProperty] private ObservableCollection<string> activityLog;
        /// <summary>
        /// True only when there are no investments and no cash. PortfolioEmpty, below, tracks a
        /// different condition.
        /// </summary>
        [ObservableProperty] private bool isPortfolioEmpty;
        private bool orderFilterBySelectedInvest;
        /// <summary>
        /// Changing this flag rebuilds both order lists at once, without awaiting the reload.
        /// </summary>
        public bool OrderFilterBySelectedInvest
        {
            get => orderFilterBySelectedInvest;
            set
            {
                SetProperty(ref orderFilterBySelectedInvest, value);
                LoadOrderList();
            }
        }
        /// <summary>
        /// Filled by Load with the distinct symbols of all Exchange-context orders. Changing the
        /// selection re-runs LoadOrderList.
        /// </summary>
        [ObservableProperty] private List<string>? orderSymbolFilterList;
        [ObservableProperty] private string? selectedOrderSymbolFilter;
        partial void OnSelectedOrderSymbolFilterChanged(string? value) => LoadOrderList();
        [ObservableProperty] private string? lastPriceUpdate;
        private bool orderFilterUserAddedOnly;
        public bool OrderFilterUserAddedOnly
        {
            get => orderFilterUserAddedOnly;
            set
            {
                SetProperty(ref orderFilterUserAddedOnly, value);
                LoadOrderList();
            }
        }

        private OrderDirection orderFilterDirection;
        public OrderDirection OrderFilterDirection
        {
            get => orderFilterDirection;
            set
            {
                SetProperty(ref orderFilterDirection, value);
                LoadOrderList();
            }
        }


        /// <summary>
        /// Set by Load when the market list comes back empty, or when the summed coin count of all
        /// investments is zero.
        /// </summary>
        [ObservableProperty] private bool portfolioEmpty = true;
        [ObservableProperty] private ObservableCollection<InvestmentViewModel> investments;
        [ObservableProperty] private ObservableCollection<CashItemViewModel> cashItems;
        [ObservableProperty] private ObservableCollection<SimpleItemViewModel>? recentCoinChanges;
        [ObservableProperty] private PaginatedCollection<DbPendingOrder>? pendingOrders;
        [ObservableProperty] private PaginatedCollection<DbHistoricOrder>? historicOrders;
        [ObservableProperty] private string? historicOrderTitle;
        [ObservableProperty] private string? pendingOrderTitle;
        [ObservableProperty] private DbHistoricOrder? selectedDbHistoricOrder;
        private InvestmentViewModel? selectedInvestment;

        /// <summary>
        /// Selecting an investment marks its chart as loading and clears the old data. It then
        /// queues the order-list and chart loads through separate spam-proof helpers, so rapid
        /// selection changes do not pile up requests. A null selection triggers nothing.
        /// </summary>
        public InvestmentViewModel? SelectedInvestment
        {
            get => selectedInvestment;
            set
            {
                SetProperty(ref selectedInvestment, value);
                if (SelectedInvestment != null)
                {
                    selectedInvestment.AssetChartLoading = true;
                    SelectedInvestment.ChartData = null;

                    spamProofOrderList.CallSpamProofAsyncAction(async p => await LoadOrderList(p));
                    spamProofAssetChart.CallSpamProofAsyncAction(async p => await LoadAssetChart(p), 10);
                }
            }
        }

        /// <summary>
        /// Maps the chosen timeframe label to the period string passed to the investment's chart
        /// loader. A label with no match leaves the period empty. WaitAsync with the helper's token
        /// only stops waiting on cancellation; the investment's own load is not stopped by it.
        /// </summary>
        public async Task LoadAssetChart(CancellationTokenSource tokenSource)
        {
            string period = string.Empty;
            if (SelectedAssetChartDateTimeFrames == "4 years")
            {
                period = "1460";
            }

            if (SelectedAssetChartDateTimeFrames == "1 year")
            {
                period = "365";
            }

            if (SelectedAssetChartDateTimeFrames == "3 months")
            {
                period = "91";
            }

            if (SelectedAssetChartDateTimeFrames == "1 day")
            {
                period = "1";
            }

            if (SelectedAssetChartDateTimeFrames == "1 week")
            {
                period = "8";
            }

            if (SelectedAssetChartDateTimeFrames == "All")
            {
                period = "max";
            }

            if (SelectedInvestment != null)
                await SelectedInvestment.LoadAssetChart(period).WaitAsync(tokenSource.Token);
        }

        /// <summary>
        /// The full order lists do not depend on the selection, so they are rebuilt here only when
        /// filtering by the selected investment, or when Load has reset them to null.
        /// </summary>
        public async Task LoadOrderList(CancellationTokenSource tokenSource)
        {
            if (OrderFilterBySelectedInvest || PendingOrders == null || HistoricOrders == null)
            {
                await LoadOrderList().WaitAsync(tokenSource.Token);
            }
        }

        /// <summary>
        /// Builds both order lists inside one exclusive database section, then publishes them as
        /// new paginated collections. Filters stack in order: source, user-added only (historic
        /// only), direction, symbol, then start date (historic only). Materialising the lists
        /// inside the lambda makes the deferred Where clauses run before the exclusive section
        /// ends.
        /// </summary>
        public async Task LoadOrderList()
        {
            var (pendingToDisplay, historicToDisplay, historicTitle, pendingTitle)
                = await db.RunExclusiveAsync(() =>
                {
                    // Pending orders are sorted by ascending price, and only those in the
                    // "Exchange" context are kept.
                    IEnumerable<DbPendingOrder> pending = db.Instance.PendingOrders.ToList().OrderBy(o => o.Price)
                        .Where(o => o.Context == "Exchange").ToList();
                    IEnumerable<DbHistoricOrder> historic = db.Instance.HistoricOrders.ToList()
                        .Where(o => o.Context == "Exchange").ToList();

                    string historicTitle;
                    string pendingTitle;

                    // With the per-investment filter on, the database lists are replaced by the
                    // investment's own order sources. The "Exchange" context filter above does not
                    // apply to these.
                    if (OrderFilterBySelectedInvest && SelectedInvestment != null)
                    {
                        pending = SelectedInvestment.PendingOrders.Source;
                        historic = SelectedInvestment.HistoricOrders.Source;
                        historicTitle = $"Historic orders between {SelectedInvestment.ShortName} and USD";
                        pendingTitle = $"Pending orders for {SelectedInvestment.ShortName}";
                    } else
                    {
                        historicTitle = "All historic orders:";
                        pendingTitle = "Pending orders:";
                    }

                    if (OrderFilterUserAddedOnly)
                    {
                        historic = historic.Where(p => p.IsUserAdded);
                    }

                    // A direction value other than Buy or Sell leaves both lists unfiltered.
                    if (OrderFilterDirection == OrderDirection.Buy)
                    {
                        pending = pending.Where(p => p.Direction == "Buy");
                        historic = historic.Where(p => p.Direction == "Buy");
                    }

                    if (OrderFilterDirection == OrderDirection.Sell)
                    {
                        pending = pending.Where(p => p.Direction == "Sell");
                        historic = historic.Where(p => p.Direction == "Sell");
                    }

                    pending = string.IsNullOrEmpty(SelectedOrderSymbolFilter)
                            ? pending
                            : pending.Where(o => o.Symbol == SelectedOrderSymbolFilter);
                    historic = string.IsNullOrEmpty(SelectedOrderSymbolFilter)
                        ? historic
                        : historic.Where(o => o.Symbol == SelectedOrderSymbolFilter);

                    // The date filter comes from the date presets or the custom date, and it
                    // applies to historic orders only.
                    if (historyDateFrom != null)
                    {
                        historic = historic.Where(o => o.ExecutedTime >= historyDateFrom.Value);
                    }

                    var pendingList  = pending.ToList();
                    // Newest executions come first. For example, orders executed on the 3rd, 10th
                    // and 7th are listed as 10th, 7th, 3rd.
                    var historicList = historic.OrderByDescending(o => o.ExecutedTime).ToList();
                    return (pendingList, historicList, historicTitle, pendingTitle);
                });

            // Titles and collections are assigned after the exclusive section returns, so the
            // bound properties are raised outside database access.
            HistoricOrderTitle = historicTitle;
            PendingOrderTitle = pendingTitle;
            PendingOrders = new PaginatedCollection<DbPendingOrder>(pendingToDisplay);
            HistoricOrders = new PaginatedCollection<DbHistoricOrder>(historicToDisplay);
        }

        private decimal _totalInvestments;
        /// <summary>
        /// Load sets this to the summed current value of all investments, cash excluded.
        /// </summary>
        public decimal TotalInvestments
        {
            get => _totalInvestments;
            set => SetProperty(ref _totalInvestments, value);
        }
        private decimal _investmentPercent;
        public decimal InvestmentPercent
        {
            get => _investmentPercent;
            set => SetProperty(ref _investmentPercent, value);
        }
        private decimal _totalCash;
        public decimal TotalCash
        {
            get => _totalCash;
            set => SetProperty(ref _totalCash, value);
        }
        private decimal _cashPercent;
        /// <summary>
        /// A percentage of PortfolioValue rounded to two places. It is only recalculated when both
        /// TotalCash and PortfolioValue are non-zero.
        /// </summary>
        public decimal CashPercent
        {
            get => _cashPercent;
            set => SetProperty(ref _cashPercent, value);
        }
        private decimal _portfolioValue;
        public decimal PortfolioValue
        {
            get => _portfolioValue;
            set => SetProperty(ref _portfolioValue, value);
        }
        private decimal _portfolioValueInBTC;
        public decimal PortfolioValueInBTC
        {
            get => _portfolioValueInBTC;
            set => SetProperty(ref _portfolioValueInBTC, value);
        }

        private decimal _difference;
        /// <summary>
        /// Set by AddOrUpdateDailySnapshotEntry as the change from today's stored snapshot value to
        /// the new portfolio value.
        /// </summary>
        public decimal Difference
        {
            get => _difference;
            set => SetProperty(ref _difference, value);
        }
        private decimal _differencePercent;
        public decimal DifferencePercent
        {
            get => _differencePercent;
            set => SetProperty(ref _differencePercent, value);
        }

        [ObservableProperty] private ObservableCollection<string> assetChartDateTimeFrames;
        private string? selectedAssetChartDateTimeFrames;
        /// <summary>
        /// Changing the timeframe reloads the selected investment's chart through the same
        /// spam-proof helper used on selection, after marking it as loading and clearing the old
        /// data.
        /// </summary>
        public string? SelectedAssetChartDateTimeFrames
        {
            get => selectedAssetChartDateTimeFrames;
            set
            {
                SetProperty(ref selectedAssetChartDateTimeFrames, value);
                if (SelectedInvestment != null)
                {
                    selectedInvestment.AssetChartLoading = true;
                    SelectedInvestment.ChartData = null;
                    spamProofAssetChart.CallSpamProofAsyncAction(p => LoadAssetChart(p), 2);
                }
            }
        }

        [ObservableProperty] private ObservableCollection<string> snapshotTimeFrames;
        private string? selectedSnapshotTimeFrames;
        /// <summary>
        /// Any change re-reads all snapshot entries from the database synchronously and refilters
        /// them. This also runs once during construction.
        /// </summary>
        public string? SelectedSnapshotTimeFrames
        {
            get => selectedSnapshotTimeFrames;
            set
            {
                SetProperty(ref selectedSnapshotTimeFrames, value);
                LoadSnapShotHistory();
            }
        }

        [ObservableProperty] private ObservableCollection<string> dateFilterPresets;
        [ObservableProperty] private bool isCustomDateFilter;
        private string? selectedDateFilterPreset;
        /// <summary>
        /// "Custom" only reveals the custom date input and keeps the current start date. Any other
        /// preset computes the start date directly into the backing field, so the HistoryDateFrom
        /// setter and its custom-only reload are bypassed. It then raises the change by hand and
        /// reloads without fetching prices, but only once a market list has been fetched.
        /// </summary>
        public string? SelectedDateFilterPreset
        {
            get => selectedDateFilterPreset;
            set
            {
                SetProperty(ref selectedDateFilterPreset, value);
                IsCustomDateFilter = value == "Custom";
                if (value != "Custom")
                {
                    historyDateFrom = ComputeDateFromPreset(value);
                    OnPropertyChanged(nameof(HistoryDateFrom));
                    if (coinMarketlist != null) Load(reloadPrice: false);
                }
            }
        }

        private DateTime? historyDateFrom;
        /// <summary>
        /// The setter triggers a price-free reload only when the value really changed, the custom
        /// filter is active and prices have been fetched at least once.
        /// </summary>
        public DateTime? HistoryDateFrom
        {
            get => historyDateFrom;
            set
            {
                if (SetProperty(ref historyDateFrom, value) && IsCustomDateFilter && coinMarketlist != null)
                {
                    Load(reloadPrice: false);
                }
            }
        }

        [ObservableProperty] private List<DbSnapshotEntry>? snapShotHistory;
        [ObservableProperty] private bool displaySnapshotHistory;
        [ObservableProperty] private List<SimpleItemViewModel> assetAllocation;
        [ObservableProperty] private List<SimpleItemViewModel> assetCategoryAllocation;
        [ObservableProperty] private List<SimpleItemViewModel> assetStorageAllocation;

        [ObservableProperty] private ObservableCollection<SimpleItemViewModel>? pastPerformances;
        [ObservableProperty] private string? allTargetReached;
        [ObservableProperty] private string? allFirstTargetReached;

        private string? selectedWhatIfPreset;
        /// <summary>
        /// Choosing a preset rescales every investment's what-if price. Clearing the selection to
        /// null or empty applies nothing.
        /// </summary>
        public string? SelectedWhatIfPreset
        {
            get => selectedWhatIfPreset;
            set
            {
                SetProperty(ref selectedWhatIfPreset, value);
                if (!string.IsNullOrEmpty(value))
                {
                    ApplyWhatIfPreset(value);
                }
            }
        }

        public List<string> WhatIfPresets { get; } = new()
        {
            "-10%", "-20%", "-30%", "-50%", "-80%", "+50%", "+100%", "+200%"
        };

        /// <summary>
        /// Strips "%" and "+" and parses the rest with invariant culture. For example, "+50%"
        /// becomes 50 and gives Price × 1.5, while "-20%" becomes -20 and gives Price × 0.8, each
        /// rounded by Tools.RoundPrice. An unparsable preset changes nothing. Each WhatIfPrice
        /// change can raise PropertyChanged, which re-runs the totals through
        /// Investment_PropertyChanged.
        /// </summary>
        private void ApplyWhatIfPreset(string preset)
        {
            var pctStr = preset.Replace("%", "").Replace("+", "");
            if (!decimal.TryParse(pctStr, System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var pct)) return;

            foreach (var investment in Investments)
            {
                investment.WhatIfPrice = Tools.RoundPrice(investment.Price * (1 + pct / 100));
            }
        }

        [RelayCommand]
        private void ResetWhatIf()
        {
            foreach (var investment in Investments)
            {
                investment.WhatIfPrice    = investment.Price;
                investment.WhatIfCoinCount = investment.TotalCoinCount;
            }
            WhatIfCash = decimal.Round(TotalCash, 2);
            SetProperty(ref selectedWhatIfPreset, null, nameof(SelectedWhatIfPreset));
            RecalculateWhatIfTotals();
        }

        [ObservableProperty] private string? whatIfPortfolioValue;
        [ObservableProperty] private decimal whatIfDelta;
        [ObservableProperty] private string? whatIfDeltaDisplay;
        [ObservableProperty] private decimal? whatIfCash;
        [ObservableProperty] private string? whatIfCashValueDisplay;

        /// <summary>
        /// Editing the what-if cash amount immediately refreshes the simulated totals.
        /// </summary>
        partial void OnWhatIfCashChanged(decimal? value)
        {
            RecalculateWhatIfTotals();
        }

        /// <summary>
        /// Compares the simulated total with the real one, both rounded to whole dollars. For
        /// example, with real investments of 9,000 and cash of 1,000 the current total is 10,000.
        /// Simulated values of 12,000 plus 1,000 cash give 13,000, so the delta is 3,000, shown as
        /// "(+30.0%)". A negative delta carries its own minus sign. A zero current total shows 0%,
        /// and a null WhatIfCash falls back to TotalCash.
        /// </summary>
        private void RecalculateWhatIfTotals()
        {
            decimal currentTotal = decimal.Round(TotalInvestments + TotalCash, 0);
            decimal effectiveCash = WhatIfCash ?? TotalCash;
            decimal whatIfTotal = decimal.Round(Investments.Sum(i => i.WhatIfValue) + effectiveCash, 0);

            WhatIfPortfolioValue = Tools.DecToUsd(whatIfTotal, withShortApend: false);

            WhatIfDelta = whatIfTotal - currentTotal;
            decimal deltaPercent = currentTotal != 0
                ? decimal.Round(WhatIfDelta / currentTotal * 100, 1)
                : 0;
            string sign = WhatIfDelta > 0 ? "+" : "";
            WhatIfCashValueDisplay = Tools.DecToUsd(effectiveCash, withShortApend: false); 
            WhatIfDeltaDisplay = $"{Tools.DecToUsd(WhatIfDelta, withShortApend: true)} ({sign}{deltaPercent}%)";
        }

        /// <summary>
        /// Attached to each investment in SyncInvestmentList and detached before the list is
        /// rebuilt. Only what-if price and coin-count changes trigger a recalculation.
        /// </summary>
        private void Investment_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InvestmentViewModel.WhatIfPrice) ||
                e.PropertyName == nameof(InvestmentViewModel.WhatIfCoinCount))
            {
                RecalculateWhatIfTotals();
            }
        }

        /// <summary>
        /// One helper per kind of load, so a chart request and an order request never cancel each
        /// other.
        /// </summary>
        private SpamProofAsyncCallHelper spamProofAssetChart;
        private SpamProofAsyncCallHelper spamProofOrderList;
        /// <summary>
        /// Set at the end of each Load and read by RefreshLastPriceUpdate to decide whether prices
        /// are stale.
        /// </summary>
        public DateTime?                 LastPriceUpdateTime;

        [ObservableProperty] private bool isloading = true;
        [ObservableProperty] private bool isInitialising = true;

        /// <summary>
        /// The market list from the last price fetch, null until the first one. Loads with
        /// reloadPrice false reuse it together with the cached bitcoinPrice.
        /// </summary>
        private List<CoinMarketModel>? coinMarketlist;
        private decimal?               bitcoinPrice;

        #endregion

        #region Constructors

        /// <summary>
        /// Builds empty collections and the fixed choice lists. Setting SelectedSnapshotTimeFrames
        /// through its property reads the snapshot table here. Setting
        /// SelectedAssetChartDateTimeFrames does nothing more, because no investment is selected
        /// yet.
        /// </summary>
        public PortfolioViewModel(IDBContextWrapper db,
                                  ICoinGeckoService coinGeckoService,
                                  BTCService        btcService,
                                  MainPopupViewModel mainPopupViewModel)
        {
            this.db               = db;
            this.coinGeckoService = coinGeckoService;
            this.btcService       = btcService;

            MainPopupViewModel = mainPopupViewModel;

            Investments           = [];
            CashItems             = [];
            AssetCategoryAllocation = [];
            AssetStorageAllocation  = [];
            AssetAllocation         = [];

            spamProofAssetChart = new SpamProofAsyncCallHelper();
            spamProofOrderList  = new SpamProofAsyncCallHelper();

            StableCoinAndFiatList = [];
            StableCoinAndFiatList.AddRange(Tools.StableCoinList);
            StableCoinAndFiatList.AddRange(Tools.FiatList);

            SnapshotTimeFrames = new ObservableCollection<string>
            {
                "All", "Year", "Month"
            };
            SelectedSnapshotTimeFrames = SnapshotTimeFrames.FirstOrDefault();

            AssetChartDateTimeFrames = new ObservableCollection<string>
            {
                "1 year", "3 months", "1 week", "1 day"
            };
            SelectedAssetChartDateTimeFrames = AssetChartDateTimeFrames.FirstOrDefault();

            DateFilterPresets = new ObservableCollection<string>
            {
                "All", "4 years", "1 year", "6 months", "3 months", "1 month", "This year", "Custom"
            };
            // Assigned to the backing field, so no reload runs and historyDateFrom stays null,
            // which means all dates.
            selectedDateFilterPreset = "All";

            ActivityLog = [];
        }

        #endregion

        #region Clear

        /// <summary>
        /// Resets the displayed totals, allocations and activity log. Setting SelectedInvestment to
        /// null starts no chart or order load, and the order lists are dropped.
        /// </summary>
        public async Task Clear()
        {
            ActivityLog.Clear();

            PortfolioValue = decimal.Zero;
            PortfolioValueInBTC = decimal.Zero;
            TotalCash = decimal.Zero;
            TotalInvestments = decimal.Zero;
            CashPercent = decimal.Zero;
            InvestmentPercent = decimal.Zero;
            AssetCategoryAllocation.Clear();
            AssetStorageAllocation.Clear();
            AssetAllocation.Clear();

            SelectedInvestment = null;
            PendingOrders = null;
            HistoricOrders = null;
        }

        #endregion

        #region Load

        /// <summary>
        /// Refreshes the whole screen under loadLock. The finally block releases the lock even on
        /// the early return for an empty market list. With reloadPrice false, the cached market
        /// list and bitcoin price are reused, so a filter change rebuilds the rows without a
        /// network call. The order of steps matters: totals must exist before the snapshot is
        /// written, and the snapshot must be written before past performance reads it.
        /// </summary>
        public async Task Load(bool reloadPrice = true)
        {
            await loadLock.WaitAsync();
            try
            {
                var sw = Stopwatch.StartNew();
                BaseMvxViewModel.Log.Debug($"PortfolioViewModel.Load start (reloadPrice={reloadPrice})");
                if (reloadPrice)
                {
                    // Only the CoinGecko ids of tracked assets are requested, so the market list
                    // covers just the assets the user follows.
                    var trackedIds = await db.RunExclusiveAsync(() =>
                        db.Instance.TrackedAssets
                            .Select(t => t.CoingeckoApiId)
                            .ToArray());
                    BaseMvxViewModel.Log.Debug($"PortfolioViewModel.Load: TrackedAssets read ({trackedIds.Length} ids)");

                    coinMarketlist = await coinGeckoService.GetCoinMarkets(
                        vsCurrency: "usd",
                        order: "market_cap_desc",
                        perPage: 250,
                        page: 1,
                        sparkline: false,
                        ids: trackedIds,
                        category: null,
                        priceChange: "24h,7d,30d",
                        cachingTime: TimeSpan.FromSeconds(61));
                    BaseMvxViewModel.Log.Debug($"PortfolioViewModel.Load: GetCoinMarkets done (count={coinMarketlist?.Count ?? -1})");

                    if (coinMarketlist == null || coinMarketlist.Count == 0)
                    {
                        PortfolioEmpty = true;
                        return;
                    }

                    // Bitcoin's price comes from the same market response when present and
                    // positive, saving a second request. Otherwise it is fetched from btcService.
                    var bitcoin = coinMarketlist?.FirstOrDefault(b => b.Id == "bitcoin");
                    if (bitcoin != null && bitcoin.CurrentPrice > 0)
                    {
                        bitcoinPrice = bitcoin.CurrentPrice;
                    } else
                    {
                        bitcoinPrice = await btcService.GetBitcoinPrice();
                    }
                }

                BaseMvxViewModel.Log.Debug("PortfolioViewModel.Load: SyncInvestmentList starting");
                // Runs outside the block below because it opens its own exclusive section and
                // awaits between list insertions.
                await SyncInvestmentList(coinMarketlist);
                BaseMvxViewModel.Log.Debug($"PortfolioViewModel.Load: SyncInvestmentList done ({Investments?.Count ?? -1} investments)");

                List<CashItemViewModel>? cashList = null;

                // Price write-back, the cash list and both order lists are read in one exclusive
                // section, so they all see the same database state.
                await db.RunExclusiveAsync(() =>
                {
                    SyncDbAssetList(coinMarketlist);
                    cashList = GetCashList();

                    allHistoricOrders = db.Instance.HistoricOrders.ToList()
                        .OrderByDescending(o => o.ExecutedTime)
                        .Where(o => o.Context == "Exchange").ToList();

                    allPendingOrders = db.Instance.PendingOrders.ToList().OrderBy(o => o.Price)
                        .Where(o => o.Context == "Exchange").ToList();
                });
                BaseMvxViewModel.Log.Debug("PortfolioViewModel.Load: SyncDbAssetList + orders read done");

                // Set before the category list, which appends TotalCash as its cash entry.
                TotalCash = cashList.Sum(i => i.ValueInUsd);
                // Each allocation builder gets its own copy of the investment list.
                AssetCategoryAllocation = GetPortfolioAllocByCatList(Investments.ToList());
                AssetStorageAllocation = GetPortfolioAllocByStorageList(Investments.ToList());
                AssetAllocation =
                    GetPortfolioAllocByAssetList(Investments.ToList(), cashList);

                // Investments plus cash. For example, 8,000 in coins and 2,000 in stable coins
                // give 10,000.
                PortfolioValue = Investments.Sum(i => i.CurrentValue) + cashList.Sum(i => i.ValueInUsd);

                if (PortfolioValue != 0 && bitcoinPrice != 0)
                {
                    // For example, a value of 50,000 at a bitcoin price of 25,000 gives 2.00 BTC.
                    PortfolioValueInBTC = decimal.Round(PortfolioValue / (decimal)bitcoinPrice, 2);
                }

                TotalInvestments = Investments.Sum(i => i.CurrentValue);

                // Setting the what-if cash fires OnWhatIfCashChanged, which recalculates the
                // simulation against the new totals.
                WhatIfCash = decimal.Round(TotalCash, 2);

                if (TotalCash != 0 && PortfolioValue != 0)
                {
                    CashPercent = decimal.Round(TotalCash / PortfolioValue * 100, 2);
                }

                if (TotalInvestments != 0 && PortfolioValue != 0)
                {
                    InvestmentPercent = decimal.Round(TotalInvestments / PortfolioValue * 100, 2);
                }

                foreach (var investment in Investments)
                {
                    if (PortfolioValue != 0)
                    {
                        // For example, an investment worth 2,500 in a 10,000 portfolio gets 25.0.
                        investment.PercentOfPortfolio =
                            Math.Round(investment.CurrentValue / (PortfolioValue) * 100, 1);
                    } else
                    {
                        investment.PercentOfPortfolio = 0;
                    }
                }

                CashItems = [.. cashList];

                // Notifications are raised again for values the setters may not have flagged as
                // changed, such as lists that were modified in place.
                OnPropertyChanged("PortfolioValue");
                OnPropertyChanged("PortfolioValueInBTC");
                OnPropertyChanged("TotalCash");
                OnPropertyChanged("TotalInvestments");
                OnPropertyChanged("CashPercent");
                OnPropertyChanged("InvestmentPercent");
                OnPropertyChanged("AssetCategoryAllocation");
                OnPropertyChanged("AssetStorageAllocation");
                OnPropertyChanged("AssetAllocation");

                BaseMvxViewModel.Log.Debug("PortfolioViewModel.Load: AddOrUpdateDailySnapshotEntry + AddCoinHistoryEntries starting");
                // The keys are captured before entering the exclusive section, so the lambda does
                // not touch the observable collection while database access is held.
                var investmentKeys = Investments.Select(i => i.DbTrackedAsset.CoingeckoApiId).ToList();

                // This must run after the totals above, because the snapshot stores
                // PortfolioValue, cash and BTC figures and sets Difference, which the
                // past-performance step uses.
                var result = await db.RunExclusiveAsync(() =>
                {
                    AddOrUpdateDailySnapshotEntry(bitcoinPrice);
                    AddCoinHistoryEntries();

                    var recentChanges = new List<SimpleItemViewModel>();

                    foreach (var key in investmentKeys)
                    {
                        // Only the most recent change per asset is shown, and the list is sorted
                        // newest first.
                        var last = db.Instance.GetCoinChangesForCrypto(key).LastOrDefault();
                        if (last is not null)
                        {
                            var sign    = last.AmountChanged > 0 ? "+" : "";
                            var content = $"{last.Date}: {sign}{last.AmountChanged} {last.CoingeckoApiId}";

                            recentChanges.Add(new SimpleItemViewModel
                            {
                                FormatedValue = content,
                                Icon          = last.AmountChanged > 0 ? "ArrowUp" : "ArrowDown",
                                ValueNumeric  = last.AmountChanged,
                                Date          = last.Date
                            });
                        }
                    }

                    return recentChanges.OrderByDescending(r => r.Date).ToList();
                });

                RecentCoinChanges = new ObservableCollection<SimpleItemViewModel>(result);
                BaseMvxViewModel.Log.Debug("PortfolioViewModel.Load: RecentCoinChanges populated");

                IsPortfolioEmpty = Investments.Count == 0 && TotalCash == 0;

                LastPriceUpdateTime = DateTime.Now;
                // Snapshots are read after today's entry was written, so the history and
                // performance figures include the current value.
                var snapshotEntries = await db.RunExclusiveAsync(() => db.Instance.SnapshotEntries.ToList());
                LoadSnapShotHistoryFromList(snapshotEntries);
                CalculatePortfolioProjections();
                RecalculateWhatIfTotals();
                CalculatePastPerformancesFromList(snapshotEntries);

                // True when the summed coin count of all investments is zero, even if cash is
                // held.
                PortfolioEmpty = Investments.Sum(i => i.TotalCoinCount) == 0;

                var allDbOrderSymbols = allHistoricOrders
                       .Select(o => o.Symbol).ToList();
                allDbOrderSymbols.AddRange(allPendingOrders.Select(o => o.Symbol));

                OrderSymbolFilterList = [.. allDbOrderSymbols.Distinct()];

                // Resetting both lists makes the SelectedInvestment setter below rebuild them,
                // even when the per-investment filter is off, so the order panel reflects the
                // freshly read orders.
                PendingOrders = null;
                HistoricOrders = null;

                BaseMvxViewModel.Log.Debug("PortfolioViewModel.Load: tail — assigning SelectedInvestment");
                // The selected investment is taken again from the rebuilt list, or the first one when
                // none was selected or it is gone, and the setter loads its orders and chart. With
                // no investments, the order lists stay null.
                SelectedInvestment = Investments.FirstOrDefault(i => i.DbTrackedAsset.Id == SelectedInvestment?.DbTrackedAsset.Id) ?? Investments.FirstOrDefault();

                // LastPriceUpdateTime was just set, so this shows "recently". Given the small
                // elapsed time, it will not start another load.
                RefreshLastPriceUpdate();
                BaseMvxViewModel.Log.Info($"PortfolioViewModel.Load done (markets={coinMarketlist?.Count ?? 0}, investments={Investments?.Count ?? 0}, {sw.ElapsedMilliseconds}ms, reloadPrice={reloadPrice})");
            }
            finally
            {
                loadLock.Release();
            }
        }

        /// <summary>
        /// Runs inside an exclusive section. It copies the current price and logo from the market
        /// list onto every blockchain, exchange and user-added asset whose CoinGecko id appears
        /// there. A listed asset without a price gets 0, and assets not in the list keep their
        /// stored values. All changes are saved in a single SaveChanges.
        /// </summary>
        private void SyncDbAssetList(List<CoinMarketModel> coinMarketlist)
        {
            var assets = new List<DbAsset>();
            assets.AddRange(db.Instance.BlockchainAssets);
            assets.AddRange(db.Instance.ExchangeAssets);
            assets.AddRange(db.Instance.UserAddedAssets);

            foreach (var asset in assets)
            {
                if (asset.CoingeckoApiId != null)
                {
                    var model = coinMarketlist.FirstOrDefault(c => c.Id == asset.CoingeckoApiId);
                    if (model != null)
                    {
                        if (model.CurrentPrice.HasValue)
                            asset.Price = model.CurrentPrice.Value;
                        else
                            asset.Price = 0;
                        asset.Logo = model.Image.ToString();
                    }
                }
            }

            db.Instance.SaveChanges();
        }

        /// <summary>
        /// Appends a history row only when an asset's coin count differs from its latest recorded
        /// amount, or when it has no history yet. For example, a last entry of 1.5 and a current
        /// 2.0 adds a row, while 2.0 against 2.0 adds none.
        /// </summary>
        private void AddCoinHistoryEntries()
        {
            foreach (var asset in Investments)
            {
                var lastEntry = db.Instance.CoinHistoryEntries
                    .Where(ch => ch.CoingeckoApiId == asset.DbTrackedAsset.CoingeckoApiId)
                    .OrderByDescending(ch => ch.RecordDate).FirstOrDefault();

                if (lastEntry == null ||
                    lastEntry.Amount != asset.TotalCoinCount)
                {
                    var newEntry = new DbCoinHistoryEntry
                    {
                        CoingeckoApiId = asset.DbTrackedAsset.CoingeckoApiId,
                        Amount = asset.TotalCoinCount,
                        ValueInUSD = asset.CurrentValue,
                        RecordDate = DateTime.Now
                    };

                    db.Instance.CoinHistoryEntries.Add(newEntry);
                }
            }

            db.Instance.SaveChanges();
        }

        /// <summary>
        /// Builds the new investment rows inside one exclusive section from a batch snapshot of
        /// assets, orders and targets. It then swaps them into the bound collection outside that
        /// section. The start date is copied first so one consistent filter applies to every
        /// investment.
        /// </summary>
        private async Task SyncInvestmentList(List<CoinMarketModel> coinMarketlist)
        {
            var dateFrom = historyDateFrom;

            List<InvestmentViewModel> newInvestments =
                await db.RunExclusiveAsync(() =>
                {
                    // Batch-load all orders once to avoid per-investment DB queries
                    var snapshot = new PortfolioLoadSnapshot
                    {
                        BlockchainAssets = db.Instance.BlockchainAssets.ToList(),
                        ExchangeAssets   = db.Instance.ExchangeAssets.ToList(),
                        UserAddedAssets  = db.Instance.UserAddedAssets.ToList(),
                        HistoricOrders   = db.Instance.HistoricOrders.ToList(),
                        PendingOrders    = db.Instance.PendingOrders.ToList(),
                        AssetTargets     = db.Instance.AssetTargets.ToList()
                    };

                    var trackedAssets = db.Instance.TrackedAssets.ToList();
                    var result = new List<InvestmentViewModel>();

                    foreach (var trackedAsset in trackedAssets)
                    {
                        // Tracked assets without an id or short name cannot be matched to prices,
                        // so they are skipped.
                        if (string.IsNullOrEmpty(trackedAsset.CoingeckoApiId) ||
                            string.IsNullOrEmpty(trackedAsset.ShortName))
                            continue;

                        // Stable coins and fiat are shown as cash by GetCashList instead. The one
                        // id excluded here is treated as an investment.
                        if (StableCoinAndFiatList.Contains(trackedAsset.ShortName.ToLower())
                            && trackedAsset.CoingeckoApiId != "dai-on-pulsechain")
                            continue;

                        // The market model may be null when the asset is missing from the fetched
                        // list. It is passed to the constructor as is.
                        var marketModel =
                            coinMarketlist.FirstOrDefault(c => c.Id == trackedAsset.CoingeckoApiId);

                        var investmentVM =
                            new InvestmentViewModel(trackedAsset, marketModel, db, coinGeckoService, snapshot, dateFrom);

                        result.Add(investmentVM);
                    }

                    // Sorts by descending current value. The comparer never returns 0, so equal
                    // values keep no defined order.
                    result.Sort((a, b) => a.CurrentValue <= b.CurrentValue ? 1 : -1);
                    return result;
                });

            // Old rows are unsubscribed before the list is cleared, so discarded view models no
            // longer trigger what-if recalculation.
            foreach (var item in Investments)
            {
                item.PropertyChanged -= Investment_PropertyChanged;
            }

            Investments.Clear();
            foreach (var item in newInvestments)
            {
                item.PropertyChanged += Investment_PropertyChanged;
                Investments.Add(item);
                // A 50 ms pause between insertions spreads the additions over time. For example,
                // 20 investments take about one second to appear.
                await Task.Delay(50);
            }
        }

        /// <summary>
        /// Keeps one snapshot per calendar day, matched by day of year and year. When today's entry
        /// exists, Difference is the change since that entry was last written. For example, a
        /// stored 10,000 and a current 10,500 give 500, and DifferencePercent is 500 / 10,500 × 100
        /// = 4.76, relative to the new value. The entry is then overwritten with the current
        /// figures. A new day's entry sets no Difference.
        /// </summary>
        private void AddOrUpdateDailySnapshotEntry(decimal? bitcoinPrice)
        {
            var lastEntry =
                db.Instance.SnapshotEntries.Where(e =>
                    e.Date.DayOfYear == DateTime.Today.DayOfYear &&
                    e.Date.Year == DateTime.Today.Year)
                    .FirstOrDefault();

            if (lastEntry != null)
            {
                lastEntry.Date = DateTime.Now;
                Difference = PortfolioValue - lastEntry.PortfolioValue;
                if (Difference != 0 && PortfolioValue != 0)
                {
                    DifferencePercent = decimal.Round(Difference / (PortfolioValue) * 100, 2);
                }

                lastEntry.PortfolioValue = PortfolioValue;

                if (TotalCash != 0 && PortfolioValue != 0)
                {
                    lastEntry.CashPercent = CashPercent;
                }

                if (PortfolioValue != 0 && bitcoinPrice != 0)
                {
                    lastEntry.PortfolioValueInBTC = PortfolioValueInBTC;
                }

                lastEntry.TotalCash = TotalCash;
            } else
            {
                var newEntry = new DbSnapshotEntry
                {
                    Date = DateTime.Now,
                    PortfolioValue = decimal.Round(PortfolioValue, 2),
                    TotalCash = TotalCash
                };

                if (TotalCash != 0 && PortfolioValue != 0)
                {
                    newEntry.CashPercent = decimal.Round(TotalCash / (PortfolioValue) * 100, 2);
                }

                if (PortfolioValue != 0 && bitcoinPrice != 0)
                {
                    newEntry.PortfolioValueInBTC = PortfolioValueInBTC;
                }

                db.Instance.SnapshotEntries.Add(newEntry);
            }

            db.Instance.SaveChanges();
        }

        /// <summary>
        /// Collects stable-coin and fiat holdings from the three asset tables. Blockchain and
        /// user-added holdings count one US dollar per coin, because their coin count is passed as
        /// the value too. Exchange holdings use their stored USD value, and their location label is
        /// the exchange name plus the first character of the context.
        /// </summary>
        private List<CashItemViewModel> GetCashList()
        {
            var cashInvestments = new List<CashItemViewModel>();

            foreach (var dbBlockchainAsset in db.Instance.BlockchainAssets
                         .Where(i => !string.IsNullOrEmpty(i.CoingeckoApiId))
                         .ToList())
            {
                // Only blockchain assets with a CoinGecko id are considered, and the same single
                // id that SyncInvestmentList keeps as an investment is left out here.
                if (StableCoinAndFiatList.Contains(dbBlockchainAsset.ShortName?.ToLowerInvariant())
                    && dbBlockchainAsset.CoingeckoApiId != "dai-on-pulsechain")
                {
                    cashInvestments.Add(new CashItemViewModel(dbBlockchainAsset.ShortName,
                        "Blockchain",
                        dbBlockchainAsset.Storage,
                        dbBlockchainAsset.CoinCount,
                        dbBlockchainAsset.CoinCount
                        ));
                }
            }

            foreach (var dbUserAddedAsset in db.Instance.UserAddedAssets.ToList())
            {
                if (StableCoinAndFiatList.Contains(dbUserAddedAsset.ShortName?.ToLowerInvariant()))
                {
                    cashInvestments.Add(new CashItemViewModel(dbUserAddedAsset.ShortName,
                        "UserAdded",
                        dbUserAddedAsset.Storage + " " + dbUserAddedAsset.Comment,
                        dbUserAddedAsset.CoinCount,
                        dbUserAddedAsset.CoinCount
                        ));
                }
            }

            foreach (var dbExchangeAsset in db.Instance.ExchangeAssets.ToList())
            {
                if (StableCoinAndFiatList.Contains(dbExchangeAsset.ShortName?.ToLowerInvariant()))
                {
                    cashInvestments.Add(new CashItemViewModel(dbExchangeAsset.ShortName, "Exchange",
                        dbExchangeAsset.Exchange + " " + dbExchangeAsset.Context.Substring(0, 1),
                        dbExchangeAsset.CoinCount,
                        dbExchangeAsset.CurrentUSDValue
                    ));
                }
            }

            return cashInvestments;
        }

        /// <summary>
        /// Produces one entry per distinct category, in order of first appearance, summing the
        /// current values of all investments in that category. For example, two "DeFi" coins worth
        /// 300 and 700 yield one "DeFi" entry of 1,000. Cash is appended last using TotalCash,
        /// which Load sets before calling this.
        /// </summary>
        private List<SimpleItemViewModel> GetPortfolioAllocByCatList(
               List<InvestmentViewModel> investmentlist)
        {
            var portfolioAllocByCat = new List<SimpleItemViewModel>();

            foreach (var invest in investmentlist)
            {
                if (portfolioAllocByCat.Where(c => c.Name == invest.DbTrackedAsset.Category).FirstOrDefault()
                        == null)
                {
                    var sum = investmentlist.Where(i => i.DbTrackedAsset.Category == invest.DbTrackedAsset.Category).Sum(i => i.CurrentValue);

                    var model = new SimpleItemViewModel(invest.DbTrackedAsset.Category, sum, "$ " + sum.ToString());
                    portfolioAllocByCat.Add(model);
                }
            }

            portfolioAllocByCat.Add(new SimpleItemViewModel("Fiat and Stable", TotalCash, "$ " + TotalCash.ToString()));

            return portfolioAllocByCat;
        }

        /// <summary>
        /// Sums each investment's exchange, blockchain and other holding values into at most three
        /// entries, adding an entry only when its sum is positive. Cash does not appear in this
        /// breakdown.
        /// </summary>
        private List<SimpleItemViewModel> GetPortfolioAllocByStorageList(
            List<InvestmentViewModel> investmentlist)
        {
            var portfolioAllocByStorage = new List<SimpleItemViewModel>();

            var exchangeIncomngs = investmentlist.Sum(i => i.CoinCountEchangeValue);
            var blockchainIncomngs = investmentlist.Sum(i => i.CoinCountBlockchainValue);
            var otherIncomings = investmentlist.Sum(i => i.CoinCountOtherValue);

            if (exchangeIncomngs > 0)
            {
                portfolioAllocByStorage.Add(new SimpleItemViewModel("Exchange", exchangeIncomngs, "$" + exchangeIncomngs.ToString(), null, "Exchange"));
            }

            if (blockchainIncomngs > 0)
            {
                portfolioAllocByStorage.Add(new SimpleItemViewModel("Blockchain", blockchainIncomngs, "$" + blockchainIncomngs.ToString(), null, "Blockchain"));
            }

            if (otherIncomings > 0)
            {
                portfolioAllocByStorage.Add(new SimpleItemViewModel("Other", otherIncomings, "$" + otherIncomings.ToString(), null, "UserAdded"));
            }

            return portfolioAllocByStorage;
        }

        /// <summary>
        /// Lists each investment holding at least 2% of the total, including cash, and lumps
        /// smaller ones into a single "Other" entry. For example, with a total of 10,000, a coin
        /// worth 150 (1.5%) goes to "Other", while one worth 3,000 (30%) gets its own entry.
        /// Investments with zero value are skipped and keep their previous PercentOfTotalinUSD.
        /// </summary>
        private List<SimpleItemViewModel> GetPortfolioAllocByAssetList(
            List<InvestmentViewModel> investmentlist,
            List<CashItemViewModel> cashlist)
        {
            var porfolioAllocateByAssetList = new List<SimpleItemViewModel>();
            decimal dust = 0;
            decimal dustPercent = 0;
            decimal cashTotalPercent = 0;

            var totalValueInUSD = investmentlist.Sum(i => i.CurrentValue) + cashlist.Sum(i => i.ValueInUsd);

            var cashValue = cashlist.Sum(i => i.ValueInUsd);
            foreach (var investment in investmentlist)
            {
                if (investment.CurrentValue != 0 && totalValueInUSD != 0)
                {
                    var percent = investment.CurrentValue / totalValueInUSD * 100;
                    investment.PercentOfTotalinUSD = percent;

                    if (percent < 2)
                    {
                        dust = dust + investment.CurrentValue;
                        // Recomputed from the running sum, so after the loop it is the share of
                        // all small holdings together.
                        dustPercent = dust / totalValueInUSD * 100;
                    } else
                    {
                        // add item if value is above minimum
                        porfolioAllocateByAssetList.Add(
                            new SimpleItemViewModel(investment.ShortName, investment.CurrentValue,
                                $"${investment.CurrentValue.ToString("N0")} {investment.PercentOfTotalinUSD.ToString("N2")}% ",
                                type: "Coin"));
                    }
                }
            }

            if (dust > 0)
            {
                //add dust value item
                porfolioAllocateByAssetList.Add(new SimpleItemViewModel("Other", dust,
                    $"${dust.ToString("N0")} {dustPercent.ToString("N2")}% ", type: "DustCoin"));
            }

            if (cashValue > 0)
            {
                //add cash value item
                cashTotalPercent = cashValue / totalValueInUSD * 100;
                porfolioAllocateByAssetList.Add(new SimpleItemViewModel("Fiat & stable coins", cashValue,
                    $"${cashValue.ToString("N0")} {cashTotalPercent.ToString("N2")}% ", type: "Fiat"));
            }

            return porfolioAllocateByAssetList;
        }

        #endregion

        #region Portfolio Projection

        /// <summary>
        /// A synchronous variant that reads every snapshot itself, for callers outside Load.
        /// </summary>
        public void CalculatePastPerformances()
        {
            CalculatePastPerformancesFromList(db.RunExclusive(() => db.Instance.SnapshotEntries.ToList()));
        }

        /// <summary>
        /// Rebuilds the performance list from the latest snapshot, measured against fixed reference
        /// days. The "since last update" row uses the Difference set while writing today's
        /// snapshot. Other rows compare the latest snapshot with yesterday's, this Monday's and the
        /// first of this month's entry, each as a percentage of the older value rounded to one
        /// place. Rows with a zero percentage or a missing reference entry are left out.
        /// </summary>
        public void CalculatePastPerformancesFromList(
            List<DbSnapshotEntry> snapshotEntries)
        {
            PastPerformances = new ObservableCollection<SimpleItemViewModel>();

            var lastSnapshot = snapshotEntries.OrderBy(s => s.Date).LastOrDefault();

            // Last price update
            if (DifferencePercent != 0)
            {
                PastPerformances.Add(new SimpleItemViewModel("Since last update", DifferencePercent,
                        Tools.DecToUsd(Tools.RoundPrice(Difference), true), "Since last update",
                        DifferencePercent > 0 ? "ArrowUp" : "ArrowDown"));
            }

            // Yesterday

            var lastSnapshotYesterday = snapshotEntries.Where(e =>
                e.Date.Date == DateTime.Today.Subtract(new TimeSpan(1, 0, 0, 0)))
                .FirstOrDefault();


            if (lastSnapshotYesterday != null)
            {
                // lastSnapshot is the entry with the latest date. A yesterday entry here means the
                // list is not empty.
                var difference = lastSnapshot.PortfolioValue - lastSnapshotYesterday.PortfolioValue;
                var yesterdayDifferencePercent = lastSnapshot.PortfolioValue != 0 && lastSnapshotYesterday.PortfolioValue != 0 ? decimal.Round(difference / (lastSnapshotYesterday.PortfolioValue) * 100, 1) : 0;
                if (yesterdayDifferencePercent != 0)
                {
                    PastPerformances.Add(
                        new SimpleItemViewModel("Since yesterday", yesterdayDifferencePercent,
                            Tools.DecToUsd(Tools.RoundPrice(difference), true), "Since yesterday",
                            yesterdayDifferencePercent > 0 ? "ArrowUp" : "ArrowDown"));
                }
            }

            // Current week

            var lastSnapshotWeek = snapshotEntries.Where(e =>
            e.Date.Date == DateTime.Today.Subtract(new TimeSpan(((int)DateTime.Today.DayOfWeek + 6) % 7, 0, 0, 0)))
                .FirstOrDefault();

            if (lastSnapshotWeek != null)
            {
                var difference = lastSnapshot.PortfolioValue - lastSnapshotWeek.PortfolioValue;
                var currentWeekDifferencePercent = lastSnapshot.PortfolioValue != 0 && lastSnapshotWeek.PortfolioValue != 0 ? decimal.Round(Tools.RoundPrice(difference) / (lastSnapshotWeek.PortfolioValue) * 100, 1) : 0;
                if (currentWeekDifferencePercent != 0)
                {
                    PastPerformances.Add(
                        new SimpleItemViewModel("Current week", currentWeekDifferencePercent,
                            Tools.DecToUsd(Tools.RoundPrice(difference), true), "This week",
                            currentWeekDifferencePercent > 0 ? "ArrowUp" : "ArrowDown"));
                }
            }

            // Current month

            var lastSnapshotMonth = snapshotEntries.Where(e =>
                e.Date.DayOfYear ==
                DateTime.Today.Subtract(new TimeSpan(DateTime.Today.Day - 1, 0, 0, 0))
                             .DayOfYear
                && e.Date.Year == DateTime.Today.Year)
                .FirstOrDefault();

            if (lastSnapshotMonth != null)
            {
                var difference = lastSnapshot.PortfolioValue - lastSnapshotMonth.PortfolioValue;
                var currentMonthDifferencePercent = lastSnapshot.PortfolioValue != 0 && lastSnapshotMonth.PortfolioValue != 0 ? decimal.Round(Tools.RoundPrice(difference) / (lastSnapshotMonth.PortfolioValue) * 100, 1) : 0;
                if (currentMonthDifferencePercent != 0)
                {
                    PastPerformances.Add(new SimpleItemViewModel("Current month",
                        currentMonthDifferencePercent, Tools.DecToUsd(Tools.RoundPrice(difference), true),
                        "This month", currentMonthDifferencePercent > 0 ? "ArrowUp" : "ArrowDown"
                    ));
                }
            }

        }

        /// <summary>
        /// Sums what every investment would be worth if all its targets, or its first target, were
        /// reached, formatted as dollars with two decimals.
        /// </summary>
        public void CalculatePortfolioProjections()
        {
            AllTargetReached = "$"
                + Investments.Sum(i => i.AllTargetsReachedValue).ToString("N2");
            AllFirstTargetReached = "$"
                 + Investments.Sum(i => i.FirstTargetReachedValue).ToString("N2");
        }

        #endregion

        #region SnapShot

        /// <summary>
        /// Reads all snapshots synchronously under exclusive access. It is used by the timeframe
        /// setter, which runs outside Load.
        /// </summary>
        private void LoadSnapShotHistory()
        {
            var all = db.RunExclusive(() => db.Instance.SnapshotEntries.ToList());
            LoadSnapShotHistoryFromList(all);
        }

        /// <summary>
        /// "Year" keeps entries from January 1 up to now and "Month" from the first of this month.
        /// Any other value, including "All", keeps everything. The chart is shown only with at
        /// least three points.
        /// </summary>
        private void LoadSnapShotHistoryFromList(List<DbSnapshotEntry> snapShotList)
        {
            if (SelectedSnapshotTimeFrames == "Year")
            {
                snapShotList = snapShotList.Where(t => t.Date >= new DateTime(DateTime.Now.Year, 1, 1) && t.Date <= DateTime.Now).ToList();
            }

            if (SelectedSnapshotTimeFrames == "Month")
            {
                snapShotList = snapShotList.Where(t =>
                    t.Date >= new DateTime(DateTime.Now.Year, DateTime.Now.Month, 1) &&
                    t.Date <= DateTime.Now).ToList();
            }

            SnapShotHistory = new List<DbSnapshotEntry>(snapShotList);

            DisplaySnapshotHistory = SnapShotHistory.Count > 2;
        }

        #endregion

        [RelayCommand]
        private async Task FlipHistoricOrderDirection()
        {
            if (SelectedDbHistoricOrder == null) return;

            await db.RunExclusiveAsync(() =>
            {
                var dbOrder = db.Instance.HistoricOrders.FirstOrDefault(
                    o => o.Id == SelectedDbHistoricOrder.Id);
                if (dbOrder != null)
                {
                    dbOrder.Direction = dbOrder.Direction == "Buy" ? "Sell" : "Buy";
                    dbOrder.UsdChange = -dbOrder.UsdChange;
                    dbOrder.IsUserAdded = true;
                    db.Instance.SaveChanges();
                }
            });

            // Refresh investment value history and order panel to reflect the change
            await Load(reloadPrice: false);
        }

        /// <summary>
        /// Start dates are relative to the current moment, except "This year", which is midnight on
        /// January 1. "All", and any value not listed, give null and so no date filter.
        /// </summary>
        private DateTime? ComputeDateFromPreset(string preset) => preset switch
        {
            "4 years"   => DateTime.Now.AddYears(-4),
            "1 year"    => DateTime.Now.AddYears(-1),
            "6 months"  => DateTime.Now.AddMonths(-6),
            "3 months"  => DateTime.Now.AddMonths(-3),
            "1 month"   => DateTime.Now.AddMonths(-1),
            "This year" => new DateTime(DateTime.Now.Year, 1, 1),
            _           => null // null means All
        };

        #region Timer Functions

        /// <summary>
        /// Updates the "prices updated" text, using a readable duration once at least a minute has
        /// passed. When more than App.MinSecBetweenRefreshPrices seconds have passed, it starts a
        /// full reload with prices. That Load is not awaited, and loadLock makes it wait for any
        /// load already running.
        /// </summary>
        internal void RefreshLastPriceUpdate()
        {
            if (LastPriceUpdateTime.HasValue)
            {
                var timePassed = DateTime.Now - LastPriceUpdateTime.Value;

                LastPriceUpdate = timePassed.TotalMinutes >= 1
                    ? $"Prices updated {Tools.ToReadableString(timePassed)} ago"
                    : "Prices updated recently";

                if (timePassed > TimeSpan.FromSeconds(App.MinSecBetweenRefreshPrices))
                {
                    Load(true);
                }
            }
        }

        #endregion
    }
}
