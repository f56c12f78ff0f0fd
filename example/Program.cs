// A start here: does the window's part with a synchronous dispatcher and the stand-in of the
// outside servers (stubs/WebStub), then prints what the window first shows.
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using Microsoft.Extensions.DependencyInjection;

var errors = new List<string>();
WeakReferenceMessenger.Default.Register<ErrorMessage>(errors, (r, m) => errors.Add(m.Value));

var services = Startup.ConfigureServices(new SyncDispatcher(), new WebStub.OutsideServersHandler());
var vm = services.GetRequiredService<LoggedInViewModel>();
for (int i = 0; i < 300 && (vm.PortfolioViewModel.IsInitialising || (vm.GlobalDataInfos?.Count ?? 0) < 4); i++)
    await Task.Delay(100);

Console.WriteLine($"Portfolio: {vm.SelectPortfolioViewModel.CurrentPortfolio?.Name} ({vm.SelectPortfolioViewModel.CurrentPortfolio?.DBPath})");
Console.WriteLine($"Total investments: {vm.PortfolioViewModel.TotalInvestments:N2} USD, cash: {vm.PortfolioViewModel.TotalCash:N2} USD");
foreach (var investment in vm.PortfolioViewModel.Investments)
    Console.WriteLine($"  {investment.ShortName}: {investment.CurrentValue:N2} USD");
foreach (var info in vm.GlobalDataInfos ?? new())
    Console.WriteLine($"{info.Name}: {info.FormatedValue}");
Console.WriteLine($"Status: {vm.UserMessage}");
foreach (var line in vm.PortfolioViewModel.ActivityLog)
    Console.WriteLine($"  {line}");
Console.WriteLine(errors.Count == 0 ? "No error" : "Errors:\n  " + string.Join("\n  ", errors));
return 0;

class SyncDispatcher : IDispatcherHelper
{
    public bool IsSynchronized => true;
    // One at a time, as the window's one UI thread would run them.
    public void Invoke(Action action) { lock (this) action(); }
    public void BeginInvoke(Action action) { lock (this) action(); }
}
