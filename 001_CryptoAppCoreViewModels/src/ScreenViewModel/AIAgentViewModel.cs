/*
 * Fetches an AI review of the selected portfolio and shows it as a local HTML file. Both the
 * constructor and AskAIAgent first look for a temp file keyed by portfolio name and local date; if
 * it exists, HtmlUri points at it, asking is disabled and the service is not called. Otherwise
 * AskAIAgent builds PortfolioData, either a default from Tools or a snapshot built under the
 * database's exclusive lock. It sends that to the web service, writes the returned message to the
 * temp file and points HtmlUri there. IsLoading, ErrorMessage and CanAskAIAgent are the state the
 * view reads.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services;
using CryptoApp.Services;
using System.Net.Http;
using Microsoft.EntityFrameworkCore;
using System.IO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using PelmeTra.Client;


namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class AIAgentViewModel : BaseMvxViewModel
    {
        private readonly IDBContextWrapper db;
        private readonly IEvneRenWebAppService evneRenWebAppService;
        private readonly PortfolioViewModel portfolioViewModel;
        private readonly SelectPortfolioViewModel selectPortfolioViewModel;

        public AsyncRelayCommand<object> AskAIAgentCommand { get; protected set; }

        #region properties
        [ObservableProperty] Uri htmlUri;

        /// <summary>
        /// For a portfolio named Main, the file is temp_Main_ plus the local date as year, month
        /// and day digits, in an EvneRen folder under the temp directory, so a new day or another
        /// portfolio gets a fresh review. CurrentPortfolio must be set before this is called.
        /// </summary>
        private string GetTempFilePath()
        {
            return Path.Combine(
                Path.GetTempPath(),
                "EvneRen",
                $"temp_{selectPortfolioViewModel.CurrentPortfolio.Name}_{DateTime.Now:yyyyMMdd}.html"
            );
        }

        /// <summary>
        /// Starts true and becomes false once a review file exists or has just been written; a
        /// failed request leaves it unchanged so the user can try again.
        /// </summary>
        [ObservableProperty] bool canAskAIAgent = true;
        #endregion 
        #region constructors
        public AIAgentViewModel(IDBContextWrapper db, IEvneRenWebAppService evneRenWebAppService, PortfolioViewModel portfolioViewModel, SelectPortfolioViewModel selectPortfolioViewModel)
        {
            this.db = db;
            this.evneRenWebAppService = evneRenWebAppService;
            this.portfolioViewModel = portfolioViewModel;
            this.selectPortfolioViewModel = selectPortfolioViewModel;
            AskAIAgentCommand = new AsyncRelayCommand<object>(AskAIAgent!);
            // Doing the check here lets a review saved earlier the same day show before the screen
            // is navigated to.
            var tempPath = GetTempFilePath();
            if (File.Exists(tempPath))
            {
                CanAskAIAgent = false;
                HtmlUri = new Uri(tempPath);
            }
        }
        #endregion

        public override void OnNavigated()
        {
            base.OnNavigated();
            // The task is discarded, but AskAIAgent catches its own exceptions and ignores its
            // parameter, so passing null is harmless.
            _ = AskAIAgent(null!);
        }
        #region services
        public async Task AskAIAgent(object parameter)
        {
            IsLoading = true;
            // Clearing the old review and error first keeps stale output from staying visible
            // while the request runs.
            HtmlUri = null!;
            ErrorMessage = null;
            try
            {
                var tempFile = GetTempFilePath();
                if (File.Exists(tempFile))
                {
                    HtmlUri = new Uri(tempFile);
                    CanAskAIAgent = false;
                    return;
                }

                // Fall back to the default portfolio data when there are no investments yet. The
                // database is read under the exclusive lock, as the background loads share it.
                PortfolioData portfolio = (portfolioViewModel == null || selectPortfolioViewModel == null
                    || portfolioViewModel.TotalInvestments == 0)
                    ? Tools.CreatePortfolioData()
                    : db.RunExclusive(CreatePortfolioFromViewModels);
                AskAiAgentInput input = new AskAiAgentInput()
                {
                    Portfolio = portfolio,
                    UserMachineName = App.CurrentHostName
                };
                var result = await evneRenWebAppService.AskAIAgentToReviewPortfolio(input);
                // A result only counts as success when Message is non-empty, because Message is
                // the HTML that gets saved and displayed.
                if (result == null || string.IsNullOrEmpty(result.Message))
                {
                    // Show the service's error when there is one, otherwise a generic message.
                    ErrorMessage = !string.IsNullOrEmpty(result?.ErrorMessage)
                        ? $"AI service error: {result.ErrorMessage}"
                        : "Could not reach the AI service. Please check your internet connection and try again.";
                    WeakReferenceMessenger.Default.Send(new LogMessage($"AskAIAgent failed: {ErrorMessage}"));
                    Tracking.Track("ai_review_failed", new { reason = ErrorMessage });
                    return;
                }
                // The EvneRen temp folder may not exist yet; CreateDirectory does nothing if it
                // already does.
                Directory.CreateDirectory(Path.GetDirectoryName(tempFile)!);
                // Overwrites any file at that path.
                File.WriteAllText(tempFile, result.Message);
                HtmlUri = new Uri(tempFile);
                WeakReferenceMessenger.Default.Send(new LogMessage("AskAIAgent requested"));
                Tracking.Track("ai_review_requested", null);
                CanAskAIAgent = false;
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Failed to get AI review: {ex.Message}";
                WeakReferenceMessenger.Default.Send(new CryptoApp.Services.Message.ErrorMessage(ex, $"AskAIAgent threw: {ex.Message}"));
            }
            finally
            {
                // Runs on every exit path, including the early returns for a cached file or a
                // failed result, so the loading state is always cleared.
                IsLoading = false;
            }
        }

        /// <summary>
        /// Snapshots portfolios + exchanges + blockchain + user-added assets into
        /// PortfolioData (holdings per asset + percentages + storage
        /// breakdown) for the AI review prompt.
        /// </summary>
        private PortfolioData CreatePortfolioFromViewModels()
        {
            // PercentOf is measured against TotalInvestments: with a total of 2000, a value of 500
            // gives 25.0, and 333 against 1000 gives 33.3. A zero total gives 0 instead of
            // dividing by zero. Math.Round here rounds midpoints to even, so 12.25 becomes 12.2.
            var total = portfolioViewModel.TotalInvestments;
            decimal PercentOf(decimal value) => total == 0
                ? 0m
                : Math.Round(value / total * 100m, 1);

            var portfolioData = new PortfolioData
            {
                CryptoPercent = portfolioViewModel.InvestmentPercent,
                CashPercent = portfolioViewModel.CashPercent,
                PortfolioName = selectPortfolioViewModel.CurrentPortfolio.Name,
                InvestmentDatas = portfolioViewModel.Investments.Select(item => new InvestmentData
                {
                    CoinName = item.Name,
                    PercentOfPortfolio = item.PercentOfPortfolio,
                    CoinPrice = item.Price,
                    CointCount = item.TotalCoinCount
                }).ToList(),
                Storage = new List<Storage>()
            };


            // Adds one storage entry per exchange connection. It sums the CurrentValue of the
            // exchange assets whose Exchange matches the connection name, so a connection with no
            // assets contributes 0.
            foreach (var item in db.Instance.ExchangeConnections)
            {
                // ToList loads the matching rows before Sum, so the total is computed in memory.
                var exchangeValue = db.Instance.ExchangeAssets.Where(p => p.Exchange == item.Name).ToList().Sum(p => p.CurrentValue);
                portfolioData.Storage.Add(new Storage
                {
                    Name = item.Name,
                    PercentOfPortfolio = PercentOf(exchangeValue),
                    StorageType = "Exchange",
                    Value = exchangeValue
                });
            }

            // All blockchain assets are pooled into a single self-custody entry, not one per
            // wallet.
            var selfCustodyValue = db.Instance.BlockchainAssets.ToList().Sum(p => p.CurrentValue);
            portfolioData.Storage.Add(new Storage
            {
                Name = "self custody",
                PercentOfPortfolio = PercentOf(selfCustodyValue),
                StorageType = "Hardware wallet or private key",
                Value = selfCustodyValue
            });

            // User-added assets are likewise pooled into one entry. Storage percentages come from
            // database values against the view model's total, so they need not add up to 100.
            var userValue = db.Instance.UserAddedAssets.ToList().Sum(p => p.CurrentValue);
            portfolioData.Storage.Add(new Storage
            {
                Name = "User added assets",
                PercentOfPortfolio = PercentOf(userValue),
                StorageType = "Unknown type of storage which can be a phone wallet, unsupported exchange, third party services etc...)",
                Value = userValue
            });

            return portfolioData;
        }

        #endregion

    }
}
