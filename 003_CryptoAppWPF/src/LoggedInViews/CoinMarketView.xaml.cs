/*
 * Pages the coin list as the user scrolls. A scroll change on the data grid finds the grid's inner
 * ScrollViewer with a depth-first visual tree search. When a vertical scroll reaches the exact
 * bottom, it asks the CoinMarketViewModel in the data context to load the next page. A change that
 * moves both axes takes the horizontal branch, so it loads nothing.
 */
using CryptoApp.Core.ViewModels.ScreenViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour CoinMarketView.xaml
    /// </summary>
    public partial class CoinMarketView : UserControl
    {
        public CoinMarketView()
        {
            InitializeComponent();
        }

        private void coinListDataGrid_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Horizontal scroll
            if (e.HorizontalChange != 0)
            {
                ScrollViewer scrollViewer = GetScrollViewer(sender as DataGrid);
                double totalLeftOffSet = scrollViewer.HorizontalOffset + scrollViewer.ViewportWidth;
                double totalRightOffSet = scrollViewer.ExtentWidth;
            }
            // Vertical scroll
            else if (e.VerticalChange != 0)
            {
                ScrollViewer scrollViewer = GetScrollViewer(sender as DataGrid);
                // This needs exact equality. With an offset of 400 and a viewport of 600 in an
                // extent of 1000, the next page loads; at an offset of 399.5 it does not.
                if (scrollViewer.VerticalOffset + scrollViewer.ViewportHeight == scrollViewer.ExtentHeight)
                {
                    (DataContext as CoinMarketViewModel)!.LoadNextPage();
                }
            }
        }

        /// <summary>
        /// Returns the first ScrollViewer met in depth-first order and stops the loop once one is
        /// found. It returns null for a null element or a subtree with no ScrollViewer.
        /// </summary>
        private ScrollViewer? GetScrollViewer(UIElement? element)
        {
            if (element == null) 
                return null;
            
            ScrollViewer? result = null;
            //Loop until the scrollviewer has been found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element) && result == null; i++)
            {
                if (VisualTreeHelper.GetChild(element, i) is ScrollViewer)
                {
                    result = (ScrollViewer)VisualTreeHelper.GetChild(element, i);
                }
                else
                {
                    result = GetScrollViewer(VisualTreeHelper.GetChild(element, i) as UIElement);
                }
            }
            return result;
        }
    }
}
