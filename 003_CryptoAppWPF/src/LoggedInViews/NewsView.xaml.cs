/*
 * Code-behind for the news screen: pressing Enter or Space in its text box asks the bound news
 * view model to refresh.
 */
using System.Windows.Controls;
using CryptoApp.Core.ViewModels.ScreenViewModel;
using System.Windows.Input;
using System.Windows;

namespace CryptoApp.WPF.LoggedInViews
{
    /// <summary>
    /// Interaction logic for NewsView.xaml
    /// </summary>
    public partial class NewsView : UserControl
    {
        public NewsView()
        {
            InitializeComponent();
        }
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // The DataContext must be a NewsViewModel at this point; otherwise the cast yields
            // null and the call throws.
            if (e.Key == Key.Enter || e.Key == Key.Space)
            {
                (DataContext as  NewsViewModel).Refresh();
            }
        }
    }
}
