/*
 * Popup view model that shows the running version, the process's working directory and the
 * database folder, all read once in the constructor. Validate clears both status texts before
 * handing over to the base popup logic.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using CryptoApp.Services.Interfaces;
using CommunityToolkit.Mvvm.ComponentModel;
using CryptoApp.Services.DataObjects;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class AboutViewModel : PopupDataContextBaseViewModel
    {
        IDBContextWrapper database;

        [ObservableProperty]
        string version;

        [ObservableProperty]
        string installationFolder;

        [ObservableProperty]
        string databasePath;

        [ObservableProperty]
        bool newUpdateAvailable;

        public AsyncRelayCommand UpdateCommand { get; protected set; }

        public AboutViewModel(IDBContextWrapper db, IEvneRenWebAppService evneRenWebAppService)
        {
            database = db;
            // Environment.CurrentDirectory is the working directory at construction time, which
            // can differ from the executable's folder when the process is started from elsewhere.
            InstallationFolder = Environment.CurrentDirectory;
            DatabasePath = database.Instance.DbFolder;
            Version = App.Version;
        }

        public override async Task Validate()
        {
            // Both texts are emptied first so that no earlier status or error is left showing.
            Message = string.Empty;
            ErrorMessage = string.Empty;

            base.Validate();
        }
    }
}
