/*
 * Code-behind that hands each button click to the SelectPortfolioViewModel held in DataContext.
 * Import first asks the user to pick a .db file with a file dialog.
 */
using CryptoApp.Core.ViewModels.ControlsViewModel;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for SelectPortfolioView.xaml
    /// </summary>
    public partial class SelectPortfolioView : System.Windows.Controls.UserControl
    {
        public SelectPortfolioView()
        {
            InitializeComponent();
        }

        private void CreateNewButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as SelectPortfolioViewModel).AddNewPortfolio();
        }

        private void ImportButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var ofd = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "db files (*.db)|*.db"
            };

            // ShowDialog returns a nullable bool, and only true (the user picked a file) goes on
            // to import; cancelling does nothing.
            if (ofd.ShowDialog() == true)
                (DataContext as SelectPortfolioViewModel).ImportPortfolio(ofd.FileName);
        }

        private void DeleteButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as SelectPortfolioViewModel).DeletePortfolio();
        }

        private void OpenFileLocationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            (DataContext as SelectPortfolioViewModel).OpenFileLocation();
        }
    }
}
