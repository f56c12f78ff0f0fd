/*
 * Code-behind for a confirmation popup that only loads its XAML; any behaviour comes from the
 * markup and its bindings.
 */
using CryptoApp.Services;
using System.Windows;
using System.Windows.Controls;

namespace CryptoApp.WPF.UserControls
{
    /// <summary>
    /// Interaction logic for ConfirmationPopupView.xaml
    /// </summary>
    public partial class ConfirmationPopupView : System.Windows.Controls.UserControl
    {
        public ConfirmationPopupView()
        {
            InitializeComponent();           
        }
    }
}
