/*
 * Wraps a remote web service for blockchain data, coin market data, update checks, an AI portfolio
 * review and user login or registration, all sent over the shared httpClient. The GET calls go
 * through Tools.ThrottledGetRequest with per-call retry settings, while the AI and auth calls post
 * JSON bodies directly. Failures do not propagate to the caller. Most methods send an ErrorMessage
 * through WeakReferenceMessenger and return null, false or default, whereas the AI and auth
 * methods return a result object that carries the error text. LoadTransactions also annotates
 * Bitcoin transactions with icons, titles and BTC amounts relative to the queried address.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using Newtonsoft.Json;
using System.Text;
using CryptoApp.Services.Services.BlockchainService;

namespace CryptoApp.Services.Services
{
    public class EvneRenWebAppService : ServiceBase, IEvneRenWebAppService
    {
        /// <summary>
        /// Prefix for the Blockchain and EvneRenApp paths, which are appended with no separator, so
        /// the value must end with a slash; the other endpoints use full literal URLs instead.
        /// </summary>
        private const string WebServiceBaseAddress = urlBase;
        /// <summary>
        /// Body of a successful LoginUser or GoogleLogin response; the lowercase names still match
        /// because Newtonsoft ignores case when deserializing by default.
        /// </summary>
        public class TokenResponse
        {
            public string token { get; set; }
            public DateTime expiration { get; set; }
        }

        /// <summary>
        /// Error body read from failed Register and Login responses, and also built locally to
        /// carry an exception's message under the title "Exception".
        /// </summary>
        public class ProblemDetails
        {
            public string Type { get; set; }
            public string Title { get; set; }
            public int? Status { get; set; }
            public string Detail { get; set; }
            public string Instance { get; set; }
            /// <summary>
            /// Initialized to an empty dictionary, so the instances built in the catch blocks below
            /// never hold null here.
            /// </summary>
            public IDictionary<string, object> Extensions { get; set; } = new Dictionary<string, object>();
        }

        /// <summary>
        /// Outcome of RegisterUser: Message holds the server's body on success or a fixed failure
        /// text, and ProblemDetails is filled only when IsSuccess is false.
        /// </summary>
        public class RegisterResult
        {
            public bool IsSuccess { get; set; }
            public string Message { get; set; }
            public ProblemDetails ProblemDetails { get; set; }
        }

        /// <summary>
        /// Outcome of the login calls: Token and Expiration are set only on success, ProblemDetails
        /// only on failure.
        /// </summary>
        public class LoginResult
        {
            public bool IsSuccess { get; set; }
            public string Token { get; set; }
            public DateTime? Expiration { get; set; }
            public ProblemDetails ProblemDetails { get; set; }
        }
        public EvneRenWebAppService(HttpClient client) : base(client)
        {
        }

        /// <summary>
        /// Fetches the assets of one address and fills in each asset's missing Storage from the key
        /// entry. It allows a single retry after 2 seconds, a smaller budget than LoadTransactions.
        /// Any failure, including the validation below, is reported and yields null.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> LoadBlockchainAssets(DbPublicKeyEntry publicKeyEntry)
        {
            try
            {
                // Both fields go into the query string; the exception thrown here is caught below,
                // so an incomplete entry produces a reported error and null rather than a thrown
                // exception.
                if (string.IsNullOrEmpty(publicKeyEntry.Blockchain) || string.IsNullOrEmpty(publicKeyEntry.Address))
                {
                    throw new Exception("You must specify Blockchain and Address");
                }

                var url = $"{WebServiceBaseAddress}Blockchain/LoadBlockchainAssets?blockchain={publicKeyEntry.Blockchain}&address={publicKeyEntry.Address}";
                var result = await Tools.ThrottledGetRequest<List<DbBlockchainAsset>>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: 1,
                    retryDelay: TimeSpan.FromSeconds(2),
                    message: "Loading " + publicKeyEntry.Blockchain + " address=" + publicKeyEntry.Address);

                // Null entries are skipped rather than removed, so they are still in the returned
                // list.
                foreach (var asset in result)
                {
                    if (asset is not null)
                    {
                        // A Storage value sent by the service is kept; only null or empty ones
                        // take the entry's Storage.
                        if (string.IsNullOrEmpty(asset.Storage))
                        {
                            asset.Storage = publicKeyEntry.Storage;
                        }
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // The reported message keeps the original exception and names the method;
                // execution then falls through to return null.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.LoadBlockchainAssets " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// The response is deserialized as T, and its transactions are annotated for display only
        /// when it is a BtcMultiAddrResponse; any other T is returned untouched. This call allows 5
        /// retries with 5 seconds between them.
        /// </summary>
        public async Task<T> LoadTransactions<T>(DbPublicKeyEntry publicKeyEntry)
        {
            try
            {
                if (string.IsNullOrEmpty(publicKeyEntry.Blockchain) || string.IsNullOrEmpty(publicKeyEntry.Address))
                {
                    throw new Exception("You must specify Blockchain and Address");
                }

                var url = $"{WebServiceBaseAddress}Blockchain/LoadTransactions?blockchain={publicKeyEntry.Blockchain}&address={publicKeyEntry.Address}";
                var result = await Tools.ThrottledGetRequest<T>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: 5,
                    retryDelay: TimeSpan.FromSeconds(5),
                    message: "Loading " + publicKeyEntry.Blockchain + " address=" + publicKeyEntry.Address);

                if (result is BtcMultiAddrResponse transactions)
                {
                    foreach (var transaction in transactions.Transactions)
                    {
                        // Shows only the last 12 characters of the hash after an ellipsis, e.g. a
                        // 64-character hash becomes "..." followed by its final 12 characters.
                        transaction.FormattedHash = "..." + transaction.Hash.Substring(transaction.Hash.Length - 12);
                        // A transaction counts as sent when any input spends an earlier output of
                        // this address, and as received when any output pays to it; both can be
                        // true at once, for example when change comes back to the same address.
                        bool isSend = transaction.Inputs.Any(input => input.PreviousOutput.Address == publicKeyEntry.Address);
                        bool isReceive = transaction.Outputs.Any(output => output.Address == publicKeyEntry.Address);

                        // Icon and Title come from the two flags; a transaction matching neither
                        // side gets "None" for both.
                        if (isSend && isReceive)
                        {
                            transaction.Icon = "send-receive";
                            transaction.Title = "Sent and Received";
                        }
                        else if (isSend)
                        {
                            transaction.Icon = "send";
                            transaction.Title = "Sent";
                        }
                        else if (isReceive)
                        {
                            transaction.Icon = "receive";
                            transaction.Title = "Received";
                        }
                        else
                        {
                            transaction.Icon = "None";
                            transaction.Title = "None";
                        }

                        // Format input values
                        foreach (var input in transaction.Inputs)
                        {
                            // Flags the input rows that belong to the queried address.
                            input.IsTheAddress = input.PreviousOutput.Address == publicKeyEntry.Address;
                            // Values are in satoshis and are divided by 100,000,000 as a decimal,
                            // so 150000000 becomes "1.5 BTC" without floating-point rounding.
                            input.FormattedValue = $"{input.PreviousOutput.Value / 100000000m} BTC";
                            if (input.IsTheAddress)
                            {
                                // Each matching amount is appended to the title, inputs first and
                                // then outputs, so sending 1.5 BTC with 0.4 BTC change back reads
                                // "Sent and Received 1.5 BTC 0.4 BTC".
                                transaction.Title += " " + input.FormattedValue;
                            }
                        }

                        // Format output values
                        foreach (var output in transaction.Outputs)
                        {
                            // Same flag and formatting rule as for inputs, applied to each output.
                            output.IsTheAddress = output.Address == publicKeyEntry.Address;
                            output.FormattedValue = $"{output.Value / 100000000m} BTC";
                            if (output.IsTheAddress)
                            {
                                transaction.Title += " " + output.FormattedValue;
                            }
                        }
                    }
                }
                // Sent after every successful request, including when T is not the BTC response
                // type.
                WeakReferenceMessenger.Default.Send(new UserMessage("Loading transactions for " + publicKeyEntry.FormattedShortAddress + ": Success"));

                return result;
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.LoadTransactions " + ex.Message));
            }
            // Returns null for reference types and the zero value for value types after the error
            // is reported.
            return default;
        }

        /// <summary>
        /// Reads global market data from an absolute URL rather than WebServiceBaseAddress, using
        /// the base class retry count and delay; returns null after reporting on failure.
        /// </summary>
        public async Task<GlobalData> GetGlobalData()
        {
            try
            {
                var url = "https://api.coinservice.example/CryptoAsset/GetGlobalData";
                return await Tools.ThrottledGetRequest<GlobalData>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    null,
                    message: "Loading global data",
                    string.Empty,
                    string.Empty);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.GetGlobalData " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Follows the same pattern as GetGlobalData for the full coin list, returning null on
        /// failure.
        /// </summary>
        public async Task<List<CoinList>> GetCoinList()
        {
            try
            {
                var url = "https://api.coinservice.example/CryptoAsset/GetCoinList";
                return await Tools.ThrottledGetRequest<List<CoinList>>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    message: "Loading the list of all coins from Evneren web services");

            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.GetCoinList " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Hands query-string assembly of all eight parameters to
        /// CoinGeckoService.GenerateUrlForCoinMarkets, with this service's GetCoinMarkets endpoint
        /// as the base; returns null after reporting on failure.
        /// </summary>
        public async Task<List<CoinMarketModel>> GetCoinMarkets(string vsCurrency, string order, int perPage, int page, bool sparkline, string[] ids, string category, string priceChange)
        {
            try
            {
                var url = CoinGeckoService.GenerateUrlForCoinMarkets("https://api.coinservice.example/CryptoAsset/GetCoinMarkets",
                        vsCurrency,
                        order,
                        perPage,
                        page,
                        sparkline,
                        ids,
                        category,
                        priceChange
                        );

                return await Tools.ThrottledGetRequest<List<CoinMarketModel>>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    message: "Get coin markets from Evneren web services");
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.GetCoinMarkets " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Posts the portfolio as JSON and returns an output holding either the answer in Message
        /// or the text in ErrorMessage, never null. Only the general exception path sends an
        /// ErrorMessage through the messenger. A timeout sends a LogMessage instead, and a
        /// non-success status sends nothing.
        /// </summary>
        public async Task<AskAiAgentOutput> AskAIAgentToReviewPortfolio(AskAiAgentInput input)
        {
            // AI analysis can legitimately take a while — give the call its own timeout
            // instead of relying on HttpClient.Timeout, which is shared with other calls.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(90));
            try
            {
                var url = "https://api.coinservice.example/AIAgent/AskAIAgentToReviewPortfolio";
                var content = new StringContent(JsonConvert.SerializeObject(input), Encoding.UTF8, "application/json");

                // The request and the body read share the same 90-second token, so a slow body
                // read counts against the same budget.
                var response = await httpClient.PostAsync(url, content, cts.Token);
                var body = await response.Content.ReadAsStringAsync(cts.Token);

                if (!response.IsSuccessStatusCode)
                {
                    // The error body may carry its own ErrorMessage. Otherwise the status is
                    // reported, e.g. "AI service returned 503 (Service Unavailable)."
                    var problem = SafeDeserialize<AskAiAgentOutput>(body);
                    var reason = !string.IsNullOrEmpty(problem?.ErrorMessage)
                        ? problem.ErrorMessage
                        : $"AI service returned {(int)response.StatusCode} ({response.ReasonPhrase}).";
                    return new AskAiAgentOutput { ErrorMessage = reason };
                }

                var result = SafeDeserialize<AskAiAgentOutput>(body);
                // Message is null when ErrorMessage was set server-side; that error is passed on.
                if (result?.Message == null && !string.IsNullOrEmpty(result?.ErrorMessage))
                {
                    return new AskAiAgentOutput { ErrorMessage = result.ErrorMessage };
                }
                // When the body is not JSON of this shape, SafeDeserialize gives null and the raw
                // body becomes the answer.
                var answer = result?.Message ?? body;

                // Trims any text around an HTML document. When "</html>" is missing, LastIndexOf
                // gives -1 and the answer is kept as it is.
                var htmlStart = answer.IndexOf("<html");
                var htmlEnd = answer.LastIndexOf("</html>");
                // For "Sure: <html>…</html> Hope it helps" only the part from "<html" through the
                // closing tag is kept. Requiring htmlEnd > htmlStart also ignores a closing tag
                // that comes before the opening one.
                if (htmlStart != -1 && htmlEnd > htmlStart)
                {
                    // Length is htmlEnd plus the 7 characters of "</html>" minus htmlStart, so the
                    // closing tag is included.
                    answer = answer.Substring(htmlStart, htmlEnd + "</html>".Length - htmlStart);
                }

                return new AskAiAgentOutput { Message = answer };
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                // The filter matches only cancellations from this method's own token. A
                // cancellation from HttpClient.Timeout leaves cts untouched and falls through to
                // the general catch, which returns ex.Message instead.
                const string reason = "The AI service took too long to respond. Please check your connection and try again.";
                WeakReferenceMessenger.Default.Send(new LogMessage("AskAIAgentToReviewPortfolio timed out after 90s"));
                return new AskAiAgentOutput { ErrorMessage = reason };
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.AskAIAgentToReviewPortfolio " + ex.Message));
                // The exception's own message becomes the error text handed back to the caller.
                return new AskAiAgentOutput { ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Deserializes a JSON body without letting malformed input propagate as a
        /// JsonException. Returns null on any failure.
        /// </summary>
        private static T SafeDeserialize<T>(string body) where T : class
        {
            // A body that is empty or only whitespace yields null before Newtonsoft is called.
            if (string.IsNullOrWhiteSpace(body))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch
            {
                // The bare catch covers every exception type, not only JSON parsing errors.
                return null;
            }
        }

        /// <summary>
        /// Asks the service whether this app version must be updated, reading the body as a bool.
        /// Any failure is reported and returns false, so an unreachable service reads the same as
        /// "no update required".
        /// </summary>
        public async Task<bool> CheckIfMustUpdate(string appName, string version)
        {
            try
            {
                var url = $"{WebServiceBaseAddress}EvneRenApp/CheckIfMustUpdate?appName={appName}&version={version}";

                return await Tools.ThrottledGetRequest<bool>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    message: "CheckIfMustUpdate for appName: " + appName + " with version: " + version);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.CheckIfMustUpdate " + ex.Message));
            }
            return false;
        }

        /// <summary>
        /// Uses the same validation and reporting as LoadBlockchainAssets, but sends the entry's
        /// Address as the xpubAddress parameter and uses the base class retry settings. It does not
        /// fill in Storage on the returned assets.
        /// </summary>
        public async Task<List<DbBlockchainAsset>> LoadXpubAddresses(DbPublicKeyEntry publicKeyEntry)
        {
            try
            {
                if (string.IsNullOrEmpty(publicKeyEntry.Blockchain) || string.IsNullOrEmpty(publicKeyEntry.Address))
                {
                    throw new Exception("You must specify Blockchain and Address");
                }

                var url = $"{WebServiceBaseAddress}Blockchain/LoadXpubAddresses?blockchain={publicKeyEntry.Blockchain}&xpubAddress={publicKeyEntry.Address}";
                return await Tools.ThrottledGetRequest<List<DbBlockchainAsset>>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    message: "Loading " + publicKeyEntry.Blockchain + " address=" + publicKeyEntry.Address);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.LoadXpubAddresses " + ex.Message));
            }
            return null;
        }

        /// <summary>
        /// Free-text coin search; returns null after reporting on failure.
        /// </summary>
        public async Task<List<SearchCoin>> Search(string search)
        {
            try
            {
                // The search text is escaped, so characters like & or # stay part of it.
                var url = $"https://api.coinservice.example/CryptoAsset/Search?search={Uri.EscapeDataString(search)}";
                return await Tools.ThrottledGetRequest<List<SearchCoin>>(
                    httpClient: httpClient,
                    url: url,
                    maxRetryCount: maxRetryCount,
                    retryDelay: retryDelay,
                    null,
                    message: "Searching " + search,
                    string.Empty,
                    string.Empty);
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.Search " + ex.Message));
            }
            return null;
        }


        /// <summary>
        /// Posts the credentials as a JSON object with lowercase email and password properties. On
        /// success the raw body becomes Message. A non-success status gives the fixed "Registration
        /// failed." with the parsed ProblemDetails, and an exception gives a third message and a
        /// ProblemDetails titled "Exception".
        /// </summary>
        public async Task<RegisterResult> RegisterUser(string email, string password)
        {
            try
            {
                var url = "https://api.coinservice.example/Auth/Register";

                var content = new StringContent(JsonConvert.SerializeObject(new { email, password }),
                    Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    var message = await response.Content.ReadAsStringAsync();
                    return new RegisterResult
                    {
                        IsSuccess = true,
                        Message = message
                    };
                }
                else
                {
                    // If the error body is not valid JSON, DeserializeObject throws and the
                    // outcome becomes the exception result built in the catch below.
                    var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(await response.Content.ReadAsStringAsync());
                    return new RegisterResult
                    {
                        IsSuccess = false,
                        Message = "Registration failed.",
                        ProblemDetails = problemDetails
                    };
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.RegisterUser " + ex.Message));
                return new RegisterResult
                {
                    IsSuccess = false,
                    Message = "An exception occurred during registration.",
                    ProblemDetails = new ProblemDetails { Title = "Exception", Detail = ex.Message }
                };
            }
        }

        /// <summary>
        /// Sends the same credential shape as RegisterUser; on success the body is read as
        /// TokenResponse, and its token and expiration are copied into the result.
        /// </summary>
        public async Task<LoginResult> LoginUser(string email, string password)
        {
            try
            {
                var url = "https://api.coinservice.example/Auth/Login";

                var content = new StringContent(JsonConvert.SerializeObject(new { email, password }),
                    Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    // A success body that cannot be read as a TokenResponse lands in the catch
                    // below, so IsSuccess is false and the exception text is in
                    // ProblemDetails.Detail.
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
                    return new LoginResult
                    {
                        IsSuccess = true,
                        Token = tokenResponse.token,
                        Expiration = tokenResponse.expiration
                    };
                }
                else
                {
                    var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(await response.Content.ReadAsStringAsync());
                    return new LoginResult
                    {
                        IsSuccess = false,
                        Token = null,
                        Expiration = null,
                        ProblemDetails = problemDetails
                    };
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.LoginUser " + ex.Message));
                return new LoginResult
                {
                    IsSuccess = false,
                    Token = null,
                    Expiration = null,
                    ProblemDetails = new ProblemDetails { Title = "Exception", Detail = ex.Message }
                };
            }
        }

        /// <summary>
        /// Posts the code as a single code property and handles the reply exactly as LoginUser
        /// does, with the same success, error-body and exception outcomes.
        /// </summary>
        public async Task<LoginResult> GoogleLogin(string code)
        {
            try
            {
                var url = "https://api.coinservice.example/Auth/GoogleLogin";

                var content = new StringContent(JsonConvert.SerializeObject(new { code = code }),
                    Encoding.UTF8, "application/json");

                var response = await httpClient.PostAsync(url, content);

                if (response.IsSuccessStatusCode)
                {
                    var tokenResponse = JsonConvert.DeserializeObject<TokenResponse>(await response.Content.ReadAsStringAsync());
                    return new LoginResult
                    {
                        IsSuccess = true,
                        Token = tokenResponse.token,
                        Expiration = tokenResponse.expiration
                    };
                }
                else
                {
                    var problemDetails = JsonConvert.DeserializeObject<ProblemDetails>(await response.Content.ReadAsStringAsync());
                    return new LoginResult
                    {
                        IsSuccess = false,
                        Token = null,
                        Expiration = null,
                        ProblemDetails = problemDetails
                    };
                }
            }
            catch (Exception ex)
            {
                WeakReferenceMessenger.Default.Send(new ErrorMessage(ex, "Error in EvneRenWebAppService.GoogleLogin " + ex.Message));
                return new LoginResult
                {
                    IsSuccess = false,
                    Token = null,
                    Expiration = null,
                    ProblemDetails = new ProblemDetails { Title = "Exception", Detail = ex.Message }
                };
            }
        }
    }
}
