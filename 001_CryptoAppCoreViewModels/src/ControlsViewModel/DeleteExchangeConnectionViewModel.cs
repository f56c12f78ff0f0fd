/*
 * Backs the confirmation popup that deletes an exchange connection along with the data tied to it.
 * Validate removes the connection and every exchange asset, historic order and pending order whose
 * Exchange matches the connection's Name. It saves all of this in one call, logs and tracks the
 * deletion, and asks wallet and portfolio to reload. If the context does not contain the item,
 * Validate only sets an error.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteExchangeConnectionViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper db;
        DbExchangeConnection itemToDelete;
        public DeleteExchangeConnectionViewModel(IDBContextWrapper db, DbExchangeConnection item)
        {
            this.db = db;
            this.Title = "Confirm suppression";
#pragma warning disable MVVMTK0045
            this.Message = $"Are you sure you want to delete {item.Name}?";
#pragma warning restore MVVMTK0045
            this.itemToDelete = item;
        }
        public async override Task Validate()
        {
            // Contains checks the context's set, so a connection that is not found leaves every
            // table untouched.
            if (db.Instance.ExchangeConnections.Contains(itemToDelete))
            {
                db.Instance.ExchangeConnections.Remove(itemToDelete);
                // Related rows are linked by the connection's Name, not by an id. ToList loads
                // them before RemoveRange.
                var exchangesAssets = db.Instance.ExchangeAssets.Where(c => c.Exchange == itemToDelete.Name);
                db.Instance.ExchangeAssets.RemoveRange(exchangesAssets.ToList());
                var historicOrdersToDelete = db.Instance.HistoricOrders.Where(c => c.Exchange == itemToDelete.Name);
                db.Instance.HistoricOrders.RemoveRange(historicOrdersToDelete.ToList());
                var pendingeOrdersToDelete = db.Instance.PendingOrders.Where(c => c.Exchange == itemToDelete.Name);
                db.Instance.PendingOrders.RemoveRange(pendingeOrdersToDelete.ToList());
                // Saving once after all removals commits the connection and its related rows in
                // the same call.
                db.Instance.SaveChanges();
                WeakReferenceMessenger.Default.Send(new LogMessage($"Deleting exchange connection  {itemToDelete.Name}"));

                Tracking.Track("exchange_connection_deleted", new { name = itemToDelete.Name });
                WeakReferenceMessenger.Default.Send(new TriggerMessage(this, TriggerMessageType.ReloadWallet.ToString()));
                WeakReferenceMessenger.Default.Send(new TriggerMessage(this, TriggerMessageType.ReloadPortfolio.ToString()));
                base.Validate();
            }
            else
            {
                ErrorMessage = "error";
            }
        }
    }
}
