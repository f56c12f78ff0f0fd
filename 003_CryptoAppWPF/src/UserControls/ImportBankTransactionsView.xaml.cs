/*
 * Code-behind for the bank-transaction import view, which loads its XAML and lets the user pick a
 * CSV file whose path is written into the TbCsvFile text box.
 */
using CryptoApp.Services.DataObjects;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for ImportBankTransactionsView.xaml
    /// </summary>
    public partial class ImportBankTransactionsView : System.Windows.Controls.UserControl
    {
        public ImportBankTransactionsView()
        {
            InitializeComponent();
        }

        private void CBProfile_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(CBProfile.SelectedItem is DbBankCsvProfile)
            {
                DbBankCsvProfile profile = CBProfile.SelectedItem as DbBankCsvProfile;
            }
        }

        private void BtAdd_Click(object sender, RoutedEventArgs e)
        {
        }

        private void SelectCsvFileButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "CSV Files (*.csv)|*.csv";

            // ShowDialog returns a nullable bool, so comparing with true treats both cancel
            // (false) and null as no selection and leaves the text box unchanged.
            if (openFileDialog.ShowDialog() == true)
            {
                TbCsvFile.Text = openFileDialog.FileName;
            }
        }
    }
}
