// Stand-in for GraphQL.Client, GraphQL.Client.Serializer.Newtonsoft and GraphQL.Client.Abstractions (not served
// here): only the members this program calls. The query really goes out as a JSON POST through the given HttpClient.
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GraphQL
{
    public class GraphQLRequest
    {
        public GraphQLRequest(string query) { Query = query; }
        public string Query { get; set; }
    }

    public class GraphQLResponse<T>
    {
        public T Data { get; set; }
    }
}

namespace GraphQL.Client.Http
{
    public class GraphQLHttpClientOptions
    {
        public Uri EndPoint { get; set; }
    }

    public class GraphQLHttpClient
    {
        readonly GraphQLHttpClientOptions options;
        readonly Serializer.Newtonsoft.NewtonsoftJsonSerializer serializer;
        readonly HttpClient httpClient;

        public GraphQLHttpClient(GraphQLHttpClientOptions options, Serializer.Newtonsoft.NewtonsoftJsonSerializer serializer, HttpClient httpClient)
        {
            this.options = options;
            this.serializer = serializer;
            this.httpClient = httpClient;
        }

        /// <summary>POSTs {"query": …} to EndPoint and reads the answer's "data"; a non-success status throws.</summary>
        public async Task<GraphQLResponse<TResponse>> SendQueryAsync<TResponse>(GraphQLRequest request, CancellationToken cancellationToken = default)
        {
            using var content = new StringContent(serializer.SerializeRequest(request), Encoding.UTF8, "application/json");
            using var response = await httpClient.PostAsync(options.EndPoint, content, cancellationToken);
            response.EnsureSuccessStatusCode();
            return serializer.DeserializeResponse<TResponse>(await response.Content.ReadAsStringAsync(cancellationToken));
        }
    }
}

namespace GraphQL.Client.Serializer.Newtonsoft
{
    public class NewtonsoftJsonSerializer
    {
        readonly JsonSerializer json = JsonSerializer.CreateDefault();

        internal string SerializeRequest(GraphQLRequest request) => new JObject { ["query"] = request.Query }.ToString(Formatting.None);

        internal GraphQLResponse<T> DeserializeResponse<T>(string body)
        {
            // Only "data" is read, so GraphQL errors in the answer are dropped. GraphQL.Client
            // returns them in GraphQLResponse.Errors.
            var data = JObject.Parse(body)["data"];
            return new GraphQLResponse<T> { Data = data == null || data.Type == JTokenType.Null ? default! : data.ToObject<T>(json)! };
        }
    }
}

namespace GraphQL.Client.Abstractions.Utilities
{
    public static class StringExtensions
    {
        /// <summary>The text with its first character upper-cased; null throws.</summary>
        public static string ToUpperFirst(this string s)
        {
            ArgumentNullException.ThrowIfNull(s);
            return s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];
        }
    }
}
