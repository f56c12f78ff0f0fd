/*
 * Builds a text description of a portfolio and asks the OpenAI chat-completions API to review it,
 * returning the model's reply. GeneratePrompt turns the holdings, the storage split and the
 * cash/crypto percentages into the user message. AskAIAgentToReviewPortfolio wraps that message
 * with a fixed system message and posts it with the bearer key under a single timeout. It turns
 * timeouts, error statuses, unparsable JSON and missing fields into exceptions that carry at most
 * 500 characters of the response body.
 */
using CryptoApp.Services.DataObjects;
using System.Net;
using System.Text;
using System.Text.Json;

namespace CryptoApp.Services.Services
{
    public class ChatGPTService : ServiceBase
    {

        /// <summary>
        /// Sent as the bearer token on each request.
        /// </summary>
        private readonly string _apiKey;

        // Covers the chat-completions endpoint. SendAsync buffers the whole response body,
        // so this ceiling covers request + generation + download.
        private static readonly TimeSpan _openAiTimeout = TimeSpan.FromSeconds(75);

        public ChatGPTService(HttpClient client, string apiKey) : base(client)
        {
            _apiKey = apiKey;
        }

        public async Task<string> AskAIAgentToReviewPortfolio(PortfolioData portfolio)
        {
            var prompt = GeneratePrompt(portfolio);

            var requestData = new
            {
                model = "gpt-4o",
                messages = new[]
                {
                    new { role = "system", content = "You are a helpful assistant and an expert in cryptocurrency portfolio management." },
                    new { role = "user", content = prompt }
                },
                max_tokens = 4000
            };

            var jsonRequestData = JsonSerializer.Serialize(requestData);

            // One token spans the send and both body reads, so the 75-second limit covers the
            // whole exchange rather than each step separately.
            var cts = new CancellationTokenSource(_openAiTimeout);
            HttpResponseMessage response;
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions");
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _apiKey);
                request.Content = new StringContent(jsonRequestData, Encoding.UTF8, "application/json");
                try
                {
                    // The when filter turns only this method's own timeout into a
                    // TimeoutException. Cancellation from any other source propagates unchanged.
                    response = await httpClient.SendAsync(request, cts.Token);
                }
                catch (OperationCanceledException) when (cts.IsCancellationRequested)
                {
                    throw new TimeoutException($"OpenAI request timed out after {_openAiTimeout.TotalSeconds:0}s.");
                }

                if (!response.IsSuccessStatusCode)
                {
                    string body = string.Empty;
                    // Reading the error body is best effort. Any failure, including the timeout
                    // firing, is swallowed so that the status code still surfaces in the thrown
                    // exception.
                    try { body = await response.Content.ReadAsStringAsync(cts.Token); } catch { }
                    throw new HttpRequestException($"OpenAI returned {(int)response.StatusCode} ({response.ReasonPhrase}). Body: {Truncate(body, 500)}");
                }

                string responseContent = await response.Content.ReadAsStringAsync(cts.Token);
                JsonDocument doc;
                try
                {
                    // A reply that is not JSON becomes an InvalidOperationException that includes
                    // the start of the body.
                    doc = JsonDocument.Parse(responseContent);
                }
                catch (JsonException ex)
                {
                    throw new InvalidOperationException($"OpenAI response was not valid JSON: {ex.Message}. Body: {Truncate(responseContent, 500)}");
                }
                using (doc)
                {
                    // The checks short-circuit in order, so choices[0] is only indexed once the
                    // array is known to be non-empty.
                    if (!doc.RootElement.TryGetProperty("choices", out var choices)
                        || choices.GetArrayLength() == 0
                        || !choices[0].TryGetProperty("message", out var message)
                        || !message.TryGetProperty("content", out var content))
                    {
                        throw new InvalidOperationException($"OpenAI response is missing the expected choices[0].message.content field. Body: {Truncate(responseContent, 500)}");
                    }
                    // A null content becomes an empty string. Only "\n" is removed, so any "\r"
                    // characters remain.
                    return (content.GetString() ?? string.Empty).Replace("\n", "");
                }
            }
            finally
            {
                if (cts != null) cts.Dispose();
            }
        }

        private static string Truncate(string s, int max)
        {
            // Null or empty input comes back unchanged. A 600-character body becomes its first 500
            // characters plus an ellipsis, while a 500-character body is returned whole.
            if (string.IsNullOrEmpty(s)) return s;
            return s.Length <= max ? s : s.Substring(0, max) + "…";
        }

        public string GeneratePrompt(PortfolioData portfolio)
        {
            // The total value is count times price with two decimals. For example, 2 coins at 1500
            // give "$3000.00 total ($1500.00 per coin, …%)". Number formatting follows the current
            // culture.
            var cryptoList = string.Join("\n", portfolio.InvestmentDatas.Select(data => $"{data.CoinName}: {data.CointCount} coins, ${data.CointCount * data.CoinPrice:F2} total (${data.CoinPrice:F2} per coin, {data.PercentOfPortfolio}%)"));
            var storageList = string.Join("\n", portfolio.Storage.Select(storage => $"{storage.Name} ({storage.StorageType}): ${storage.Value:F2} ({storage.PercentOfPortfolio}%)"));
            var cashCrypto = $"Cash: {portfolio.CashPercent}%\nCrypto: {portfolio.CryptoPercent}%";
            // The date comes from the local clock in the current culture's short format. The HTML,
            // color and no-newline instructions shape the reply that AskAIAgentToReviewPortfolio
            // returns.
            return $@"
I own a cryptocurrency portfolio and would like your opinion on it. Here are the details of my portfolio:

- Details for each crypto:
{cryptoList}

- Storage details:
{storageList}

- Storage percentages of the total:
{cashCrypto}

Please provide the following information:
1. A summary of my portfolio (make this part short) :
    a. Cash exposure
    b. The allocation for each crypto (Name and % allocation)
    c. The allocation for each storage method (Name and % allocation)
2. A general assessment of my portfolio in terms of balance and diversification.
3. An analysis of the risk level associated with this portfolio and suggestions for improving the asset allocation.
4. An anlysis of the storage methods and their impact on the overall security of the portfolio and suggestions for enhancing the security of the portfolio.
5. Any other insights or recommendations you might have.

Add today's date at the beginning of the response ({DateTime.Now.ToShortDateString()}). 

Keep in mind that it's a portfolio 100% crypto. Do not mention things unrelated to crypto. Do not tell me that the majority of portfolio is crypto which is very risky since it's obvious and the goal of this portfolio.

Please format the response in HTML with the text in light gray and the background is #1D1F25, #5F98B4 for titles and subtitles. Only return the HTML content, make sure that your answer start by <!DOCTYPE html> and ends with </html>, don t pu any /n in the content..
";
        }
    }
}
