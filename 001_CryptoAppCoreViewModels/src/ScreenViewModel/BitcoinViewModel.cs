/*
 * Shows either the coin-holding addresses derived from an extended public key or the transaction
 * list for a single address. Load picks its branch by whether the address starts with "xpub". It
 * first records the entry in XpubDbPublicKeyEntry or DbPublicKeyEntry, then awaits the service,
 * and drops the reply if a later call has replaced that entry in the meantime. Picking an address
 * through XpubAddressesSelected starts a Load for it, which fills Transactions and leaves the xpub
 * list in place. Clear empties the transaction list and both entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Services.BlockchainService;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class BitcoinViewModel : BaseMvxViewModel
    {
        private readonly IEvneRenWebAppService evneRenWebAppService;
        private DbBlockchainAsset xpubAddressesSelected;

        [ObservableProperty]
        private ObservableCollection<DbBlockchainAsset> xpubAddresses;

        [ObservableProperty]
        private ObservableCollection<Transaction> transactions;

        [ObservableProperty]
        private DbPublicKeyEntry xpubDbPublicKeyEntry;

        [ObservableProperty]
        private DbPublicKeyEntry dbPublicKeyEntry;

        public BitcoinViewModel(IEvneRenWebAppService evneRenWebAppService) 
        {
            this.evneRenWebAppService = evneRenWebAppService;
            // Starts with an empty collection so bindings have a list before the first Load; Clear
            // sets it back to null.
            Transactions = new ObservableCollection<Transaction>();
        }

        internal void Clear()
        {
            Transactions = null;
            DbPublicKeyEntry = null;
            XpubDbPublicKeyEntry = null;
        }

        public async Task Load(DbPublicKeyEntry dbPublicKeyEntry)
        {
            IsLoading = true;
            ErrorMessage = "Loading transactions...";
            // The check is case-sensitive, so an address starting with "xpub" takes the
            // extended-key branch and every other address takes the single-address branch.
            if(dbPublicKeyEntry.Address.StartsWith("xpub"))
            {
                XpubDbPublicKeyEntry = dbPublicKeyEntry;
                // Clearing the single-address entry makes any single-address load still in flight
                // fail its staleness check and drop its reply.
                DbPublicKeyEntry = null;
                var addresses = await evneRenWebAppService.LoadXpubAddresses(dbPublicKeyEntry);
                // A newer load has taken over the panel, so this older answer is dropped.
                if (XpubDbPublicKeyEntry != dbPublicKeyEntry) return;
                // Only addresses that hold coins are listed: of three returned addresses with
                // CoinCount 0, 0.5 and 2, only the last two appear.
                XpubAddresses = new ObservableCollection<DbBlockchainAsset>(addresses.Where(t => t.CoinCount > 0));
                ErrorMessage = string.Empty;
            }
            else
            {
                DbPublicKeyEntry = dbPublicKeyEntry;                
                var response = await evneRenWebAppService.LoadTransactions<BtcMultiAddrResponse>(DbPublicKeyEntry);             
                // A newer load has taken over the panel, so this older answer is dropped.
                if (DbPublicKeyEntry != dbPublicKeyEntry) return;
                // On a null or empty response the existing Transactions collection is kept and
                // only the message changes.
                if (response != null && response.Transactions.Count > 0)
                {                    
                    Transactions = new ObservableCollection<Transaction>(response.Transactions);
                    ErrorMessage = String.Empty;
                }
                else
                {
                    ErrorMessage = "No transactions found";
                }
            }

            IsLoading = false;
        }


        /// <summary>
        /// A non-null selection starts Load before the value is stored; the setter does not wait
        /// for Load to finish, and setting null only clears the selection.
        /// </summary>
        public DbBlockchainAsset XpubAddressesSelected
        {
            get => xpubAddressesSelected;
            set {
                if(value != null)
                {
                    // The new entry copies only the address and blockchain, and a derived address
                    // not starting with "xpub" goes to the transaction branch, which leaves
                    // XpubDbPublicKeyEntry and the address list as they are.
                    Load(new DbPublicKeyEntry() { Address = value.Address, Blockchain = value.Blockchain});
                }
                    

                SetProperty(ref xpubAddressesSelected, value);
            }
        }

    }
}
