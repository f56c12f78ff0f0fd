/*
 * Code-behind for the exchange connection editing control; its constructor does nothing but load
 * the XAML-defined layout.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditExchangeConnectionView.xaml
    /// </summary>
    public partial class AddEditExchangeConnectionView : UserControl
    {
        public AddEditExchangeConnectionView()
        {
            InitializeComponent();
        }
    }
}
