/*
 * Drives the wallet and sync jobs end to end through the shell resolved from TestApp. Tests seed
 * rows with Add, run the shell's update or open dialogs through MainPopupViewModel, then read the
 * database back with Q. Every database access goes through RunExclusiveAsync on the shared
 * IDBContextWrapper, the same context the jobs write to. Each test first calls KeepRows to note
 * the highest row ids, and in finally runs the returned action to delete newer rows, empty the
 * collected swaps and reload the wallet. Work the view models start in the background is awaited
 * by polling TestApp.WaitFor or by a fixed delay.
 */
using CryptoApp.Core.ViewModels.ControlsViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.LocalDatabase;
using Microsoft.EntityFrameworkCore;
using Xunit;

namespace CryptoApp.Tests;

/// <summary>Jobs S2 and W1–W3 through the composition root; each test removes the rows it adds.</summary>
public class SyncWalletJobsTests
{
    const string Eth = "0x1111111111111111111111111111111111111111";
    const string Btc = "bc1qstubaddress0000000000000000000000000", Derived = "bc1qstubderived000000000000000000000000";
    /// <summary>
    /// Xpub is padded with 84 zeros to a fixed length; Derived is the prefix of the two addresses
    /// the xpub view model lists, ending in 1 and 2.
    /// </summary>
    static readonly string Xpub = "xpub6StubExtendedPublicKey" + new string('0', 84);
    /// <summary>
    /// These properties ask TestApp on every use instead of caching a reference.
    /// </summary>
    static IDBContextWrapper Db => TestApp.Get<IDBContextWrapper>();
    static LoggedInViewModel Shell => TestApp.Get<LoggedInViewModel>();
    static MainPopupViewModel Popup => Shell.MainPopupViewModel;
    static WalletViewModel Wallet => Shell.WalletViewModel;

