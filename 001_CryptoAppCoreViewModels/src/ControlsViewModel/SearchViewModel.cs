/*
 * Drives a coin search box with a 300 ms debounce. Setting SearchText starts Search, which cancels
 * the previous pending search through the shared tokenSearch source. Queries shorter than two
 * characters clear CryptoList; longer ones wait, query evneRenWebAppService and replace
 * CryptoList. SetSelectedCoin searches by symbol and assigns SelectedCrypto, whose setter raises
 * SelectedCryptoChanged, and IsSearching is true while a lookup is pending.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Services;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Services;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class SearchViewModel : ObservableObject
    {
        ICoinGeckoService coinGeckoService;
        IEvneRenWebAppService evneRenWebAppService;

        /// <summary>
        /// Each Search or SetSelectedCoin call cancels the previous source and installs a new one,
        /// so only the latest call holds an uncancelled token.
        /// </summary>
        CancellationTokenSource tokenSearch;
        [ObservableProperty]
        ObservableCollection<SearchCoin> cryptoList;
        public event EventHandler<SearchCoin> SelectedCryptoChanged;
        public AsyncRelayCommand ClearSelectedCrypto { get; protected set; }

        public SearchViewModel(ICoinGeckoService coinGeckoService, IEvneRenWebAppService evneRenWebAppService)
        {
            this.coinGeckoService = coinGeckoService;
            this.evneRenWebAppService = evneRenWebAppService;
            CryptoList = new ObservableCollection<SearchCoin>();
            ClearSelectedCrypto = new AsyncRelayCommand(ClearSelected);
        }
        SearchCoin selectedCrypto;
        async Task ClearSelected()
        {
            SelectedCrypto = null;
        }
        public async Task Search(string query)
        {
            if (tokenSearch != null)
            {
                tokenSearch.Cancel();
            }
            tokenSearch = new CancellationTokenSource();
            var token = tokenSearch.Token;
            // Null, empty or one-character input such as "b" empties the list, and the earlier
            // pending search was already cancelled above.
            if (string.IsNullOrEmpty(query) || query.Length <= 1)
            {
                CryptoList.Clear();
                IsSearching = false;
                return;
            }
            IsSearching = true;
            // A superseded search ends here if its token is cancelled during the delay.
            await Task.Delay(300, tokenSearch.Token);
            if (!tokenSearch.IsCancellationRequested)
            {
                var searchResults = await evneRenWebAppService.Search(query);
                // A newer search started meanwhile owns the list and the searching flag.
                if (token.IsCancellationRequested)
                    return;
                if (searchResults != null)
                {
                    // Assigning a new collection makes the generated property raise a change
                    // notification, while null results keep the previous list.
                    CryptoList = new ObservableCollection<SearchCoin>(searchResults);

                }
                IsSearching = false;
            }
        }
        public async Task SetSelectedCoin(string shortName)
        {
            IsSearching = true;
            if (tokenSearch != null)
            {
                tokenSearch.Cancel();
            }
            tokenSearch = new CancellationTokenSource();
            if (!tokenSearch.IsCancellationRequested)
            {
                var searchResults = await evneRenWebAppService.Search(shortName);
                if (searchResults != null)
                {
                    // The Symbol match is exact, and with no match FirstOrDefault yields null,
                    // which clears the selection.
                    SelectedCrypto = searchResults.FirstOrDefault(c => c.Symbol == shortName);
                }
                IsSearching = false;
            }
        }
        public SearchCoin SelectedCrypto
        {
            get => selectedCrypto;
            set
            {
                // The event fires even when the value is unchanged, because the result of
                // SetProperty is ignored.
                _ = SetProperty(ref selectedCrypto, value);
                SelectedCryptoChanged?.Invoke(this, value);
            }
        }
        [ObservableProperty]
        bool isSearching;

        string searchText;
        public string SearchText
        {
            get => searchText;
            set
            {
                _ = SetProperty(ref searchText, value);
                // Each change starts a search without awaiting it, and the debouncing happens
                // inside Search.
                _ = Search(value);
            }
        }
    }
}
