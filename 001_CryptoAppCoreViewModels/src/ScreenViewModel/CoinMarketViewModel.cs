/*
 * Runs the coin market screen: a paged market list from the CoinGecko service, a sorted category
 * list with trending coins, and detail data for one selected coin. On navigation, Init fetches the
 * coin list and the categories, but only the ones that are still empty. Changing SelectedCategory
 * restarts paging at page one, and LoadNextPage moves forward only after a full 250-coin page has
 * arrived. Choosing a coin from the market list, the trending list or search results goes through
 * one SpamProofAsyncCallHelper, whose lambdas hand a CancellationTokenSource to
 * RefreshSelectedCoin. The SelectedCoinFullData it fills drives IsStableCoin and the database
 * lookup behind IsInPortfolio, and it is also the source of the tracked asset built when the
 * shared popup asks for the add-investment view.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Helper;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Services;
using static CryptoApp.Services.Tools;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class CoinMarketViewModel : BaseMvxViewModel
    {
        IDBContextWrapper db;
        ICoinGeckoService coinGeckoService;
        IEvneRenWebAppService evneRenWebAppService;
        /// <summary>
        /// Shared by all three selection paths; each detail request is passed to
        /// CallSpamProofAsyncAction as a lambda that receives the token source used by
        /// RefreshSelectedCoin.
        /// </summary>
        private SpamProofAsyncCallHelper spamProofSelectedCoin;

        #region Observables
        [ObservableProperty]
        ObservableCollection<CoinMarketModel> coins;

        [ObservableProperty]
        ObservableCollection<Category> categories;

        [ObservableProperty]
        ObservableCollection<TrendingCoin> trendingCoins;

        [ObservableProperty]
        bool isStableCoin;

        [ObservableProperty]
        bool isloading;

        [ObservableProperty]
        bool isSelectedCoinloading;

        [ObservableProperty]
        string categoryCountFormated;
        #endregion

        public MainPopupViewModel MainPopupViewModel { get; protected set; }
        public PortfolioViewModel PortfolioViewModel { get; protected set; }
        public SearchViewModel SearchViewModel { get; protected set; }

        public AsyncRelayCommand LoadNextPageCommand { get; protected set; }

        CoinFullDataModel selectedCoinFullData;
        CoinMarketModel selectedCoin;
        Category selectedCategory;
        TrendingCoin selectedTrendingCoin;

        /// <summary>
        /// Page number sent to GetCoinMarkets, starting at 1; a category change resets it to 1 and
        /// LoadNextPage raises it.
        /// </summary>
        int coinListCurrentPage = 1;
        [ObservableProperty]
        string currentCategoryText;
        /// <summary>
        /// Becomes true only when RefreshCoinList gets exactly 250 coins, the requested page size;
        /// a shorter page is taken as the end of the list.
        /// </summary>
        bool canLoadNextPage = false;

        public CoinMarketViewModel(IDBContextWrapper db, 
            ICoinGeckoService coinGeckoService, 
            IEvneRenWebAppService evneRenWebAppService,
            MainPopupViewModel mainPopupViewModel,
            PortfolioViewModel portfolioViewModel) 
        {
            this.db = db;
            // The search view model is built here, and its selection event feeds the same detail
            // path as the lists.
            SearchViewModel = new SearchViewModel(coinGeckoService, evneRenWebAppService);
            SearchViewModel.SelectedCryptoChanged += SearchViewModel_SelectedCryptoChanged;
            this.coinGeckoService = coinGeckoService;
            this.evneRenWebAppService = evneRenWebAppService;
            MainPopupViewModel = mainPopupViewModel;
            MainPopupViewModel.OpenPopupRequested += MainPopupViewModel_OpenPopupRequested;
            PortfolioViewModel= portfolioViewModel;
            LoadNextPageCommand = new AsyncRelayCommand(async () =>
            {
                LoadNextPage();
            });
            spamProofSelectedCoin = new SpamProofAsyncCallHelper();
        }

        public override void OnNavigated()
        {
            // Init fetches only lists that are null or empty, so coming back to the screen keeps
            // the pages and categories already loaded.
            Init();
        }

        public void LoadNextPage()
        {            
            // After page 1 returns 250 coins the flag is true, so a call moves to page 2 and sets
            // the flag to false; if page 2 returns 120 coins, RefreshCoinList leaves it false and
            // further calls do nothing.
            if(canLoadNextPage)
            {
                coinListCurrentPage= coinListCurrentPage + 1;
                // No further page is asked for until this one has come back.
                canLoadNextPage = false;
                RefreshCoinList();
            }
        }

        private void SearchViewModel_SelectedCryptoChanged(object sender, SearchCoin e)
        {
            // Search results without an Id are ignored.
            if(e != null && !string.IsNullOrEmpty(e.Id))
            {
                spamProofSelectedCoin.CallSpamProofAsyncAction((p) => RefreshSelectedCoin(e.Id, p));
            }
        }

        private void MainPopupViewModel_OpenPopupRequested(object sender, string view)
        {
            // Other view names are ignored; the tracked asset is filled from SelectedCoinFullData,
            // so this path relies on a coin's detail already being loaded.
            if(view == "AddNewInvestmentFromCoinMarketView")
            {

                var trackedAsset = new DbTrackedAsset()
                {
                    Name = SelectedCoinFullData.Name,
                    Logo = SelectedCoinFullData.Image.Small.ToString(),
                    ShortName = SelectedCoinFullData.Symbol,
                    CoingeckoApiId = SelectedCoinFullData.Id,
                    Blockchain = SelectedCoinFullData.Asset_platform_id                    
                };
                AddEditTrackedAssetViewModel popupTrackedAssetViewModel = new AddEditTrackedAssetViewModel(db, coinGeckoService, evneRenWebAppService, trackedAsset);
                popupTrackedAssetViewModel.OnClose += PopupTrackedAssetViewModel_OnClose;

                MainPopupViewModel.DisplayPopup(popupTrackedAssetViewModel);
            }

        }

        private void PopupTrackedAssetViewModel_OnClose(object sender, bool e)
        {            
            MainPopupViewModel.HidePopup();
            

            // When the popup closes with a true flag, portfolio membership is re-read and the
            // portfolio's activity log is cleared and reloaded; ContinueWith resets Isloading once
            // Load(true) completes in any state.
            if (e)
            {
                OnPropertyChanged(nameof(IsInPortfolio));
                PortfolioViewModel.ActivityLog.Clear();
                PortfolioViewModel.Isloading = true;
                PortfolioViewModel.Load(true).ContinueWith(a=> PortfolioViewModel.Isloading = false);
            }
        }
                
        public CoinFullDataModel SelectedCoinFullData
        {
            get => selectedCoinFullData; 
            set
            {
                // The value is stored before IsInPortfolio is raised, so the getter already reads
                // the new coin.
                SetProperty(ref selectedCoinFullData, value);
                OnPropertyChanged(nameof(IsInPortfolio));

                if(selectedCoinFullData != null) 
                {
                    // A coin counts as a stablecoin if its symbol is in StableCoinList or its
                    // categories include "Stablecoins"; setting null leaves IsStableCoin at its
                    // previous value.
                    IsStableCoin = StableCoinList.Contains(selectedCoinFullData.Symbol) ||
                        selectedCoinFullData.Categories.Contains("Stablecoins");
                }
            }
        }

        public CoinMarketModel SelectedCoin
        {
            get => selectedCoin;
            set 
            {   SetProperty(ref selectedCoin, value);                
                if (selectedCoin != null)
                {
                    // Detail is cleared and the loading flag is set before the fetch, so the
                    // previous coin is not shown meanwhile; RefreshSelectedCoin clears the flag.
                    IsSelectedCoinloading = true;
                    SelectedCoinFullData = null;
                    spamProofSelectedCoin.CallSpamProofAsyncAction(async (p)=>
                    { 
                        // The field is read when the helper runs the lambda, so it fetches
                        // whatever coin is selected at that moment, and nothing is fetched if the
                        // selection has been cleared.
                        if(selectedCoin!=null)
                        {
                            await RefreshSelectedCoin(selectedCoin.Id, p);
                        }
                    });
                }                    
            }
        }

        public Category SelectedCategory
        {
            get => selectedCategory;
            set 
            {
                // Choosing the same category again skips clearing and reloading, but the heading
                // text below is still set.
                if(value != selectedCategory)
                {
                    SetProperty(ref selectedCategory, value);
                    if (Coins != null)
                    {
                        Coins.Clear();
                    }
                        
                    coinListCurrentPage=1;
                    RefreshCoinList();
                }
                // A null category stands for the unfiltered list.
                CurrentCategoryText= value == null? "Top 250 coins listed on Coingecko" : selectedCategory.Name;
            }
        }

        public TrendingCoin SelectedTrendingCoin
        {
            get => selectedTrendingCoin;
            set
            {
                SetProperty(ref selectedTrendingCoin, value);
                if (selectedTrendingCoin != null)
                {
                    IsSelectedCoinloading = true;
                    SelectedCoinFullData = null;
                    // The Id is read from the field when the lambda runs, not when the selection
                    // is made.
                    spamProofSelectedCoin.CallSpamProofAsyncAction(p => RefreshSelectedCoin(selectedTrendingCoin.Id, p));
                }
            }
        }

        public bool IsInPortfolio
        {
            get
            {
                if (SelectedCoinFullData != null)
                {
                    // Assets are matched by lowercased symbol against ShortName inside
                    // db.RunExclusive; nothing is cached, so each read of the property queries the
                    // database again.
                    var asset = db.RunExclusive(() => db.Instance.TrackedAssets.FirstOrDefault(a => a.ShortName.ToLower() == SelectedCoinFullData.Symbol.ToLower()));
                    return asset != null;
                }
                else
                    return false;
            }
        }

        public async Task RefreshSelectedCoin(string id, CancellationTokenSource tokenSource)
        {
            // WaitAsync stops waiting when the token is cancelled and throws
            // OperationCanceledException, so a cancelled request touches neither the detail nor
            // the loading flag.
            var coinFullData = await coinGeckoService.GetAllCoinDataWithId(id, App.cachingTimeForCoinData).WaitAsync(tokenSource.Token);
            // A null result keeps the current detail, which is null after a new selection, and
            // still ends the loading state.
            if(coinFullData != null)
                SelectedCoinFullData = coinFullData;
            IsSelectedCoinloading = false;
        }

        public async Task RefreshCoinList()
        {
            Isloading = true;
            var categoryId = SelectedCategory == null ? null : SelectedCategory.Category_id;
            var list = await coinGeckoService.GetCoinMarkets(priceChange: "24h,7d,30d",category: categoryId, vsCurrency: "usd", order: "market_cap_desc", perPage: 250,
                page: coinListCurrentPage, sparkline: false, ids: null, cachingTime: App.cachingTimeForPrice);
            // With perPage 250, a page of 250 coins allows another page, while 249 or a null list
            // does not.
            canLoadNextPage=list!=null && list.Count == 250;
            if (list != null)
            {
                // The list is refilled in place rather than appended to, so page 2 shows only
                // coins 251 to 500.
                if (Coins == null)
                {
                    Coins = new ObservableCollection<CoinMarketModel>(list);
                }
                else
                {
                    Coins.Clear();
                    foreach (var item in list)
                    {
                        Coins.Add(item);
                    }
                }

                // The first coin is selected only when nothing is selected yet, and that selection
                // starts its detail load.
                if (SelectedCoin == null)
                {
                    SelectedCoin = Coins.FirstOrDefault();
                }
            }
            Isloading = false;
        }


        public async Task RefreshCategoryList()
        {
            var catList = await coinGeckoService.GetCategoryList(App.cachingTimeForCoinData);
            // Both lists are fetched one after the other, and trending coins are applied only when
            // the category list came back.
            var trendingCoins = await coinGeckoService.GetTrendingSearch(App.cachingTimeForCoinData);
            if (catList != null)
            {
                // Categories are sorted by name, and the count is shown as text; for example, 3
                // categories give "3 categories found".
                Categories = new ObservableCollection<Category>(catList.OrderBy(c => c.Name));
                CategoryCountFormated = string.Format("{0} categories found", Categories.Count);
                // If a category was selected, this reloads page 1 without a filter; if none was,
                // only the heading text is set.
                SelectedCategory = null;

                if (trendingCoins != null)
                {
                    // Trending coins are ordered by ascending Score.
                    TrendingCoins = new ObservableCollection<TrendingCoin>(trendingCoins.OrderBy(c => c.Score));

                }
            }
        }

        internal async Task Init()
        {
            // The coin list is fetched before the categories, and each fetch runs only when its
            // list is null or empty.
            if(Coins== null || Coins.Count == 0)
            {
                await RefreshCoinList();
            }
            if(Categories== null || Categories.Count== 0) 
            {
                await RefreshCategoryList();
            }
        }
    }
}
