/*
 * Loads the Ethereum screen's markup in its constructor and adds no handlers, fields or state of
 * its own.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour EthereumView.xaml
    /// </summary>
    public partial class EthereumView : UserControl
    {
        public EthereumView()
        {            
            InitializeComponent();
        }
    }
}
