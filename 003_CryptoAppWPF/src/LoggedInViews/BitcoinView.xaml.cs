/*
 * Loads the Bitcoin screen's markup. A selection change in either of two list views wired inside
 * styles opens a link through the data context's Navigator.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour BitcoinView.xaml
    /// </summary>
    public partial class BitcoinView : UserControl
    {
        public BitcoinView()
        {            
            InitializeComponent();
        }

        private void ListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is opened; a change that only deselects does
            // nothing.
            if (e.AddedItems.Count > 0)
                (DataContext as BaseMvxViewModel)!.Navigator.OpenLink(e.AddedItems[0]!);
        }
    }
}
