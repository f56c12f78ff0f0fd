/*
 * Builds two price ladders for a grid trading plan: buy levels stepping down from an initial price
 * and sell levels stepping up from a starting price. Adding a level, or editing a level's Price or
 * OrderSize, re-sorts the ladder and recomputes every level's derived figures: level number, move
 * from the first level, coin amount, cumulative totals, and for buy levels the break-even and
 * target prices. The async methods contain no awaits, so they run synchronously and their tasks
 * are dropped. The constructor seeds four levels per ladder.
 */
using CryptoApp.Services;
using System.ComponentModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core.ViewModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class TradingToolsViewModel : BaseMvxViewModel
    {
        [ObservableProperty]
        ObservableCollection<BuyLevelItem> inLevels;
        public AsyncRelayCommand<object> AddNewInLevelCommand { get; protected set; }
        public AsyncRelayCommand<object> ClearInLevelsCommand { get; protected set; }

        /// <summary>
        /// Setting this refreshes the buy ladder on every assignment, even with an unchanged value,
        /// so each level's target price and gain follow it.
        /// </summary>
        decimal targetInPercentAboveBE = 5;
        public decimal TargetInPercentAboveBE
        {
            get => targetInPercentAboveBE;
            set
            {
                SetProperty(ref targetInPercentAboveBE, value);
                RefreshInLevels(null);
            }
        }

        public AsyncRelayCommand<object> AddNewOutLevelCommand { get; protected set; }
        public AsyncRelayCommand<object> ClearOutLevelsCommand { get; protected set; }



        /// <summary>
        /// The gap, initial price, initial size and increment are read only when a level is added,
        /// so changing them later leaves existing levels unchanged.
        /// </summary>
        [ObservableProperty]
        decimal gapGridInPercent = 25;

        [ObservableProperty]
        decimal initialOrderSize = 500;
        [ObservableProperty]
        decimal initialPrice = 100000;

        [ObservableProperty]
        decimal orderSizeIncrement = 50;

        [ObservableProperty]
        ObservableCollection<LevelItem> outLevels;

        /// <summary>
        /// Read by RefreshOutLevels, but changing it does not trigger a refresh by itself.
        /// </summary>
        [ObservableProperty]
        decimal sellPercentOfCoins = 50;

        [ObservableProperty]
        decimal gapGridOutPercent = 100;

        /// <summary>
        /// The collections must exist before seeding, because the add methods read their Count and
        /// Min/Max.
        /// </summary>
        public TradingToolsViewModel()
        {
            AddNewInLevelCommand = new AsyncRelayCommand<object>(AddNewInLevel);
            ClearInLevelsCommand = new AsyncRelayCommand<object>(ClearAllsInLevels);
            InLevels = new ObservableCollection<BuyLevelItem>();

            AddNewOutLevelCommand = new AsyncRelayCommand<object>(AddNewOutLevel);
            ClearOutLevelsCommand = new AsyncRelayCommand<object>(ClearAllsOutLevels);
            OutLevels = new ObservableCollection<LevelItem>();

            AddNewInLevel(null);
            AddNewInLevel(null);
            AddNewInLevel(null);
            AddNewInLevel(null);

            AddNewOutLevel(null);
            AddNewOutLevel(null);
            AddNewOutLevel(null);
            AddNewOutLevel(null);
        }

        async Task ClearAllsOutLevels(object arg)
        {
            OutLevels.Clear();
        }

        async Task AddNewOutLevel(object arg)
        {
            // The first sell level, or any level added while the highest price is not positive,
            // starts at 20.
            decimal priceLevel = 20;
            decimal orderSize = InitialOrderSize;


            // if any level exists
            // get the highest level price
            // compute the new level price with the gap
            if (OutLevels.Count != 0)
            {
                decimal highestPrice = OutLevels.Max(l => l.Price);
                if (highestPrice > 0)
                {
                    // With a highest price of 20 and a 100% gap, the new level is 20 × 2 = 40,
                    // then 80.
                    priceLevel = highestPrice * (1 + (GapGridOutPercent / 100));
                }
            }

            var item = new LevelItem { Price = priceLevel, OrderSize = orderSize };
            item.PropertyChanged += NewLevelOut_PropertyChanged;

            OutLevels.Add(item);

            RefreshOutLevels(null);
        }

        async Task RefreshOutLevels(object arg)
        {
            // Assigning a new sorted collection replaces the bound property; the item instances
            // are reused, so their PropertyChanged handlers stay attached.
            OutLevels = new ObservableCollection<LevelItem>(OutLevels.OrderBy(l => l.Price));

            for (int i = 0; i < OutLevels.Count; i++)
            {
                // Sell levels are numbered from 1, while buy levels are numbered from 0.
                OutLevels[i].Level = i + 1;
                OutLevels[i].PriceMovePercent = ((OutLevels[i].Price - OutLevels[0].Price) / OutLevels[0].Price) * 100;

                // The value is negative because coins leave the position: 500 at price 20 is 25
                // coins, so at 50% this is −12.5, after Tools.RoundPrice on the 25.
                OutLevels[i].CoinToBuySell = -Tools.RoundPrice(OutLevels[i].OrderSize / OutLevels[i].Price) * SellPercentOfCoins / 100;
                // Sums the order sizes of this level and every cheaper one.
                OutLevels[i].GainAtTarget = OutLevels.Where(l => l.Price <= OutLevels[i].Price).Sum(l => l.OrderSize);

                // Starts from the coins bought by the lowest level's order, then subtracts the
                // sells up to this price.
                OutLevels[i].TotalCoins = OutLevels[0].OrderSize / OutLevels[0].Price +
                    OutLevels.Where(l => l.Price <= OutLevels[i].Price).Sum(l => l.CoinToBuySell);

                OutLevels[i].InvestmentValue = OutLevels[i].TotalCoins * OutLevels[i].Price;
            }
        }

        void NewLevelOut_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LevelItem.Price) || e.PropertyName == nameof(LevelItem.OrderSize))
            {
                // As for buy levels, a level edited to a zero or negative price is dropped before
                // the recompute, which divides by each level's price.
                if (sender is LevelItem item && item.Price <= 0)
                {
                    OutLevels.Remove(item);
                }

                RefreshOutLevels(null);
            }
        }

        async Task ClearAllsInLevels(object arg)
        {
            InLevels.Clear();
        }

        async Task AddNewInLevel(object arg)
        {
            // Stays 0 if the lowest existing price is not positive.
            decimal priceLevel = 0;

            // if any level exists
            // get the latest level price
            // compute the new level price with the gap
            if (InLevels.Count == 0)
            {
                priceLevel = InitialPrice;
            }
            else
            {
                decimal lowestPrice = InLevels.Min(l => l.Price);
                if (lowestPrice > 0)
                {
                    // With 100000 and a 25% gap, the levels go 100000, 75000, then 56250.
                    priceLevel = lowestPrice * (1 - (GapGridInPercent / 100));
                }
            }

            // Each level's size grows with the count already present: 500, 550, 600 and 650 for
            // the seeded four.
            var item = new BuyLevelItem
            {
                OrderSize = InitialOrderSize + InLevels.Count * OrderSizeIncrement,
                Price = priceLevel,
            };

            item.PropertyChanged += NewLevelIn_PropertyChanged;

            InLevels.Add(item);

            RefreshInLevels(null);
        }

        void NewLevelIn_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(LevelItem.Price) || e.PropertyName == nameof(LevelItem.OrderSize))
            {
                if (sender is BuyLevelItem item)
                {
                    // Such levels are dropped before the refresh, which divides by each price and
                    // by the cumulative coin total.
                    if (item.Price <= 0 || item.OrderSize <= 0)
                    {
                        // remove
                        InLevels.Remove(item);
                    }
                }

                RefreshInLevels(null);
            }
        }

        async Task RefreshInLevels(object arg)
        {
            // Highest price first, so index 0 is the entry level and later levels are lower buys.
            InLevels = new ObservableCollection<BuyLevelItem>(InLevels.OrderByDescending(l => l.Price));

            for (int i = 0; i < InLevels.Count; i++)
            {
                InLevels[i].Level = i;
                // This is zero for the top level and negative below it, for example −25 at 75000.
                InLevels[i].PriceMovePercent = ((InLevels[i].Price - InLevels[0].Price) / InLevels[0].Price) * 100;

                InLevels[i].CoinToBuySell = Tools.RoundPrice(InLevels[i].OrderSize / InLevels[i].Price);

                // Cumulative from the top down: this level plus every higher-priced one.
                InLevels[i].TotalInvested = InLevels.Where(l => l.Price >= InLevels[i].Price).Sum(l => l.OrderSize);
                InLevels[i].TotalCoins = InLevels.Where(l => l.Price >= InLevels[i].Price).Sum(l => l.CoinToBuySell);
                InLevels[i].InvestmentValue = InLevels[i].TotalCoins * InLevels[i].Price;
                // For 500 at 100000 and 550 at 75000, the totals are 1050 invested and about
                // 0.012333 coins, giving a break-even of about 85135.
                InLevels[i].BEPrice = Tools.RoundPrice(InLevels[i].TotalInvested / InLevels[i].TotalCoins);
                InLevels[i].BEPriceDistancePercent = ((InLevels[i].BEPrice - InLevels[i].Price) / InLevels[i].Price) * 100;

                InLevels[i].GainAtTarget = InLevels[i].TotalInvested * TargetInPercentAboveBE / 100;
                InLevels[i].PriceTarget = InLevels[i].BEPrice + (InLevels[i].BEPrice * TargetInPercentAboveBE / 100);
                InLevels[i].PriceTargetDistancePercent = ((InLevels[i].PriceTarget - InLevels[i].Price) / InLevels[i].Price) * 100;

                InLevels[i].InvestmentValueAtTarget = InLevels[i].TotalCoins * InLevels[i].PriceTarget;
            }
        }


        /// <summary>
        /// Appends three more levels to each ladder on top of the four the constructor already
        /// added.
        /// </summary>
        public void LoadTest()
        {
            AddNewInLevel(null);
            AddNewInLevel(null);
            AddNewInLevel(null);

            AddNewOutLevel(null);
            AddNewOutLevel(null);
            AddNewOutLevel(null);
        }
    }
}
