/*
 * Backs the confirmation popup that deletes a watched address. Validate removes every public key
 * entry and every blockchain asset that matches the item's Address and Blockchain, saves, then
 * logs, tracks and asks wallet and portfolio to reload.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeletePublicKeyViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbPublicKeyEntry itemToDelete;
        public DeletePublicKeyViewModel(IDBContextWrapper db, DbPublicKeyEntry item)
        {
            this.db = db;
            this.Title = "Confirm suppression";
#pragma warning disable MVVMTK0045
            this.Message = $"Are you sure you want to delete the address {item.Address} on {item.Blockchain}?";
#pragma warning restore MVVMTK0045
            this.itemToDelete = item;
        }
        public async override Task Validate()
        {
            // Matching is by address and chain rather than by the item itself, so duplicate
            // entries for the same pair are removed too. The Count checks only skip RemoveRange on
            // empty sets.
            if (db.Instance.PublicKeyEntries.Count() > 0)
            {
                var pubKeyEntry = db.Instance.PublicKeyEntries.Where(k => k.Address == this.itemToDelete.Address && k.Blockchain == this.itemToDelete.Blockchain);
                if (pubKeyEntry.Count() > 0)
                {
                    db.Instance.PublicKeyEntries.RemoveRange(pubKeyEntry);
                }
            }

            if (db.Instance.BlockchainAssets.Count() > 0)
            {
                // Assets use the same address and chain pair, so the entry and its assets leave in
                // the same save.
                var bAssetsToRemove = db.Instance.BlockchainAssets.Where(e => e.Address == this.itemToDelete.Address && e.Blockchain == this.itemToDelete.Blockchain);
                if (bAssetsToRemove.Count() > 0)
                {
                    db.Instance.BlockchainAssets.RemoveRange(bAssetsToRemove);
                }
            }

            // Reached whether or not anything matched, so the save and the reload messages always
            // follow.
            db.Instance.SaveChanges();
            WeakReferenceMessenger.Default.Send(new LogMessage("Deleting public key"));
            Tracking.Track("public_key_deleted", new { blockchain = itemToDelete.Blockchain });
            WeakReferenceMessenger.Default.Send(new TriggerMessage(this, TriggerMessageType.ReloadWallet.ToString()));
            WeakReferenceMessenger.Default.Send(new TriggerMessage(this, TriggerMessageType.ReloadPortfolio.ToString()));
            base.Validate();
        }
    }
}
