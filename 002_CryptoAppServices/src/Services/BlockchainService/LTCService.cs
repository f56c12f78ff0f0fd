/*
 * Reads the Litecoin balance of one address from a REST balance endpoint and turns it into a
 * single LTC asset record. The API key given to the constructor is sent as a request header on
 * each call. Progress, success and errors are broadcast through the default weak-reference
 * messenger. On any failure the caller gets null rather than an exception.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using Newtonsoft.Json;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class LTCService : ServiceBase
    {
        /// <summary>
        /// Key sent as the x-api-key header of every balance request.
        /// </summary>
        private string apiKey;

        public LTCService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;
        }

        /// <summary>
        /// Returns one asset, or null after reporting an ErrorMessage when the request, the status
        /// check or the JSON parse fails, so callers must check for null.
        /// </summary>
        internal async Task<DbBlockchainAsset> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for LTC"));
            try
            {
                var url = $"https://api-eu1.tatum.io/v3/litecoin/address/balance/{publicKeyEntry.Address}";
                // A new request message is built on each call, so the key header is attached to
                // this request and not to the client's defaults.
                var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);
                if (!requestMessage.Headers.Contains("x-api-key"))
                {
                    requestMessage.Headers.Add("x-api-key", apiKey);
                }
                var response = await httpClient.SendAsync(requestMessage);
                // A non-success status throws here and ends up in the catch block, which returns
                // null.
                response.EnsureSuccessStatusCode();
                var content = await response.Content.ReadAsStringAsync();
                var balanceResult = JsonConvert.DeserializeObject<TaTumLTCBalanceResult>(content);

                // The balance is net of both totals, e.g. incoming 1.5 and outgoing 0.25 give a
                // CoinCount of 1.25.
                var asset = new DbBlockchainAsset
                {
                    ShortName = "LTC",
                    Address = publicKeyEntry.Address,
                    CoinCount = balanceResult.incoming - balanceResult.outgoing,
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain
                };
                WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for LTC: Success"));
                return asset;
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error in LTCService.LoadAddress: {ex.Message}"));
                return null;
            }
        }
    }

    public class TaTumLTCBalanceResult
    {
        public decimal incoming { get; set; }
        public decimal outgoing { get; set; }
    }
}
