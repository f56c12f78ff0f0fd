/*
 * Central navigation view model that tracks the current tab both by index and by view model, and
 * turns link targets from the UI into shell launches. OpenLinkCommand feeds OpenLink, which maps
 * named keys to App constants and passes http strings through URI validation. It also maps wallet,
 * asset, news and Bitcoin transaction objects to explorer URLs through OpenBlockchainAddress.
 * Every path ends in NavigateToExternalLink. Setting SelectedTab runs the target's OnNavigated
 * hook, logs the page and sends a page_viewed tracking event.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Models.CryptoCompare;
using CryptoApp.Services.Services;
using CryptoApp.Services.Services.BlockchainService;
using NLog;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels
{
    public partial class Navigator : BaseMvxViewModel
    {
        /// <summary>
        /// Hides the inherited logger so entries from this class carry Navigator's own class name.
        /// </summary>
        private new static readonly Logger Log = LogManager.GetCurrentClassLogger();

        public Navigator() : base()
        {
            OpenLinkCommand = new AsyncRelayCommand<object?>(OpenLink);
            NavigateToCoinMarketTabCommand = new AsyncRelayCommand<CoinMarketModel?>(NavigateToCoinMarketTab);
        }

        private Task NavigateToCoinMarketTab(CoinMarketModel? arg)
        {
            // The null-forgiving operator assumes CoinMarketViewModel is registered; if it is not,
            // this line throws NullReferenceException before the tab index changes.
            Ioc.Default.GetService<CoinMarketViewModel>()!.SelectedCoin = arg;
            SelectedTabIndex = 3;
            return Task.CompletedTask;
        }

        public AsyncRelayCommand<object?> OpenLinkCommand { get; protected set; }
        public AsyncRelayCommand<CoinMarketModel?> NavigateToCoinMarketTabCommand { get; protected set; }

        public void NavigateToWalletTab()
        {
            SelectedTabIndex = 1;
        }

        /// <summary>
        /// SelectedTabIndex and SelectedTab are separate properties; nothing in this class updates
        /// one when the other changes.
        /// </summary>
        [ObservableProperty]
        private int selectedTabIndex;

        private BaseMvxViewModel? selectedTab;
        public BaseMvxViewModel? SelectedTab
        {
            get { return selectedTab; }
            set 
            { 
                // SetProperty runs first so bindings see the new tab before its hook runs. Its
                // result is ignored, so OnNavigated and tracking fire on every non-null
                // assignment, even when the same view model is set again.
                SetProperty(ref selectedTab, value);
                if (value is not null)
                {
                    value.OnNavigated();
                    var pageName = value.GetType().Name;
                    Log.Debug($"Navigation to {pageName}");
                    Core.Tracking.Track("page_viewed", new { page = pageName } );
                }                
            }
        }

        /// <summary>
        /// Async only to fit AsyncRelayCommand; the body never awaits and runs synchronously. The
        /// checks below are independent, so one target can trigger more than one launch.
        /// </summary>
        public async Task OpenLink(object? target)
        {
            if (target is null)
                return;

            var link = target.ToString();
            Log.Debug("OpenLink: " + link);

            // Exact, case-sensitive match; unknown strings fall through to the http check and the
            // type checks.
            switch (link)
            {
                case "openDbFolder":
                    NavigateToExternalLink(App.DbFolder);
                    break;
                case "openFeatureBugRepport":
                    NavigateToExternalLink(App.FeatureRequestPage);
                    break;
                case "openDownloadPage":
                    NavigateToExternalLink(App.DownloadPage);
                    break;
                case "contactSupportEmail":
                    NavigateToExternalLink(App.SupportEmail);
                    break;
                case "contactSupportTelegram":
                    NavigateToExternalLink(App.SupportTelegram);
                    break;
                case "openStorePage":
                    NavigateToExternalLink(App.StorePage);
                    break;
                case "openPrivacyPolicyPage":
                    NavigateToExternalLink(App.PrivacyPolicyPage);
                    break;
                case "openCoingeko":
                    NavigateToExternalLink(App.CoingeckoPage);
                    break;
                default:
                    break;
            }
                        
            // A loose prefix test followed by strict validation: "httpfoo" passes here but
            // NavigateToWebLink drops it because it is not an absolute http or https URI.
            if (link!.ToLower().StartsWith("http"))
                NavigateToWebLink(link);

            if (target is DbPublicKeyEntry)
            {
                var publicKeyDb = (DbPublicKeyEntry)target;
                OpenBlockchainAddress(publicKeyDb.Blockchain, publicKeyDb.Address);
            }

            if (target is DbBlockchainAsset)
            {
                var blockchainAsset = (DbBlockchainAsset)target;
                OpenBlockchainAddress(blockchainAsset.Blockchain, blockchainAsset.Address);
            }

            if (target is NewsData)
            {
                // News URLs go through the same http/https validation, unlike the explorer
                // addresses below.
                NavigateToWebLink((target as NewsData)!.url);
            }

            if (target is Transaction)
            {
                var tx = (Transaction)target;
                // bitcoinHash is a key for OpenBlockchainAddress that selects the transaction page
                // instead of an address page.
                OpenBlockchainAddress("bitcoinHash", tx.Hash);
            }

            if (target is Output)
            {
                var output = (Output)target;
                OpenBlockchainAddress("bitcoin", output.Address);
            }
            if (target is BtcInput)
            {
                var input = (BtcInput)target;
                OpenBlockchainAddress("bitcoin", input.Address);
            }
        }

        private void OpenBlockchainAddress(string blockchain, string address)
        {            
            // Keys are matched exactly. For bitcoin and bitcoin-cash, a leading "xpub" selects the
            // extended-key page, so "xpub6C…" on bitcoin goes to …/assets/btc/xpub/xpub6C….
            // Polygon, ethereum and arbitrum share one profile page. Unknown chains give an empty
            // string, which NavigateToExternalLink ignores.
            string url = blockchain switch
            {
                "bitcoin" when !address.StartsWith("xpub") =>
                    $"https://www.blockchain.com/explorer/addresses/btc/{address}",
                "bitcoin" when address.StartsWith("xpub") =>
                    $"https://www.blockchain.com/explorer/assets/btc/xpub/{address}",
                "polygon" or "ethereum" or "arbitrum" =>
                    $"https://debank.com/profile/{address}",
                "bitcoin-cash" when !address.StartsWith("xpub") =>
                    $"https://www.blockchain.com/explorer/addresses/bch/{address}",
                "bitcoin-cash" when address.StartsWith("xpub") =>
                    $"https://bch.blockonomics.co/#/search?q={address}",
                "neo" =>
                    $"https://neo3.neotube.io/address/{address}",
                "litecoin" =>
                    $"https://blockchair.com/litecoin/address/{address}",
                "stellar" =>
                    $"https://blockchair.com/stellar/account/{address}",
                "bnb" =>
                    $"https://bscscan.com/address/{address}",
                "pulsechain" =>
                    $"https://scan.mypinata.cloud/ipfs/bafybeih3olry3is4e4lzm7rus5l3h6zrphcal5a7ayfkhzm5oivjro2cp4/#/address/{address}",
                "bitcoinHash" =>
                    $"https://www.blockchain.com/explorer/transactions/btc/{address}",
                _ => string.Empty
            };
            NavigateToExternalLink(url);
        }


        private void NavigateToWebLink(string? link)
        {
            if (Uri.TryCreate(link, UriKind.Absolute, out var uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                NavigateToExternalLink(uri.AbsoluteUri);
            }
        }

        /// <summary>
        /// Null or empty strings are skipped. With UseShellExecute the OS picks the handler for the
        /// string: a browser for web URLs, the mail client for mailto, the Store for
        /// ms-windows-store, and the file manager for a folder path such as DbFolder.
        /// </summary>
        private void NavigateToExternalLink(string? explorerLink)
        {
            if (!string.IsNullOrEmpty(explorerLink))
            {
                var browserProcess = new ProcessStartInfo()
                {
                    FileName = explorerLink,
                    UseShellExecute = true
                };

                Process.Start(browserProcess); 
            }
        }


    }
}
