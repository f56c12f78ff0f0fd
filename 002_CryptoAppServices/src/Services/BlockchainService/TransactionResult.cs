/*
 * Holds the models for a paged transaction-history response, with nested lists of ERC-20 and
 * native transfers. Besides the raw JSON fields, TransactionResult derives display values from
 * them: a capitalized title and an icon key from the category, and up to two token logo URIs from
 * the transfer lists. EthTransactionResponse wraps one page of results with its page size and
 * limit.
 */
using System.Text.Json.Serialization;

namespace CryptoApp.Services.Services.BlockchainService
{
    public class TransactionResult
    {
        [JsonPropertyName("hash")]
        public string Hash { get; set; }

        [JsonPropertyName("nonce")]
        public string Nonce { get; set; }

        [JsonPropertyName("transaction_index")]
        public string TransactionIndex { get; set; }

        [JsonPropertyName("from_address")]
        public string FromAddress { get; set; }

        [JsonPropertyName("to_address")]
        public string ToAddress { get; set; }

        [JsonPropertyName("value")]
        public string Value { get; set; }

        [JsonPropertyName("gas")]
        public string Gas { get; set; }

        [JsonPropertyName("gas_price")]
        public string GasPrice { get; set; }

        /// <summary>
        /// Read as a DateTime, so the timestamp must be in a format System.Text.Json accepts, or
        /// deserialization of the whole response fails.
        /// </summary>
        [JsonPropertyName("block_timestamp")]
        public DateTime BlockTimestamp { get; set; }

        [JsonPropertyName("block_number")]
        public string BlockNumber { get; set; }

        [JsonPropertyName("block_hash")]
        public string BlockHash { get; set; }

        [JsonPropertyName("transaction_fee")]
        public string TransactionFee { get; set; }

        /// <summary>
        /// Either transfer list may be missing and stay null, so the image getters use
        /// null-conditional count checks.
        /// </summary>
        [JsonPropertyName("erc20_transfers")]
        public List<Erc20Transfer> Erc20Transfers { get; set; }

        [JsonPropertyName("native_transfers")]
        public List<NativeTransfer> NativeTransfers { get; set; }

        [JsonPropertyName("summary")]
        public string Summary { get; set; }

        [JsonPropertyName("category")]
        public string Category { get; set; }

        /// <summary>
        /// Only the first character is upper-cased, e.g. "token swap" gives "Token swap", and a
        /// null or empty category gives an empty string.
        /// </summary>
        public string Title => string.IsNullOrEmpty(Category) ? string.Empty : char.ToUpper(Category[0]) + Category.Substring(1);

        /// <summary>
        /// Maps four exact, case-sensitive category texts to icon keys without spaces. Any other
        /// category, including null, is returned unchanged, e.g. "airdrop" stays "airdrop".
        /// </summary>
        public string Icon
        {
            get
            {
                if (Category == "token swap") return "tokenswap";
                if (Category == "token send") return "send";
                if (Category == "token receive") return "receive";
                if (Category == "contract interaction") return "contractinteraction";
                return Category;
            }
        }

        /// <summary>
        /// The first ERC-20 transfer's logo takes precedence, then the first native transfer's
        /// logo, otherwise null. A logo string that is not an absolute URI makes new Uri throw
        /// inside this getter.
        /// </summary>
        public Uri Image1
        {
            get
            {
                if (Erc20Transfers?.Count > 0 && !string.IsNullOrEmpty(Erc20Transfers[0].TokenLogo))
                {
                    return new Uri(Erc20Transfers[0].TokenLogo);
                }
                if (NativeTransfers?.Count > 0 && !string.IsNullOrEmpty(NativeTransfers[0].TokenLogo))
                {
                    return new Uri(NativeTransfers[0].TokenLogo);
                }
                return null;
            }
        }

        /// <summary>
        /// Only a second ERC-20 transfer can supply this image, and native transfers are never used
        /// here.
        /// </summary>
        public Uri Image2
        {
            get
            {
                if (Erc20Transfers?.Count > 1 && !string.IsNullOrEmpty(Erc20Transfers[1].TokenLogo))
                {
                    return new Uri(Erc20Transfers[1].TokenLogo);
                }
                return null;
            }
        }

