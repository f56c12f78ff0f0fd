/*
 * Fetches Ethereum transactions for one selected public key through the web app service and shows
 * them as an observable list with a status text. Each Load call clears the old list and shows a
 * loading message in ErrorMessage. After the await, it keeps the answer only if the selected key
 * hasn't changed, then fills the list or reports that nothing was found.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Services.BlockchainService;
using System.Collections.ObjectModel;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class EthereumViewModel : BaseMvxViewModel
    {
        private readonly IEvneRenWebAppService evneRenWebAppService;

        [ObservableProperty]
        ObservableCollection<TransactionResult>? transactions;

        [ObservableProperty]
        DbPublicKeyEntry dbPublicKeyEntry;

        public EthereumViewModel(IEvneRenWebAppService evneRenWebAppService)
        {
            this.evneRenWebAppService = evneRenWebAppService;

            // Starts as an empty list so bindings have a collection before the first Load runs.
            Transactions = [];
        }

        public async Task Load(DbPublicKeyEntry dbPublicKeyEntry)
        {
            this.DbPublicKeyEntry = dbPublicKeyEntry;
            Clear();

            IsLoading = true;
            // ErrorMessage doubles as the status line: it shows this text while loading and is
            // emptied only when transactions arrive.
            ErrorMessage = "Loading transactions...";

            var transactionInformation = await this.evneRenWebAppService.LoadTransactions<EthTransactionResponse>(dbPublicKeyEntry);

            // A key selected while this one loaded owns the list now, so this answer is dropped.
            if (this.DbPublicKeyEntry != dbPublicKeyEntry)
                return;

            if (transactionInformation?.Result != null && transactionInformation.Result.Count > 0)
            {
                Transactions = new ObservableCollection<TransactionResult>(transactionInformation.Result);
                ErrorMessage = string.Empty;
            }
            else
            {
                ErrorMessage = "No transactions found";
            }

            IsLoading = false;
        }

        internal void Clear()
        {
            this.Transactions = null;
        }
    }
}
