/*
 * Code-behind for the portfolio screen that turns list and grid selections into summary strings.
 * Each string is written into the DataContext of a dedicated text element, so that element's
 * binding shows it. The cash and coin totals are running fields that change only by the added and
 * removed items of each selection change. The targets, investments and order totals are recomputed
 * from the grid's full SelectedItems on every change. On load every summary is cleared and the two
 * gauges get label formatters, and a wheel handler re-raises scrolling on the outer scroll viewer.
 */
using CryptoApp.Core.ViewModels.ObjectViewModel;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using CryptoApp.Services.DataObjects;
using CryptoApp.WPF.CustomControls;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Interaction logic for PortfolioView.xaml
    /// </summary>
    public partial class PortfolioView : UserControl
    {
      
        /// <summary>
        /// Running sum of ValueInUsd over the selected cash items; it changes only by deltas, so it
        /// stays correct only if every selection change reaches the handler.
        /// </summary>
        private decimal totalCashSelected;
        /// <summary>
        /// Running sum of ValueNumeric over the selected coin rows, kept the same way as the cash
        /// total.
        /// </summary>
        private decimal totalCoinSelected;
        public PortfolioView()
        {
            InitializeComponent();
            Loaded += PortfolioView_Loaded;
        }

        private void PortfolioView_Loaded(object sender, RoutedEventArgs e)
        {
            // An empty-string DataContext is how a summary is hidden; the handlers below set their
            // text the same way.
            TotalCashSelected.DataContext = string.Empty;
            TotalCoinSelectedTb.DataContext = string.Empty;
            TotalTargetsSelectedTb.DataContext = string.Empty;
            TbTotalPendingOrderSelected.DataContext = string.Empty;
            TbTotalHistoricOrderSelected.DataContext = string.Empty;
            TbTotalInvestmentsSelected.DataContext = string.Empty;

            // The formatter adds a line break and the segment name after the gauge value, so 42 is
            // shown as "42%" above "Crypto".
            CryptoGauge.LabelFormatter = val => $"{val}%\nCrypto";
            StableGauge.LabelFormatter = val => $"{val}%\nStable";
        }

        private void mousewheel(object sender, MouseWheelEventArgs e)
        {
            // A fresh event is built because the original arguments were already routed; setting
            // RoutedEvent to MouseWheelEvent and raising it on scroll_viewer lets the outer scroll
            // viewer scroll the page.
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eventArg.RoutedEvent = MouseWheelEvent;
            scroll_viewer.RaiseEvent(eventArg);
        }

        private void CashListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Added items increase the running total and removed items decrease it, so it follows
            // the current selection without re-summing.
            foreach (var item in e.AddedItems)
            {
                CashItemViewModel cashItem = item as CashItemViewModel;
                totalCashSelected += cashItem.ValueInUsd;
            }

            foreach (var item in e.RemovedItems)
            {
                CashItemViewModel cashItem = item as CashItemViewModel;
                totalCashSelected -= cashItem.ValueInUsd;
            }

            // The percentage base is the sum over all cash items in the PortfolioViewModel, not
            // only the selected ones.
            decimal total = (DataContext as PortfolioViewModel).CashItems.Sum(c => c.ValueInUsd);
            // Both checks hide a zero selection and prevent a division by zero.
            if(totalCashSelected != 0 && total != 0)
            {
                // Example: 250 selected out of a 1000 total gives 250 / 1000 * 100 = 25, so the
                // text reads "Total selected: $250.00 | 25%".
                double percentage = (double)Math.Round(totalCashSelected / total * 100, 2);
                TotalCashSelected.DataContext = $"Total selected: ${totalCashSelected.ToString("N2")} | {percentage.ToString()}%";
            }
            else
                TotalCashSelected.DataContext = string.Empty;
        }

        private void StorageDetailListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var item in e.AddedItems)
            {
                SimpleItemViewModel coinItem = item as SimpleItemViewModel;
                totalCoinSelected += coinItem.ValueNumeric;
            }

            foreach (var item in e.RemovedItems)
            {
                SimpleItemViewModel coinItem = item as SimpleItemViewModel;
                totalCoinSelected -= coinItem.ValueNumeric;
            }
            // Unlike the cash summary, this text is shown even when the total is zero.
            TotalCoinSelectedTb.DataContext = $"Total coin selected: {totalCoinSelected.ToString("N2")}";
        }

        private void AssetTargetsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // These totals are rebuilt from all selected rows on each call, so no state carries
            // over between calls.
            decimal totalValue = 0;
            decimal totalCoin = 0;
            foreach (var item in AssetTargetsDataGrid.SelectedItems)
            {
                DbAssetTarget target = item as DbAssetTarget;
                totalValue += target.Value;
                totalCoin += target.CoinCount;
            }
            InvestmentViewModel selectedInvestment = (DataContext as PortfolioViewModel).SelectedInvestment;
            // The summary is shown only when an investment is selected, the targets' coin sum is
            // non-zero and that investment's total coin count is non-zero; otherwise it is
            // cleared.
            if (selectedInvestment is not null && totalCoin != 0 && selectedInvestment.TotalCoinCount != 0)
            {
                TotalTargetsSelectedTb.DataContext = $"Total targets selected: {totalCoin} coins for ${totalValue.ToString("N2")}";
            }
            else
                TotalTargetsSelectedTb.DataContext = string.Empty;
        }

        private void InvestmentsDataGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            decimal totalValue = 0;
            foreach (var item in InvestmentsDataGrid.SelectedItems)
            {
                InvestmentViewModel investment = item as InvestmentViewModel;
                totalValue += investment.CurrentValue;
            }
            PortfolioViewModel vm = DataContext as PortfolioViewModel;
            // A null view model or a zero TotalInvestments clears the text, which also prevents a
            // division by zero.
            if (vm is not null && vm.TotalInvestments != 0)
            {
                // Example: 150 selected out of 600 gives 150 / 600 * 100 = 25, rounded to one
                // decimal place.
                TbTotalInvestmentsSelected.DataContext = $"Total value selected ${totalValue.ToString("N2")} | {Math.Round(totalValue / vm.TotalInvestments *100,1)}%";
            }
            else
                TbTotalInvestmentsSelected.DataContext = string.Empty;
        }

        private void PendingOrdersDatagrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            decimal totalValue = 0;
            foreach (var item in PendingOrdersDatagrid.SelectedItems)
            {
                DbPendingOrder order = item as DbPendingOrder;
                totalValue += order.ValueInUSD;
            }
            // A zero sum, including an empty selection, clears the text.
            if (totalValue != 0)
            {
                TbTotalPendingOrderSelected.DataContext = $"Total value selected ${totalValue.ToString("N2")}";
            }
            else
                TbTotalPendingOrderSelected.DataContext = string.Empty;
        }

        private void HistoricOrdersDatagrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            decimal buyValue = 0;
            decimal sellValue = 0;
            foreach (var item in HistoricOrdersDatagrid.SelectedItems)
            {
                DbHistoricOrder order = item as DbHistoricOrder;
                // Any direction other than an exact, case-sensitive "Buy" counts as a sell;
                // Math.Abs keeps both sums positive whatever the sign of UsdChange.
                if (order.Direction == "Buy")
                {
                    buyValue += Math.Abs(order.UsdChange);
                }
                else
                    sellValue += Math.Abs(order.UsdChange);
                
            }
            
            if (buyValue != 0 || sellValue != 0)
            {
                string txt = "Total value selected";
                // Each part is added only when it is non-zero, so buys of 100 and no sells give
                // "Total value selected | Buy: $100.00".
                if (buyValue != 0)
                {
                    txt += " | Buy: $" + buyValue.ToString("N2");
                }
                if (sellValue != 0)
                {
                    txt += " | Sell: $" + sellValue.ToString("N2");
                }
                TbTotalHistoricOrderSelected.DataContext = txt;
            }
            else
                TbTotalHistoricOrderSelected.DataContext = string.Empty;
        }
    }
}
