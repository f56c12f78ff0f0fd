/*
 * Loads the margin trading screen's markup in its constructor and adds no handlers or state.
 */
using CryptoApp.Core.ViewModels.ScreenViewModel;
using System.Windows.Controls;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Logique d'interaction pour MarginTradingView.xaml
    /// </summary>
    public partial class MarginTradingView : UserControl
    {        
        public MarginTradingView()
        {             
            InitializeComponent();
        }
    }
}
