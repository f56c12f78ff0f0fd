using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using WebStub;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CryptoApp.Tests;

/// <summary>
/// The program's own start, once per test run, as the example does it: a fresh DbFolder, a
/// synchronous dispatcher and the stand-in of the outside servers.
/// </summary>
public static class TestApp
{
    public static readonly OutsideServersHandler Web = new();
    private static readonly Lazy<IServiceProvider> provider = new(() =>
    {
        App.DbFolder = Path.Combine(Path.GetTempPath(), "cryptoapp-tests-" + Guid.NewGuid().ToString("N"));
        var services = Startup.ConfigureServices(new SyncDispatcher(), Web);
        var vm = services.GetRequiredService<LoggedInViewModel>();
        WaitFor(() => !vm.PortfolioViewModel.IsInitialising && vm.GlobalDataInfos?.Count == 4 && vm.MainPopupViewModel.IsOpen);
        FirstPopup = vm.MainPopupViewModel.PopupDataContext;
        return services;
    });

    /// <summary>The popup the start showed first.</summary>
    public static object FirstPopup { get; private set; }

    public static T Get<T>() => provider.Value.GetRequiredService<T>();

    public static void WaitFor(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.Now > end) throw new TimeoutException("Condition not met in time");
            Thread.Sleep(50);
        }
    }

    /// <summary>Runs each action at once on the calling thread, one at a time, as the window's one UI thread would.</summary>
    private class SyncDispatcher : IDispatcherHelper
    {
        public bool IsSynchronized => true;
        public void Invoke(Action action) { lock (this) action(); }
        public void BeginInvoke(Action action) { lock (this) action(); }
    }
}
