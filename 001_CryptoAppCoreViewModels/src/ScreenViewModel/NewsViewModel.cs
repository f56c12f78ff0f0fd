/*
 * Fetches news from the crypto compare service, filtered by the words in Filters, and exposes it
 * as a bindable collection. Refresh runs on navigation or through RefreshCommand and sets
 * IsLoading around the fetch, while choosing an item opens its link.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Models.CryptoCompare;

namespace CryptoApp.Core.ViewModels.ScreenViewModel;
public partial class NewsViewModel : BaseMvxViewModel
{
    private readonly ICryptoCompareService cryptoCompareService;
    [ObservableProperty] private ObservableCollection<NewsData> news;
    [ObservableProperty] private string filters = string.Empty;

    private NewsData selectedNews;
    [ObservableProperty] private string browserUrl;
    public AsyncRelayCommand RefreshCommand { get; protected set; }

    public NewsViewModel(ICryptoCompareService cryptoCompareService)
    {
        this.cryptoCompareService = cryptoCompareService;
        RefreshCommand = new(async () => {
            await this.Refresh();
        });
    }

    public NewsData SelectedNews
    {
        get => selectedNews;
        set
        {
            SetProperty(ref selectedNews, value);
            // Runs on every assignment, including one that repeats the current item, because
            // SetProperty's result is not checked.
            Navigator.OpenLink(value);
        }
    }

    public override void OnNavigated()
    {
        base.OnNavigated();
        // Not awaited, so navigation completes before the news arrives.
        Refresh();
    }

    public async Task Refresh()
    {
        IsLoading = true;

        // Splits on single spaces, so "BTC ETH" gives two filters and an empty Filters gives none.
        var filterList = string.IsNullOrEmpty(Filters) ? new List<string>() : Filters.Split(" ").ToList();
        var communityNews = await cryptoCompareService.GetNews(filterList);

        News = new(communityNews);
        IsLoading = false;

        // Sends only counts, never the filter words themselves.
        Tracking.Track("news_refreshed", new { filters = filterList.Count, results = communityNews?.Count ?? 0 });
    }
}
