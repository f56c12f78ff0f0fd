/*
 * Holds the state of one shared popup: whether it is open and which view model it uses as its data
 * context. OpenPopupCommand only raises OpenPopupRequested with its string argument, leaving the
 * handling to the subscriber. OpenCrudPopupCommand builds an asset editor for blockchain or
 * exchange assets and wires its close event back to HidePopup. DisplayPopup sets the context
 * before opening, so the view opens on the new content.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class MainPopupViewModel : ObservableObject
    {
        private readonly IDBContextWrapper db;
        private readonly ICoinGeckoService coinGeckoService;
        private readonly IEvneRenWebAppService evneRenWebAppService;

        [ObservableProperty]
        bool isOpen;

        [ObservableProperty]
        object popupDataContext;

        public event EventHandler<string> OpenPopupRequested;

        public AsyncRelayCommand<string> OpenPopupCommand { get; protected set; }
        public AsyncRelayCommand<object> OpenCrudPopupCommand { get; protected set; }

        public MainPopupViewModel(IDBContextWrapper db, ICoinGeckoService coinGeckoService, IEvneRenWebAppService evneRenWebAppService)
        {
            OpenPopupCommand = new AsyncRelayCommand<string>(OpenPopup);
            OpenCrudPopupCommand = new AsyncRelayCommand<object>(OpenCrudPopup);

            this.db = db;
            this.coinGeckoService = coinGeckoService;
            this.evneRenWebAppService = evneRenWebAppService;
        }

        private async Task OpenCrudPopup(object arg)
        {
            // Any other argument type is ignored and no popup opens.
            if (arg is DbBlockchainAsset || arg is DbExchangeAsset)
            {
                AddEditUserAddedAssetViewModel viewModel = new AddEditUserAddedAssetViewModel(db, arg as DbAsset, coinGeckoService,evneRenWebAppService);
                // The editor's OnClose is the only path back to HidePopup for this popup.
                viewModel.OnClose += (s, e) => { HidePopup(); };
                DisplayPopup(viewModel);
            }
        }

        private async Task OpenPopup(string arg)
        {
            // With no subscriber attached, the command does nothing.
            OpenPopupRequested?.Invoke(this, arg);
        }

        internal void DisplayPopup(object viewModel)
        {
            PopupDataContext = viewModel;
            IsOpen = true;
        }

        /// <summary>
        /// Only the open flag is cleared; the previous view model stays as PopupDataContext until
        /// the next DisplayPopup replaces it.
        /// </summary>
        internal void HidePopup()
        {
            IsOpen = false;
        }
    }


}
