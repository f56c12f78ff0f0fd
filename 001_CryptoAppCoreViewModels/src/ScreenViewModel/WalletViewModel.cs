/*
 * Builds the wallet screen's state from the local database and from exchange and blockchain
 * loaders. Load reads user assets, public keys and exchange connections, then loads assets for the
 * current selection. Setting SelectedItem starts a reload. An exchange connection lists its
 * exchange assets, and for Bitfinex also fetches ledger movements and turns them into rows,
 * per-asset flows and a summary line. A public key lists its blockchain assets and hands the entry
 * to the Bitcoin or Ethereum view model by chain name. After each database read, the load checks
 * that the selection has not changed before it writes results.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using System.Collections.ObjectModel;
using System.Windows.Input;
using PelmeTra.Client;

namespace CryptoApp.Core.ViewModels.ScreenViewModel
{
    /// <summary>
    /// One Bitfinex ledger movement, prepared for display.
    /// </summary>
    public class BitfinexMovementRow
    {
        private readonly Bitfinex.Net.Objects.Models.BitfinexMovement movement;

        public BitfinexMovementRow(Bitfinex.Net.Objects.Models.BitfinexMovement movement)
        {
            this.movement = movement;
        }

        /// <summary>
        /// The movement direction: a positive quantity is funds entering the account.
        /// </summary>
        public string TypeName => movement.Quantity >= 0 ? "Deposit" : "Withdrawal";
        public string Asset => movement.Asset;
        public string AssetName => movement.AssetName;
        public decimal Quantity => movement.Quantity;
        public string QuantityDisplay => BitfinexAmountFormat.Format(movement.Quantity, sign: true);
        public decimal Fee => Math.Abs(movement.Fee);
        public string FeeDisplay => Fee == 0 ? string.Empty : $"{BitfinexAmountFormat.Format(Fee)} {movement.Asset}";
        /// <summary>
        /// The match ignores case and only needs the status to start with the word, so "completed"
        /// and "COMPLETED ..." both count. A null status gives false.
        /// </summary>
        public bool IsCompleted => movement.Status != null && movement.Status.StartsWith("COMPLETED", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Turns an upper-case status such as "COMPLETED" into "Completed".
        /// </summary>
        public string StatusDisplay => Capitalize(movement.Status);
        public DateTime StartTime => movement.StartTime;
        public string UpdateTimeDisplay => $"Last update: {movement.UpdateTime:dd.MM.yyyy HH:mm:ss}";
        public string Address => movement.Address;
        public string AddressShort => Shorten(movement.Address);
        public string TransactionId => movement.TransactionId;
        public string TransactionIdShort => Shorten(movement.TransactionId);

        /// <summary>
        /// Values of 16 characters or fewer come back unchanged, as do null and empty strings. A
        /// 20-character id keeps its first 8 and last 6 characters around an ellipsis, which gives
        /// 15 characters.
        /// </summary>
        private static string Shorten(string value)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= 16)
                return value;

            return value[..8] + "…" + value[^6..];
        }

        private static string Capitalize(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            return char.ToUpperInvariant(value[0]) + value[1..].ToLowerInvariant();
        }
    }

    /// <summary>
    /// Per-asset summary of a wallet's on-chain movements.
    /// </summary>
    public class BitfinexAssetFlow
    {
        public string Asset { get; init; }
        public decimal Deposited { get; init; }
        public decimal Withdrawn { get; init; }
        /// <summary>
        /// Withdrawn holds a negative sum, so Net equals Deposited plus Withdrawn. For quantities
        /// 5, -2 and -1 this gives Deposited 5, Withdrawn -3, Net 2 and Count 3.
        /// </summary>
        public decimal Net { get; init; }
        public decimal Fees { get; init; }
        public int Count { get; init; }

        public string NetDisplay => BitfinexAmountFormat.Format(Net, sign: true);

        public string DetailDisplay
        {
            get
            {
                var deposited = Deposited == 0 ? "—" : BitfinexAmountFormat.Format(Deposited);
                // Withdrawn is stored as a negative sum, so it is made positive for the "out"
                // figure. A zero side shows a dash instead of a number.
                var withdrawn = Withdrawn == 0 ? "—" : BitfinexAmountFormat.Format(Math.Abs(Withdrawn));
                var detail = $"in {deposited} · out {withdrawn} · {Count} movements";

                if (Fees > 0)
                    detail += $" · {BitfinexAmountFormat.Format(Fees)} fees";

                return detail;
            }
        }
    }

    public partial class WalletViewModel : BaseMvxViewModel
    {
        private IDBContextWrapper db;
        private readonly IExchangesService exchangesService;

        [ObservableProperty]
        private ObservableCollection<DbUserAddedAsset> userAddedAssets;

        [ObservableProperty]
        private ObservableCollection<DbPublicKeyEntry> publicKeys;

        [ObservableProperty]
        private ObservableCollection<DbExchangeConnection> exchangeConnections;

        [ObservableProperty]
        private DbUserAddedAsset selectedUserAddedAsset;

        [ObservableProperty]
        private string selectedItemAssetListTitle;

        /// <summary>
        /// This is a plain field rather than an observable property because its setter has to start
        /// a reload of the asset list.
        /// </summary>
        private object selectedItem;

        [ObservableProperty]
        private ObservableCollection<DbAsset> selectedItemAssets;

        [ObservableProperty]
        private ObservableCollection<BitfinexMovementRow> bitfinexMovements;

        [ObservableProperty]
        private ObservableCollection<BitfinexAssetFlow> bitfinexAssetFlows;

        [ObservableProperty]
        private string bitfinexMovementsSummary;

        public MainPopupViewModel MainPopupViewModel { get; protected set; }

        public KrakenViewModel KrakenViewModel { get; protected set; }

        public BitcoinViewModel BitcoinViewModel { get; protected set; }
        
        public EthereumViewModel EthereumViewModel { get; protected set; }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                SetProperty(ref selectedItem, value);
                // This call is not awaited, so the setter returns before the load finishes. The
                // checks in the load against SelectedItem are what keep a slower, older load from
                // overwriting a newer one.
                LoadSelectedItemAssets();
            }
        }
        public WalletViewModel(IDBContextWrapper db,
            MainPopupViewModel mainPopupViewModel,
            IExchangesService exchangesService,
            KrakenViewModel krakenViewModel,
            BitcoinViewModel bitcoinViewModel,
            EthereumViewModel ethereumViewModel)
        {
            this.db = db;
            this.MainPopupViewModel = mainPopupViewModel;
            this.exchangesService = exchangesService;
            this.KrakenViewModel = krakenViewModel;
            this.BitcoinViewModel = bitcoinViewModel;
            this.EthereumViewModel = ethereumViewModel;
        }

        public async Task Load()
        {
            // Each query ends in ToList inside the callback, so the three tables are read while
            // RunExclusiveAsync runs it rather than later when the results are used.
            var (userAddedAssets, publicKeys, exchangeConnections) = await db.RunExclusiveAsync(() =>
            {
                return (
                        db.Instance.UserAddedAssets.ToList(),
                        db.Instance.PublicKeyEntries.ToList(),
                        db.Instance.ExchangeConnections.ToList()
                       );

            });

            this.UserAddedAssets = new ObservableCollection<DbUserAddedAsset>(userAddedAssets);
            this.PublicKeys = new ObservableCollection<DbPublicKeyEntry>(publicKeys);
            this.ExchangeConnections = new ObservableCollection<DbExchangeConnection>(exchangeConnections);

            // A fresh collection has to exist before the load below, because that load clears it
            // before it reads the rows.
            this.SelectedItemAssets = new ObservableCollection<DbAsset>();

            await LoadSelectedItemAssets();
        }

        internal void Clear()
        {
            // Setting SelectedItem to null also triggers LoadSelectedItemAssets through the
            // setter. That load returns at once because there is no selection.
            this.SelectedItem = null;
            this.SelectedUserAddedAsset = null;

            this.SelectedItemAssets?.Clear();
            this.UserAddedAssets?.Clear();
            this.ExchangeConnections?.Clear();
            this.PublicKeys?.Clear();
            this.BitfinexMovements?.Clear();
            this.BitfinexAssetFlows?.Clear();
            this.BitfinexMovementsSummary = string.Empty;

            // The chain view models keep their own per-key state, so they are cleared along with
            // this screen's collections.
            this.BitcoinViewModel?.Clear();
            this.EthereumViewModel?.Clear();
        }

        public async Task LoadSelectedItemAssets()
        {
            if (SelectedItem == null)
                return;

            // Clearing first empties the visible list while the new rows load. This step throws if
            // Load has not yet created the collection.
            this.SelectedItemAssets.Clear();

            switch (SelectedItem)
            {
                case DbExchangeConnection exchangeConnection:

                    var exchangeName = exchangeConnection.Name;
                    var dbExchangeAssets = await db.RunExclusiveAsync(() =>
                    {
                        // Rows are matched by the connection's Name, so the exchange assets must
                        // be stored under exactly that name.
                        return db.Instance.ExchangeAssets
                        .Where(p => p.Exchange == exchangeName)
                        .ToList();
                    });
                    // A newer selection has started its own load, so this older one stops here.
                    if (SelectedItem != exchangeConnection) return;

                    this.SelectedItemAssets = new ObservableCollection<DbAsset>(dbExchangeAssets);

                    // N2 formats the sum of CurrentUSDValue with two decimals and group
                    // separators.
                    this.SelectedItemAssetListTitle = $"Asset for exchange {exchangeName} - Total value for {dbExchangeAssets.Count} assets: ${dbExchangeAssets.Sum(a => a.CurrentUSDValue):N2}";
                    
                    // The names are compared case-sensitively. Only "Bitfinex" gets ledger
                    // movements and only "Kraken" loads the Kraken view model. Other exchanges get
                    // only the asset list.
                    if(exchangeName == "Bitfinex")
                    {
                        this.BuildBitfinexMovements(
                            await this.exchangesService.LoadBitfinexMovement(exchangeConnection.Key, exchangeConnection.Secret));
                    }

                    if (exchangeName == "Kraken")
                    {
                        this.KrakenViewModel.Load();
                    }

                    break;
                case DbPublicKeyEntry publicKeyEntry:

                    await this.LoadPublicKeyAssets(publicKeyEntry);

                    break;
            }
        }

        private void BuildBitfinexMovements(List<Bitfinex.Net.Objects.Models.BitfinexMovement> movements)
        {
            // A null list resets all three Bitfinex outputs to empty, so no movements from an
            // earlier connection stay on screen.
            if (movements == null)
            {
                this.BitfinexMovements = new ObservableCollection<BitfinexMovementRow>();
                this.BitfinexAssetFlows = new ObservableCollection<BitfinexAssetFlow>();
                this.BitfinexMovementsSummary = string.Empty;
                return;
            }

            // Rows are ordered newest first by StartTime.
            this.BitfinexMovements = new ObservableCollection<BitfinexMovementRow>(
                movements.OrderByDescending(m => m.StartTime).Select(m => new BitfinexMovementRow(m)));

            // Movements are grouped by Asset, and groups with the most movements come first. Fee
            // signs are dropped, so Fees is a sum of absolute values.
            this.BitfinexAssetFlows = new ObservableCollection<BitfinexAssetFlow>(
                movements.GroupBy(m => m.Asset)
                    .Select(g => new BitfinexAssetFlow
                    {
                        Asset = g.Key,
                        Deposited = g.Where(m => m.Quantity > 0).Sum(m => m.Quantity),
                        Withdrawn = g.Where(m => m.Quantity < 0).Sum(m => m.Quantity),
                        Net = g.Sum(m => m.Quantity),
                        Fees = g.Sum(m => Math.Abs(m.Fee)),
                        Count = g.Count()
                    })
                    .OrderByDescending(f => f.Count));

            // Deposits count only strictly positive quantities, so the withdrawal figure below is
            // everything else, including zero quantities. For 5 movements with 3 positive, the
            // line reads "5 movements · 3 deposits · 2 withdrawals".
            var deposits = movements.Count(m => m.Quantity > 0);
            // The empty case is handled separately because Max throws on an empty sequence.
            this.BitfinexMovementsSummary = movements.Count == 0
                ? string.Empty
                : $"{movements.Count} movements · {deposits} deposits · {movements.Count - deposits} withdrawals · last one {movements.Max(m => m.StartTime):dd.MM.yyyy}";
        }

        private async Task LoadPublicKeyAssets(DbPublicKeyEntry publicKeyEntry)
        {
            var blockchainAssets = await db.RunExclusiveAsync(() =>
            {
                // A row must match both the entry's blockchain and its address, so the same
                // address on another chain is not listed.
                return db.Instance.BlockchainAssets
                .Where(p => p.Blockchain == publicKeyEntry.Blockchain && p.Address == publicKeyEntry.Address)
                .ToList();
            });
            // A newer selection has started its own load, so this older one stops here.
            if (SelectedItem != publicKeyEntry) return;

            this.SelectedItemAssets = new ObservableCollection<DbAsset>(blockchainAssets);

            // This title sums CurrentValue, while the exchange title sums CurrentUSDValue.
            this.SelectedItemAssetListTitle = $"Asset for selected public key - Total value for {blockchainAssets.Count} assets: ${blockchainAssets.Sum(a => a.CurrentValue):N2}";

            // Chain names are compared case-sensitively in lower case. "bitcoin" goes to the
            // Bitcoin view model, and the four EVM-style names go to the Ethereum view model. Any
            // other chain gets only the asset list.
            if (publicKeyEntry.Blockchain == "bitcoin")
            {
                await this.BitcoinViewModel.Load(publicKeyEntry);
            }
            if (publicKeyEntry.Blockchain == "ethereum" ||
                publicKeyEntry.Blockchain == "pulsechain" ||
                publicKeyEntry.Blockchain == "arbitrum" ||
                publicKeyEntry.Blockchain == "polygon")
            {
                await this.EthereumViewModel.Load(publicKeyEntry);
            }
        }
    }
}