    [Fact]
    public async Task UpdateAllSyncsKeysAndConnectionsOffersNewAssetsAndReportsAWrongKey()
    {
        // Taken before any Add, so the noted ids fall below every row this test writes and the
        // restore removes them all.
        var restore = await KeepRows();
        try
        {
            // Three connections expected to load, two public keys and a duplicated ETH row; the
            // found balances and orders behind the assertions below come from these sources.
            await Add(new DbExchangeConnection { Name = "Binance", Key = "binance-demo-key-1", Secret = "binance-demo-secret-1" },
                new DbExchangeConnection { Name = "Mexc", Key = "mexc-demo-key-2", Secret = "mexc-demo-secret-2" },
                new DbExchangeConnection { Name = "Bitfinex", Key = "bitfinex-demo-key-1", Secret = "bitfinex-demo-secret-1" },
                new DbPublicKeyEntry { Blockchain = "ethereum", Address = Eth, Storage = "Metamask" },
                new DbPublicKeyEntry { Blockchain = "bitcoin", Address = Btc, Storage = "Ledger" },
                // Two rows left for the same position: the sync keeps one, with the found count.
                new DbBlockchainAsset { Blockchain = "ethereum", Address = Eth, ShortName = "ETH", Storage = "Metamask", CoinCount = 1 },
                new DbBlockchainAsset { Blockchain = "ethereum", Address = Eth, ShortName = "ETH", Storage = "Metamask", CoinCount = 1 });
            // Tracked symbols are read before the sync and lower-cased, so the expected new-asset
            // offer below can leave out what was already tracked.
            var tracked = await Q(i => i.TrackedAssets.Select(t => t.ShortName.ToLower()).ToList());
            // One second back gives slack to the lastUpdate comparison at the end of the block.
            var started = DateTime.Now.AddSeconds(-1);

            // Sync waits for the shell to stop updating, so all results are written before the
            // queries below.
            await Sync();

            await Q(i =>
            {
                // Single proves the two seeded ETH rows were merged into one, and the count 2.35
                // replaces the seeded 1.
                var ethAsset = i.BlockchainAssets.Single(a => a.Address == Eth && a.ShortName == "ETH");
                Assert.Equal((2.35m, "Metamask"), (ethAsset.CoinCount, ethAsset.Storage));
                Assert.Equal(0.5998m, i.BlockchainAssets.Single(a => a.Address == Btc).CoinCount);
                Assert.Equal(0.35m, i.ExchangeAssets.Single(a => a.Exchange == "Binance" && a.ShortName == "BTC").CoinCount);
                Assert.Equal(80m, i.ExchangeAssets.Single(a => a.Exchange == "Mexc" && a.ShortName == "DOT").CoinCount);
                Assert.Contains(i.PendingOrders, o => o.Exchange == "Binance" && o.Symbol == "BTCUSDT" && o.Direction == "Sell");
                Assert.Contains(i.PendingOrders, o => o.Exchange == "Mexc" && o.Symbol == "SOLUSDT");
                Assert.Contains(i.HistoricOrders, o => o.Exchange == "Binance" && o.Symbol == "ETHUSDT" && o.ExecutedAmount == 2.5m);
                Assert.Contains(i.HistoricOrders, o => o.Exchange == "Mexc" && o.Symbol == "DOTUSDT");
                // An expired order counts with its fill; a Mexc order in both order lists counts once;
                // a Bitfinex exchange stop-limit trade stays in the exchange context.
                Assert.Single(i.HistoricOrders, o => o.Exchange == "Binance" && o.Symbol == "SOLUSDT" && o.AvgExecutedPrice == 120 && o.ExecutedAmount == 4);
                Assert.Single(i.HistoricOrders, o => o.Exchange == "Mexc" && o.Symbol == "SOLUSDT");
                Assert.Contains(i.HistoricOrders, o => o.Exchange == "Bitfinex" && o.OrderType == "ExchangeStopLimit" && o.Context == "Exchange");
                // Counting rather than Contains checks that exactly three Uniswap swaps with these
                // symbols are stored.
                Assert.Equal(3, i.HistoricOrders.Count(o => o.Exchange == "UniswapV3" && (o.Symbol == "USDCWETH" || o.Symbol == "WETHUSDC" || o.Symbol == "USDCUNI")));
                // Spending 2000 USDC on 0.62 WETH is a buy; selling 0.25 WETH for 870.5 USDC is priced in USDC.
                Assert.Contains(i.HistoricOrders, o => o.Symbol == "USDCWETH" && o.Direction == "Buy" && o.ExecutedAmount == 0.62m && o.UsdChange == -2000m);
                Assert.Contains(i.HistoricOrders, o => o.Symbol == "WETHUSDC" && o.Direction == "Sell" && o.AvgExecutedPrice == 3482m);
                // lastUpdate is kept as text in UserDatas, so it is parsed before the comparison
                // with started.
                Assert.True(DateTime.Parse(i.UserDatas.First(d => d.Name == "lastUpdate").Value) >= started);
            });
            // SaveProgress back at 0 with no error messages shows the whole sync ended without a
            // failing source.
            Assert.Equal(0, Shell.SaveProgress);
            Assert.Empty(Shell.ErrorMessages);

            // Untracked found assets are offered once each; tracked ones and stablecoins (USDT, USDC, UST) are not.
            var expected = new[] { "BTC", "DOT", "ETH", "SOL", "UNI", "USD" }.Where(s => !tracked.Contains(s.ToLower())).ToList();
            // If every found asset is already tracked in this database, no popup is expected and
            // the block is skipped.
            if (expected.Count > 0)
            {
                var found = Assert.IsType<NewAssetsFoundViewModel>(Popup.PopupDataContext);
                Assert.True(Popup.IsOpen);
                Assert.Equal(expected, found.NewAssets.Select(a => a.Model.ShortName).Order());
                // Validating with nothing ticked must be refused with a message.
                await found.ValidateCommand.ExecuteAsync(null);
                Assert.Equal("Select at least one asset.", found.ErrorMessage);
                foreach (var a in found.NewAssets) a.IsSelected = true;
                await found.ValidateCommand.ExecuteAsync(null);
                Assert.False(Popup.IsOpen);
                // The non-empty Blockchain filter also checks that the accepted assets were stored
                // with a blockchain.
                var trackedNow = await Q(i => i.TrackedAssets.Where(t => t.Blockchain != "").Select(t => t.ShortName).ToList());
                Assert.All(expected, s => Assert.Contains(s, trackedNow));
            }

            // A wrong API key: the other connections still sync, what an earlier sync stored for that
            // exchange stays, and the error popup quotes the exchange.
            var storedKraken = new DbExchangeAsset { Exchange = "Kraken", Context = "Exchange", ShortName = "DOT", CoinCount = 12, CurrentUSDValue = 78 };
            await Add(new DbExchangeConnection { Name = "Kraken", Key = "kraken-demo-key-9", Secret = "kraken-demo-secret-9" }, storedKraken,
                new DbPendingOrder { Exchange = "Kraken", Context = "Exchange", Symbol = "DOTEUR", Direction = "Sell", CoinCount = 12, Price = 9 });
            await Sync();
            // The error popup replaces the new-assets one, so PopupDataContext is now an
            // ErrorViewModel.
            var error = Assert.IsType<ErrorViewModel>(Popup.PopupDataContext);
            Assert.Contains("Cannot load Kraken exchange. Error message: EAPI:Invalid key", error.ErrorMessage);
            // Only the Kraken connection fails; the connections added earlier in this test still
            // sync.
            Assert.Single(Shell.ErrorMessages);
            Assert.True(await Q(i => i.ExchangeAssets.Any(a => a.Exchange == "Binance")));
            // storedKraken.Id was set when Add saved it, so this looks for that very row surviving
            // the failed load.
            Assert.True(await Q(i => i.ExchangeAssets.Any(a => a.Id == storedKraken.Id) && i.PendingOrders.Any(o => o.Exchange == "Kraken" && o.Symbol == "DOTEUR")));
            await error.ValidateCommand.ExecuteAsync(null);
            Assert.False(Popup.IsOpen);
        }
        finally { await restore(); }
    }

