/*
 * Backs a popup that adds a manually entered asset or edits an existing user, exchange or
 * blockchain asset. The constructor fixes a mode string from the asset's Id and runtime type.
 * Validate copies the coin chosen in SearchViewModel onto the asset. In add mode it also fills the
 * symbol and other missing fields from CoinGecko, inserts the asset and tracks its coin if that
 * coin is not yet tracked. Every mode then saves and sends ReloadPortfolio and ReloadWallet
 * triggers, and Cancel rolls the shared context back.
 */
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class AddEditUserAddedAssetViewModel : PopupDataContextBaseViewModel
    {
        #region Public Properties
        public DbAsset DbAsset { get; set; }
        public SearchViewModel SearchViewModel { get; set; }
        #endregion

        #region Private Fields
        IDBContextWrapper db;
        ICoinGeckoService coinGeckoService;
        //contains the current mode of the view
        public string CurrentMode { get; set; }
        #endregion

        #region Constructors
        /// <summary>
        /// Leaves db, the services and SearchViewModel unset, so Validate and Cancel need the other
        /// constructor.
        /// </summary>
        public AddEditUserAddedAssetViewModel() { }

        public AddEditUserAddedAssetViewModel(IDBContextWrapper db, DbAsset dbUserAddedAsset, ICoinGeckoService coinGeckoService, IEvneRenWebAppService evneRenWebAppService)
        {
            this.coinGeckoService = coinGeckoService;
            this.db = db;
            SearchViewModel = new SearchViewModel(coinGeckoService, evneRenWebAppService);

            #region Determines current view mode
          
            // Only a DbUserAddedAsset may be new; an exchange or blockchain asset with Id 0, or
            // any other type, ends in the exception.
            if (dbUserAddedAsset.Id == 0 && dbUserAddedAsset is DbUserAddedAsset) { CurrentMode = "NewDbUserAddedAsset"; }
            else if (dbUserAddedAsset.Id != 0 && dbUserAddedAsset is DbUserAddedAsset) { CurrentMode = "EditDbUserAddedAsset"; }
            else if (dbUserAddedAsset.Id != 0 && dbUserAddedAsset is DbExchangeAsset) { CurrentMode = "EditDbExchangeAsset"; }
            else if (dbUserAddedAsset.Id != 0 && dbUserAddedAsset is DbBlockchainAsset) { CurrentMode = "EditDbBlockchainAsset";  }
            else{   throw new Exception("This mode is not supported");  }

            #endregion

            if (CurrentMode == "NewDbUserAddedAsset")
            {
                ValidateButtonText = "Add";
                Title = "Add new asset manually";

            }
            else
            {
                // Edit modes hand the asset's ShortName to SearchViewModel.SetSelectedCoin so that
                // the current coin can be shown; add mode starts with no selection.
                SearchViewModel.SetSelectedCoin(dbUserAddedAsset.ShortName);

                ValidateButtonText = "Save";
                Title = "Edit asset";
            }

            DbAsset = dbUserAddedAsset;
        }
        #endregion
        public async override Task Validate()
        {
            ErrorMessage = null;
            IsLoading = true;

            await Task.Delay(1000);

            // The coin id and logo are overwritten from the current search selection, in both
            // modes; an edit with no selected coin keeps them, a new asset needs one.
            if (SearchViewModel.SelectedCrypto != null)
            {
                DbAsset.CoingeckoApiId = SearchViewModel.SelectedCrypto.Id;
                DbAsset.Logo = SearchViewModel.SelectedCrypto.Picture;
            }
            else if (CurrentMode == "NewDbUserAddedAsset")
            {
                ErrorMessage = "Please select an asset";
                IsLoading = false;
                return;
            }


            if (CurrentMode == "NewDbUserAddedAsset")
            {
                // SelectedCrypto cannot be null here, because add mode already returned when
                // nothing was selected.
                DbAsset.ShortName = SearchViewModel.SelectedCrypto.Symbol;

                await coinGeckoService.FillAssetMissingFields(DbAsset, App.cachingTimeForCoinData);

                WeakReferenceMessenger.Default.Send(new LogMessage($"Adding new UserAddedAsset  {DbAsset.CoinCount} {DbAsset.CoingeckoApiId}"));

                Tracking.Track("user_asset_added", DbAsset.CoingeckoApiId);

                // In add mode the constructor only accepts a DbUserAddedAsset, so the cast gives
                // back the same object.
                db.Instance.UserAddedAssets.Add(DbAsset as DbUserAddedAsset);

                // A manual asset also makes its coin tracked, but only when no tracked asset has
                // that id; both inserts are written by the single save that follows.
                if (db.Instance.TrackedAssets.FirstOrDefault(t => t.CoingeckoApiId == DbAsset.CoingeckoApiId) == null)
                { 
                    db.Instance.TrackedAssets.Add(new DbTrackedAsset() { ShortName = DbAsset.ShortName, Blockchain = DbAsset.Blockchain, CoingeckoApiId = DbAsset.CoingeckoApiId,Logo = DbAsset.Logo }); 
                }
            }

            // In edit modes this save writes the bound changes and any new id and logo.
            db.Instance.SaveChanges();

            base.Validate();

            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbAsset, "ReloadPortfolio"));
            // Both portfolio and wallet listeners receive the asset, because either view may show
            // it.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbAsset, "ReloadWallet"));

            IsLoading = false;
        }

        public override Task Cancel()
        {
            db.Instance.RollBack();
            return base.Cancel();
        }
    }
}
