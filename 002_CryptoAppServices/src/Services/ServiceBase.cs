/*
 * Holds the base address and HttpClient that derived services build requests with; the constructor
 * sets the JSON Accept header on that client.
 */
using CryptoApp.Services.Interfaces;

namespace CryptoApp.Services.Services;

public class ServiceBase
{
    protected const string urlBase = "https://api.portfolio-host.example/";
    protected HttpClient httpClient;
    protected readonly int maxRetryCount = 5;
    protected readonly TimeSpan retryDelay = TimeSpan.FromSeconds(60); 

    public ServiceBase(HttpClient client)
    {
        httpClient = client;
        httpClient.DefaultRequestHeaders.Add("Accept", "application/json");
    }
}
