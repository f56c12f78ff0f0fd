/*
 * Serves as the root screen model after login. It takes the tab and popup view models from the
 * service container, links them through messenger messages and a popup-request event, and starts
 * the app's startup load without waiting for it. Startup reads the stored last-update time,
 * fetches a coin list and global market figures, loads portfolio and wallet, then starts a
 * 30-second refresh loop. UpdateAll is the full sync behind UpdateCommand: it loads balances and
 * order history for the stored addresses and exchange connections, merges them into the database,
 * reloads the tabs and saves the new last-update time. Every use of database.Instance here happens
 * inside a RunExclusiveAsync callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class LoggedInViewModel : BaseMvxViewModel
    {
        private IEvneRenWebAppService evneRenWebAppService;
        private IExchangesService exchangesService;
        IUniswapService uniswapService;
        private ICoinGeckoService coinGeckoService;
        /// <summary>
        /// Passed on to every add, edit and delete popup built in
        /// MainPopupViewModel_OpenPopupRequested, so those popups share this one database wrapper.
        /// </summary>
        private IDBContextWrapper database;


        /// <summary>
        /// True from the start of UpdateAll until its dispatched save step ends or SyncFailed runs.
        /// While it is true, the UserMessage handler does not clear the status line after 3
        /// seconds.
        /// </summary>
        [ObservableProperty] bool isUpdating;
        /// <summary>
        /// Replaced with a new list at the start of each UpdateAll. Exchange-load continuations,
        /// which can run on different threads, lock the list before adding to it. After the loads,
        /// a non-empty list opens the error popup.
        /// </summary>
        [ObservableProperty] List<string> errorMessages;
        /// <summary>
        /// Drives the sync progress bar on a 0 to 100 scale: fixed steps 5, 11 and 22, one point
        /// per UserMessage, then a timed ramp to 100 and a reset to 0.
        /// </summary>
        [ObservableProperty] double saveProgress;
        /// <summary>
        /// Backing field for LastUpdate; null means no sync time is known. Assign through
        /// LastUpdate so that the displayed text refreshes.
        /// </summary>
        private DateTime? lastUpdate;
        /// <summary>
        /// Backing field for IsRecentlyUpdated; set it through the property so the tooltip follows.
        /// </summary>
        private bool isRecentlyUpdated;

        /// <summary>
        /// Built in the constructor around UpdateAll. With the toolkit's default options, the
        /// command reports it cannot execute while its task runs, so the bound control cannot start
        /// a second sync.
        /// </summary>
        public AsyncRelayCommand UpdateCommand { get; protected set; }
        public HomeViewModel HomeViewModel { get; set; }
        public PortfolioViewModel PortfolioViewModel { get; set; }
        public WalletViewModel WalletViewModel { get; set; }
        public NewsViewModel NewsViewModel { get; set; }
        public CoinMarketViewModel CoinMarketViewModel { get; set; }
        public MarginTradingViewModel MarginTradingViewModel { get; set; }
        public KrakenViewModel KrakenViewModel { get; set; }
        public TradingToolsViewModel TradingToolsViewModel { get; set; }
        public AIAgentViewModel AIAgentViewModel { get; set; }
        public BankTransactionsViewModel BankTransactionsViewModel { get; set; }
        public MainPopupViewModel MainPopupViewModel { get; set; }
        public AboutViewModel AboutViewModel { get; set; }
        public AppUpdateViewModel AppUpdateViewModel { get; set; }
        public SelectPortfolioViewModel SelectPortfolioViewModel { get; set; }
        public SearchViewModel SearchViewModel { get; set; }
        /// <summary>
        /// Shows "Unknown" until RefreshLastUpdateText first runs, then "Never", "Recently" or a
        /// readable span followed by " ago".
        /// </summary>
        [ObservableProperty] string timeSinceLastUpdate = "Unknown";
        /// <summary>
        /// Every assignment, even of the same value, rebuilds TimeSinceLastUpdate and
        /// IsRecentlyUpdated from the new time.
        /// </summary>
        private DateTime? LastUpdate
        {
            get => lastUpdate;
            set
            {
                lastUpdate = value;
                RefreshLastUpdateText();
            }
        }
        /// <summary>
        /// Derives the "time since last update" text from lastUpdate and DateTime.Now. The
        /// 30-second background loop and every LastUpdate assignment call it, so it can run off the
        /// UI thread.
        /// </summary>
        private void RefreshLastUpdateText()
        {
            void apply()
            {
                // Spans shorter than App.MinSecBetweenUpdateAll seconds count as recent. For
                // example, with a limit of 600, an update 4 minutes old shows "Recently", and one
                // 12 minutes old shows the readable span plus " ago".
                if (lastUpdate.HasValue)
                {
                    var time = DateTime.Now.Subtract(lastUpdate.Value);
                    IsRecentlyUpdated = time.TotalSeconds < App.MinSecBetweenUpdateAll;
                    TimeSinceLastUpdate = IsRecentlyUpdated ? "Recently" : Tools.ToReadableString(DateTime.Now.Subtract(lastUpdate.Value)) + " ago";
                }
                else
                {
                    // A null time leaves IsRecentlyUpdated untouched; SwitchPortfolio and
                    // SyncFailed reset that flag themselves.
                    TimeSinceLastUpdate = "Never";
                }
            }
            // The work runs inline when there is no Dispatcher or the Dispatcher reports
            // IsSynchronized. Otherwise it is queued with BeginInvoke, and the method returns
            // before the text changes.
            if (Dispatcher != null && !Dispatcher.IsSynchronized)
            {
                Dispatcher.BeginInvoke(apply);
            }
            else
            {
                apply();
            }
        }
        /// <summary>
        /// Controls the tooltip of the update-all action. It is set true after a successful sync,
        /// and false on failure, on a portfolio switch, or once the recent window has passed.
        /// </summary>
        public bool IsRecentlyUpdated
        {
            get => isRecentlyUpdated;
            set
            {
                // The tooltip is rewritten on every set, even when SetProperty finds the value
                // unchanged. The wait shown is App.MinSecBetweenUpdateAll divided by 60, for
                // example 600 seconds gives 10 min.
                SetProperty(ref isRecentlyUpdated, value);
                if (isRecentlyUpdated)
                    UpdateAllToolTip = $"You must wait at least {App.MinSecBetweenUpdateAll / 60} min before updating all";
                else
                    UpdateAllToolTip = "Update your portfolio and all assets in your wallet tab.";
            }
        }
        /// <summary>
        /// Stores the services, resolves the tab view models, and registers the message handlers
        /// and the popup event before calling InitialiseApp. InitialiseApp is not awaited, so the
        /// constructor returns while the startup load continues; its failures are handled by its
        /// own catch and finally.
        /// </summary>
        public LoggedInViewModel(IDBContextWrapper db, IEvneRenWebAppService evneRenWebAppService, IExchangesService exchangesService, IUniswapService uniswapService, ICoinGeckoService coinGeckoService, MainPopupViewModel mainPopupViewModel, Services.Services.TelegramService telegramService) : base()
        {
            try
            {
                database = db;
                this.evneRenWebAppService = evneRenWebAppService;
                this.exchangesService = exchangesService;
                this.uniswapService = uniswapService;
                this.coinGeckoService = coinGeckoService;
                MainPopupViewModel = mainPopupViewModel;

                // Ioc.Default.GetService returns null for a type the container does not know. The
                // InitialiseApp finally block and the margin branch of UpdateAll check for that.
                PortfolioViewModel = Ioc.Default.GetService<PortfolioViewModel>();
                AboutViewModel = Ioc.Default.GetService<AboutViewModel>();
                WalletViewModel = Ioc.Default.GetService<WalletViewModel>();
                NewsViewModel = Ioc.Default.GetService<NewsViewModel>();
                SearchViewModel = Ioc.Default.GetService<SearchViewModel>();
                CoinMarketViewModel = Ioc.Default.GetService<CoinMarketViewModel>();
                AppUpdateViewModel = Ioc.Default.GetService<AppUpdateViewModel>();
                SelectPortfolioViewModel = Ioc.Default.GetService<SelectPortfolioViewModel>();
                TradingToolsViewModel = Ioc.Default.GetService<TradingToolsViewModel>();
                AIAgentViewModel = Ioc.Default.GetService<AIAgentViewModel>();
                KrakenViewModel = Ioc.Default.GetService<KrakenViewModel>();
                MarginTradingViewModel = Ioc.Default.GetService<MarginTradingViewModel>();
                BankTransactionsViewModel = Ioc.Default.GetService<BankTransactionsViewModel>();


                // The messenger holds this recipient weakly. Each string is tested on its own, not
                // with else-if, and unknown strings do nothing. Because the lambda is async,
                // SwitchPortfolio and PortfolioViewModel.Load finish after the messenger's Send
                // has already returned.
                WeakReferenceMessenger.Default.Register<TriggerMessage>(this, async (r, m) =>
                {
                    if (m.Value == "RefreshWalletSelectedAsset")
                    {
                        WalletViewModel.LoadSelectedItemAssets();
                    }
                    if (m.Value == "SwitchPortfolio")
                    {
                        await SwitchPortfolio();
                    }

                    if (m.Value == "ReloadWallet")
                    {
                        // The message object is matched by runtime type to choose which wallet
                        // selection to set. Any other type, or null, leaves the selection as it is
                        // before the wallet reloads.
                        if (m.Object is DbUserAddedAsset)
                            WalletViewModel.SelectedUserAddedAsset = m.Object as DbUserAddedAsset;
                        else if (m.Object is DbPublicKeyEntry)
                            WalletViewModel.SelectedItem = m.Object as DbPublicKeyEntry;
                        else if (m.Object is DbExchangeConnection)
                            WalletViewModel.SelectedItem = m.Object as DbExchangeConnection;

                        WalletViewModel.Load();
                    }
                    if (m.Value == "ReloadPortfolio")
                    {
                        await PortfolioViewModel.Load(false);
                    }

                    //Close any Popup
                    if (m.Value == "ClosePopup")
                    {
                        MainPopupViewModel.HidePopup();
                    }
                    if (m.Value == "AssetTargetUpdated")
                    {
                        // Uses the investment currently selected in the portfolio tab. Its target
                        // is recalculated before the portfolio-wide projections.
                        PortfolioViewModel.SelectedInvestment.CalculateTarget();
                        PortfolioViewModel.CalculatePortfolioProjections();
                    }
                });


                // From here on, ErrorMessage and LogMessage sent anywhere in the app are written
                // to the shared Log.
                WeakReferenceMessenger.Default.Register<ErrorMessage>(this, (r, m) =>
                {
                    Log.Error(m.Exception, m.Value);
                });
                WeakReferenceMessenger.Default.Register<LogMessage>(this, (r, m) =>
                {
                    Log.Info(m.Value);
                });
                WeakReferenceMessenger.Default.Register<UserMessage>(this, (r, m) =>
                {
                    // Each user message advances RequestCount and SaveProgress by one, appends to
                    // the activity log and becomes the visible status line. The Dispatcher runs
                    // this even when the sender is on a worker thread.
                    Dispatcher.BeginInvoke(async () =>
                    {
                        RequestCount++;
                        SaveProgress += 1;
                        PortfolioViewModel.ActivityLog.Add(m.Value);
                        UserMessage = m.Value;
                        // The previous 3-second timer is cancelled before a new source is made, so
                        // only the newest message can clear the line. An older message never wipes
                        // a newer one.
                        delayCts.Cancel();
                        delayCts = new CancellationTokenSource();
                        // During a sync the message stays until replaced; UpdateAll sets
                        // UserMessage to empty when it finishes.
                        if (IsUpdating == false)
                        {
                            // Wait 3 seconds before clearing the UserMessage property
                            try
                            {
                                await Task.Delay(3000, delayCts.Token); // Wait for 3 seconds
                                UserMessage = string.Empty;
                            }
                            catch (TaskCanceledException ex)
                            {
                                // The task was canceled, do nothing
                            }
                        }
                    });
                });
                // The app starts on the first tab; SwitchPortfolio returns to the same index.
                Navigator.SelectedTabIndex = 0;

                // Popups are requested by view name through this event; the handler maps each name
                // to a view model.
                MainPopupViewModel.OpenPopupRequested += MainPopupViewModel_OpenPopupRequested;



                UpdateCommand = new AsyncRelayCommand(() => UpdateAll());
                AppUpdateViewModel.OnClose += (s, e) => { };
              
                // Start initialisation for the application 
                InitialiseApp();


            }
            catch (Exception ex)
            {
                // Failures in the constructor body are sent as ErrorMessage. The handler
                // registered above logs them only if the failure came after its registration.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error initializing LoggedInViewModel {ex.Message}"));
            }
        }

        /// <summary>
        /// Handles the "SwitchPortfolio" trigger by resetting and reloading each tab for the newly
        /// selected portfolio. The wallet is cleared before it is loaded, so no entries from the
        /// old portfolio remain.
        /// </summary>
        private async Task SwitchPortfolio()
        {
            //1) Clear All the TabViewModels
            WalletViewModel.Clear();
            await WalletViewModel.Load();
            // The sync state is cleared before the stored time is read again. If the new portfolio
            // has no parseable "lastUpdate" row, the text stays "Never".
            IsRecentlyUpdated = false;
            LastUpdate = null;
            await LoadPortfolioLastUpdate();

            //6)Load BackGround worker
            LoadBackGroundWorker();

            //3) Load Portfolio
            PortfolioViewModel.Isloading = true;
            // The loading flags surround both Clear and Load, so the portfolio tab shows its
            // loading state until the reload has finished.
            PortfolioViewModel.IsInitialising = true;
            await PortfolioViewModel.Clear();
            await PortfolioViewModel.Load(true);
            PortfolioViewModel.Isloading = false;
            PortfolioViewModel.IsInitialising = false;

            //8) Reset AIAgent
            AIAgentViewModel.HtmlUri = null;

            //5) Clear Kraken and Margin 

            KrakenViewModel.Clear();
            // The Kraken and margin views are cleared but not reloaded; they fill again on the
            // next sync or on their own load.
            MarginTradingViewModel.Clear();

            Navigator.SelectedTabIndex = 0;
        }

        /// <summary>
        /// Runs once from the constructor as the app's startup sequence. The coin list must be set
        /// before the portfolio and wallet loads. The loading overlay is hidden before the global
        /// data and the optional popups are handled, and the refresh loop starts last.
        /// </summary>
        private async Task InitialiseApp()
        {
            // Measures the whole startup so that the "App started" log line can report its
            // duration in milliseconds.
            var sw = Stopwatch.StartNew();
            try
            {
                Log.Debug("InitialiseApp: start");
                await LoadPortfolioLastUpdate();
                Log.Debug("InitialiseApp: LoadPortfolioLastUpdate done");
                //Collect data for the startup log message
                string userName = "NoUserName";
                try
                {
                    // If reading the user name throws, "NoUserName" stays in the startup log line.
                    userName = System.Environment.UserName;
                }
                catch (Exception ex)
                {
                }
                double screenWidth = App.PrimaryScreenWidth;
                double screenHeight = App.PrimaryScreenHeight;
                // The IP lookup, coin list fetch and global data load start together and overlap.
                // IP and coin list are awaited at once, while global data is awaited only after
                // the portfolio and wallet loads.
                var ipTask = Tools.GetInternetIp(Ioc.Default.GetService<HttpClient>());
                var coinListTask = evneRenWebAppService.GetCoinList();
                var globalDataTask = LoadGlobalData();
				var ip = await ipTask;
                Log.Debug("InitialiseApp: ipTask completed");
				var coinList = await coinListTask;
                // A count of -1 in this log line means the service returned a null list.
                Log.Debug($"InitialiseApp: coinListTask completed (count={coinList?.Count ?? -1})");
				// The coin list is handed to the coin service before any tab loads.
				coinGeckoService.SetCoinList(coinList);
                

                //Display initializing on the log area
                Dispatcher.BeginInvoke(() =>
                {
                    PortfolioViewModel.ActivityLog.Add($"Initializing portfolio");
                });

                //Load Portfolio
                Log.Debug("InitialiseApp: PortfolioViewModel.Load starting");
                // The argument true is also used by SwitchPortfolio and by the post-sync refresh,
                // while the "ReloadPortfolio" trigger passes false.
                await PortfolioViewModel.Load(true);
                Log.Debug("InitialiseApp: PortfolioViewModel.Load done");

                //Load Wallet
                Log.Debug("InitialiseApp: WalletViewModel.Load starting");
                await WalletViewModel.Load();
                Log.Debug("InitialiseApp: WalletViewModel.Load done");

                // Keep the loading overlay visible for 3 more seconds.
                await Task.Delay(3000);

                //Hide loading
                Dispatcher.BeginInvoke(() =>
                {
                    // This is queued to the Dispatcher because InitialiseApp can continue on a
                    // worker thread after its awaits.
                    PortfolioViewModel.Isloading = false;
                    PortfolioViewModel.IsInitialising = false;
                });

                Log.Debug("InitialiseApp: awaiting globalDataTask");
                // If LoadGlobalData throws, the exception surfaces here, and the catch below logs
                // it after the overlay is already hidden.
                await globalDataTask;
                Log.Debug("InitialiseApp: globalDataTask done");
				// The startup summary line contains the user name, version, license text, public
				// IP, screen size and elapsed startup time.
				Log.Info($"App started ({userName}, v{AboutViewModel.Version}, license={License}, ip={ip}, {screenWidth}x{screenHeight}, {sw.ElapsedMilliseconds}ms)");

                //Display selectportfolio popup
                if (SelectPortfolioViewModel.AppFirstStart)
                {
                    // On first start the portfolio selector popup is shown, and the
                    // required-update check is skipped for this run.
                    Dispatcher.BeginInvoke(() =>
                    {
                        // Open the popup that contains the SelectPortfolio usercontrol
                        MainPopupViewModel.DisplayPopup(SelectPortfolioViewModel);

                    });
                }
                else if (App.IsPackaged)
                {
                    // Only packaged builds ask AppUpdateViewModel whether an update is required; a
                    // true answer opens its popup.
                    if (await AppUpdateViewModel.CheckForRequiredUpdate())
                    {
                        Dispatcher.BeginInvoke(() =>
                        {
                            // Open the popup that contains the AppUpdate usercontrol
                            MainPopupViewModel.DisplayPopup(AppUpdateViewModel);
                        });
                    }
                }

                // The refresh loop is not started if any step above throws, because the catch
                // skips this line.
                LoadBackGroundWorker();
            }
            catch (Exception ex)
            {
                // The error is both logged directly and sent as an ErrorMessage, which the
                // registered handler logs again.
                BaseMvxViewModel.Log.Error(ex, "InitialiseApp threw: " + ex.Message);
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in InitialiseApp: {ex.Message}"));
            }
            finally
            {
                // Safety net: always drop the loading state, even if the init body threw.
                Dispatcher.BeginInvoke(() =>
                {
                    // The null check covers a PortfolioViewModel that the container could not
                    // resolve. This block runs on success and on failure, so the overlay is never
                    // left on.
                    if (PortfolioViewModel != null)
                    {
                        PortfolioViewModel.Isloading = false;
                        PortfolioViewModel.IsInitialising = false;
                    }
                });
            }
        }



        /// <summary>
        /// Reads the "lastUpdate" row from the user data table. It sets LastUpdate only when the
        /// value parses as a date with DateTime.TryParse. A missing row, an empty value or a parse
        /// failure leaves LastUpdate as it was.
        /// </summary>
        public async Task LoadPortfolioLastUpdate()
        {
            //Read the last update time saved in db
            string lastUpdate = await database.RunExclusiveAsync(() =>
            {
                return database.Instance.UserDatas
             .Where(d => d.Name == "lastUpdate")
             .FirstOrDefault()?.Value;
            });
            // UpdateAll writes the value with DateTime.Now.ToString(), which uses the current
            // culture, and TryParse reads it back with that same culture.
            if (!string.IsNullOrEmpty(lastUpdate) && DateTime.TryParse(lastUpdate, out var time))
            {
                LastUpdate = time;
            }
        }

        /// <summary>
        /// Belongs to the most recent LoadGlobalData call. Starting a new call cancels the previous
        /// source, so an older run stops at its next token check or delay.
        /// </summary>
        private CancellationTokenSource tokenGlobalDataSource;
        /// <summary>
        /// Fills GlobalDataInfos with four market summary rows. They are added one at a time, 500
        /// ms apart, so they appear in sequence.
        /// </summary>
        private async Task LoadGlobalData()
        {
            if (tokenGlobalDataSource != null)
            {
                tokenGlobalDataSource.Cancel();
            }
            tokenGlobalDataSource = new CancellationTokenSource();
            var token = tokenGlobalDataSource.Token;

            var glob = await evneRenWebAppService.GetGlobalData();
            // A call that has been replaced by a newer one returns here without touching the
            // collection.
            if (token.IsCancellationRequested)
                return;

            // The collection is created on first use and cleared on later calls, so the rows are
            // replaced rather than appended.
            if (GlobalDataInfos == null)
                GlobalDataInfos = new ObservableCollection<SimpleItemViewModel>();
            GlobalDataInfos.Clear();

            // A null result from the service leaves the collection empty.
            if (glob != null)
            {
                var itemsList = new List<SimpleItemViewModel>();
                // The total market cap comes from the "usd" entry and is shortened by Tools.ToKMB.
                var totalMarketCapFormated = Tools.ToKMB(glob.data.total_market_cap["usd"]);
                itemsList.Add(new SimpleItemViewModel("Total market cap", totalMarketCapFormated));
                // Dominance values are rounded to one decimal, so 52.347 becomes "52.3%". The
                // "btc" and "eth" keys are read directly from the percentage map.
                itemsList.Add(new SimpleItemViewModel("BTC dominance", Math.Round(glob.data.market_cap_percentage["btc"], 1) + "%"));
                itemsList.Add(new SimpleItemViewModel("ETH dominance", Math.Round(glob.data.market_cap_percentage["eth"], 1) + "%"));
                string weekNumber = "Week " + Tools.GetWeekNumber();
                // The fourth row shows today's date in the form "dddd dd.MM.yyyy", for example a
                // weekday name followed by 05.03.2025, with the week number from
                // Tools.GetWeekNumber as its value.
                itemsList.Add(new SimpleItemViewModel(DateTime.Now.ToString("dddd dd.MM.yyyy"), weekNumber));

                foreach (var item in itemsList)
                {
                    if (token.IsCancellationRequested)
                        return;
                    // Each add runs synchronously on the Dispatcher because a bound collection
                    // changes here. The delay that follows throws TaskCanceledException if this
                    // run is cancelled.
                    Dispatcher.Invoke(() => GlobalDataInfos.Add(item));
                    await Task.Delay(500, token);
                }
            }
        }

        private void CloseLicenseReminder()
        {
            // Hides the license reminder by setting the generated DisplayLicenseReminder property.
            DisplayLicenseReminder = false;
        }
        /// <summary>
        /// Each field marked [ObservableProperty] gets a generated public property with change
        /// notification, for example displayLicenseReminder becomes DisplayLicenseReminder.
        /// </summary>
        [ObservableProperty]

        private bool displayLicenseReminder;
        [ObservableProperty]
        private string licenseMessage;
        [ObservableProperty]
        private string license;
        /// <summary>
        /// The single-line status text. The UserMessage handler sets it per message, and UpdateAll
        /// sets it to "Full update finished" and then to empty.
        /// </summary>
        [ObservableProperty]
        private string userMessage;
        /// <summary>
        /// Counts user messages; it is reset to 0 at the start of each UpdateAll.
        /// </summary>
        [ObservableProperty]
        private int requestCount;
        /// <summary>
        /// Written only by the IsRecentlyUpdated setter.
        /// </summary>
        [ObservableProperty]
        private string updateAllToolTip;
        #region PopupSelectPortfolio



        private void AppUpdateViewModel_OnNewVersionFound(object sender, EventArgs e)
        {
            // Shows the app update view model in the main popup.
            MainPopupViewModel.DisplayPopup(AppUpdateViewModel);
        }

        #endregion

        [ObservableProperty]
        private ObservableCollection<SimpleItemViewModel> globalDataInfos;


        #region Background Worker

        /// <summary>
        /// Owned by LoadBackGroundWorker, and replaced on each restart of the refresh loop.
        /// </summary>
        CancellationTokenSource tokenSource;
        /// <summary>
        /// Starts as a fresh source so that the first UserMessage can cancel it without a null
        /// check. Each message then replaces it.
        /// </summary>
        CancellationTokenSource delayCts = new CancellationTokenSource();

        /// <summary>
        /// Starts a background loop that refreshes the last-update text and the portfolio's
        /// last-price display. It refreshes once immediately and then every 30 seconds. Calling it
        /// again cancels the running loop first.
        /// </summary>
        public void LoadBackGroundWorker()
        {

            if (tokenSource != null)
            {
                tokenSource.Cancel();
            }
            tokenSource = new CancellationTokenSource();

            // Task.Run keeps the loop off the UI thread; RefreshLastUpdateText and the portfolio
            // call marshal their own work to the Dispatcher.
            _ = Task.Run(async () =>
            {
                while (!tokenSource.IsCancellationRequested)
                {
                    RefreshLastUpdateText();
                    Dispatcher.BeginInvoke(() =>
                    {
                        PortfolioViewModel.RefreshLastPriceUpdate();
                    });
					try
					{
						// Cancelling the source makes this pending delay throw, and the loop
						// breaks at once instead of waiting out the 30 seconds.
						await Task.Delay(30000, tokenSource.Token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
                }
            }, tokenSource.Token);
        }


        #endregion

        #region popup and Main Tab



        /// <summary>
        /// Maps a requested view name to a popup view model and shows it. SelectPortfolio and
        /// DisplayAbout reuse the resolved singletons; every other name builds a new view model,
        /// with a new entity for add or the current selection for edit and delete. An unknown name
        /// shows nothing.
        /// </summary>
        private void MainPopupViewModel_OpenPopupRequested(object sender, string view)
        {
            BaseMvxViewModel.Log.Debug("#OpenPopup " + view);
            BaseMvxViewModel popUpVM = null;
            if (view == "SelectPortfolio")
            {
                // The selector's loading flag is cleared so that it opens in a usable state.
                SelectPortfolioViewModel.IsLoading = false;
                popUpVM = SelectPortfolioViewModel;
            }
            else if (view == "DisplayAbout")
            {
                popUpVM = AboutViewModel;
            }

            else if (view == "AddNewInvestment")
            {
                DbTrackedAsset newTrackedAsset = new DbTrackedAsset();
                popUpVM = new AddEditTrackedAssetViewModel(database, coinGeckoService, evneRenWebAppService, newTrackedAsset);
            }
            else if (view == "AddNewUserAddedAsset")
            {
                popUpVM = new AddEditUserAddedAssetViewModel(database, new DbUserAddedAsset(), coinGeckoService, evneRenWebAppService);
            }
            else if (view == "EditUserAddedAsset")
            {
                // Uses the wallet's current user-added asset as the entity to edit.
                popUpVM = new AddEditUserAddedAssetViewModel(database, WalletViewModel.SelectedUserAddedAsset, coinGeckoService, evneRenWebAppService);
            }
            else if (view == "DeleteUserAddedAsset")
            {
                popUpVM = new DeleteUserAddedAssetViewModel(database, WalletViewModel?.SelectedUserAddedAsset);
            }
            //Add Public key
            else if (view == "AddNewPublicKey")
            {
                popUpVM = new AddEditPublicKeyViewModel(database, evneRenWebAppService, new DbPublicKeyEntry(), coinGeckoService);
            }
            else if (view == "EditNewPublicKey")
            {
                // The `as` cast gives null when the wallet selection is not of this entry type,
                // and that null is passed to the popup.
                popUpVM = new AddEditPublicKeyViewModel(database, evneRenWebAppService, WalletViewModel.SelectedItem as DbPublicKeyEntry, coinGeckoService);
            }
            else if (view == "DeletePublicKey")
            {
                popUpVM = new DeletePublicKeyViewModel(database, WalletViewModel.SelectedItem as DbPublicKeyEntry);
            }

            //Add Exchange Connection
            else if (view == "AddNewExchangeConnection")
            {
                popUpVM = new AddEditExchangeConnectionViewModel(database, exchangesService, new DbExchangeConnection(), coinGeckoService);
            }
            else if (view == "EditNewExchangeConnection")
            {
                popUpVM = new AddEditExchangeConnectionViewModel(database, exchangesService, WalletViewModel.SelectedItem as DbExchangeConnection, coinGeckoService);
            }
            else if (view == "DeleteExchangeConnection")
            {
                popUpVM = new DeleteExchangeConnectionViewModel(database, WalletViewModel.SelectedItem as DbExchangeConnection);
            }


            //////For the investment type
            else if (PortfolioViewModel.SelectedInvestment != null)
            {

                // The branches below are reached only when a portfolio investment is selected.
                // With no selection, investment, target and historic-order requests show nothing.
                if (view == "EditInvestment")
                {
                    popUpVM = new AddEditTrackedAssetViewModel(database, coinGeckoService, evneRenWebAppService, PortfolioViewModel.SelectedInvestment?.DbTrackedAsset);
                }
                else if (view == "DeleteInvestment")
                {
                    popUpVM = new DeleteTrackedAssetViewModel(database, PortfolioViewModel.SelectedInvestment.DbTrackedAsset);
                }

                //Add asset target here
                else if (view == "AddNewAssetTarget")
                {
                    popUpVM = new AddEditAssetTargetViewModel(database, new DbAssetTarget(), this.PortfolioViewModel.SelectedInvestment.ShortName);
                }
                else if (view == "EditAssetTarget")
                {
                    popUpVM = new AddEditAssetTargetViewModel(database, PortfolioViewModel.SelectedInvestment.SelectedDbAssetTarget, this.PortfolioViewModel.SelectedInvestment.ShortName);
                }
                else if (view == "DeleteAssetTarget")
                {
                    popUpVM = new DeleteAssetTargetViewModel(database, PortfolioViewModel.SelectedInvestment.SelectedDbAssetTarget);
                }

                //Add historic order
                else if (view == "AddNewHistoricOrder")
                {
                    popUpVM = new AddEditHistoricOrderViewModel(database, new DbHistoricOrder(), this.PortfolioViewModel.SelectedInvestment.ShortName);
                }
                else if (view == "EditHistoricOrder")
                {
                    // Historic orders come from the portfolio's own SelectedDbHistoricOrder. The
                    // symbol passed is that of the selected investment.
                    popUpVM = new AddEditHistoricOrderViewModel(database, PortfolioViewModel.SelectedDbHistoricOrder, this.PortfolioViewModel.SelectedInvestment.ShortName);
                }
                else if (view == "DeleteHistoricOrder")
                {
                    popUpVM = new DeleteHistoricOrderViewModel(database, PortfolioViewModel.SelectedDbHistoricOrder);
                }

                else if (view == "EditInvestmentBalance")
                {


                    // Balances are not edited here. A yes/cancel popup offers to move to the
                    // wallet tab instead.
                    var EditBalancePopupViewModel = new PopupDataContextBaseViewModel
                    {
                        Title = "Open wallet page?",
                        Message = "Editing balance is done in the wallet tab.",
                        YesContent = "Go to wallet tab",
                        CancelContent = "Cancel"
                    };
                    // The bool passed to OnClose is true when the yes button was chosen; only then
                    // does the wallet tab open.
                    EditBalancePopupViewModel.OnClose += delegate (object s, bool e)
                    {
                        if (e)
                            //Open the wallet tab and select the current investment
                            Navigator.NavigateToWalletTab();

                    };
                    popUpVM = EditBalancePopupViewModel;
                }

            }

            // A null popUpVM here means the name was unknown or needed a selection that was
            // missing.
            if (popUpVM != null)
                MainPopupViewModel.DisplayPopup(popUpVM);
        }





        #endregion

        #region Save Portfolio

        /// <summary>
        /// Performs a full sync. It reads addresses and exchange connections in one exclusive read,
        /// then loads blockchain assets per address, in sequence. Exchange and Uniswap loads run in
        /// parallel. Results are merged into the asset, pending-order and historic-order tables on
        /// the Dispatcher. The tabs reload, the time is saved, and an error or new-assets popup may
        /// follow.
        /// </summary>
        public async Task UpdateAll()
        {
            var syncSw = Stopwatch.StartNew();
            BaseMvxViewModel.Log.Debug("UpdateAll");
            // Tracking events mark the start and the completion or failure of a sync, with its
            // duration.
            Tracking.Track("sync_started");
            //clear log entry 
            PortfolioViewModel.ActivityLog.Clear();
            // The activity log is emptied first, so it shows only this sync's messages.
            PortfolioViewModel.Isloading = true;
            ErrorMessages = new List<string>();
            RequestCount = 0;
            IsUpdating = true;
            SaveProgress = 5;

            // One exclusive read takes a snapshot of everything the loads need. The rest of the
            // sync works from these lists, not from the live tables.
            var (publicKeyEntries, knownShortNames, exchangeConnections, ethAddressesForUniswapV3) = await database.RunExclusiveAsync(() => {
                return (
                    database.Instance.PublicKeyEntries.ToList(),
                    database.Instance.TrackedAssets.Select(t => t.ShortName.ToLowerInvariant()).ToList(),
                    database.Instance.ExchangeConnections.ToList(),
                    database.Instance.PublicKeyEntries.Where(p => p.Blockchain == "ethereum").ToList()
                );
            });

            // Stablecoin symbols are appended to the tracked-asset short names.
            knownShortNames.AddRange(Tools.StableCoinList);
            // Stays empty if the sync fails before the assets are compared, so no new-assets popup
            // appears in that case.
            List<DbAsset> newAssets = new List<DbAsset>();

            // Reports a failed update and resets its flags.
            void SyncFailed(Exception ex)
            {
                // Resets the flags that the success path would otherwise clear, so the UI leaves
                // the updating state after a failure.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in update all {ex.Message}"));
                IsUpdating = false; //For the wallet data time update
                SaveProgress = 0;
                IsRecentlyUpdated = false;
                PortfolioViewModel.Isloading = false;
                Tracking.Track("sync_failed", new { error = ex.Message, durationMs = syncSw.ElapsedMilliseconds });
            }

            // The loading and comparison work runs on a thread-pool thread; only the database save
            // and tab refresh are sent back to the Dispatcher.
            await Task.Run(async () =>
            {
                SaveProgress = 11;
                try
                {
                    SaveProgress = 22;
                    List<Task> tasks = new List<Task>();
                    // Exchanges whose load returned an error. Their stored assets and pending
                    // orders are kept as they are during the save below.
                    var exchangesFailed = new HashSet<string>();

                    //load blockchainassets
                    List<DbBlockchainAsset> blockchainAssetsFounds = new List<DbBlockchainAsset>();
                    // Addresses whose assets were loaded without error. Only these
                    // addresses get their stored positions pruned during the sync.
                    var addressesLoadedOk = new HashSet<(string address, string blockchain)>();

                    foreach (var item in publicKeyEntries)
                    {
                        // Addresses are loaded one at a time. A null result means that address
                        // failed: its assets are not added, and its stored rows are kept during
                        // pruning.
                        var blockchainAssets = await evneRenWebAppService.LoadBlockchainAssets(item);
                        if (blockchainAssets != null)
                        {
                            blockchainAssetsFounds.AddRange(blockchainAssets);
                            addressesLoadedOk.Add((item.Address, item.Blockchain));
                        }
                    }
                    //synch all the tables of type BlockchainAsset
                    await database.RunExclusiveAsync(() =>
                    {
                        // Sorts blockchain assets into update, insert or delete under the database
                        // lock, using only the addresses that loaded.
                        SynchroniseListOfBlockchainAsset(blockchainAssetsFounds, database.Instance.BlockchainAssets, addressesLoadedOk);

                    });
                    //User Added is stored in the database directly

                    //Initialise the historics orders and Exchanges
                    //Clear all historic assets retreive before
                    exchangesService.ClearData();
                    // ClearData runs first so that the exchange service's assets, pending orders
                    // and historic orders hold only this sync's data. Connection names must match
                    // exactly, for example "Kraken Futur"; any other name is ignored.
                    foreach (var item in exchangeConnections)
                    {
                        //take the BitfinexAPIkeyandSecret if exists
                        if (item.Name == "Bitfinex")
                        {
                            Task bitFinexTask = exchangesService.LoadBitfinexAssets(item.Key, item.Secret).
                                ContinueWith(er => {
                                    // A non-null result from a load is an error with Message and
                                    // Code. It adds an error entry, marks the exchange as failed
                                    // so its stored data is kept, and logs the text.
                                    if (er.Result != null)
                                    {
                                        var errorMsg = $"Cannot load Bitfinex exchange. Error message: {er.Result.Message} Code: {er.Result.Code} ";
                                        // The list and the failed set are updated under one lock,
                                        // so parallel continuations cannot interleave their adds.
                                        lock (ErrorMessages) { ErrorMessages.Add(errorMsg); exchangesFailed.Add(item.Name); }
                                        WeakReferenceMessenger.Default.Send(new LogMessage(errorMsg));
                                    }
                                });
                            tasks.Add(bitFinexTask);
                        }
                        if (item.Name == "Kraken")
                        {
                            Task krakenTask = exchangesService.LoadKrakenAssets(item.Key, item.Secret).
                                ContinueWith(er => {
                                    if (er.Result != null)
                                    {
                                        var errorMsg = $"Cannot load Kraken exchange. Error message: {er.Result.Message} Code: {er.Result.Code} ";
                                        lock (ErrorMessages) { ErrorMessages.Add(errorMsg); exchangesFailed.Add(item.Name); }
                                        WeakReferenceMessenger.Default.Send(new LogMessage(errorMsg));
                                    }
                                });
                            tasks.Add(krakenTask);
                        }
                        if (item.Name == "Binance")
                        {
                            Task binanceTask = exchangesService.LoadBinanceAssets(item.Key, item.Secret)
                                .ContinueWith(er => {
                                    if (er.Result != null)
                                    {
                                        var errorMsg = $"Cannot load Binance exchange. Error message: {er.Result.Message} Code: {er.Result.Code} ";
                                        lock (ErrorMessages) { ErrorMessages.Add(errorMsg); exchangesFailed.Add(item.Name); }
                                        WeakReferenceMessenger.Default.Send(new LogMessage(errorMsg));
                                    }
                                });
                            tasks.Add(binanceTask);
                        }
                        if (item.Name == "Mexc")
                        {
                            Task mexcTask = exchangesService.LoadMexcAssets(item.Key, item.Secret)
                                .ContinueWith(er => {
                                    if (er.Result != null)
                                    {
                                        var errorMsg = $"Cannot load Mexc exchange. Error message: {er.Result.Message} Code: {er.Result.Code} ";
                                        lock (ErrorMessages) { ErrorMessages.Add(errorMsg); exchangesFailed.Add(item.Name); }
                                        WeakReferenceMessenger.Default.Send(new LogMessage(errorMsg));
                                    }
                                });
                            tasks.Add(mexcTask);
                        }
                        if (item.Name == "Kraken Futur")
                        {
                            Task krakenFuturTask = exchangesService.LoadKrakenFuturAssets(item.Key, item.Secret)
                                .ContinueWith(er => {
                                    if (er.Result != null)
                                    {
                                        var errorMsg = $"Cannot load Kraken Futur exchange. Error message: {er.Result.Message} Code: {er.Result.Code} ";
                                        lock (ErrorMessages) { ErrorMessages.Add(errorMsg); exchangesFailed.Add(item.Name); }
                                        WeakReferenceMessenger.Default.Send(new LogMessage(errorMsg));
                                    }
                                });
                            tasks.Add(krakenFuturTask);
                        }

                    }

                    //Load Uniswap historic orders
                    foreach (var item in ethAddressesForUniswapV3)
                    {
                        // One Uniswap V3 history load starts per "ethereum" address. Its results
                        // are read from uniswapService.HistoricOrders after WhenAll.
                        Task uniswaptask = uniswapService.LoadUniswapV3Transactions(item.Address);
                        tasks.Add(uniswaptask);
                    }


                    // Waits for every exchange and Uniswap task before the results are compared or
                    // saved.
                    await Task.WhenAll(tasks.ToArray());
                    // Found assets whose short name is neither tracked nor a stablecoin are offered
                    // in the NewAssetsFound popup below.
                    newAssets = blockchainAssetsFounds.Concat<DbAsset>(exchangesService.Assets)
                        .Where(a => a?.ShortName != null && !knownShortNames.Contains(a.ShortName.ToLowerInvariant()))
                        .DistinctBy(a => a.ShortName.ToLowerInvariant()).ToList();

                    //Save the exchange data and refresh the portfolio
                    Dispatcher.BeginInvoke(async () =>
                    {
                        try
                        {
                            // The exchange assets and orders are written in one exclusive block,
                            // and SaveChanges runs twice: once after assets and pending orders,
                            // and again after historic orders.
                            await database.RunExclusiveAsync(() =>
                            {
                                // Exchanges in exchangesFailed are skipped when stale rows are
                                // pruned.
                                SynchroniseListOfExchangeAsset(exchangesService.Assets, database.Instance.ExchangeAssets, exchangesFailed);
                                // Pending orders are fully replaced each sync rather than merged.
                                // Orders that have since been filled or cancelled disappear; those of an
                                // exchange that failed to load are kept as they were.
                                database.Instance.PendingOrders.RemoveRange(database.Instance.PendingOrders.Where(o => !exchangesFailed.Contains(o.Exchange)));
                                database.Instance.PendingOrders.AddRange(exchangesService.PendingOrders.Where(o => !exchangesFailed.Contains(o.Exchange)));
                                database.Instance.SaveChanges();
                                // Exchange orders are merged before Uniswap orders; the final
                                // SaveChanges stores both.
                                MergeHistoricOrderIntoDB(exchangesService.HistoricOrders);
                                MergeHistoricOrderIntoDB(uniswapService.HistoricOrders);
                                database.Instance.SaveChanges();
                            });

                            //Refresh Portfolio 
                            await PortfolioViewModel.Load(true);

                            //Refresh Wallet
                            WalletViewModel.Load();
                            // The margin tab reloads only when the Bitfinex margin positions list
                            // is not null.
                            if (MarginTradingViewModel != null && exchangesService.BitfinexMarginPositions != null)
                            {
                                MarginTradingViewModel.Load();
                            }

                            UserMessage = "Full update finished";

                            // Move the progress bar up to 100% over about 3 seconds
                            if (SaveProgress == 0)
                                SaveProgress = 1;
                            // The ramp spreads about 3 seconds over the remaining steps. For
                            // example, at 30 the delay is 3000 / 70, about 42.9 ms, cast to 42,
                            // and there are 70 steps. At more than 100 the delay turns negative
                            // and is set to 1, and the loop does not run.
                            double delay = 3000 / (100 - SaveProgress);
                            if (delay < 0)
                                delay = 1;
                            while (SaveProgress < 100)
                            {
                                await Task.Delay((int)delay);
                                SaveProgress++;
                            }

                            // Setting LastUpdate refreshes the text. It is also saved below so
                            // that LoadPortfolioLastUpdate can read it at the next start or
                            // portfolio switch.
                            LastUpdate = DateTime.Now;

                            //Save the last modified date

                            await database.RunExclusiveAsync(() =>
                            {
                                // Upserts the single "lastUpdate" row: it is created on the first
                                // sync and overwritten afterwards.
                                var userData = database.Instance.UserDatas
                                .Where(d => d.Name == "lastUpdate")
                                .FirstOrDefault();
                                if (userData == null)
                                {
                                    userData = new DbUserData()
                                    {
                                        Name = "lastUpdate",
                                        Value = DateTime.Now.ToString()
                                    };
                                    database.Instance.UserDatas.Add(userData);
                                }
                                else
                                {
                                    userData.Value = DateTime.Now.ToString();
                                }
                                database.Instance.SaveChanges();

                            });
                            // Mark as recently updated
                            IsRecentlyUpdated = true;
                            // SaveProgress is set to 100 and then straight to 0; the bar is reset
                            // for the next sync.
                            SaveProgress = 100;
                            TimeSinceLastUpdate = "Recently";

                            SaveProgress = 0;
                            IsUpdating = false;
                            PortfolioViewModel.Isloading = false;

                            // The activity log and status line are cleared once the sync has
                            // finished.
                            PortfolioViewModel.ActivityLog.Clear();
                            // Ensure user log message is cleared after update-all
                            UserMessage = string.Empty;
                            Tracking.Track("sync_completed", new
                            {
                                durationMs = syncSw.ElapsedMilliseconds,
                                errorCount = ErrorMessages.Count,
                                investmentCount = PortfolioViewModel.Investments?.Count ?? 0
                            });
                        }
                        catch (Exception ex)
                        {
                            // The catch below does not see a failure in this dispatched step, so
                            // it is reported here the same way.
                            SyncFailed(ex);
                        }
                    });
                }
                catch (Exception ex)
                {
                    // Catches failures from the loads and the comparison. Failures in the
                    // dispatched save step are caught inside that step.
                    SyncFailed(ex);
                }

                // BeginInvoke above only queues the save, so this check runs right after the loads
                // without waiting for it. Errors take priority; the new-assets popup opens only
                // when no exchange reported an error.
                if (ErrorMessages.Count > 0)
                {
                    //Open the error popup
                    var popUpVM = new ErrorViewModel(ErrorMessages);
                    popUpVM.OnClose += (s, e) =>
                    {
                        MainPopupViewModel.HidePopup();
                    };
                    MainPopupViewModel.DisplayPopup(popUpVM);
                }
                else if (newAssets.Count > 0)
                {
                    // Offers the untracked assets found in this sync. NewAssetsFoundViewModel
                    // receives the database to act on them.
                    MainPopupViewModel.DisplayPopup(new NewAssetsFoundViewModel(database, newAssets, coinGeckoService));
                }
            });
        }
        /// <summary>
        /// Finds a CoinGecko id for a blockchain asset being inserted. It tries a stored peer on
        /// the same chain with the same symbol, ignoring case; then a tracked asset on the same
        /// chain; then any tracked asset with that symbol. A chain match in step 2 ends the search
        /// even when its id is null.
        /// </summary>
        private string ResolveCoingeckoApiId(DbBlockchainAsset srcAsset, Microsoft.EntityFrameworkCore.DbSet<DbBlockchainAsset> destination)
        {
            var normalizedSymbol = srcAsset.ShortName.ToLower();

            // 1. Peer match: another imported blockchain asset with the same chain+symbol that already
            //    has a resolved CoinGecko id. Chain-scoped to prevent collisions between tokens that
            //    share a ticker across different chains.
            var peerAsset = destination
                .FirstOrDefault(a => a.Blockchain == srcAsset.Blockchain
                                  && a.ShortName.ToLower() == normalizedSymbol
                                  && a.CoingeckoApiId != null && a.CoingeckoApiId != "");
            // A DbSet query reads the stored rows, so assets added earlier in the same loop and
            // not yet saved are not found as peers.
            if (peerAsset != null)
                return peerAsset.CoingeckoApiId;

            // 2. TrackedAssets match (chain-scoped first, then symbol-only as a last resort).
            var trackedAssetMatch = database.Instance.TrackedAssets
                .FirstOrDefault(t => t.ShortName.ToLower() == normalizedSymbol && t.Blockchain == srcAsset.Blockchain);
            if (trackedAssetMatch != null)
                return trackedAssetMatch.CoingeckoApiId;

            // Returns null when no tracked asset has the symbol, and the asset is then added
            // without an id.
            return database.Instance.TrackedAssets
                .FirstOrDefault(t => t.ShortName.ToLower() == normalizedSymbol)?.CoingeckoApiId;
        }

        /// <summary>
        /// Merges loaded blockchain assets into the stored set. Rows are keyed by Address,
        /// Blockchain, ShortName and Storage; matches are updated, new keys are inserted, and
        /// stored keys absent from source are deleted. Deletion applies only to addresses in
        /// addressesLoadedOk. Saves once at the end, and also after any duplicate cleanup.
        /// </summary>
        private void SynchroniseListOfBlockchainAsset(IEnumerable<DbBlockchainAsset> source, Microsoft.EntityFrameworkCore.DbSet<DbBlockchainAsset> destination, HashSet<(string address, string blockchain)> addressesLoadedOk)
        {
            // Add new or update existing items
            foreach (var srcAsset in source)
            {
                // Sources with a null address, chain or short name are neither stored nor used as
                // keys for pruning.
                if (srcAsset != null && srcAsset.Address != null && srcAsset.Blockchain != null && srcAsset.ShortName != null)
                {
                    // Rows are keyed by Address, Blockchain, ShortName and Storage. If two or more
                    // rows share a key, all of them are removed and saved, so the lookup below
                    // starts clean and the source asset is added again as one new row.
                    var duplicatesItems = destination.Where(a => a.Address == srcAsset.Address &&
                                                                 a.Blockchain == srcAsset.Blockchain &&
                                                                 a.ShortName == srcAsset.ShortName &&
                                                                 a.Storage == srcAsset.Storage);
                    // With two or more matching rows, all of them are deleted and saved. The
                    // lookup below then finds nothing, and the source asset is inserted as one
                    // fresh row.
                    if (duplicatesItems != null && duplicatesItems.Count() > 1)
                    {
                        destination.RemoveRange(duplicatesItems);
                        database.Instance.SaveChanges();
                    }
                    var dstAsset = destination.FirstOrDefault(a => a.Address == srcAsset.Address &&
                                                                a.Blockchain == srcAsset.Blockchain &&
                                                                a.ShortName == srcAsset.ShortName &&
                                                                a.Storage == srcAsset.Storage);
                    if (dstAsset != null)
                    {
                        // Update existing item
                        dstAsset.CoinCount = srcAsset.CoinCount;
                        dstAsset.Data = srcAsset.Data;
                        // Storage is part of the key, so assigning it here leaves the value
                        // unchanged.
                        dstAsset.Storage = srcAsset.Storage;
                    }
                    else
                    {
                        // Add new item, resolving its CoingeckoApiId if it is still unset
                        if (string.IsNullOrEmpty(srcAsset.CoingeckoApiId))
                        {
                            // The id is resolved only for inserted assets whose id is empty;
                            // existing rows keep their stored id.
                            srcAsset.CoingeckoApiId = ResolveCoingeckoApiId(srcAsset, destination);
                        }
                        destination.Add(srcAsset);
                    }
                }
            }

            // Remove deleted items
            var set = new HashSet<(string, string, string, string)>(source.Where(s => s != null && s.Address != null && s.Blockchain != null && s.ShortName != null)
                .Select(s => (s.Address, s.Blockchain, s.ShortName, s.Storage)));
            // For example, if address A on "ethereum" loaded with ETH and USDC, a stored A row for
            // DAI is deleted. Rows for an address whose load returned null stay as they are. A
            // null addressesLoadedOk turns off that protection.
            foreach (var item in destination.ToList())
            {
                // Skip deletion for any address that was not loaded successfully this cycle,
                // so the stored positions are kept.
                if (addressesLoadedOk != null && !addressesLoadedOk.Contains((item.Address, item.Blockchain)))
                    continue;

                // The tuple comparison is exact and case-sensitive on all four parts.
                if (!set.Contains((item.Address, item.Blockchain, item.ShortName, item.Storage)))
                {
                    destination.Remove(item);
                }
            }
            database.Instance.SaveChanges();
        }

        /// <summary>
        /// Merges exchange assets keyed by Context, Exchange and ShortName. It updates CoinCount
        /// and CurrentUSDValue, inserts new keys, and deletes stored rows missing from the source
        /// unless their exchange failed this cycle. Saves once at the end.
        /// </summary>
        private void SynchroniseListOfExchangeAsset(IEnumerable<DbExchangeAsset> source, Microsoft.EntityFrameworkCore.DbSet<DbExchangeAsset> destination, HashSet<string> exchangesFailed)
        {
            // Add new or update existing items
            foreach (var srcAsset in source)
            {
                // Only the exchanges that loaded contribute sources, since ClearData ran before
                // the loads.
                var dstAsset = destination.FirstOrDefault(a => a.Context == srcAsset.Context &&
                                                               a.Exchange == srcAsset.Exchange &&
                                                               a.ShortName == srcAsset.ShortName);

                if (dstAsset != null)
                {
                    // Update existing item
                    dstAsset.CoinCount = srcAsset.CoinCount;
                    // Only the count and the USD value are updated; the other fields on the stored
                    // row keep their values.
                    dstAsset.CurrentUSDValue = srcAsset.CurrentUSDValue;


                }
                else
                {
                    // Add new item
                    destination.Add(srcAsset);
                }
            }

            // Remove deleted items
            var set = new HashSet<(string context, string exchange, string shortname)>(source.Select(s => (s.Context, s.Exchange, s.ShortName)));
            // Stored rows of an exchange that loaded without error but returned no such asset are
            // deleted, as are rows of exchanges with no connection left.
            foreach (var item in destination.ToList())
            {
                // Skip deletion for any exchange that failed to load this cycle, so its stored
                // assets are kept.
                if (exchangesFailed.Contains(item.Exchange))
                    continue;

                if (!set.Contains((item.Context, item.Exchange, item.ShortName)))
                {
                    destination.Remove(item);
                }
            }
            database.Instance.SaveChanges();
        }

        /// <summary>
        /// Merges historic orders without saving; the caller calls SaveChanges. An order matches on
        /// Symbol, Exchange, ExecutedTime and ExecutedAmount. Unmatched orders are inserted and
        /// logged, while matched orders are overwritten unless the user added them.
        /// </summary>
        private void MergeHistoricOrderIntoDB(IEnumerable<DbHistoricOrder> historicOrders)
        {
            // Add new or update existing items
            foreach (DbHistoricOrder item in historicOrders)
            {
                // The match is made against stored rows, so two identical orders in one batch are
                // both treated as new and both inserted.
                DbHistoricOrder dblItem = database.Instance.HistoricOrders.Where(i => i.Symbol == item.Symbol 
                                                                            && i.Exchange == item.Exchange 
                                                                            && i.ExecutedTime == item.ExecutedTime
                                                                            && i.ExecutedAmount == item.ExecutedAmount).FirstOrDefault();
                if (dblItem == null)
                {
                    //New historic order : insert it in db
                    WeakReferenceMessenger.Default.Send(new LogMessage($"New history order found: {item.Symbol} {item.ExecutedTime} {item.Direction} on { item.Exchange} amount= {item.ExecutedAmount}"));
                    database.Instance.HistoricOrders.Add(item);
                }
                else
                {
                    // User-added orders are never overwritten by imported data.
                    if (!dblItem.IsUserAdded)
                    {
                        // The four key fields are assigned values equal to those they were matched
                        // on. Only fees, Context and Direction can actually change.
                        dblItem.Symbol = item.Symbol;
                        dblItem.Exchange = item.Exchange;
                        dblItem.ExecutedAmount = item.ExecutedAmount;
                        dblItem.ExecutedTime = item.ExecutedTime;
                        dblItem.fees = item.fees;
                        dblItem.Context = item.Context;
                        dblItem.Direction = item.Direction;
                    }
                }
            }
        }
        #endregion

    }
}
