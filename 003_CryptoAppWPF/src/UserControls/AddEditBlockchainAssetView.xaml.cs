/*
 * Code-behind for the blockchain asset editing control; its only logic is loading its XAML layout
 * in the constructor.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditBlockchainAssetView.xaml
    /// </summary>
    public partial class AddEditBlockchainAssetView : UserControl
    {
        public AddEditBlockchainAssetView()
        {
            InitializeComponent();
        }
    }
}
