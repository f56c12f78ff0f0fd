/*
 * Confirmation popup that deletes one bank transaction once the user accepts. Validate removes the
 * transaction and saves only if the BankTransactions set still contains it, then calls the base
 * Validate to close the popup. If the transaction is not found, only ErrorMessage is set, so the
 * popup stays open.
 */
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class DeleteBankTransactionViewModel : PopupDataContextBaseViewModel
    {
        private IDBContextWrapper db;
        private DbBankTransaction itemToDelete;
        public DeleteBankTransactionViewModel(IDBContextWrapper db, DbBankTransaction bankTransaction)
        {
            this.db = db;
            this.Title = "Confirm suppression";
            this.Message = "Are you sure you want to delete this transaction?";
            this.itemToDelete = bankTransaction;
        }

        public async override Task Validate()
        {
            // Contains guards against a transaction that is no longer in the set, so Remove and
            // SaveChanges run only for an item the context holds.
            if (db.Instance.BankTransactions.Contains(itemToDelete))
            {
                db.Instance.BankTransactions.Remove(itemToDelete);
                db.Instance.SaveChanges();
                base.Validate();
            }
            else 
            {
                ErrorMessage = "error";
            }
        }
    }
}
