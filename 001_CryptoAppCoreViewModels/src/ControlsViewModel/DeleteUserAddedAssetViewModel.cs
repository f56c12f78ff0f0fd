/*
 * Confirms and removes one user-added asset. Validate deletes that exact entity only if the
 * context's UserAddedAssets contains it, saves, and then sends log, tracking, ReloadWallet and
 * ReloadPortfolio messages; otherwise it only sets an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services;
using CommunityToolkit.Mvvm.Messaging;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteUserAddedAssetViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbUserAddedAsset itemToDelete;

        public DeleteUserAddedAssetViewModel(IDBContextWrapper db, DbUserAddedAsset dbUserAddedAsset)
        {
            this.db = db;
            Title = "Confirm suppression";
            Message = $"Are you sure you want to delete {dbUserAddedAsset.ShortName}?";
            this.itemToDelete = dbUserAddedAsset;
        }

        public async override Task Validate()
        {
            // Removal is by entity, unlike the tracked-asset deletion, which matches by coin id.
            if (db.Instance.UserAddedAssets.Contains(itemToDelete))
            {
                db.Instance.UserAddedAssets.Remove(itemToDelete);
                db.Instance.SaveChanges();
                WeakReferenceMessenger.Default.Send(new LogMessage("Deleting user added asset  " + itemToDelete.CoingeckoApiId));

                Tracking.Track("user_asset_deleted", itemToDelete.CoingeckoApiId);

                // These triggers carry the view model as payload, not the deleted asset.
                WeakReferenceMessenger.Default.Send(new TriggerMessage(this, "ReloadWallet"));
                WeakReferenceMessenger.Default.Send(new TriggerMessage(this, "ReloadPortfolio"));

                base.Validate();
            }
            else
            {
                ErrorMessage = "error";
            }
        }
    }
}
