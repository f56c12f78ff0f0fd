/*
 * Reads all token balances of one NEO N3 mainnet address from a block explorer endpoint and maps
 * them to asset records. Each balance is range-checked, the native token is renamed, and entries
 * with no name or no positive amount are dropped. Progress and errors go out through the
 * weak-reference messenger. A failure is reported, and whatever was collected up to that point is
 * still returned.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using Newtonsoft.Json;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class NEOService : ServiceBase
    {
        public NEOService(HttpClient client) : base(client)
        {
        }

        /// <summary>
        /// Never returns null. After an exception the list holds only the balances added before the
        /// failure, and the success message is skipped.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for NEO"));
            var list = new List<DbBlockchainAsset>();
            try
            {
                var url = $"https://dora.coz.io/api/v1/neo3/mainnet/balance/{publicKeyEntry.Address}";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                // A body of "null" leaves balances null, and the foreach then throws, so an
                // ErrorMessage is sent and an empty list is returned.
                var balances = JsonConvert.DeserializeObject<List<DoraNeoBalance>>(content);
                foreach (var balance in balances)
                {
                    DbBlockchainAsset asset = new DbBlockchainAsset
                    {
                        Address = publicKeyEntry.Address,
                        ShortName = balance.asset_name,
                        // A balance beyond the decimal range (spam tokens) counts as 0 and is dropped below.
                        CoinCount = balance.balance < (double)decimal.MaxValue ? (decimal)balance.balance : 0,
                        Storage = publicKeyEntry.Storage,
                        Blockchain = publicKeyEntry.Blockchain
                    };
                    // The native token is reported by contract name; it is renamed so it matches
                    // the usual ticker.
                    if (asset.ShortName?.ToLowerInvariant() == "neotoken")
                    {
                        asset.ShortName = "NEO";
                    }
                    // Zero balances, including out-of-range values clamped to 0 above, and
                    // nameless tokens never reach the result.
                    if (!string.IsNullOrEmpty(asset.ShortName) && asset.CoinCount > 0) list.Add(asset);
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in NEOService.LoadAddress: {ex.Message}"));
                // The list may then be empty or partial; no success message follows.
                return list;
            }
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for NEO: Success"));
            return list;
        }
    }

    /// <summary>
    /// Balance is a double, so very large explorer values still deserialize, and the range check in
    /// LoadAddress then keeps them from overflowing the decimal cast.
    /// </summary>
    public class DoraNeoBalance
    {
        public string asset_name { get; set; }
        public string symbol { get; set; }
        public double balance { get; set; }
    }
}
