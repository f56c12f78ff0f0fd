/*
 * Code-behind for the new-assets view that only loads its XAML; behaviour comes from the markup
 * and bindings.
 */
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for NewAssetsFoundView.xaml
    /// </summary>
    public partial class NewAssetsFoundView : System.Windows.Controls.UserControl
    {
        public NewAssetsFoundView()
        {
            InitializeComponent();           
        }
    }
}
