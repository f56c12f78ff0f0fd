/*
 * Confirms and removes a tracked asset. Validate deletes every tracked row whose CoingeckoApiId
 * matches the given asset's, then saves, logs, tracks and asks for a portfolio reload. When no
 * tracked assets exist at all, it only sets an error message.
 */
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteTrackedAssetViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbTrackedAsset itemToDelete;

        public DeleteTrackedAssetViewModel(IDBContextWrapper db, DbTrackedAsset dbTrackedAsset)
        {
            this.db = db;
            Title = "Confirm suppression";
            Message = $"Are you sure you want to delete {dbTrackedAsset.CoingeckoApiId}?";
            this.itemToDelete = dbTrackedAsset;
        }

        public async override Task Validate()
        {
            // With an empty table the popup only shows an error, and base.Validate is not reached.
            if (db.Instance.TrackedAssets.Count() > 0)
            {
                // Rows are matched by coin id, not by reference, so every row with that id is
                // removed.
                IQueryable<DbTrackedAsset> itemToRemove = db.Instance.TrackedAssets.Where(k => k.CoingeckoApiId == itemToDelete.CoingeckoApiId);
                if (itemToRemove.Count() > 0)
                {
                    db.Instance.TrackedAssets.RemoveRange(itemToRemove);
                }
                // The save, log and reload still run when no row matched.
                db.Instance.SaveChanges();
                WeakReferenceMessenger.Default.Send(new LogMessage("Deleting tracked asset " + itemToDelete.CoingeckoApiId));

                Tracking.Track("tracked_asset_deleted", itemToDelete.CoingeckoApiId);
                WeakReferenceMessenger.Default.Send(new TriggerMessage(itemToDelete, "ReloadPortfolio"));

                base.Validate();
            }
            else
            {
                ErrorMessage = "error";
            }
        }

    }
}
