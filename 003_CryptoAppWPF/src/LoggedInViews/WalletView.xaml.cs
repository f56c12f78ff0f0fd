/*
 * Code-behind for the wallet screen that keeps a single selection across two grids, public keys
 * and exchange connections, and passes it to WalletViewModel.SelectedItem. Selecting a row in
 * either grid clears the other grid, so only the latest pick stays highlighted. The Loaded
 * handlers of the nested per-source views hook their inner lists and grids to the wheel handler,
 * which re-raises the scroll on the outer scroll viewer. A copy button puts a public key's address
 * on the clipboard.
 */
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Interaction logic for WalletView.xaml
    /// </summary>
    public partial class WalletView : UserControl
    {
        public WalletView()
        {
            InitializeComponent();
        }
        private void mousewheel(object sender, MouseWheelEventArgs e)
        {
            // Raising a copy of the wheel event on scroll_viewer lets the page scroll while the
            // pointer is over an inner list or grid.
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eventArg.RoutedEvent = MouseWheelEvent;
            scroll_viewer.RaiseEvent(eventArg);
        }

        private void PublicKeysDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(DataContext is WalletViewModel walletVM)
            {
                // This null check matters: clearing this grid from the other handler raises
                // SelectionChanged again with no selected item, and that call must not overwrite
                // the view model's choice.
                if (PublicKeysDataGrid.SelectedItem is not null)
                {
                    walletVM.SelectedItem = PublicKeysDataGrid.SelectedItem;
                    ExchangeConnDataGrid.SelectedItem = null;
                    ExchangeConnDataGrid.UnselectAllCells();
                }
            }
        }

        private void ExchangeConnDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is WalletViewModel walletVM)
            {
                if(ExchangeConnDataGrid.SelectedItem is not null)
                {
                    walletVM.SelectedItem = ExchangeConnDataGrid.SelectedItem;
                    PublicKeysDataGrid.SelectedItem = null;
                    PublicKeysDataGrid.UnselectAllCells();
                }
            }
        }

        /// <summary>
        /// Each of these handlers expects its sender to be the matching nested view; they hook
        /// PreviewMouseWheel, so the outer page gets the wheel before the inner control handles it.
        /// </summary>
        private void BitfinexView_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as BitfinexView).MovementDataGrid.PreviewMouseWheel += mousewheel;
        }

        private void KrakenView_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as KrakenView).DataGrid.PreviewMouseWheel += mousewheel;
        }

        private void Bitcoin_Loaded(object sender, RoutedEventArgs e)
        {
            BitcoinView bitcoinView = sender as BitcoinView;
            bitcoinView.ListView.PreviewMouseWheel += mousewheel;
            bitcoinView.XpubAddressesList.PreviewMouseWheel += mousewheel;
        }

        private void Ethereum_Loaded(object sender, RoutedEventArgs e)
        {
            (sender as EthereumView).ListView.PreviewMouseWheel += mousewheel;
        }

        private void CopyAddress_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if(button is not null)
            {
                // The button's DataContext is its row item, so only buttons in public key rows
                // copy anything; any other context is ignored.
                var publicKey = button.DataContext as DbPublicKeyEntry;
                if (publicKey is not null)
                {
                    Clipboard.SetText(publicKey.Address);
                }
            }
        }
    }
}