    [Fact]
    public async Task WalletListsSourcesAndInspectsExchangesAndKeys()
    {
        var restore = await KeepRows();
        try
        {
            // Two Bitfinex connections: key 1 loads movements, key 9 does not, which is used to
            // see the panel clear.
            var bitfinex = new DbExchangeConnection { Name = "Bitfinex", Key = "bitfinex-demo-key-1", Secret = "bitfinex-demo-secret-1" };
            var wrongBitfinex = new DbExchangeConnection { Name = "Bitfinex", Key = "bitfinex-demo-key-9", Secret = "bitfinex-demo-secret-9" };
            var btc = new DbPublicKeyEntry { Blockchain = "bitcoin", Address = Btc };
            var xpub = new DbPublicKeyEntry { Blockchain = "bitcoin", Address = Xpub };
            var eth = new DbPublicKeyEntry { Blockchain = "ethereum", Address = Eth };
            var unknownEth = new DbPublicKeyEntry { Blockchain = "ethereum", Address = "0x9999999999999999999999999999999999999999" };
            var manual = new DbUserAddedAsset { ShortName = "LTC", CoingeckoApiId = "litecoin", Blockchain = "litecoin", CoinCount = 4, Storage = "Paper" };
            // One Add saves every row together and fills in their Ids before the wallet loads
            // them.
            await Add(bitfinex, wrongBitfinex, btc, xpub, eth, unknownEth, manual,
                new DbExchangeAsset { Exchange = "Bitfinex", ShortName = "BTC", CoinCount = 0.12m, CurrentUSDValue = 7680, Context = "Exchange" },
                new DbExchangeAsset { Exchange = "Bitfinex", ShortName = "ETH", CoinCount = 3, CurrentUSDValue = 9600.5m, Context = "Exchange" },
                new DbBlockchainAsset { Blockchain = "bitcoin", Address = Btc, ShortName = "BTC", CoingeckoApiId = "bitcoin", CoinCount = 0.5998m });

            // Load fills the wallet's source lists that the three assertions read.
            await Wallet.Load();
            Assert.Contains(manual, Wallet.UserAddedAssets);
            Assert.Contains(bitfinex, Wallet.ExchangeConnections);
            Assert.Contains(xpub, Wallet.PublicKeys);

            Wallet.SelectedItem = bitfinex;
            // The two Bitfinex assets add up to 7680 + 9600.5 = 17280.5, shown with two decimals.
            var title = $"Asset for exchange Bitfinex - Total value for 2 assets: ${17280.5m:N2}";
            // Selecting an item loads its details in the background, so the title and the movement
            // summary are polled together.
            TestApp.WaitFor(() => Wallet.SelectedItemAssetListTitle == title && Wallet.BitfinexMovementsSummary?.StartsWith("6 movements") == true);
            Assert.StartsWith("6 movements · 4 deposits · 2 withdrawals", Wallet.BitfinexMovementsSummary);
            var usd = Wallet.BitfinexAssetFlows.Single(f => f.Asset == "USD");
            // For USD, 9500 deposited and 1000 withdrawn give a net of 8500 over two movements
            // with 29.5 in fees.
            Assert.Equal((9500m, -1000m, 8500m, 29.5m, 2), (usd.Deposited, usd.Withdrawn, usd.Net, usd.Fees, usd.Count));
            Assert.False(Wallet.BitfinexMovements[0].IsCompleted); // newest first: the pending wire
            Wallet.SelectedItem = wrongBitfinex;
            // Switching to the key that fails empties the movements and the summary instead of
            // keeping those of key 1.
            TestApp.WaitFor(() => Wallet.BitfinexMovements.Count == 0);
            Assert.Equal(string.Empty, Wallet.BitfinexMovementsSummary);

            // The same bitcoin view model serves both a plain address and an xpub, so it is read
            // once.
            var bitcoin = Wallet.BitcoinViewModel;
            Wallet.SelectedItem = btc;
            // Polls until the view model has taken the new entry and finished loading.
            TestApp.WaitFor(() => bitcoin.DbPublicKeyEntry == btc && !bitcoin.IsLoading);
            Assert.Equal(0.5998m, Assert.Single(Wallet.SelectedItemAssets).CoinCount);
            // The first transaction both sends 0.5 BTC and receives 0.2998 BTC; the 0.3 and 0.5
            // receipts follow.
            Assert.Equal(new[] { "Sent and Received 0.5 BTC 0.2998 BTC", "Received 0.3 BTC", "Received 0.5 BTC" }, bitcoin.Transactions.Select(t => t.Title));
            Wallet.SelectedItem = xpub;
            TestApp.WaitFor(() => bitcoin.XpubDbPublicKeyEntry == xpub && !bitcoin.IsLoading);
            // Selecting an xpub clears the single-address entry until one of the derived addresses
            // is picked.
            Assert.Null(bitcoin.DbPublicKeyEntry);
            Assert.Equal(new[] { Derived + "1", Derived + "2" }, bitcoin.XpubAddresses.Select(a => a.Address));
            // Picking the second derived address loads its two transactions while
            // XpubDbPublicKeyEntry stays on the xpub.
            bitcoin.XpubAddressesSelected = bitcoin.XpubAddresses[1];
            TestApp.WaitFor(() => bitcoin.DbPublicKeyEntry?.Address == bitcoin.XpubAddresses[1].Address && !bitcoin.IsLoading);
            Assert.Equal(2, bitcoin.Transactions.Count);
            Assert.Same(xpub, bitcoin.XpubDbPublicKeyEntry);

            var ethereum = Wallet.EthereumViewModel;
            Wallet.SelectedItem = eth;
            TestApp.WaitFor(() => ethereum.DbPublicKeyEntry == eth && ethereum.Transactions?.Count == 3);
            Wallet.SelectedItem = unknownEth;
            // An address with no history shows the message and leaves Transactions null rather
            // than an empty list.
            TestApp.WaitFor(() => ethereum.DbPublicKeyEntry == unknownEth && ethereum.ErrorMessage == "No transactions found");
            Assert.Null(ethereum.Transactions);
        }
        finally { await restore(); }
    }

