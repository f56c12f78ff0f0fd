/*
 * Backs a popup that either adds a new tracked asset or saves edits to an existing one, chosen by
 * whether the passed DbTrackedAsset has Id 0. The constructor sets the button text, the title and
 * the coin shown in the embedded SearchViewModel. Validate fills the empty fields of that same
 * entity from the selected coin and from CoinGecko data, refuses a missing or already tracked coin
 * id, saves through the shared IDBContextWrapper, and sends log and ReloadPortfolio messages. The
 * entity is edited in place rather than copied, so Cancel relies on the context's RollBack.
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
    public class AddEditTrackedAssetViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        ICoinGeckoService coinGeckoService;
        /// <summary>
        /// Set only in the constructor; it picks which branch Validate runs.
        /// </summary>
        public bool IsAddingNewItem { get; set; } = false;
        /// <summary>
        /// True only in add mode; nothing in this class reads it.
        /// </summary>
        public bool CanClearSelectedCrypto { get; set; }
        public DbTrackedAsset DbTrackedAsset { get; set; }
        public SearchViewModel SearchViewModel { get; set; }

        public AddEditTrackedAssetViewModel(IDBContextWrapper db, ICoinGeckoService coinGeckoService, IEvneRenWebAppService evneRenWebAppService, DbTrackedAsset trackAsset)
        {
            this.db = db;
            this.SearchViewModel = new SearchViewModel(coinGeckoService, evneRenWebAppService);
            this.coinGeckoService = coinGeckoService;
            DbTrackedAsset = trackAsset;

            // An Id of 0 means the asset has not been stored yet and opens add mode; any other Id
            // opens edit mode on the existing row.
            if (trackAsset.Id == 0)
            {
                IsAddingNewItem = true;
                CanClearSelectedCrypto = true;
                ValidateButtonText = "Add";
                Title = "Add new asset";

                // An add can arrive with a coin id already set; the search then shows that coin
                // instead of starting empty.
                if(string.IsNullOrEmpty(DbTrackedAsset.CoingeckoApiId))
                {
                    SearchViewModel.SelectedCrypto = null;
                }
                else
                {
                    // The prefilled coin carries the asset's own id, so Validate's id comparison
                    // keeps the preset fields unless the user picks another coin.
                    SearchViewModel.SelectedCrypto = new SearchCoin()
                    {
                        Name = trackAsset.Name,
                        Picture = trackAsset.Logo,
                        Symbol = trackAsset.ShortName,
                        Id = trackAsset.CoingeckoApiId
                    };
                }
            }
            else
            {
                IsAddingNewItem = false;
                CanClearSelectedCrypto = false;
                ValidateButtonText = "Save";
                Title = "Edit asset";

                SearchViewModel.SelectedCrypto = new SearchCoin()
                {
                    Name = trackAsset.Name,
                    Picture = trackAsset.Logo,
                    Symbol = trackAsset.ShortName,
                    Id = trackAsset.CoingeckoApiId
                };
            }
        }

        public async override Task Validate()
        {
            if (IsAddingNewItem)
            {
                ErrorMessage = null;
                IsLoading = true;

                // Holds IsLoading true for at least one second before any work is done.
                await Task.Delay(1000);

                // Only empty fields are filled from the search result, so values set before the
                // popup opened are kept; another selected coin, e.g. after a refused one, clears
                // them first.
                if (SearchViewModel.SelectedCrypto != null && SearchViewModel.SelectedCrypto.Id != DbTrackedAsset.CoingeckoApiId)
                {
                    DbTrackedAsset.ShortName = DbTrackedAsset.CoingeckoApiId = DbTrackedAsset.Blockchain = DbTrackedAsset.Name = DbTrackedAsset.Logo = null;
                }

                if (string.IsNullOrEmpty(DbTrackedAsset.ShortName))
                {
                    // The symbol is stored without dollar signs, so a symbol of "$ABC" becomes
                    // "ABC".
                    DbTrackedAsset.ShortName = SearchViewModel.SelectedCrypto?.Symbol.Replace("$", "");
                }

                if (string.IsNullOrEmpty(DbTrackedAsset.CoingeckoApiId))
                {
                    DbTrackedAsset.CoingeckoApiId = SearchViewModel.SelectedCrypto?.Id;
                }

                if (string.IsNullOrEmpty(DbTrackedAsset.Blockchain))
                {
                    // Blockchain comes from the coin's asset platform when CoinGecko reports one,
                    // for example a token on "ethereum"; otherwise the coin's own id is used, so
                    // "bitcoin" gets Blockchain "bitcoin".
                    var coinData = await coinGeckoService.GetAllCoinDataWithId(DbTrackedAsset.CoingeckoApiId, App.cachingTimeForCoinData);
                    if (coinData != null && !string.IsNullOrEmpty(coinData.Asset_platform_id))
                    {
                        DbTrackedAsset.Blockchain = coinData.Asset_platform_id;
                    }
                    else
                    {
                        DbTrackedAsset.Blockchain = DbTrackedAsset.CoingeckoApiId;
                    }
                }
                

                // With no selection and no preset id, the id is still empty here, so the popup
                // reports an error and stays open.
                if (string.IsNullOrEmpty(DbTrackedAsset.CoingeckoApiId))
                {
                    ErrorMessage = "Please select an asset";
                    IsLoading = false;
                    return;
                }

                // Only one tracked asset is allowed per CoinGecko id; a second add of the same id
                // is refused before anything is inserted.
                if (db.Instance.TrackedAssets.FirstOrDefault(a => a.CoingeckoApiId == DbTrackedAsset.CoingeckoApiId) != null)
                {
                    ErrorMessage = "You already added this asset";
                    IsLoading = false;
                    return;
                }
                else
                {
                    db.Instance.TrackedAssets.Add(DbTrackedAsset);
                    ErrorMessage = null;
                }

                if (ErrorMessage == null)
                {
                    // Saving, logging, tracking and the reload message run only after the insert,
                    // and base.Validate comes last.
                    db.Instance.SaveChanges();
                    WeakReferenceMessenger.Default.Send(new LogMessage("Added new tracked asset " + DbTrackedAsset.CoingeckoApiId));

                    Tracking.Track("tracked_asset_added", DbTrackedAsset.CoingeckoApiId);

                    WeakReferenceMessenger.Default.Send(new TriggerMessage(DbTrackedAsset, "ReloadPortfolio"));

                    base.Validate();
                }

                IsLoading = false;
            }
            else
            {
                // In edit mode the bound entity already holds the user's changes, so saving needs
                // no copying or checks.
                db.Instance.SaveChanges();
                WeakReferenceMessenger.Default.Send(new LogMessage("Edited tracked asset " + DbTrackedAsset.CoingeckoApiId));

                Tracking.Track("tracked_asset_edited", DbTrackedAsset.CoingeckoApiId);

                WeakReferenceMessenger.Default.Send(new TriggerMessage(DbTrackedAsset, "ReloadPortfolio"));

                base.Validate();
                IsLoading = false;
            }
        }

        public override Task Cancel()
        {
            // Edits were made directly on the entity, and no copy is kept here, so undoing them
            // depends on the context's RollBack.
            db.Instance.RollBack();

            return base.Cancel();
        }


    }
}
