/*
 * Fetches every balance of one Stellar address and returns one asset record per balance entry.
 * LoadAddress posts a start status message and sends a GET carrying the API key header through the
 * client given to the base constructor. It then deserializes the account and maps each balance,
 * copying address, storage and blockchain from the key entry into every record. A failure at any
 * step posts an ErrorMessage and returns null, while an account without a balance list gives an
 * empty list.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class XLMService : ServiceBase
    {
        string apiKey;

        public XLMService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;
        }
        
        internal async Task<List<DbBlockchainAsset>> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for Stellar"));

            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"https://api-eu1.tatum.io/v3/xlm/account/{publicKeyEntry.Address}");
                request.Headers.Add("x-api-key", apiKey);

                HttpResponseMessage response = await httpClient.SendAsync(request);
                // A non-success status throws here and is handled by the catch below.
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                TaTumXLMAccountResult taTumAccount = JsonConvert.DeserializeObject<TaTumXLMAccountResult>(result);

                List<DbBlockchainAsset> assetList = new List<DbBlockchainAsset>();

                // A missing Balances key leaves the list empty instead of failing.
                if (taTumAccount.Balances != null)
                {
                    foreach (TatumXLMBalance balance in taTumAccount.Balances)
                    {
                        DbBlockchainAsset asset = new DbBlockchainAsset()
                        {
                            Address = publicKeyEntry.Address,
                            CoinCount = (decimal)balance.balance,
                            Storage = publicKeyEntry.Storage,
                            Blockchain = publicKeyEntry.Blockchain
                        };

                        // An entry without an asset code is named XLM; otherwise the code itself
                        // becomes ShortName, so a balance with code "ABC" becomes asset ABC.
                        if (string.IsNullOrEmpty(balance.asset_code))
                        {
                            asset.ShortName = "XLM";
                        }
                        else
                        {
                            asset.ShortName = balance.asset_code;
                        }

                        assetList.Add(asset);
                    }
                }

                WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for Stellar: Success"));
                return assetList;
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in XLMService.LoadAddress: " + e.Message));
                // Callers must tell this null, which means an error, apart from an empty list,
                // which means no balances.
                return null;
            }

        }
    }
}
