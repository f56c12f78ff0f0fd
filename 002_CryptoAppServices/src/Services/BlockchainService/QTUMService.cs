/*
 * Fetches the coin balance of one QTUM address from a remote HTTP endpoint and turns it into a
 * single asset record. LoadAddress posts a start status message and sends a GET carrying the API
 * key header through the client given to the base constructor. It then deserializes the JSON and
 * copies address, storage and blockchain from the key entry. Any exception posts an ErrorMessage
 * and yields null instead of propagating.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class QTUMService : ServiceBase
    {
        string apiKey;

        public QTUMService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;   
        }

        internal async Task<DbBlockchainAsset> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for QTUM"));

            try
            {
                // The address is appended to the path as is, without URL encoding.
                string url = "https://api-eu1.tatum.io/v3/qtum/account/balance/" + publicKeyEntry.Address;

                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("x-api-key", apiKey);

                HttpResponseMessage response = await httpClient.SendAsync(request);
                // A non-success status throws here, and the catch below turns that into an
                // ErrorMessage and a null result.
                response.EnsureSuccessStatusCode();

                string result = await response.Content.ReadAsStringAsync();
                TaTumQTUMAccountResult taTumAccount = JsonConvert.DeserializeObject<TaTumQTUMAccountResult>(result);

                DbBlockchainAsset asset = new DbBlockchainAsset();
                asset.ShortName = "QTM";
                asset.Address = publicKeyEntry.Address;
                asset.CoinCount = (decimal)taTumAccount.balance;
                asset.Storage = publicKeyEntry.Storage;
                asset.Blockchain = publicKeyEntry.Blockchain;

                WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for QTUM: Success"));
                return asset;
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in QTUMService.LoadAddress: " + e.Message));
                // Failures are not rethrown, so callers must check for null.
                return null;
            }

        }
    }
}
