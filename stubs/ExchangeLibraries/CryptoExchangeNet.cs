// Stand-in for the CryptoExchange.Net base library (not served here): only the credentials, results, errors,
// options, socket event and common objects this program uses.
namespace CryptoExchange.Net.Authentication
{
    public class ApiCredentials
    {
        public ApiCredentials(string key, string secret) { Key = key; Secret = secret; }
        internal string Key { get; }
        internal string Secret { get; }
    }
}

namespace CryptoExchange.Net.Objects
{
    public class Error
    {
        internal Error(int? code, string message) { Code = code; Message = message; }
        public int? Code { get; }
        public string Message { get; }
    }

    public class UnknownError : Error
    {
        public UnknownError(string message) : base(null, message) { }
        public UnknownError(string message, Exception ex) : base(null, message) { }
    }

    /// <summary>Outcome of a call: Success is true exactly when Error is null.</summary>
    public class CallResult
    {
        internal CallResult(Error? error) { Error = error; }
        public bool Success => Error == null;
        public Error? Error { get; }
    }

    /// <summary>
    /// Beyond Data and OriginalData, the CryptoExchange.Net result also holds response details such
    /// as the status code and headers, which this stub does not have.
    /// </summary>
    public class WebCallResult<T> : CallResult
    {
        internal WebCallResult(T data, string? originalData, Error? error) : base(error) { Data = data; OriginalData = originalData; }
        public T Data { get; }
        public string? OriginalData { get; }
    }
}

namespace CryptoExchange.Net.Objects.Options
{
    public class ClientOptions<TEnvironment>
    {
        public TEnvironment Environment { get; set; }
        public CryptoExchange.Net.Authentication.ApiCredentials? ApiCredentials { get; set; }
    }

    public class RestClientOptions<TEnvironment> : ClientOptions<TEnvironment>
    {
        public bool OutputOriginalData { get; set; }
    }
}

namespace CryptoExchange.Net.Objects.Sockets
{
    public class DataEvent<T>
    {
        internal DataEvent(T data) { Data = data; }
        public T Data { get; }
    }
}

namespace CryptoExchange.Net.CommonObjects
{
    public class Order
    {
        public string Symbol { get; set; }
        public object SourceObject { get; set; }
    }

    public class Balance
    {
        public string Asset { get; set; }
        public decimal? Total { get; set; }
        public object SourceObject { get; set; }
    }
}
