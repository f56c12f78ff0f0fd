/*
 * Popup view model for adding or editing a price target on one asset symbol. The constructor picks
 * add or edit mode from the entity's Id and sets the title and button text to match. Validate adds
 * the entity only in add mode, saves the shared context in both modes, and broadcasts
 * "AssetTargetUpdated". Cancel rolls the context back, so unsaved edits made through the bound
 * entity are dropped.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class AddEditAssetTargetViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        
        public bool IsAddingNewItem { get; private set; }

        public DbAssetTarget DbAssetTarget { get; }

        public AddEditAssetTargetViewModel(IDBContextWrapper db, DbAssetTarget assetTarget, string symbol)
        {
            this.db = db;
            
            // An Id of 0 marks an entity that has not been stored yet, which means add mode.
            if (assetTarget.Id == 0)
            {
                IsAddingNewItem = true;
                ValidateButtonText = "Add";
                Title = "Add new target for " + symbol;
            }
            else
            {
                IsAddingNewItem = false;
                ValidateButtonText = "Save";
                Title = "Edit target for " + symbol;
            }
            
            DbAssetTarget = assetTarget;
            // The symbol is written onto the passed entity itself, so the caller's object is
            // changed even if the popup is later cancelled.
            DbAssetTarget.Symbol = symbol;
        }

        public async override Task Validate()
        {
            ErrorMessage = null;
            IsLoading = true;

            await Task.Delay(1000);

            if (IsAddingNewItem)
            {
                WeakReferenceMessenger.Default.Send(new LogMessage($"Adding new AssetTarget  {DbAssetTarget.Symbol} target: {DbAssetTarget.Price}"));
                Tracking.Track("asset_target_added", new { DbAssetTarget.Symbol });
                db.Instance.AssetTargets.Add(DbAssetTarget);
            }

            // In edit mode nothing is added; the save relies on changes made to the already stored
            // entity being written.
            db.Instance.SaveChanges();
            base.Validate();

            // The trigger is sent after SaveChanges, so receivers that reload see the saved
            // target.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(DbAssetTarget, "AssetTargetUpdated"));

            IsLoading = false;
        }

        public override Task Cancel()
        {
            // Rolling back drops pending changes, including edits made to the bound entity, before
            // the popup closes.
            db.Instance.RollBack();
            return base.Cancel();
        }
    }
}
