using System;
using System.Net.Http;
using System.Windows;
using EvneRen.PlatformSpecificServices;

namespace CryptoApp.WPF
{
    /// <summary>
    /// Code-only application: builds the services through the shared composition root with the
    /// WPF dispatcher and the real network, then shows the main window.
    /// </summary>
    public class App : Application
    {
        public new static App Current => (App)Application.Current;

        public IServiceProvider Services { get; private set; }

        [STAThread]
        public static void Main() => new App().Run();

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            Services = Core.Startup.ConfigureServices(new DispatcherHelper(), new HttpClientHandler());
            new MainWindow().Show();
        }
    }
}
