/*
 * Code-behind for the asset target editing control; its constructor only loads the layout defined
 * in XAML.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditAssetTargetView.xaml
    /// </summary>
    public partial class AddEditAssetTargetView : UserControl
    {
        public AddEditAssetTargetView()
        {
            InitializeComponent();
        }
    }
}