    [Fact]
    public async Task KrakenPanelTotalsMatchTheEurLedger()
    {
        var restore = await KeepRows();
        // kraken is read before try because the finally reloads it after the restore, so the panel
        // does not keep this test's ledger.
        var kraken = Shell.KrakenViewModel;
        try
        {
            var connection = new DbExchangeConnection { Name = "Kraken", Key = "kraken-demo-key-1", Secret = "kraken-demo-secret-1" };
            await Add(connection);
            Wallet.SelectedItem = connection; // the wallet hands the selection on to the Kraken panel
            TestApp.WaitFor(() => kraken.LedgerHistory?.Count == 4 && !kraken.IsLoading);
            // EUR ledger of key 1: deposits 5000 and 2500, withdrawals -1200 and -350 (fees 0.09 each).
            Assert.Equal((Eur(7500), Eur(-1550), Eur(5950), 5950m), (kraken.TotalDepositText, kraken.TotalWithdrawalText, kraken.NetText, kraken.NetValue));
            Assert.StartsWith("2 deposits since", kraken.DepositDetailText);
            // Two withdrawal fees of 0.09 make 0.18.
            Assert.Equal($"2 withdrawals · {Eur(0.18m)} fees", kraken.WithdrawalDetailText);
            // YearlyFlows split the same ledger by year, so their sums must equal the totals.
            Assert.Equal((7500m, -1550m), (kraken.YearlyFlows.Sum(y => y.Deposits), kraken.YearlyFlows.Sum(y => y.Withdrawals)));

            // SetKey changes the stored connection in place, and the reload then reads key 2's
            // ledger: 800 in, 300 out, 500 net.
            await SetKey(connection, "kraken-demo-key-2", "kraken-demo-secret-2");
            await kraken.ReloadCommand.ExecuteAsync(null);
            Assert.Equal((Eur(800), Eur(-300), Eur(500)), (kraken.TotalDepositText, kraken.TotalWithdrawalText, kraken.NetText));
            Assert.StartsWith("1 deposits since", kraken.DepositDetailText);
            Assert.Equal($"1 withdrawals · {Eur(0.09m)} fees", kraken.WithdrawalDetailText);

            // Key 9 does not load, so each detail text falls back to its empty wording.
            await SetKey(connection, "kraken-demo-key-9", "kraken-demo-secret-9");
            await kraken.ReloadCommand.ExecuteAsync(null);
            Assert.Equal(("no deposit yet", "no withdrawal yet", "no transactions found"), (kraken.DepositDetailText, kraken.WithdrawalDetailText, kraken.ActivityDetailText));
        }
        finally { await restore(); await kraken.ReloadCommand.ExecuteAsync(null); }
    }

