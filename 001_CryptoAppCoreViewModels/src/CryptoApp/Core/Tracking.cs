using CommunityToolkit.Mvvm.DependencyInjection;

namespace CryptoApp.Core
{
    public static class Tracking
    {
        /// <summary>
        /// Does nothing when no PelmeTraClient is registered in the Ioc container.
        /// </summary>
        public static void Track(string eventName, object? properties = null)
        {
            var trackClient = Ioc.Default.GetService<PelmeTra.Client.PelmeTraClient>();
            trackClient?.Track(eventName, App.CurrentHostName, properties);
        }
    }
}
