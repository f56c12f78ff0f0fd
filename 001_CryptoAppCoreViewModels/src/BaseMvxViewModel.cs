/*
 * Base view model that lazily resolves the shared Navigator and dispatcher helper from the
 * CommunityToolkit Ioc container on first access. It also exposes observable loading and error
 * state. Subclasses override OnNavigated, which Navigator calls whenever the view model is
 * assigned as the selected tab.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.DependencyInjection;
using CryptoApp.Services.Interfaces;
using NLog;
using System.Diagnostics.CodeAnalysis;
namespace CryptoApp.Core.ViewModels
{
    public partial class BaseMvxViewModel: ObservableObject
    {
        public static readonly Logger Log = LogManager.GetCurrentClassLogger();

        private Navigator? _navigator = null;
        /// <summary>
        /// The resolved instance is cached in the field; if the service is not registered,
        /// GetService returns null, so each later access tries again.
        /// </summary>
        public Navigator Navigator { get { return _navigator ?? (_navigator = Ioc.Default.GetService<Navigator>()); } }

        private IDispatcherHelper? _dispatcher = null;
        public IDispatcherHelper Dispatcher { get { return _dispatcher ?? (_dispatcher = Ioc.Default.GetService<IDispatcherHelper>()); } }

        [ObservableProperty]
        private bool isLoading;

        [ObservableProperty]
        [NotNull]
        private string? errorMessage;


        public virtual void OnNavigated()
        {
            
        }

    }
}
