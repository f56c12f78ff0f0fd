/*
 * Builds the one service provider the application uses. It first sets the process-wide cache
 * strategy, then registers the caller's dispatcher, a shared HttpClient over the caller's handler,
 * the remote services and the view models, all as singletons. Services registered through
 * factories are created on first request. The finished provider is given to Ioc.Default and also
 * returned to the caller.
 */
using CommunityToolkit.Mvvm.DependencyInjection;
using CryptoApp.Core.ViewModels;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.Caching;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.LocalDatabase;
using CryptoApp.Services.Services;
using CryptoApp.Services.Services.BlockchainService;
using Microsoft.Extensions.DependencyInjection;
using PelmeTra.Client;

namespace CryptoApp.Core
{
    /// <summary>
    /// The composition root shared by the window and any other start: the caller hands in its
    /// dispatcher and the message handler that carries every HTTP request.
    /// </summary>
    public static class Startup
    {
        public static IServiceProvider ConfigureServices(IDispatcherHelper dispatcher, HttpMessageHandler handler)
        {
            // This is static state, set before any registration so that it is in place before the
            // provider can create a service.
            Cache.InitializeStrategy(new InMemoryCacheStrategy());
            var services = new ServiceCollection();
            services.AddSingleton(dispatcher);
            // Both HttpClients here pass disposeHandler false, so disposing one of them leaves the
            // caller's handler usable by the other, and the handler stays the caller's to dispose.
            services.AddSingleton(new HttpClient(handler, false));
            services.AddSingleton<SelectPortfolioViewModel>();
            // The factory runs on first request only, so the database path is that of the
            // portfolio current at that moment; as a singleton, the wrapper keeps that database
            // even if the selection changes later.
            services.AddSingleton<IDBContextWrapper>(sp => new DBContextWrapper(sp.GetRequiredService<SelectPortfolioViewModel>().CurrentPortfolio.DBPath, dispatcher));
            services.AddSingleton<ICoinGeckoService, CoinGeckoService>();
            services.AddSingleton<IEvneRenWebAppService, EvneRenWebAppService>();
            services.AddSingleton<ICryptoCompareService, CryptoCompareService>();
            services.AddSingleton<IExchangesService, ExchangesService>();
            services.AddSingleton<IUniswapService>(sp => new UniswapService(App.UniswapV3ApiKey, sp.GetRequiredService<HttpClient>()));
            services.AddSingleton(sp => new BTCService(sp.GetRequiredService<HttpClient>()));
            services.AddSingleton(sp => new TelegramService(sp.GetRequiredService<HttpClient>(), string.Empty, string.Empty));
            // Unlike the factories, this client is built while ConfigureServices runs, so
            // App.PelmeTraEndpoint must already hold an absolute URI, or new Uri throws.
            services.AddSingleton(new PelmeTraClient(new PelmeTraOptions { Endpoint = App.PelmeTraEndpoint, ApiKey = App.PelmeTraApiKey },
                new HttpClient(handler, false) { BaseAddress = new Uri(App.PelmeTraEndpoint) }));
            services.AddSingleton<Navigator>();
            services.AddSingleton<MainPopupViewModel>();
            services.AddSingleton<LoggedInViewModel>();
            services.AddSingleton<PortfolioViewModel>();
            services.AddSingleton<WalletViewModel>();
            services.AddSingleton<KrakenViewModel>();
            services.AddSingleton<BitcoinViewModel>();
            services.AddSingleton<EthereumViewModel>();
            services.AddSingleton<NewsViewModel>();
            services.AddSingleton<SearchViewModel>();
            services.AddSingleton<CoinMarketViewModel>();
            services.AddSingleton<AboutViewModel>();
            services.AddSingleton<AppUpdateViewModel>();
            services.AddSingleton<TradingToolsViewModel>();
            services.AddSingleton<AIAgentViewModel>();
            services.AddSingleton<MarginTradingViewModel>();
            services.AddSingleton<BankTransactionsViewModel>();
            var provider = services.BuildServiceProvider();
            // Ioc.Default takes a provider only once per process and throws
            // InvalidOperationException on a second call, so ConfigureServices can run only once.
            Ioc.Default.ConfigureServices(provider);
            return provider;
        }
    }
}
