/*
 * Joins the given error strings into ErrorMessage, each followed by a newline, so a and b give
 * "a\nb\n".
 */
using CryptoApp.Services.Interfaces;
using System.Collections.Generic;
using System.Text.Json;

namespace CryptoApp.Core.ViewModels.ControlsViewModel
{
    public class ErrorViewModel : PopupDataContextBaseViewModel
    {
        public ErrorViewModel(List<string> errors)
        {
            foreach (string error in errors)
            {
                ErrorMessage = ErrorMessage + error + "\n"; 
            }
        }
        
    }
}
