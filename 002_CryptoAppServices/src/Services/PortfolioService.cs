/*
 * Wraps a remote portfolio API as typed async calls: each method appends a route to the inherited
 * base address, sends the request through the shared HttpClient, throws on any non-success status,
 * and reads the body as JSON matched to property names regardless of case. Every failure is first
 * broadcast as an ErrorMessage on the default weak-reference messenger and then rethrown, so both
 * listeners and callers see it.
 */
using System.Net.Http.Json;
using System.Text.Json;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;

namespace CryptoApp.Services.Services;

public class PortfolioService : ServiceBase, IPortfolioService
{
    /// <summary>
    /// The client goes to ServiceBase, which adds the JSON Accept header before any request here is
    /// sent.
    /// </summary>
    public PortfolioService(HttpClient client) : base(client) { }
    /// <summary>
    /// Returns the object decoded from the response body, not the instance passed in.
    /// </summary>
    public async Task<DbCryptoPortfolio> UpsertPortfolio(DbCryptoPortfolio portfolio)
    {
        try
        {
            var url = urlBase + "Portfolio/UpsertPortfolio";
            var response = await httpClient.PostAsJsonAsync(url, portfolio);
            // Throws HttpRequestException for any non-2xx status, which reaches the catch below
            // just like a network or JSON failure.
            response.EnsureSuccessStatusCode();
            
            var portfolioData = await response.Content.ReadAsStringAsync();
            // Deserialize yields null when the body is the JSON literal null, so a successful
            // status does not by itself guarantee a non-null result.
            return JsonSerializer.Deserialize<DbCryptoPortfolio>(portfolioData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.UpsertPortfolio: " + e.Message));
            // A bare throw keeps the original exception and its stack trace, so callers receive
            // the same exception the messenger listeners got.
            throw;
        }
    }
    
    public async Task<List<DbCryptoPortfolio>> GetPortfolios()
    {
        try
        {
            var url = urlBase + "Portfolio/GetPortfolios";
            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var portfolioData = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<DbCryptoPortfolio>>(portfolioData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.GetPortfolios: " + e.Message));
            throw;
        }
    }

    public async Task<bool> DeletePortfolio(int id)
    {
        try
        {
            var url = urlBase + "Portfolio/DeletePortfolio/" + id;
            var response = await httpClient.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
            // This is always true here, because a failed status has already thrown above; callers
            // learn of a failed delete only through the exception.
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.DeletePortfolio: " + e.Message));
            throw;
        }       
    }
    
    public async Task<List<DbCryptoAsset>> GetAssets(int portfolioId)
    {
        try
        {
            // The portfolio id goes in the query string, while the delete and get-by-id routes put
            // their id in the path.
            var url = urlBase + "Portfolio/GetAssets?portfolioId=" + portfolioId;
            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var assetData = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<List<DbCryptoAsset>>(assetData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.GetAssets: " + e.Message));
            throw;
        }
    }

    public async Task<DbCryptoAsset> UpsertAsset(DbCryptoAsset asset)
    {
        try
        {
            var url = urlBase + "Portfolio/UpsertAsset";
            var response = await httpClient.PostAsJsonAsync(url, asset);
            response.EnsureSuccessStatusCode();

            var assetData = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<DbCryptoAsset>(assetData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.UpsertAsset: " + e.Message));
            throw;
        }
    }
    
    public async Task<bool> DeleteAsset(int id)
    {
        try
        {
            var url = urlBase + "Portfolio/DeleteAsset/" + id;
            var response = await httpClient.DeleteAsync(url);
            response.EnsureSuccessStatusCode();
            // As in DeletePortfolio, this is reached only after the status check passed, so it is
            // always true.
            return response.IsSuccessStatusCode;
        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.DeleteAsset: " + e.Message));
            throw;
        }
    }

    public async Task<DbCryptoAsset> GetAssetByIdAsync(int assetId)
    {
        try
        {
            var url = urlBase + "Portfolio/GetAssetById/" + assetId;
            var response = await httpClient.GetAsync(url);
            response.EnsureSuccessStatusCode();

            var assetData = await response.Content.ReadAsStringAsync();
            return JsonSerializer.Deserialize<DbCryptoAsset>(assetData,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

        }
        catch (Exception e)
        {
            WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in PortfolioService.GetAssetByIdAsync: " + e.Message));
            throw;
        }
    }
}
