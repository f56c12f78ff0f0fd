/*
 * Code-behind for the public key editing control; its constructor only loads the layout defined in
 * XAML.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditPublicKeyView.xaml
    /// </summary>
    public partial class AddEditPublicKeyView : UserControl
    {
        public AddEditPublicKeyView()
        {
            InitializeComponent();
        }
    }
}