        /// <summary>
        /// Value holds the raw amount as a string, and ValueFormatted holds the amount already
        /// scaled for display.
        /// </summary>
        public class Erc20Transfer
        {
            [JsonPropertyName("token_name")]
            public string TokenName { get; set; }

            [JsonPropertyName("token_symbol")]
            public string TokenSymbol { get; set; }

            [JsonPropertyName("token_logo")]
            public string TokenLogo { get; set; }

            [JsonPropertyName("token_decimals")]
            public string TokenDecimals { get; set; }

            [JsonPropertyName("from_address_entity")]
            public string FromAddressEntity { get; set; }

            [JsonPropertyName("from_address_entity_logo")]
            public string FromAddressEntityLogo { get; set; }

            [JsonPropertyName("from_address")]
            public string FromAddress { get; set; }

            [JsonPropertyName("from_address_label")]
            public string FromAddressLabel { get; set; }

            [JsonPropertyName("to_address_entity")]
            public string ToAddressEntity { get; set; }

            [JsonPropertyName("to_address_entity_logo")]
            public string ToAddressEntityLogo { get; set; }

            [JsonPropertyName("to_address")]
            public string ToAddress { get; set; }

            [JsonPropertyName("to_address_label")]
            public string ToAddressLabel { get; set; }

            [JsonPropertyName("address")]
            public string Address { get; set; }

            /// <summary>
            /// Being an int, log_index must arrive as a JSON number, because System.Text.Json does
            /// not read numbers from strings by default.
            /// </summary>
            [JsonPropertyName("log_index")]
            public int LogIndex { get; set; }

            [JsonPropertyName("value")]
            public string Value { get; set; }

            [JsonPropertyName("possible_spam")]
            public bool PossibleSpam { get; set; }

            [JsonPropertyName("verified_contract")]
            public bool VerifiedContract { get; set; }

            /// <summary>
            /// Nullable, so a missing or null score stays null instead of reading as 0.
            /// </summary>
            [JsonPropertyName("security_score")]
            public decimal? SecurityScore { get; set; }

            [JsonPropertyName("direction")]
            public string Direction { get; set; }

            [JsonPropertyName("value_formatted")]
            public string ValueFormatted { get; set; }
        }

        /// <summary>
        /// Carries one native-coin transfer, and TokenLogo is the only field the Image1 fallback
        /// reads from it.
        /// </summary>
        public class NativeTransfer
        {
            [JsonPropertyName("from_address_entity")]
            public string FromAddressEntity { get; set; }

            [JsonPropertyName("from_address_entity_logo")]
            public string FromAddressEntityLogo { get; set; }

            [JsonPropertyName("from_address")]
            public string FromAddress { get; set; }

            [JsonPropertyName("from_address_label")]
            public string FromAddressLabel { get; set; }

            [JsonPropertyName("to_address_entity")]
            public string ToAddressEntity { get; set; }

            [JsonPropertyName("to_address_entity_logo")]
            public string ToAddressEntityLogo { get; set; }

            [JsonPropertyName("to_address")]
            public string ToAddress { get; set; }

            [JsonPropertyName("to_address_label")]
            public string ToAddressLabel { get; set; }

            [JsonPropertyName("value")]
            public string Value { get; set; }

            [JsonPropertyName("value_formatted")]
            public string ValueFormatted { get; set; }

            [JsonPropertyName("direction")]
            public string Direction { get; set; }

            [JsonPropertyName("internal_transaction")]
            public bool InternalTransaction { get; set; }

            [JsonPropertyName("token_symbol")]
            public string TokenSymbol { get; set; }

            [JsonPropertyName("token_logo")]
            public string TokenLogo { get; set; }
        }
    }

    /// <summary>
    /// Wraps one page of transaction results together with the page size and limit reported by the
    /// server.
    /// </summary>
    public class EthTransactionResponse
    {
        [JsonPropertyName("pageSize")]
        public int PageSize { get; set; }

        [JsonPropertyName("limit")]
        public int Limit { get; set; }

        [JsonPropertyName("result")]
        public List<TransactionResult> Result { get; set; }
    }
}
