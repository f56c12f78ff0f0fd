/*
 * Contract for fetching CryptoCompare news, narrowed by a list of filters, and for fetching the
 * list of news categories.
 */
using CryptoApp.Services.Models.CryptoCompare;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CryptoApp.Services.Interfaces;
public interface ICryptoCompareService
{
    Task<List<NewsData>> GetNews(List<string> filters);
    Task<List<NewsCategories>> GetNewsCategories();
}
