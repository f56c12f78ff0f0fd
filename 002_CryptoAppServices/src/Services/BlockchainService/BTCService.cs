/*
 * Reads Bitcoin balances and prices from public HTTP services and derives addresses from an
 * extended public key with NBitcoin. LoadAddress is the main entry point: an xpub goes through
 * LoadXpubAddresses, which derives addresses with GetAddressFromXpub, gets a price from
 * GetBitcoinPrice and queries blockchain.info through GetBalancesAndTransactionsAsync. A plain
 * address goes straight to GetBalancesAndTransactionsAsync. The Tatum and Blockonomics methods are
 * separate paths with their own response classes. Every request uses the HttpClient from
 * ServiceBase. Most public methods catch failures and return null or a default, while the
 * derivation and blockchain.info helpers let exceptions reach their caller.
 */
using NBitcoin;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Transactions;
using static System.Net.Mime.MediaTypeNames;
using NBitcoin.DataEncoders;

namespace CryptoApp.Services.Services.BlockchainService
{
    /// <summary>
    /// Data structure representing the result of a Bitcoin balance API request from Tatum.
    /// 
    /// This class maps the balance response to local properties to facilitate deserialization (JSON deserialization).
    /// 
    /// API Documentation: https://apidocs.tatum.io/tag/Bitcoin#operation/BlockchainGetBalance
    /// </summary>
    public class TaTumBTCBalanceResult
    {
        /// <summary>
        /// Tatum amounts already in BTC; the balance is taken as incoming minus outgoing.
        /// </summary>
        public double incoming { get; set; }
        public double outgoing { get; set; }
    }
    public class HasCoinResult
    {
        public string address { get; set; }
        public double confirmed { get; set; }
        public double unconfirmed { get; set; }
        public double utxo { get; set; }
        public double txs { get; set; }
        public double received { get; set; }
    }
    /// <summary>
    /// Envelope for the Blockonomics balance reply; its list is walked entry by entry in
    /// GetBalancesUsingBlockonomicsAsync.
    /// </summary>
    public class BlockonomicsResponse
    {
        public List<AddressBalance> response { get; set; }
    }

    public class AddressBalance
    {
        public string addr { get; set; }
        /// <summary>
        /// Satoshi amounts; only confirmed is converted into an asset, and unconfirmed is read but
        /// not used.
        /// </summary>
        public long confirmed { get; set; }
        public long unconfirmed { get; set; }
    }

    public class BTCService : ServiceBase
    {
        /// <summary>
        /// Read only by the Tatum requests; the client-only constructor leaves it null.
        /// </summary>
        private string apiKey;
        public BTCService(string apiKey, HttpClient client) : base(client)
        {
            this.apiKey = apiKey;
        }

        public BTCService(HttpClient client) : base(client) { }

