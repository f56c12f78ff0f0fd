/*
 * Popup view model that asks a remote service whether the running version must be updated, and
 * opens the store page when validated. CheckForRequiredUpdate fills the message and button text
 * only when an update is required and returns true in that case. Any exception is sent as an
 * ErrorMessage on the messenger and treated as no required update.
 */
using CryptoApp.Services;
using CryptoApp.Services.DataObjects;
using CryptoApp.Services.Interfaces;
using CryptoApp.Services.Message;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class AppUpdateViewModel : PopupDataContextBaseViewModel
    {
        private readonly IEvneRenWebAppService _evneRenWebAppService;


        public AppUpdateViewModel(IEvneRenWebAppService evneRenWebAppService)
        {
            _evneRenWebAppService = evneRenWebAppService;
        }

        public override Task Validate()
        {
            // UseShellExecute lets the operating system open App.StorePage with its default
            // handler instead of starting it as an executable.
            Process.Start(new ProcessStartInfo
            {
                FileName = App.StorePage,
                UseShellExecute = true
            });

            return base.Validate();
        }

        public async Task<bool> CheckForRequiredUpdate()
        {
            try
            {
                // The check sends the app name and the current version.
                if (await _evneRenWebAppService.CheckIfMustUpdate(App.AppName, App.Version))
                {
                    Message = "A new version is available. Please install the update from the Microsoft store";
                    ValidateButtonText = "Open the app store page";
                    return true;
                }
            }
            catch (Exception e)
            {
                // Failures are only reported; the false returned below lets the app continue
                // without an update prompt.
                WeakReferenceMessenger.Default.Send(new ErrorMessage(e, "Error in CheckForUpdateAsync " + e.Message));
            }

            return false;
        }
    }
}
