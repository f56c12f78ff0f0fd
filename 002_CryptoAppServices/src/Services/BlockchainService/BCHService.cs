/*
 * Reads the BCH balance for one stored public key and returns it as a new asset record, sending
 * progress and error notices through the weak-reference messenger. A key starting with "xpub" is
 * totalled from its unspent outputs. Any other address is read as a single balance from an
 * explorer endpoint. Both answers are in satoshi and are divided by 100,000,000 to give whole BCH.
 * Failures are reported as an error message, and whatever was filled in so far is returned instead
 * of an exception.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class BCHService : ServiceBase
    {

        public BCHService(HttpClient client) : base (client)  { }
        public async Task<DbBlockchainAsset> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for BCH"));
            DbBlockchainAsset newBCAsset = new DbBlockchainAsset();
            try
            {
                if(publicKeyEntry.Address.StartsWith("xpub"))
                {
                    // in BCH cash we also need to handle the legacy type address, xpub is offered by haskoin API
                    
                    var response = await httpClient.GetAsync("https://api.haskoin.com/bch/xpub/" + publicKeyEntry.Address + "/unspent");
                    response.EnsureSuccessStatusCode();
                    // content is in SAToshi
                    var res = await response.Content.ReadFromJsonAsync<List<HasKoinXpubUnSpentResult>>();
                    decimal satoshiTotal = 0;
                    // Each unspent output adds its value. For example, outputs of 150,000,000 and
                    // 50,000,000 satoshi sum to 200,000,000, which becomes 2 BCH below.
                    foreach(var re in res){
                        satoshiTotal += re.unSpent.value;
                    }
                    newBCAsset.Address = publicKeyEntry.Address;
                    newBCAsset.ShortName = "BCH";
                    newBCAsset.CoinCount = satoshiTotal / 100000000; // convert to BCH
                    newBCAsset.Storage = publicKeyEntry.Storage;
                    newBCAsset.Blockchain = publicKeyEntry.Blockchain;
                    // This branch returns here, so the success notice at the end is sent only for
                    // the single-address path.
                    return newBCAsset;
                }
                var response2 = await httpClient.GetAsync("https://explorer.api.bitcoin.com/bch/v1/addr/" + publicKeyEntry.Address + "/balance");
                response2.EnsureSuccessStatusCode();
                // content is in SAToshi
                var value = await response2.Content.ReadAsStringAsync();
                // push getting fiat money on client as much as possible
                if (!string.IsNullOrEmpty(value))
                {
                    // The body is the bare satoshi count, so "123456789" gives 1.23456789 BCH. An
                    // empty body leaves CoinCount at its default.
                    var coinCount = double.Parse(value) / 100000000;
                    newBCAsset.CoinCount = (decimal)coinCount; // convert to BCH
                }
                newBCAsset.Address = publicKeyEntry.Address; 
                newBCAsset.ShortName = "BCH";
                newBCAsset.Storage = publicKeyEntry.Storage;
                newBCAsset.Blockchain = publicKeyEntry.Blockchain;
            }
            catch (Exception ex)
            {
                // The caller gets the partly filled asset back, so it learns of the failure only
                // through this message.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in BCHService.LoadAddress: " + ex.Message + " Address: " + publicKeyEntry.Address));
                return newBCAsset;
            }
            WeakReferenceMessenger.Default.Send(new UserMessage("Load blockchain assets for BCH: Success"));
            return newBCAsset;
        }
    }

    public class HasKoinXpubUnSpentResult
    {
        public UnSpent unSpent { get; set; }
        public class UnSpent
        {
            public string address { get; set; }
            public decimal value { get; set; }
        }
    }

}
