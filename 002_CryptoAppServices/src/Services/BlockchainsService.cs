/*
 * Gathers blockchain asset holdings for a list of public-key entries. Each entry is sent, by its
 * blockchain name, to a per-chain loader and, where supported, to the Morpho position loader. All
 * loads start before any is awaited, and they write into one shared BlockingCollection, which is
 * then optionally filtered by asset short name. Errors are reported through the
 * WeakReferenceMessenger and then rethrown to the caller.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CryptoApp.Services.Services.BlockchainService;
using System.Collections.Concurrent;

namespace CryptoApp.Services.Services
{
    public class BlockchainsService : ServiceBase, IBlockchainsService
    {
        /// <summary>
        /// Maps a lowercase blockchain name to an async loader that fetches one public-key entry's
        /// assets and appends them to the shared collection. The lookup is case-sensitive, so
        /// callers must lowercase the key first.
        /// </summary>
        private readonly Dictionary<string, Func<DbPublicKeyEntry, BlockingCollection<DbBlockchainAsset>, Task>> _blockchainLoaders;
        private readonly BlockchainService.MorphoService morphoService;

        public BlockchainsService(
            HttpClient client,
            BlockscoutService blockscoutService,
            BTCService btcService,
            XLMService xlmService,
            BCHService bchService,
            NEOService neoService,
            BSCService bnbService,
            QTUMService qtumService,
            LTCService ltcService,
            PLSService plsService,
            MorphoService morphoService) : base(client)
        {
            this.morphoService = morphoService;
            // Ethereum, Arbitrum and Polygon share the Blockscout loader. Loaders whose service
            // returns a single asset use Add, and the rest append a sequence with AddRange.
            this._blockchainLoaders = new Dictionary<string, Func<DbPublicKeyEntry, BlockingCollection<DbBlockchainAsset>, Task>>
            {
                ["ethereum"] = async (pk, list) => list.AddRange(await blockscoutService.LoadAddressAssets(pk)),
                ["arbitrum"] = async (pk, list) => list.AddRange(await blockscoutService.LoadAddressAssets(pk)),
                ["polygon"] = async (pk, list) => list.AddRange(await blockscoutService.LoadAddressAssets(pk)),
                ["bitcoin"] = async (pk, list) => list.Add(await btcService.LoadAddress(pk)),
                ["stellar"] = async (pk, list) => list.AddRange(await xlmService.LoadAddress(pk)),
                ["bitcoin-cash"] = async (pk, list) => list.Add(await bchService.LoadAddress(pk)),
                ["neo"] = async (pk, list) => list.AddRange(await neoService.LoadAddress(pk)),
                ["qtum"] = async (pk, list) => list.Add(await qtumService.LoadAddress(pk)),
                ["bnb"] = async (pk, list) => list.AddRange(await bnbService.LoadBSCAddress(pk)),
                ["litecoin"] = async (pk, list) => list.Add(await ltcService.LoadAddress(pk)),
                ["pulsechain"] = async (pk, list) => list.AddRange(await plsService.LoadAddress(pk))
            };
        }

        /// <summary>
        /// Blockchains are the one downloading the investments. For a filtered portfolio, only get investments that are available in the portfolio manager.
        /// assetFilter is an array of crypto short names, such as btc, eth, eur, usd, gbp etc.
        /// When assetFilter is null no filter is applid so all investments recieved from blockchains are returned.
        /// </summary>
        /// <param name="assetFilter"></param>
        /// <param name="publicKeyEntries"></param>
        /// <returns></returns>
        public async Task<List<DbBlockchainAsset>> LoadBlockchainAssets(string[]? assetFilter, List<DbPublicKeyEntry> publicKeyEntries)
        {
            var result = new List<DbBlockchainAsset>();
            var tasks = new List<Task>();

            try
            {
                // A BlockingCollection is used because loaders append to it while other loads are
                // still pending.
                var rawAssetList = new BlockingCollection<DbBlockchainAsset>();

                foreach (var publicKeyEntry in publicKeyEntries)
                {
                    // Entries with no blockchain name are skipped. So are names that match neither
                    // a loader nor Morpho, with no error raised.
                    if (string.IsNullOrEmpty(publicKeyEntry.Blockchain)) continue;

                    // Lowercasing lets "Ethereum" or "ETHEREUM" match the "ethereum" key.
                    var key = publicKeyEntry.Blockchain.ToLowerInvariant();
                    if (_blockchainLoaders.TryGetValue(key, out var loader))
                        tasks.Add(loader(publicKeyEntry, rawAssetList));

                    // This check is independent of the loader lookup, so one entry can yield both
                    // chain assets and Morpho positions.
                    if (MorphoService.SupportsBlockchain(key))
                        tasks.Add(LoadMorphoInto(publicKeyEntry, rawAssetList));
                }

                // If any loader fails, WhenAll throws once the tasks finish, and no partial result
                // is returned.
                await Task.WhenAll(tasks);

                // Short names are lowercased before the comparison but filter entries are not, so
                // the filter must hold lowercase names. For example, "btc" matches an asset named
                // "BTC", while "BTC" matches nothing. An empty array gives an empty list.
                result = assetFilter == null
                    ? rawAssetList.Select(a => a).ToList()
                    : rawAssetList.Where(a => assetFilter.Contains(a.ShortName.ToLowerInvariant())).ToList();
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in LoadBlockchainAssets. assetFilter = {assetFilter} {ex.Message}"));
                throw;
            }

            return result;
        }

        private async Task LoadMorphoInto(DbPublicKeyEntry publicKeyEntry, BlockingCollection<DbBlockchainAsset> rawAssetList)
        {
            var positions = await this.morphoService.LoadPositions(publicKeyEntry);
            rawAssetList.AddRange(positions);
        }
    }
}
