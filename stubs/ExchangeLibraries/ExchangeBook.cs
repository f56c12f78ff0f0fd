// Stand-in for the exchanges' servers behind the client libraries (not reachable here): the account book,
// read from exchange-accounts.json, that every stand-in client answers from.
using System.Globalization;
using CryptoExchange.Net.Authentication;
using CryptoExchange.Net.Objects;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CryptoExchange.Net.Testing
{
    /// <summary>
    /// The exchanges' side: public market data and accounts keyed by API key, per exchange. It is read lazily
    /// from exchange-accounts.json beside the assembly; a test may replace it with <see cref="Load"/>.
    /// Dates in the JSON are ISO texts or relative ones ("now", "now-30d", "now-6h", "now-15m").
    /// </summary>
    public static class ExchangeBook
    {
        internal const string FileName = "exchange-accounts.json";
        internal static readonly object Sync = new();
        static BookData? book;

        internal static readonly JsonSerializerSettings Settings = new()
        {
            Converters = { new StringEnumConverter(), new BookDateConverter() },
            NullValueHandling = NullValueHandling.Ignore,
        };

        /// <summary>Replaces the whole book with the given JSON, shaped like exchange-accounts.json.</summary>
        public static void Load(string json)
        {
            var parsed = Parse(json);
            lock (Sync) book = parsed;
        }

        /// <summary>Drops the current book: the next call reads exchange-accounts.json again.</summary>
        public static void Reset() { lock (Sync) book = null; }

        static BookData Parse(string json) => JsonConvert.DeserializeObject<BookData>(json, Settings) ?? new BookData();

        /// <summary>Answers one call from the book; a <see cref="BookFault"/> becomes a failed result.</summary>
        internal static Task<WebCallResult<T>> Answer<T>(bool outputOriginal, Func<BookData, T> answer, Func<T, object>? raw = null)
        {
            lock (Sync)
            {
                try
                {
                    book ??= Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, FileName)));
                    var data = answer(book);
                    var original = outputOriginal ? JsonConvert.SerializeObject(raw != null ? raw(data) : data, Settings) : null;
                    return Task.FromResult(new WebCallResult<T>(data, original, null));
                }
                catch (BookFault fault)
                {
                    return Task.FromResult(new WebCallResult<T>(default!, null, new Error(fault.Code, fault.Message)));
                }
            }
        }

        /// <summary>The account of the credentials, or a refusal as the exchange gives for bad credentials.</summary>
        internal static TAccount Account<TAccount>(Dictionary<string, TAccount> accounts, ApiCredentials? credentials,
            int? code, string invalidKey, string invalidSignature) where TAccount : BookAccount
        {
            if (credentials?.Key == null || !accounts.TryGetValue(credentials.Key, out var account))
                throw new BookFault(code, invalidKey);
            if (account.Secret != null && account.Secret != credentials.Secret)
                throw new BookFault(code, invalidSignature);
            return account;
        }

        internal static bool InRange(DateTime? time, DateTime? start, DateTime? end) =>
            time.HasValue && (start == null || Utc(time.Value) >= Utc(start.Value)) && (end == null || Utc(time.Value) <= Utc(end.Value));

        internal static DateTime Utc(DateTime d) => d.Kind switch
        {
            DateTimeKind.Local => d.ToUniversalTime(),
            DateTimeKind.Unspecified => DateTime.SpecifyKind(d, DateTimeKind.Utc),
            _ => d,
        };
    }

    /// <summary>An exchange's refusal of a call: code and message as the exchange would send them.</summary>
    internal sealed class BookFault(int? code, string message) : Exception(message)
    {
        public int? Code { get; } = code;
    }

    internal class BookAccount
    {
        /// <summary>When set, a call signed with another secret is refused.</summary>
        public string? Secret { get; set; }
    }

    internal sealed class BookData
    {
        public BinanceBook Binance { get; set; } = new();
        public KrakenBook Kraken { get; set; } = new();
        public KrakenFuturesBook KrakenFutures { get; set; } = new();
        public BitfinexBook Bitfinex { get; set; } = new();
        public MexcBook Mexc { get; set; } = new();
    }

    /// <summary>Reads ISO dates as UTC, and "now", "now-30d", "now+2h", "now-15m" relative to the load.</summary>
    sealed class BookDateConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(DateTime) || objectType == typeof(DateTime?);

        public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null) return null;
            if (reader.TokenType == JsonToken.Date) return ExchangeBook.Utc((DateTime)reader.Value!);
            var text = Convert.ToString(reader.Value, CultureInfo.InvariantCulture)!.Trim();
            if (!text.StartsWith("now", StringComparison.OrdinalIgnoreCase))
                return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
            var now = DateTime.UtcNow;
            var offset = text[3..].Trim();
            if (offset.Length == 0) return now;
            var amount = double.Parse(offset[..^1], CultureInfo.InvariantCulture);
            return char.ToLowerInvariant(offset[^1]) switch
            {
                'd' => now.AddDays(amount),
                'h' => now.AddHours(amount),
                'm' => now.AddMinutes(amount),
                _ => throw new JsonSerializationException($"Unknown date offset '{text}'"),
            };
        }

        public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) => writer.WriteValue((DateTime?)value);
    }
}