    [Fact]
    public async Task ExchangeConnectionDialogsAddRejectAndDelete()
    {
        var restore = await KeepRows();
        try
        {
            // Each AddConnection checks the listed names in this order, all ticked, and a save
            // without error; the Mexc assets include ADA, which tracks cardano.
            var binance = await AddConnection("Binance", "binance-demo-key-2", "binance-demo-secret-2", new[] { "DOT", "LINK", "USDT" });
            var mexc = await AddConnection("Mexc", "mexc-demo-key-1", "mexc-demo-secret-1", new[] { "ADA", "XRP", "USDT" });
            await Q(i =>
            {
                Assert.Equal(2, i.ExchangeConnections.Count(c => c == binance || c == mexc));
                var dot = i.ExchangeAssets.Single(a => a.Exchange == "Binance" && a.ShortName == "DOT");
                // The saved DOT row got its CoingeckoApiId from the market data, not from the
                // exchange.
                Assert.Equal((300m, "polkadot"), (dot.CoinCount, dot.CoingeckoApiId));
                Assert.Contains(i.TrackedAssets, t => t.CoingeckoApiId == "cardano");
            });

            // Bitfinex key 1 holds BTC and USD in two wallets each: one save tracks each coin once,
            // and the wallet lists each found asset once.
            var bitfinex = await AddConnection("Bitfinex", "bitfinex-demo-key-1", "bitfinex-demo-secret-1", new[] { "BTC", "ETH", "USD", "UST", "BTC", "USD" });
            // The save starts wallet reloads in the background; the delay lets them finish before
            // counting.
            await Task.Delay(1500);
            Assert.Equal(6, Wallet.SelectedItemAssets.Count);
            // BTC and USD appear twice in the found list, yet each coin has one tracked row.
            await Q(i => Assert.All(new[] { "btc", "usd", "ust" }, s => Assert.Single(i.TrackedAssets.Where(t => t.ShortName.ToLower() == s))));

            // An edit saved without loading the assets again keeps the stored ones.
            Wallet.SelectedItem = mexc;
            // The edit dialog for the selected Mexc connection is validated at once, without
            // LoadAssets.
            await Popup.OpenPopupCommand.ExecuteAsync("EditNewExchangeConnection");
            await Assert.IsType<AddEditExchangeConnectionViewModel>(Popup.PopupDataContext).ValidateCommand.ExecuteAsync(null);
            // Mexc key 1 found three assets above, and all three rows remain.
            Assert.Equal(3, await Q(i => i.ExchangeAssets.Count(a => a.Exchange == "Mexc")));

            var wrong = await OpenAddConnection("Binance", "binance-demo-key-9", "binance-demo-secret-9");
            // Key 9 fails to load, leaving the error prefix and no assets.
            await wrong.LoadAssetsCommand.ExecuteAsync(null);
            Assert.StartsWith("Cannot load this exchange. Error message: ", wrong.ErrorMessage);
            Assert.Empty(wrong.Assets);
            await wrong.CancelCommand.ExecuteAsync(null);

            // An orders request that fails is reported, not taken for a full load.
            var failedOrders = await OpenAddConnection("Mexc", "mexc-demo-key-3", "mexc-demo-secret-3");
            await failedOrders.LoadAssetsCommand.ExecuteAsync(null);
            Assert.StartsWith("Cannot load this exchange. Error message: Order does not exist.", failedOrders.ErrorMessage);
            await failedOrders.CancelCommand.ExecuteAsync(null);

            // Mexc key 1 is already saved above, so validating is refused without a load.
            var duplicate = await OpenAddConnection("Mexc", "mexc-demo-key-1", "mexc-demo-secret-1");
            await duplicate.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("This API key already exists.", duplicate.ErrorMessage);
            await duplicate.CancelCommand.ExecuteAsync(null);

            Wallet.SelectedItem = binance;
            await Popup.OpenPopupCommand.ExecuteAsync("DeleteExchangeConnection");
            // Deleting the selected Binance connection also removes its exchange assets.
            await Assert.IsType<DeleteExchangeConnectionViewModel>(Popup.PopupDataContext).ValidateCommand.ExecuteAsync(null);
            await Q(i =>
            {
                // Of the Mexc and Binance connections this test added, only Mexc is left.
                Assert.Equal(1, i.ExchangeConnections.Count(c => c.Key.StartsWith("mexc-demo") || c.Key.StartsWith("binance-demo")));
                Assert.DoesNotContain(i.ExchangeAssets, a => a.Exchange == "Binance");
            });

            // A coin the market data does not know gets no blockchain: the save stops with a message
            // and goes through once that coin is unticked. First let the reloads the delete started
            // finish, as a person would before the next click.
            await Task.Delay(1500);
            // Reads the exchange data file of the test run, replaces Mexc key 3's balances with
            // DOT and DAI and loads the result; the finally resets it for later tests.
            var book = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "exchange-accounts.json")));
            book["mexc"]["accounts"]["mexc-demo-key-3"] = System.Text.Json.Nodes.JsonNode.Parse("""{ "secret": "mexc-demo-secret-3", "balances": [{ "asset": "DOT", "total": 10 }, { "asset": "DAI", "total": 50 }] }""");
            CryptoExchange.Net.Testing.ExchangeBook.Load(book.ToJsonString());
            var dai = await OpenAddConnection("Mexc", "mexc-demo-key-3", "mexc-demo-secret-3");
            await dai.LoadAssetsCommand.ExecuteAsync(null);
            await dai.ValidateCommand.ExecuteAsync(null);
            // IsLoading back to false shows the refused save left the dialog usable.
            Assert.Equal(("No blockchain found for DAI: untick it to save the others.", false), (dai.ErrorMessage, dai.IsLoading));
            dai.Assets.Single(a => a.Model.ShortName == "DAI").IsSelected = false;
            await dai.ValidateCommand.ExecuteAsync(null);
            Assert.Null(dai.ErrorMessage);
            // DOT is saved with 10 coins and no DAI row exists anywhere.
            await Q(i => Assert.Equal((1, 0), (i.ExchangeAssets.Count(a => a.Exchange == "Mexc" && a.ShortName == "DOT" && a.CoinCount == 10), i.ExchangeAssets.Count(a => a.ShortName == "DAI"))));
        }
        finally { CryptoExchange.Net.Testing.ExchangeBook.Reset(); await restore(); }
    }

    [Fact]
    public async Task PublicKeyDialogsAddEditKeepsBlockchainAndDelete()
    {
        var restore = await KeepRows();
        try
        {
            var pk = await OpenPublicKeyDialog("AddNewPublicKey");
            pk.DbPublicKeyEntry.Address = Eth;
            pk.DbPublicKeyEntry.Storage = "Metamask";
            // An address without a selected blockchain is refused before any load.
            await pk.LoadAssetsCommand.ExecuteAsync(null);
            Assert.Equal("Please fill the address and select a blockchain", pk.ErrorMessage);
            pk.SelectedBlockchain = "ethereum";
            await pk.LoadAssetsCommand.ExecuteAsync(null);
            // Ethereum lists three assets in this order; USDC stays unticked, so only ETH and UNI
            // are saved.
            Assert.Equal(new[] { "ETH", "USDC", "UNI" }, pk.Assets.Select(a => a.Model.ShortName));
            foreach (var a in pk.Assets.Where(a => a.Model.ShortName != "USDC")) a.IsSelected = true;
            await pk.ValidateCommand.ExecuteAsync(null);

            var btc = await OpenPublicKeyDialog("AddNewPublicKey");
            btc.DbPublicKeyEntry.Address = Btc;
            btc.SelectedBlockchain = "bitcoin";
            await btc.LoadAssetsCommand.ExecuteAsync(null);
            btc.Assets.Single().IsSelected = true;
            await btc.ValidateCommand.ExecuteAsync(null);
            // The saves reload the wallet in the background; the delay lets that finish before
            // counting.
            await Task.Delay(1500);
            Assert.Single(Wallet.SelectedItemAssets);   // the key's one asset, listed once
            await Q(i =>
            {
                // Only the ticked ETH and UNI rows exist for the address, each with the entry's
                // Metamask storage.
                Assert.Equal(new[] { "ETH", "UNI" }, i.BlockchainAssets.Where(a => a.Address == Eth).Select(a => a.ShortName).OrderBy(s => s));
                Assert.All(i.BlockchainAssets.Where(a => a.Address == Eth), a => Assert.Equal("Metamask", a.Storage));
                Assert.Equal(0.5998m, i.BlockchainAssets.Single(a => a.Address == Btc).CoinCount);
            });

            // Same address and blockchain as the first entry, so validating is refused without a
            // load.
            var duplicate = await OpenPublicKeyDialog("AddNewPublicKey");
            duplicate.DbPublicKeyEntry.Address = Eth;
            duplicate.SelectedBlockchain = "ethereum";
            await duplicate.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("There is already an entry on that blockchain with this address.", duplicate.ErrorMessage);
            await duplicate.CancelCommand.ExecuteAsync(null);

            // An edit saved without picking the blockchain again keeps the entry's blockchain.
            var entry = await Q(i => i.PublicKeyEntries.Single(p => p.Address == Eth));
            Wallet.SelectedItem = entry;
            var edit = await OpenPublicKeyDialog("EditNewPublicKey");
            // The edit dialog opens with the entry's own blockchain selected.
            Assert.Equal("ethereum", edit.SelectedBlockchain);
            edit.DbPublicKeyEntry.Storage = "Rabby";
            await edit.ValidateCommand.ExecuteAsync(null);
            // AsNoTracking reads the stored values instead of returning the tracked instance the
            // dialog changed in memory.
            var saved = await Q(i => i.PublicKeyEntries.AsNoTracking().Single(p => p.Address == Eth));
            Assert.Equal(("ethereum", "Rabby"), (saved.Blockchain, saved.Storage));
            Assert.Equal(2, await Q(i => i.BlockchainAssets.Count(a => a.Address == Eth)));   // assets not reloaded are kept

            Wallet.SelectedItem = await Q(i => i.PublicKeyEntries.Single(p => p.Address == Btc));
            await Popup.OpenPopupCommand.ExecuteAsync("DeletePublicKey");
            await Assert.IsType<DeletePublicKeyViewModel>(Popup.PopupDataContext).ValidateCommand.ExecuteAsync(null);
            // Deleting the key also deletes its blockchain assets.
            Assert.False(await Q(i => i.PublicKeyEntries.Any(p => p.Address == Btc) || i.BlockchainAssets.Any(a => a.Address == Btc)));
        }
        finally { await restore(); }
    }

    [Fact]
    public async Task ManualAssetDialogsAddEditSyncedEditAndDelete()
    {
        var restore = await KeepRows();
        try
        {
            var ada = await AddManualAsset("ADA", 120);
            var doge = await AddManualAsset("DOGE", 5000);
            // Picking ADA in the search filled both the CoinGecko id and the blockchain with
            // cardano.
            Assert.Equal(("cardano", "cardano", "Trezor"), (ada.CoingeckoApiId, ada.Blockchain, ada.Storage));

            Wallet.SelectedUserAddedAsset = ada;
            await Popup.OpenPopupCommand.ExecuteAsync("EditUserAddedAsset");
            var edit = Assert.IsType<AddEditUserAddedAssetViewModel>(Popup.PopupDataContext);
            // The edit dialog searches for the asset's coin on opening, so that search must end
            // before the selection is read.
            TestApp.WaitFor(() => !edit.SearchViewModel.IsSearching);
            Assert.Equal(("EditDbUserAddedAsset", "ADA"), (edit.CurrentMode, edit.SearchViewModel.SelectedCrypto?.Symbol));
            edit.DbAsset.CoinCount = 150;
            await edit.ValidateCommand.ExecuteAsync(null);
            Assert.Equal(150m, await Q(i => i.UserAddedAssets.Where(a => a.Id == ada.Id).Select(a => a.CoinCount).Single()));

            var synced = new DbBlockchainAsset { Blockchain = "ethereum", Address = Eth, ShortName = "UNI", CoingeckoApiId = "uniswap", CoinCount = 60 };
            await Add(synced);
            await Popup.OpenCrudPopupCommand.ExecuteAsync(ada); // only synced assets open here
            // A manual asset does not open here, so the edit dialog from above stays in the popup.
            Assert.Same(edit, Popup.PopupDataContext);
            await Popup.OpenCrudPopupCommand.ExecuteAsync(synced);
            var crud = Assert.IsType<AddEditUserAddedAssetViewModel>(Popup.PopupDataContext);
            TestApp.WaitFor(() => !crud.SearchViewModel.IsSearching);
            // CurrentMode names which kind of row is being edited.
            Assert.Equal("EditDbBlockchainAsset", crud.CurrentMode);
            crud.DbAsset.CoinCount = 61.5m;
            await crud.ValidateCommand.ExecuteAsync(null);
            Assert.False(Popup.IsOpen);
            var stored = await Q(i => i.BlockchainAssets.AsNoTracking().Single(a => a.Id == synced.Id));
            // Only the count changed; the CoingeckoApiId is kept.
            Assert.Equal((61.5m, "uniswap"), (stored.CoinCount, stored.CoingeckoApiId));

            // A synced coin the search does not know is edited with its id kept; a new asset needs a coin.
            var unknown = new DbBlockchainAsset { Blockchain = "ethereum", Address = Eth, ShortName = "ZZZ", CoingeckoApiId = "zzz-token", CoinCount = 5 };
            await Add(unknown);
            await Popup.OpenCrudPopupCommand.ExecuteAsync(unknown);
            var noCoin = Assert.IsType<AddEditUserAddedAssetViewModel>(Popup.PopupDataContext);
            TestApp.WaitFor(() => !noCoin.SearchViewModel.IsSearching);
            noCoin.DbAsset.CoinCount = 6;
            await noCoin.ValidateCommand.ExecuteAsync(null);
            stored = await Q(i => i.BlockchainAssets.AsNoTracking().Single(a => a.Id == unknown.Id));
            Assert.Equal((6m, "zzz-token"), (stored.CoinCount, stored.CoingeckoApiId));
            await Popup.OpenPopupCommand.ExecuteAsync("AddNewUserAddedAsset");
            var none = Assert.IsType<AddEditUserAddedAssetViewModel>(Popup.PopupDataContext);
            await none.ValidateCommand.ExecuteAsync(null);
            // With no coin picked the save is refused and IsLoading returns to false.
            Assert.Equal(("Please select an asset", false), (none.ErrorMessage, none.IsLoading));
            await none.CancelCommand.ExecuteAsync(null);

            Wallet.SelectedUserAddedAsset = doge;
            await Popup.OpenPopupCommand.ExecuteAsync("DeleteUserAddedAsset");
            await Assert.IsType<DeleteUserAddedAssetViewModel>(Popup.PopupDataContext).ValidateCommand.ExecuteAsync(null);
            Assert.False(await Q(i => i.UserAddedAssets.Any(a => a.Id == doge.Id)));
            // The dialog reads the database outside the lock: let the reloads the delete started
            // finish first, as a person would before the next click.
            await Task.Delay(1500);
            // This asset was never saved, so deleting it fails with the dialog's plain message.
            Wallet.SelectedUserAddedAsset = new DbUserAddedAsset { ShortName = "ZZZ" };
            await Popup.OpenPopupCommand.ExecuteAsync("DeleteUserAddedAsset");
            var missing = Assert.IsType<DeleteUserAddedAssetViewModel>(Popup.PopupDataContext);
            await missing.ValidateCommand.ExecuteAsync(null);
            Assert.Equal("error", missing.ErrorMessage);
            await missing.CancelCommand.ExecuteAsync(null);
        }
        finally { await restore(); }
    }

    // ---- helpers ----

    static string Eur(decimal v) => v < 0 ? $"-€{Math.Abs(v):N2}" : $"€{v:N2}";

    /// <summary>
    /// UpdateCommand may return while the jobs still run, so IsUpdating is polled with a wider
    /// limit of 60.
    /// </summary>
    static async Task Sync() { await Shell.UpdateCommand.ExecuteAsync(null); TestApp.WaitFor(() => !Shell.IsUpdating, 60); }
    /// <summary>
    /// Every query runs through RunExclusiveAsync on the shared context the jobs also use.
    /// </summary>
    static Task<T> Q<T>(Func<ICryptoDBContext, T> query) => Db.RunExclusiveAsync(() => query(Db.Instance));
    static Task Q(Action<ICryptoDBContext> action) => Db.RunExclusiveAsync(() => action(Db.Instance));
    /// <summary>
    /// Rows of any entity type go through the untyped DbContext.Add with a single save, which
    /// assigns the Ids KeepRows compares.
    /// </summary>
    static Task Add(params object[] rows) => Q(i => { foreach (var r in rows) ((DbContext)i).Add(r); i.SaveChanges(); });
    /// <summary>
    /// The connection is changed in place; SaveChanges writes it because c is the instance Add put
    /// into the shared context.
    /// </summary>
    static Task SetKey(DbExchangeConnection c, string key, string secret) => Q(i => { (c.Key, c.Secret) = (key, secret); i.SaveChanges(); });

    /// <summary>
    /// Opens the add-connection popup and fills name, key and secret without loading or saving.
    /// </summary>
    static async Task<AddEditExchangeConnectionViewModel> OpenAddConnection(string name, string key, string secret)
    {
        await Popup.OpenPopupCommand.ExecuteAsync("AddNewExchangeConnection");
        var vm = Assert.IsType<AddEditExchangeConnectionViewModel>(Popup.PopupDataContext);
        (vm.DbExchangeConnection.Name, vm.DbExchangeConnection.Key, vm.DbExchangeConnection.Secret) = (name, key, secret);
        return vm;
    }

    /// <summary>
    /// Loads the assets, checks the listed names in order and that all are ticked, saves, expects
    /// no error and returns the saved connection.
    /// </summary>
    static async Task<DbExchangeConnection> AddConnection(string name, string key, string secret, string[] expected)
    {
        var vm = await OpenAddConnection(name, key, secret);
        await vm.LoadAssetsCommand.ExecuteAsync(null);
        Assert.Equal(expected, vm.Assets.Select(a => a.Model.ShortName));
        Assert.All(vm.Assets, a => Assert.True(a.IsSelected));
        await vm.ValidateCommand.ExecuteAsync(null);
        Assert.Null(vm.ErrorMessage);
        return vm.DbExchangeConnection;
    }

    static async Task<AddEditPublicKeyViewModel> OpenPublicKeyDialog(string key)
    {
        await Popup.OpenPopupCommand.ExecuteAsync(key);
        return Assert.IsType<AddEditPublicKeyViewModel>(Popup.PopupDataContext);
    }

    /// <summary>
    /// Searches the symbol, picks its exact match, saves it with the given count and Trezor
    /// storage, then waits until the wallet lists it.
    /// </summary>
    static async Task<DbUserAddedAsset> AddManualAsset(string symbol, decimal count)
    {
        await Popup.OpenPopupCommand.ExecuteAsync("AddNewUserAddedAsset");
        var vm = Assert.IsType<AddEditUserAddedAssetViewModel>(Popup.PopupDataContext);
        vm.SearchViewModel.SearchText = symbol.ToLower();
        // The search runs in the background; wait until it stops and lists the exact symbol.
        TestApp.WaitFor(() => !vm.SearchViewModel.IsSearching && vm.SearchViewModel.CryptoList.Any(c => c.Symbol == symbol));
        vm.SearchViewModel.SelectedCrypto = vm.SearchViewModel.CryptoList.First(c => c.Symbol == symbol);
        (vm.DbAsset.CoinCount, ((DbUserAddedAsset)vm.DbAsset).Storage) = (count, "Trezor");
        await vm.ValidateCommand.ExecuteAsync(null);
        Assert.False(Popup.IsOpen);
        // The wallet list updates after the popup closes, so the new asset is polled for.
        TestApp.WaitFor(() => Wallet.UserAddedAssets.Contains(vm.DbAsset));
        return (DbUserAddedAsset)vm.DbAsset;
    }

    /// <summary>Notes the last row id of every table the jobs write; the returned action removes all newer rows.</summary>
    static async Task<Func<Task>> KeepRows()
    {
        // The eight maxima are kept in a fixed order that the Drop calls below index by position,
        // so both lists must change together.
        int[] max = await Q(i => new[] { Max(i.ExchangeConnections), Max(i.PublicKeyEntries), Max(i.UserAddedAssets), Max(i.TrackedAssets),
            Max(i.BlockchainAssets), Max(i.ExchangeAssets), Max(i.PendingOrders), Max(i.HistoricOrders) });
        return async () =>
        {
            // Swaps collected by the Uniswap service are emptied so none carry over into the next
            // test.
            var swaps = TestApp.Get<IUniswapService>().HistoricOrders;
            while (swaps.TryTake(out _)) { }
            await Q(i =>
            {
                // RollBack runs before the deletions so that the SaveChanges below writes only
                // them.
                i.RollBack();
                Drop(i.ExchangeConnections, max[0]); Drop(i.PublicKeyEntries, max[1]); Drop(i.UserAddedAssets, max[2]); Drop(i.TrackedAssets, max[3]);
                Drop(i.BlockchainAssets, max[4]); Drop(i.ExchangeAssets, max[5]); Drop(i.PendingOrders, max[6]); Drop(i.HistoricOrders, max[7]);
                i.SaveChanges();
            });
            // Clearing the selection and reloading leaves the wallet showing only the kept rows.
            Wallet.SelectedItem = null;
            await Wallet.Load();
        };
    }

    /// <summary>
    /// Casting to int? makes Max return null on an empty table, which maps to 0, instead of
    /// throwing.
    /// </summary>
    static int Max<T>(DbSet<T> set) where T : class => set.Max(e => (int?)EF.Property<int>(e, "Id")) ?? 0;
    /// <summary>
    /// Rows with an Id above max were added after KeepRows; ToList loads them before RemoveRange
    /// marks them deleted.
    /// </summary>
    static void Drop<T>(DbSet<T> set, int max) where T : class => set.RemoveRange(set.Where(e => EF.Property<int>(e, "Id") > max).ToList());
}
