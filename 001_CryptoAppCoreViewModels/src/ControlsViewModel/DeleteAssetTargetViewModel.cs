/*
 * Confirmation popup for deleting one asset target. The constructor builds the prompt from the
 * target's FormatedValue. Validate removes and saves the target only when the context's
 * AssetTargets contains it, then closes through the base class and broadcasts
 * "AssetTargetUpdated". Otherwise it shows a generic error and the popup stays open.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using System;
using System.Linq;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteAssetTargetViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbAssetTarget itemToDelete;

        public DeleteAssetTargetViewModel(IDBContextWrapper db, DbAssetTarget item)
        {
            this.db = db;
            Title = "Confirm suppression";
            Message = $"Are you sure you want to delete the target:  {item.FormatedValue} ?";

            this.itemToDelete = item;
        }

        public async override Task Validate()
        {
            // The membership check keeps Remove and SaveChanges from running for an item that is
            // not in the set.
            if (db.Instance.AssetTargets.Contains(itemToDelete))
            {
                db.Instance.AssetTargets.Remove(itemToDelete);
                db.Instance.SaveChanges();

                base.Validate();
                
                // Sent after the save, so receivers reload a list that no longer holds the target.
                WeakReferenceMessenger.Default.Send(new TriggerMessage(itemToDelete, "AssetTargetUpdated"));
            }
            else
            {
                ErrorMessage = "error";
            }
        }
    }
}
