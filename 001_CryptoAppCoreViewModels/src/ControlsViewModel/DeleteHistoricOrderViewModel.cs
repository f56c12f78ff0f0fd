/*
 * Backs the confirmation popup that deletes a single historic order. Validate removes and saves it
 * if the context holds it, and otherwise sets an error.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteHistoricOrderViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbHistoricOrder itemToDelete;
        public DeleteHistoricOrderViewModel(IDBContextWrapper db, DbHistoricOrder item)
        {
            this.db = db;
            this.Title = "Confirm suppression";
#pragma warning disable MVVMTK0045
            this.Message = $"Are you sure you want to delete this order for  {item.Symbol} ?";
#pragma warning restore MVVMTK0045
            this.itemToDelete = item;
        }
        public async override Task Validate()
        {
            if (db.Instance.HistoricOrders.Contains(itemToDelete))
            {
                db.Instance.HistoricOrders.Remove(itemToDelete);
                db.Instance.SaveChanges();
            }
            else
            {
                ErrorMessage = "error";
            }
            // Runs on both branches, so the portfolio reload is sent and base.Validate is called
            // even when the order was not found.
            WeakReferenceMessenger.Default.Send(new TriggerMessage(itemToDelete, TriggerMessageType.ReloadPortfolio.ToString()));
            base.Validate();
        }
    }
}
