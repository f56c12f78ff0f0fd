/*
 * Builds the Bitfinex margin-trading screen. ReLoad finds the stored Bitfinex connection, has the
 * exchanges service load assets and margin stats, then calls Load. Load turns the service's cached
 * positions and margin orders, plus the margin assets in the database, into totals, display
 * strings, colours and collections. LoadCollateralHealth derives margin usage, crash tolerance,
 * leverage and funding figures, and it fills the baseline fields that RecomputeSimulation reads
 * whenever the global or a per-asset move changes. Last, a snapshot is stored at most every 30
 * minutes, and the latest 500 snapshots are read back for history.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using System.Collections.ObjectModel;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class MarginTradingViewModel : BaseMvxViewModel
    {
        /// <summary>
        /// Load and SaveAndLoadSnapshots run their queries through RunExclusiveAsync; the
        /// connection lookup in ReLoad queries db.Instance directly.
        /// </summary>
        readonly IDBContextWrapper db;
        readonly IExchangesService exchangesService;

        /// <summary>
        /// Positions are taken from exchangesService.BitfinexMarginPositions; LinkTakeProfitOrders
        /// sets their TakeProfitPrice before they are published here.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<DbMarginPosition> marginPositions;

        [ObservableProperty]
        private ObservableCollection<DbExchangeAsset> collaterals;

        [ObservableProperty]
        private ObservableCollection<DbPendingOrder> marginOrders;

        [ObservableProperty]
        private string equityText;

        [ObservableProperty]
        private decimal unrealizedTotal;

        [ObservableProperty]
        private string unrealizedText;

        /// <summary>
        /// Equity as a percentage of absolute position value; it drives MarginHealthColor (below
        /// 100 red, below 120 orange, else green).
        /// </summary>
        [ObservableProperty]
        private decimal netEquityMargin;

        [ObservableProperty]
        private string netEquityMarginText;

        [ObservableProperty]
        private string marginHealthColor;

        [ObservableProperty]
        private string totalPositionValueText;

        [ObservableProperty]
        private string positionSummaryText;

        [ObservableProperty]
        private decimal totalFundingCost;

        [ObservableProperty]
        private string totalFundingCostText;

        [ObservableProperty]
        private string totalCollateralText;

        [ObservableProperty]
        private string collateralWarning;

        [ObservableProperty]
        private ObservableCollection<CollateralShareViewModel> collateralBreakdown;

        [ObservableProperty]
        private string crashToleranceText;

        [ObservableProperty]
        private string crashToleranceDetail;

        [ObservableProperty]
        private string crashToleranceColor;

        [ObservableProperty]
        private string requiredEquityText;

        /// <summary>
        /// Clamped to 100 for display bars, while MarginUsageText shows the unclamped percentage.
        /// </summary>
        [ObservableProperty]
        private decimal marginUsage;

        [ObservableProperty]
        private string marginUsageText;

        [ObservableProperty]
        private string marginUsageColor;

        [ObservableProperty]
        private string effectiveLeverageText;

        [ObservableProperty]
        private string exposureText;

        [ObservableProperty]
        private string fundingPerDayText;

        [ObservableProperty]
        private string fundingProjectedText;

        /// <summary>
        /// Global what-if move in percent; OnSimulatedMoveChanged copies it into every per-asset
        /// move.
        /// </summary>
        [ObservableProperty]
        private decimal simulatedMove;

        [ObservableProperty]
        private ObservableCollection<SimAssetMoveViewModel> simAssetMoves;

        [ObservableProperty]
        private string simEquityText;

        [ObservableProperty]
        private string simPnlText;

        [ObservableProperty]
        private string simUsageText;

        [ObservableProperty]
        private string simUsageColor;

        [ObservableProperty]
        private ObservableCollection<SimpleItemViewModel> accountStats;

        [ObservableProperty]
        private ObservableCollection<ClosedMarginPosition> closedPositions;

        [ObservableProperty]
        private string realizedPnlText;

        [ObservableProperty]
        private List<DbMarginSnapshot> snapshots;

        // Baselines for the what-if crash-tolerance simulator
        decimal simStableCollateral;
        /// <summary>
        /// simRequired0 is also read by SaveAndLoadSnapshots as the snapshot's RequiredEquity, so
        /// LoadCollateralHealth must run before it.
        /// </summary>
        decimal simPnl0;
        decimal simFunding0;
        decimal simRequired0;

        public AsyncRelayCommand ReloadCommand { get; protected set; }

        public MarginTradingViewModel(IDBContextWrapper db, IExchangesService exchangesService)
        {
            this.db = db;
            this.exchangesService = exchangesService;

            // The command wraps ReLoad, so the spinner, error message and exception handling stay
            // in one place.
            ReloadCommand = new AsyncRelayCommand(() => ReLoad());
        }

        public override void OnNavigated()
        {
            // Not awaited; ReLoad catches its own exceptions and resets IsLoading in finally.
            ReLoad();
        }

        public async Task ReLoad()
        {
            IsLoading = true;

            try
            {
                var connection = db.Instance.ExchangeConnections.Where(c => c.Name == "Bitfinex").FirstOrDefault();

                if (connection != null)
                {
                    // An error here returns early with the previous figures left in place; the
                    // finally block still clears IsLoading.
                    var error = await exchangesService.LoadBitfinexAssets(connection.Key, connection.Secret);
                    if (error != null)
                    {
                        ErrorMessage = $"Cannot load Bitfinex exchange. Error message: {error.Message} Code: {error.Code} ";
                        return;
                    }

                    // Symbols are read from the service after the asset load so the stats call
                    // asks for the currently open positions.
                    var symbols = exchangesService.BitfinexMarginPositions.Select(p => p.Symbol).ToList();
                    BitfinexMarginStats stats = await exchangesService.LoadBitfinexMarginStats(connection.Key, connection.Secret, symbols);

                    await Load(stats);
                    // Cleared only after a full successful load, so a failure on any earlier step
                    // keeps its message.
                    ErrorMessage = string.Empty;
                }
                else ErrorMessage = "Bitfinex API Key not found, please add one in the wallet tab.";
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error in MarginTradingViewModel.ReLoad {ex.Message}");
                ErrorMessage = $"Cannot load the margin data. Error message: {ex.Message}";
            }
            finally
            {
                IsLoading = false;
            }
        }

        internal async Task Load(BitfinexMarginStats stats = null)
        {
            var positions = exchangesService.BitfinexMarginPositions.ToList();

            // Active margin orders
            var orders = exchangesService.PendingOrders
                .Where(o => o.Exchange == "Bitfinex" && o.Context == "Margin")
                .OrderBy(o => o.Symbol)
                .ThenBy(o => o.Price)
                .ToList();

            // Mutates the position objects before they are wrapped in the observable collection,
            // so bound views see the take-profit prices on first display.
            LinkTakeProfitOrders(positions, orders);

            MarginPositions = new ObservableCollection<DbMarginPosition>(positions);
            MarginOrders = new ObservableCollection<DbPendingOrder>(orders);

            // Collateral = every margin asset held on the exchange, valued in USD
            var colaterals = await db.RunExclusiveAsync(()
                => db.Instance.ExchangeAssets
                    .Where(ass => ass.Context == "Margin" && ass.Exchange == "Bitfinex")
                    .ToList());

            Collaterals = new ObservableCollection<DbExchangeAsset>(colaterals);

            // Summed over every margin asset, stablecoins and crypto alike; LoadCollateralHealth
            // later splits these two parts apart.
            decimal totalCollateralValue = Collaterals.Sum(c => c.CurrentUSDValue);

            TotalCollateralText = Tools.DecToUsd(totalCollateralValue);
            CollateralWarning = BuildCollateralWarning(colaterals, totalCollateralValue);
            CollateralBreakdown = BuildCollateralBreakdown(colaterals, totalCollateralValue);

            // Absolute values, so that shorts add to the position value rather than offsetting longs.
            decimal totalPositionValue = MarginPositions.Sum(m => Math.Abs(m.Quantity * m.BasePrice));

            TotalPositionValueText = Tools.DecToUsd(totalPositionValue);
            PositionSummaryText = $"{MarginPositions.Count} open · {orders.Count} active order{(orders.Count == 1 ? "" : "s")}";

            // Example: collateral 5000, P/L -200, funding -50, absolute position value 10000 gives
            // equity 4750 and a net equity margin of 47.5%, shown in IndianRed.
            decimal totalPnl = MarginPositions.Sum(m => m.ProfitLossInUsd);
            TotalFundingCost = MarginPositions.Sum(m => m.MarginFundingInUsd);
            TotalFundingCostText = Tools.DecToUsd(TotalFundingCost, true);
            UnrealizedTotal = totalPnl + TotalFundingCost;
            UnrealizedText = $"{Tools.DecToUsd(UnrealizedTotal, true)} unrealized P/L + funding";

            // Net equity margin ratio = equity / position value (the key balance / liquidation indicator)
            if (totalPositionValue != 0)
            {
                // Guarded above because with no open position the ratio would divide by zero; "—"
                // is shown instead.
                NetEquityMargin = (totalCollateralValue + totalPnl + TotalFundingCost) / totalPositionValue * 100;
                NetEquityMarginText = $"{NetEquityMargin:0.0}%";
            }
            else
            {
                NetEquityMargin = 0;
                NetEquityMarginText = "—";
            }

            MarginHealthColor = NetEquityMargin < 100 ? "IndianRed" : (NetEquityMargin < 120 ? "Orange" : "MediumSeaGreen");

            decimal equity = totalCollateralValue + totalPnl + TotalFundingCost;
            EquityText = Tools.DecToUsd(equity);

            // A fresh stats object is passed when none was loaded, so the health code never
            // dereferences null; account stats and closed positions are only refreshed when real
            // stats exist.
            LoadCollateralHealth(positions, colaterals, stats ?? new BitfinexMarginStats(), equity, totalPnl,
                totalCollateralValue);

            if (stats != null)
            {
                LoadAccountStats(stats);
                LoadClosedPositions(stats);
            }

            await SaveAndLoadSnapshots(equity, totalPnl, totalPositionValue, totalCollateralValue);
        }

        // ---------------------------------------------------------------
        // Collateral health: crash tolerance, usage, leverage, what-if
        // ---------------------------------------------------------------

        void LoadCollateralHealth(List<DbMarginPosition> positions, List<DbExchangeAsset> colaterals,
            BitfinexMarginStats stats, decimal equity, decimal totalPnl, decimal totalCollateralValue)
        {
            // Collateral that Tools.IsUSDBasedSymbol accepts is kept fixed in the crash and
            // what-if math; the rest is treated as crypto that moves with the market.
            decimal stableCollateral = colaterals
                .Where(c => Tools.IsUSDBasedSymbol(c.ShortName))
                .Sum(c => c.CurrentUSDValue);

            decimal cryptoCollateral = totalCollateralValue - stableCollateral;

            // Signed, unlike totalPositionValue in Load: shorts have negative quantity and reduce
            // this value, so longs and shorts net out. The current price is used, with the base
            // price as fallback when the current price is zero.
            decimal positionValue = positions.Sum(p => (p.CurrentPrice != 0 ? p.CurrentPrice : p.BasePrice) * p.Quantity);

            // Bitfinex own maintenance requirement (account level), fallback: sum of trading pairs
            decimal required = stats.MarginRequired > 0
                ? stats.MarginRequired
                : positions.Sum(p => p.MaintenanceRequirementUsd);

            RequiredEquityText = Tools.DecToUsd(required);

            // With equity at or below zero the usage is pinned at 100. Example: required 2000,
            // equity 10000 gives 20%, shown green.
            MarginUsage = equity > 0 ? Math.Min(required / equity * 100, 100) : 100;
            MarginUsageText = $"{(equity > 0 ? required / equity * 100 : 100):0.0}% of equity used (margin call at 100%)";
            MarginUsageColor = MarginUsage < 50 ? "MediumSeaGreen" : (MarginUsage < 80 ? "Orange" : "IndianRed");

            // Crash tolerance: uniform market drop
            // equity - d * (positionValue + cryptoCollateral) = required * (1 - d)
            decimal denominator = cryptoCollateral + positionValue - required;

            // Cases are checked in order: no positions, no requirement, already at margin call,
            // then a denominator that is non-positive or a drop of 100% or more, which means a
            // margin call is never reached.
            if (positions.Count == 0)
            {
                CrashToleranceText = "—";
                CrashToleranceDetail = "no open margin position";
                CrashToleranceColor = "Gray";
            }
            else if (required <= 0)
            {
                CrashToleranceText = "—";
                CrashToleranceDetail = "maintenance requirement unavailable";
                CrashToleranceColor = "Gray";
            }
            else if (equity <= required)
            {
                CrashToleranceText = "0%";
                CrashToleranceDetail = "equity is already at the margin call level";
                CrashToleranceColor = "IndianRed";
            }
            else if (denominator <= 0 || (equity - required) / denominator >= 1m)
            {
                CrashToleranceText = "No margin call";
                CrashToleranceDetail = "safe even if the market goes to zero";
                CrashToleranceColor = "MediumSeaGreen";
            }
            else
            {
                // Example: equity 10000, required 2000, positionValue 20000, cryptoCollateral 5000
                // gives denominator 23000 and a drop of 8000/23000 ≈ 34.8%, shown as "-35%" in
                // Orange.
                decimal drop = (equity - required) / denominator * 100;

                CrashToleranceText = $"-{drop:0}%";
                CrashToleranceDetail = "uniform market drop before margin call (BTC collateral included)";
                CrashToleranceColor = drop < 20 ? "IndianRed" : (drop < 40 ? "Orange" : "MediumSeaGreen");
            }

            // Effective leverage: correlated exposure (crypto pairs + crypto collateral) / equity
            decimal correlatedExposure = positionValue + cryptoCollateral;

            if (equity > 0)
            {
                // Example: exposure 25000 on equity 10000 shows "2.5x", and a 1% move is about
                // ±250.
                EffectiveLeverageText = $"{correlatedExposure / equity:0.0}x";
                ExposureText = $"{Tools.DecToUsd(correlatedExposure)} correlated exposure · 1% market ≈ ±{Tools.DecToUsd(Math.Abs(correlatedExposure) * 0.01m)}";
            }
            else
            {
                EffectiveLeverageText = "—";
                ExposureText = string.Empty;
            }

            // Carry cost: what Bitfinex actually charges per day, and what the FRR would set it to
            decimal chargedPerDay = positions.Where(p => p.FundingPerDayUsd.HasValue).Sum(p => p.FundingPerDayUsd.Value);

            FundingPerDayText = chargedPerDay != 0
                ? $"{Tools.DecToUsd(chargedPerDay, true)}/day ≈ {Tools.DecToUsd(chargedPerDay * 30, true)}/month"
                : "—";

            // Projected funding uses absolute notional, so shorts add to the cost instead of
            // offsetting longs. Example: 20000 notional at FrrDaily 0.0002 projects 4 per day.
            decimal notionalTotal = positions.Sum(p => Math.Abs((p.CurrentPrice != 0 ? p.CurrentPrice : p.BasePrice) * p.Quantity));

            FundingProjectedText = stats.FrrDaily > 0
                ? $"FRR fUST {stats.FrrDaily * 100:0.###}%/day → -{Tools.DecToUsd(notionalTotal * stats.FrrDaily)}/day projected"
                : string.Empty;

            // What-if baselines
            simStableCollateral = stableCollateral;
            simPnl0 = totalPnl;
            simFunding0 = TotalFundingCost;
            simRequired0 = required;

            // The moves are rebuilt before SimulatedMove is reset, so the reset reaches the new
            // per-asset entries.
            SimAssetMoves = BuildSimAssetMoves(positions, colaterals, required);
            SimulatedMove = 0;
            // Called explicitly because setting SimulatedMove to 0 when it is already 0 does not
            // raise the change hook, so the simulator would otherwise keep stale figures.
            RecomputeSimulation();
        }

        ObservableCollection<SimAssetMoveViewModel> BuildSimAssetMoves(List<DbMarginPosition> positions,
            List<DbExchangeAsset> colaterals, decimal required)
        {
            var notionals = new Dictionary<string, decimal>(); // signed position value per base asset
            var maintenance = new Dictionary<string, decimal>(); // maintenance requirement per base asset
            var collateralValues = new Dictionary<string, decimal>();
            var unrealized = new Dictionary<string, decimal>();
            var fundings = new Dictionary<string, decimal>();

            foreach (var p in positions)
            {
                // Positions are grouped by the text before the first '/' of the formatted pair;
                // crypto collateral is keyed by ShortName, so the two merge only when those names
                // match.
                string asset = Tools.FormatPairSymbol(p.Symbol).Split('/')[0];

                notionals[asset] = notionals.GetValueOrDefault(asset) + (p.CurrentPrice != 0 ? p.CurrentPrice : p.BasePrice) * p.Quantity;
                maintenance[asset] = maintenance.GetValueOrDefault(asset) + p.MaintenanceRequirementUsd;
                unrealized[asset] = unrealized.GetValueOrDefault(asset) + p.ProfitLossInUsd;
                fundings[asset] = fundings.GetValueOrDefault(asset) + p.MarginFundingInUsd;
            }

            // Only non-USD-based collateral gets a per-asset slider; stable collateral stays in
            // simStableCollateral.
            foreach (var c in colaterals.Where(c => !Tools.IsUSDBasedSymbol(c.ShortName)))
                collateralValues[c.ShortName] = collateralValues.GetValueOrDefault(c.ShortName) + c.CurrentUSDValue;

            decimal totalMaintenance = maintenance.Values.Sum();
            decimal totalNotionalAbs = notionals.Values.Sum(n => Math.Abs(n));

            var result = new ObservableCollection<SimAssetMoveViewModel>();

            // Assets are ordered by absolute position plus collateral, largest first.
            foreach (string asset in notionals.Keys.Union(collateralValues.Keys).OrderByDescending(a => Math.Abs(notionals.GetValueOrDefault(a)) + collateralValues.GetValueOrDefault(a)))
            {
                decimal notional = notionals.GetValueOrDefault(asset);
                decimal collateral = collateralValues.GetValueOrDefault(asset);

                // Allocates the account-level maintenance requirement to this asset
                decimal assetRequired = totalMaintenance > 0
                    ? required * (maintenance.GetValueOrDefault(asset) / totalMaintenance)
                    : (totalNotionalAbs > 0 ? required * (Math.Abs(notional) / totalNotionalAbs) : 0);

                var parts = new List<string>();
                if (notional != 0) parts.Add($"position {Tools.DecToUsd(notional)}");
                if (collateral != 0) parts.Add($"collateral {Tools.DecToUsd(collateral)}");

                // RecomputeSimulation is passed to each entry as a callback.
                result.Add(new SimAssetMoveViewModel(asset, notional, collateral, assetRequired,
                    unrealized.GetValueOrDefault(asset), fundings.GetValueOrDefault(asset), string.Join(" · ", parts),
                    RecomputeSimulation));
            }

            return result;
        }

        void RecomputeSimulation()
        {
            // Starts from the baseline P/L rather than from zero, so a move only adds the change
            // in value on top of today's unrealized result.
            decimal pnl = simPnl0;
            decimal collateralValue = 0;
            decimal requiredValue = 0;

            if (SimAssetMoves != null)
            {
                foreach (var asset in SimAssetMoves)
                {
                    // Example: BTC notional 10000, collateral 5000, required 2000 at a move of -10
                    // adds -1000 to P/L, revalues collateral to 4500 and scales required to 1800.
                    // A short's negative notional gains on a drop.
                    decimal ratio = asset.Move / 100m;

                    pnl += asset.Notional * ratio;
                    collateralValue += asset.Collateral * (1 + ratio);
                    requiredValue += asset.Required * (1 + ratio);
                }
            }

            pnl += simFunding0;

            // Stable collateral is unaffected by the moves, while crypto collateral and P/L follow
            // them.
            decimal simEquity = simStableCollateral + collateralValue + pnl;

            SimPnlText = Tools.DecToUsd(pnl, true);
            SimEquityText = Tools.DecToUsd(simEquity);

            // Non-positive equity is checked first, so the usage ratio never divides by zero or a
            // negative value.
            if (simEquity <= 0)
            {
                SimUsageText = "wiped out";
                SimUsageColor = "IndianRed";
            }
            else if (requiredValue <= 0)
            {
                SimUsageText = "—";
                SimUsageColor = "Gray";
            }
            else
            {
                decimal usage = requiredValue / simEquity * 100;

                SimUsageText = $"{usage:0.0}%";
                SimUsageColor = usage >= 100 ? "IndianRed" : (usage >= 70 ? "Orange" : "MediumSeaGreen");
            }
        }

        void LoadAccountStats(BitfinexMarginStats stats)
        {
            var items = new ObservableCollection<SimpleItemViewModel>();

            // Zero-valued entries are skipped rather than shown as zero.
            if (stats.MarginBalance != 0)
                items.Add(new SimpleItemViewModel("Margin balance (Bitfinex): ", Tools.DecToUsd(stats.MarginBalance)));

            if (stats.MarginNet != 0)
                items.Add(new SimpleItemViewModel("Margin net (Bitfinex): ", Tools.DecToUsd(stats.MarginNet)));

            if (stats.MakerFee != 0 || stats.TakerFee != 0)
                items.Add(new SimpleItemViewModel("Fees maker / taker: ", $"{stats.MakerFee * 100:0.###}% / {stats.TakerFee * 100:0.###}%"));

            // Example: FrrDaily 0.0002 shows 0.02%/day and 7.3%/year, using a 365-day year.
            if (stats.FrrDaily > 0)
                items.Add(new SimpleItemViewModel("FRR fUST: ", $"{stats.FrrDaily * 100:0.###}%/day ({stats.FrrDaily * 365 * 100:0.#}%/year)"));

            foreach (var tradable in stats.TradableBalances)
                items.Add(new SimpleItemViewModel($"Tradable {Tools.FormatPairSymbol(tradable.Key)}: ", Tools.DecToUsd(tradable.Value)));

            AccountStats = items;
        }

        void LoadClosedPositions(BitfinexMarginStats stats)
        {
            // Newest first; the realized sum ignores positions whose ProfitLoss is null.
            var closed = stats.ClosedPositions.OrderByDescending(p => p.ClosedTime).ToList();

            ClosedPositions = new ObservableCollection<ClosedMarginPosition>(closed);

            decimal realizedPnl = closed.Where(p => p.ProfitLoss.HasValue).Sum(p => p.ProfitLoss.Value);

            RealizedPnlText = closed.Count > 0
                ? $"{closed.Count} closed (3 months) · realized P/L {Tools.DecToUsd(realizedPnl, true)}"
                : "No closed position in the last 3 months";
        }

        async Task SaveAndLoadSnapshots(decimal equity, decimal totalPnl, decimal totalPositionValue, decimal totalCollateralValue)
        {
            // Values are copied to locals before the exclusive block, so the lambda stores the
            // figures of this load.
            decimal required = simRequired0;
            decimal netMargin = NetEquityMargin;
            decimal funding = TotalFundingCost;

            Snapshots = await db.RunExclusiveAsync(() =>
            {
                var last = db.Instance.MarginSnapshots
                    .Where(s => s.Exchange == "Bitfinex")
                    .OrderByDescending(s => s.RecordDate)
                    .FirstOrDefault();

                // A snapshot is added only when none exists yet or the latest is at least 30
                // minutes old, which keeps frequent reloads from adding rows.
                if (last == null || (DateTime.UtcNow - last.RecordDate).TotalMinutes >= 30)
                {
                    db.Instance.MarginSnapshots.Add(new DbMarginSnapshot
                    {
                        RecordDate = DateTime.UtcNow,
                        Exchange = "Bitfinex",
                        Equity = equity,
                        RequiredEquity = required,
                        NetEquityMargin = netMargin,
                        TotalPnl = totalPnl,
                        FundingCost = funding,
                        PositionValue = totalPositionValue,
                        CollateralValue = totalCollateralValue
                    });

                    db.Instance.SaveChanges();
                }

                // Takes the 500 most recent snapshots, then reorders them oldest first for
                // time-ordered display.
                return db.Instance.MarginSnapshots
                    .Where(s => s.Exchange == "Bitfinex")
                    .OrderByDescending(s => s.RecordDate)
                    .Take(500)
                    .OrderBy(s => s.RecordDate)
                    .ToList();
            });
        }

        // Finds the nearest TP order (opposite side, beyond the profit direction) and links it to the position
        static void LinkTakeProfitOrders(List<DbMarginPosition> positions, List<DbPendingOrder> orders)
        {
            foreach (var pos in positions)
            {
                // Stop-loss orders are excluded so that only orders that can serve as take-profit
                // are matched.
                var posOrders = orders.Where(o => o.Symbol == pos.Symbol && o.OrderType != "StopLoss");

                // A quantity of zero is handled as a long.
                if (pos.Quantity >= 0) // Long position: take profit above the current price
                    pos.TakeProfitPrice = posOrders
                        .Where(o => o.Direction == "Sell" && o.Price > pos.CurrentPrice)
                        .OrderBy(o => o.Price)
                        .FirstOrDefault()?.Price;
                else // Short position: take profit below the current price
                    pos.TakeProfitPrice = posOrders
                        .Where(o => o.Direction == "Buy" && o.Price < pos.CurrentPrice)
                        .OrderByDescending(o => o.Price)
                        .FirstOrDefault()?.Price;
            }
        }

        static string BuildCollateralWarning(List<DbExchangeAsset> colaterals, decimal totalCollateralValue)
        {
            // The empty-list and non-positive-total checks keep First() and the division below
            // from failing.
            if (totalCollateralValue <= 0 || colaterals.Count == 0) return string.Empty;

            var largest = colaterals.OrderByDescending(c => c.CurrentUSDValue).First();
            decimal largestShare = largest.CurrentUSDValue / totalCollateralValue * 100;

            // Example: 9500 of 10000 in BTC is 95% and gives a warning; a USD concentration never
            // does.
            if (largestShare >= 90 && largest.ShortName != "USD")
                return $"{largestShare:0}% of the collateral is in {largest.ShortName} — not diversified";

            return string.Empty;
        }

        static ObservableCollection<CollateralShareViewModel> BuildCollateralBreakdown(List<DbExchangeAsset> colaterals, decimal totalCollateralValue)
        {
            var result = new ObservableCollection<CollateralShareViewModel>();

            if (totalCollateralValue <= 0) return result;

            int i = 0;

            // Assets sharing a ShortName are merged; groups with non-positive value are dropped,
            // and the rest are sorted largest first.
            foreach (var grp in colaterals.GroupBy(c => c.ShortName)
                                          .Select(g => new { Name = g.Key, Value = g.Sum(c => c.CurrentUSDValue) })
                                          .Where(a => a.Value > 0)
                                          .OrderByDescending(a => a.Value))
            {
                // The share is passed as a fraction from 0 to 1, and i is the rank after sorting.
                result.Add(new CollateralShareViewModel(grp.Name, grp.Value, grp.Value / totalCollateralValue, i));
                i++;
            }

            return result;
        }

        /// <summary>
        /// Only the collections are reset; text and numeric figures keep their last values.
        /// </summary>
        internal void Clear()
        {
            MarginOrders = null;
            Collaterals = null;
            CollateralBreakdown = null;
            MarginPositions = null;
            SimAssetMoves = null;
            ClosedPositions = null;
            AccountStats = null;
        }

        partial void OnSimulatedMoveChanged(decimal value)
        {
            // Null when Clear has run or before the first load, so the hook then only recomputes.
            if (SimAssetMoves != null)
                foreach (var asset in SimAssetMoves)
                    asset.Move = value;

            RecomputeSimulation();
        }
    }
}
