/*
 * Reads the stored Kraken API key and secret from the local database, downloads the account ledger
 * through the exchanges service, and turns it into a newest-first row list, summary texts and
 * per-year totals. Navigation and ReloadCommand both go through LoadAsync. LoadAsync sets
 * IsLoading, reports a missing key or an exception in ErrorMessage, and passes the entries to
 * BuildSummary. BuildSummary builds every display string from that one entry list, and Clear
 * resets all of it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using Kraken.Net.Enums;
using Kraken.Net.Objects.Models;
using System.Collections.ObjectModel;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    public partial class KrakenViewModel : BaseMvxViewModel
    {
        private readonly IDBContextWrapper database;
        private IExchangesService exchangesService;

        [ObservableProperty]
        ObservableCollection<KrakenLedgerRow>? ledgerHistory;

        [ObservableProperty]
        ObservableCollection<KrakenYearlyFlow>? yearlyFlows;

        [ObservableProperty]
        string totalDepositText;

        [ObservableProperty]
        string depositDetailText;

        [ObservableProperty]
        string totalWithdrawalText;

        [ObservableProperty]
        string withdrawalDetailText;

        [ObservableProperty]
        decimal netValue;

        [ObservableProperty]
        string netText;

        [ObservableProperty]
        string lastActivityText;

        [ObservableProperty]
        string activityDetailText;

        public AsyncRelayCommand ReloadCommand { get; protected set; }

        public KrakenViewModel(IDBContextWrapper database, IExchangesService exchangesService)
        {
            this.database = database;
            this.exchangesService = exchangesService;

            // Reload and navigation share LoadAsync, so both paths have the same loading and error
            // behaviour.
            ReloadCommand = new AsyncRelayCommand(() => LoadAsync());
        }

        public override void OnNavigated()
        {
            Load();
        }

        /// <summary>
        /// async void lets OnNavigated start the load without awaiting it; LoadAsync catches
        /// exceptions from the database and service calls itself.
        /// </summary>
        public async void Load()
        {
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            IsLoading = true;
            ErrorMessage = string.Empty;

            try
            {
                // The name is lowercased before comparing, so a connection saved as "Kraken" or
                // "KRAKEN" matches; FirstOrDefault yields null when none exists.
                DbExchangeConnection? exchange = await database.RunExclusiveAsync(() => database.Instance.ExchangeConnections
                                                     .FirstOrDefault(e => e.Name.ToLower() == "kraken"));

                if (exchange == null)
                {
                    ErrorMessage = "You have not set your Kraken API Key, in order to use this feature, please set up Kraken exchange in the wallet tab.";
                    LedgerHistory = [];
                    YearlyFlows = [];
                    return;
                }

                List<KrakenLedgerEntry> entries = await this.exchangesService.LoadKrakenLedger(exchange.Key, exchange.Secret);

                // Rows are ordered newest first; the summary below still works on the unsorted
                // entries.
                this.LedgerHistory = new ObservableCollection<KrakenLedgerRow>(entries.OrderByDescending(l => l.Timestamp).Select(l => new KrakenLedgerRow(l)));

                BuildSummary(entries);
            }
            catch (Exception ex)
            {
                Log.Error(ex, $"Error in KrakenViewModel.LoadAsync {ex.Message}");
                ErrorMessage = $"Cannot load the Kraken ledger. Error message: {ex.Message}";
            }
            finally
            {
                // Runs on the early return and after an exception too, so the loading state is
                // cleared on every path through the try.
                IsLoading = false;
            }
        }

        private void BuildSummary(List<KrakenLedgerEntry> entries)
        {
            var deposits = entries.Where(e => e.Type == LedgerEntryType.Deposit).ToList();
            var withdrawals = entries.Where(e => e.Type == LedgerEntryType.Withdrawal).ToList();

            // Quantities are summed as they come, with no sign change: a deposit of 100 and a
            // withdrawal of -40 give €100.00 and -€40.00.
            decimal totalDeposited = deposits.Sum(e => e.Quantity);
            decimal totalWithdrawn = withdrawals.Sum(e => e.Quantity);
            // Fees are totalled over every entry, not only withdrawals, yet shown in the
            // withdrawal detail text.
            decimal totalFees = entries.Sum(e => e.Fee);

            // Net sums the quantity of every entry whatever its type, so 100 deposited, -40
            // withdrawn and a 5 entry of another type give 65.
            this.NetValue = entries.Sum(e => e.Quantity);

            this.TotalDepositText = FormatEur(totalDeposited);
            this.DepositDetailText = deposits.Count > 0
                ? $"{deposits.Count} deposits since {deposits.Min(e => e.Timestamp):dd.MM.yyyy}"
                : "no deposit yet";

            this.TotalWithdrawalText = FormatEur(totalWithdrawn);
            this.WithdrawalDetailText = withdrawals.Count == 0
                ? "no withdrawal yet"
                : totalFees == 0m
                    ? $"{withdrawals.Count} withdrawals"
                    : $"{withdrawals.Count} withdrawals · {FormatEur(totalFees)} fees";

            this.NetText = FormatEur(this.NetValue);

            // Checked before Max, which throws on an empty sequence; by now the totals already
            // read €0.00 and the no-deposit and no-withdrawal texts are set.
            if (entries.Count == 0)
            {
                this.LastActivityText = "—";
                this.ActivityDetailText = "no transactions found";
                this.YearlyFlows = [];
                return;
            }

            var lastTimestamp = entries.Max(e => e.Timestamp);

            this.LastActivityText = lastTimestamp.ToString("dd.MM.yyyy");
            this.ActivityDetailText = $"{entries.Count} transactions · last one {FormatAge(lastTimestamp)}";

            // One row per calendar year of the timestamp, newest year first; each row's Net again
            // includes entries of every type.
            this.YearlyFlows = new ObservableCollection<KrakenYearlyFlow>(
                entries.GroupBy(e => e.Timestamp.Year)
                       .OrderByDescending(g => g.Key)
                       .Select(g => new KrakenYearlyFlow
                       {
                           Year = g.Key,
                           Deposits = g.Where(e => e.Type == LedgerEntryType.Deposit).Sum(e => e.Quantity),
                           Withdrawals = g.Where(e => e.Type == LedgerEntryType.Withdrawal).Sum(e => e.Quantity),
                           Net = g.Sum(e => e.Quantity)
                       }));
        }

        private static string FormatEur(decimal value)
        {
            // The euro sign is fixed whatever the asset, and N2 follows the current culture: -12.5
            // gives -€12.50, and 1234.5 gives €1,234.50 under an English culture.
            return value < 0 ? $"-€{Math.Abs(value):N2}" : $"€{value:N2}";
        }

        private static string FormatAge(DateTime timestamp)
        {
            // ToUniversalTime treats a timestamp of Unspecified kind as local time; a future
            // timestamp gives a negative age and falls through to "today".
            TimeSpan age = DateTime.UtcNow - timestamp.ToUniversalTime();

            if (age.TotalDays >= 365)
            {
                // Years and months use fixed 365- and 30-day lengths and truncate: 400 days gives
                // "1 year ago", 59 days gives "1 month ago", 0.9 days gives "today".
                int years = (int)(age.TotalDays / 365);
                return years == 1 ? "1 year ago" : $"{years} years ago";
            }

            if (age.TotalDays >= 30)
            {
                int months = (int)(age.TotalDays / 30);
                return months == 1 ? "1 month ago" : $"{months} months ago";
            }

            if (age.TotalDays >= 1)
            {
                int days = (int)age.TotalDays;
                return days == 1 ? "1 day ago" : $"{days} days ago";
            }

            return "today";
        }

        /// <summary>
        /// Sets every summary field to empty or zero and both lists to null, leaving IsLoading and
        /// ErrorMessage as they are.
        /// </summary>
        internal void Clear()
        {
            LedgerHistory = null;
            YearlyFlows = null;
            TotalDepositText = string.Empty;
            DepositDetailText = string.Empty;
            TotalWithdrawalText = string.Empty;
            WithdrawalDetailText = string.Empty;
            NetText = string.Empty;
            NetValue = 0;
            LastActivityText = string.Empty;
            ActivityDetailText = string.Empty;
        }
    }

    /// <summary>
    /// Read-only display wrapper over one ledger entry; each property reads the entry again on
    /// every access.
    /// </summary>
    public class KrakenLedgerRow
    {
        private readonly KrakenLedgerEntry entry;

        public KrakenLedgerRow(KrakenLedgerEntry entry)
        {
            this.entry = entry;
        }

        public string TypeName => entry.Type.ToString();
        public decimal Quantity => entry.Quantity;
        public decimal Fee => entry.Fee;
        public string Asset => NormalizeAsset(entry.Asset);
        public DateTime Timestamp => entry.Timestamp;

        // Kraken returns crypto assets as "XXBT", cash as "ZEUR" etc — strip the prefix and map to a readable symbol.
        private static string NormalizeAsset(string asset)
        {
            // Traced: XXBT becomes BTC and ZEUR becomes EUR, while USDT, DOT and null come back
            // unchanged.
            if (asset != null && asset.Length == 4 && (asset[0] == 'Z' || asset[0] == 'X'))
            {
                var trimmed = asset.Substring(1);
                return trimmed == "XBT" ? "BTC" : trimmed;
            }

            return asset;
        }
    }

    /// <summary>
    /// Per-year totals, filled once by BuildSummary through init-only setters.
    /// </summary>
    public class KrakenYearlyFlow
    {
        public int Year { get; init; }
        public decimal Deposits { get; init; }
        public decimal Withdrawals { get; init; }
        public decimal Net { get; init; }
    }
}
