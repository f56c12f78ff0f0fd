/*
 * Code-behind for the historic order editing control; its only logic is loading its XAML layout in
 * the constructor.
 */
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Logique d'interaction pour AddEditHistoricOrderView.xaml
    /// </summary>
    public partial class AddEditHistoricOrderView : UserControl
    {
        public AddEditHistoricOrderView()
        {
            InitializeComponent();
        }
    }
}
