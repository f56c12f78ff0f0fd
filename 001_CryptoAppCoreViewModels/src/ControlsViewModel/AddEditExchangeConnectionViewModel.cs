/*
 * Popup view model for adding or editing an exchange API key and choosing which of that exchange's
 * assets to store. LoadAssets picks an exchange-specific loader by the connection's Name and lists
 * every loaded asset as ticked. Validate then checks for a duplicate key and replaces the stored
 * assets for that exchange name with the ticked ones, after filling missing fields from CoinGecko.
 * It also registers tracked assets for short names that are new, and commits everything in one
 * SaveChanges. Assets is null until LoadAssets runs, so a save without a load keeps the stored
 * assets and only writes the connection.
 */
using System.Collections.Generic;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoExchange.Net.Objects;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class AddEditExchangeConnectionViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        IExchangesService exchangesService;
        ICoinGeckoService coinGeckoService;

        /// <summary>
        /// Exchange names offered for selection; LoadAssets compares the chosen Name against these
        /// exact strings.
        /// </summary>
        [ObservableProperty]
        List<string> exchangeList;


        [ObservableProperty]
        System.Collections.ObjectModel.ObservableCollection<SimpleItemViewModel> assets;
                
        [ObservableProperty]
        string saveProgress;

        public AsyncRelayCommand LoadAssetsCommand { get; protected set; }
        public bool IsAddingNewItem { get; private set; }

        public DbExchangeConnection DbExchangeConnection { get; }

        public AddEditExchangeConnectionViewModel(IDBContextWrapper db,
           IExchangesService exchangesService, DbExchangeConnection exchangeConnection,
            ICoinGeckoService coinGeckoService)
        {
            this.db = db;
            this.exchangesService = exchangesService;
            this.coinGeckoService = coinGeckoService;
            // The command calls this class's own Validate, which adds the duplicate check and the
            // asset replacement.
            ValidateCommand = new AsyncRelayCommand(() => Validate());
            LoadAssetsCommand = new AsyncRelayCommand(() => LoadAssets());

            if (exchangeConnection.Id == 0)
            {
                IsAddingNewItem = true;
                ValidateButtonText = "Add";
                Title = "Add new exchange API key";
            }
            else
            {
                IsAddingNewItem = false;
                ValidateButtonText = "Save";
                Title = "Edit exchange API key";
            }

            DbExchangeConnection = exchangeConnection;
            // A name outside this list matches no loader in LoadAssets, so nothing is loaded for
            // it.
            ExchangeList = new List<string>() { "Bitfinex", "Kraken","Kraken Futur", "Binance","Mexc" };
        }

        private async Task LoadAssets()
        {
            ErrorMessage = null;
            // Assets is replaced with an empty collection before loading, so a failed load leaves
            // it empty rather than null. Saving after that removes the stored assets for this
            // exchange name and adds none.
            Assets = new();

            IsLoading = true;
            // Cleared before loading so that exchangesService.Assets, read after the call,
            // reflects this load.
            exchangesService.ClearData();

            // res stays null when no name matches, so an unmatched name produces no error and goes
            // on to list whatever the service holds.
            Error res = null;

            if (DbExchangeConnection.Name == "Bitfinex")
            {
                res = await exchangesService.LoadBitfinexAssets(DbExchangeConnection.Key, DbExchangeConnection.Secret);
            }

            if (DbExchangeConnection.Name == "Kraken")
            {
                res = await exchangesService.LoadKrakenAssets(DbExchangeConnection.Key, DbExchangeConnection.Secret);
            }

            if (DbExchangeConnection.Name == "Binance")
            {
                res = await exchangesService.LoadBinanceAssets(DbExchangeConnection.Key, DbExchangeConnection.Secret);
            }

            if (DbExchangeConnection.Name == "Mexc")
            {
                res = await exchangesService.LoadMexcAssets(DbExchangeConnection.Key, DbExchangeConnection.Secret);
            }
            
            if (DbExchangeConnection.Name == "Kraken Futur")
            {
                res = await exchangesService.LoadKrakenFuturAssets(DbExchangeConnection.Key, DbExchangeConnection.Secret);
            }
            
            // Any non-null Error shows its message and code, and the method stops with Assets
            // still empty.
            if (res is not null)
            {
                ErrorMessage = $"Cannot load this exchange. Error message: {res.Message} Code: {res.Code} ";
                IsLoading = false;
                return;
            }

            foreach (DbAsset asset in exchangesService.Assets)
            {
                SimpleItemViewModel simpleItemVM = new SimpleItemViewModel();
                simpleItemVM.Model = asset;
                // Each asset starts ticked, so by default all loaded assets are saved.
                simpleItemVM.IsSelected = true;
                Assets.Add(simpleItemVM);
            }

            IsLoading = false;
        }

        public async Task Validate()
        {
            ErrorMessage = null;
            IsLoading = true;
            
            SaveProgress = string.Empty;

            await Task.Delay(1000);

            // SaveProgress is display text; it jumps to 5% after the first one-second delay.
            SaveProgress = "5%";

            if (IsAddingNewItem)
            {
                // A key and secret pair already stored on any connection blocks the add. Edit mode
                // skips this check, so an edited connection keeps its own pair.
                if (db.Instance.ExchangeConnections.Where(c => c.Key == DbExchangeConnection.Key && c.Secret == DbExchangeConnection.Secret).FirstOrDefault() is not null)
                {
                    ErrorMessage = "This API key already exists.";
                    IsLoading = false;
                    SaveProgress = string.Empty;
                    return;
                }

                WeakReferenceMessenger.Default.Send(new LogMessage("Adding new ExchangeConnection  " + DbExchangeConnection.Name));
                Tracking.Track("exchange_connection_added", new { DbExchangeConnection.Name });
                db.Instance.ExchangeConnections.Add(DbExchangeConnection);
            }

            // All stored assets for this exchange name are replaced, including those from other
            // connections with the same name; with no loaded list they are kept.
            var exchangeAssetsToDelete = db.Instance.ExchangeAssets.Where(b => b.Exchange == DbExchangeConnection.Name);

            if (Assets is not null)
            {
                db.Instance.ExchangeAssets.RemoveRange(exchangeAssetsToDelete);
                foreach (var item in Assets)
                {
                    // The percentage is taken before the item is handled, so the last item never
                    // shows 100%. For example, with 4 assets and the item at index 1: 1 / 4 * 100
                    // = 25, shown as "25%"; the last item shows "75%".
                    SaveProgress = $"{double.Round((double)Assets.IndexOf(item) / Assets.Count * 100, 0)}%";

                    if (item.IsSelected)
                    {
                        // Fills missing asset fields such as Blockchain and CoingeckoApiId from
                        // CoinGecko, passing App.cachingTimeForCoinData as the caching time.
                        await coinGeckoService.FillAssetMissingFields(item.Model, App.cachingTimeForCoinData);

                        if (string.IsNullOrEmpty(item.Model.Blockchain))
                        {
                            // A missing blockchain stops the save with a message; the deletions
                            // and additions above stay pending until the user saves again or
                            // cancels.
                            ErrorMessage = $"No blockchain found for {item.Model.ShortName}: untick it to save the others.";
                            IsLoading = false;
                            SaveProgress = string.Empty;
                            return;
                        }

                        db.Instance.ExchangeAssets.Add(item.Model as DbExchangeAsset);

                        // Both the stored rows and the context's pending local additions are
                        // checked, so two items with the same short name in this loop add only one
                        // tracked asset. The comparison lowercases both sides, so "BTC" and "btc"
                        // count as the same.
                        if (db.Instance.TrackedAssets.FirstOrDefault(t => t.ShortName.ToLower() == item.Model.ShortName.ToLower()) is null
                            && db.Instance.TrackedAssets.Local.FirstOrDefault(t => t.ShortName?.ToLower() == item.Model.ShortName.ToLower()) is null)
                        {
                            // Without a CoinGecko id no tracked asset is created and the user is
                            // asked to set it by hand, but the exchange asset itself is still
                            // saved.
                            if (string.IsNullOrEmpty(item.Model.CoingeckoApiId))
                            {
                                WeakReferenceMessenger.Default.Send(new UserMessage("You need to specify the coingecko ID manually for " + item.Model.ShortName));
                                WeakReferenceMessenger.Default.Send(new LogMessage("Coingecko ID not found for " + item.Model.ShortName));
                            }
                            else
                            {
                                db.Instance.TrackedAssets.Add(new DbTrackedAsset()
                                {
                                    ShortName = item.Model.ShortName,
                                    Blockchain = item.Model.Blockchain,
                                    CoingeckoApiId = item.Model.CoingeckoApiId
                                });
                            }
                        }
                    }
                }
            }

            // One SaveChanges commits the new connection, the removals and the additions together.
            db.Instance.SaveChanges();

            // Both reload triggers are sent only after the save, so receivers reload from the
            // saved data.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbExchangeConnection, "ReloadPortfolio"));
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbExchangeConnection, "ReloadWallet"));

            // Keeps the popup open for one more second after saving before it is closed through
            // the base class.
            await Task.Delay(1000);

            base.Validate();

            IsLoading = false;
        }

        public override Task Cancel()
        {
            // Rolling back also discards the removals and additions a stopped Validate left
            // pending.
            db.Instance.RollBack();
            return base.Cancel();
        }
    }
}
