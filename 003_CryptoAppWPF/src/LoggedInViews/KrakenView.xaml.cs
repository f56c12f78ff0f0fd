/*
 * Keeps a running sum of the Quantity of the KrakenLedgerRow items selected in the ledger grid and
 * shows it as a label. Each selection change adds newly selected rows and subtracts deselected
 * ones, so the sum depends on seeing every change. Items that are not rows are ignored.
 */
using CommunityToolkit.Mvvm.Messaging;
using CryptoApp.Core;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using System.Windows.Controls;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour KrakenView.xaml
    /// </summary>
    public partial class KrakenView : UserControl
    {
        /// <summary>
        /// Running total across selection events; it starts at zero.
        /// </summary>
        private decimal totalCashSelected = 0;

        public KrakenView()
        {            
            InitializeComponent();
        }

        private void LedgerHistoryListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {           
            foreach (var elem in e.AddedItems)
            {
                var row = elem as KrakenLedgerRow;
                if (row != null)
                    totalCashSelected += row.Quantity;
            }
            foreach (var elem in e.RemovedItems)
            {
                var row = elem as KrakenLedgerRow;
                if (row != null)
                    totalCashSelected -= row.Quantity;
            }

            // When the sum returns to zero, the label is cleared.
            if (totalCashSelected != 0)
            {
                // Selected rows of 10.5 and -3 sum to 7.5, which is shown with two decimals
                // through the N2 format.
                TotalCashSelected.DataContext = "Total selected: €" + totalCashSelected.ToString("N2");
            }
            else
                TotalCashSelected.DataContext = string.Empty;
        }
    }
}
