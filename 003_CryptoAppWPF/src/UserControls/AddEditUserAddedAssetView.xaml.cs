/*
 * Code-behind for the user-added asset editing control; its constructor does nothing but load the
 * XAML-defined layout.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditUserAddedAssetView.xaml
    /// </summary>
    public partial class AddEditUserAddedAssetView : UserControl
    {

        public AddEditUserAddedAssetView()
        {
            InitializeComponent();
        }
    }
}
