/*
 * Backs the popup that adds or edits a watched blockchain address and picks which of its assets to
 * keep. Choosing a blockchain refreshes the help text and links. LoadAssets asks the web service
 * for the address's assets and wraps each one in an unselected SimpleItemViewModel. Validate
 * rejects a duplicate new entry, replaces the stored assets for that address and chain with the
 * selected ones, completes them through the CoinGecko service, registers unknown coins as tracked
 * assets, saves once, and asks wallet and portfolio to reload. If LoadAssets never ran, Assets is
 * still null and Validate leaves the stored assets untouched.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class AddEditPublicKeyViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        /// <summary>
        /// Supplies the asset list for an address and chain in LoadAssets.
        /// </summary>
        IEvneRenWebAppService evneRenWebAppService;
        /// <summary>
        /// Used in Validate to fill in missing fields of each selected asset before it is stored.
        /// </summary>
        ICoinGeckoService coinGeckoService;
        [ObservableProperty]
        List<string> blockchainList;
        [ObservableProperty]
        ObservableCollection<SimpleItemViewModel> assets;
        [ObservableProperty]
        string? infoMessage;
        [ObservableProperty]
        Dictionary<string, string>? links;
        public AsyncRelayCommand LoadAssetsCommand { get; protected set; }
        public bool IsAddingNewItem { get; private set; }

        public DbPublicKeyEntry DbPublicKeyEntry { get; }
        private string? selectedBlockchain;
        /// <summary>
        /// The setter goes through SetProperty for change notification, then rebuilds InfoMessage
        /// and Links for the new chain.
        /// </summary>
        public string? SelectedBlockchain
        {
            get
            {
                return selectedBlockchain;
            }
            set
            {
                SetProperty(ref selectedBlockchain, value);
                DisplayInfoMessage();
            }
        }

        /// <summary>
        /// Builds a fresh dictionary on each call, so assigning Links always counts as a change.
        /// Only bitcoin and bitcoin-cash get a message and two help links; every other chain ends
        /// with an empty message and no links.
        /// </summary>
        void DisplayInfoMessage()
        {
            InfoMessage = string.Empty;
            var links = new Dictionary<string, string>();
            //based on SelectedBlockchain generate the correct info

            if (SelectedBlockchain == "bitcoin" || SelectedBlockchain == "bitcoin-cash")
            {
                InfoMessage ="Support as well extended address, xpub format.";
                links.Add("How to find my public xpub key on Ledger?", "https://support.ledger.com/hc/en-us/articles/360011069619-Extended-public-key-xPub-?docs=true");
                links.Add("How to convert my ypub public extended address into xpub?", "https://key-converter.example/");
            }

            Links = links;
            
        }
        [ObservableProperty]
        string? saveProgress;

        public AddEditPublicKeyViewModel(IDBContextWrapper db,IEvneRenWebAppService evneRenWebAppService, DbPublicKeyEntry publicKeyEntry, ICoinGeckoService coinGeckoService)
        {
            this.db = db;
            this.evneRenWebAppService = evneRenWebAppService;
            this.coinGeckoService = coinGeckoService;
            // Both commands wrap the async methods so the view can bind to them.
            ValidateCommand = new AsyncRelayCommand(() => Validate());
            LoadAssetsCommand = new AsyncRelayCommand(() => LoadAssets());
            // An Id of 0 means the entry is not stored yet and switches the popup to add mode.
            if (publicKeyEntry.Id == 0)
            {
                this.IsAddingNewItem = true;
                ValidateButtonText = "Add";
                Title = $"Add new public key";
            }
            else
            {
                this.IsAddingNewItem = false;
                ValidateButtonText = "Save";
                Title = $"Edit public key";
            }
            this.DbPublicKeyEntry = publicKeyEntry;
            // Sets the backing field instead of the property, so the info is built once by the
            // explicit DisplayInfoMessage call below rather than by the setter.
            this.selectedBlockchain = publicKeyEntry.Blockchain;
            // Lowercase identifiers. DisplayInfoMessage compares against "bitcoin" and
            // "bitcoin-cash" exactly, so the casing here matters.
            this.BlockchainList = new List<string>() {"bitcoin","ethereum", "bitcoin-cash", "neo", "litecoin", "qtum", "stellar", "bnb","pulsechain","arbitrum","polygon" };
            DisplayInfoMessage();


        }

        private async Task LoadAssets()
        {
            // Both an address and a chain are required before any service call; otherwise nothing
            // is loaded or cleared.
            if (string.IsNullOrEmpty(this.DbPublicKeyEntry.Address) || string.IsNullOrEmpty(this.SelectedBlockchain))
            {
                ErrorMessage = "Please fill the address and select a blockchain";
                return;
            }
            ErrorMessage = null;
            // Assets is replaced before loading, so the previous list disappears even if the load
            // fails. In that case it stays as this empty collection.
            Assets = new ObservableCollection<SimpleItemViewModel>();
            IsLoading = true;
            // The service receives the whole entry, so the chosen chain is copied onto it first.
            this.DbPublicKeyEntry.Blockchain = this.SelectedBlockchain;
            var assets = await evneRenWebAppService.LoadBlockchainAssets(this.DbPublicKeyEntry);
            if (assets == null)
            {
                ErrorMessage = $"Could not load assets for {this.DbPublicKeyEntry.Address} on {this.SelectedBlockchain}. The blockchain data provider may be temporarily unavailable — please try again in a moment.";
                IsLoading = false;
                return;
            }
            WeakReferenceMessenger.Default.Send(new UserMessage($"Loading {this.DbPublicKeyEntry.Address}: Success"));
            foreach (var item in assets)
            {
                // Null items and items without a blockchain are logged and skipped, so Assets can
                // end up shorter than the returned list.
                if (item == null || string.IsNullOrEmpty(item.Blockchain))
                {
                    WeakReferenceMessenger.Default.Send(new LogMessage($"Pas possible"));
                    continue;
                }
                else
                {
                    SimpleItemViewModel simpleItemViewModel = new SimpleItemViewModel();

                    simpleItemViewModel.Model = item;
                    simpleItemViewModel.IsSelected = false;
                    this.Assets.Add(simpleItemViewModel);
                }

            }
            // Also reached when the service returned items but every one was skipped above.
            if (Assets.Count == 0)
            {
                string message = $"No asset found for {this.DbPublicKeyEntry.Address} , blockchain: {this.SelectedBlockchain}";
                ErrorMessage = message;
                WeakReferenceMessenger.Default.Send(new UserMessage(message));

            }
            IsLoading = false;
        }

        public async Task Validate()
        {
            ErrorMessage = null;
            IsLoading = true;
            // Cleared here and updated for each item in the asset loop below.
            SaveProgress = string.Empty;
            await Task.Delay(1000);
            DbPublicKeyEntry.Blockchain = this.SelectedBlockchain;
            // The duplicate check runs only when adding. Any stored entry with the same address
            // and chain stops the save before anything is added.
            if (this.IsAddingNewItem)
            {
                if (db.Instance.PublicKeyEntries.Where(p => p.Address == DbPublicKeyEntry.Address && p.Blockchain == DbPublicKeyEntry.Blockchain).Count() > 0)
                {
                    ErrorMessage = "There is already an entry on that blockchain with this address.";
                    IsLoading = false;
                    return;
                }

                WeakReferenceMessenger.Default.Send(new LogMessage("Adding new publickey for blockchain " + DbPublicKeyEntry.Blockchain + " : " + DbPublicKeyEntry.Address));
                Tracking.Track("public_key_added", new { blockchain = DbPublicKeyEntry.Blockchain });
                db.Instance.PublicKeyEntries.Add(this.DbPublicKeyEntry);

            }

            // All earlier assets for this address and chain are removed first, so after saving
            // only the selected items remain; with no loaded list, the address keeps its assets.
            var oldBlockainAssetsForAddress = db.Instance.BlockchainAssets.Where(b => b.Address == DbPublicKeyEntry.Address && b.Blockchain == DbPublicKeyEntry.Blockchain);

            // Null only when LoadAssets never ran. In that case no stored asset is removed or
            // added.
            if (this.Assets != null)
            {
                db.Instance.BlockchainAssets.RemoveRange(oldBlockainAssetsForAddress);
                foreach (var item in this.Assets)
                {
                    // Shows the share of items already passed, from the item's index. With 4 items
                    // it shows 0%, 25%, 50% and 75%.
                    SaveProgress = $"{Math.Round((double)(this.Assets.IndexOf(item)) / this.Assets.Count * 100.0, 0)}%";
                    // Only selected items are written back. Unselected ones are dropped, because
                    // every old row for this address and chain was removed just above.
                    if (item.IsSelected)
                    {
                        // Awaited for each item, so the missing fields are filled before the model
                        // is added to the set.
                        await coinGeckoService.FillAssetMissingFields(item.Model, App.cachingTimeForCoinData);

                        db.Instance.BlockchainAssets.Add(item.Model as DbBlockchainAsset);
                        // Checks both the database and the context's unsaved additions, ignoring
                        // case. For example, two selected assets with the short names "eth" and
                        // "ETH" create only one tracked asset.
                        if (db.Instance.TrackedAssets.FirstOrDefault(t => t.ShortName.ToLower() == item.Model.ShortName.ToLower()) == null
                            && db.Instance.TrackedAssets.Local.FirstOrDefault(t => t.ShortName?.ToLower() == item.Model.ShortName.ToLower()) == null)
                        {
                            // Without a CoinGecko id no tracked asset is created, and the user is
                            // told to enter the id by hand.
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

            // A single SaveChanges call commits the new entry, the removals, the added assets and
            // the tracked assets.
            db.Instance.SaveChanges();
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbPublicKeyEntry, TriggerMessageType.ReloadPortfolio.ToString()));
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbPublicKeyEntry, TriggerMessageType.ReloadWallet.ToString()));
            // This second pause keeps IsLoading true for one more second after the reload
            // messages, before base.Validate runs.
            await Task.Delay(1000);
            base.Validate();
            IsLoading = false;
        }
        public override Task Cancel()
        {
            db.Instance.RollBack();
            return base.Cancel();
        }
    }
}
