/*
 * Base class for popup view models. It holds the popup texts, a Validate and a Cancel command, and
 * a close event. Both paths raise OnClose, true for Validate and false for Cancel, then broadcast
 * a "ClosePopup" TriggerMessage. Subclasses override Validate to do their work and call the base
 * version only when the popup should close.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Services.Message;
using System;
using System.Threading.Tasks;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public partial class PopupDataContextBaseViewModel : BaseMvxViewModel
    {
        [ObservableProperty]
        private string yesContent, cancelContent, title,message, validateButtonText;

        public AsyncRelayCommand ValidateCommand { get; protected set; }
        
        public AsyncRelayCommand CancelCommand { get; protected set; }

        public event System.EventHandler<bool> OnClose;

        public PopupDataContextBaseViewModel()
        {
            // CanValidateCommand is the command's can-execute predicate, so a subclass overriding
            // it controls whether Validate can run.
            ValidateCommand = new AsyncRelayCommand(() => this.Validate(), () => this.CanValidateCommand());
            CancelCommand = new AsyncRelayCommand(() => Cancel());
            YesContent = "Yes";
            CancelContent = "No";
        }

        public virtual bool CanValidateCommand()
        {
            return true;
        }

        public virtual async Task Validate()
        {
            // OnClose subscribers are notified before the "ClosePopup" message is broadcast.
            OnClose?.Invoke(this, true);
            WeakReferenceMessenger.Default.Send(new TriggerMessage(this, "ClosePopup"));
        }

        public virtual async Task Cancel()
        {
            OnClose?.Invoke(this, false);
            WeakReferenceMessenger.Default.Send(new TriggerMessage(this, "ClosePopup"));
        }
    }
}