        /// <summary>
        /// Returns one aggregated BTC asset for the entry, or null after posting an ErrorMessage
        /// when any step throws, including xpub parsing. reqResult is never assigned in this
        /// method, so the error text always ends with an empty reqResult.
        /// </summary>
        public async Task<DbBlockchainAsset> LoadAddress(DbPublicKeyEntry publicKeyEntry)
        {
            var reqResult = String.Empty;
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for BTC"));
            try
            {
                // Only a key string starting with "xpub" takes the derivation path; any other
                // string, including other extended-key prefixes, is sent to blockchain.info as a
                // single address.
                if (publicKeyEntry.Address.StartsWith("xpub"))
                {
                    var addresList = await LoadXpubAddresses(publicKeyEntry.Address);
                    return new DbBlockchainAsset()
                    {
                        Address = publicKeyEntry.Address,
                        ShortName = "BTC",
                        CoinCount = addresList.Sum(c => c.CoinCount),
                        Storage = publicKeyEntry.Storage,
                        Blockchain = publicKeyEntry.Blockchain
                    };
                }
                else
                {
                    var result = await GetBalancesAndTransactionsAsync(new List<string>() { publicKeyEntry.Address });
                    // If the service returns no addresses, addressInfo is null and the next line throws
                    // into the catch, which returns null.
                    var addressInfo = result.Addresses.FirstOrDefault();

                    return new DbBlockchainAsset()
                    {
                        Address = publicKeyEntry.Address,
                        ShortName = "BTC",
                        CoinCount = (decimal)addressInfo.FinalBalance/100000000,
                        Storage = publicKeyEntry.Storage,
                        Blockchain = publicKeyEntry.Blockchain
                    };

                }
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, $"Error in BTCService.LoadAddress: " + publicKeyEntry.Address + " " + e.Message + " reqResult: " + reqResult));
                return null;
            }

        }

        /// <summary>
        /// Tatum variant of the single-address lookup. It builds the same kind of asset from
        /// incoming minus outgoing and returns null on any failure.
        /// </summary>
        private async Task<DbBlockchainAsset> LoadNormalBTCAddressUsingTatum(DbPublicKeyEntry publicKeyEntry)
        {
            var reqResult = String.Empty;


            try
            {
                var path = $"https://api-eu1.tatum.io/v3/bitcoin/address/balance/{publicKeyEntry.Address}";
                var reqMessage = new HttpRequestMessage(HttpMethod.Get, path);

                reqMessage.Headers.Add("x-api-key", apiKey);

                var response = await httpClient.SendAsync(reqMessage);
                response.EnsureSuccessStatusCode();
                reqResult = await response.Content.ReadAsStringAsync();
                var balanceResult = JsonSerializer.Deserialize<TaTumBTCBalanceResult>(reqResult, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Example: incoming 0.5 and outgoing 0.2 give 0.3 BTC. The subtraction is done in
                // double before the decimal cast.
                var count = (balanceResult.incoming - balanceResult.outgoing);

                var result = new DbBlockchainAsset
                {
                    Address = publicKeyEntry.Address,
                    ShortName = "BTC",
                    CoinCount = (decimal)count,
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain
                };

                WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for BTC: Success"));
                return result;

            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, $"Error in BTCService.LoadAddress: " + publicKeyEntry.Address + " " + e.Message + " reqResult: " + reqResult));
                return null;
            }
        }

        /// <summary>
        /// Requests only the first page of at most 10 transactions (offset 0), deserialized into
        /// BtcTransactionResponse, which keeps just the hash. Returns null after messaging on any
        /// failure.
        /// </summary>
        public async Task<List<BtcTransactionResponse>> LoadTransactionsUsingTatum(DbPublicKeyEntry publicKeyEntry)
        {
            try
            {
                var path = $"https://api-eu1.tatum.io/v3/bitcoin/transaction/address/{publicKeyEntry.Address}?pageSize=10&offset=0&count=true";
                var reqMessage = new HttpRequestMessage(HttpMethod.Get, path);

                reqMessage.Headers.Add("x-api-key", apiKey);

                var response = await httpClient.SendAsync(reqMessage);
                response.EnsureSuccessStatusCode();



                return JsonSerializer.Deserialize<List<BtcTransactionResponse>>(await response.Content.ReadAsStringAsync(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, $"Error in BTCService.LoadTransactions: " + publicKeyEntry.Address + " " + e.Message));
                return null;
            }
        }

        /// <summary>
        /// Posts all addresses in one request and returns one asset per address in the reply, each
        /// stamped with the same price. Storage is not set here, unlike LoadAddress.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> GetBalancesUsingBlockonomicsAsync(List<string> addresses)
        {
            try
            {
                var path = $"https://www.blockonomics.co/api/balance";

                // Le corps de la requête
                var json = JsonSerializer.Serialize(new { addr = string.Join(" ", addresses) });
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var reqMessage = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
                reqMessage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", "YOUR_BLOCKONOMICS_API_KEY");

                var response = await httpClient.SendAsync(reqMessage);
                response.EnsureSuccessStatusCode();

                var responseBody = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<BlockonomicsResponse>(responseBody, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // Récupérer et afficher les soldes
                List<DbBlockchainAsset> blockchainAssets = new List<DbBlockchainAsset>();
                // Fetched once per call and shared by every row. A value of 0 means both price
                // sources failed.
                var bitcoinPrice = await GetBitcoinPrice();
                foreach (var addr in result.response)
                {
                    var asset = new DbBlockchainAsset()
                    {
                        Address = addr.addr,
                        ShortName = "BTC",
                        CoinCount = addr.confirmed / 100000000m, // Convertir satoshis en BTC
                        Blockchain = "bitcoin",
                        Price = bitcoinPrice,
                    };
                    blockchainAssets.Add(asset);
                }
                return blockchainAssets;
            }
            catch (Exception e)
            {
                // Failures here are only written to the console, not sent through the messenger,
                // and the caller receives null.
                Console.WriteLine("Erreur lors de la récupération des soldes : " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries blockchain.info first and CoinGecko second. A source counts as failed when it
        /// throws or its reply lacks the expected keys. The method returns 0 only if both sources
        /// fail, and it never throws.
        /// </summary>
        public async Task<decimal> GetBitcoinPrice()
        {
            // API #1 : blockchain.info
            try
            {
                var url = "https://blockchain.info/ticker";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, object>>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (result != null && result.ContainsKey("USD") && result["USD"].ContainsKey("last"))
                {
                    // With object as the value type, System.Text.Json stores each value as a
                    // JsonElement, so the cast is needed before GetDecimal.
                    return ((JsonElement)result["USD"]["last"]).GetDecimal();
                }
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in BTCService.GetBitcoinPrice (blockchain.info): " + e.Message));
            }
            
            // API #2 : Coingecko (Fallback)
            try
            {
                var url = "https://api.coingecko.com/api/v3/simple/price?ids=bitcoin&vs_currencies=usd";
                var response = await httpClient.GetAsync(url);
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync();
                var result = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, decimal>>>(json, new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

                if (result != null && result.ContainsKey("bitcoin") && result["bitcoin"].ContainsKey("usd"))
                {
                    return result["bitcoin"]["usd"];
                }
            }
            catch (Exception e)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in BTCService.GetBitcoinPrice (coingecko fallback): " + e.Message));
            }
            
            // Si les deux échouent, retourner 0
            return 0;
        }

        /// <summary>
        /// Returns count receive addresses followed by count change addresses for the chosen script
        /// type. For example, start 0 and count 30 give 60 strings: indices 0–29 on branch 0, then
        /// 0–29 on branch 1. Parse or derivation errors are rethrown.
        /// </summary>
        public List<string> GetAddressFromXpub(string xpub, int start, int count, string derivation)
        {
            // Any derivation string other than the three checked below leaves the type at Legacy.
            ScriptPubKeyType scriptType = ScriptPubKeyType.Legacy;
            if (derivation == "Legacy")
            {
                scriptType = ScriptPubKeyType.Legacy; // P2PKH (préfixe 1)
            }
            if (derivation == "Segwit")
            {
                scriptType = ScriptPubKeyType.Segwit; // P2WPKH (préfixe bc1q)
            }
            if (derivation == "SegwitP2SH")
            {
                scriptType = ScriptPubKeyType.SegwitP2SH; // P2SH-P2WPKH (préfixe 3)
            }

            var addresses = new List<string>();

            try
            {
                // Créer une instance ExtPubKey à partir de l'adresse xpub
                ExtPubKey xpubKey = ExtPubKey.Parse(xpub, Network.Main);

                // Parcourir les index spécifiés
                for (int i = start; i < start + count; i++)
                {
                    // Non-hardened derivation, which an extended public key allows; branch 0 then
                    // index i.
                    var address = xpubKey.Derive(0,false).Derive((uint)i).PubKey.GetAddress(scriptType, Network.Main).ToString();
                    
                    addresses.Add(address);
                }
                // Change addresses come from branch 1, over the same indices.
                for (int i = start; i < start + count; i++)
                {
                    var address = xpubKey.Derive(1, false).Derive((uint)i).PubKey.GetAddress(scriptType, Network.Main).ToString();
                    
                    addresses.Add(address);
                }
            }
            catch (Exception ex)
            {
                // A parse or derivation error is printed and passed on to the caller.
                Console.WriteLine("Erreur : " + ex.Message);
                throw;
            }

            return addresses;
        }

        /// <summary>
        /// Runs three passes, one per script type. Each pass derives 60 addresses from indices 0–29
        /// and makes one blockchain.info request for them, giving up to 180 rows tagged in Data
        /// with their script type. Any exception propagates, so a single failed pass loses every
        /// result.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> LoadXpubAddresses(string xpubAddress)
        {
            var bitcoinPrice = await GetBitcoinPrice();
            int start = 0;
            int count = 30;
            var derivations = new[] { "Legacy", "Segwit", "SegwitP2SH" };
            List<DbBlockchainAsset> allAddresses = new List<DbBlockchainAsset>();

            foreach (var derivation in derivations)
            {
                var addressFromXpub = GetAddressFromXpub(xpubAddress, start, count, derivation);
                // One request per script type, carrying all 60 addresses of that type.
                var btcResponse = await GetBalancesAndTransactionsAsync(addressFromXpub);

                // Balances are in satoshis and divided by 10^8; every row gets the one price
                // fetched at the start.
                var addresses = btcResponse.Addresses.Select(a => new DbBlockchainAsset()
                {
                    Address = a.AddressValue,
                    ShortName = "BTC",
                    CoinCount = a.FinalBalance/100000000m,
                    Price = bitcoinPrice,
                    Blockchain = "bitcoin",
                    Data = derivation,
                });
                allAddresses.AddRange(addresses);
            }




            return allAddresses;
        }



        /// <summary>
        /// Throws ArgumentException on a null or empty list. Otherwise it queries blockchain.info
        /// multiaddr for all addresses at once and lets HTTP or JSON errors propagate.
        /// </summary>
        public async Task<BtcMultiAddrResponse> GetBalancesAndTransactionsAsync(List<string> bitcoinAddresses)
        {
            if (bitcoinAddresses == null || bitcoinAddresses.Count == 0)
            {
                throw new ArgumentException("La liste des adresses Bitcoin ne peut pas être vide.");
            }

            // Joindre les adresses avec un '|'
            var addressesParam = string.Join("|", bitcoinAddresses);
            // Addresses are joined with '|', e.g. ["a","b"] gives active=a|b.
            var url = $"https://blockchain.info/multiaddr?active={addressesParam}"; //we can also request &limit=count

            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var responseBody = await response.Content.ReadAsStringAsync();

            // Désérialiser la réponse
            var jsonOptions = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            };
            // The JsonPropertyName attributes on the model take precedence over the camel-case
            // policy, so the snake_case fields still bind.
            return JsonSerializer.Deserialize<BtcMultiAddrResponse>(responseBody, jsonOptions);
        }

        /// <summary>
        /// Single-address wrapper that returns the full multiaddr reply, including its transaction
        /// list.
        /// </summary>
        public async Task<BtcMultiAddrResponse> LoadTransactions(DbPublicKeyEntry dbPublicKeyEntry)
        {
            return await GetBalancesAndTransactionsAsync(new List<string>() { dbPublicKeyEntry.Address });
        }

    }
}
