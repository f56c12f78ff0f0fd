/*
 * Code-behind for the trading tools screen that only loads its XAML and attaches an empty Loaded
 * handler, so the view has no behaviour of its own in code.
 */
using System.Windows.Controls;
using System.Windows;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Interaction logic for TradingToolsView.xaml
    /// </summary>
    public partial class TradingToolsView : UserControl
    {
        public TradingToolsView()
        {
            InitializeComponent();
            Loaded += TradingToolsView_Loaded;
        }

        private void TradingToolsView_Loaded(object sender, RoutedEventArgs e)
        {
           
        }
    }
}
