/*
 * Popup that lists assets found outside the portfolio and lets the user choose which to start
 * tracking. The constructor wraps each DbAsset in an unselected SimpleItemViewModel and picks
 * singular or plural wording. Validate requires at least one selection and asks ICoinGeckoService
 * to fill any asset lacking a CoinGecko id. It then adds one DbTrackedAsset per selected item,
 * saves once and closes through the base Validate.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class NewAssetsFoundViewModel : PopupDataContextBaseViewModel
    {
        private IDBContextWrapper db;
        private readonly ICoinGeckoService coinGeckoService;

        [ObservableProperty]
        private ObservableCollection<SimpleItemViewModel> newAssets;

        public NewAssetsFoundViewModel(IDBContextWrapper db, List<DbAsset> newAssets, ICoinGeckoService coinGeckoService)
        {
            this.db = db;
            this.coinGeckoService = coinGeckoService;

            NewAssets = new ObservableCollection<SimpleItemViewModel>();

            foreach (DbAsset asset in newAssets)
            {
                SimpleItemViewModel item = new SimpleItemViewModel();
                item.Model = asset;
                item.IsSelected = false;
                NewAssets.Add(item);
            }

            // Only a count above one gets the plural wording; a list of zero or one asset gets the
            // singular text.
            if (NewAssets.Count > 1)
            {
                Message = "The following assets are not in your portfolio. Would you like to add them?";
            }
            else
            {
                Message = "The following asset is not in your portfolio. Would you like to add it?";
            }
        }

        public async override Task Validate()
        {
            // With nothing selected the method returns before IsLoading is set, so the popup stays
            // open and shows the error.
            int selectedCount = NewAssets.Where(a => a.IsSelected).Count();

            if (selectedCount == 0)
            {
                ErrorMessage = "Select at least one asset.";
                return;
            }

            ErrorMessage = string.Empty;

            IsLoading = true;

            foreach (SimpleItemViewModel item in NewAssets.Where(n => n.IsSelected))
            {
                if (string.IsNullOrEmpty(item.Model.CoingeckoApiId))
                {
                    // The tracked asset below copies CoingeckoApiId from this same item.Model
                    // after the call, so whatever the service fills in on the model is what gets
                    // stored.
                    await coinGeckoService.FillAssetMissingFields(item.Model, App.cachingTimeForCoinData);
                }

                    DbTrackedAsset trackedAsset = new DbTrackedAsset()
                    {
                        ShortName = item.Model.ShortName,
                        CoingeckoApiId = item.Model.CoingeckoApiId,
                        Blockchain = item.Model.Blockchain,
                    };
                    db.Instance.TrackedAssets.Add(trackedAsset);


                    WeakReferenceMessenger.Default.Send(new LogMessage("Adding new tracked asset " + trackedAsset.CoingeckoApiId));

                    Tracking.Track("new_assets_discovered_added", new
                    {
                        crypto_id=trackedAsset.CoingeckoApiId,
                    });
            }

            // A single SaveChanges writes every tracked asset added in the loop. Nothing reaches
            // the database until all selected items are processed.
            db.Instance.SaveChanges();


            // Keeps the loading state shown for one more second after saving, before the popup
            // closes.
            await Task.Delay(1000);
            IsLoading = false;
            base.Validate();
        }
    }
}
