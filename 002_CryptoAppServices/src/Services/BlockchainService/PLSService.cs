/*
 * Loads the native PLS balance and the token balances of one PulseChain address from two explorer
 * endpoints and maps them to asset records. Both requests go through a shared throttled GET helper
 * with the base class's retry settings. The native balance is scaled by 10^18. Each token amount
 * is scaled by its own decimals, and zero, nameless or excluded tokens are filtered out. Any
 * exception is reported and ends the load, and the assets gathered so far are returned.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;


namespace CryptoApp.Services.Services.BlockchainService
{
    public class PLSService : ServiceBase
    {
        public PLSService(HttpClient client) : base(client)
        {
        }

        /// <summary>
        /// The native PLS entry is added first and without a positive-amount filter, so it appears
        /// even with a zero balance.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            var assetList = new List<DbBlockchainAsset>();

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for PLS"));
            try
            {
                var url = $"https://api.scan.pulsechain.com/api/v2/addresses/{publicKeyEntry.Address}";
                var item = await Tools.ThrottledGetRequest<PlsToken>(httpClient, url, maxRetryCount, retryDelay);
                // Example: coin_balance "1500000000000000000" gives 1.5 PLS. A null response or a
                // null balance string throws, and the catch then returns an empty list.
                assetList.Add(new DbBlockchainAsset()
                {
                    Address = publicKeyEntry.Address,
                    ShortName = "PLS",
                    CoinCount = decimal.Parse(item.coin_balance) / (decimal)Math.Pow(10, 18),
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain
                });

                var urlT = $"https://api.scan.pulsechain.com/api/v2/addresses/{publicKeyEntry.Address}/token-balances";
                // Token balances are requested only after the native balance succeeded.
                var itemsT = await Tools.ThrottledGetRequest<List<TokenRoot>>(httpClient, urlT, maxRetryCount, retryDelay);
                if (itemsT != null)
                {
                    foreach (var itemT in itemsT)
                    {
                        // An amount beyond the decimal range (spam tokens) counts as 0 and is dropped below.
                        double amount = itemT.Token.Decimals != null ? (double.Parse(itemT.Value) / Math.Pow(10, double.Parse(itemT.Token.Decimals))) : 0;
                        DbBlockchainAsset asset = new DbBlockchainAsset()
                        {
                            Address = publicKeyEntry.Address,
                            ShortName = itemT.Token.Symbol,
                            CoinCount = amount < (double)decimal.MaxValue ? (decimal)amount : 0,
                            Storage = publicKeyEntry.Storage,
                            Blockchain = publicKeyEntry.Blockchain
                        };
                        // Tokens from this one contract address are excluded, using an exact
                        // case-sensitive comparison. A token entry with a null Token object throws
                        // above and stops the remaining tokens.
                        if (!string.IsNullOrEmpty(asset.ShortName) && asset.CoinCount > 0 && itemT.Token.Address != "0x57fde0a71132198BBeC939B98976993d8D89D225") assetList.Add(asset);
                    }
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in PLSService.LoadAddress: {ex.Message}"));
                // The list can then be partial or empty; no success message follows.
                return assetList;
            }
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for PLS: Success"));

            return assetList;
        }
    }

}
