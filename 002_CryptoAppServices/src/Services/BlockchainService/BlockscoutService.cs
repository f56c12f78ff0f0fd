/*
 * Fetches one wallet address's balances and transaction history from a Blockscout explorer's v2
 * REST API and maps them into the app's asset and transaction objects. LoadAddressAssets reads the
 * address record for the native balance and the token-balances list, keeping only tokens that pass
 * LooksLegit. LoadTransactions reads up to two keyset pages of transactions and of token
 * transfers, joins the transfers to their transactions by hash, then derives a category and a
 * one-line summary for each. Every request goes through GetAsync, which throws on a non-success
 * status, and list endpoints go through GetPagedAsync, which follows next_page_params. Progress
 * and failures are reported on the default WeakReferenceMessenger.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Message;

namespace CryptoApp.Services.Services.BlockchainService
{
    /// <summary>
    /// Only chains present in ChainHosts are served; the public Load methods throw
    /// NotSupportedException for any other chain name.
    /// </summary>
    public class BlockscoutService : ServiceBase
    {
        // chain -> Blockscout host
        private static readonly Dictionary<string, string> ChainHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ethereum"] = "https://eth.blockscout.com",
            ["polygon"] = "https://polygon.blockscout.com",
            ["arbitrum"] = "https://arbitrum.blockscout.com",
            ["pulsechain"] = "https://api.scan.pulsechain.com",
        };

        // chain -> native currency symbol shown on the NATIVE asset row
        private static readonly Dictionary<string, string> NativeSymbols = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ethereum"] = "ETH",
            ["polygon"] = "POL",
            ["arbitrum"] = "ETH",
            ["pulsechain"] = "PLS",
        };

        // native balance is always 18 decimals on all supported chains
        private const int NativeDecimals = 18;

        // hard cap on Blockscout keyset pages consumed per endpoint call (cost control)
        private const int MaxPages = 2;

        // token transfers are a best-effort list and commonly slower than the rest of lazy load
        private static readonly TimeSpan TokenTransfersTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The DTOs below carry explicit snake_case names through JsonPropertyName, so this option
        /// only relaxes letter case; the one static instance is reused for every Deserialize call.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Envelope of the paged list endpoints. NextPageParams stays as raw JsonElement values
        /// because BuildPagedUrl echoes them back as query parameters without interpreting them; a
        /// null or empty cursor ends paging.
        /// </summary>
        private class BlockscoutPage<T>
        {
            [JsonPropertyName("items")]
            public List<T> Items { get; set; }

            [JsonPropertyName("next_page_params")]
            public Dictionary<string, JsonElement> NextPageParams { get; set; }
        }

        /// <summary>
        /// Amounts arrive as strings because wei values overflow long; CoinBalance is the native
        /// balance in wei.
        /// </summary>
        private class BlockscoutAddress
        {
            [JsonPropertyName("coin_balance")]
            public string CoinBalance { get; set; }

            [JsonPropertyName("exchange_rate")]
            public string ExchangeRate { get; set; }
        }

        /// <summary>
        /// Value is a raw base-unit integer string, scaled by the token's decimals in
        /// LoadAddressAssets.
        /// </summary>
        private class BlockscoutTokenBalance
        {
            [JsonPropertyName("token")]
            public BlockscoutToken Token { get; set; }

            [JsonPropertyName("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// Decimals stays a string and is parsed by ParseDecimals; Type and Reputation are matched
        /// against "ERC-20" and "scam" in LooksLegit.
        /// </summary>
        private class BlockscoutToken
        {
            [JsonPropertyName("address_hash")]
            public string AddressHash { get; set; }

            [JsonPropertyName("circulating_market_cap")]
            public string CirculatingMarketCap { get; set; }

            [JsonPropertyName("decimals")]
            public string Decimals { get; set; }

            [JsonPropertyName("exchange_rate")]
            public string ExchangeRate { get; set; }

            [JsonPropertyName("icon_url")]
            public string IconUrl { get; set; }

            [JsonPropertyName("name")]
            public string Name { get; set; }

            [JsonPropertyName("reputation")]
            public string Reputation { get; set; }

            [JsonPropertyName("symbol")]
            public string Symbol { get; set; }

            [JsonPropertyName("type")]
            public string Type { get; set; }
        }

        /// <summary>
        /// Only Hash is read by this service, for direction and summaries.
        /// </summary>
        private class BlockscoutAddressRef
        {
            [JsonPropertyName("hash")]
            public string Hash { get; set; }

            [JsonPropertyName("name")]
            public string Name { get; set; }
        }

        /// <summary>
        /// Value is the fee in wei and is scaled with the native 18 decimals.
        /// </summary>
        private class BlockscoutFee
        {
            [JsonPropertyName("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// Numeric fields are nullable, so keys that are missing or null in the JSON stay null;
        /// Value, GasLimit and GasPrice pass through to the result unscaled.
        /// </summary>
        private class BlockscoutTransaction
        {
            [JsonPropertyName("hash")]
            public string Hash { get; set; }

            [JsonPropertyName("nonce")]
            public long? Nonce { get; set; }

            [JsonPropertyName("position")]
            public long? Position { get; set; }

            [JsonPropertyName("block_number")]
            public long? BlockNumber { get; set; }

            [JsonPropertyName("timestamp")]
            public DateTime? Timestamp { get; set; }

            [JsonPropertyName("from")]
            public BlockscoutAddressRef From { get; set; }

            [JsonPropertyName("to")]
            public BlockscoutAddressRef To { get; set; }

            [JsonPropertyName("value")]
            public string Value { get; set; }

            [JsonPropertyName("gas_limit")]
            public string GasLimit { get; set; }

            [JsonPropertyName("gas_price")]
            public string GasPrice { get; set; }

            [JsonPropertyName("fee")]
            public BlockscoutFee Fee { get; set; }

            [JsonPropertyName("method")]
            public string Method { get; set; }
        }

        /// <summary>
        /// A null LogIndex becomes 0 when mapped.
        /// </summary>
        private class BlockscoutTokenTransfer
        {
            [JsonPropertyName("transaction_hash")]
            public string TransactionHash { get; set; }

            [JsonPropertyName("log_index")]
            public int? LogIndex { get; set; }

            [JsonPropertyName("from")]
            public BlockscoutAddressRef From { get; set; }

            [JsonPropertyName("to")]
            public BlockscoutAddressRef To { get; set; }

            [JsonPropertyName("token")]
            public BlockscoutToken Token { get; set; }

            [JsonPropertyName("total")]
            public BlockscoutTransferTotal Total { get; set; }
        }

        /// <summary>
        /// These decimals take precedence over the token's own decimals in MapTokenTransfer.
        /// </summary>
        private class BlockscoutTransferTotal
        {
            [JsonPropertyName("decimals")]
            public string Decimals { get; set; }

            [JsonPropertyName("value")]
            public string Value { get; set; }
        }

        /// <summary>
        /// The client is handed to ServiceBase; GetAsync sends every request through the base's
        /// httpClient.
        /// </summary>
        public BlockscoutService(HttpClient client) : base(client)
        {
        }

        /// <summary>
        /// Lets callers check a chain before calling the Load methods, which throw for unknown
        /// chains. The lookup ignores case, so "Polygon" is supported, while null or empty returns
        /// false.
        /// </summary>
        public static bool SupportsBlockchain(string blockchain)
        {
            return !string.IsNullOrEmpty(blockchain) && ChainHosts.ContainsKey(blockchain);
        }

        private static string ResolveHost(string blockchain)
        {
            // Null is mapped to the empty string, which matches no key, so a null chain ends in
            // NotSupportedException instead of the ArgumentNullException TryGetValue would raise.
            if (!ChainHosts.TryGetValue(blockchain ?? string.Empty, out var host))
            {
                throw new NotSupportedException($"Blockscout: unsupported blockchain '{blockchain}'.");
            }
            return host;
        }

        /// <summary>
        /// Makes two requests in sequence and has no catch, so any HTTP or JSON failure propagates
        /// and the Success message is sent only when both requests succeed. Returns at most one
        /// native row plus one row per accepted token.
        /// </summary>
        public async Task<IEnumerable<DbBlockchainAsset>> LoadAddressAssets(DbPublicKeyEntry publicKeyEntry)
        {
            // A null entry also fails here, because its chain resolves to null, so Address on the
            // next line is never read from a null entry.
            var host = ResolveHost(publicKeyEntry?.Blockchain);
            var address = publicKeyEntry.Address;

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for {publicKeyEntry.Blockchain}"));

            var assets = new List<DbBlockchainAsset>();

            // native balance: a missing or zero native balance is skipped
            var addressInfo = await GetAsync<BlockscoutAddress>($"{host}/api/v2/addresses/{address}");
            // CoinBalance is in wei: "1500000000000000000" scaled by 18 decimals gives 1.5.
            if (addressInfo != null && !string.IsNullOrEmpty(addressInfo.CoinBalance))
            {
                var nativeAmount = ToDecimalAmount(addressInfo.CoinBalance, NativeDecimals);
                if (nativeAmount > 0)
                {
                    // Price comes from the address's exchange_rate and is 0 when that rate is
                    // absent or unparseable.
                    assets.Add(new DbBlockchainAsset
                    {
                        Address = address,
                        ShortName = NativeSymbols.TryGetValue(publicKeyEntry.Blockchain, out var nativeSymbol) ? nativeSymbol : null,
                        CoinCount = nativeAmount,
                        Storage = publicKeyEntry.Storage,
                        Blockchain = publicKeyEntry.Blockchain,
                        Price = ParsePrice(addressInfo.ExchangeRate)
                    });
                }
            }

            // token balances: zero balances are skipped, spam tokens (scam reputation) are never loaded
            var tokenBalances = await GetAsync<List<BlockscoutTokenBalance>>($"{host}/api/v2/addresses/{address}/token-balances") ?? new List<BlockscoutTokenBalance>();
            foreach (var tokenBalance in tokenBalances)
            {
                var token = tokenBalance?.Token;
                // A null balance entry yields a null token, which LooksLegit rejects, so the loop
                // never dereferences it.
                if (!LooksLegit(token))
                {
                    continue;
                }

                // Missing or unparseable decimals fall back to 18. Example: value "2500000" with
                // decimals "6" gives 2.5.
                var coinCount = ToDecimalAmount(tokenBalance.Value, ParseDecimals(token.Decimals, NativeDecimals));
                // Unparseable values come back as 0 and negative values stay negative, so both are
                // dropped together with true zero balances.
                if (coinCount <= 0)
                {
                    continue;
                }

                assets.Add(new DbBlockchainAsset
                {
                    Address = address,
                    ShortName = token.Symbol,
                    CoinCount = coinCount,
                    Storage = publicKeyEntry.Storage,
                    Blockchain = publicKeyEntry.Blockchain,
                    Logo = token.IconUrl,
                    Price = ParsePrice(token.ExchangeRate) // never synthesized from market cap
                });
            }

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load blockchain assets for {publicKeyEntry.Blockchain}: Success"));
            return assets;
        }

        /// <summary>
        /// Accepts only ERC-20 tokens with a symbol, without scam reputation, and with
        /// an exchange rate or a circulating market cap.
        /// </summary>
        private static bool LooksLegit(BlockscoutToken token)
        {
            if (token == null || string.IsNullOrEmpty(token.Symbol))
            {
                return false;
            }
            // The type must equal "ERC-20" ignoring case; any other type string, or a missing
            // type, is rejected.
            if (!string.Equals(token.Type, "ERC-20", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.Equals(token.Reputation, "scam", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Either field is enough to pass, but the asset row prices from exchange_rate only, so
            // a token with just a market cap is loaded with Price 0.
            return !string.IsNullOrEmpty(token.ExchangeRate) || !string.IsNullOrEmpty(token.CirculatingMarketCap);
        }

        /// <summary>
        /// A failure while fetching transactions propagates, while a failure in token transfers is
        /// absorbed by LoadTokenTransfersAsync. The result is capped by MaxPages, and PageSize and
        /// Limit both equal the number of mapped transactions.
        /// </summary>
        public async Task<EthTransactionResponse> LoadTransactions(DbPublicKeyEntry dbPublicKeyEntry)
        {
            var host = ResolveHost(dbPublicKeyEntry?.Blockchain);
            var address = dbPublicKeyEntry.Address;

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load transactions for {dbPublicKeyEntry.Blockchain}"));

            var transactions = await GetPagedAsync<BlockscoutTransaction>($"{host}/api/v2/addresses/{address}/transactions");

            // Transfers come from a separate endpoint with its own page cap. A transfer whose
            // transaction lies outside the fetched transaction pages is simply unused, and a
            // transaction with no fetched transfers gets an empty token list.
            var transfersByHash = await LoadTokenTransfersAsync(host, address);

            // ToList runs the lazy mapping before the Success message is sent.
            var result = transactions.Select(t => MapTransaction(t, transfersByHash, address)).ToList();

            WeakReferenceMessenger.Default.Send(new UserMessage($"Load transactions for {dbPublicKeyEntry.Blockchain}: Success"));

            return new EthTransactionResponse
            {
                PageSize = result.Count,
                Limit = result.Count,
                Result = result
            };
        }

        /// <summary>
        /// Best-effort token transfers of the address, keyed by transaction hash. Blockscout
        /// token-transfer endpoint is slower than the rest of the lazy-loaded data, so its failure
        /// or timeout is secondary: the transaction still renders from from/to/value/fees, only the
        /// token-centric categories and summaries degrade.
        /// </summary>
        private async Task<ILookup<string, BlockscoutTokenTransfer>> LoadTokenTransfersAsync(string host, string address)
        {
            try
            {
                // One 20-second deadline covers every page of the token-transfer fetch together,
                // not each request separately.
                using var timeout = new CancellationTokenSource(TokenTransfersTimeout);
                var transfers = await GetPagedAsync<BlockscoutTokenTransfer>($"{host}/api/v2/addresses/{address}/token-transfers", timeout.Token);
                // Transfers without a hash are dropped. The lookup ignores case, so hashes
                // differing only in letter case still match, and a transaction with several
                // transfers receives all of them.
                return transfers
                    .Where(t => !string.IsNullOrEmpty(t.TransactionHash))
                    .ToLookup(t => t.TransactionHash, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new LogMessage($"Blockscout token transfers unavailable for {address}: {ex.Message}"));
                // The catch also takes the OperationCanceledException raised by the timeout. An
                // empty lookup returns an empty sequence for any key, so MapTransaction runs
                // unchanged with no token transfers.
                return Enumerable.Empty<BlockscoutTokenTransfer>().ToLookup(t => string.Empty, StringComparer.OrdinalIgnoreCase);
            }
        }

        private static TransactionResult MapTransaction(BlockscoutTransaction transaction, ILookup<string, BlockscoutTokenTransfer> transfersByHash, string wallet)
        {
            // The ILookup indexer returns an empty sequence for an absent key; a null hash is
            // looked up as the empty string, which is never a key because empty hashes were
            // filtered out.
            var tokenTransfers = transfersByHash[transaction.Hash ?? string.Empty].Select(t => MapTokenTransfer(t, wallet)).ToList();

            var fromAddress = transaction.From?.Hash;
            var toAddress = transaction.To?.Hash;

            var nativeTransfers = new List<TransactionResult.NativeTransfer>();
            // Only the top-level value is turned into a native transfer, hence InternalTransaction
            // is false. A zero value, as in a plain contract call, adds no native transfer.
            var nativeValue = ToDecimalAmount(transaction.Value, NativeDecimals);
            if (nativeValue > 0)
            {
                nativeTransfers.Add(new TransactionResult.NativeTransfer
                {
                    FromAddress = fromAddress,
                    ToAddress = toAddress,
                    Value = transaction.Value,
                    ValueFormatted = FormatAmount(nativeValue),
                    Direction = DirectionOf(toAddress, fromAddress, wallet),
                    InternalTransaction = false
                });
            }

            // The category must be computed first: BuildSummary indexes [0] of a list only for
            // categories that guarantee that list is non-empty.
            var category = DeriveCategory(transaction, tokenTransfers, nativeTransfers);

            // A missing timestamp becomes default(DateTime), and the nullable numbers are
            // formatted with the invariant culture or left null.
            return new TransactionResult
            {
                Hash = transaction.Hash,
                Nonce = transaction.Nonce?.ToString(CultureInfo.InvariantCulture),
                TransactionIndex = transaction.Position?.ToString(CultureInfo.InvariantCulture),
                FromAddress = fromAddress,
                ToAddress = toAddress,
                Value = transaction.Value,
                Gas = transaction.GasLimit,
                GasPrice = transaction.GasPrice,
                BlockTimestamp = transaction.Timestamp ?? default,
                BlockNumber = transaction.BlockNumber?.ToString(CultureInfo.InvariantCulture),
                TransactionFee = transaction.Fee?.Value != null ? FormatAmount(ToDecimalAmount(transaction.Fee.Value, NativeDecimals)) : null, // wei, native 18 decimals
                Erc20Transfers = tokenTransfers,
                NativeTransfers = nativeTransfers,
                Category = category,
                Summary = BuildSummary(category, transaction, tokenTransfers, nativeTransfers)
            };
        }

        private static TransactionResult.Erc20Transfer MapTokenTransfer(BlockscoutTokenTransfer transfer, string wallet)
        {
            // Total's decimals come first, then the token's, with a fallback of 0, so a transfer
            // with no decimals shows its raw integer value.
            var decimals = ParseDecimals(transfer.Total?.Decimals ?? transfer.Token?.Decimals, 0);
            var value = ToDecimalAmount(transfer.Total?.Value, decimals);

            // TokenLogo is kept only for an absolute http or https URL; anything else becomes
            // null. Value keeps the raw integer string, while ValueFormatted is the scaled amount.
            return new TransactionResult.Erc20Transfer
            {
                TokenName = transfer.Token?.Name,
                TokenSymbol = transfer.Token?.Symbol,
                TokenLogo = IsAbsoluteHttpUrl(transfer.Token?.IconUrl) ? transfer.Token.IconUrl : null,
                TokenDecimals = decimals.ToString(CultureInfo.InvariantCulture),
                Address = transfer.Token?.AddressHash,
                FromAddress = transfer.From?.Hash,
                ToAddress = transfer.To?.Hash,
                LogIndex = transfer.LogIndex ?? 0,
                Value = transfer.Total?.Value,
                ValueFormatted = FormatAmount(value),
                Direction = DirectionOf(transfer.To?.Hash, transfer.From?.Hash, wallet)
            };
        }

        /// <summary>
        /// The checks run in priority order: token transfers, then native value, then an approve
        /// method, and otherwise a contract interaction. DirectionOf returns only "receive" or
        /// "send", so when hasIncoming is false every token transfer is a send.
        /// </summary>
        private static string DeriveCategory(BlockscoutTransaction transaction, List<TransactionResult.Erc20Transfer> tokenTransfers, List<TransactionResult.NativeTransfer> nativeTransfers)
        {
            if (tokenTransfers.Count > 0)
            {
                var hasIncoming = tokenTransfers.Any(t => t.Direction == "receive");
                var hasOutgoing = tokenTransfers.Any(t => t.Direction == "send");

                // both directions of token movement is a swap; native value moving the other way also confirms a swap
                if (hasIncoming && hasOutgoing)
                {
                    return "token swap";
                }
                // Example: the wallet receives tokens, so "receive" is expected, but its native
                // transfer is a send, so the transaction counts as a swap; outgoing tokens with
                // incoming native value likewise give a swap.
                if (nativeTransfers.Count > 0 && nativeTransfers[0].Direction != (hasIncoming ? "receive" : "send"))
                {
                    return "token swap";
                }

                return hasIncoming ? "token receive" : "token send";
            }

            if (nativeTransfers.Count > 0)
            {
                return nativeTransfers[0].Direction == "receive" ? "receive" : "send";
            }

            // Reached only when no value moved. Any method name starting with "approve", ignoring
            // case, qualifies.
            if (!string.IsNullOrEmpty(transaction.Method) && transaction.Method.StartsWith("approve", StringComparison.OrdinalIgnoreCase))
            {
                return "approve";
            }

            return "contract interaction";
        }

        /// <summary>
        /// The case labels must match the strings DeriveCategory returns exactly; any other
        /// category falls into the default branch.
        /// </summary>
        private static string BuildSummary(string category, BlockscoutTransaction transaction, List<TransactionResult.Erc20Transfer> tokenTransfers, List<TransactionResult.NativeTransfer> nativeTransfers)
        {
            switch (category)
            {
                case "token swap":
                {
                    var sent = tokenTransfers.FirstOrDefault(t => t.Direction == "send");
                    var received = tokenTransfers.FirstOrDefault(t => t.Direction == "receive");
                    // A side with no token transfer falls back to the native amount, which carries
                    // no symbol, for example "Swapped 1.5 for 300 USDC". When neither exists the
                    // label is empty and Trim removes the trailing space.
                    var sentLabel = sent != null ? $"{sent.ValueFormatted} {sent.TokenSymbol}" : NativeLabel(nativeTransfers, "send");
                    var receivedLabel = received != null ? $"{received.ValueFormatted} {received.TokenSymbol}" : NativeLabel(nativeTransfers, "receive");
                    return $"Swapped {sentLabel} for {receivedLabel}".Trim();
                }
                case "token send":
                case "token receive":
                {
                    // These categories are produced only when tokenTransfers is non-empty; only
                    // the first transfer appears in the summary.
                    var transfer = tokenTransfers[0];
                    return transfer.Direction == "receive"
                        ? $"Received {transfer.ValueFormatted} {transfer.TokenSymbol} from {Shorten(transfer.FromAddress)}"
                        : $"Sent {transfer.ValueFormatted} {transfer.TokenSymbol} to {Shorten(transfer.ToAddress)}";
                }
                case "send":
                case "receive":
                {
                    // These categories are produced only when nativeTransfers is non-empty.
                    var native = nativeTransfers[0];
                    return native.Direction == "receive"
                        ? $"Received {native.ValueFormatted} from {Shorten(native.FromAddress)}"
                        : $"Sent {native.ValueFormatted} to {Shorten(native.ToAddress)}";
                }
                case "approve":
                    // The approved target shown is the contract called by the transaction, its To
                    // address.
                    return $"Approved {Shorten(transaction.To?.Hash)}";
                default:
                    // Covers "contract interaction"; the method name is included when Blockscout
                    // supplies one.
                    return string.IsNullOrEmpty(transaction.Method)
                        ? $"Interacted with {Shorten(transaction.To?.Hash)}"
                        : $"Called {transaction.Method} on {Shorten(transaction.To?.Hash)}";
            }
        }

        /// <summary>
        /// Returns an empty string when no native transfer goes in the requested direction.
        /// </summary>
        private static string NativeLabel(List<TransactionResult.NativeTransfer> nativeTransfers, string direction)
        {
            var transfer = nativeTransfers.FirstOrDefault(t => t.Direction == direction);
            return transfer == null ? string.Empty : transfer.ValueFormatted;
        }

        /// <summary>
        /// The recipient is checked first, so a self-transfer counts as "receive". An address pair
        /// that involves the wallet on neither side also falls through to "receive".
        /// </summary>
        private static string DirectionOf(string toAddress, string fromAddress, string wallet)
        {
            if (!string.IsNullOrEmpty(toAddress) && toAddress.Equals(wallet, StringComparison.OrdinalIgnoreCase))
            {
                return "receive";
            }
            if (!string.IsNullOrEmpty(fromAddress) && fromAddress.Equals(wallet, StringComparison.OrdinalIgnoreCase))
            {
                return "send";
            }
            return "receive";
        }

        /// <summary>
        /// Addresses of 12 characters or fewer are returned whole and null becomes empty; longer
        /// ones keep the first 6 and last 4, so a 42-character address becomes "0x1234...abcd".
        /// </summary>
        private static string Shorten(string address)
        {
            if (string.IsNullOrEmpty(address) || address.Length <= 12)
            {
                return address ?? string.Empty;
            }
            return $"{address.Substring(0, 6)}...{address.Substring(address.Length - 4)}";
        }

        /// <summary>
        /// A non-success status throws HttpRequestException with the status and response body. On
        /// success the whole body is deserialized, and a literal JSON null yields null, which
        /// callers handle with ?. or ??. The token is passed to the send and to both body reads.
        /// </summary>
        private async Task<T> GetAsync<T>(string url, CancellationToken cancellationToken = default)
        {
            var response = await httpClient.GetAsync(url, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                var body = await response.Content.ReadAsStringAsync(cancellationToken);
                throw new HttpRequestException($"Blockscout returned {(int)response.StatusCode} ({response.ReasonPhrase}) for {url}. Body: {body}");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken);
            return JsonSerializer.Deserialize<T>(content, JsonOptions);
        }

        private async Task<List<T>> GetPagedAsync<T>(string url, CancellationToken cancellationToken = default)
        {
            var items = new List<T>();
            Dictionary<string, JsonElement> nextPageParams = null;
            var page = 0;
            // With MaxPages at 2 this makes at most two requests; page advances only after a page
            // that returned a next cursor.
            while (page < MaxPages)
            {
                var response = await GetAsync<BlockscoutPage<T>>(BuildPagedUrl(url, nextPageParams), cancellationToken);
                // An empty or missing items list ends paging even if a cursor was present.
                if (response?.Items == null || response.Items.Count == 0)
                {
                    break;
                }

                items.AddRange(response.Items);
                // Each cursor replaces the previous one, and BuildPagedUrl rebuilds the query from
                // the base url every time instead of appending to it.
                nextPageParams = response.NextPageParams;
                if (nextPageParams == null || nextPageParams.Count == 0)
                {
                    break;
                }

                page++;
            }

            return items;
        }

        /// <summary>
        /// Appends '?' directly, so the base url must carry no query of its own. Example:
        /// {"block_number":123,"index":"5"} gives url?block_number=123&amp;index=5.
        /// </summary>
        private static string BuildPagedUrl(string url, Dictionary<string, JsonElement> nextPageParams)
        {
            if (nextPageParams == null || nextPageParams.Count == 0)
            {
                return url;
            }

            var urlBuilder = new System.Text.StringBuilder(url);
            urlBuilder.Append('?');
            var added = false;
            foreach (var parameter in nextPageParams)
            {
                // Null values are skipped, and if every value is skipped the base url is returned
                // without a dangling '?'.
                if (parameter.Value.ValueKind == JsonValueKind.Null || parameter.Value.ValueKind == JsonValueKind.Undefined)
                {
                    continue;
                }

                if (added)
                {
                    urlBuilder.Append('&');
                }

                // String values are taken unquoted and all others as raw JSON text, so the number
                // 123 becomes "123"; keys and values are percent-escaped.
                var paramValue = parameter.Value.ValueKind == JsonValueKind.String ? parameter.Value.GetString() : parameter.Value.GetRawText();
                urlBuilder.Append(Uri.EscapeDataString(parameter.Key)).Append('=').Append(Uri.EscapeDataString(paramValue ?? string.Empty));
                added = true;
            }

            return added ? urlBuilder.ToString() : url;
        }

        /// <summary>
        /// Scales a raw base-unit integer ("value" string of the Blockscout service) down by the
        /// given decimals. Unparseable values, decimals outside 0..28 and amounts too large
        /// for <see cref="decimal"/> yield 0.
        /// </summary>
        internal static decimal ToDecimalAmount(string rawValue, int decimals)
        {
            // The default integer style accepts a leading sign, so negative raw values give
            // negative amounts, which callers then drop.
            if (string.IsNullOrEmpty(rawValue) || !BigInteger.TryParse(rawValue, out var raw))
            {
                return 0;
            }

            // The limit is 28 because a decimal carries at most 28 fractional digits and 10^28
            // still fits, while 10^29 would overflow the divisor cast below.
            if (decimals < 0 || decimals > 28)
            {
                return 0;
            }

            var divisor = BigInteger.Pow(10, decimals);
            // DivRem truncates toward zero and the remainder takes raw's sign, so the two parts
            // add back up correctly for negative values.
            var whole = BigInteger.DivRem(raw, divisor, out var remainder);

            // A whole part beyond decimal.MaxValue would throw on the cast, so it returns 0
            // instead.
            if (BigInteger.Abs(whole) > new BigInteger(decimal.MaxValue))
            {
                return 0;
            }

            var result = (decimal)whole;
            if (!remainder.IsZero)
            {
                // The remainder is smaller than the divisor, so this adds a fraction below 1.
                // Example: raw 1234567 with 6 decimals gives whole 1 and remainder 234567, so
                // 1.234567.
                result += (decimal)remainder / (decimal)divisor;
            }

            return result;
        }

        private static int ParseDecimals(string decimals, int fallback)
        {
            // Null or non-integer text gives the fallback. A negative count parses, but
            // ToDecimalAmount then returns 0 for it.
            return int.TryParse(decimals, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
        }

        /// <summary>Token fiat price: exchange_rate only, unparseable/absent stays 0 (never synthesized).</summary>
        private static decimal ParsePrice(string exchangeRate)
        {
            // NumberStyles.Float accepts exponents such as "1.2e-5", and the invariant culture
            // fixes '.' as the decimal separator.
            return decimal.TryParse(exchangeRate, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        private static string FormatAmount(decimal amount)
        {
            // Shows up to 18 fractional digits with trailing zeros dropped and no grouping: 1.500
            // becomes "1.5" and 2 becomes "2".
            return amount.ToString("0.##################", CultureInfo.InvariantCulture);
        }

        private static bool IsAbsoluteHttpUrl(string url)
        {
            // Null fails TryCreate and yields false, as does any scheme other than http or https.
            return Uri.TryCreate(url, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }
    }
}
