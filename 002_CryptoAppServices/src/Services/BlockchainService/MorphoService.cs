/*
 * Loads the Morpho vault positions held by one address on a supported EVM chain and turns each one
 * into an asset record. The chain name is mapped to a numeric chain id, and the address and id are
 * posted as variables to a fixed GraphQL query. The response is deserialized into private model
 * classes. Each non-empty position then becomes one asset, with the token amount scaled by the
 * asset's decimals and extra details packed into a key=value string. Request and GraphQL errors
 * are thrown to the caller, while a failure on a single position is reported through the messenger
 * and skipped.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;

namespace CryptoApp.Services.Services.BlockchainService
{
    // Loads lending/vault positions (Morpho vaults) via Morpho's public GraphQL API.
    public class MorphoService : ServiceBase
    {
        /// <summary>
        /// GraphQL endpoint that every position query is posted to.
        /// </summary>
        private const string ApiUrl = "https://api.morpho.org/graphql";

        // Morpho GraphQL API scoped by chainId.
        private static readonly Dictionary<string, int> ChainIds = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ethereum", 1 },
            { "base", 8453 },
            { "arbitrum", 42161 },
            { "polygon", 137 },
            { "optimism", 10 },
        };

        /// <summary>
        /// Requests each vault position's raw asset amount and USD figures, plus the vault's name,
        /// address, asset symbol, decimals and net APY. LoadPositions and BuildData read these
        /// fields.
        /// </summary>
        private const string PositionsQuery = @"
query($address: String!, $chainId: Int!) {
  userByAddress(address: $address, chainId: $chainId) {
    vaultPositions {
      state { assets assetsUsd pnlUsd roe }
      vault {
        name
        address
        asset { symbol decimals }
        state { netApy }
      }
    }
  }
}";

        public MorphoService(HttpClient client) : base(client)
        {
        }

        /// <summary>
        /// Lookup ignores case because ChainIds uses OrdinalIgnoreCase, so "Base" and "base" are
        /// both supported, while null and empty give false.
        /// </summary>
        public static bool SupportsBlockchain(string blockchain)
        {
            return !string.IsNullOrEmpty(blockchain) && ChainIds.ContainsKey(blockchain);
        }

        /// <summary>
        /// Returns an empty list without messaging when the entry or its address is missing or the
        /// chain is unsupported. Unlike the other loaders it throws HttpRequestException on a
        /// failed status or on GraphQL errors instead of catching them.
        /// </summary>
        public async Task<IEnumerable<DbBlockchainAsset>> LoadPositions(DbPublicKeyEntry publicKeyEntry)
        {
            List<DbBlockchainAsset> assets = new List<DbBlockchainAsset>();

            if (publicKeyEntry == null || string.IsNullOrEmpty(publicKeyEntry.Address))
            {
                return assets;
            }

            // The null fallback is needed because Dictionary.TryGetValue throws on a null key, and
            // an empty key simply misses.
            if (!ChainIds.TryGetValue(publicKeyEntry.Blockchain ?? string.Empty, out int chainId))
            {
                return assets;
            }

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load Morpho positions for {publicKeyEntry.Blockchain}"));

            // The anonymous property names become the JSON keys, so "address" and "chainId" must
            // match the $address and $chainId variables declared in the query.
            var variables = new { address = publicKeyEntry.Address, chainId = chainId };
            var payload = new { query = PositionsQuery, variables = variables };

            using var request = new HttpRequestMessage(HttpMethod.Post, ApiUrl)
            {
                Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"),
            };

            var response = await httpClient.SendAsync(request);
            // The response body is read into the exception message so the server's reason is kept
            // when the status is not successful.
            if (!response.IsSuccessStatusCode)
            {
                var errorBody = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"Morpho returned {(int)response.StatusCode} ({response.ReasonPhrase}) for chain {chainId}, address {publicKeyEntry.Address}. Body: {errorBody}");
            }

            var body = await response.Content.ReadAsStringAsync();
            var wrapper = JsonSerializer.Deserialize<MorphoResponse>(body);
            // A GraphQL server can answer with a success status and an errors array, so that case
            // is checked separately and all messages are joined with " | ".
            if (wrapper?.Errors != null && wrapper.Errors.Count > 0)
            {
                var errorMessage = string.Join(" | ", wrapper.Errors.Select(e => e.Message));
                throw new HttpRequestException($"Morpho GraphQL error for chain {chainId}, address {publicKeyEntry.Address}: {errorMessage}");
            }

            // A missing user or position list gives an empty list, and in that case the success
            // message below is not sent.
            var dataPositions = wrapper?.Data?.UserByAddress?.VaultPositions;
            if (dataPositions == null)
            {
                return assets;
            }

            foreach (var position in dataPositions)
            {
                try
                {
                    var state = position?.State;
                    var vault = position?.Vault;
                    // Positions without state or asset details carry nothing that can be
                    // converted, so they are skipped.
                    if (state == null || vault?.Asset == null)
                    {
                        continue;
                    }

                    // skip empty positions
                    if (state.Assets <= 0)
                    {
                        continue;
                    }

                    var symbol = vault.Asset.Symbol;
                    if (string.IsNullOrEmpty(symbol))
                    {
                        continue;
                    }

                    // The raw amount is in the token's smallest unit, e.g. Assets 2500000 with
                    // Decimals 6 gives 2.5. A decimals value above 28 makes the decimal cast
                    // throw, and the catch below then skips that position.
                    decimal coinCount = state.Assets / (decimal)Math.Pow(10, vault.Asset.Decimals);

                    assets.Add(new DbBlockchainAsset
                    {
                        Address = publicKeyEntry.Address,
                        Blockchain = publicKeyEntry.Blockchain,
                        ShortName = symbol,
                        CoinCount = coinCount,
                        Storage = BuildStorageLabel(vault.Name),
                        Data = BuildData(vault, state),
                    });
                }
                catch (Exception ex)
                {
                    // The loop goes on after this, so a single malformed position does not lose
                    // the others.
                    WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, $"Error parsing Morpho position '{position?.Vault?.Name}' for {publicKeyEntry.Address}: {ex.Message}"));
                }
            }

            // Sent even when some positions were skipped or failed to parse.
            WeakReferenceMessenger.Default.Send(new UserMessage($"Load Morpho positions for {publicKeyEntry.Blockchain}: Success"));
            return assets;
        }

        /// <summary>
        /// Example: a vault named "USDC Prime" gives "Morpho · USDC Prime", and a missing name
        /// gives "Morpho" alone.
        /// </summary>
        private static string BuildStorageLabel(string? vaultName)
        {
            return string.IsNullOrEmpty(vaultName) ? "Morpho" : $"Morpho · {vaultName}";
        }

        /// <summary>
        /// Builds an ampersand-joined key=value string, e.g.
        /// "protocol=morpho&amp;vault=0xabc&amp;apy=0.05". Keys whose value is missing are left
        /// out, and numbers use invariant culture so the decimal separator is always a dot.
        /// </summary>
        private static string BuildData(MorphoVault vault, MorphoPositionState state)
        {
            var parts = new List<string>
            {
                "protocol=morpho"
            };

            if (!string.IsNullOrEmpty(vault.Address))
            {
                parts.Add($"vault={vault.Address}");
            }
            if (vault.State?.NetApy != null)
            {
                parts.Add($"apy={vault.State.NetApy.Value.ToString(CultureInfo.InvariantCulture)}");
            }
            if (state.PnlUsd != null)
            {
                parts.Add($"pnlUsd={state.PnlUsd.Value.ToString(CultureInfo.InvariantCulture)}");
            }
            if (state.Roe != null)
            {
                parts.Add($"roe={state.Roe.Value.ToString(CultureInfo.InvariantCulture)}");
            }

            return string.Join("&", parts);
        }

        /// <summary>
        /// GraphQL envelope with data and errors. The JsonPropertyName attributes map the lowercase
        /// JSON names, because System.Text.Json matches names case-sensitively by default.
        /// </summary>
        private class MorphoResponse
        {
            [JsonPropertyName("data")]
            public MorphoData? Data { get; set; }

            [JsonPropertyName("errors")]
            public List<MorphoError>? Errors { get; set; }
        }

        private class MorphoError
        {
            [JsonPropertyName("message")]
            public string? Message { get; set; }
        }

        private class MorphoData
        {
            [JsonPropertyName("userByAddress")]
            public MorphoUser? UserByAddress { get; set; }
        }

        private class MorphoUser
        {
            [JsonPropertyName("vaultPositions")]
            public List<MorphoVaultPosition>? VaultPositions { get; set; }
        }

        private class MorphoVaultPosition
        {
            [JsonPropertyName("state")]
            public MorphoPositionState? State { get; set; }

            [JsonPropertyName("vault")]
            public MorphoVault? Vault { get; set; }
        }

        /// <summary>
        /// Assets is not nullable, so a missing value reads as 0 and the position is then dropped
        /// by the empty-position check.
        /// </summary>
        private class MorphoPositionState
        {
            [JsonPropertyName("assets")]
            public decimal Assets { get; set; }

            [JsonPropertyName("assetsUsd")]
            public decimal? AssetsUsd { get; set; }

            [JsonPropertyName("pnlUsd")]
            public decimal? PnlUsd { get; set; }

            [JsonPropertyName("roe")]
            public decimal? Roe { get; set; }
        }

        private class MorphoVault
        {
            [JsonPropertyName("name")]
            public string? Name { get; set; }

            [JsonPropertyName("address")]
            public string? Address { get; set; }

            [JsonPropertyName("asset")]
            public MorphoVaultAsset? Asset { get; set; }

            [JsonPropertyName("state")]
            public MorphoVaultState? State { get; set; }
        }

        private class MorphoVaultState
        {
            [JsonPropertyName("netApy")]
            public decimal? NetApy { get; set; }
        }

        /// <summary>
        /// A missing decimals value reads as 0, and the coin count then equals the raw amount.
        /// </summary>
        private class MorphoVaultAsset
        {
            [JsonPropertyName("symbol")]
            public string? Symbol { get; set; }

            [JsonPropertyName("decimals")]
            public int Decimals { get; set; }
        }
    }
}
