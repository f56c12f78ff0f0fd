/*
 * Fetches the native coin balance and one token balance for a single Binance Smart Chain address
 * from the Tatum REST API, and returns them as DbBlockchainAsset rows. LoadBSCAddress sends two
 * authenticated GET requests one after the other on the HttpClient inherited from ServiceBase. It
 * deserializes each body into TatumBSCBalance and reports progress and errors through
 * WeakReferenceMessenger instead of throwing.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection.Metadata;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services.BlockchainService
{
    /// <summary>
    /// Shape shared by both Tatum replies. Only the numeric balance is read, and Newtonsoft ignores
    /// any other JSON fields.
    /// </summary>
    public class TatumBSCBalance
    {
        public double balance { get; set; }
    }

    public class BSCService : ServiceBase
    {
        /// <summary>
        /// Token contract placed in the path of the second request; the asset built from that reply
        /// is labelled BSCUSD.
        /// </summary>
        string BSCUSDContractAddr = "0x55d398326f99059ff775485246999027b3197955";

        /// <summary>
        /// Sent as the x-api-key header on both requests.
        /// </summary>
        string apiKey;
        public BSCService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;
        }

        /// <summary>
        /// Both rows copy Address, Storage and Blockchain from the entry. A failure in either
        /// request is caught and messaged, so the caller gets whatever was added before it: an
        /// empty list if the first call fails, or only the BNB row if the second one does.
        /// </summary>
        internal async Task<List<DbBlockchainAsset>> LoadBSCAddress(DbPublicKeyEntry publicKeyEntry)
        {
            List<DbBlockchainAsset> assetList = new List<DbBlockchainAsset>();
            try
            {
                WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for Binance chain"));

                //get balance
                var path = $"https://api-eu1.tatum.io/v3/bsc/account/balance/{publicKeyEntry.Address}";
                var reqMessage = new HttpRequestMessage(HttpMethod.Get, path);

                reqMessage.Headers.Add("x-api-key", apiKey);

                var response = await httpClient.SendAsync(reqMessage);
                // A non-success status throws here and jumps to the catch before anything is
                // deserialized or added.
                response.EnsureSuccessStatusCode();
                var reqResult = await response.Content.ReadAsStringAsync();

                var bnbBalance = JsonConvert.DeserializeObject<TatumBSCBalance>(reqResult);

                DbBlockchainAsset nativeToken = new DbBlockchainAsset()
                {
                    ShortName = "BNB",
                    Address = publicKeyEntry.Address,
                    CoinCount = (decimal)bnbBalance.balance,
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain
                };
                assetList.Add(nativeToken);



                //get USDT Smart Chain balance
                var path2 = $"https://api-eu1.tatum.io/v3/blockchain/token/balance/BSC/{BSCUSDContractAddr}/{publicKeyEntry.Address}";
                var reqMessage2 = new HttpRequestMessage(HttpMethod.Get, path2);

                reqMessage2.Headers.Add("x-api-key", apiKey);
                var response2 = await httpClient.SendAsync(reqMessage2);
                response2.EnsureSuccessStatusCode();
                var reqResult2 = await response2.Content.ReadAsStringAsync();

                var usdBalance = JsonConvert.DeserializeObject<TatumBSCBalance>(reqResult2);
                // The token balance is returned as a raw integer amount and is scaled by 10^18, so
                // 2500000000000000000 becomes 2.5. The BNB balance above is stored as returned,
                // without scaling.
                DbBlockchainAsset usdToken = new DbBlockchainAsset()
                {
                    ShortName = "BSCUSD",
                    Address = publicKeyEntry.Address,
                    CoinCount = (decimal)(usdBalance.balance / (Math.Pow(10, 18))),
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain
                };
                assetList.Add(usdToken);
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, $"Error in BSCService.LoadAddress: " + e.Message));
            }


            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for Binance chain: Success"));
            return assetList;
        }
    }
}
